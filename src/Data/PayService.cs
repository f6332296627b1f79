/*
 * Builds signed redirect URLs for a payment gateway and checks the gateway's callbacks. It also
 * queries and probes the gateway, and handles USDT amounts and manual confirmation. All of this is
 * driven by key/value rows that GetSetting reads fresh on every call. BuildEpayUrl and
 * HandleNotify share one signing rule: drop empty values, sort by key, join as key=value with &,
 * append epay_key, then apply ComputeMd5. Callback and return URLs come from GetBaseUrl, which
 * needs either the site_url setting or a live HTTP request.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Dapper;

namespace quavevik.Data;

public class PayService
{
    private readonly DbHelper _db;
    private readonly IHttpContextAccessor _http;
    private readonly IHttpClientFactory _httpFactory;

    public PayService(DbHelper db, IHttpContextAccessor http, IHttpClientFactory httpFactory)
    {
        _db = db;
        _http = http;
        _httpFactory = httpFactory;
    }

    /// <summary>
    /// A missing row or a NULL value becomes an empty string, so callers only test for blank and
    /// never for null.
    /// </summary>
    private string GetSetting(string key)
    {
        using var conn = _db.GetConnection();
        return conn.ExecuteScalar<string>("SELECT `v` FROM `setting` WHERE `k`=@k", new { k = key }) ?? "";
    }

    public bool IsEpayConfigured()
    {
        var gw = GetSetting("epay_gateway");
        var pid = GetSetting("epay_merchant_id");
        var key = GetSetting("epay_key");
        return !string.IsNullOrWhiteSpace(gw) && !string.IsNullOrWhiteSpace(pid) && !string.IsNullOrWhiteSpace(key);
    }

    public bool IsUsdtConfigured()
    {
        var addr = GetSetting("usdt_address");
        return !string.IsNullOrWhiteSpace(addr);
    }

    public string BuildEpayUrl(Order order, string payType)
    {
        var gateway = GetSetting("epay_gateway").TrimEnd('/');
        var pid = GetSetting("epay_merchant_id");
        var key = GetSetting("epay_key");
        // Any payType other than wxpay, including null or usdt, is sent to the gateway as alipay.
        var type = payType switch
        {
            "alipay" => "alipay",
            "wxpay" => "wxpay",
            _ => "alipay"
        };

        var baseUrl = GetBaseUrl();
        // Without a base URL no notify or return URL can be built. An empty string is returned
        // instead, and the caller must treat it as failure.
        if (string.IsNullOrEmpty(baseUrl))
        {
            return "";
        }

        var notifyUrl = baseUrl + "/api/pay/notify";
        var returnUrl = baseUrl + "/order/result/" + order.OrderNo;

        var par = new SortedDictionary<string, string>
        {
            ["pid"] = pid,
            ["type"] = type,
            ["out_trade_no"] = order.OrderNo,
            ["name"] = order.ProductName,
            ["money"] = order.Amount.ToString("F2"),
            ["notify_url"] = notifyUrl,
            ["return_url"] = returnUrl
        };

        // The signature covers the raw, unencoded values, while the URL below carries encoded
        // ones. For example, pid=5 and money=1.00 are signed as "money=1.00&pid=5" with the key
        // appended directly after it.
        var sb = string.Join("&", par.Where(p => !string.IsNullOrEmpty(p.Value)).Select(p => p.Key + "=" + p.Value)) + key;
        var sign = ComputeMd5(sb);

        // URL 拼接时对 value 进行编码，避免特殊字符（如 # ? 空格）破坏参数结构
        var queryStr = string.Join("&", par
            .Where(p => !string.IsNullOrEmpty(p.Value))
            .Select(p => p.Key + "=" + WebUtility.UrlEncode(p.Value)));
        queryStr += "&sign=" + sign + "&sign_type=MD5";
        return gateway + "/submit.php?" + queryStr;
    }

    private string GetBaseUrl()
    {
        var raw = GetSetting("site_url").Trim();
        var url = raw.TrimEnd('/');
        if (!string.IsNullOrWhiteSpace(url))
        {
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }
            return url;
        }

        var req = _http.HttpContext?.Request;
        if (req is null)
        {
            return "";
        }

        // 优先读 X-Forwarded-Proto 取用户侧协议，保证回调/跳转 URL 与公网一致
        var scheme = req.Headers["X-Forwarded-Proto"].FirstOrDefault()?.Split(',')[0].Trim();
        if (string.IsNullOrWhiteSpace(scheme))
        {
            scheme = req.Scheme;
        }
        return $"{scheme}://{req.Host}";
    }

    /// <summary>
    /// Returns ok only when sign and sign_type are present, trade_status is exactly TRADE_SUCCESS
    /// and the signature matches. Every failure returns a null order number. A verified callback
    /// without out_trade_no yields ok with an empty string.
    /// </summary>
    public (bool ok, string outTradeNo) HandleNotify(Dictionary<string, string> param)
    {
        var key = GetSetting("epay_key");
        if (!param.ContainsKey("sign") || !param.ContainsKey("sign_type"))
        {
            return (false, null)!;
        }

        var sign = param["sign"];
        var tradeStatus = param.GetValueOrDefault("trade_status", "");
        if (tradeStatus != "TRADE_SUCCESS")
        {
            return (false, null)!;
        }

        var dic = new SortedDictionary<string, string>();
        foreach (var p in param.Where(p => p.Key is not ("sign" or "sign_type"))
                                 .Where(p => !string.IsNullOrEmpty(p.Value)))
        {
            dic[p.Key] = p.Value;
        }
        var signStr = string.Join("&", dic.Select(p => p.Key + "=" + p.Value)) + key;
        var expected = ComputeMd5(signStr);
        // Compares the UTF-8 bytes of both strings, and unequal lengths give false. Because
        // ComputeMd5 yields lowercase hex, an uppercase sign does not match.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(sign ?? ""), Encoding.UTF8.GetBytes(expected)))
        {
            return (false, null)!;
        }

        var outTradeNo = param.GetValueOrDefault("out_trade_no", "");
        return (true, outTradeNo);
    }

    /// <summary>主动查易支付订单状态（api.php?act=order）。返回 (ok, paid, message)。</summary>
    public async Task<(bool ok, bool paid, string message)> QueryRemoteOrder(string orderNo)
    {
        var gateway = GetSetting("epay_gateway").TrimEnd('/');
        var pid = GetSetting("epay_merchant_id");
        var key = GetSetting("epay_key");
        if (string.IsNullOrWhiteSpace(gateway) || string.IsNullOrWhiteSpace(pid) || string.IsNullOrWhiteSpace(key))
        {
            return (false, false, "易支付未配置");
        }

        var url = $"{gateway}/api.php?act=order&pid={Uri.EscapeDataString(pid)}&key={Uri.EscapeDataString(key)}&out_trade_no={Uri.EscapeDataString(orderNo)}";
        try
        {
            using var http = _httpFactory.CreateClient();
            http.Timeout = TimeSpan.FromSeconds(5);
            var json = await http.GetStringAsync(url);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Any code other than 1 returns not ok with the gateway's msg or a default text. This
            // includes a missing or non-integer code, which ReadJsonInt reads as 0.
            var code = ReadJsonInt(root, "code");
            if (code != 1)
            {
                return (false, false, root.TryGetProperty("msg", out var m) ? m.GetString() ?? "查询失败" : "查询失败");
            }
            var status = ReadJsonInt(root, "status");
            var paid = status == 1;
            return (true, paid, paid ? "已支付" : "未支付");
        }
        catch (Exception ex)
        {
            // Network errors, the 5-second timeout, a non-success status thrown by GetStringAsync
            // and malformed JSON all end here, and are reported with the gateway address.
            return (false, false, $"查询异常（目标 {gateway}）：{ex.Message}");
        }
    }

    /// <summary>测试易支付网关连通性（仅 GET 网关根路径检查可达性，不校验商户号/密钥）。</summary>
    public async Task<(bool ok, string message)> TestGatewayAsync()
    {
        var gateway = GetSetting("epay_gateway").Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(gateway))
        {
            return (false, "未配置网关地址");
        }
        if (!gateway.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !gateway.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            gateway = "https://" + gateway;
        }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var http = _httpFactory.CreateClient();
            http.Timeout = TimeSpan.FromSeconds(10);
            // Any response counts as reachable, including 4xx and 5xx codes. Only an exception,
            // such as a DNS failure or the 10-second timeout, gives not ok. The stopwatch stops
            // before the body is read.
            var resp = await http.GetAsync(gateway + "/");
            sw.Stop();
            var content = await resp.Content.ReadAsStringAsync();
            // Line breaks are flattened and the snippet is cut to its first 80 characters, so the
            // message stays on one line.
            var brief = content.Replace("\r", " ").Replace("\n", " ").Trim();
            if (brief.Length > 80)
            {
                brief = brief[..80];
            }
            return (true, $"连通正常（HTTP {(int)resp.StatusCode}，耗时 {sw.ElapsedMilliseconds}ms）；响应片段：{brief}");
        }
        catch (Exception ex)
        {
            sw.Stop();
            return (false, $"连接失败（目标 {gateway}，耗时 {sw.ElapsedMilliseconds}ms）：{ex.Message}");
        }
    }

    /// <summary>
    /// Accepts a JSON number that fits in int or a string holding an integer, so both 1 and "1"
    /// give 1. Missing, non-numeric or out-of-range values give 0.
    /// </summary>
    private static int ReadJsonInt(System.Text.Json.JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var v))
        {
            return 0;
        }
        if (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt32(out var n))
        {
            return n;
        }
        if (v.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(v.GetString(), out var m))
        {
            return m;
        }
        return 0;
    }

    public decimal CalcUsdtAmount(decimal cnyAmount)
    {
        var rateStr = GetSetting("usdt_rate");
        // An unparsable, zero or negative rate falls back to the built-in default. The result is
        // rounded to two decimals with Math.Round's default midpoint-to-even rule, e.g. 100 at
        // rate 7 gives 14.2857… and then 14.29.
        if (!decimal.TryParse(rateStr, out var rate) || rate <= 0)
        {
            rate = 7.2m;
        }
        return Math.Round(cnyAmount / rate, 2);
    }

    public string GetUsdtAddress()
    {
        return GetSetting("usdt_address");
    }

    public (bool ok, string msg) ConfirmUsdtPayment(int orderId)
    {
        using var conn = _db.GetConnection();
        conn.Open();
        var order = conn.QueryFirstOrDefault<Order>("SELECT * FROM `orders` WHERE `id`=@id", new { id = orderId });
        if (order is null)
        {
            return (false, "订单不存在");
        }
        // Any status other than pending is refused, with the same message the conditional update
        // returns when it changes no row.
        if (order.Status != "pending")
        {
            return (false, "订单状态不允许确认");
        }

        // The status is checked again in the update, so an order paid or cancelled meanwhile stays as it is.
        if (conn.Execute("UPDATE `orders` SET `status`='paid', `paid_at`=@paidAt WHERE `id`=@id AND `status`='pending'", new { id = orderId, paidAt = BeijingTime.Now }) == 0)
        {
            return (false, "订单状态不允许确认");
        }
        return (true, "");
    }

    private static string ComputeMd5(string input)
    {
        // Hashes the UTF-8 bytes and returns 32 lowercase hex characters, the form both signing
        // paths send and compare.
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
