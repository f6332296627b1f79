using System.Security.Cryptography;
using System.Text;
using Bunit;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.WebUtilities;
using quavevik.Components.Pages;
using quavevik.Data;

namespace quavevik.Tests;

[Collection("shop")]
public class StorefrontTests(ShopFixture shop)
{
    const string UsdtAddress = "TQn9Y2khEsLJW1ChVWFMSMeRDow5KcbLSE";

    SettingService Settings => shop.Get<SettingService>();
    OrderService Orders => shop.Get<OrderService>();

    /// <summary>The gateway's MD5 signature: sorted non-empty "k=v" pairs joined by "&amp;", then the key.</summary>
    static string Sign(IEnumerable<KeyValuePair<string, string>> param, string key) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(string.Join("&", param
            .Where(kv => kv.Key is not ("sign" or "sign_type") && kv.Value != "")
            .OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value)) + key))).ToLowerInvariant();

    [Fact]
    public void Home_shows_notice_popup_and_products_and_filters_by_category()
    {
        Settings.Set("popup_interval", "0");
        using (var ctx = shop.Bunit())
        {
            var home = ctx.Render<Home>();
            Assert.Equal("锦鲤发卡", home.Find("h1.hero-title").TextContent);
            Assert.Contains("欢迎光临", home.Find(".notice-bar").TextContent);
            Assert.Equal("锦鲤发卡 · 欢迎光临", home.Find(".popup-box h3").TextContent);
            using var db = shop.Db();
            Assert.Equal(db.ExecuteScalar<int>("SELECT COUNT(*) FROM `product` WHERE `is_active`=1"), home.FindAll(".product-card").Count);
            Assert.Contains("已售 893", home.Markup);

            var videos = home.FindAll(".cat-link").Single(b => b.TextContent == "影音会员");
            videos.Click();
            var expected = db.Query<string>("SELECT p.`name` FROM `product` p JOIN `category` c ON c.`id`=p.`category_id` WHERE c.`name`='影音会员' AND p.`is_active`=1");
            Assert.Equal(expected.OrderBy(n => n), home.FindAll(".product-name").Select(n => n.TextContent).OrderBy(n => n));
            Assert.Contains("on", home.FindAll(".cat-link").Single(b => b.TextContent == "影音会员").ClassList);
        }

        // With an interval, closing the popup stores the time, and a visit within the interval shows none.
        Settings.Set("popup_interval", "60");
        string dismissedAt;
        using (var ctx = shop.Bunit())
        {
            ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            var home = ctx.Render<Home>();
            home.Find(".popup-close").Click();
            Assert.Empty(home.FindAll(".popup-overlay"));
            dismissedAt = (string)ctx.JSInterop.VerifyInvoke("localStorage.setItem").Arguments[1]!;
        }
        using (var ctx = shop.Bunit())
        {
            ctx.JSInterop.Setup<string?>("localStorage.getItem", "faka_popup_dismiss").SetResult(dismissedAt);
            Assert.Empty(ctx.Render<Home>().FindAll(".popup-overlay"));
        }
        Settings.Set("popup_interval", "0");
    }

    [Fact]
    public async Task Product_prices_tiers_and_coupons_checks_contact_and_captcha_and_places_the_order()
    {
        Settings.Set("usdt_address", UsdtAddress);
        Settings.Set("buy_captcha_enabled", "1");
        var product = shop.AddProduct("阶梯商品", 10m, 5, "[{\"qty\":3,\"discount\":0.9}]");
        Assert.True(shop.Get<CouponService>().Add("TIER5", "fixed", 5, 0, 0, true, null).Ok);

        using var ctx = shop.Bunit();
        var page = ctx.Render<ProductDetail>(ps => ps.Add(p => p.Code, product.Code));
        Assert.Equal("满3件9折", page.Find(".tier-hint").TextContent);
        page.Find(".qty-input").Input("3");
        Assert.Equal("¥27.00", page.Find(".qty-total b").TextContent);
        page.Find(".coupon-row input").Input("tier5");
        page.Find(".coupon-row button").Click();
        Assert.Equal("优惠码可用，立减 ¥5", page.Find(".coupon-row + p").TextContent);
        page.Find("input[value=usdt]").Change("usdt");

        await page.Find(".btn-buy").ClickAsync(new());
        Assert.Equal("请填写联系方式（QQ / 邮箱 / 手机号）", page.Find(".alert-error").TextContent);

        page.Find("input[maxlength='60']").Input("buyer7@example.com");
        page.Find(".captcha-row input").Input("0000");
        await page.Find(".btn-buy").ClickAsync(new());
        Assert.Equal("验证码错误或已过期，请重新输入", page.Find(".alert-error").TextContent);

        // The captcha as a buyer reads it off its picture.
        page.Find(".captcha-row input").Input(ShopFixture.CaptchaText(page.Find(".captcha-img")));
        await page.Find(".btn-buy").ClickAsync(new());

        var uri = ctx.Services.GetRequiredService<NavigationManager>().Uri;
        Assert.Matches("/pay/\\d{20}$", uri);
        var order = Orders.GetByOrderNo(uri[^20..])!;
        Assert.Equal(("pending", 3, 22.00m, 5.00m, "usdt"), (order.Status, order.Quantity, order.Amount, order.DiscountAmount, order.PayType));
        Assert.Equal(1, shop.Get<CouponService>().GetAll().Single(c => c.Code == "TIER5").UsedCount);
        Settings.Set("buy_captcha_enabled", "0");
    }

    [Fact]
    public void Pay_shows_usdt_amount_address_and_qr_and_sends_epay_orders_to_the_signed_gateway_url()
    {
        Settings.Set("usdt_address", UsdtAddress);
        Settings.Set("usdt_rate", "6.4");
        var product = shop.AddProduct("收银台商品", 13m, 2);

        var (usdtNo, _) = Orders.Create(product.Id, 1, "buyer8@example.com", "usdt");
        using (var ctx = shop.Bunit())
        {
            var pay = ctx.Render<Pay>(ps => ps.Add(p => p.OrderNo, usdtNo!));
            Assert.StartsWith("2.03 USDT", pay.Find(".usdt-amount").TextContent);
            Assert.Equal(UsdtAddress, pay.Find(".usdt-value").TextContent);
            Assert.StartsWith("data:image/png;base64,", pay.Find("img.usdt-qr").GetAttribute("src"));
        }

        Settings.Set("epay_gateway", "http://localhost:9/");
        Settings.Set("epay_merchant_id", "1001");
        Settings.Set("epay_key", "pay-key");
        Settings.Set("site_url", "shop.example");
        var (aliNo, _) = Orders.Create(product.Id, 1, "buyer8@example.com", "alipay");
        using (var ctx = shop.Bunit())
        {
            ctx.Render<Pay>(ps => ps.Add(p => p.OrderNo, aliNo!));
            var uri = new Uri(ctx.Services.GetRequiredService<NavigationManager>().Uri);
            Assert.Equal("http://localhost:9/submit.php", uri.GetLeftPart(UriPartial.Path));
            var query = QueryHelpers.ParseQuery(uri.Query).ToDictionary(kv => kv.Key, kv => kv.Value.ToString());
            Assert.Equal(("1001", "alipay", aliNo, "13.00", "https://shop.example/api/pay/notify", "https://shop.example/order/result/" + aliNo),
                (query["pid"], query["type"], query["out_trade_no"], query["money"], query["notify_url"], query["return_url"]));
            Assert.Equal(Sign(query, "pay-key"), query["sign"]);
        }
        foreach (var key in new[] { "epay_gateway", "epay_merchant_id", "epay_key", "site_url" }) Settings.Set(key, "");
    }

    [Fact]
    public async Task Pay_notify_ships_a_signed_paid_order_and_refuses_a_wrong_signature()
    {
        Settings.Set("epay_key", "notify-key");
        var product = shop.AddProduct("回调商品", 8m, 3);
        var (orderNo, _) = Orders.Create(product.Id, 2, "buyer9@example.com", "alipay");
        var param = new Dictionary<string, string>
        {
            ["pid"] = "1001", ["trade_no"] = "T" + orderNo, ["out_trade_no"] = orderNo!, ["type"] = "alipay",
            ["name"] = "回调商品", ["money"] = "16.00", ["trade_status"] = "TRADE_SUCCESS", ["sign_type"] = "MD5",
        };
        var client = shop.Client();

        param["sign"] = Sign(param, "other-key");
        var forged = await client.GetStringAsync("/api/pay/notify?" + string.Join("&", param.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value))));
        Assert.Equal("fail", forged);
        Assert.Equal("pending", Orders.GetByOrderNo(orderNo!)!.Status);

        param["sign"] = Sign(param, "notify-key");
        var answer = await client.PostAsync("/api/pay/notify", new FormUrlEncodedContent(param));
        Assert.Equal("success", await answer.Content.ReadAsStringAsync());
        var order = Orders.GetByOrderNo(orderNo!)!;
        Assert.Equal("shipped", order.Status);
        using var db = shop.Db();
        var sold = db.Query<string>("SELECT `content` FROM `card` WHERE `order_id`=@id AND `is_sold`=1", new { id = order.Id }).ToList();
        Assert.Equal(2, sold.Count);
        Assert.All(sold, card => Assert.Contains(card, order.CardInfo));
        Settings.Set("epay_key", "");
    }

    [Fact]
    public async Task Two_orders_paid_at_the_same_time_get_different_cards()
    {
        var product = shop.AddProduct("并发商品", 5m, 2);
        var orderNos = new[] { "one@example.com", "two@example.com" }.Select(c => Orders.Create(product.Id, 1, c, "usdt").OrderNo!).ToArray();
        // The first card is held while both payments reach it, so both take their cards at once.
        using var db = shop.Db();
        using (var hold = db.BeginTransaction())
        {
            db.Execute("SELECT `id` FROM `card` WHERE `product_id`=@id ORDER BY `id` LIMIT 1 FOR UPDATE", new { id = product.Id }, hold);
            var paying = orderNos.Select(no => Task.Run(() => Orders.PaySuccess(no))).ToArray();
            for (var i = 0; i < 200 && db.ExecuteScalar<int>("SELECT COUNT(*) FROM information_schema.INNODB_TRX WHERE `trx_state`='LOCK WAIT'", transaction: hold) < 2; i++)
                await Task.Delay(50);
            hold.Commit();
            Assert.All(await Task.WhenAll(paying), r => Assert.True(r.Ok));
        }
        var cards = orderNos.Select(no => Orders.GetByOrderNo(no)!.CardInfo).ToArray();
        Assert.Equal(new[] { "并发商品-卡1", "并发商品-卡2" }, cards.Select(c => c!.Split('\n')[1]).Order());
    }

    [Fact]
    public void Result_shows_the_card_keys_of_a_shipped_order_and_waits_on_a_pending_one()
    {
        var product = shop.AddProduct("结果商品", 5m, 2);
        var (shippedNo, _) = Orders.Create(product.Id, 1, "buyer10@example.com", "usdt");
        Assert.True(Orders.PaySuccess(shippedNo!).Ok);
        var (pendingNo, _) = Orders.Create(product.Id, 1, "buyer10@example.com", "usdt");

        using var ctx = shop.Bunit();
        var shipped = ctx.Render<OrderResult>(ps => ps.Add(p => p.OrderNo, shippedNo!));
        Assert.Equal("支付成功，发货完成！", shipped.Find(".result-title").TextContent);
        Assert.Contains("结果商品-卡1", shipped.Find("pre.card-content").TextContent);
        Assert.Equal("支付确认中", ctx.Render<OrderResult>(ps => ps.Add(p => p.OrderNo, pendingNo!)).Find(".result-title").TextContent);
    }

    [Fact]
    public async Task Query_finds_paid_orders_by_number_and_by_contact_and_refuses_an_empty_query()
    {
        var product = shop.AddProduct("查询商品", 6m, 2);
        const string contact = "buyer11@example.com";
        var (paidNo, _) = Orders.Create(product.Id, 1, contact, "usdt");
        Orders.PaySuccess(paidNo!);
        Orders.Create(product.Id, 1, contact, "usdt");

        using var ctx = shop.Bunit();
        var page = ctx.Render<OrderQuery>();
        await page.Find(".btn-buy").ClickAsync(new());
        Assert.Equal("请填写订单编号或联系方式（至少填一项）", page.Find(".alert-error").TextContent);

        page.FindAll(".text-input")[0].Input(paidNo);
        await page.Find(".btn-buy").ClickAsync(new());
        Assert.Equal(new[] { paidNo }, page.FindAll("tbody td.mono").Select(td => td.TextContent));

        page.FindAll(".text-input")[0].Input("");
        page.FindAll(".text-input")[1].Input(contact);
        await page.Find(".btn-buy").ClickAsync(new());
        Assert.Equal(new[] { paidNo }, page.FindAll("tbody td.mono").Select(td => td.TextContent));
        page.Find("tbody .btn-sm").Click();
        Assert.Contains("查询商品-卡1", page.Find("pre.card-content").TextContent);
    }

    [Fact]
    public void Announcements_lists_only_visible_ones_newest_first()
    {
        var notices = shop.Get<AnnouncementService>();
        notices.Add("旧公告", "<p>旧</p>");
        notices.Add("新公告", "<p>新</p>");
        notices.Add("隐藏公告", "<p>隐藏</p>");
        notices.SetShow(notices.GetAll().Single(a => a.Title == "隐藏公告").Id, false);

        using var ctx = shop.Bunit();
        var titles = ctx.Render<Announcements>().FindAll(".announce-title").Select(t => t.TextContent).ToList();
        Assert.DoesNotContain("隐藏公告", titles);
        Assert.True(titles.IndexOf("新公告") < titles.IndexOf("旧公告") && titles.IndexOf("新公告") >= 0);
    }
}
