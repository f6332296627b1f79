using System.Globalization;
using System.Security.Cryptography;
using AngleSharp.Dom;
using Bunit;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using quavevik.Components.Layout;
using quavevik.Components.Pages.Admin;
using quavevik.Data;

namespace quavevik.Tests;

[Collection("shop")]
public class AdminTests(ShopFixture shop)
{
    SettingService Settings => shop.Get<SettingService>();
    OrderService Orders => shop.Get<OrderService>();
    LoginService Login => shop.Get<LoginService>();

    /// <summary>A browser whose confirm dialogs answer yes and whose localStorage holds the given admin token.</summary>
    BunitContext Browser(string? token = null)
    {
        var ctx = shop.Bunit();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
        ctx.JSInterop.Setup<string>("localStorage.getItem", "admin_token").SetResult(token!);
        return ctx;
    }

    static string Uri(BunitContext ctx) => ctx.Services.GetRequiredService<NavigationManager>().Uri;

    static IElement Row<T>(IRenderedComponent<T> page, string text) where T : IComponent =>
        page.FindAll("tbody tr").Single(r => r.TextContent.Contains(text) && r.QuerySelector(".op-cell") != null);

    static IElement Button(IElement scope, string text) =>
        scope.QuerySelectorAll("button").Single(b => b.TextContent.Trim() == text);

    static IElement Field<T>(IRenderedComponent<T> page, string label) where T : IComponent =>
        page.FindAll(".form-group").Single(g => g.QuerySelector("label")?.TextContent.Trim() == label).QuerySelector("input, textarea, select")!;

    static Task Save(IRenderedComponent<Settings> page) =>
        page.FindAll("button.btn-primary").Single(b => b.TextContent == "保存全部设置").ClickAsync(new());

    [Fact]
    public async Task Login_needs_the_captcha_and_the_password_and_keeps_a_token()
    {
        using var ctx = Browser();
        ctx.JSInterop.Setup<string>("quavevikGetLoginIp").SetResult("10.1.2.3");
        var page = ctx.Render<AdminLogin>();
        page.FindAll("input.text-input")[0].Input("boss");
        page.FindAll("input.text-input")[1].Input("wrong-pass");
        var solved = ShopFixture.CaptchaText(page.Find(".captcha-img"));
        page.FindAll("input.text-input")[2].Input(solved);
        await page.Find(".login-btn").ClickAsync(new());
        Assert.Equal("用户名或密码错误", page.Find(".alert-error").TextContent);

        // A solved captcha is spent by the failed password: it does not let a second one through.
        page.FindAll("input.text-input")[1].Input("secret123");
        page.FindAll("input.text-input")[2].Input(solved);
        await page.Find(".login-btn").ClickAsync(new());
        Assert.Equal("验证码错误或已过期，请重新输入", page.Find(".alert-error").TextContent);

        page.FindAll("input.text-input")[2].Input(ShopFixture.CaptchaText(page.Find(".captcha-img")));
        await page.Find(".login-btn").ClickAsync(new());
        Assert.EndsWith("/admin/dashboard", Uri(ctx));
        var set = ctx.JSInterop.VerifyInvoke("localStorage.setItem").Arguments;
        Assert.Equal("admin_token", set[0]);
        Assert.Equal("boss", Login.GetUsername((string)set[1]!));
        var log = shop.Get<AdminLogService>().GetLatest(1).Single();
        Assert.Equal(("boss", "登录成功", "10.1.2.3"), (log.Username, log.Action, log.Ip));
        Assert.Contains("10.1.2.3", shop.Mail(ShopFixture.NotifyEmail, "后台登录提醒")!.HtmlBody);
    }

