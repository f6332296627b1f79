/*
 * Renders the admin sign-in page by hand with a RenderTreeBuilder and runs sign-in through a
 * built-in image captcha. On initialization it makes a new captcha and takes the client IP from
 * the HttpContext when there is one. Otherwise it gets the IP from a JavaScript call, checks a
 * stored admin_token, and may redirect because of a custom admin path setting. DoLogin checks the
 * captcha, then the credentials, and only on success stores a token, logs, sends a login notice
 * and opens the dashboard.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using quavevik.Data;

namespace quavevik.Components.Pages.Admin;

[Route("/admin/login")]
[Layout(typeof(Layout.EmptyLayout))]
public class AdminLogin : ComponentBase
{
    [Inject] AdminService Admins { get; set; } = default!;
    [Inject] LoginService Login { get; set; } = default!;
    [Inject] SettingService Settings { get; set; } = default!;
    [Inject] IJSRuntime JS { get; set; } = default!;
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] MailService Mailer { get; set; } = default!;
    [Inject] AdminLogService Logs { get; set; } = default!;
    /// <summary>
    /// Non-null only in a pass that has an HTTP request, such as prerendering; OnInitializedAsync
    /// branches on it.
    /// </summary>
    [CascadingParameter] HttpContext? HttpContext { get; set; }

    /// <summary>
    /// The oninput binders below set these, so they hold what the user typed at each keystroke.
    /// </summary>
    private string username = "", password = "", error = "";
    private string loginIp = "";
    /// <summary>
    /// Guards DoLogin against re-entry and disables the button while credentials are checked.
    /// </summary>
    private bool loggingIn = false;

    // 验证码（内置图片验证码）
    private string captchaInput = "";
    /// <summary>
    /// Expected answer, compared trimmed and case-insensitively; captchaImage goes straight into
    /// the img src.
    /// </summary>
    private string captchaText = "";
    private string captchaImage = "";
    /// <summary>
    /// MinValue makes any answer count as expired until GenerateCaptcha has run.
    /// </summary>
    private DateTime captchaExpire = DateTime.MinValue;

    /// <summary>
    /// Sequence numbers are fixed literals per source position so the diff can match frames across
    /// renders; conditional blocks skip theirs (2–5, 70–72) when not rendered, and new elements
    /// need fresh unique numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "admin-login-bg");
        if (HttpContext != null)
        {
            // Written only when an HttpContext exists, putting the IP from GetClientIp into the
            // page markup.
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "type", "hidden");
            builder.AddAttribute(4, "id", "login-ip");
            builder.AddAttribute(5, "value", loginIp);
            builder.CloseElement();
        }

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "login-shell");

        // 左侧介绍
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "login-side");
        builder.AddMarkupContent(10, "<div class=\"login-side-brand\">星河商店</div>");
        builder.AddMarkupContent(11, "<h2 class=\"login-side-title\">全自动发卡平台</h2>");
        builder.AddMarkupContent(12, "<p class=\"login-side-sub\">付款秒到账 · 卡密自动发放 · 稳定运行</p>");
        builder.OpenElement(13, "ul");
        builder.AddAttribute(14, "class", "login-side-list");

        builder.OpenElement(15, "li");
        builder.OpenComponent<Icon>(16);
        builder.AddComponentParameter(17, "Name", "check-circle");
        builder.AddComponentParameter(18, "Size", 14);
        builder.CloseComponent();
        builder.AddMarkupContent(19, " 全自动发货，付款即到");
        builder.CloseElement();

        builder.OpenElement(20, "li");
        builder.OpenComponent<Icon>(21);
        builder.AddComponentParameter(22, "Name", "check-circle");
        builder.AddComponentParameter(23, "Size", 14);
        builder.CloseComponent();
        builder.AddMarkupContent(24, " 支付宝 / 微信 / USDT 多通道");
        builder.CloseElement();

        builder.OpenElement(25, "li");
        builder.OpenComponent<Icon>(26);
        builder.AddComponentParameter(27, "Name", "check-circle");
        builder.AddComponentParameter(28, "Size", 14);
        builder.CloseComponent();
        builder.AddMarkupContent(29, " 订单实时查询，售后无忧");
        builder.CloseElement();

        builder.CloseElement(); // ul
        builder.CloseElement(); // login-side

        // 登录表单
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "login-main");
        builder.AddMarkupContent(32, "<div class=\"login-brand\"><div class=\"login-logo\">星</div>\n                <h3 class=\"login-title\">欢迎回来</h3>\n                <p class=\"login-sub\">请输入管理员账号登录</p></div>");

        // 用户名
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "form-group");
        builder.AddMarkupContent(35, "<label>用户名</label>");
        builder.OpenElement(36, "input");
        builder.AddAttribute(37, "class", "text-input");
        builder.AddAttribute(38, "type", "text");
        builder.AddAttribute(39, "placeholder", "请输入用户名");
        // With the binder and SetUpdatesAttributeName this acts as a two-way bind on the input
        // event, updating username on every keystroke rather than on change.
        builder.AddAttribute(40, "value", BindConverter.FormatValue(username));
        builder.AddAttribute(41, "oninput", EventCallback.Factory.CreateBinder(this, v => username = v, username));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // 密码
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "form-group");
        builder.AddMarkupContent(44, "<label>密码</label>");
        builder.OpenElement(45, "input");
        builder.AddAttribute(46, "class", "text-input");
        builder.AddAttribute(47, "type", "password");
        builder.AddAttribute(48, "placeholder", "请输入密码");
        // Enter in the password or captcha box submits through OnKeyDown.
        builder.AddAttribute(49, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(50, "value", BindConverter.FormatValue(password));
        builder.AddAttribute(51, "oninput", EventCallback.Factory.CreateBinder(this, v => password = v, password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // 验证码
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "form-group");
        builder.AddMarkupContent(54, "<label>验证码</label>");
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "captcha-row");
        builder.OpenElement(57, "input");
        builder.AddAttribute(58, "class", "text-input");
        builder.AddAttribute(59, "type", "text");
        // Limits typing to 4 characters in the browser only; DoLogin does not check the length.
        builder.AddAttribute(60, "maxlength", "4");
        builder.AddAttribute(61, "placeholder", "请输入验证码");
        builder.AddAttribute(62, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(63, "value", BindConverter.FormatValue(captchaInput));
        builder.AddAttribute(64, "oninput", EventCallback.Factory.CreateBinder(this, v => captchaInput = v, captchaInput));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(65, "img");
        builder.AddAttribute(66, "class", "captcha-img");
        builder.AddAttribute(67, "src", captchaImage);
        builder.AddAttribute(68, "title", "看不清？点击刷新");
        // Clicking the image swaps in a new captcha and clears the typed answer.
        builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshCaptcha));
        builder.CloseElement();
        builder.CloseElement(); // captcha-row
        builder.CloseElement(); // form-group

        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "alert-error");
            builder.AddContent(72, error);
            builder.CloseElement();
        }

        builder.OpenElement(73, "button");
        builder.AddAttribute(74, "class", "btn-buy login-btn");
        // A false value leaves the disabled attribute out of the markup.
        builder.AddAttribute(75, "disabled", loggingIn);
        builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoLogin));
        builder.OpenComponent<Icon>(77);
        builder.AddComponentParameter(78, "Name", "logout");
        builder.AddComponentParameter(79, "Size", 15);
        builder.CloseComponent();
        builder.AddMarkupContent(80, " 登 录\n            ");
        builder.CloseElement();

        builder.OpenElement(81, "a");
        builder.AddAttribute(82, "class", "login-back");
        builder.AddAttribute(83, "href", "/");
        builder.OpenComponent<Icon>(84);
        builder.AddComponentParameter(85, "Name", "arrow-left");
        builder.AddComponentParameter(86, "Size", 13);
        builder.CloseComponent();
        builder.AddMarkupContent(87, " 返回前台");
        builder.CloseElement();

        builder.CloseElement(); // login-main
        builder.CloseElement(); // login-shell

        builder.OpenElement(88, "p");
        builder.AddAttribute(89, "class", "login-foot");
        builder.AddMarkupContent(90, "© ");
        builder.AddContent(91, BeijingTime.Now.Year);
        builder.AddMarkupContent(92, " 星河商店 · 全自动发货平台");
        builder.CloseElement();

        builder.CloseElement(); // admin-login-bg
    }

    /// <summary>
    /// All four fields change together, so an old image never stays paired with a new answer; the
    /// answer expires two minutes from now by BeijingTime.
    /// </summary>
    private void GenerateCaptcha()
    {
        var (text, image) = CaptchaService.Generate();
        captchaText = text;
        captchaImage = image;
        captchaExpire = BeijingTime.Now.AddMinutes(2);
        captchaInput = "";
    }

    private void RefreshCaptcha() => GenerateCaptcha();

    /// <summary>
    /// Returns the leftmost X-Forwarded-For entry if it parses as an IP address, otherwise the
    /// connection's remote address with IPv4-mapped IPv6 turned back into plain IPv4; a missing
    /// address or any exception gives "".
    /// </summary>
    private static string GetClientIp(HttpContext ctx)
    {
        try
        {
            var xff = ctx.Request.Headers["X-Forwarded-For"].ToString();
            if (!string.IsNullOrWhiteSpace(xff))
            {
                // Only the first comma-separated entry is tried; if it is not a valid address the
                // code falls through to the remote address.
                var first = xff.Split(',')[0].Trim();
                if (System.Net.IPAddress.TryParse(first, out _)) return first;
            }
            var ra = ctx.Connection.RemoteIpAddress;
            if (ra == null) return "";
            return ra.IsIPv4MappedToIPv6 ? ra.MapToIPv4().ToString() : ra.ToString();
        }
        catch { return ""; }
    }

    protected override async Task OnInitializedAsync()
    {
        // Runs on every initialization, so each prerender and each interactive start gets its own
        // captcha.
        GenerateCaptcha();
        if (HttpContext != null)
        {
            loginIp = GetClientIp(HttpContext);
            // With an HttpContext the method stops here, so the token check and admin path
            // redirect below run only in a pass without one.
            return;
        }
        else
        {
            try
            {
                // A JavaScript failure leaves loginIp empty instead of stopping initialization.
                loginIp = await JS.InvokeAsync<string>("quavevikGetLoginIp");
            }
            catch
            {
                loginIp = "";
            }
        }

        var token = await JS.InvokeAsync<string>("localStorage.getItem", "admin_token");
        // A token that Login accepts skips the form and goes to the dashboard.
        if (Login.IsValid(token)) { Nav.NavigateTo("/admin/dashboard"); return; }

        // 自定义后台路径：访问旧的 /admin/login 时跳到自定义后台路径
        string adminPath;
        // Spaces and leading slashes are removed, so " /panel" becomes "panel"; a failing lookup
        // falls back to "admin", which means no redirect.
        try { adminPath = Settings.Get("admin_path", "admin").Trim().TrimStart('/'); }
        catch { adminPath = "admin"; }
        if (!adminPath.Equals("admin", StringComparison.OrdinalIgnoreCase))
        {
            var cur = Nav.ToBaseRelativePath(Nav.Uri).TrimStart('/');
            // No redirect when the URL carries "__entry=" or already sits at the custom path; with
            // "panel" set and /admin/login requested, cur is "admin/login", which differs, so the
            // browser fully loads /panel.
            if (!Nav.Uri.Contains("__entry=", StringComparison.OrdinalIgnoreCase) &&
                !cur.Equals(adminPath, StringComparison.OrdinalIgnoreCase))
                Nav.NavigateTo("/" + adminPath, forceLoad: true);
        }
    }

    /// <summary>
    /// Captcha, then non-empty credentials, then Admins.Verify: credentials are never checked
    /// without a matching, unexpired captcha.
    /// </summary>
    private async Task DoLogin()
    {
        if (loggingIn) return;
        error = "";

        // 验证码校验（内置图片验证码）
        if (string.IsNullOrWhiteSpace(captchaInput)) { error = "请输入验证码"; return; }
        if (BeijingTime.Now > captchaExpire || !captchaInput.Trim().Equals(captchaText, StringComparison.OrdinalIgnoreCase))
        { GenerateCaptcha(); error = "验证码错误或已过期，请重新输入"; return; }

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)) { error = "请输入用户名和密码"; return; }

        // Set before the await so a second click or Enter during the 300 ms delay returns at the
        // top.
        loggingIn = true;
        await Task.Delay(300);
        var ok = Admins.Verify(username, password);
        // Cleared before branching, so the button re-enables on failure and success alike.
        loggingIn = false;
        if (!ok)
        {
            // Failed attempts are logged with the trimmed name and the captured IP. The captcha is
            // replaced, so one solved image allows one password try.
            GenerateCaptcha();
            Logs.Add(username.Trim(), "登录失败", "用户名或密码错误", loginIp);
            error = "用户名或密码错误"; return;
        }
        var token = Login.Login(username.Trim());
        // Stored under the same admin_token key that OnInitializedAsync reads, so a later visit
        // skips the form.
        await JS.InvokeVoidAsync("localStorage.setItem", "admin_token", token);
        Logs.Add(username.Trim(), "登录成功", "后台登录", loginIp);
        // The notice uses the trimmed username and the IP captured at initialization, which may be
        // empty.
        Mailer.NotifyAdminLogin(username.Trim(), loginIp);
        Nav.NavigateTo("/admin/dashboard");
    }

    /// <summary>
    /// Any key other than Enter is ignored.
    /// </summary>
    private async Task OnKeyDown(KeyboardEventArgs e) { if (e.Key == "Enter") await DoLogin(); }
}
