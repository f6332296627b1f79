/*
 * Configures and runs an ASP.NET Core host for a Blazor Server storefront: data services are
 * registered as singletons, background work as hosted services, and a chain of inline middlewares
 * then runs in registration order before the component router. Until the site is installed, every
 * request that is not an installer or asset request is redirected to /install. After installation,
 * requests pass a license gate, a gate that can hide /admin behind a configured path, and a
 * /pay/{orderNo} shortcut to an Epay payment URL. Payment callbacks arrive at /api/pay/notify,
 * which merges request parameters, verifies them through PayService and marks the order paid.
 */
using Dapper;
using Microsoft.AspNetCore.HttpOverrides;
using quavevik.Components;
using quavevik.Data;

var builder = WebApplication.CreateBuilder(args);
// 数据库列 snake_case → PascalCase 映射
DefaultTypeMap.MatchNamesWithUnderscores = true;

// 识别反向代理转发的真实客户端 IP（X-Forwarded-For）
builder.Services.Configure<ForwardedHeadersOptions>(options =>
{
    // Only the client IP and scheme are rewritten; with the default known-proxy settings these
    // headers are honored only from a loopback proxy.
    options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
});

builder.Services.AddRazorComponents().AddInteractiveServerComponents();

// 数据服务（单例）
builder.Services.AddSingleton<DbHelper>();
// Singleton lifetime means one shared instance for all requests and circuits, so any state these
// services keep is process-wide.
builder.Services.AddSingleton<CategoryService>();
builder.Services.AddSingleton<ProductService>();
builder.Services.AddSingleton<CardService>();
builder.Services.AddSingleton<OrderService>();
builder.Services.AddSingleton<SettingService>();
builder.Services.AddSingleton<AnnouncementService>();
builder.Services.AddSingleton<AdminService>();
builder.Services.AddSingleton<LoginService>();
builder.Services.AddSingleton<InstallService>();
builder.Services.AddSingleton<PayService>();
builder.Services.AddSingleton<MailService>();
builder.Services.AddSingleton<LicenseService>();
builder.Services.AddSingleton<UpdateService>();
builder.Services.AddSingleton<CouponService>();
builder.Services.AddSingleton<AdminLogService>();
builder.Services.AddSingleton<SiteBackgroundService>();
builder.Services.AddHttpContextAccessor();
builder.Services.AddHttpClient();
// Hosted services start with the host and run beside request handling; what they do is defined in
// their own classes.
builder.Services.AddHostedService<OrderCleanupService>();
builder.Services.AddHostedService<EpayReconcileService>();
builder.Services.AddHostedService<UsdtMonitorService>();
builder.Services.AddHostedService<UsdtRateService>();
builder.Services.AddHostedService<StockWarnService>();

// Middlewares below resolve services from app.Services, the root provider; this works without a
// request scope because the services are singletons.
var app = builder.Build();

// 信任反向代理的转发头（必须放在最前），否则通过域名/nginx 访问时
// 读不到真实客户端 IP，管理后台 IP 白名单等功能会误判
app.UseForwardedHeaders();

// 启动时确保数据库结构就绪（抛错会被捕获，不影响进入安装向导）
// 只有在「已安装」状态下才连接数据库初始化，避免未安装就去连库产生干扰
if (DbHelper.IsInstalled())
{
    // A failure here is only logged, so the host still starts and the pipeline below still runs.
    try { app.Services.GetRequiredService<DbHelper>().EnsureDatabase(); }
    catch (Exception ex) { Console.WriteLine("[数据库初始化失败] " + ex.Message); }
}

