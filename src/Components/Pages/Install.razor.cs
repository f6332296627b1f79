/*
 * Renders a four-step setup wizard as a hand-built render tree. It gathers database,
 * administrator, mail and payment settings into one InstallConfig, passes that to InstallService,
 * and then sends the browser to the home page. The step field drives everything. BuildRenderTree
 * draws the progress row and the form for the current step only, NextStep, PrevStep and SkipStep3
 * move step within 1 to 4, and only a successful DoInstall sets it to 5. Each input writes
 * straight into config or confirmPassword through a change binder, so values survive moving back
 * and forth between steps. error and success each hold one message, and the handlers clear them
 * when they start.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using quavevik.Data;

namespace quavevik.Components.Pages;

[Layout(typeof(quavevik.Components.Layout.EmptyLayout))]
[Route("/install")]
public class Install : ComponentBase
{
    [Inject] private InstallService Installer { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// Values 1 to 4 select a form page and 5 selects the completion screen. Nothing but a
    /// successful install in DoInstall sets 5.
    /// </summary>
    private int step = 1;
    /// <summary>
    /// Seconds shown on the completion screen. DoInstall overwrites it with 3, 2 and 1 before
    /// redirecting.
    /// </summary>
    private int countdown = 3;
    private string error = "";
    private string success = "";
    private InstallConfig config = new();
    /// <summary>
    /// Kept outside config, so it is only compared in NextStep and never reaches the installer.
    /// </summary>
    private string confirmPassword = "";
    /// <summary>
    /// installing and testing disable their buttons and swap the button labels while the service
    /// call is in progress.
    /// </summary>
    private bool installing = false;
    private bool testing = false;

    protected override void OnInitialized()
    {
        // Once an installation exists, the wizard redirects to the root, so it cannot be run over
        // a configured site. Passing false asks for client-side navigation instead of a full page
        // reload.
        if (DbHelper.IsInstalled())
        {
            Nav.NavigateTo("/", false);
            return;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals because Blazor diffs the tree by them. The helper
        // methods wrap their output in regions, so their inner sequences can restart at 0 without
        // clashing with these.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "安装向导 - 锦鲤发卡")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "install-page");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "install-card");
        builder.AddMarkupContent(6, "<h1 class=\"install-title\">锦鲤发卡 安装向导</h1>");
        builder.AddMarkupContent(7, "<p class=\"install-sub\">只需几步即可完成站点部署</p>");

        // Each alert is emitted only when its message is non-empty, so clearing the string removes
        // the box on the next render.
        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "alert-error");
            builder.AddContent(10, error);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(success))
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "alert-success");
            builder.AddContent(13, success);
            builder.CloseElement();
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "install-steps");
        // Draws the four progress markers. For example, with step = 3, markers 1 and 2 are "done"
        // and show a check icon, 3 is "active", and 4 is plain. With step = 5, all four show as
        // done.
        for (int idx = 1; idx <= 4; idx++)
        {
            int stepIdx = idx;
            var cls = stepIdx < step ? "install-step done" :
                      stepIdx == step ? "install-step active" : "install-step";
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", cls);
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "install-step-num");
            if (stepIdx < step)
            {
                builder.OpenElement(20, "span");
                RenderIcon(builder, 21, "check", 12);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(22, "span");
                builder.AddContent(23, stepIdx);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(24, "div");
            builder.AddContent(25, StepName(stepIdx));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The database page. "Test connection" checks the current config without advancing, and
        // "Next" validates before moving on.
        if (step == 1)
        {
            TextField(builder, 30, "数据库主机", "localhost", null, config.DbHost, v => config.DbHost = v);
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "form-row");
            NumberField(builder, 33, "端口", "3306", config.DbPort, v => config.DbPort = v);
            TextField(builder, 34, "用户名", "用户名", null, config.DbUser, v => config.DbUser = v);
            builder.CloseElement();
            TextField(builder, 35, "密码", "数据库密码", "password", config.DbPassword, v => config.DbPassword = v);
            TextField(builder, 36, "数据库名", "数据库名", null, config.DbName, v => config.DbName = v);
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "install-actions");
            // The testing flag both relabels and disables this button, so a second test cannot
            // start while one is running.
            ActionButton(builder, 39, "background:#fff;color:var(--primary);border:1.5px solid var(--primary);",
                testing ? "测试中..." : "测试连接", EventCallback.Factory.Create<MouseEventArgs>(this, TestConnection), testing);
            ActionButton(builder, 40, null, "下一步", EventCallback.Factory.Create<MouseEventArgs>(this, NextStep));
            builder.CloseElement();
        }

        if (step == 2)
        {
            TextField(builder, 50, "管理员用户名", "admin", null, config.AdminUser, v => config.AdminUser = v);
            TextField(builder, 51, "管理员密码", "请输入管理员密码", "password", config.AdminPass, v => config.AdminPass = v);
            TextField(builder, 52, "确认密码", "再次输入密码", "password", confirmPassword, v => confirmPassword = v);
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "install-actions");
            ActionButton(builder, 55, "background:#fff;color:var(--text);border:1.5px solid var(--border);",
                "上一步", EventCallback.Factory.Create<MouseEventArgs>(this, PrevStep));
            ActionButton(builder, 56, null, "下一步", EventCallback.Factory.Create<MouseEventArgs>(this, NextStep));
            builder.CloseElement();
        }

        if (step == 3)
        {
            // RenderTip inserts the text as raw markup after an info icon. The leading space keeps
            // the text off the icon.
            RenderTip(builder, 60, " 配置后：新订单将通知管理员邮箱，发货时卡密自动发送到买家邮箱；可稍后在后台修改");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "form-row");
            TextField(builder, 63, "SMTP 服务器", "smtp.qq.com", null, config.SmtpHost, v => config.SmtpHost = v);
            NumberField(builder, 64, "SMTP 端口", "465", config.SmtpPort, v => config.SmtpPort = v);
            builder.CloseElement();
            TextField(builder, 65, "发件人邮箱", "your@qq.com", null, config.SmtpUser, v => config.SmtpUser = v);
            TextField(builder, 66, "邮箱密码 / 授权码", "授权码", "password", config.SmtpPass, v => config.SmtpPass = v);
            TextField(builder, 67, "发件人名称", "锦鲤发卡", null, config.SmtpFrom, v => config.SmtpFrom = v);
            TextField(builder, 68, "管理员通知邮箱", "新订单通知接收邮箱，留空则不通知", null, config.NotifyEmail, v => config.NotifyEmail = v);
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "install-actions");
            ActionButton(builder, 71, "background:#fff;color:var(--text);border:1.5px solid var(--border);",
                "上一步", EventCallback.Factory.Create<MouseEventArgs>(this, PrevStep));
            // A flex:1 spacer pushes the skip and next buttons to the right edge of the action
            // row.
            builder.AddMarkupContent(72, "<div style=\"flex:1\"></div>");
            ActionButton(builder, 73, "background:#fff;color:var(--text-muted);border:1.5px solid var(--border);",
                "跳过此步", EventCallback.Factory.Create<MouseEventArgs>(this, SkipStep3));
            ActionButton(builder, 74, null, "下一步", EventCallback.Factory.Create<MouseEventArgs>(this, NextStep));
            builder.CloseElement();
        }

        if (step == 4)
        {
            RenderTip(builder, 80, " 支付通道可稍后在后台配置；未配置前买家将无法完成支付，请及时配置");
            builder.AddMarkupContent(81, "<h3 style=\"margin:0 0 12px;font-size:14px;color:var(--text-secondary);\">易支付</h3>");
            TextField(builder, 82, "网关地址", "https://pay.example.com", null, config.EpayGateway, v => config.EpayGateway = v);
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "form-row");
            TextField(builder, 85, "商户 ID", "商户ID", null, config.EpayMerchantId, v => config.EpayMerchantId = v);
            TextField(builder, 86, "密钥", "密钥", null, config.EpayKey, v => config.EpayKey = v);
            builder.CloseElement();
            builder.AddMarkupContent(87, "<h3 style=\"margin:16px 0 12px;font-size:14px;color:var(--text-secondary);\">USDT 收款</h3>");
            TextField(builder, 88, "USDT 收款地址", "TRC20 地址", null, config.UsdtAddress, v => config.UsdtAddress = v);
            TextField(builder, 89, "USDT 汇率", "7.2", null, config.UsdtRate, v => config.UsdtRate = v);
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "install-actions");
            ActionButton(builder, 92, "background:#fff;color:var(--text);border:1.5px solid var(--border);",
                "上一步", EventCallback.Factory.Create<MouseEventArgs>(this, PrevStep));
            builder.AddMarkupContent(93, "<div style=\"flex:1\"></div>");
            // The skip button runs the same DoInstall as the main button, using any payment fields
            // already filled in. Both buttons are disabled while installing is true.
            ActionButton(builder, 94, "background:#fff;color:var(--text-muted);border:1.5px solid var(--border);",
                "跳过此步", EventCallback.Factory.Create<MouseEventArgs>(this, () => DoInstall()), installing);
            ActionButton(builder, 95, null, installing ? "安装中..." : "开始安装",
                EventCallback.Factory.Create<MouseEventArgs>(this, DoInstall), installing);
            builder.CloseElement();
        }

        // Shown only after a successful install. It displays the countdown that DoInstall ticks
        // down.
        if (step == 5)
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "style", "text-align:center;padding:20px 0;");
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "install-done-icon");
            RenderIcon(builder, 104, "check-circle", 52);
            builder.CloseElement();
            builder.AddMarkupContent(105, "<h2 style=\"margin:0 0 8px;font-size:20px;\">安装完成！</h2>");
            builder.OpenElement(106, "p");
            builder.AddAttribute(107, "style", "color:var(--text-muted);font-size:14px;margin:0;");
            builder.AddMarkupContent(108, "将在 ");
            builder.OpenElement(109, "b");
            builder.AddContent(110, countdown);
            builder.CloseElement();
            builder.AddMarkupContent(111, " 秒后自动跳转到首页...");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The region lets each caller place the icon at its own sequence while the component inside
    /// keeps fixed sequences 0 to 2.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderTip(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "install-tip");
        RenderIcon(builder, 2, "info", 14);
        builder.AddMarkupContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a labelled input bound one way to value. The binder calls setter on the browser's
    /// change event, so config updates when the field is committed rather than on each keystroke.
    /// The label is concatenated into raw markup.
    /// </summary>
    private void TextField(RenderTreeBuilder builder, int sequence, string label, string placeholder, string? type,
        string value, Action<string> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-group");
        builder.AddMarkupContent(2, "<label>" + label + "</label>");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "class", "text-input");
        // With no type attribute, the browser treats the input as plain text.
        if (type != null) builder.AddAttribute(5, "type", type);
        builder.AddAttribute(6, "placeholder", placeholder);
        builder.AddAttribute(7, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        // Tells the renderer that the change event updates the value attribute, so its copy of the
        // attribute stays in step with what the user typed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void NumberField(RenderTreeBuilder builder, int sequence, string label, string placeholder,
        int value, Action<int> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-group");
        builder.AddMarkupContent(2, "<label>" + label + "</label>");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "class", "text-input");
        builder.AddAttribute(5, "type", "number");
        builder.AddAttribute(6, "placeholder", placeholder);
        // Formatting and parsing use the invariant culture, so a port such as 3306 round-trips the
        // same way whatever the server's culture is.
        builder.AddAttribute(7, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// disabled is optional. With null, the attribute is not written at all. With false, Blazor
    /// omits the boolean attribute, so the button stays enabled.
    /// </summary>
    private static void ActionButton(RenderTreeBuilder builder, int sequence, string? style, string text,
        EventCallback<MouseEventArgs> onclick, bool? disabled = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn-primary");
        if (style != null) builder.AddAttribute(2, "style", style);
        builder.AddAttribute(3, "onclick", onclick);
        if (disabled.HasValue) builder.AddAttribute(4, "disabled", disabled.Value);
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Labels for the progress markers. Any index outside 1 to 4 yields an empty string.
    /// </summary>
    private string StepName(int idx) => idx switch
    {
        1 => "数据库",
        2 => "管理员",
        3 => "邮箱",
        4 => "支付",
        _ => ""
    };

    /// <summary>
    /// Sets testing and re-renders, then yields for 100 ms so the "testing" label reaches the
    /// browser before the synchronous Installer.TestConnection call runs. The component re-renders
    /// again when this handler's task completes, showing the result.
    /// </summary>
    private async Task TestConnection()
    {
        error = "";
        success = "";
        testing = true;
        StateHasChanged();
        await Task.Delay(100);
        var (ok, msg) = Installer.TestConnection(config);
        testing = false;
        if (ok) success = "数据库连接成功！";
        else error = "连接失败：" + msg;
    }

    /// <summary>
    /// Validates only the page being left. Step 1 requires host, user and database name, but not
    /// the database password. Step 2 requires the admin name, the password and a matching
    /// confirmation. Steps 3 and 4 have no checks.
    /// </summary>
    private void NextStep()
    {
        error = "";
        success = "";

        if (step == 1)
        {
            if (string.IsNullOrWhiteSpace(config.DbHost)) { error = "请填写数据库主机"; return; }
            if (string.IsNullOrWhiteSpace(config.DbUser)) { error = "请填写数据库用户名"; return; }
            if (string.IsNullOrWhiteSpace(config.DbName)) { error = "请填写数据库名"; return; }
        }
        else if (step == 2)
        {
            if (string.IsNullOrWhiteSpace(config.AdminUser)) { error = "请填写管理员用户名"; return; }
            if (string.IsNullOrWhiteSpace(config.AdminPass)) { error = "请填写管理员密码"; return; }
            // This is an exact, case-sensitive string comparison, so any difference in the
            // confirmation blocks the step.
            if (config.AdminPass != confirmPassword) { error = "两次输入的密码不一致"; return; }
        }

        // step stops at 4, so the final page can be left forward only through DoInstall.
        if (step < 4) step++;
    }

    private void PrevStep()
    {
        error = "";
        success = "";
        // Going back never drops below the first page, and it does not re-validate the page being
        // left.
        if (step > 1) step--;
    }

    private void SkipStep3()
    {
        step = 4;
        error = "";
    }

    /// <summary>
    /// Mirrors TestConnection. It shows the busy state, yields 100 ms so that state renders, then
    /// calls the synchronous installer with the whole config.
    /// </summary>
    private async Task DoInstall()
    {
        error = "";
        success = "";
        installing = true;
        StateHasChanged();
        await Task.Delay(100);

        var (ok, msg) = Installer.Install(config);
        installing = false;

        if (ok)
        {
            // The explicit StateHasChanged shows the completion screen right away, before the
            // countdown loop starts awaiting.
            step = 5;
            StateHasChanged();

            // Each value is rendered and then held for one second (3, 2, 1), so navigation happens
            // roughly three seconds after success.
            for (int i = 3; i >= 1; i--)
            {
                countdown = i;
                StateHasChanged();
                await Task.Delay(1000);
            }
            Nav.NavigateTo("/", false);
        }
        else
        {
            // On failure, step stays at 4 and every entered value is kept, so the user can correct
            // the fields and start the install again.
            error = "安装失败：" + msg;
        }
    }
}
