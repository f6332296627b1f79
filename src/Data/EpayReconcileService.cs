using Microsoft.Extensions.Logging;

namespace quavevik.Data;

/// <summary>
/// 易支付对账后台服务：异步回调丢失时，定期向网关查询近期待支付的支付宝/微信订单，已支付则发货。
/// </summary>
public class EpayReconcileService : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly OrderService _orders;
    private readonly PayService _pays;
    private readonly MailService _mail;
    private readonly ILogger<EpayReconcileService> _logger;

    public EpayReconcileService(OrderService orders, PayService pays, MailService mail, ILogger<EpayReconcileService> logger)
    {
        _orders = orders; _pays = pays; _mail = mail; _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // 启动后等待 30 秒让应用稳定
        try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); }
        catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (DbHelper.IsInstalled() && _pays.IsEpayConfigured()) await RunOnceAsync();
            }
            catch (Exception ex) { _logger.LogError(ex, "[易支付对账] 执行异常"); }

            try { await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    internal async Task RunOnceAsync()
    {
        // 支付页 5 分钟内未付即取消，这里只看最近 1 小时内创建的订单
        foreach (var o in _orders.GetPendingEpayOrders(BeijingTime.Now.AddHours(-1)))
        {
            var (ok, paid, _) = await _pays.QueryRemoteOrder(o.OrderNo);
            if (!ok || !paid) continue;
            var (succ, fail) = _orders.PaySuccess(o.OrderNo);
            if (succ)
            {
                _logger.LogInformation("[易支付对账] 订单 {OrderNo} 网关已支付，已发货", o.OrderNo);
                continue;
            }
            _logger.LogWarning("[易支付对账] 订单 {OrderNo} 发货失败：{Err}", o.OrderNo, fail);
            await _mail.NotifyAdminAlert("订单 " + o.OrderNo + " 发货失败",
                $"<p>订单号：{o.OrderNo}</p><p>失败原因：{System.Net.WebUtility.HtmlEncode(fail)}</p><p>请及时补充卡密或联系买家处理。</p>");
        }
    }
}
