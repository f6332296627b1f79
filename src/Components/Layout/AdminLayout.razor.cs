/*
 * Shows the admin layout only after the browser holds a token that LoginService accepts. During
 * server prerendering there is no localStorage, so the check is skipped. On interactive render, a
 * valid token sets the username. An invalid token either redirects to the login entry or, if a
 * custom admin path is set, marks access as denied. The login entry is derived from the admin_path
 * setting, and Logout uses the same entry.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;

namespace quavevik.Components.Layout;

/// <summary>后台布局。已登录时渲染侧边栏+主内容；未登录跳登录页。</summary>
public partial class AdminLayout
{
    /// <summary>
    /// Non-null only while prerendering, which is how OnInitializedAsync tells prerender apart from
    /// interactive rendering.
    /// </summary>
    [CascadingParameter] private HttpContext? HttpContext { get; set; }
    [Inject] private Data.LoginService Login { get; set; } = default!;
    [Inject] private Data.SettingService Settings { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    private string username = "";
    /// <summary>
    /// _checked becomes true only after a valid token, and _denied only for an invalid token with a
    /// custom entry; both stay false during prerender and on redirect.
    /// </summary>
    private bool _checked;
    private bool _denied;

    protected override async Task OnInitializedAsync()
    {
        // 服务端预渲染时没有 localStorage，直接返回。
        if (HttpContext is not null) return;

        // 仅交互式渲染进入此分支
        var token = await JS.InvokeAsync<string>("localStorage.getItem", "admin_token");
        if (!Login.IsValid(token))
        {
            // 未登录：后台入口为默认 admin 时跳转登录页；已配置自定义入口时显示 404（安全模式）
            if (!IsDefaultEntry()) { _denied = true; return; }
            // forceLoad makes the browser load the page fully instead of routing on the client.
            Nav.NavigateTo(LoginEntry(), forceLoad: true);
            return;
        }
        username = Login.GetUsername(token);
        _checked = true;
    }

    private bool IsDefaultEntry()
    {
        try
        {
            // Example: " /Admin " trims to "Admin" and matches case-insensitively, so it is the
            // default; "/secret" becomes "secret" and is not.
            var path = Settings.Get("admin_path", "admin").Trim().TrimStart('/');
            return path.Equals("admin", StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }

    private async Task Logout()
    {
        var token = await JS.InvokeAsync<string>("localStorage.getItem", "admin_token");
        // The token is read before it is removed, so the server-side logout still receives it.
        Login.Logout(token);
        await JS.InvokeVoidAsync("localStorage.removeItem", "admin_token");
        Nav.NavigateTo(LoginEntry(), forceLoad: true);
    }

    private string LoginEntry()
    {
        try
        {
            var path = Settings.Get("admin_path", "admin").Trim().TrimStart('/');
            // A custom path such as "manage" becomes "/manage", and a failed lookup falls back to
            // /admin/login.
            return path.Equals("admin", StringComparison.OrdinalIgnoreCase) ? "/admin/login" : "/" + path;
        }
        catch { return "/admin/login"; }
    }
}
