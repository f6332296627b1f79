using Dapper;
using quavevik.Data;

namespace quavevik.Tests;

/// <summary>
/// The background services, one pass each as their loops run it, against the stand-ins of
/// stubs/start, and the mails the shop sends to the SMTP stand-in.
/// </summary>
[Collection("shop")]
public class BackgroundTests(ShopFixture shop)
{
    static readonly HttpClient StandIn = new();
    SettingService Settings => shop.Get<SettingService>();
    OrderService Orders => shop.Get<OrderService>();

    /// <summary>Sets shop settings for one test and puts the old values back when disposed.</summary>
    IDisposable Use(params (string Key, string Value)[] settings)
    {
        var old = settings.Select(s => (s.Key, Settings.Get(s.Key))).ToList();
        foreach (var (key, value) in settings) Settings.Set(key, value);
        return new Restore(() => old.ForEach(s => Settings.Set(s.Key, s.Item2)));
    }

    sealed class Restore(Action undo) : IDisposable { public void Dispose() => undo(); }

    string Status(string orderNo) => Orders.GetByOrderNo(orderNo)!.Status;

    [Fact]
    public void Cleanup_deletes_orders_and_logs_older_than_the_keep_days_and_keeps_newer_ones()
    {
        using var _ = Use(("order_keep_days", "3"));
        var product = shop.AddProduct("清理商品", 3m, 2);
        var (old, recent) = (Orders.Create(product.Id, 1, "old@example.com", "usdt").OrderNo!, Orders.Create(product.Id, 1, "new@example.com", "usdt").OrderNo!);
        Orders.PaySuccess(old);
        var logs = shop.Get<AdminLogService>();
        logs.Add("boss", "清理测试", "old-" + old);
        logs.Add("boss", "清理测试", "new-" + recent);
        using var db = shop.Db();
        foreach (var (no, days) in new[] { (old, 4), (recent, 2) })
        {
            db.Execute("UPDATE `orders` SET `created_at`=@at WHERE `order_no`=@no", new { at = BeijingTime.Now.AddDays(-days), no });
            db.Execute("UPDATE `admin_log` SET `created_at`=@at WHERE `detail` LIKE @no", new { at = BeijingTime.Now.AddDays(-days), no = "%" + no });
        }
        var oldId = Orders.GetByOrderNo(old)!.Id;

        Assert.True(shop.Hosted<OrderCleanupService>().RunOnce() >= 1);
        Assert.Null(Orders.GetByOrderNo(old));
        Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM `card` WHERE `order_id`=@oldId", new { oldId }));
        Assert.Equal("pending", Status(recent));
        Assert.Equal(new[] { "new-" + recent }, db.Query<string>("SELECT `detail` FROM `admin_log` WHERE `action`='清理测试'"));
    }

    [Fact]
    public async Task Epay_reconcile_ships_what_the_gateway_reports_paid_keeps_the_rest_pending_and_alerts_a_failed_delivery()
    {
        using var _ = Use(("epay_gateway", ShopFixture.EpayGateway), ("epay_merchant_id", "1001"), ("epay_key", "reconcile-key"));
        var product = shop.AddProduct("对账商品", 9m, 2);
        var paid = Orders.Create(product.Id, 1, "paid@example.com", "alipay").OrderNo!;
        var unpaid = Orders.Create(product.Id, 1, "unpaid@example.com", "wxpay").OrderNo!;
        var scarce = shop.AddProduct("对账缺货商品", 9m, 1);
        var both = new[] { Orders.Create(scarce.Id, 1, "first@example.com", "alipay").OrderNo!, Orders.Create(scarce.Id, 1, "second@example.com", "alipay").OrderNo! };
        foreach (var no in both.Append(paid))
            (await StandIn.PostAsync($"{ShopFixture.EpayGateway}/test/paid?out_trade_no={no}", null)).EnsureSuccessStatusCode();

        await shop.Hosted<EpayReconcileService>().RunOnceAsync();

        Assert.Equal("shipped", Status(paid));
        Assert.Equal("pending", Status(unpaid));
        Assert.Equal(new[] { "pending", "shipped" }, both.Select(Status).Order());
        var stuck = both.Single(no => Status(no) == "pending");
        Assert.Contains("库存", shop.Mail(ShopFixture.NotifyEmail, $"订单 {stuck} 发货失败")!.HtmlBody);
    }

