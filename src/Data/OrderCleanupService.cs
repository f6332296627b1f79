using Microsoft.Extensions.Logging;

namespace quavevik.Data;

/// <summary>
/// 订单清理后台服务：每小时删除创建时间早于 order_keep_days（1–7 天）的订单及操作日志。
/// </summary>
public class OrderCleanupService : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly OrderService _orders;
    private readonly SettingService _settings;
    private readonly ILogger<OrderCleanupService> _logger;

    public OrderCleanupService(OrderService orders, SettingService settings, ILogger<OrderCleanupService> logger)
    {
        _orders = orders; _settings = settings; _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // 启动后等待 60 秒让应用稳定
        try { await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken); }
        catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (DbHelper.IsInstalled()) RunOnce();
            }
            catch (Exception ex) { _logger.LogError(ex, "[订单清理] 执行异常"); }

            try { await Task.Delay(TimeSpan.FromHours(1), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    internal int RunOnce()
    {
        var days = int.TryParse(_settings.Get("order_keep_days", "1"), out var d) ? Math.Clamp(d, 1, 7) : 1;
        var deleted = _orders.DeleteBefore(BeijingTime.Now.AddDays(-days));
        if (deleted > 0) _logger.LogInformation("[订单清理] 已删除 {Count} 个超过 {Days} 天的订单", deleted, days);
        return deleted;
    }
}