    [Fact]
    public async Task Admin_layout_sends_strangers_to_login_or_a_404_and_logout_revokes_the_token()
    {
        using (var ctx = Browser())
        {
            ctx.Render<AdminLayout>(ps => ps.Add(p => p.Body, "<p>后台内容</p>"));
            Assert.EndsWith("/admin/login", Uri(ctx));
        }
        Settings.Set("admin_path", "door-7");
        using (var ctx = Browser("not-a-token"))
        {
            var layout = ctx.Render<AdminLayout>(ps => ps.Add(p => p.Body, "<p>后台内容</p>"));
            Assert.Equal("404", layout.Find(".admin-deny-code").TextContent);
            Assert.DoesNotContain("后台内容", layout.Markup);
        }
        Settings.Set("admin_path", "admin");

        var token = Login.Login("boss");
        using (var ctx = Browser(token))
        {
            var layout = ctx.Render<AdminLayout>(ps => ps.Add(p => p.Body, "<p>后台内容</p>"));
            Assert.Contains("后台内容", layout.Find(".admin-content").TextContent);
            Assert.Contains("boss", layout.Find(".admin-user").TextContent);
            await layout.Find(".btn-logout").ClickAsync(new());
            Assert.False(Login.IsValid(token));
            ctx.JSInterop.VerifyInvoke("localStorage.removeItem");
            Assert.EndsWith("/admin/login", Uri(ctx));
        }
    }

    [Fact]
    public void Dashboard_counts_products_cards_orders_and_sales_and_lists_low_stock()
    {
        Settings.Set("stock_warn_enabled", "1");
        Settings.Set("stock_warn_threshold", "2");
        using var ctx = Browser();
        decimal[] Stats(IRenderedComponent<Dashboard> page) => page.FindAll(".stat-num")
            .Select(n => decimal.Parse(n.TextContent.TrimStart('¥'), CultureInfo.InvariantCulture)).ToArray();
        var before = Stats(ctx.Render<Dashboard>());

        var product = shop.AddProduct("预警商品", 8m, 3);
        var (orderNo, _) = Orders.Create(product.Id, 1, "dash@example.com", "usdt");
        Assert.True(Orders.PaySuccess(orderNo!).Ok);
        var page = ctx.Render<Dashboard>();
        // products, unsold cards, orders, today's orders, sales, today's sales
        Assert.Equal(new[] { 1m, 2m, 1m, 1m, 8m, 8m }, Stats(page).Zip(before, (a, b) => a - b));
        Assert.Equal(orderNo, page.Find("td.mono").TextContent);
        var warned = page.FindAll("tbody tr").Single(r => r.QuerySelector("td")!.TextContent == "预警商品");
        Assert.Contains("仅剩 2 条", warned.TextContent);
        Assert.Equal($"/admin/cards/{product.Id}", warned.QuerySelector("a")!.GetAttribute("href"));

        Settings.Set("stock_warn_enabled", "0");
        Assert.Empty(ctx.Render<Dashboard>().FindAll(".warn-badge"));
    }

    [Fact]
    public async Task Products_are_added_with_tiers_edited_and_deleted_with_their_cards()
    {
        using var ctx = Browser();
        var edit = ctx.Render<ProductEdit>();
        edit.Find("input[placeholder='请输入商品名称']").Input("后台商品");
        edit.Find("input[step='0.01']").Input("12.5");
        Field(edit, "价格阶梯（买多件优惠，每行一个档位）").Input("3#0.9\n10#0.8\nbad line");
        edit.Find("input[value=manual]").Change("manual");
        await edit.Find(".btn-primary").ClickAsync(new());
        Assert.EndsWith("/admin/products", Uri(ctx));

        var product = shop.Get<ProductService>().GetAll().Single(p => p.Name == "后台商品");
        Assert.Equal(("[{\"qty\":3,\"discount\":0.9},{\"qty\":10,\"discount\":0.8}]", "manual", 12.5m), (product.TierConfig, product.ShipType, product.Price));
        Assert.Equal($"商品「后台商品」（ID {product.Id}）", shop.Get<AdminLogService>().GetLatest(1).Single().Detail);

        edit = ctx.Render<ProductEdit>(ps => ps.Add(p => p.Id, product.Id));
        Assert.Equal("3#0.9\n10#0.8", Field(edit, "价格阶梯（买多件优惠，每行一个档位）").GetAttribute("value"));
        edit.Find("input[step='0.01']").Input("15");
        await edit.Find(".btn-primary").ClickAsync(new());
        Assert.Equal(15m, shop.Get<ProductService>().GetById(product.Id)!.Price);

        shop.Get<CardService>().BatchAdd(product.Id, "X1\nX2");
        var list = ctx.Render<ProductManage>();
        await Button(Row(list, "后台商品"), "删除").ClickAsync(new());
        Assert.Null(shop.Get<ProductService>().GetById(product.Id));
        using var db = shop.Db();
        Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM `card` WHERE `product_id`=@id", new { id = product.Id }));
        Assert.DoesNotContain("后台商品", list.Markup);
    }