    [Fact]
    public async Task Usdt_monitor_ships_the_pending_order_that_a_transfer_of_its_amount_pays()
    {
        var address = "TStandIn" + Guid.NewGuid().ToString("N");
        using var _ = Use(("usdt_rate", "7.2"), ("usdt_trongrid_api_key", "stand-in-key"), ("usdt_api_url", ShopFixture.TronGrid));
        var product = shop.AddProduct("链上商品", 123.45m, 1);
        var orderNo = Orders.Create(product.Id, 1, "chain@example.com", "usdt").OrderNo!;
        var due = shop.Get<PayService>().CalcUsdtAmount(123.45m);
        var monitor = shop.Hosted<UsdtMonitorService>();
        async Task Transfer(decimal usdt) => (await StandIn.PostAsync(
            $"{ShopFixture.TronGrid}/test/transfer?to={address}&value={(long)(usdt * 1_000_000)}", null)).EnsureSuccessStatusCode();

        await Transfer(due * 10);
        await monitor.ScanAndMatch(address, default);
        Assert.Equal("pending", Status(orderNo));

        await Transfer(due);
        await monitor.ScanAndMatch(address, default);
        Assert.Equal("shipped", Status(orderNo));
        Assert.Contains("链上商品-卡1", Orders.GetByOrderNo(orderNo)!.CardInfo);
    }

    [Fact]
    public async Task Rate_refresh_stores_the_sources_rate_only_when_auto_is_on_and_the_rate_lies_in_3_to_20()
    {
        var answer = """{"cny": 7.31}""";
        using var source = ShopFixture.Serve(() => System.Text.Encoding.UTF8.GetBytes(answer), out var url);
        using var _ = Use(("usdt_rate", "7.2"), ("usdt_rate_api", url), ("usdt_rate_auto", "0"));
        var rates = shop.Hosted<UsdtRateService>();

        await rates.RunOnceAsync(default);
        Assert.Equal("7.2", Settings.Get("usdt_rate"));

        Settings.Set("usdt_rate_auto", "1");
        await rates.RunOnceAsync(default);
        Assert.Equal("7.31", Settings.Get("usdt_rate"));

        answer = """{"price": "25"}""";
        await rates.RunOnceAsync(default);
        Assert.Equal("7.31", Settings.Get("usdt_rate"));
    }

    [Fact]
    public async Task Stock_warning_mails_the_products_at_or_under_the_threshold_when_enabled()
    {
        var to = $"stock-{Guid.NewGuid():N}@quavevik.test";
        using var _ = Use(("notify_email", to), ("stock_warn_threshold", "2"), ("stock_warn_enabled", "0"));
        shop.AddProduct("库存将尽商品", 5m, 2);
        shop.AddProduct("库存充足商品", 5m, 3);
        var warn = shop.Hosted<StockWarnService>();

        await warn.RunOnceAsync();
        Assert.Null(shop.Mail(to, "卡密库存预警", 0));

        Settings.Set("stock_warn_enabled", "1");
        await warn.RunOnceAsync();
        var mail = shop.Mail(to, "卡密库存预警", 0)!;
        Assert.Contains("库存将尽商品", mail.HtmlBody);
        Assert.DoesNotContain("库存充足商品", mail.HtmlBody);
    }

    [Fact]
    public void Mail_tells_the_admin_of_a_new_order_and_sends_the_buyer_the_cards()
    {
        var buyer = $"buyer-{Guid.NewGuid():N}@quavevik.test";
        var product = shop.AddProduct("邮件商品", 7m, 1);
        var orderNo = Orders.Create(product.Id, 1, buyer, "alipay").OrderNo!;
        Assert.Contains("邮件商品 × 1", shop.Mail(ShopFixture.NotifyEmail, "新订单 " + orderNo)!.HtmlBody);

        Assert.True(Orders.PaySuccess(orderNo).Ok);
        Assert.Contains("邮件商品-卡1", shop.Mail(buyer, "订单发货 " + orderNo)!.HtmlBody);
    }

    [Fact]
    public async Task Mail_from_a_sender_name_alone_goes_out_from_the_login_address()
    {
        var to = $"named-{Guid.NewGuid():N}@quavevik.test";
        using var _ = Use(("smtp_from", "巴斯通知"));
        Assert.True(await shop.Get<MailService>().SendAsync(to, "署名", "<p>hi</p>"));
        var mail = shop.Mail(to, "署名")!;
        Assert.Equal(("巴斯通知", ShopFixture.SmtpUser), (mail.From.Mailboxes.Single().Name, mail.From.Mailboxes.Single().Address));
        Assert.Equal(ShopFixture.SmtpUser, mail.Headers["X-MailFrom"]);

        // A sender that looks like an address but does not parse is refused, not thrown.
        Settings.Set("smtp_from", "巴斯 shop@quavevik.test");
        Assert.False(await shop.Get<MailService>().SendAsync(to, "署名", "<p>hi</p>"));
        Assert.StartsWith("发件邮箱未配置或格式无效", (await shop.Get<MailService>().SendTestAsync(to)).Message);
    }
}
