/*
 * Polls a Tron receiving address for confirmed USDT TRC20 transfers, marks matching pending orders
 * as paid, then ships them automatically. ExecuteAsync runs on a configurable interval. Each pass
 * is gated on install state, the usdt_monitor_enabled flag and a non-empty address, and then calls
 * ScanAndMatch. ScanAndMatch pulls the 50 newest transfers, from TronGrid hosts only when an API
 * key is set and otherwise from TronScan, and normalises the two response shapes. It then hands
 * each amount and time to MatchOrder, checking against the pending orders loaded at the start of
 * the pass. Handled txids live as a JSON list in the settings store, which is read once per pass
 * and rewritten after each match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace quavevik.Data
{
    /// <summary>
    /// USDT 到账监听服务（纯代码解析，不使用 AI）。
    ///
    /// 轮询策略（TronGrid 为主）：
    ///   1. 如有 TronGrid API Key → 用 TronGrid /v1/accounts/{addr}/transactions/trc20（稳定、快）
    ///   2. 无 API Key 或 TronGrid 均失败 → TronScan 备用（易限流，仅作应急）
    ///   未配置自定义地址时自动在 singapore.trongrid.io / trongrid.io / frankfurt.trongrid.io 间切换。
    ///
    /// 订单匹配规则：
    ///   1. 链上金额 vs 待支付订单应付 USDT（CNY/汇率），误差 ≤ 2%（上下浮动）或 ≤ 0.5 USDT
    ///   2. 交易时间必须在订单创建之后（允许订单创建前 5 分钟的误差）
    ///   3. 同一笔链上交易（txid）只处理一次；一个订单只匹配一笔交易
    /// </summary>
    public class UsdtMonitorService : Microsoft.Extensions.Hosting.BackgroundService
    {
        /// <summary>
        /// _orders supplies the pending USDT orders and performs the automatic shipping, and _pays
        /// confirms the payment before shipping is attempted.
        /// </summary>
        private readonly OrderService _orders;
        private readonly PayService _pays;
        private readonly SettingService _settings;
        private readonly System.Net.Http.IHttpClientFactory _httpFactory;
        private readonly Microsoft.Extensions.Logging.ILogger<UsdtMonitorService> _logger;

        /// <summary>
        /// A transfer counts only if it carries this token contract address. TronGrid data is
        /// compared to it case-sensitively and TronScan data case-insensitively.
        /// </summary>
        private const string UsdtContract = "TR7NHqjeKQxGTCi8q8ZY4pL8otSzgjLj6t";
        /// <summary>
        /// Together with ToleranceRate this sets a floor. Any order due up to 25 USDT gets a fixed
        /// 0.5 USDT window, and larger orders get 2 % of the due amount, since 25 × 0.02 = 0.5.
        /// </summary>
        private const double MinTolerance = 0.5;      // 绝对最小容忍度（USDT）
        private const double ToleranceRate = 0.02;     // 百分比容忍度（默认 2%）
        /// <summary>
        /// SaveProcessedTxids applies this cap when it writes the set back, and ids beyond it are
        /// dropped from storage.
        /// </summary>
        private const int MaxTxidKeep = 200;           // 已处理 txid 最大保存数量

        public UsdtMonitorService(OrderService orders, PayService pays, SettingService settings, System.Net.Http.IHttpClientFactory httpFactory, Microsoft.Extensions.Logging.ILogger<UsdtMonitorService> logger)
        {
            _orders = orders; _pays = pays; _settings = settings; _httpFactory = httpFactory; _logger = logger;
        }

        protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
        {
            // 启动后等待 30 秒让应用稳定
            await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(30), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                // This fallback delay is used when a pass throws before the interval setting is
                // read.
                var interval = 30;
                try
                {
                    // Each gate waits 60 s and uses continue to skip the trailing interval delay,
                    // so a disabled or unconfigured monitor rechecks its settings once a minute.
                    if (!DbHelper.IsInstalled()) { await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(60), stoppingToken); continue; }

                    var enabled = _settings.Get("usdt_monitor_enabled", "0");
                    if (enabled != "1") { await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(60), stoppingToken); continue; }

                    var addr = _settings.Get("usdt_address", "").Trim();
                    if (string.IsNullOrEmpty(addr)) { await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(60), stoppingToken); continue; }

                    // The interval is floored at 10 s. A setting of "5" becomes 10, "45" stays 45,
                    // and a non-numeric value falls back to 30.
                    interval = int.TryParse(_settings.Get("usdt_monitor_interval", "30"), out var iv) ? System.Math.Max(iv, 10) : 30;

                    await ScanAndMatch(addr, stoppingToken);
                }
                catch (System.OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (System.Exception ex)
                {
                    // Any other failure is logged and the loop still sleeps and retries, so one
                    // bad pass does not stop the service.
                    _logger.LogError(ex, "[USDT监听] 执行异常");
                }

                // Cancellation during this sleep ends the loop, which is the normal shutdown path
                // between passes.
                try { await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(interval), stoppingToken); }
                catch (System.OperationCanceledException) { break; }
            }
        }

        /// <summary>查询收款地址的 USDT 转账记录，与待支付订单匹配</summary>
        internal async System.Threading.Tasks.Task ScanAndMatch(string usdtAddress, System.Threading.CancellationToken ct)
        {
            // Pending orders are loaded once per pass, and matched orders are removed from this
            // list. A second transfer of the same amount in the same pass therefore cannot settle
            // an order twice.
            var pendingOrders = _orders.GetPendingUsdtOrders();
            // With no pending orders the pass returns before any network call is made.
            if (pendingOrders.Count == 0) return;

            using var client = _httpFactory.CreateClient();
            List<JsonElement> txList;
            try
            {
                // The 12 s timeout applies to each request, so trying three TronGrid hosts plus
                // TronScan can take up to about 48 s in one pass.
                client.Timeout = System.TimeSpan.FromSeconds(12);

                // 依次尝试多个数据源，任一成功即返回：
                // 1) 若配置了 TronGrid API Key，主打 TronGrid（稳定、高速、支持自定义域名）
                // 2) 公共主备 TronScan（易限流，仅作备用）
                txList = new List<JsonElement>();
                // This flag also decides which field layout the parse loop below expects. It is
                // set only after TronGrid data has actually been collected.
                var usedTronGrid = false;

                var tgKey = _settings.Get("usdt_trongrid_api_key", "").Trim();
                if (!string.IsNullOrWhiteSpace(tgKey))
                {
                    // The key header is set on this client, so it is also sent with the TronScan
                    // fallback request if every TronGrid host fails.
                    client.DefaultRequestHeaders.Add("TRON-PRO-API-KEY", tgKey);
                    var customTgApi = _settings.Get("usdt_api_url", "").Trim().TrimEnd('/');
                    // A custom base URL replaces the built-in host list entirely. Its trailing
                    // slash was trimmed above so the path joins without a double slash.
                    var tgHosts = !string.IsNullOrWhiteSpace(customTgApi)
                        ? new[] { customTgApi }
                        : new[] { "https://api.singapore.trongrid.io", "https://api.trongrid.io", "https://api.frankfurt.trongrid.io" };
                    foreach (var host in tgHosts)
                    {
                        try
                        {
                            // only_confirmed keeps unconfirmed transfers out. Newest-first order
                            // with limit 50 means each pass sees only the 50 most recent
                            // transfers, so older unmatched ones drop out of view.
                            var url = $"{host}/v1/accounts/{usdtAddress}/transactions/trc20?only_confirmed=true&limit=50&order_by=block_timestamp,desc";
                            var body = await client.GetStringAsync(url, ct);
                            if (string.IsNullOrWhiteSpace(body)) continue;
                            using var doc = System.Text.Json.JsonDocument.Parse(body);
                            // A body without success:true or without a data array is treated like
                            // a failed request, and the next host is tried.
                            if (!doc.RootElement.TryGetProperty("success", out var sEl) || !sEl.GetBoolean()) continue;
                            if (!doc.RootElement.TryGetProperty("data", out var dataEl) || dataEl.ValueKind != JsonValueKind.Array) continue;
                            // Clone detaches each element from the JsonDocument, which is disposed
                            // when this iteration ends.
                            foreach (var tel in dataEl.EnumerateArray()) txList.Add(tel.Clone());
                            usedTronGrid = true;
                            // The first host that succeeds ends the loop. Later hosts are reached
                            // only after an exception or a rejected response.
                            break;
                        }
                        catch (System.Exception ex)
                        {
                            _logger.LogWarning("[USDT监听] TronGrid {Host} 请求失败：{Msg}", host, ex.Message);
                        }
                    }
                }

                // TronScan is used when no key is set or when no TronGrid host returned data. A
                // failure here is only logged and leaves txList empty.
                if (!usedTronGrid)
                {
                    try
                    {
                        var tsUrl = $"https://apilist.tronscan.org/api/token_trc20/transfers" +
                                    $"?address={usdtAddress}&limit=50&sort=-timestamp" +
                                    $"&contract_address={UsdtContract}";
                        var tsBody = await client.GetStringAsync(tsUrl, ct);
                        if (!string.IsNullOrWhiteSpace(tsBody))
                        {
                            using var doc = System.Text.Json.JsonDocument.Parse(tsBody);
                            if (doc.RootElement.TryGetProperty("token_transfers", out var tt) && tt.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var tel in tt.EnumerateArray()) txList.Add(tel.Clone());
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _logger.LogWarning("[USDT监听] TronScan API 请求失败：{Msg}", ex.Message);
                    }
                }

                // If both sources come back empty, the pass ends without reading the rate or
                // touching the processed-txid store.
                if (txList.Count == 0) return;
                var processed = GetProcessedTxids();
                var rate = GetUsdtRate();

                foreach (var tx in txList)
                {
                    try
                    {
                        // The transaction id is the deduplication key. Transfers without one are
                        // skipped, and ids already stored are skipped before any field parsing.
                        var txid = tx.TryGetProperty("transaction_id", out var txidEl) ? txidEl.GetString() ?? "" : "";
                        if (string.IsNullOrEmpty(txid) || processed.Contains(txid)) continue;

                        // 解析字段。兼容两种格式：
                        //   (A) TronGrid /v1/accounts/{addr}/transactions/trc20：token_info / type / to / value / block_timestamp
                        //   (B) TronScan /token_trc20/transfers：contract_address / event_type / to_address / quant / block_ts
                        string toLower; string rawValue; string contract; string symbol; int decimals; long ts;
                        // The branch follows the source rather than which fields are present. Each
                        // branch rejects transfers whose contract, symbol or type do not match.
                        // The TronScan branch also rejects those whose contractRet is not SUCCESS.
                        if (usedTronGrid)
                        {
                            if (!tx.TryGetProperty("token_info", out var tki) || tki.ValueKind != JsonValueKind.Object) continue;
                            contract = tki.TryGetProperty("address", out var aEl) ? aEl.GetString() ?? "" : "";
                            symbol = tki.TryGetProperty("symbol", out var smEl) ? smEl.GetString() ?? "" : "";
                            if (contract != UsdtContract || !symbol.Equals("USDT", System.StringComparison.OrdinalIgnoreCase)) continue;
                            var typ = tx.TryGetProperty("type", out var typEl) ? typEl.GetString() ?? "" : "";
                            if (!typ.Equals("Transfer", System.StringComparison.OrdinalIgnoreCase)) continue;
                            toLower = tx.TryGetProperty("to", out var toEl) ? toEl.GetString() ?? "" : "";
                            if (!TryGetRawNumber(tx, "value", out rawValue)) continue;
                            // Decimals default to 6 when token_info has no usable value, and a
                            // numeric string is accepted through TryGetInt32.
                            decimals = tki.TryGetProperty("decimals", out var dEl) && TryGetInt32(dEl, out var dInt) ? dInt : 6;
                            // GetInt64 throws if block_timestamp is not a number. The
                            // per-transaction catch below then skips that transfer.
                            ts = tx.TryGetProperty("block_timestamp", out var tsEl) ? tsEl.GetInt64() : 0;
                        }
                        else
                        {
                            contract = tx.TryGetProperty("contract_address", out var cEl) ? cEl.GetString() ?? "" : "";
                            if (!string.Equals(contract, UsdtContract, System.StringComparison.OrdinalIgnoreCase)) continue;
                            var evt = tx.TryGetProperty("event_type", out var evEl) ? evEl.GetString() ?? "" : "";
                            if (!evt.Equals("Transfer", System.StringComparison.OrdinalIgnoreCase)) continue;
                            var cr = tx.TryGetProperty("contractRet", out var crEl) ? crEl.GetString() ?? "" : "";
                            if (!cr.Equals("SUCCESS", System.StringComparison.OrdinalIgnoreCase)) continue;
                            toLower = tx.TryGetProperty("to_address", out var toEl) ? toEl.GetString() ?? "" : "";
                            if (!TryGetRawNumber(tx, "quant", out rawValue)) continue;
                            decimals = 6;
                            // Without tokenInfo the symbol is assumed to be USDT, which leaves the
                            // contract check above as the only token filter.
                            if (tx.TryGetProperty("tokenInfo", out var tinfo) && tinfo.ValueKind == JsonValueKind.Object)
                            {
                                symbol = tinfo.TryGetProperty("tokenAbbr", out var sEl) ? sEl.GetString() ?? "" : "";
                                decimals = tinfo.TryGetProperty("tokenDecimal", out var dEl) && TryGetInt32(dEl, out var dInt) ? dInt : 6;
                            }
                            else symbol = "USDT";
                            if (!symbol.Equals("USDT", System.StringComparison.OrdinalIgnoreCase)) continue;
                            ts = tx.TryGetProperty("block_ts", out var tEl) ? tEl.GetInt64() : 0;
                        }
                        // Only incoming transfers continue. The recipient must equal the
                        // configured address, compared case-insensitively, so transfers sent out
                        // from this address are ignored.
                        if (!string.Equals(toLower, usdtAddress, System.StringComparison.OrdinalIgnoreCase)) continue;

                        if (!long.TryParse(rawValue, out var rawVal)) continue;
                        // Raw integer units are scaled by 10^decimals, so a value of 10500000 with
                        // 6 decimals gives 10.5 USDT. long.TryParse above has already rejected
                        // fractional or out-of-range strings.
                        var decimalAmount = rawVal / System.Math.Pow(10, decimals);
                        var txDt = BeijingTime.FromUnixTimeMilliseconds(ts);

                        // 确定性匹配：按下单时间倒序遍历待支付订单，
                        // |链上金额 − 应付USDT| ≤ max(应付USDT×2%, 0.5)，且交易时间不早于下单前 5 分钟
                        var matched = MatchOrder(pendingOrders, decimalAmount, txDt, rate);
                        if (matched == null)
                        {
                            continue;
                        }
                        // Removing the matched order prevents a later transfer in this pass from
                        // matching it again.
                        pendingOrders.Remove(matched);

                        _logger.LogInformation("[USDT监听] 匹配成功：订单 {OrderNo}，金额 {Amount} USDT，txid={TxId}，数据源={Source}",
                            matched.OrderNo, decimalAmount, txid, usedTronGrid ? "TronGrid" : "TronScan");

                        // Only the success flag of the returned tuple is used, and shipping is
                        // attempted only when confirmation succeeded.
                        var ok = _pays.ConfirmUsdtPayment(matched.Id).Item1;
                        if (ok)
                        {
                            var (shipped, shipErr) = _orders.AutoShip(matched.Id);
                            if (!shipped)
                            {
                                _logger.LogWarning("[USDT监听] 订单 {OrderNo} 收款已确认但发货失败：{Err}", matched.OrderNo, shipErr);
                            }
                            else
                            {
                                _logger.LogInformation("[USDT监听] 订单 {OrderNo} 已自动发货", matched.OrderNo);
                            }
                        }

                        // The txid is recorded whether or not confirmation or shipping succeeded,
                        // so a matched transfer is never applied again. Unmatched transfers are
                        // never recorded and are re-evaluated every pass while they stay among the
                        // newest 50.
                        processed.Add(txid);
                        // Saving after each match keeps earlier matches recorded even if a later
                        // transfer in the same pass throws.
                        SaveProcessedTxids(processed);
                    }
                    catch (System.Exception ex)
                    {
                        // An exception while handling one transfer skips only that transfer, and
                        // the loop continues with the next one.
                        _logger.LogWarning(ex, "[USDT监听] 单条交易处理失败，已跳过");
                    }
                }
            }
            finally
            {
                client?.Dispose();
            }
        }

        /// <summary>从 JSON 元素获取原始数字字符串（支持 number / string）</summary>
        private static bool TryGetRawNumber(System.Text.Json.JsonElement el, string prop, out string value)
        {
            // The number text is returned unparsed for the caller's long.TryParse. A numeric JSON
            // value written in exponent form keeps its raw text and then fails that parse.
            value = "0";
            if (!el.TryGetProperty(prop, out var v)) return false;
            if (v.ValueKind == JsonValueKind.String) { value = v.GetString() ?? "0"; return true; }
            if (v.ValueKind == JsonValueKind.Number) { value = v.GetRawText(); return true; }
            return false;
        }

        /// <summary>从 JSON 元素安全转成 int（兼容 number / string）</summary>
        private static bool TryGetInt32(System.Text.Json.JsonElement el, out int value)
        {
            // Both JSON numbers and numeric strings are accepted. Any other kind returns false
            // with value 0, and the callers then fall back to 6 decimals.
            value = 0;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out value)) return true;
            if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out value)) return true;
            return false;
        }

        /// <summary>
        /// 确定性匹配规则（不依赖随机数）：
        /// 1) 按订单下单时间倒序（同一金额，取最晚创建的那笔订单匹配，优先服务新订单）
        /// 2) 交易时间必须在订单创建之后（允许订单创建前 5 分钟的宽限期）
        /// 3) 应付金额 = 订单人民币金额 / 当前汇率；误差 ≤ 金额×2% 或 ≤ 0.5 USDT（取大值）
        /// </summary>
        private static Order MatchOrder(List<Order> orders, double amountUsdt, DateTime txTime, double rate)
        {
            // Orders are checked newest first, so when two pending orders share a due amount the
            // later-created one takes the transfer.
            foreach (var o in orders.OrderByDescending(o => o.CreatedAt))
            {
                // Due amount is CNY divided by the rate. At a rate of 7.2, 72 CNY is due as 10
                // USDT with tolerance max(0.5, 0.2) = 0.5, so 9.5–10.5 matches. 720 CNY is due as
                // 100 USDT with tolerance 2, so 98–102 matches.
                var due = (double)o.Amount / rate;
                var tol = System.Math.Max(MinTolerance, due * ToleranceRate);
                if (System.Math.Abs(amountUsdt - due) <= tol)
                {
                    // 交易时间必须晚于下单时间（允许订单创建前 5 分钟的宽限期）
                    if (txTime >= o.CreatedAt.AddMinutes(-5))
                    {
                        return o;
                    }
                }
            }
            // Returns null when no order fits both the amount and the time rule, and the caller
            // then leaves the txid unrecorded.
            return null;
        }

        /// <summary>获取当前 USDT 汇率（人民币/USDT）；未配置时使用默认 7.2</summary>
        private double GetUsdtRate()
        {
            var s = _settings.Get("usdt_rate", "7.2");
            // Unparsable, zero, negative or NaN values fall back to 7.2. The negated test !(v > 0)
            // is what catches NaN.
            if (!double.TryParse(s, out var v) || !(v > 0)) return 7.2;
            return v;
        }

        /// <summary>已处理的链上交易 txid 集合（存储在 settings 表）</summary>
        private System.Collections.Generic.HashSet<string> GetProcessedTxids()
        {
            // A missing setting parses as an empty list. Unreadable JSON also yields an empty set,
            // and then every recent transfer counts as unprocessed again.
            var s = _settings.Get("usdt_processed_txids", "[]");
            try
            {
                var arr = JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(s) ?? new();
                return new System.Collections.Generic.HashSet<string>(arr);
            }
            catch { return new System.Collections.Generic.HashSet<string>(); }
        }

        private void SaveProcessedTxids(System.Collections.Generic.HashSet<string> txids)
        {
            // At most MaxTxidKeep ids are kept by skipping from the start of the set's
            // enumeration, so 250 ids skip 50 and store 200.
            var list = txids.Skip(System.Math.Max(0, txids.Count - MaxTxidKeep)).ToList();
            _settings.Set("usdt_processed_txids", JsonSerializer.Serialize(list));
        }
    }
}
