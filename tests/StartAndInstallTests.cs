using System.Text.Json;
using Dapper;
using quavevik.Data;

namespace quavevik.Tests;

[Collection("shop")]
public class StartAndInstallTests(ShopFixture shop)
{
    [Fact]
    public void Start_uninstalled_shop_sends_every_page_to_install()
    {
        Assert.Equal(System.Net.HttpStatusCode.Redirect, shop.RootBeforeInstall.StatusCode);
        Assert.Equal("/install", shop.RootBeforeInstall.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task Start_uninstalled_shop_shows_the_error_page_in_its_layout()
    {
        Assert.Equal(System.Net.HttpStatusCode.OK, shop.ErrorPageBeforeInstall.StatusCode);
        var html = System.Net.WebUtility.HtmlDecode(await shop.ErrorPageBeforeInstall.Content.ReadAsStringAsync());
        Assert.Contains("页面发生错误", html);
        Assert.Contains("锦鲤发卡<span b-1q4xh4z3kl>· 系统</span>", html);
    }

    [Fact]
    public async Task Install_creates_schema_seed_admin_and_markers_then_the_licence_gate_holds()
    {
        Assert.True(shop.InstallResult.Ok, shop.InstallResult.Msg);
        using (var db = shop.Db())
        {
            Assert.Equal(9, db.ExecuteScalar<int>("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA=DATABASE()"));
            Assert.Equal(4, db.ExecuteScalar<int>("SELECT COUNT(*) FROM `category`"));
            Assert.Equal(8, db.ExecuteScalar<int>("SELECT COUNT(*) FROM (SELECT `product_id` FROM `card` GROUP BY `product_id` HAVING COUNT(*)=50) demo"));
            Assert.Equal("1", db.ExecuteScalar<string>("SELECT `v` FROM `setting` WHERE `k`='seed_done'"));
        }
        Assert.True(shop.Get<AdminService>().Verify("boss", "secret123"));
        Assert.False(shop.Get<AdminService>().Verify("admin", "admin123"));

        Assert.True(DbHelper.IsInstalled());
        var dbJson = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "db.json")));
        Assert.Contains("Database=" + ShopFixture.Database, dbJson.RootElement.GetProperty("Default").GetString());

        // Installed without a restart: the shop now answers from the new database, behind the licence check.
        Assert.Equal("锦鲤发卡", shop.Get<SettingService>().Get("site_name"));
        var root = await shop.Client().GetAsync("/");
        Assert.Equal("/license", root.Headers.Location?.OriginalString);
    }

    [Fact]
    public void Install_connection_test_reports_a_wrong_password()
    {
        var installer = shop.Get<InstallService>();
        Assert.True(installer.TestConnection(shop.Config).Ok);
        var wrong = new InstallConfig { DbHost = shop.Config.DbHost, DbPort = shop.Config.DbPort, DbUser = shop.Config.DbUser, DbPassword = "wrong" };
        var (ok, msg) = installer.TestConnection(wrong);
        Assert.False(ok);
        Assert.Contains("denied", msg, StringComparison.OrdinalIgnoreCase);
    }
}