    [Fact]
    public async Task Categories_are_added_renamed_disabled_and_deleted_leaving_products_uncategorised()
    {
        using var ctx = Browser();
        var page = ctx.Render<CategoryManage>();
        page.Find("input[placeholder='例如：游戏账号']").Input("临时分类");
        page.Find(".form-group-btn .btn-primary").Click();
        var category = shop.Get<CategoryService>().GetAll().Single(c => c.Name == "临时分类");
        var product = new Product { Name = "分类商品", Price = 1m, CategoryId = category.Id, IsActive = true, ShipType = "auto" };
        shop.Get<ProductService>().Add(product);

        Button(Row(page, "临时分类"), "编辑").Click();
        page.Find("input.inline-input").Input("改名分类");
        Button(page.Find("input.inline-input").Closest("tr")!, "保存").Click();
        Button(Row(page, "改名分类"), "停用").Click();
        category = shop.Get<CategoryService>().GetAll().Single(c => c.Id == category.Id);
        Assert.Equal(("改名分类", false), (category.Name, category.IsActive));
        Assert.Contains("停用", Row(page, "改名分类").QuerySelector(".status-badge")!.TextContent);

        await Button(Row(page, "改名分类"), "删除").ClickAsync(new());
        Assert.DoesNotContain(shop.Get<CategoryService>().GetAll(), c => c.Id == category.Id);
        Assert.Null(shop.Get<ProductService>().GetById(product.Id)!.CategoryId);
    }

    [Fact]
    public async Task Cards_are_imported_one_per_line_deleted_and_cleared()
    {
        var product = shop.AddProduct("导入商品", 1m, 0);
        using var ctx = Browser();
        var page = ctx.Render<CardManage>(ps => ps.Add(p => p.ProductId, product.Id));
        page.Find("textarea").Input("K-1\n账号：a#密码：b\n\nK-3");
        await page.Find(".form-actions .btn-primary").ClickAsync(new());
        Assert.Equal("卡密列表（共 3 条，未售 3 条）", page.Find("h3.admin-section-title").TextContent);
        Assert.Equal(3, shop.Get<ProductService>().GetById(product.Id)!.Stock);
        Assert.Contains(page.FindAll(".card-content"), c => c.TextContent == "账号：a\n密码：b");

        await Button(Row(page, "K-1"), "删除").ClickAsync(new());
        Assert.Equal("卡密列表（共 2 条，未售 2 条）", page.Find("h3.admin-section-title").TextContent);
        Assert.DoesNotContain(page.FindAll(".card-content"), c => c.TextContent == "K-1");

        await page.Find(".form-actions .btn-danger").ClickAsync(new());
        Assert.Equal(0, shop.Get<ProductService>().GetById(product.Id)!.Stock);
    }