if (!app.Environment.IsDevelopment()) app.UseExceptionHandler("/Error", createScopeForErrors: true);
app.UseStaticFiles();
// Bodiless error statuses are re-executed at /not-found; Show404 writes its own body, so its page
// is kept.
app.UseStatusCodePagesWithReExecute("/not-found");
// 未安装时：除安装向导、静态资源、错误页外，其余全部跳转到系统安装页
app.Use(async (context, next) =>
{
    // IsInstalled is called on every request inside this lambda rather than once at startup.
    if (!DbHelper.IsInstalled())
    {
        var p = context.Request.Path.Value ?? "";
        // The Blazor /_framework and /_blazor paths must pass so the interactive installer can
        // load and connect. For example, /favicon.ico passes and /products is redirected. These
        // are prefix checks, so /installer also passes.
        var allow = p.StartsWith("/install", StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith("/_framework", StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith("/_blazor", StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith("/Error", StringComparison.OrdinalIgnoreCase)
                    || p.EndsWith(".css", StringComparison.OrdinalIgnoreCase)
                    || p.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
                    || p.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)
                    || p.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    || p.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
                    || p.EndsWith(".woff2", StringComparison.OrdinalIgnoreCase)
                    || p.EndsWith(".webmanifest", StringComparison.OrdinalIgnoreCase);
        if (!allow)
        {
            // Returning without calling next ends the pipeline with the 302.
            context.Response.Redirect("/install");
            return;
        }
    }
    await next();
});
// 授权校验中间件：未通过授权校验时一律跳转到授权页
app.Use(async (context, next) =>
{
    if (DbHelper.IsInstalled())
    {
        // The /api/ prefix is exempt, so payment callbacks to /api/pay/notify are never redirected
        // to /license.
        var p = context.Request.Path.Value ?? "";
        // API 请求（如易支付异步回调）跳过授权校验，避免平台不可达时误拦截
        if (p.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
        {
            await next();
            return;
        }
        try
        {
            var license = app.Services.GetRequiredService<LicenseService>();
            // CheckAsync is awaited on every non-API request once the site is installed.
            if (!await license.CheckAsync())
            {
                // 管理员 IP 被管控时：访问自定义后台地址或 /admin/ 下页面仍放行进入后台
                var allowByIpAdmin = false;
                // IpMismatch is read only after a failed check; in that case admin pages may still
                // be reached.
                if (license.IpMismatch)
                {
                    try
                    {
                        // Leading slashes and whitespace are stripped, so a setting of " /manage "
                        // matches the request path /manage, compared case-insensitively.
                        var adminPath = app.Services.GetRequiredService<SettingService>()
                            .Get("admin_path", "admin").Trim().TrimStart('/');
                        // /admin/login?__entry=1, where the custom-entry middleware below
                        // redirects, starts with /admin/, so the login flow stays reachable here.
                        allowByIpAdmin = p.Equals("/" + adminPath, StringComparison.OrdinalIgnoreCase)
                            || p.StartsWith("/admin/", StringComparison.OrdinalIgnoreCase);
                    }
                    catch { }
                }
                if (!allowByIpAdmin)
                {
                    // Unlike the installer allow-list, /license is added and /Error is not
                    // included.
                    var allow = p.StartsWith("/license", StringComparison.OrdinalIgnoreCase)
                        || p.StartsWith("/install", StringComparison.OrdinalIgnoreCase)
                        || p.StartsWith("/_framework", StringComparison.OrdinalIgnoreCase)
                        || p.StartsWith("/_blazor", StringComparison.OrdinalIgnoreCase)
                        || p.EndsWith(".css", StringComparison.OrdinalIgnoreCase)
                        || p.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
                        || p.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)
                        || p.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                        || p.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
                        || p.EndsWith(".woff2", StringComparison.OrdinalIgnoreCase)
                        || p.EndsWith(".webmanifest", StringComparison.OrdinalIgnoreCase);
                    if (!allow)
                    {
                        context.Response.Redirect("/license");
                        return;
                    }
                }
            }
        }
        catch { /* 校验服务异常时不拦截，保证站点可用 */ }
    }
    await next();
});

// 后台自定义入口中间件：仅当管理员在「系统设置 → 隐藏地址」改为自定义路径
// 后生效，默认地址 /admin 本身保持原有行为。
// 自定义后：访问自定义路径跳转到 /admin/login?__entry=1，真正的后台入口带标记放行；
// 直接访问 /admin/login（无标记）或默认入口 /admin 一律返回 404。
app.Use(async (context, next) =>
{
    if (DbHelper.IsInstalled())
    {
        var p = context.Request.Path.Value ?? "";
        var trimmed = p.TrimStart('/');
        // Leading slashes are stripped, so /manage gives "manage", which is a single segment.
        // /app.css is skipped because of the dot, and / gives an empty string, which counts. Only
        // these paths and admin/login read the setting.
        var isSingleSeg = !trimmed.Contains('/') && !trimmed.Contains('.');
        if (isSingleSeg || trimmed.Equals("admin/login", StringComparison.OrdinalIgnoreCase))
        {
            // This fallback covers a blank setting and any exception from SettingService, so the
            // default /admin behaves as usual.
            var adminEntry = "admin";
            try
            {
                var settings = app.Services.GetRequiredService<SettingService>();
                var custom = settings.Get("admin_path", "admin");
                if (!string.IsNullOrWhiteSpace(custom))
                    adminEntry = custom.Trim().TrimStart('/');
            }
            catch { }

            // With the default entry, none of the redirects or 404s below apply.
            if (!adminEntry.Equals("admin", StringComparison.OrdinalIgnoreCase))
            {
                // 读到自定义后台入口
                if (trimmed.Equals(adminEntry, StringComparison.OrdinalIgnoreCase))
                {
                    // 访问自定义入口 → 跳到登录页并标记
                    context.Response.Redirect("/admin/login?__entry=1");
                    // Example with admin_path "manage": /manage goes to /admin/login?__entry=1.
                    // /admin/login without __entry and plain /admin both get a 404.
                    // /admin/login?__entry=1 passes. Only the presence of the key is checked, not
                    // its value.
                    return;
                }
                if (trimmed.Equals("admin/login", StringComparison.OrdinalIgnoreCase)
                    && !context.Request.Query.ContainsKey("__entry"))
                {
                    // 无标记访问 /admin/login → 返回 404
                    await Show404(context);
                    return;
                }
                if (trimmed.Equals("admin", StringComparison.OrdinalIgnoreCase))
                {
                    // 访问默认入口 /admin → 返回 404
                    await Show404(context);
                    return;
                }
            }
        }
    }
    await next();
});

// /pay/{订单号}：待支付的支付宝/微信订单在已配置易支付时直接跳转到支付地址
app.Use(async (context, next) =>
{
    // This runs whether or not the site is installed, and its prefix check is case-sensitive.
    var p = context.Request.Path.Value ?? "";
    // Requiring a length over 5 keeps the order number non-empty. Substring(5) keeps everything
    // after "/pay/", so /pay/A1/x yields "A1/x".
    if (p.StartsWith("/pay/") && p.Length > 5)
    {
        var orderSvc = context.RequestServices.GetService<OrderService>();
        var paySvc = context.RequestServices.GetService<PayService>();
        if (orderSvc != null && paySvc != null)
        {
            var order = orderSvc.GetByOrderNo(p.Substring(5));
            // A missing order, a non-pending order, another pay type, an unconfigured Epay or an
            // empty URL all fall through to whatever handles the same path later.
            if (order != null && order.Status == "pending")
            {
                if (order.PayType == "alipay" || order.PayType == "wxpay")
                {
                    if (paySvc.IsEpayConfigured())
                    {
                        var payUrl = paySvc.BuildEpayUrl(order, order.PayType);
                        if (!string.IsNullOrEmpty(payUrl))
                        {
                            context.Response.Redirect(payUrl);
                            return;
                        }
                    }
                }
            }
        }
    }
    await next();
});

app.UseAntiforgery();
app.MapStaticAssets();

// 易支付异步回调入口（放在 Blazor 路由之前，独立于交互式组件渲染）
app.MapMethods("/api/pay/notify", new[] { "GET", "POST" }, async (
    HttpContext context, OrderService orders, PayService pays, MailService mail) =>
{
    // 同时兼容 GET 查询参数与 POST 表单参数
    var param = new Dictionary<string, string>();
    // Form content is read with ReadFormAsync. Other POST bodies with a positive Content-Length
    // are parsed here as urlencoded pairs. A body without a Content-Length is not read.
    if (context.Request.Method == "POST")
    {
        if (context.Request.HasFormContentType)
        {
            var form = await context.Request.ReadFormAsync();
            foreach (var kv in form) param[kv.Key] = kv.Value.ToString();
        }
        else if (context.Request.ContentLength > 0)
        {
            using var reader = new System.IO.StreamReader(context.Request.Body, System.Text.Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var idx = pair.IndexOf('=');
                // Pairs with no '=' or an empty key are dropped, so "a=1&=2&b" keeps only a=1.
                // Splitting at the first '=' keeps "x=y" as the value of "sig=x=y".
                if (idx <= 0) continue;
                param[System.Net.WebUtility.UrlDecode(pair.Substring(0, idx))] =
                    System.Net.WebUtility.UrlDecode(pair.Substring(idx + 1));
            }
        }
    }
    // Query values are applied last, so they overwrite body fields of the same name. Repeated keys
    // become one comma-joined string.
    foreach (var kv in context.Request.Query) param[kv.Key] = kv.Value.ToString();

    // HandleNotify decides whether the callback is accepted and returns the order number it refers
    // to.
    var (ok, orderNo) = pays.HandleNotify(param);
    if (ok && !string.IsNullOrEmpty(orderNo))
    {
        var order = orders.GetByOrderNo(orderNo);
        // 订单不存在时不放行
        if (order == null)
            return Results.Content("fail");
        // PaySuccess returns a success flag and a failure reason. On failure the admin is mailed
        // and the callback is answered with "fail".
        var (succ, fail) = orders.PaySuccess(orderNo);
        if (!succ)
        {
            Console.WriteLine("[易支付回调] 发货失败：订单 " + orderNo + "，原因 " + fail);
            // Only the failure reason is HTML-encoded before it goes into the mail body.
            mail.NotifyAdminAlert("订单 " + orderNo + " 发货失败",
                $"<p>订单号：{orderNo}</p><p>失败原因：{System.Net.WebUtility.HtmlEncode(fail)}</p><p>请及时补充卡密或联系买家处理。</p>");
            return Results.Content("fail");
        }
        Console.WriteLine("[易支付回调] 处理成功：订单 " + orderNo);
        // The response body is the literal text "success" or "fail".
        return Results.Content("success");
    }
    return Results.Content("fail");
});

// Mapped last, the Razor components handle every route that the middlewares and the endpoint above
// pass through.
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();

// 兜底 404
static async Task Show404(HttpContext c)
{
    // Writes the status and an inline HTML page directly, so no later component renders for this
    // request.
    c.Response.StatusCode = 404;
    await c.Response.WriteAsync("<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\">" +
        "<title>404 - 页面不存在</title></head><body style=\"display:flex;align-items:center;justify-content:center;" +
        "height:100vh;margin:0;font-family:system-ui,-apple-system,sans-serif;background:#eef3fb;color:#475569\">" +
        "<div style=\"text-align:center\"><h1 style=\"font-size:56px;margin:0;color:#2563eb\">404</h1>" +
        "<p>页面不存在或已被移除</p><p style=\"font-size:13px;color:#94a3b8\">如需进入管理后台，请使用管理员配置的入口地址</p></div></body></html>");
}
