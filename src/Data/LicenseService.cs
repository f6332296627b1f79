/*
 * Checks whether this server holds a valid license key by posting signed JSON to a license server
 * and comparing the IP bound to the key with this server's public IP. CheckAsync is the gate: it
 * reuses a result for 60 seconds, otherwise calls QueryStatusAsync, which gets the public IP
 * through GetServerIpAsync (cached 24 hours) and posts to the status endpoint via PostAsync.
 * ActivateAsync binds a key to the current IP and, like CheckAsync, writes results into the
 * `setting` table and the shared in-memory cache. A code of -1 from the status query, or an
 * exception in CheckAsync, counts as licensed, so an unreachable server does not block the site.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;

namespace quavevik.Data
{
    /// <summary>
    /// 易盾授权服务（InstanceId 批量授权，按服务器公网 IP 绑定）
    ///
    /// 检查时：
    ///   1. 读取本地记录的卡密
    ///   2. 向服务器验证（已激活、绑定 IP 一致）
    ///   3. 网络异常→放行（不影响正常运行）
    /// </summary>
    public class LicenseService
    {
        /// <summary>
        /// Source of connections for the key/value `setting` table, which holds the key, last
        /// verification time, expiry and bound IP.
        /// </summary>
        private readonly DbHelper _db;
        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// 易盾批量授权 ApiUrl / InstanceId / ApiSecret 已硬编码在 CyrebexConfig，无需网站/数据库/appsettings 配置。
        /// </summary>
        private const bool LicenseEnabled = true;

        public LicenseService(DbHelper db, IHttpClientFactory http)
        {
            _db = db;
            _httpClientFactory = http;
        }

        /// <summary>
        /// LicenseEnabled is a constant true, so CheckAsync skips checking only when ApiUrl is
        /// blank.
        /// </summary>
        public bool Enabled => LicenseEnabled;

        /// <summary>授权服务器地址（硬编码，后台只读）</summary>
        public string ApiUrl => CyrebexConfig.ApiUrl;

        /// <summary>授权卡密（绑卡密/说明，非 Token）</summary>
        public string Key => GetSetting("license_key");
        /// <summary>
        /// Each of these properties queries the database on every access, and a missing row reads
        /// as an empty string.
        /// </summary>
        public string VerifiedAt => GetSetting("license_verified_at");
        public string Expire => GetSetting("license_expire");
        public string IpBound => GetSetting("license_ip");

        // 结果缓存：多处调用 CheckAsync 时复用结果，避免重复网络请求
        private readonly object _lock = new();
        /// <summary>
        /// Null until the first completed check or activation; together with _cachedAt it decides
        /// whether CheckAsync may reuse a result.
        /// </summary>
        private bool? _cachedOk;
        /// <summary>
        /// True only when the last stored status result was CodeIpMismatch.
        /// </summary>
        private bool _cachedMismatch;
        private DateTime _cachedAt;
        // 缓存有效期：60 秒内复用（授权服务器故障时也能继续工作）
        private const int HeartbeatSeconds = 60;
        // IP 不匹配错误码
        private const int CodeIpMismatch = 3;

        // 当前服务器公网 IP 缓存（避免每次请求都对外网 HTTP 探测）
        private readonly object _ipLock = new();
        /// <summary>
        /// Stays null until a lookup succeeds, so a failed lookup is retried on the next call
        /// instead of being cached.
        /// </summary>
        private string? _serverIp;
        private DateTime _serverIpAt;
        private const int ServerIpCacheHours = 24;

        /// <summary>当前缓存的 IP 绑定不一致标记</summary>
        public bool IpMismatch => _cachedMismatch;

        /// <summary>当前服务器公网 IP（取主公网 IP，用于绑定）</summary>
        public string ServerIp => _serverIp ?? "";

        /// <summary>
        /// 确保已拿到服务器公网 IP（优先主公网 IP，支持直连）。
        /// 用户点「激活授权」时应先调用本方法并展示出去。
        /// </summary>
        public async Task<string> EnsureServerIpAsync()
        {
            // Same cached lookup as GetServerIpAsync; returns "" when every source fails, so
            // callers must handle an empty result.
            return await GetServerIpAsync();
        }

        /// <summary>获取当前服务器公网 IP（优先主公网地址；IPv4/IPv6，缓存24小时）</summary>
        private async Task<string> GetServerIpAsync()
        {
            // Fast path without the lock: within 24 hours of the last successful lookup, the
            // cached IP is returned with no network call.
            if (_serverIp != null && DateTime.Now - _serverIpAt < TimeSpan.FromHours(ServerIpCacheHours))
            {
                return _serverIp;
            }

            lock (_ipLock)
            {
                // Repeated under _ipLock; C# does not allow a lock to be held across await, so the
                // network probe below runs outside it.
                if (_serverIp != null && DateTime.Now - _serverIpAt < TimeSpan.FromHours(ServerIpCacheHours))
                {
                    return _serverIp;
                }
            }

            string? ip = null;
            // Sources are tried in order and the first one yielding a parseable address wins.
            string[] sources = new string[]
            {
                "https://4.ipw.cn",
                "http://ip.3322.net",
                "https://myip.ipip.net",
                "https://api.ipify.org",          // 主公网 IP（适合绑定，支持直连）
                "https://ifconfig.me/ip",         // 主公网 IP
                "https://ipv4.icanhazip.com"      // 主公网 IPv4
            };

            foreach (string src in sources)
            {
                try
                {
                    // Each source gets its own 3-second limit, so six unresponsive sources cost at
                    // most about 18 seconds.
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                    string txt = (await _httpClientFactory.CreateClient().GetStringAsync(src, cts.Token)).Trim();
                    // 粗略校验格式（IPv4 / IPv6）
                    if (System.Net.IPAddress.TryParse(txt, out _))
                    {
                        ip = txt;
                        break;
                    }
                    // 有时返回带文本，提取一段看像 IP 的内容
                    var m = System.Text.RegularExpressions.Regex.Match(txt, @"\b(?:\d{1,3}\.){3}\d{1,3}\b");
                    if (m.Success && System.Net.IPAddress.TryParse(m.Value, out _))
                    {
                        ip = m.Value;
                        break;
                    }
                }
                catch
                {
                    // 单个源失败时换下一个任意源
                    continue;
                }
            }

            // Only a non-blank result is stored, and the timestamp starts its 24-hour window.
            if (!string.IsNullOrWhiteSpace(ip))
            {
                lock (_ipLock)
                {
                    _serverIp = ip;
                    _serverIpAt = DateTime.Now;
                }
                return ip;
            }

            // ⚠ 主 IP 获取失败不应导致授权验证失败，返回空让调用方决定处理方式
            return "";
        }

        private string GetSetting(string k)
        {
            // Returns "" when no row exists for k, so a missing setting and an empty one look the
            // same to callers.
            return _db.GetConnection().ExecuteScalar<string>("SELECT `v` FROM `setting` WHERE `k`=@k", new { k }) ?? "";
        }

        private void SetSetting(string k, string v)
        {
            // Upsert keyed on `k` in MySQL syntax; replacing an existing value relies on `k` being
            // a unique or primary key.
            _db.GetConnection().Execute("INSERT INTO `setting` (`k`,`v`) VALUES (@k,@v) ON DUPLICATE KEY UPDATE `v`=@v", new { k, v });
        }

        // ==================================================================
        //  检查授权：优先使用缓存（60 秒内），否则查询授权服务器。
        //  服务器故障时放行，不阻塞站点运行。
        // ==================================================================
        public async Task<bool> CheckAsync()
        {
            // With licensing off or no server URL, every check passes.
            if (!Enabled || string.IsNullOrWhiteSpace(ApiUrl)) return true;

            lock (_lock)
            {
                // Example: a result cached at 12:00:00 is reused through 12:00:59; at 12:01:00
                // TotalSeconds reaches 60 and a new query is made.
                if (_cachedOk.HasValue && (DateTime.Now - _cachedAt).TotalSeconds < HeartbeatSeconds)
                    return _cachedOk.Value;
            }

            try
            {
                // Key is reread from the database each time, so a key saved by ActivateAsync
                // applies on the next uncached check; a blank key returns code -2, which is cached
                // as a denial.
                var (ok, code, msg, ip) = await QueryStatusAsync(Key);
                // Code -1 also covers a response without a data object, which is allowed and
                // cached for 60 seconds just like a network error.
                if (code == -1) // 网络异常：放行并缓存，不影响运行
                {
                    lock (_lock) { _cachedOk = true; _cachedMismatch = false; _cachedAt = DateTime.Now; }
                    return true;
                }

                lock (_lock)
                {
                    _cachedOk = ok;
                    // Only code 3 sets the mismatch flag; denials such as not activated or expired
                    // (code 2) or 404 leave it false.
                    _cachedMismatch = code == CodeIpMismatch;
                    _cachedAt = DateTime.Now;
                }

                if (ok)
                {
                    // The verification time uses the BeijingTime clock, while cache ages are
                    // measured with DateTime.Now.
                    SetSetting("license_verified_at", BeijingTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                // ip is the machine_code returned by the server, present on success and on an IP
                // mismatch, so license_ip records the bound IP, which is not necessarily this
                // server's.
                if (!string.IsNullOrWhiteSpace(ip))
                {
                    SetSetting("license_ip", ip);
                }

                return ok;
            }
            catch
            {
                // Any exception, including database errors from reading Key or from SetSetting,
                // allows access without caching, so the next call tries again.
                return true; // 异常时放行
            }
        }

        // 判断接口返回是否成功（code == 200），失败时取 message
        private static bool IsSuccess(JsonDocument doc, out string msg)
        {
            // Success requires a numeric `code` of 200; a non-numeric code makes GetInt32 throw,
            // and ActivateAsync's catch reports that as a connection failure.
            if (doc.RootElement.TryGetProperty("code", out var codeEl) && codeEl.GetInt32() == 200)
            {
                msg = "";
                return true;
            }
            msg = doc.RootElement.TryGetProperty("message", out var msgEl)
                ? (msgEl.GetString() ?? "未知错误")
                : "未知错误";
            return false;
        }

        // ==================================================================
        //  激活授权（后台「激活授权」卡密绑定；按服务器IP绑定）
        //  成功后写入本地缓存与心跳时间
        // ==================================================================
        public async Task<(bool success, string message)> ActivateAsync(string key)
        {
            // Only blank input is rejected here; the key is trimmed again at each use below.
            if (string.IsNullOrWhiteSpace(key.Trim()))
                return (false, "请填写授权卡密");

            try
            {
                // Activation binds the key to this IP, so it is refused when no public IP is found
                // instead of sending an empty machine_code.
                string serverIp = await GetServerIpAsync();
                if (string.IsNullOrWhiteSpace(serverIp))
                    return (false, "无法获取服务器公网 IP，请检查服务器外网连通性后重试");

                // PostAsync merges these two fields with the timestamp, signature and instance
                // fields.
                var json = await PostAsync("/api/v1/verify/activate", new
                {
                    key = key.Trim(),
                    machine_code = serverIp
                });

                using var doc = JsonDocument.Parse(json);
                if (!IsSuccess(doc, out string msg))
                {
                    // 已激活或已绑定（报「重复激活」或「已激活」）
                    // → 检查授权状态，有效则直接通过
                    if (msg.Contains("已激活") || msg.Contains("重复激活"))
                    {
                        // Already-activated path: the key is saved before the status query, so
                        // later CheckAsync calls check this key even if the query below fails.
                        SetSetting("license_key", key.Trim());
                        // A fresh status query confirms the key is bound to the current IP; only
                        // statusOk counts as success.
                        var (statusOk, statusCode, statusMsg, _) = await QueryStatusAsync(key.Trim());
                        if (statusOk)
                        {
                            SetSetting("license_verified_at", BeijingTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            await SaveExpireAsync(key.Trim());
                            // Priming the cache lets the next CheckAsync pass for 60 seconds
                            // without another request.
                            lock (_lock) { _cachedOk = true; _cachedMismatch = false; _cachedAt = DateTime.Now; }
                            return (true, "授权成功，已绑定服务器 IP：" + serverIp);
                        }

                        // 已激活但 IP 不一致 → 提示用户换绑
                        if (statusCode == CodeIpMismatch)
                        {
                            return (false, "该卡密已激活，但绑定 IP 与当前服务器不一致，请点击「一键换绑当前 IP」完成绑定后即可访问");
                        }
                        return (false, "该卡密已激活，但验证未通过：" + statusMsg);
                    }
                    return (false, "激活失败：" + msg);
                }

                // 本地授权缓存
                SetSetting("license_key", key.Trim());
                SetSetting("license_verified_at", BeijingTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // On a fresh activation the bound IP is this server's own address, so license_ip
                // is set to serverIp.
                SetSetting("license_ip", serverIp);
                // SaveExpireAsync swallows its own failures, so a failed expiry lookup never turns
                // a successful activation into a failure.
                await SaveExpireAsync(key.Trim());

                lock (_lock)
                {
                    _cachedOk = true;
                    _cachedMismatch = false;
                    _cachedAt = DateTime.Now;
                }

                return (true, "授权成功，已绑定服务器 IP：" + serverIp);
            }
            catch (Exception ex)
            {
                // Failures in the IP lookup, HTTP call, JSON parsing or database all surface as
                // this message.
                return (false, "验证服务器连接失败：" + ex.Message);
            }
        }

        // ==================================================================
        //  状态查询（按服务器IP绑定校验）
        //  已激活且绑定 IP 与当前服务器一致 → 通过；否则返回对应错误码
        // ==================================================================
        private async Task<(bool ok, int code, string msg, string? ip)> QueryStatusAsync(string key)
        {
            // Codes returned: 0 pass, -1 connection failure or malformed response, -2 no key, 2
            // not activated or expired, 3 IP mismatch, otherwise the server's own code.
            if (string.IsNullOrWhiteSpace(key))
                return (false, -2, "请填写授权卡密", null);

            try
            {
                string serverIp = await GetServerIpAsync();
                if (string.IsNullOrWhiteSpace(serverIp))
                {
                    // Falls back to the last bound IP stored locally; if that matches machine_code
                    // the comparison below passes, so a failed IP lookup does not deny access by
                    // itself.
                    serverIp = GetSetting("license_ip"); // 无法取得当前 IP 时沿用本地缓存
                }

                var json = await PostAsync("/api/v1/verify/status", new
                {
                    key = key.Trim()
                });

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // GetProperty throws when `code` is absent, which lands in the catch as -1, and
                // CheckAsync allows -1.
                int code = root.GetProperty("code").GetInt32();
                if (code != 200)
                {
                    var m = root.TryGetProperty("message", out var me) ? me.GetString() : "";
                    if (code == 404) return (false, code, "卡密不存在或未绑定", null);
                    return (false, code, $"验证失败（{code}）：{m}", null);
                }

                if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                    return (false, -1, "服务器响应异常", null);

                // A missing is_activated counts as not activated.
                bool isActivated = data.TryGetProperty("is_activated", out var actEl) && actEl.GetBoolean();

                if (!isActivated)
                {
                    var state = data.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
                    // The status text decides which message is shown, expired or not activated;
                    // both cases use code 2.
                    return (false, 2, state.Contains("过期") ? "卡密已过期" : "卡密未激活", null);
                }

                // 已激活：按服务器IP严格校验；IP 不一致时不再自动激活（需手动点「一键换绑当前 IP」）
                string machine = data.TryGetProperty("machine_code", out var mm) ? mm.GetString() ?? "" : "";

                if (!string.Equals(machine, serverIp, StringComparison.OrdinalIgnoreCase))
                {
                    // IP 不一致：保留 key 让用户看到激活 / 验证按钮，可用「一键换绑当前 IP」完成绑定
                    return (false, CodeIpMismatch, $"卡密绑定 IP（{machine}）与当前服务器 IP（{serverIp}）不一致，若已迁移服务器请在后台换绑", machine);
                }

                return (true, 0, "授权验证通过", machine);
            }
            catch (Exception ex)
            {
                return (false, -1, "验证服务器连接失败：" + ex.Message, null);
            }
        }

        // ==================================================================
        //  获取并保存到期时间
        // ==================================================================
        private async Task SaveExpireAsync(string key)
        {
            try
            {
                // The payload becomes a single `key` field; only a non-blank string expire_time is
                // stored, and a non-string value throws into the catch.
                var json = await PostAsync("/api/v1/verify/expire", new { key });
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
                {
                    if (data.TryGetProperty("expire_time", out var et))
                    {
                        string? timeVal = et.GetString();
                        if (!string.IsNullOrWhiteSpace(timeVal))
                            SetSetting("license_expire", timeVal);
                    }
                }
            }
            catch
            {
                // 不影响主流程
            }
        }

        // ==================================================================
        //  HTTP POST + MD5 签名
        // ==================================================================
        private async Task<string> PostAsync(string apiPath, object payload)
        {
            // Unix seconds as a string; the same value is signed together with ApiSecret, so the
            // timestamp and signature travel as a pair.
            var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

            // 合并签名参数 + 业务参数
            var dict = new Dictionary<string, object?>
            {
                ["timestamp"] = ts,
                ["sign"] = CyrebexConfig.Md5Hex(CyrebexConfig.ApiSecret + ts),
                ["instance_id"] = CyrebexConfig.InstanceId,
            };
            // Payload properties are copied by reflection from the anonymous object; a property
            // named timestamp, sign or instance_id would replace the signing fields set above.
            foreach (var prop in payload.GetType().GetProperties())
            {
                dict[prop.Name] = prop.GetValue(payload);
            }

            var body = new StringContent(
                JsonSerializer.Serialize(dict),
                Encoding.UTF8, "application/json");

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The HTTP status is not checked: the body is returned for any status, and callers
            // judge success from its JSON `code`. The 10-second limit applies to the POST call.
            var resp = await _httpClientFactory.CreateClient().PostAsync(
                CyrebexConfig.ApiUrl.TrimEnd('/') + apiPath, body, cts.Token);
            return await resp.Content.ReadAsStringAsync();
        }
    }
}