    [Fact]
    public async Task Orders_are_filtered_shipped_confirmed_cancelled_and_deleted()
    {
        var auto = shop.AddProduct("发货商品", 4m, 3);
        var manual = shop.AddProduct("人工商品", 9m, 1);
        manual.ShipType = "manual";
        shop.Get<ProductService>().Update(manual);
        string Place(Product p) => Orders.Create(p.Id, 1, "admin-buyer@example.com", "usdt").OrderNo!;
        int Id(string no) => Orders.GetByOrderNo(no)!.Id;
        var paidAuto = Place(auto);
        var paidManual = Place(manual);
        var pending = Place(auto);
        var doomed = Place(auto);
        shop.Get<PayService>().ConfirmUsdtPayment(Id(paidAuto));
        shop.Get<PayService>().ConfirmUsdtPayment(Id(paidManual));

        using var ctx = Browser();
        var page = ctx.Render<OrderManage>();
        page.FindAll(".filter-tab").Single(t => t.TextContent == "待支付").Click();
        Assert.All(page.FindAll("tbody .status-badge"), b => Assert.Equal("待支付", b.TextContent));
        Assert.Contains(pending, page.Markup);
        Assert.DoesNotContain(paidAuto, page.Markup);
        page.FindAll(".filter-tab").Single(t => t.TextContent == "全部").Click();

        await Button(Row(page, paidAuto), "发货").ClickAsync(new());
        Assert.Contains("发货商品-卡", Orders.GetByOrderNo(paidAuto)!.CardInfo);

        await Button(Row(page, paidManual), "手动发货").ClickAsync(new());
        page.Find(".popup-box textarea").Input("账号 x#密码 y");
        await page.Find(".popup-box .btn-primary").ClickAsync(new());
        var shipped = Orders.GetByOrderNo(paidManual)!;
        Assert.Equal(("shipped", "账号 x\n密码 y"), (shipped.Status, shipped.CardInfo));

        await Button(Row(page, pending), "确认收款").ClickAsync(new());
        Assert.Equal("shipped", Orders.GetByOrderNo(pending)!.Status);

        await Button(Row(page, doomed), "取消").ClickAsync(new());
        Assert.Equal("cancelled", Orders.GetByOrderNo(doomed)!.Status);
        await Button(Row(page, doomed), "删除").ClickAsync(new());
        Assert.Null(Orders.GetByOrderNo(doomed));
        Assert.DoesNotContain(doomed, page.Markup);
    }

    [Fact]
    public async Task Announcements_are_added_hidden_and_deleted_and_popup_settings_saved()
    {
        var saved = new[] { "popup_title", "popup_content", "popup_enabled", "popup_interval" }.ToDictionary(k => k, k => Settings.Get(k, ""));
        using var ctx = Browser();
        var page = ctx.Render<AnnouncementManage>();
        page.Find("input[placeholder='请输入公告标题']").Input("后台公告");
        page.Find("[placeholder='请输入公告内容']").Input("维护通知");
        Button(page.FindAll(".form-card")[1], "发布").Click();
        var notice = shop.Get<AnnouncementService>().GetAll().Single(a => a.Title == "后台公告");
        Assert.True(notice.IsShow);

        Button(Row(page, "后台公告"), "隐藏").Click();
        Assert.DoesNotContain(shop.Get<AnnouncementService>().GetAll(onlyShow: true), a => a.Id == notice.Id);
        await Button(Row(page, "后台公告"), "删除").ClickAsync(new());
        Assert.DoesNotContain(shop.Get<AnnouncementService>().GetAll(), a => a.Id == notice.Id);

        page.Find("input[placeholder='如：系统维护通知']").Input("  新弹窗  ");
        page.Find("[placeholder='请输入弹窗公告内容']").Input("弹窗内容");
        page.Find("input[type=number]").Input("90");
        page.Find(".switch-label input").Change(false);
        Button(page.Find(".form-card"), "保存弹窗公告").Click();
        Assert.Equal(("新弹窗", "弹窗内容", "0", "90"),
            (Settings.Get("popup_title"), Settings.Get("popup_content"), Settings.Get("popup_enabled"), Settings.Get("popup_interval")));
        foreach (var kv in saved) Settings.Set(kv.Key, kv.Value);
    }

