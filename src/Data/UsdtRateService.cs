/*
 * Keeps the usdt_rate setting in step with a fetched USDT/CNY price every 10 minutes while
 * usdt_rate_auto is 1. ExecuteAsync waits 60 s and then calls RunOnceAsync once per cycle.
 * RunOnceAsync asks FetchRateAsync for a rate and writes it, rounded to two decimals, only when
 * the rate is positive. FetchRateAsync tries the sources in a fixed order through TryChannelAsync,
 * which turns every failure into 0, and stops at the first positive value. Each parser passes its
 * number through Validate, so a value outside 3–20 counts as no answer and the stored rate is left
 * as it was.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace quavevik.Data
{
    /// <summary>
    /// USDT 汇率自动更新后台服务。
    /// 每 10 分钟获取一次当前 USDT / CNY 的最新汇率，
    /// 开启（usdt_rate_auto=1）后自动写入 settings 表（key=usdt_rate），
    /// 关闭时保留手动设定的汇率不变。
    ///
    /// 数据源优先级：
    /// 1) 自定义 API（设置里可填，返回 JSON 须含 cny / price / last 字段）
    /// 2) er-api.com（全球外汇源，免费无需 Key）
    /// 3) MEXC（国内可直连，免费无需 Key，USDT-CNY）
    /// 4) OKX（国内可直连，免费无需 Key，USDT-CNY 主市场）
    /// 5) CoinGecko（国际，备用，偶被屏蔽）
    /// 6) 均获取失败时保持原汇率不变、扫描器继续运行
    /// </summary>
    public class UsdtRateService : Microsoft.Extensions.Hosting.BackgroundService
    {
        /// <summary>
        /// _settings is read for the auto flag and the custom URL, and written for usdt_rate.
        /// </summary>
        private readonly SettingService _settings;
        private readonly System.Net.Http.IHttpClientFactory _httpFactory;
        private readonly Microsoft.Extensions.Logging.ILogger<UsdtRateService> _logger;

        public UsdtRateService(SettingService settings, System.Net.Http.IHttpClientFactory httpFactory, Microsoft.Extensions.Logging.ILogger<UsdtRateService> logger)
        {
            _settings = settings; _httpFactory = httpFactory; _logger = logger;
        }

        protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
        {
            // 启动后等待 60 秒让应用完全稳定
            await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(60), stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                // Cancellation during a fetch ends the loop. Other exceptions are logged, and the
                // 10-minute wait still follows.
                try
                {
                    await RunOnceAsync(stoppingToken);
                }
                catch (System.OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (System.Exception ex)
                {
                    _logger.LogError(ex, "[汇率] 自动获取异常");
                }

                // 每 10 分钟获取一次
                try { await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromMinutes(10), stoppingToken); }
                catch (System.OperationCanceledException) { break; }
            }
        }

        /// <summary>一次刷新：开启 usdt_rate_auto 时获取汇率并写入 usdt_rate</summary>
        internal async Task RunOnceAsync(CancellationToken stoppingToken)
        {
            // Both conditions are rechecked every cycle, so switching usdt_rate_auto takes effect
            // within 10 minutes without a restart.
            if (DbHelper.IsInstalled() && _settings.Get("usdt_rate_auto", "0") == "1")
            {
                var newRate = await FetchRateAsync(stoppingToken);
                if (newRate > 0)
                {
                    // The rate is stored as text rounded to two decimals, so 7.1834 becomes
                    // "7.18". This is the value the monitor later reads back and parses.
                    _settings.Set("usdt_rate", newRate.ToString("0.00"));
                    _logger.LogInformation("[汇率] 自动获取成功：1 USDT = {Rate} CNY", newRate.ToString("0.00"));
                }
                else
                {
                    // A result of 0 leaves usdt_rate untouched, so a manually set rate survives
                    // the failed fetch.
                    _logger.LogWarning("[汇率] 本次获取失败，保持手动汇率不变");
                }
            }
        }

        /// <summary>
        /// 获取当前 USDT/CNY 汇率（人民币），按优先级尝试：
        /// 自定义 API → er-api.com → MEXC → OKX → CoinGecko
        /// 全部失败返回 0
        /// </summary>
        private async Task<double> FetchRateAsync(CancellationToken ct)
        {
            using var client = _httpFactory.CreateClient();
            // One client with a 12 s timeout is shared by every channel, so falling through all
            // five sources can take up to about 60 s.
            client.Timeout = System.TimeSpan.FromSeconds(12);

            // 1) 用户自定义 API
            var custom = _settings.Get("usdt_rate_api", "").Trim();
            if (!string.IsNullOrWhiteSpace(custom))
            {
                // The custom URL is tried only when one is set. A 0 from it falls through to the
                // public sources.
                var v = await TryChannelAsync("自定义API", () => ParseCustomAsync(client, custom, ct));
                if (v > 0) return v;
            }

            // 2) er-api.com（全球外汇源，免费无需 Key）
            var v2 = await TryChannelAsync("er-api", () => ParseErApiAsync(client, ct));
            if (v2 > 0) return v2;

            // 3) MEXC（国内可直连，免费无需 Key，比 OKX 稳定）
            var v3 = await TryChannelAsync("MEXC", () => ParseMexcAsync(client, ct));
            if (v3 > 0) return v3;

            // 4) OKX（国内可直连）
            var v4 = await TryChannelAsync("OKX", () => ParseOkxAsync(client, ct));
            if (v4 > 0) return v4;

            // 5) CoinGecko（国际，兜底）
            return await TryChannelAsync("CoinGecko", () => ParseJsonPathAsync(client,
                "https://api.coingecko.com/api/v3/simple/price?ids=tether&vs_currencies=cny",
                ct, "tether", "cny"));
        }

        /// <summary>
        /// Wraps each channel so no exception escapes. A success logs and returns the value, while
        /// unparsable data, HttpClient timeouts (OperationCanceledException) and other exceptions
        /// each log and return 0.
        /// </summary>
        private async Task<double> TryChannelAsync(string name, Func<Task<double>> fetch)
        {
            try
            {
                var v = await fetch();
                if (v > 0) { _logger.LogInformation("[汇率] {Channel} 成功：1 USDT = {Rate} CNY", name, v.ToString("0.00")); return v; }
                _logger.LogWarning("[汇率] {Channel} 返回数据无法解析，已跳过", name);
                return 0;
            }
            catch (OperationCanceledException) { _logger.LogWarning("[汇率] {Channel} 请求超时（12 秒），已跳过", name); return 0; }
            catch (System.Exception ex) { _logger.LogWarning("[汇率] {Channel} 请求失败：{Error}", name, ex.Message); return 0; }
        }

        /// <summary>自定义 API：假设返回 JSON 含 cny 字段（或 price / last）</summary>
        private static async Task<double> ParseCustomAsync(System.Net.Http.HttpClient client, string url, CancellationToken ct)
        {
            var body = await client.GetStringAsync(url, ct);
            if (string.IsNullOrWhiteSpace(body)) return 0;
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            foreach (var k in new[] { "cny", "price", "last" })
            {
                // The keys are tried in the order cny, price, last. The first value that parses
                // and lies in 3–20 wins, so an out-of-range cny falls through to price.
                if (root.TryGetProperty(k, out var el) && TryGetDouble(el, out var v) && Validate(v) > 0) return Validate(v);
            }
            return 0;
        }

        /// <summary>通用深路径解析（按 path 逐级取值，用于 CoinGecko）</summary>
        private static async Task<double> ParseJsonPathAsync(System.Net.Http.HttpClient client, string url, CancellationToken ct, params string[] path)
        {
            var body = await client.GetStringAsync(url, ct);
            if (string.IsNullOrWhiteSpace(body)) return 0;
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var el = doc.RootElement;
            foreach (var p in path)
            {
                // Each path step must land on an object that has that key. For CoinGecko the steps
                // tether then cny reach the number, and any missing step yields 0.
                if (el.ValueKind == System.Text.Json.JsonValueKind.Object && el.TryGetProperty(p, out var child)) el = child;
                else return 0;
            }
            return TryGetDouble(el, out var rv) ? Validate(rv) : 0;
        }

        /// <summary>OKX：USDT-CNY 最近成交价 data[0].last</summary>
        private static async Task<double> ParseOkxAsync(System.Net.Http.HttpClient client, CancellationToken ct)
        {
            var body = await client.GetStringAsync("https://www.okx.com/api/v5/market/ticker?instId=USDT-CNY", ct);
            if (string.IsNullOrWhiteSpace(body)) return 0;
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("data", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array && arr.GetArrayLength() > 0)
            {
                // Only the first entry in data is read, and its last value may be a number or a
                // numeric string.
                if (arr[0].TryGetProperty("last", out var el) && TryGetDouble(el, out var v)) return Validate(v);
            }
            return 0;
        }

        /// <summary>
        /// er-api.com：USDT-CNY 汇率（免费 API）
        /// GET https://open.er-api.com/v6/latest/USDT
        /// 读取 rates.CNY，即 1 USDT 兑换的人民币数量
        /// </summary>
        private static async Task<double> ParseErApiAsync(System.Net.Http.HttpClient client, CancellationToken ct)
        {
            var body = await client.GetStringAsync("https://open.er-api.com/v6/latest/USDT", ct);
            if (string.IsNullOrWhiteSpace(body)) return 0;
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Requires result to equal "success" before rates.CNY is read. GetString throws if
            // result is not a string, and TryChannelAsync turns that into 0.
            if (root.TryGetProperty("result", out var resultEl) && resultEl.GetString() == "success"
                && root.TryGetProperty("rates", out var rates) && rates.ValueKind == System.Text.Json.JsonValueKind.Object
                && rates.TryGetProperty("CNY", out var el) && TryGetDouble(el, out var v))
                return Validate(v);
            return 0;
        }

        /// <summary>MEXC：USDT-CNY 最近成交价（国内可直连，无需代理）</summary>
        private static async Task<double> ParseMexcAsync(System.Net.Http.HttpClient client, CancellationToken ct)
        {
            var body = await client.GetStringAsync("https://api.mexc.com/api/v3/ticker/price?symbol=USDTCNY", ct);
            if (string.IsNullOrWhiteSpace(body)) return 0;
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Only the top-level price field is read, and it may be a number or a numeric string.
            if (root.TryGetProperty("price", out var el) && TryGetDouble(el, out var v)) return Validate(v);
            return 0;
        }

        private static bool TryGetDouble(System.Text.Json.JsonElement el, out double v)
        {
            // Accepts JSON numbers and numeric strings such as "7.18". Any other kind sets v to 0
            // and returns false.
            if (el.ValueKind == System.Text.Json.JsonValueKind.Number && el.TryGetDouble(out v)) return true;
            if (el.ValueKind == System.Text.Json.JsonValueKind.String && double.TryParse(el.GetString(), out v)) return true;
            v = 0; return false;
        }

        /// <summary>合理范围校验：USDT/CNY 应在 3~20 之间</summary>
        private static double Validate(double v) { return (v >= 3 && v <= 20) ? v : 0; }
    }
}
