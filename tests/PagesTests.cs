using Bunit;
using quavevik.Components;
using quavevik.Components.Pages;

namespace quavevik.Tests;

[Collection("shop")]
public class PagesTests(ShopFixture shop)
{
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