    [Fact]
    public async Task Coupons_are_added_by_type_and_scope_disabled_and_deleted()
    {
        var category = shop.Get<CategoryService>().GetAll().First();
        var product = shop.AddProduct("券商品", 20m, 1);
        using var ctx = Browser();
        var page = ctx.Render<CouponManage>();
        void Add(string code, string type, string value, string scope, int target)
        {
            page.Find("input[placeholder^='如：VIP50']").Input(code);
            page.Find("select").Change(type);
            page.Find("input[placeholder='如 20']").Input(value);
            page.Find($"input[type=radio][value={scope}]").Change(scope);
            page.FindAll("select")[1].Change(target.ToString());
            Button(page.Find(".form-card"), "添加优惠券").Click();
        }
        Add("pct10", "percent", "10", "category", category.Id);
        Add("fix3", "fixed", "3", "product", product.Id);
        Assert.Contains("优惠券 FIX3 已创建", page.Markup);
        var coupons = shop.Get<CouponService>();
        Assert.Equal(("percent", 10m, "category", category.Id), coupons.GetAll().Where(c => c.Code == "PCT10").Select(c => (c.Type, c.Value, c.ScopeType, c.TargetId)).Single());
        Assert.Equal(3m, coupons.Validate("fix3", 20m, product.Id).Discount);

        Add("fix3", "fixed", "3", "product", product.Id);
        Assert.Contains("该优惠码已存在", page.Markup);

        Button(Row(page, "PCT10"), "停用").Click();
        Assert.Equal("优惠码已停用", coupons.Validate("PCT10", 50m, null, category.Id).Msg);
        await Button(Row(page, "FIX3"), "删除").ClickAsync(new());
        Assert.DoesNotContain(coupons.GetAll(), c => c.Code == "FIX3");
    }

    [Fact]
    public async Task Logs_show_the_latest_first_and_clear()
    {
        var logs = shop.Get<AdminLogService>();
        logs.Add("boss", "较早操作", "一");
        logs.Add("boss", "最新操作", "二", "10.0.0.9");
        using var ctx = Browser();
        var page = ctx.Render<LogManage>();
        var first = page.FindAll("tbody tr")[0].QuerySelectorAll("td").Select(td => td.TextContent).ToArray();
        Assert.Equal(new[] { "boss", "最新操作", "二", "10.0.0.9" }, first[1..]);
        Assert.Contains("较早操作", page.FindAll("tbody tr")[1].TextContent);

        await page.Find(".btn-danger").ClickAsync(new());
        Assert.Empty(logs.GetLatest(200));
        Assert.Contains("暂无操作日志", page.Markup);
    }

    [Fact]
    public async Task Settings_save_path_icon_theme_and_password_and_upload_and_clear_the_background()
    {
        var token = Login.Login("boss");
        var otherDevice = Login.Login("boss");
        using var ctx = Browser(token);
        var page = ctx.Render<Settings>();
        Field(page, "后台登录入口").Input("/shop-door");
        Button(page.Find(".icon-quick"), "[鱼]").Click();
        page.FindAll(".theme-card")[1].Click();
        await Save(page);
        Assert.Equal("设置已保存！", page.Find(".alert-success").TextContent);
        Assert.Equal(("shop-door", "[鱼]", "2"), (Settings.Get("admin_path"), Settings.Get("site_icon"), Settings.Get("theme_active")));

        Field(page, "原密码").Input("not-it");
        Field(page, "新密码").Input("brand-new");
        Field(page, "确认新密码").Input("brand-new");
        await Save(page);
        Assert.Equal("原密码错误", page.Find(".alert-error").TextContent);
        Assert.True(Login.IsValid(token));

        Field(page, "原密码").Input("secret123");
        await Save(page);
        Assert.StartsWith("密码修改成功", page.Find(".alert-success").TextContent);
        Assert.False(Login.IsValid(token) || Login.IsValid(otherDevice));
        Assert.True(shop.Get<AdminService>().ChangePassword("boss", "brand-new", "secret123"));

        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(png, "bg.png", contentType: "image/png"));
        page.WaitForAssertion(() => Assert.Contains("底图已更新并启用", page.Find(".alert-success").TextContent));
        var file = Path.Combine(shop.Get<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>().WebRootPath, Settings.Get("site_bg_image").TrimStart('/'));
        Assert.StartsWith("/uploads/bg/", Settings.Get("site_bg_image"));
        Assert.Equal(png, File.ReadAllBytes(file));

