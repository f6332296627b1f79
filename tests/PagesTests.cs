using Bunit;
using quavevik.Components;
using quavevik.Components.Pages;
using quavevik.Data;

namespace quavevik.Tests;

[Collection("shop")]
public class PagesTests(ShopFixture shop)
{
    [Fact]
    public async Task Licence_page_shows_the_status_and_the_refusal_while_every_other_page_waits_behind_it()
    {
        var client = shop.Client();
        foreach (var path in new[] { "/", "/product/x", "/pay/x", "/order/result/x", "/query", "/announcements", "/admin", "/admin/login", "/admin/settings", "/admin/update" })
            Assert.Equal("/license", (await client.GetAsync(path)).Headers.Location?.OriginalString);
        Assert.Equal(System.Net.HttpStatusCode.OK, (await client.GetAsync("/license")).StatusCode);

        using var ctx = shop.Bunit();
        var page = ctx.Render<License>();
        Assert.Contains("本站尚未完成授权", page.Markup);
        page.Find("input.text-input").Input("unknown-key");
        await page.Find("button.btn-primary").ClickAsync(new());
        // No public-IP lookup answers here; where one does, the licence stand-in refuses.
        Assert.Matches("无法获取服务器公网 IP|激活失败：本机授权替身：不予授权", page.Find(".alert-error").TextContent);
        Assert.Empty(page.FindAll(".alert-success"));
        var licence = shop.Get<LicenseService>();
        Assert.Equal("", licence.Key);
        Assert.False(await licence.CheckAsync());
    }

    [Fact]
    public void Unknown_path_renders_not_found_and_error_page_renders()
    {
        using var ctx = shop.Bunit();
        ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().NavigateTo("/no-such-page");
        var routes = ctx.Render<Routes>();
        Assert.Contains("页面不存在", routes.Markup);
        Assert.Contains("site-header", routes.Markup);

        Assert.Contains("页面发生错误", ctx.Render<Error>().Markup);
    }
}
