/*
 * Runs a hosted loop that sleeps until the next daily check time in Beijing time, then emails the
 * admin a table of products whose stock is at or below a configured threshold. ExecuteAsync
 * computes the wait from GetCheckTime and then calls RunOnceAsync, which checks the enable flag
 * and threshold and builds the HTML. The time is re-read before every wait, so a changed setting
 * takes effect from the following cycle, and any error is logged without ending the loop.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net;

namespace quavevik.Data
{
    /// <summary>
    /// 卡密库存预警后台服务：
    /// 每天 stock_warn_time（默认 09:00）检查库存低于或等于阈值的商品，并发送邮件预警
    /// </summary>
    public class StockWarnService : BackgroundService
    {
        private readonly ProductService _products;
        private readonly SettingService _settings;
        private readonly MailService _mail;
        private readonly ILogger<StockWarnService> _logger;

        public StockWarnService(ProductService products, SettingService settings, MailService mail, ILogger<StockWarnService> logger)
        {
            _products = products;
            _settings = settings;
            _mail = mail;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // 计算下次预警时间（每天 stock_warn_time，如 14:10）；未安装时无库可读，按默认 09:00
                    var (h, m) = DbHelper.IsInstalled() ? GetCheckTime() : (9, 0);
                    var now = BeijingTime.Now;
                    var next = BeijingTime.Today.AddHours(h).AddMinutes(m);
                    // A time already passed today moves to tomorrow; e.g. at 10:30 with 09:00
                    // configured the wait is 22.5 hours, and at exactly 09:00 it is a full day.
                    if (next <= now) next = next.AddDays(1);
                    await Task.Delay(next - now, stoppingToken);
                    // Cancellation during the delay throws and is turned into a clean exit by the
                    // filtered catch; this check covers a token cancelled just as the delay
                    // finished.
                    if (stoppingToken.IsCancellationRequested) break;
                    await RunOnceAsync();
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (Exception ex) { _logger.LogError(ex, "[库存预警] 执行异常"); }
            }
        }

        /// <summary>一次预警：开启时把库存 ≤ 阈值的商品发邮件给管理员</summary>
        internal async Task RunOnceAsync()
        {
            if (!DbHelper.IsInstalled()) return;

            // 开关或阈值未启用则跳过
            if (_settings.Get("stock_warn_enabled", "0") != "1") return;
            // A non-number, zero or negative threshold skips the check; e.g. "0" sends nothing,
            // while "10" lists products with 10 or fewer left.
            if (!int.TryParse(_settings.Get("stock_warn_threshold", "10"), out var threshold) || threshold < 1) return;
            // 收集库存 ≤ 阈值的商品，库存升序
            var low = _products.GetAll().Where(p => p.Stock <= threshold).OrderBy(p => p.Stock).ToList();
            if (low.Count == 0) return;

            // 构造邮件内容
            var rows = string.Join("", low.Select(p =>
                $"<tr><td>{WebUtility.HtmlEncode(p.Name)}</td><td style=\"text-align:center\">{p.Stock}</td><td style=\"text-align:center\">{threshold}</td></tr>"));
            // Product names are HTML-encoded, while stock and threshold are integers inserted as
            // they are; the subject carries the count of listed products.
            var html = $"<h3>卡密库存预警</h3><p>以下商品库存已低于或等于阈值（{threshold} 条），请及时补充卡密：</p>" +
                       "<table border='1' cellpadding='6' style='border-collapse:collapse'><tr><th>商品</th><th>剩余库存</th><th>预警阈值</th></tr>" +
                       rows + "</table>";
            // A send failure is caught by the loop's generic handler in ExecuteAsync. It is logged,
            // and the loop continues to the next day.
            await _mail.NotifyAdminAlert($"卡密库存预警（{low.Count} 个商品）", html);
            _logger.LogInformation("[库存预警] 已发送邮件，低库存商品 {Count} 个", low.Count);
        }

        /// <summary>读取每日预警时间，默认 09:00</summary>
        private (int h, int m) GetCheckTime()
        {
            var t = _settings.Get("stock_warn_time", "09:00").Trim();
            var parts = t.Split(':');
            // Accepts exactly two parts within range, so "9:5" gives (9, 5), while "24:00", "9" or
            // "09:00:00" fall back to 09:00.
            if (parts.Length == 2 && int.TryParse(parts[0], out var h) && h >= 0 && h <= 23 &&
                int.TryParse(parts[1], out var m) && m >= 0 && m <= 59)
            {
                return (h, m);
            }
            return (9, 0);
        }
    }
}