        await Button(page.Find(".bg-upload-row"), "删除底图").ClickAsync(new());
        Assert.False(File.Exists(file));
        Assert.Equal("", Settings.Get("site_bg_image"));

        Settings.Set("admin_path", "admin");
        Settings.Set("site_icon", "");
        Settings.Set("theme_active", "1");
    }

    [Fact]
    public async Task Settings_save_with_the_default_entry_admin_and_refuse_a_reserved_one()
    {
        Settings.Set("admin_path", "admin");
        using var ctx = Browser(Login.Login("boss"));
        var page = ctx.Render<Settings>();
        Field(page, "站点名称").Input("默认入口小店");
        await Save(page);
        Assert.Equal("设置已保存！", page.Find(".alert-success").TextContent);
        Assert.Equal(("默认入口小店", "admin"), (Settings.Get("site_name"), Settings.Get("admin_path")));

        Field(page, "后台登录入口").Input("Install");
        await Save(page);
        Assert.Equal("该路径为系统保留路径，请更换", page.Find(".alert-error").TextContent);
        Assert.Equal("admin", Settings.Get("admin_path"));
        Settings.Set("site_name", "锦鲤发卡");
    }

    [Fact]
    public async Task Update_download_keeps_a_package_whose_md5_matches_and_deletes_one_that_does_not()
    {
        var package = "quavevik update package"u8.ToArray();
        using var server = ShopFixture.Serve(() => package, out var root);
        var updates = shop.Get<UpdateService>();
        var url = root + "pkg.zip";
        var version = "9." + Environment.ProcessId;
        var path = Path.Combine(Directory.GetCurrentDirectory(), "update", $"quavevik_v{version}.zip");

        var (ok, message) = await updates.DownloadAsync(url, version, new string('0', 32));
        Assert.False(ok);
        Assert.Contains("MD5 校验不匹配", message);
        Assert.False(File.Exists(path));

        // A package cut short by an earlier download is fetched again, not taken as ready.
        File.WriteAllBytes(path, package[..5]);
        (ok, message) = await updates.DownloadAsync(url, version, Convert.ToHexString(MD5.HashData(package)));
        Assert.True(ok, message);
        Assert.Contains("MD5 校验通过", message);
        Assert.Equal(package, File.ReadAllBytes(path));
        File.Delete(path);
    }

    [Fact]
    public async Task Settings_test_the_gateway_and_send_the_test_mail_through_the_stand_ins()
    {
        using var ctx = Browser(Login.Login("boss"));
        var page = ctx.Render<Settings>();
        Task Click(string text) => page.FindAll("button").Single(b => b.TextContent.Trim() == text).ClickAsync(new());
        Field(page, "易支付网关地址").Input(ShopFixture.EpayGateway);
        await Click("测试网关连通性");
        Assert.Contains("连通正常（HTTP 200", page.Markup);

        var to = $"test-mail-{Guid.NewGuid():N}@quavevik.test";
        Field(page, "管理员通知邮箱（新订单通知接收）").Input(to);
        Field(page, "邮箱密码/授权码").Input("wrong-pass");
        await Click("发送测试邮件");
        Assert.Contains("发送失败：", page.Markup);
        Assert.Null(shop.Mail(to, "邮件测试", 0));

        Field(page, "邮箱密码/授权码").Input(ShopFixture.SmtpPass);
        await Click("发送测试邮件");
        Assert.Contains("测试邮件已发送！", page.Markup);
        Assert.Contains("测试邮件", shop.Mail(to, "邮件测试", 0)!.HtmlBody);
        Settings.Set("epay_gateway", "");
    }

    [Fact]
    public async Task Update_check_shows_the_licence_servers_refusal()
    {
        using var ctx = Browser();
        var page = ctx.Render<Update>();
        await Button(page.Find(".form-card"), "检测更新").ClickAsync(new());
        Assert.Equal("检测失败（403）：本机授权替身：不予授权", page.Find(".form-actions span").TextContent);
        Assert.DoesNotContain("下载更新包", page.Markup);
    }
}
