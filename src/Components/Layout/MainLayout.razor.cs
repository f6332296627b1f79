using Microsoft.AspNetCore.Components;
using quavevik.Data;

namespace quavevik.Components.Layout;

public class MainLayout : LayoutComponentBase
{
    /// <summary>
    /// Supplies the site_name and footer_text values; it is consulted only after
    /// DbHelper.IsInstalled() returns true.
    /// </summary>
    [Inject] private SettingService _settings { get; set; } = default!;

    /// <summary>
    /// Returns the footer text without a leading copy of the site name, because the footer prints
    /// the name right before it. Example: name "Shop" and text "Shop — Gift cards" give "— Gift
    /// cards" after the name is cut, then "Gift cards" once the dash is dropped. Text equal to the
    /// name gives "", and blank text returns "" at once.
    /// </summary>
    private static string FooterSuffix(string text, string name)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var t = text.Trim();
        // The match is case-insensitive and only at the start. TrimStart removes a whole run of
        // the listed separators, full-width colon included, and the Trim calls clear spaces around
        // them. A blank name skips stripping.
        if (!string.IsNullOrWhiteSpace(name) && t.StartsWith(name, StringComparison.OrdinalIgnoreCase))
            t = t.Substring(name.Length).Trim().TrimStart('·', '-', '—', ':', '：', '|').Trim();
        return t;
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Settings are read on every render, so a changed site name or footer text appears on the
        // next render. The literals are the fallbacks when a setting is absent, and before install,
        // when there is no database yet (the error page shows then too).
        bool installed = DbHelper.IsInstalled();
        string siteName = installed ? _settings.Get("site_name", "锦鲤发卡") : "锦鲤发卡";
        string footerText = installed ? _settings.Get("footer_text", "锦鲤发卡系统") : "锦鲤发卡系统";

        // The sequence numbers below are fixed per position in the tree so Blazor's diff can pair
        // frames across renders; keep them unique and unchanged when editing.
        __builder.OpenElement(0, "header");
        __builder.AddAttribute(1, "class", "site-header");
        __builder.AddAttribute(2, "b-1q4xh4z3kl");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "container header-inner");
        __builder.AddAttribute(5, "b-1q4xh4z3kl");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(6);
        __builder.AddComponentParameter(7, "class", "logo");
        __builder.AddComponentParameter(8, "href", "/");
        // NavLinkMatch.All makes the logo active only on the exact root URL; under the default
        // prefix match, "/" would prefix every page.
        __builder.AddComponentParameter(9, "Match", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
        __builder.AddAttribute(10, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenElement(11, "span");
            __builder2.AddAttribute(12, "class", "logo-text");
            __builder2.AddAttribute(13, "b-1q4xh4z3kl");
            // AddContent writes the name as text, so markup characters in the setting are shown
            // literally and not parsed.
            __builder2.AddContent(14, siteName);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(15, "\r\n        <span class=\"header-sep\" b-1q4xh4z3kl></span>\r\n        ");
        __builder.OpenElement(16, "nav");
        __builder.AddAttribute(17, "class", "main-nav");
        __builder.AddAttribute(18, "b-1q4xh4z3kl");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(19);
        __builder.AddComponentParameter(20, "class", "nav-item");
        __builder.AddComponentParameter(21, "href", "/");
        // Same exact-match rule as the logo, so the home item is not highlighted on /query or
        // /announcements.
        __builder.AddComponentParameter(22, "Match", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
        __builder.AddAttribute(23, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenComponent<Icon>(24);
            __builder2.AddComponentParameter(25, "Name", "home");
            __builder2.AddComponentParameter(26, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(15));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(27, " 首页");
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(28, "\r\n            ");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(29);
        __builder.AddComponentParameter(30, "class", "nav-item");
        // This link and /query keep the default prefix match, so sub-paths under them also mark
        // the item active.
        __builder.AddComponentParameter(31, "href", "/announcements");
        __builder.AddAttribute(32, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenComponent<Icon>(33);
            __builder2.AddComponentParameter(34, "Name", "bell");
            __builder2.AddComponentParameter(35, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(15));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(36, " 公告");
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(37, "\r\n            ");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(38);
        __builder.AddComponentParameter(39, "class", "nav-item");
        __builder.AddComponentParameter(40, "href", "/query");
        __builder.AddAttribute(41, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenComponent<Icon>(42);
            __builder2.AddComponentParameter(43, "Name", "search");
            __builder2.AddComponentParameter(44, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(15));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(45, " 查询订单");
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(46, "\r\n\r\n");
        __builder.OpenElement(47, "main");
        __builder.AddAttribute(48, "class", "container site-main");
        __builder.AddAttribute(49, "b-1q4xh4z3kl");
        // Body is the routed page's content handed to the layout; it sits between header and
        // footer.
        __builder.AddContent(50, Body);
        __builder.CloseElement();
        __builder.AddMarkupContent(51, "\r\n\r\n");
        __builder.OpenElement(52, "footer");
        __builder.AddAttribute(53, "class", "site-footer");
        __builder.AddAttribute(54, "b-1q4xh4z3kl");
        __builder.OpenElement(55, "div");
        __builder.AddAttribute(56, "class", "container");
        __builder.AddAttribute(57, "b-1q4xh4z3kl");
        __builder.OpenElement(58, "p");
        __builder.AddAttribute(59, "b-1q4xh4z3kl");
        __builder.AddMarkupContent(60, "\r\n            © ");
        // The year comes from BeijingTime, so it rolls over at midnight UTC+8, whatever the
        // server's local zone.
        __builder.AddContent(61, BeijingTime.Now.Year);
        __builder.AddContent(62, " ");
        __builder.AddContent(63, siteName);
        // The dot-separated span appears only when text remains after removing the name. With both
        // fallbacks, "锦鲤发卡系统" minus "锦鲤发卡" leaves "系统", so the footer reads "© year 锦鲤发卡 · 系统".
        if (!string.IsNullOrWhiteSpace(FooterSuffix(footerText, siteName)))
        {
            __builder.OpenElement(64, "span");
            __builder.AddAttribute(65, "b-1q4xh4z3kl");
            __builder.AddMarkupContent(66, "· ");
            __builder.AddContent(67, FooterSuffix(footerText, siteName));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
