/*
 * Drives an admin settings page: it loads every stored site setting into private fields, renders
 * them as one long form, and writes them all back when the single save button is pressed. Input
 * controls write straight into the fields through two-way binders. Nothing reaches SettingService
 * until SaveAll runs. There are a few exceptions: background upload and delete persist through
 * SiteBackgroundService right away, and the mail and gateway test buttons write their own subset
 * first. Background toggles and the opacity slider call a JavaScript preview hook on each change.
 * A threading timer samples upload progress and pushes re-renders back onto the renderer.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using quavevik.Data;

namespace quavevik.Components.Pages.Admin;

/// <summary>
/// Routed page shown inside the admin layout. State lives entirely in private fields that
/// OnInitializedAsync fills, BuildRenderTree reads, and SaveAll persists.
/// </summary>
[Microsoft.AspNetCore.Components.Layout(typeof(quavevik.Components.Layout.AdminLayout))]
[Route("/admin/settings")]
public class Settings : ComponentBase
{
    /// <summary>
    /// Injected services are assigned by the framework before OnInitializedAsync runs, so the
    /// null-forgiving initialisers are only placeholders and are never read as null.
    /// </summary>
    [Inject] private SettingService SettingsSvc { get; set; } = null!;
    [Inject] private AdminService Admins { get; set; } = null!;
    [Inject] private LoginService Login { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private MailService Mailer { get; set; } = null!;
    [Inject] private PayService Pays { get; set; } = null!;
    [Inject] private LicenseService LicenseSvc { get; set; } = null!;
    [Inject] private AdminLogService Logs { get; set; } = null!;
    [Inject] private SiteBackgroundService BgSvc { get; set; } = null!;

    /// <summary>
    /// Name of the logged-in admin supplied by an ancestor component. Every Logs.Add call falls
    /// back to the literal "admin" when it is null.
    /// </summary>
    [CascadingParameter(Name = "CurrentAdmin")] private string? CurrentAdmin { get; set; }

    /// <summary>
    /// Plain text settings; SaveAll trims each before storing, so leading or trailing spaces typed
    /// here are dropped on save.
    /// </summary>
    private string siteName = "", siteNotice = "", footerText = "";

    // 订单/日志保留天数（1–7）
    private int orderKeepDays = 1;

    // 网页图标：取一个预设，或填入自定义 emoji / 图片 URL；留空回退默认
    private string siteIcon = "";
    /// <summary>
    /// Index-aligned with the three preset buttons in the render tree, which call ApplyIconPreset
    /// with 0, 1 and 2; adding a preset here also needs a new button.
    /// </summary>
    private static readonly string[] IconPresets = { "[鲤锦]", "[鱼]", "[发卡]" };

    // 后台登录入口
    private string adminPath = "admin";

    // 支付方式
    private bool payAlipay = true, payWxpay = true, payUsdt = true;

    // 密码修改
    private string oldPassword = "", newPassword = "", confirmPassword = "";
    /// <summary>
    /// Shared status text for the whole page: rendered as success and error alerts above the save
    /// button, and cleared at the start of SaveAll and of each background upload.
    /// </summary>
    private string msg = "", error = "";
    /// <summary>
    /// True while SaveAll runs; it disables the save button and makes a second click return
    /// immediately.
    /// </summary>
    private bool saving;

    // 易支付配置
    private string epayGateway = "";
    private string epayMerchantId = "";
    /// <summary>
    /// Merchant credentials; the key input is a password field but the value is stored like the
    /// others, trimmed.
    /// </summary>
    private string epayKey = "";

    // USDT 配置
    private string usdtAddress = "";
    /// <summary>
    /// Exchange rate is held and saved as raw text, not parsed here; "7.2" is the fallback both
    /// here and when the stored value is missing.
    /// </summary>
    private string usdtRate = "7.2";
    private bool usdtMonitorEnabled = false;
    /// <summary>
    /// Scan interval in seconds kept as text; the only bound applied in this class is the input's
    /// min attribute of 10, and SaveAll stores the trimmed string as typed.
    /// </summary>
    private string usdtMonitorInterval = "30";
    private string usdtApiUrl = "";
    private string usdtTronGridApiKey = "";
    private bool usdtRateAuto = false;
    /// <summary>
    /// Custom rate endpoint; only shown while usdtRateAuto is on, but SaveAll writes it regardless
    /// of visibility.
    /// </summary>
    private string usdtRateApi = "";

    // 库存预警
    private bool stockWarnEnabled = false;
    /// <summary>
    /// Threshold and daily check time are stored as text; "10" and "09:00" are the defaults used
    /// when nothing is stored yet.
    /// </summary>
    private string stockWarnThreshold = "10";
    private string stockWarnTime = "09:00";
    // 下单验证码
    private bool buyCaptchaEnabled = false;
    // 客服联系
    private string serviceQq = "";
    private string serviceEmail = "";

    // ---------- 主题模板（3套可切换）----------
    private int themeActive = 1;
    /// <summary>
    /// One name slot per template, indexed by template id minus one; its length must cover
    /// ThemeService.TemplateCount or the render loop and SaveAll index past the end.
    /// </summary>
    private string[] themeNames = { "", "", "" };
    /// <summary>
    /// Per-template CSS, reached only through GetCss and SetCss so the editor can switch templates
    /// without losing edits.
    /// </summary>
    private string css1 = "", css2 = "", css3 = "";

    // ---------- 全局底图 ----------
    private string bgImage = "";
    /// <summary>
    /// Background state mirrors SiteBackgroundService.GetSettings at load; toggles change these
    /// fields and the live preview, and SaveAll writes them back.
    /// </summary>
    private bool bgEnabled = true;
    private bool bgTransparent = false;
    /// <summary>
    /// Opacity percentage for translucent components, kept within 20 to 100 by OnBgAlphaChanged.
    /// </summary>
    private int bgAlpha = 80;
    /// <summary>
    /// Set for the duration of OnBgFileSelected; it switches the upload label to its busy text and
    /// shows the progress block instead of the result line.
    /// </summary>
    private bool isUploadingBg = false;   // 上传中标志

    // 上传进度
    private long uploadedBytes;
    private long uploadTotalBytes;
    /// <summary>
    /// Fires every 250 ms during an upload; created in StartUploadTimer and disposed in
    /// StopUploadTimer.
    /// </summary>
    private System.Threading.Timer? uploadTimer;
    private long lastSampleBytes;
    /// <summary>
    /// Previous sample for the speed calculation, in Stopwatch ticks and bytes, reset at the start
    /// of each upload.
    /// </summary>
    private long lastSampleTicks;
    /// <summary>
    /// Exponentially smoothed bytes-per-second; zero means no sample yet, so the next instant
    /// reading seeds it directly.
    /// </summary>
    private double speedEma;
    private string uploadElapsedText = "";
    private string uploadSpeedText = "";
    private string uploadResultText = "";
    /// <summary>
    /// Measures total upload time for both the live elapsed text and the final average speed.
    /// </summary>
    private readonly Stopwatch uploadStopwatch = new();

    // SMTP
    private string smtpHost = "", smtpUser = "", smtpPass = "", smtpFrom = "", notifyEmail = "";
    /// <summary>
    /// Port defaults to 465 when nothing parseable is stored.
    /// </summary>
    private int smtpPort = 465;
    /// <summary>
    /// testingMail disables the test button while a test mail is in flight; mailTestOk picks the
    /// result colour.
    /// </summary>
    private bool notifyNewOrder = true, notifyAdminLogin = true, testingMail, mailTestOk;
    private string mailTestResult = "";
    private string gatewayTestResult = "";
    // 授权
    private string licenseStatus = "";
    /// <summary>
    /// licenseOk comes from LicenseSvc.CheckAsync at load and colours the status line green or red.
    /// </summary>
    private bool testingGateway, gatewayTestOk, licenseOk;

    /// <summary>
    /// Builds the whole form by hand. Each sequence number marks a fixed position in the tree for
    /// diffing, which is why the elements inside loops reuse the same numbers on every iteration.
    /// Text inputs follow one pattern: a formatted value attribute, an oninput binder that writes
    /// the field, and SetUpdatesAttributeName so the renderer knows the browser already changed the
    /// value.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title through the PageTitle component.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "站点设置 - 管理后台")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-head");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-title-row");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "title-icon");
        builder.OpenComponent<Icon>(10);
        builder.AddComponentParameter(11, "Name", "gear");
        builder.AddComponentParameter(12, "Size", 17);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n        ");
        builder.AddMarkupContent(14, "<h2 class=\"admin-page-title\">站点设置</h2>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n\n");

        // ---------- 基本信息 ----------
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "form-card");
        builder.AddMarkupContent(18, "<h3 class=\"form-card-title\">基本信息</h3>\n    ");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "form-group");
        builder.AddMarkupContent(21, "<label>站点名称</label>\n        ");
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "class", "text-input");
        builder.AddAttribute(24, "type", "text");
        // Formatting the value and binding oninput gives two-way binding per keystroke; with
        // onchange instead the field would only update when the input loses focus.
        builder.AddAttribute(25, "value", BindConverter.FormatValue(siteName));
        builder.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => siteName = v, siteName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n    ");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "form-group");
        builder.AddMarkupContent(30, "<label>首页公告栏（留空则不显示）</label>\n        ");
        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "class", "text-input");
        builder.AddAttribute(33, "type", "text");
        builder.AddAttribute(34, "value", BindConverter.FormatValue(siteNotice));
        builder.AddAttribute(35, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => siteNotice = v, siteNotice));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n    ");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "form-group");
        builder.AddMarkupContent(39, "<label>页脚文字</label>\n        ");
        builder.OpenElement(40, "input");
        builder.AddAttribute(41, "class", "text-input");
        builder.AddAttribute(42, "type", "text");
        builder.AddAttribute(43, "value", BindConverter.FormatValue(footerText));
        builder.AddAttribute(44, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => footerText = v, footerText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n    ");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "form-group");
        builder.AddMarkupContent(48, "<label>数据保留天数（订单与操作日志统一）</label>\n        ");
        builder.OpenElement(49, "select");
        builder.AddAttribute(50, "class", "text-input");
        builder.AddAttribute(51, "value", BindConverter.FormatValue(orderKeepDays));
        // The binder parses the selected option's text value into an int, so option values must
        // stay plain numbers.
        builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => orderKeepDays = v, orderKeepDays));
        builder.SetUpdatesAttributeName("value");
        // Offers exactly the 1 to 7 day range that OnInitializedAsync clamps the stored value
        // into.
        for (var day = 1; day <= 7; day++)
        {
            builder.OpenElement(53, "option");
            builder.AddAttribute(54, "value", day);
            builder.AddContent(55, day);
            builder.AddMarkupContent(56, " 天");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n    ");
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "form-group");
        builder.AddMarkupContent(60, "<label>网页图标（Favicon）</label>\n        ");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "icon-field");
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "icon-preview-wrap");
        builder.OpenElement(65, "img");
        builder.AddAttribute(66, "class", "icon-preview");
        // Preview goes through the same resolver the loader uses, so an empty field shows the
        // default icon rather than a broken image.
        builder.AddAttribute(67, "src", SiteDefaults.Resolve(siteIcon));
        builder.AddAttribute(68, "alt", "图标预览");
        builder.AddAttribute(69, "title", "图标预览");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n            ");
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "icon-field-main");
        builder.OpenElement(73, "input");
        builder.AddAttribute(74, "class", "text-input");
        builder.AddAttribute(75, "type", "text");
        builder.AddAttribute(76, "placeholder", "如：[鲤锦] 或图片 URL，留空使用默认");
        builder.AddAttribute(77, "value", BindConverter.FormatValue(siteIcon));
        builder.AddAttribute(78, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => siteIcon = v, siteIcon));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(79, "\n                ");
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "icon-quick");
        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "type", "button");
        builder.AddAttribute(84, "class", "btn-sm");
        // Each button passes a fixed preset index; the reset button passes -1, which
        // ApplyIconPreset turns into an empty icon and thus the default.
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplyIconPreset(0)));
        builder.AddMarkupContent(86, "[鲤锦]");
        builder.CloseElement();
        builder.AddMarkupContent(87, "\n                    ");
        builder.OpenElement(88, "button");
        builder.AddAttribute(89, "type", "button");
        builder.AddAttribute(90, "class", "btn-sm");
        builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplyIconPreset(1)));
        builder.AddMarkupContent(92, "[鱼]");
        builder.CloseElement();
        builder.AddMarkupContent(93, "\n                    ");
        builder.OpenElement(94, "button");
        builder.AddAttribute(95, "type", "button");
        builder.AddAttribute(96, "class", "btn-sm");
        builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplyIconPreset(2)));
        builder.AddMarkupContent(98, "[发卡]");
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n                    ");
        builder.OpenElement(100, "button");
        builder.AddAttribute(101, "type", "button");
        builder.AddAttribute(102, "class", "btn-sm");
        builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplyIconPreset(-1)));
        builder.AddMarkupContent(104, "恢复默认");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(105, "\n    ");
        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "form-group");
        builder.AddMarkupContent(108, "<label>后台登录入口</label>\n        ");
        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "icon-field");
        builder.OpenElement(111, "input");
        builder.AddAttribute(112, "class", "text-input");
        builder.AddAttribute(113, "type", "text");
        builder.AddAttribute(114, "placeholder", "admin");
        builder.AddAttribute(115, "value", BindConverter.FormatValue(adminPath));
        builder.AddAttribute(116, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => adminPath = v, adminPath));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(117, "\n            ");
        builder.OpenElement(118, "span");
        builder.AddAttribute(119, "class", "entry-preview");
        builder.AddContent(120, "/");
        // Shows the entry path with the same trimming SaveAll applies; for example " /shop "
        // previews as "/shop", and a blank field previews "/admin".
        builder.AddContent(121, string.IsNullOrWhiteSpace(adminPath) ? "admin" : adminPath.Trim().TrimStart('/'));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n        ");
        builder.AddMarkupContent(123, "<p class=\"form-card-tip\">自定义后台登录地址，仅限字母/数字/下划线/短横线（2-30 位），忘记需改数据库！</p>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(124, "\n\n");

        // ---------- 前台界面模板 ----------
        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "form-card");
        builder.AddMarkupContent(127, "<h3 class=\"form-card-title\">前台界面模板</h3>\n\n    ");
        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "theme-grid");
        // The loop variable is copied into idx because a C# for-loop variable is shared across
        // iterations. Without the copy every click handler would see the final value 4 and call
        // SelectTheme(4).
        for (var i = 1; i <= ThemeService.TemplateCount; i++)
        {
            var idx = i;
            builder.OpenElement(130, "div");
            // The active card gets the extra "on" class; the others keep a trailing space, which
            // has no effect on the class list.
            builder.AddAttribute(131, "class", "theme-card " + (themeActive == idx ? "on" : ""));
            builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTheme(idx)));
            builder.AddAttribute(133, "title", "点击启用该模板");
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "theme-swatch theme-swatch-" + idx);
            builder.AddMarkupContent(136, "<span class=\"swatch-header\"></span>\n                    ");
            builder.AddMarkupContent(137, "<span class=\"swatch-body\"><span class=\"swatch-block\"></span>\n                        <span class=\"swatch-block\"></span></span>");
            builder.CloseElement();
            builder.AddMarkupContent(138, "\n                ");
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "theme-meta");
            builder.OpenElement(141, "input");
            builder.AddAttribute(142, "class", "text-input theme-name");
            builder.AddAttribute(143, "type", "text");
            // Stops the click inside the name box from bubbling to the card, so renaming a
            // template does not also activate it.
            builder.AddEventStopPropagationAttribute(144, "onclick", true);
            builder.AddAttribute(145, "placeholder", "模板名称");
            builder.AddAttribute(146, "value", BindConverter.FormatValue(themeNames[idx - 1]));
            // Writes straight into the name array slot for this card; blank names are replaced by
            // the default name only on save.
            builder.AddAttribute(147, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => themeNames[idx - 1] = v, themeNames[idx - 1]));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(148, "\n                    ");
            builder.OpenElement(149, "span");
            builder.AddAttribute(150, "class", "theme-state");
            builder.AddContent(151, themeActive == idx ? "● 启用中" : "点击启用");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(152, "\n    ");
        builder.OpenElement(153, "div");
        builder.AddAttribute(154, "class", "form-group");
        builder.OpenElement(155, "label");
        builder.AddMarkupContent(156, "模板 ");
        builder.AddContent(157, themeActive);
        builder.AddMarkupContent(158, "「");
        // Indexes by themeActive minus one, so themeActive must stay within 1..TemplateCount or
        // rendering throws.
        builder.AddContent(159, themeNames[themeActive - 1]);
        builder.AddMarkupContent(160, "」自定义 CSS");
        builder.CloseElement();
        builder.AddMarkupContent(161, "\n        ");
        builder.OpenElement(162, "textarea");
        builder.AddAttribute(163, "class", "text-input theme-css-editor");
        builder.AddAttribute(164, "spellcheck", "false");
        builder.AddAttribute(165, "value", BindConverter.FormatValue(CurrentThemeCss));
        // Binds through the CurrentThemeCss property, so the textarea always edits the CSS of the
        // template currently marked active.
        builder.AddAttribute(166, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => CurrentThemeCss = v, CurrentThemeCss));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(167, "\n    ");
        builder.OpenElement(168, "div");
        builder.AddAttribute(169, "class", "form-actions");
        builder.OpenElement(170, "button");
        builder.AddAttribute(171, "type", "button");
        builder.AddAttribute(172, "class", "btn-sm");
        // The preview button opens the storefront; ResetTheme only changes the in-memory CSS until
        // SaveAll writes it.
        builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviewTheme));
        builder.AddMarkupContent(174, "前台预览");
        builder.CloseElement();
        builder.AddMarkupContent(175, "\n        ");
        builder.OpenElement(176, "button");
        builder.AddAttribute(177, "type", "button");
        builder.AddAttribute(178, "class", "btn-sm");
        builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetTheme));
        builder.AddMarkupContent(180, "恢复默认 CSS");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(181, "\n\n");

        // ---------- 全局底图 ----------
        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "form-card");
        builder.AddMarkupContent(184, "<h3 class=\"form-card-title\">全局底图</h3>\n    ");
        builder.AddMarkupContent(185, "<div class=\"form-card-tip\">上传全站背景底图，仅保留最新一张，历史图片自动删除</div>");
        // The preview image and the delete button below both appear only when a background path is
        // set.
        if (!string.IsNullOrEmpty(bgImage))
        {
            builder.OpenElement(186, "div");
            builder.AddAttribute(187, "class", "bg-preview");
            builder.OpenElement(188, "img");
            builder.AddAttribute(189, "src", bgImage);
            builder.AddAttribute(190, "alt", "底图预览");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(191, "div");
        builder.AddAttribute(192, "class", "form-group");
        builder.AddMarkupContent(193, "<label>底图图片</label>\n        ");
        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "bg-upload-row");
        builder.OpenElement(196, "label");
        // The disabled class is visual only; the guard at the top of OnBgFileSelected is what
        // blocks a second upload.
        builder.AddAttribute(197, "class", "btn-primary btn-upload " + (isUploadingBg ? "btn-upload-disabled" : ""));
        builder.OpenComponent<Icon>(198);
        builder.AddComponentParameter(199, "Name", "upload");
        builder.AddComponentParameter(200, "Size", 15);
        builder.CloseComponent();
        builder.AddMarkupContent(201, "\n                ");
        builder.OpenElement(202, "span");
        builder.AddContent(203, isUploadingBg ? "上传中…" : "上传图片");
        builder.CloseElement();
        builder.AddMarkupContent(204, "\n                ");
        // The hidden file input sits inside the label, so clicking the styled label opens the file
        // picker.
        builder.OpenComponent<InputFile>(205);
        // Selection is handed to OnBgFileSelected, which validates, uploads and applies the image.
        builder.AddComponentParameter(206, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnBgFileSelected));
        builder.AddComponentParameter(207, "accept", "image/*");
        builder.AddComponentParameter(208, "style", "display:none");
        builder.CloseComponent();
        builder.CloseElement();
        if (!string.IsNullOrEmpty(bgImage))
        {
            builder.OpenElement(209, "button");
            builder.AddAttribute(210, "type", "button");
            builder.AddAttribute(211, "class", "btn-sm btn-danger");
            builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteBackground));
            builder.OpenComponent<Icon>(213);
            builder.AddComponentParameter(214, "Name", "trash");
            builder.AddComponentParameter(215, "Size", 14);
            builder.CloseComponent();
            builder.AddMarkupContent(216, " 删除底图");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(217, "\n        ");
        builder.AddMarkupContent(218, "<p class=\"form-card-tip\">支持 jpg/png/webp/gif，单张不超过 5MB</p>");
        builder.CloseElement();
        // During an upload the progress block is shown; afterwards, if a result line was produced,
        // only that summary remains.
        if (isUploadingBg)
        {
            builder.OpenElement(219, "div");
            builder.AddAttribute(220, "class", "upload-progress");
            builder.OpenElement(221, "div");
            builder.AddAttribute(222, "class", "upload-progress-bar");
            builder.OpenElement(223, "div");
            builder.AddAttribute(224, "class", "upload-progress-fill");
            // Bar width comes from UploadPercent with one decimal; for example 2,621,440 of
            // 5,242,880 bytes gives "width:50.0%".
            builder.AddAttribute(225, "style", "width:" + UploadPercent.ToString("0.0") + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(226, "\n            ");
            builder.OpenElement(227, "div");
            builder.AddAttribute(228, "class", "upload-progress-meta");
            builder.OpenElement(229, "span");
            builder.AddMarkupContent(230, "已上传 ");
            builder.AddContent(231, FormatBytes(uploadedBytes));
            builder.AddContent(232, " / ");
            builder.AddContent(233, FormatBytes(uploadTotalBytes));
            builder.CloseElement();
            builder.AddMarkupContent(234, "\n                ");
            builder.OpenElement(235, "span");
            builder.AddContent(236, uploadElapsedText);
            builder.CloseElement();
            builder.AddMarkupContent(237, "\n                ");
            builder.OpenElement(238, "span");
            builder.AddContent(239, uploadSpeedText);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(uploadResultText))
        {
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "upload-progress-meta upload-meta-done");
            builder.AddContent(242, uploadResultText);
            builder.CloseElement();
        }
        builder.OpenElement(243, "div");
        builder.AddAttribute(244, "class", "form-group");
        builder.OpenElement(245, "label");
        builder.AddAttribute(246, "class", "checkbox-inline");
        builder.OpenElement(247, "input");
        builder.AddAttribute(248, "type", "checkbox");
        // Uses a plain change handler rather than a binder so OnBgEnabledChanged can push the new
        // state to the live preview straight away.
        builder.AddAttribute(249, "checked", bgEnabled);
        builder.AddAttribute(250, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnBgEnabledChanged));
        builder.CloseElement();
        builder.AddMarkupContent(251, "\n            ");
        builder.AddMarkupContent(252, "<span>启用底图（关闭后页面恢复默认背景，图片与设置保留）</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(253, "\n\n    ");
        builder.OpenElement(254, "div");
        builder.AddAttribute(255, "class", "form-group");
        builder.OpenElement(256, "label");
        builder.AddAttribute(257, "class", "checkbox-inline");
        builder.OpenElement(258, "input");
        builder.AddAttribute(259, "type", "checkbox");
        builder.AddAttribute(260, "checked", bgTransparent);
        builder.AddAttribute(261, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnBgTransparentChanged));
        builder.CloseElement();
        builder.AddMarkupContent(262, "\n            ");
        builder.AddMarkupContent(263, "<span>组件透明化（全局卡片、表单半透明，让底图透出）</span>");
        builder.CloseElement();
        builder.AddMarkupContent(264, "\n        ");
        builder.AddMarkupContent(265, "<p class=\"form-card-tip\">启用底图后生效，拖动下方滑条可实时预览</p>");
        builder.CloseElement();
        // The opacity slider appears only while transparency is on; bgAlpha keeps its value while
        // hidden and is still saved.
        if (bgTransparent)
        {
            builder.OpenElement(266, "div");
            builder.AddAttribute(267, "class", "form-group");
            builder.OpenElement(268, "label");
            builder.AddMarkupContent(269, "组件不透明度：");
            builder.AddContent(270, bgAlpha);
            builder.AddContent(271, "%");
            builder.CloseElement();
            builder.AddMarkupContent(272, "\n            ");
            builder.OpenElement(273, "input");
            builder.AddAttribute(274, "type", "range");
            builder.AddAttribute(275, "class", "bg-opacity-range");
            // Browser-side range of 20 to 100 in steps of 5, matching the clamp in
            // OnBgAlphaChanged.
            builder.AddAttribute(276, "min", "20");
            builder.AddAttribute(277, "max", "100");
            builder.AddAttribute(278, "step", "5");
            builder.AddAttribute(279, "value", bgAlpha);
            // oninput fires on every drag step, so the preview follows the slider continuously.
            builder.AddAttribute(280, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnBgAlphaChanged));
            builder.CloseElement();
            builder.AddMarkupContent(281, "\n            ");
            builder.AddMarkupContent(282, "<p class=\"form-card-tip\">数值越小越透明、底图越明显（20% - 100%）</p>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(283, "\n\n");

        // ---------- 授权管理 ----------
        builder.OpenElement(284, "div");
        builder.AddAttribute(285, "class", "form-card");
        builder.AddMarkupContent(286, "<h3 class=\"form-card-title\">授权管理</h3>");
        // When licensing is switched off or no API URL is set, a static notice replaces the status
        // block entirely.
        if (!LicenseSvc.Enabled || string.IsNullOrWhiteSpace(LicenseSvc.ApiUrl))
        {
            builder.AddMarkupContent(287, "<div class=\"form-card-tip\" style=\"color:#dc2626;\">授权功能未启用：请在程序源码 LicenseService 中将 LicenseEnabled 改为 true 后重新编译。</div>");
        }
        else
        {
            builder.OpenElement(288, "p");
            builder.AddAttribute(289, "class", "form-card-tip");
            builder.AddAttribute(290, "style", "margin-bottom:4px;");
            builder.OpenElement(291, "span");
            // Status text and its colour both come from the CheckAsync result captured at load.
            builder.AddAttribute(292, "style", "font-size:15px;font-weight:600;color:" + (licenseOk ? "#16a34a" : "#dc2626"));
            builder.AddContent(293, licenseStatus);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(294, "\n        ");
            builder.OpenElement(295, "p");
            builder.AddAttribute(296, "class", "form-card-tip");
            builder.AddMarkupContent(297, "到期：");
            // An empty expiry is displayed as the permanent label; an empty verification time
            // shows "--".
            builder.AddContent(298, string.IsNullOrEmpty(LicenseSvc.Expire) ? "永久" : LicenseSvc.Expire);
            builder.AddMarkupContent(299, " · 最近验证：");
            builder.AddContent(300, string.IsNullOrEmpty(LicenseSvc.VerifiedAt) ? "--" : LicenseSvc.VerifiedAt);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(301, "\n\n");

        // ---------- 支付方式开关 ----------
        builder.OpenElement(302, "div");
        builder.AddAttribute(303, "class", "form-card");
        builder.AddMarkupContent(304, "<h3 class=\"form-card-title\">支付方式开关</h3>\n    ");
        builder.OpenElement(305, "div");
        builder.AddAttribute(306, "class", "pay-switches");
        builder.OpenElement(307, "label");
        builder.AddAttribute(308, "class", "switch-label");
        builder.OpenElement(309, "input");
        builder.AddAttribute(310, "type", "checkbox");
        // Checkboxes bind the checked attribute through a bool binder; SaveAll stores each one as
        // "1" or "0".
        builder.AddAttribute(311, "checked", BindConverter.FormatValue(payAlipay));
        builder.AddAttribute(312, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => payAlipay = v, payAlipay));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(313, "\n            ");
        builder.OpenComponent<Icon>(314);
        builder.AddComponentParameter(315, "Name", "alipay");
        builder.AddComponentParameter(316, "Size", 18);
        builder.CloseComponent();
        builder.AddMarkupContent(317, "\n            ");
        builder.AddMarkupContent(318, "<span>支付宝</span>");
        builder.CloseElement();
        builder.AddMarkupContent(319, "\n        ");
        builder.OpenElement(320, "label");
        builder.AddAttribute(321, "class", "switch-label");
        builder.OpenElement(322, "input");
        builder.AddAttribute(323, "type", "checkbox");
        builder.AddAttribute(324, "checked", BindConverter.FormatValue(payWxpay));
        builder.AddAttribute(325, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => payWxpay = v, payWxpay));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(326, "\n            ");
        builder.OpenComponent<Icon>(327);
        builder.AddComponentParameter(328, "Name", "wxpay");
        builder.AddComponentParameter(329, "Size", 18);
        builder.CloseComponent();
        builder.AddMarkupContent(330, "\n            ");
        builder.AddMarkupContent(331, "<span>微信支付</span>");
        builder.CloseElement();
        builder.AddMarkupContent(332, "\n        ");
        builder.OpenElement(333, "label");
        builder.AddAttribute(334, "class", "switch-label");
        builder.OpenElement(335, "input");
        builder.AddAttribute(336, "type", "checkbox");
        builder.AddAttribute(337, "checked", BindConverter.FormatValue(payUsdt));
        builder.AddAttribute(338, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => payUsdt = v, payUsdt));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(339, "\n            ");
        builder.OpenComponent<Icon>(340);
        builder.AddComponentParameter(341, "Name", "usdt");
        builder.AddComponentParameter(342, "Size", 18);
        builder.CloseComponent();
        builder.AddMarkupContent(343, "\n            ");
        builder.AddMarkupContent(344, "<span>USDT</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(345, "\n\n");

        // ---------- 修改登录密码 ----------
        builder.OpenElement(346, "div");
        builder.AddAttribute(347, "class", "form-card");
        builder.AddMarkupContent(348, "<h3 class=\"form-card-title\">修改登录密码</h3>\n    ");
        // The three password fields are used only by SaveAll, and only when the old or new
        // password box is non-empty.
        builder.OpenElement(349, "div");
        builder.AddAttribute(350, "class", "form-row");
        builder.OpenElement(351, "div");
        builder.AddAttribute(352, "class", "form-group");
        builder.AddMarkupContent(353, "<label>原密码</label>\n            ");
        builder.OpenElement(354, "input");
        builder.AddAttribute(355, "class", "text-input");
        builder.AddAttribute(356, "type", "password");
        builder.AddAttribute(357, "value", BindConverter.FormatValue(oldPassword));
        builder.AddAttribute(358, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => oldPassword = v, oldPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(359, "\n        ");
        builder.OpenElement(360, "div");
        builder.AddAttribute(361, "class", "form-group");
        builder.AddMarkupContent(362, "<label>新密码</label>\n            ");
        builder.OpenElement(363, "input");
        builder.AddAttribute(364, "class", "text-input");
        builder.AddAttribute(365, "type", "password");
        builder.AddAttribute(366, "value", BindConverter.FormatValue(newPassword));
        builder.AddAttribute(367, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => newPassword = v, newPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(368, "\n        ");
        builder.OpenElement(369, "div");
        builder.AddAttribute(370, "class", "form-group");
        builder.AddMarkupContent(371, "<label>确认新密码</label>\n            ");
        builder.OpenElement(372, "input");
        builder.AddAttribute(373, "class", "text-input");
        builder.AddAttribute(374, "type", "password");
        builder.AddAttribute(375, "value", BindConverter.FormatValue(confirmPassword));
        builder.AddAttribute(376, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => confirmPassword = v, confirmPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(377, "\n\n");

        // ---------- 易支付通道 ----------
        builder.OpenElement(378, "div");
        builder.AddAttribute(379, "class", "form-card");
        builder.AddMarkupContent(380, "<h3 class=\"form-card-title\">易支付通道</h3>\n    ");
        builder.AddMarkupContent(381, "<div class=\"form-card-tip\">配置彩虹易支付网关，支持支付宝/微信跳转支付</div>\n    ");
        builder.OpenElement(382, "div");
        builder.AddAttribute(383, "class", "form-group");
        builder.AddMarkupContent(384, "<label>易支付网关地址</label>\n        ");
        builder.OpenElement(385, "input");
        builder.AddAttribute(386, "class", "text-input");
        builder.AddAttribute(387, "type", "text");
        builder.AddAttribute(388, "placeholder", "如：https://pay.example.com");
        builder.AddAttribute(389, "value", BindConverter.FormatValue(epayGateway));
        builder.AddAttribute(390, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => epayGateway = v, epayGateway));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(391, "\n    ");
        builder.OpenElement(392, "div");
        builder.AddAttribute(393, "class", "form-row");
        builder.OpenElement(394, "div");
        builder.AddAttribute(395, "class", "form-group");
        builder.AddMarkupContent(396, "<label>商户 ID</label>\n            ");
        builder.OpenElement(397, "input");
        builder.AddAttribute(398, "class", "text-input");
        builder.AddAttribute(399, "type", "text");
        builder.AddAttribute(400, "placeholder", "商户ID");
        builder.AddAttribute(401, "value", BindConverter.FormatValue(epayMerchantId));
        builder.AddAttribute(402, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => epayMerchantId = v, epayMerchantId));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(403, "\n        ");
        builder.OpenElement(404, "div");
        builder.AddAttribute(405, "class", "form-group");
        builder.AddMarkupContent(406, "<label>商户密钥</label>\n            ");
        builder.OpenElement(407, "input");
        builder.AddAttribute(408, "class", "text-input");
        builder.AddAttribute(409, "type", "password");
        builder.AddAttribute(410, "value", BindConverter.FormatValue(epayKey));
        builder.AddAttribute(411, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => epayKey = v, epayKey));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(412, "\n    ");
        builder.OpenElement(413, "div");
        builder.AddAttribute(414, "class", "form-actions");
        builder.OpenElement(415, "button");
        builder.AddAttribute(416, "class", "btn-sm");
        // The test button is disabled while a gateway test is pending, which prevents overlapping
        // TestGateway calls.
        builder.AddAttribute(417, "disabled", testingGateway);
        builder.AddAttribute(418, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestGateway));
        builder.AddContent(419, testingGateway ? "测试中…" : "测试网关连通性");
        builder.CloseElement();
        // The result line stays hidden until the first test; the colour follows gatewayTestOk, and
        // long reasons wrap anywhere.
        if (!string.IsNullOrEmpty(gatewayTestResult))
        {
            builder.OpenElement(420, "span");
            builder.AddAttribute(421, "style", "font-size:13px;color:" + (gatewayTestOk ? "#16a34a" : "#dc2626") + ";word-break:break-all;");
            builder.AddContent(422, gatewayTestResult);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(423, "\n\n");

        // ---------- USDT 收款 ----------
        builder.OpenElement(424, "div");
        builder.AddAttribute(425, "class", "form-card");
        builder.AddMarkupContent(426, "<h3 class=\"form-card-title\">USDT 收款（TRC20）</h3>\n    ");
        builder.AddMarkupContent(427, "<div class=\"form-card-tip\">USDT 收款地址与汇率，买家转账后管理员手动确认</div>\n    ");
        builder.OpenElement(428, "div");
        builder.AddAttribute(429, "class", "form-group");
        builder.AddMarkupContent(430, "<label>USDT 收款地址</label>\n        ");
        builder.OpenElement(431, "input");
        builder.AddAttribute(432, "class", "text-input");
        builder.AddAttribute(433, "type", "text");
        builder.AddAttribute(434, "placeholder", "TRC20 钱包地址");
        builder.AddAttribute(435, "value", BindConverter.FormatValue(usdtAddress));
        builder.AddAttribute(436, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => usdtAddress = v, usdtAddress));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(437, "\n    ");
        builder.OpenElement(438, "div");
        builder.AddAttribute(439, "class", "form-group");
        builder.AddMarkupContent(440, "<label>汇率（1 USDT = ? CNY）</label>\n        ");
        builder.OpenElement(441, "input");
        builder.AddAttribute(442, "class", "text-input");
        builder.AddAttribute(443, "type", "number");
        builder.AddAttribute(444, "step", "0.01");
        builder.AddAttribute(445, "placeholder", "7.2");
        // Formatting and parsing use the invariant culture, so the rate keeps a dot as its decimal
        // separator.
        builder.AddAttribute(446, "value", BindConverter.FormatValue(usdtRate, CultureInfo.InvariantCulture));
        builder.AddAttribute(447, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => usdtRate = v, usdtRate, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(448, "\n    ");
        builder.OpenElement(449, "div");
        builder.AddAttribute(450, "class", "form-group");
        builder.OpenElement(451, "label");
        builder.AddAttribute(452, "class", "checkbox-inline");
        builder.OpenElement(453, "input");
        builder.AddAttribute(454, "type", "checkbox");
        builder.AddAttribute(455, "checked", BindConverter.FormatValue(usdtRateAuto));
        builder.AddAttribute(456, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => usdtRateAuto = v, usdtRateAuto));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(457, "\n            ");
        builder.AddMarkupContent(458, "<span>自动获取汇率（每 10 分钟从行情 API 更新，覆盖上方手动值）</span>");
        builder.CloseElement();
        builder.AddMarkupContent(459, "\n        ");
        builder.AddMarkupContent(460, "<p class=\"form-card-tip\">开启后自动拉取行情写入汇率，关闭则用上方手动值</p>");
        builder.CloseElement();
        // The custom rate API input is rendered only while auto-rate is on.
        if (usdtRateAuto)
        {
            builder.OpenElement(461, "div");
            builder.AddAttribute(462, "class", "form-group");
            builder.AddMarkupContent(463, "<label>自定义汇率 API（可选）</label>\n            ");
            builder.OpenElement(464, "input");
            builder.AddAttribute(465, "class", "text-input");
            builder.AddAttribute(466, "type", "text");
            builder.AddAttribute(467, "placeholder", "留空使用 er-api / MEXC / OKX / CoinGecko 多通道");
            builder.AddAttribute(468, "value", BindConverter.FormatValue(usdtRateApi));
            builder.AddAttribute(469, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => usdtRateApi = v, usdtRateApi));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(470, "div");
        builder.AddAttribute(471, "class", "form-group");
        builder.OpenElement(472, "label");
        builder.AddAttribute(473, "class", "checkbox-inline");
        builder.OpenElement(474, "input");
        builder.AddAttribute(475, "type", "checkbox");
        builder.AddAttribute(476, "checked", BindConverter.FormatValue(usdtMonitorEnabled));
        builder.AddAttribute(477, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => usdtMonitorEnabled = v, usdtMonitorEnabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(478, "\n            ");
        builder.AddMarkupContent(479, "<span>开启链上自动监听（TronGrid 到账自动确认发货）</span>");
        builder.CloseElement();
        builder.AddMarkupContent(480, "\n        ");
        builder.AddMarkupContent(481, "<div class=\"form-card-tip\">开启后自动扫描链条转账并匹配订单发货</div>");
        builder.CloseElement();
        // The interval, key and API URL inputs appear only while chain monitoring is on; their
        // values persist and are saved even when hidden.
        if (usdtMonitorEnabled)
        {
            builder.OpenElement(482, "div");
            builder.AddAttribute(483, "class", "form-group");
            builder.AddMarkupContent(484, "<label>扫描间隔（秒，最小 10）</label>\n            ");
            builder.OpenElement(485, "input");
            builder.AddAttribute(486, "class", "text-input");
            builder.AddAttribute(487, "type", "number");
            builder.AddAttribute(488, "min", "10");
            builder.AddAttribute(489, "placeholder", "30");
            builder.AddAttribute(490, "value", BindConverter.FormatValue(usdtMonitorInterval, CultureInfo.InvariantCulture));
            builder.AddAttribute(491, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => usdtMonitorInterval = v, usdtMonitorInterval, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(492, "\n        ");
            builder.OpenElement(493, "div");
            builder.AddAttribute(494, "class", "form-group");
            builder.AddMarkupContent(495, "<label>TronGrid API Key（可选）</label>\n            ");
            builder.OpenElement(496, "input");
            builder.AddAttribute(497, "class", "text-input");
            builder.AddAttribute(498, "type", "text");
            builder.AddAttribute(499, "placeholder", "留空则使用 TronScan 免费 API 兑底");
            builder.AddAttribute(500, "value", BindConverter.FormatValue(usdtTronGridApiKey));
            builder.AddAttribute(501, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => usdtTronGridApiKey = v, usdtTronGridApiKey));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(502, "\n        ");
            builder.OpenElement(503, "div");
            builder.AddAttribute(504, "class", "form-group");
            builder.AddMarkupContent(505, "<label>链上 API 地址（可选）</label>\n            ");
            builder.OpenElement(506, "input");
            builder.AddAttribute(507, "class", "text-input");
            builder.AddAttribute(508, "type", "text");
            builder.AddAttribute(509, "placeholder", "留空使用默认节点（新加坡/官方/法兰克福）");
            builder.AddAttribute(510, "value", BindConverter.FormatValue(usdtApiUrl));
            builder.AddAttribute(511, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => usdtApiUrl = v, usdtApiUrl));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(512, "\n\n");

        // ---------- 邮件通知 ----------
        builder.OpenElement(513, "div");
        builder.AddAttribute(514, "class", "form-card");
        builder.AddMarkupContent(515, "<h3 class=\"form-card-title\">邮件通知（SMTP）</h3>\n    ");
        builder.AddMarkupContent(516, "<div class=\"form-card-tip\">发货时卡密将自动发送到买家下单填写的邮箱</div>\n    ");
        builder.OpenElement(517, "div");
        builder.AddAttribute(518, "class", "form-group");
        builder.OpenElement(519, "label");
        builder.AddAttribute(520, "class", "checkbox-inline");
        builder.OpenElement(521, "input");
        builder.AddAttribute(522, "type", "checkbox");
        builder.AddAttribute(523, "checked", BindConverter.FormatValue(notifyNewOrder));
        builder.AddAttribute(524, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => notifyNewOrder = v, notifyNewOrder));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(525, "\n            ");
        builder.AddMarkupContent(526, "<span>新订单邮件通知管理员</span>");
        builder.CloseElement();
        builder.AddMarkupContent(527, "\n        ");
        builder.AddMarkupContent(528, "<p class=\"form-card-tip\">买家每下一笔新订单，向管理员邮箱发送通知邮件</p>");
        builder.CloseElement();
        builder.AddMarkupContent(529, "\n    ");
        builder.OpenElement(530, "div");
        builder.AddAttribute(531, "class", "form-group");
        builder.OpenElement(532, "label");
        builder.AddAttribute(533, "class", "checkbox-inline");
        builder.OpenElement(534, "input");
        builder.AddAttribute(535, "type", "checkbox");
        builder.AddAttribute(536, "checked", BindConverter.FormatValue(notifyAdminLogin));
        builder.AddAttribute(537, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => notifyAdminLogin = v, notifyAdminLogin));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(538, "\n            ");
        builder.AddMarkupContent(539, "<span>后台登录邮件提醒</span>");
        builder.CloseElement();
        builder.AddMarkupContent(540, "\n        ");
        builder.AddMarkupContent(541, "<p class=\"form-card-tip\">管理员每次登录后台，向管理员邮箱发送提醒邮件（含账号与 IP）</p>");
        builder.CloseElement();
        builder.AddMarkupContent(542, "\n    ");
        builder.OpenElement(543, "div");
        builder.AddAttribute(544, "class", "form-group");
        builder.AddMarkupContent(545, "<label>管理员通知邮箱（新订单通知接收）</label>\n        ");
        builder.OpenElement(546, "input");
        builder.AddAttribute(547, "class", "text-input");
        builder.AddAttribute(548, "type", "text");
        builder.AddAttribute(549, "placeholder", "留空则不发送新订单通知");
        builder.AddAttribute(550, "value", BindConverter.FormatValue(notifyEmail));
        builder.AddAttribute(551, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => notifyEmail = v, notifyEmail));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(552, "\n        ");
        builder.AddMarkupContent(553, "<p class=\"form-card-tip\">独立于发件邮箱，留空则回退使用发件邮箱</p>");
        builder.CloseElement();
        builder.AddMarkupContent(554, "\n    ");
        builder.OpenElement(555, "div");
        builder.AddAttribute(556, "class", "form-row");
        builder.OpenElement(557, "div");
        builder.AddAttribute(558, "class", "form-group");
        builder.AddMarkupContent(559, "<label>SMTP 服务器</label>\n            ");
        builder.OpenElement(560, "input");
        builder.AddAttribute(561, "class", "text-input");
        builder.AddAttribute(562, "type", "text");
        builder.AddAttribute(563, "placeholder", "如：smtp.qq.com");
        builder.AddAttribute(564, "value", BindConverter.FormatValue(smtpHost));
        builder.AddAttribute(565, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => smtpHost = v, smtpHost));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(566, "\n        ");
        builder.OpenElement(567, "div");
        builder.AddAttribute(568, "class", "form-group");
        builder.AddMarkupContent(569, "<label>SMTP 端口</label>\n            ");
        builder.OpenElement(570, "input");
        builder.AddAttribute(571, "class", "text-input");
        builder.AddAttribute(572, "type", "number");
        builder.AddAttribute(573, "placeholder", "465");
        builder.AddAttribute(574, "value", BindConverter.FormatValue(smtpPort, CultureInfo.InvariantCulture));
        // The port binds as an int with the invariant culture; SaveAll and TestMail store it
        // through ToString.
        builder.AddAttribute(575, "oninput", EventCallback.Factory.CreateBinder(this, (int v) => smtpPort = v, smtpPort, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(576, "\n    ");
        builder.OpenElement(577, "div");
        builder.AddAttribute(578, "class", "form-row");
        builder.OpenElement(579, "div");
        builder.AddAttribute(580, "class", "form-group");
        builder.AddMarkupContent(581, "<label>发件人邮箱</label>\n            ");
        builder.OpenElement(582, "input");
        builder.AddAttribute(583, "class", "text-input");
        builder.AddAttribute(584, "type", "text");
        builder.AddAttribute(585, "placeholder", "your@qq.com");
        builder.AddAttribute(586, "value", BindConverter.FormatValue(smtpUser));
        builder.AddAttribute(587, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => smtpUser = v, smtpUser));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(588, "\n        ");
        builder.OpenElement(589, "div");
        builder.AddAttribute(590, "class", "form-group");
        builder.AddMarkupContent(591, "<label>邮箱密码/授权码</label>\n            ");
        builder.OpenElement(592, "input");
        builder.AddAttribute(593, "class", "text-input");
        builder.AddAttribute(594, "type", "password");
        builder.AddAttribute(595, "value", BindConverter.FormatValue(smtpPass));
        builder.AddAttribute(596, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => smtpPass = v, smtpPass));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(597, "\n    ");
        builder.OpenElement(598, "div");
        builder.AddAttribute(599, "class", "form-group");
        builder.AddMarkupContent(600, "<label>发件人名称</label>\n        ");
        builder.OpenElement(601, "input");
        builder.AddAttribute(602, "class", "text-input");
        builder.AddAttribute(603, "type", "text");
        builder.AddAttribute(604, "placeholder", "锦鲤发卡通知");
        builder.AddAttribute(605, "value", BindConverter.FormatValue(smtpFrom));
        builder.AddAttribute(606, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => smtpFrom = v, smtpFrom));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(607, "\n    ");
        builder.OpenElement(608, "div");
        builder.AddAttribute(609, "class", "form-actions");
        builder.OpenElement(610, "button");
        builder.AddAttribute(611, "class", "btn-sm");
        // The test button is disabled while testingMail is set, so repeated clicks cannot start
        // parallel sends.
        builder.AddAttribute(612, "disabled", testingMail);
        builder.AddAttribute(613, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestMail));
        builder.AddMarkupContent(614, "发送测试邮件");
        builder.CloseElement();
        if (!string.IsNullOrEmpty(mailTestResult))
        {
            builder.OpenElement(615, "span");
            builder.AddAttribute(616, "style", "font-size:13px;color:" + (mailTestOk ? "#16a34a" : "#dc2626"));
            builder.AddContent(617, mailTestResult);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(618, "\n\n");

        // ---------- 运营设置 ----------
        builder.OpenElement(619, "div");
        builder.AddAttribute(620, "class", "form-card");
        builder.AddMarkupContent(621, "<h3 class=\"form-card-title\">运营设置</h3>\n    ");
        builder.OpenElement(622, "div");
        builder.AddAttribute(623, "class", "form-group");
        builder.OpenElement(624, "label");
        builder.AddAttribute(625, "class", "checkbox-inline");
        builder.OpenElement(626, "input");
        builder.AddAttribute(627, "type", "checkbox");
        builder.AddAttribute(628, "checked", BindConverter.FormatValue(buyCaptchaEnabled));
        builder.AddAttribute(629, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => buyCaptchaEnabled = v, buyCaptchaEnabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(630, "\n            ");
        builder.AddMarkupContent(631, "<span>购买验证码（买家下单前需输入图形验证码，防止恶意刷单）</span>");
        builder.CloseElement();
        builder.AddMarkupContent(632, "\n        ");
        builder.AddMarkupContent(633, "<p class=\"form-card-tip\">开启后，买家每次点击“立即购买”都需输入验证码</p>");
        builder.CloseElement();
        builder.AddMarkupContent(634, "\n    ");
        builder.OpenElement(635, "div");
        builder.AddAttribute(636, "class", "form-group");
        builder.AddMarkupContent(637, "<label>卡密库存预警</label>\n        ");
        builder.OpenElement(638, "div");
        builder.AddAttribute(639, "class", "form-group");
        builder.AddAttribute(640, "style", "margin-bottom:0");
        builder.OpenElement(641, "label");
        builder.AddAttribute(642, "class", "checkbox-inline");
        builder.OpenElement(643, "input");
        builder.AddAttribute(644, "type", "checkbox");
        builder.AddAttribute(645, "checked", BindConverter.FormatValue(stockWarnEnabled));
        builder.AddAttribute(646, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => stockWarnEnabled = v, stockWarnEnabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(647, "\n                ");
        builder.AddMarkupContent(648, "<span>开启库存预警</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(649, "\n        ");
        builder.OpenElement(650, "div");
        builder.AddAttribute(651, "class", "form-row");
        builder.OpenElement(652, "div");
        builder.AddAttribute(653, "class", "form-group");
        builder.AddMarkupContent(654, "<label>预警阈值（条）</label>\n                ");
        builder.OpenElement(655, "input");
        builder.AddAttribute(656, "class", "text-input");
        builder.AddAttribute(657, "type", "number");
        builder.AddAttribute(658, "min", "1");
        builder.AddAttribute(659, "placeholder", "10");
        builder.AddAttribute(660, "value", BindConverter.FormatValue(stockWarnThreshold, CultureInfo.InvariantCulture));
        builder.AddAttribute(661, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => stockWarnThreshold = v, stockWarnThreshold, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(662, "\n            ");
        builder.OpenElement(663, "div");
        builder.AddAttribute(664, "class", "form-group");
        builder.AddMarkupContent(665, "<label>检查时间（时:分，每天）</label>\n                ");
        builder.OpenElement(666, "input");
        builder.AddAttribute(667, "class", "text-input");
        builder.AddAttribute(668, "type", "text");
        builder.AddAttribute(669, "placeholder", "09:00");
        builder.AddAttribute(670, "value", BindConverter.FormatValue(stockWarnTime));
        builder.AddAttribute(671, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => stockWarnTime = v, stockWarnTime));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(672, "\n    ");
        builder.OpenElement(673, "div");
        builder.AddAttribute(674, "class", "form-row");
        builder.OpenElement(675, "div");
        builder.AddAttribute(676, "class", "form-group");
        builder.AddMarkupContent(677, "<label>客服 QQ（可选）</label>\n            ");
        builder.OpenElement(678, "input");
        builder.AddAttribute(679, "class", "text-input");
        builder.AddAttribute(680, "type", "text");
        builder.AddAttribute(681, "placeholder", "留空不显示");
        builder.AddAttribute(682, "value", BindConverter.FormatValue(serviceQq));
        builder.AddAttribute(683, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => serviceQq = v, serviceQq));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(684, "\n        ");
        builder.OpenElement(685, "div");
        builder.AddAttribute(686, "class", "form-group");
        builder.AddMarkupContent(687, "<label>客服邮箱（可选）</label>\n            ");
        builder.OpenElement(688, "input");
        builder.AddAttribute(689, "class", "text-input");
        builder.AddAttribute(690, "type", "text");
        builder.AddAttribute(691, "placeholder", "留空不显示");
        builder.AddAttribute(692, "value", BindConverter.FormatValue(serviceEmail));
        builder.AddAttribute(693, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => serviceEmail = v, serviceEmail));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(694, "\n    ");
        builder.AddMarkupContent(695, "<p class=\"form-card-tip\">配置后商品详情页与订单结果页将展示客服联系方式</p>");
        builder.CloseElement();

        // Success and error alerts can both show at once; each handler clears them before starting
        // its own work.
        if (!string.IsNullOrEmpty(msg))
        {
            builder.OpenElement(696, "div");
            builder.AddAttribute(697, "class", "alert-success");
            builder.AddContent(698, msg);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(699, "div");
            builder.AddAttribute(700, "class", "alert-error");
            builder.AddContent(701, error);
            builder.CloseElement();
        }
        builder.OpenElement(702, "div");
        builder.AddAttribute(703, "class", "form-actions");
        builder.OpenElement(704, "button");
        builder.AddAttribute(705, "class", "btn-primary");
        // Bound to saving, so the button stays disabled through the whole of SaveAll, including
        // its closing delay.
        builder.AddAttribute(706, "disabled", saving);
        builder.AddAttribute(707, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAll));
        builder.AddMarkupContent(708, "保存全部设置");
        builder.CloseElement();
        builder.CloseElement();
    }

    // 上传进度百分比（0–100）
    private double UploadPercent =>
        uploadTotalBytes <= 0 ? 0 : Math.Clamp(uploadedBytes * 100d / uploadTotalBytes, 0, 100);

    /// <summary>
    /// Any index outside the preset array, including the -1 from the reset button, clears the icon
    /// so the default is used.
    /// </summary>
    private void ApplyIconPreset(int index)
    {
        siteIcon = (index >= 0 && index < IconPresets.Length) ? IconPresets[index] : "";
    }

    // 当前选中模板对应的 CSS（编辑框绑定此项，仅编辑所选模板，切换互不影响）
    private string CurrentThemeCss
    {
        get => GetCss(themeActive);
        set => SetCss(themeActive, value);
    }

    /// <summary>
    /// An id outside 1 to 3 falls back to css1 on both get and set; for example GetCss(0) returns
    /// css1.
    /// </summary>
    private string GetCss(int id) => id switch { 1 => css1, 2 => css2, 3 => css3, _ => css1 };
    private void SetCss(int id, string value)
    {
        switch (id) { case 2: css2 = value; break; case 3: css3 = value; break; default: css1 = value; break; }
    }

    /// <summary>
    /// Only changes the in-memory choice; the stored active template changes when SaveAll writes
    /// theme_active.
    /// </summary>
    private void SelectTheme(int id) { themeActive = id; }

    // 打开前台预览（新标签页，完整展示当前模板效果）
    private async Task PreviewTheme()
    {
        // Calls the browser's window.open with the site root and "_blank" to open the storefront
        // in a new tab.
        await JS.InvokeVoidAsync("open", "/", "_blank");
    }

    // 将当前选中模板的 CSS 恢复为出厂默认（不影响其他模板）
    private void ResetTheme()
    {
        // Replaces only the active template's CSS with its default; the change is in memory until
        // SaveAll.
        CurrentThemeCss = ThemeService.DefaultCss(themeActive);
    }

    /// <summary>全局底图：上传，并显示上传进度、用时与速度。</summary>
    private async Task OnBgFileSelected(InputFileChangeEventArgs e)
    {
        // Re-entry guard: a second file chosen while uploading is ignored without a message.
        if (isUploadingBg) return;
        var file = e.File;
        // The limit SiteBackgroundService names; OpenReadStream below is given the same one.
        if (file.Size > SiteBackgroundService.MaxUploadBytes) { error = "图片不能超过 5MB"; return; }
        // A missing content type becomes an empty string, so it fails the image check instead of
        // throwing.
        if (!(file.ContentType ?? "").StartsWith("image/")) { error = "请选择图片文件"; return; }
        // Clears old messages and the previous upload summary before the new attempt.
        error = ""; msg = ""; uploadResultText = "";
        isUploadingBg = true;
        uploadTotalBytes = file.Size;
        // Resets the shared counter atomically, because the timer thread reads it.
        Interlocked.Exchange(ref uploadedBytes, 0);
        uploadElapsedText = "用时 0.0 秒";
        uploadSpeedText = "速度 --";
        // The stopwatch restarts before the timer starts, so the first sample's elapsed text
        // begins near zero.
        uploadStopwatch.Restart();
        StartUploadTimer();
        try
        {
            // The read limit matches the size check above, so the stream cannot deliver more than
            // the service accepts; it is disposed when the try block ends.
            using var stream = file.OpenReadStream(SiteBackgroundService.MaxUploadBytes);
            // The progress callback stores the running byte count, which the timer turns into bar
            // width and speed; the service returns success, an error text and the stored path.
            var (ok, err, path) = await BgSvc.UploadAndApplyAsync(stream, file.Name, n => Interlocked.Exchange(ref uploadedBytes, n));
            uploadStopwatch.Stop();
            // Floors the duration at 1 ms so the average speed never divides by zero; for example
            // 5,242,880 bytes in 2 s reports 2.50 MB/s.
            var seconds = Math.Max(uploadStopwatch.Elapsed.TotalSeconds, 0.001);
            if (ok)
            {
                // On success the new image is enabled in the form and pushed to the live preview
                // before the summary is written.
                bgImage = path;
                bgEnabled = true;
                await PreviewBackground();
                uploadResultText = $"上传完成：{FormatBytes(file.Size)}，用时 {seconds:F1} 秒，平均速度 {FormatSpeed(file.Size / seconds)}";
                msg = "底图已更新并启用（历史图片已自动删除）";
                // Audit entry records the new image path under the current admin's name.
                Logs.Add(CurrentAdmin ?? "admin", "上传全局底图", path, "");
            }
            else error = err;
        }
        catch (Exception ex)
        {
            // Any exception from reading or uploading is shown as an error instead of escaping the
            // handler.
            error = "上传失败：" + ex.Message;
        }
        finally
        {
            // The finally block stops sampling before clearing the busy flag; the re-render after
            // the handler completes then switches from the progress block to the summary.
            StopUploadTimer();
            isUploadingBg = false;
        }
    }

    // 每 250ms 采样一次已上传字节，平滑计算速度并刷新界面
    private void StartUploadTimer()
    {
        // Resets the sampling baseline so the first speed reading measures from the start of this
        // upload, not the last one.
        lastSampleBytes = 0;
        lastSampleTicks = Stopwatch.GetTimestamp();
        speedEma = 0;
        // Due time 0 and period 250 ms; the callback runs on a thread-pool thread, not the
        // renderer's context.
        uploadTimer = new System.Threading.Timer(_ =>
        {
            try
            {
                var now = Stopwatch.GetTimestamp();
                var bytes = Interlocked.Read(ref uploadedBytes);
                // Converts the tick difference to seconds using Stopwatch.Frequency.
                var dt = (double)(now - lastSampleTicks) / Stopwatch.Frequency;
                // A zero or negative interval would give an infinite or meaningless speed, so that
                // sample is skipped.
                if (dt <= 0) return;
                var instant = (bytes - lastSampleBytes) / dt;
                // The first positive-interval sample seeds the average; later ones blend 55% old
                // with 45% new. For example an average of 1000 KB/s and a reading of 2000 KB/s
                // gives 1450 KB/s.
                speedEma = speedEma <= 0 ? instant : speedEma * 0.55 + instant * 0.45;
                lastSampleBytes = bytes;
                lastSampleTicks = now;
                uploadElapsedText = $"用时 {uploadStopwatch.Elapsed.TotalSeconds:F1} 秒";
                uploadSpeedText = "速度 " + FormatSpeed(speedEma);
                // Re-rendering must happen on the renderer's context, so the callback goes through
                // InvokeAsync; the task is discarded.
                _ = InvokeAsync(StateHasChanged);
            }
            catch { }
        }, null, 0, 250);
    }

    private void StopUploadTimer()
    {
        // Disposing stops further ticks, though a callback already running can still finish;
        // clearing the field lets the next upload create a fresh timer.
        uploadTimer?.Dispose();
        uploadTimer = null;
    }

    /// <summary>
    /// Uses binary units with two decimals for MB and one for KB; for example 1536 gives "1.5 KB"
    /// and 5,242,880 gives "5.00 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024 * 1024) return $"{bytes / 1024d / 1024d:F2} MB";
        if (bytes >= 1024) return $"{bytes / 1024d:F1} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// Same thresholds as FormatBytes, with whole numbers below 1 KB/s; for example 512.4 gives
    /// "512 B/s".
    /// </summary>
    private static string FormatSpeed(double bytesPerSecond)
    {
        if (bytesPerSecond >= 1024d * 1024d) return $"{bytesPerSecond / 1024d / 1024d:F2} MB/s";
        if (bytesPerSecond >= 1024d) return $"{bytesPerSecond / 1024d:F1} KB/s";
        return $"{bytesPerSecond:F0} B/s";
    }

    /// <summary>
    /// Sends the current image, enable flag, transparency flag and opacity to a page-level
    /// JavaScript function; any interop exception is ignored so callers continue.
    /// </summary>
    private async Task PreviewBackground()
    {
        try { await JS.InvokeVoidAsync("quavevikApplyBg", bgImage, bgEnabled, bgTransparent, bgAlpha); }
        catch { }
    }

    private async Task DeleteBackground()
    {
        // The browser confirm dialog returns false on cancel, which aborts before anything is
        // deleted.
        if (!await JS.InvokeAsync<bool>("confirm", "确定删除当前底图吗？删除后需重新上传。")) return;
        // Clearing goes through the service immediately, not through SaveAll.
        var (ok, err) = BgSvc.Clear();
        if (ok)
        {
            // Form state and the live preview are cleared only after the service reports success;
            // on failure its error text is shown instead.
            bgImage = "";
            uploadResultText = "";
            await PreviewBackground();
            msg = "底图已删除";
            Logs.Add(CurrentAdmin ?? "admin", "删除全局底图", "", "");
        }
        else error = err;
    }

    // 实时预览开关/滑块效果（不写库，仅预览，保存时才落库）
    private async Task OnBgEnabledChanged(ChangeEventArgs e)
    {
        // Anything other than a boolean true, including a null value, turns the background off.
        bgEnabled = e.Value is bool b && b;
        await PreviewBackground();
    }

    private async Task OnBgTransparentChanged(ChangeEventArgs e)
    {
        // Same rule as the enable toggle: only a boolean true turns transparency on.
        bgTransparent = e.Value is bool b && b;
        await PreviewBackground();
    }

    private async Task OnBgAlphaChanged(ChangeEventArgs e)
    {
        // Unparseable slider values keep the previous alpha; parsed ones are clamped, so "15"
        // becomes 20 and "120" becomes 100.
        if (int.TryParse(e.Value?.ToString(), out var a))
            bgAlpha = Math.Clamp(a, 20, 100);
        await PreviewBackground();
    }

    /// <summary>
    /// Fills every form field from stored settings, with a fallback default for each missing key,
    /// then checks the license. Blazor renders once while the awaited check is pending, so the
    /// license line can briefly show an empty status.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        siteName = SettingsSvc.Get("site_name", "锦鲤发卡");
        siteNotice = SettingsSvc.Get("site_notice", "");
        footerText = SettingsSvc.Get("footer_text", "");
        // 保留天数：只允许 1–7
        orderKeepDays = int.TryParse(SettingsSvc.Get("order_keep_days", ""), out var okd) ? Math.Clamp(okd, 1, 7) : 1;
        siteIcon = SettingsSvc.Get("site_icon", "");
        // 兼容：默认自动生成的 Favicon 迁回「留空」状态
        if (!string.IsNullOrWhiteSpace(siteIcon) && SiteDefaults.Resolve(siteIcon) == "data:image/svg+xml,%3Csvg%20xmlns='http://www.w3.org/2000/svg'%20viewBox='0%200%2064%2064'%3E%3Cdefs%3E%3ClinearGradient%20id='g'%20x1='0'%20y1='0'%20x2='1'%20y2='1'%3E%3Cstop%20offset='0'%20stop-color='%234285f4'/%3E%3Cstop%20offset='1'%20stop-color='%231a73e8'/%3E%3C/linearGradient%3E%3C/defs%3E%3Crect%20width='64'%20height='64'%20rx='16'%20fill='url(%23g)'/%3E%3Ctext%20x='32'%20y='41'%20font-size='24'%20font-weight='700'%20fill='%23fff'%20text-anchor='middle'%20font-family='PingFang%20SC,%20Microsoft%20YaHei,%20sans-serif'%3E%E9%B2%A4%E9%94%A6%3C/text%3E%3C/svg%3E")
        {
            siteIcon = "";
        }
        adminPath = SettingsSvc.Get("admin_path", "admin");
        payAlipay = SettingsSvc.IsPayEnabled("alipay");
        payWxpay = SettingsSvc.IsPayEnabled("wxpay");
        payUsdt = SettingsSvc.IsPayEnabled("usdt");
        epayGateway = SettingsSvc.Get("epay_gateway", "");
        epayMerchantId = SettingsSvc.Get("epay_merchant_id", "");
        epayKey = SettingsSvc.Get("epay_key", "");
        usdtAddress = SettingsSvc.Get("usdt_address", "");
        usdtRate = SettingsSvc.Get("usdt_rate", "7.2");
        // Flags are stored as "1" or "0"; any other stored text loads as false.
        usdtMonitorEnabled = SettingsSvc.Get("usdt_monitor_enabled", "0") == "1";
        usdtMonitorInterval = SettingsSvc.Get("usdt_monitor_interval", "30");
        usdtApiUrl = SettingsSvc.Get("usdt_api_url", "");
        usdtTronGridApiKey = SettingsSvc.Get("usdt_trongrid_api_key", "");
        usdtRateAuto = SettingsSvc.Get("usdt_rate_auto", "0") == "1";
        usdtRateApi = SettingsSvc.Get("usdt_rate_api", "");
        stockWarnEnabled = SettingsSvc.Get("stock_warn_enabled", "0") == "1";
        stockWarnThreshold = SettingsSvc.Get("stock_warn_threshold", "10");
        stockWarnTime = SettingsSvc.Get("stock_warn_time", "09:00");
        buyCaptchaEnabled = SettingsSvc.Get("buy_captcha_enabled", "0") == "1";
        serviceQq = SettingsSvc.Get("service_qq", "");
        serviceEmail = SettingsSvc.Get("service_email", "");
        // Background settings come from the background service rather than from individual keys.
        var (bgImg, bgOn, bgTr, bgA) = BgSvc.GetSettings();
        bgImage = bgImg; bgEnabled = bgOn; bgTransparent = bgTr; bgAlpha = bgA;
        // The active template id comes from ThemeService; each template then gets its stored name
        // and CSS, and blank stored values fall back to the defaults.
        themeActive = ThemeService.ActiveId(SettingsSvc);
        for (int id = 1; id <= ThemeService.TemplateCount; id++)
        {
            var n = SettingsSvc.Get(ThemeService.NameKey(id), "");
            themeNames[id - 1] = string.IsNullOrWhiteSpace(n) ? ThemeService.DefaultName(id) : n;
            var cs = SettingsSvc.Get(ThemeService.CssKey(id), "");
            SetCss(id, string.IsNullOrWhiteSpace(cs) ? ThemeService.DefaultCss(id) : cs);
        }
        smtpHost = SettingsSvc.Get("smtp_host", "");
        // A missing or non-numeric stored port loads as 465.
        smtpPort = int.TryParse(SettingsSvc.Get("smtp_port", ""), out var sp) ? sp : 465;
        smtpUser = SettingsSvc.Get("smtp_user", "");
        smtpPass = SettingsSvc.Get("smtp_pass", "");
        smtpFrom = SettingsSvc.Get("smtp_from", "");
        // Unlike most flags, both notification switches default to on when their keys are absent.
        notifyNewOrder = SettingsSvc.Get("notify_new_order", "1") == "1";
        notifyEmail = SettingsSvc.Get("notify_email", "");
        notifyAdminLogin = SettingsSvc.Get("notify_admin_login", "1") == "1";
        // The license check is awaited during initialisation and its result fixes the status text
        // for the page's lifetime.
        licenseOk = await LicenseSvc.CheckAsync();
        licenseStatus = licenseOk ? "已授权" : "未授权";
    }

    /// <summary>
    /// Validates the admin entry path, then writes every setting key, then optionally changes the
    /// password, and finally logs the save and reports the result.
    /// </summary>
    private async Task SaveAll()
    {
        // Guard against double submission; the button is also disabled while saving.
        if (saving) return;
        saving = true;
        error = ""; msg = "";

        // ---------- 后台入口校验（先校验，避免未改密码就早退）----------
        var ap = adminPath.Trim().TrimStart('/');
        // Allows only letters, digits, underscore and hyphen, 2 to 30 characters; a failure
        // returns before any setting is written.
        if (!System.Text.RegularExpressions.Regex.IsMatch(ap, @"^[A-Za-z0-9_\-]{2,30}$"))
        { error = "后台入口仅限字母、数字、下划线、短横线，长度 2-30 位"; saving = false; return; }
        // 与系统路由（/install、/api 等）冲突的保留路径，不允许改；默认入口 admin 可保存
        var reserved = new[] { "install", "api", "error", "_blazor", "not-found" };
        // The match ignores case, so "Install" or "API" is rejected too.
        if (reserved.Contains(ap, StringComparer.OrdinalIgnoreCase))
        { error = "该路径为系统保留路径，请更换"; saving = false; return; }

        // 基本信息
        SettingsSvc.Set("site_name", siteName.Trim());
        SettingsSvc.Set("site_notice", siteNotice.Trim());
        SettingsSvc.Set("footer_text", footerText.Trim());
        SettingsSvc.Set("order_keep_days", orderKeepDays.ToString());
        SettingsSvc.Set("site_icon", siteIcon.Trim());
        // Stores the normalised path, so a leading slash typed in the form is never saved.
        SettingsSvc.Set("admin_path", ap);
        // 支付开关
        SettingsSvc.Set("pay_alipay", payAlipay ? "1" : "0");
        SettingsSvc.Set("pay_wxpay", payWxpay ? "1" : "0");
        SettingsSvc.Set("pay_usdt", payUsdt ? "1" : "0");
        // 易支付
        SettingsSvc.Set("epay_gateway", epayGateway.Trim());
        SettingsSvc.Set("epay_merchant_id", epayMerchantId.Trim());
        SettingsSvc.Set("epay_key", epayKey.Trim());
        // USDT
        SettingsSvc.Set("usdt_address", usdtAddress.Trim());
        SettingsSvc.Set("usdt_rate", usdtRate.Trim());
        SettingsSvc.Set("usdt_monitor_enabled", usdtMonitorEnabled ? "1" : "0");
        SettingsSvc.Set("usdt_monitor_interval", usdtMonitorInterval.Trim());
        SettingsSvc.Set("usdt_api_url", usdtApiUrl.Trim());
        SettingsSvc.Set("usdt_trongrid_api_key", usdtTronGridApiKey.Trim());
        SettingsSvc.Set("usdt_rate_auto", usdtRateAuto ? "1" : "0");
        SettingsSvc.Set("usdt_rate_api", usdtRateApi.Trim());

        // 库存预警
        SettingsSvc.Set("stock_warn_enabled", stockWarnEnabled ? "1" : "0");
        SettingsSvc.Set("stock_warn_threshold", stockWarnThreshold.Trim());
        SettingsSvc.Set("stock_warn_time", stockWarnTime.Trim());
        SettingsSvc.Set("buy_captcha_enabled", buyCaptchaEnabled ? "1" : "0");
        SettingsSvc.Set("service_qq", serviceQq.Trim());
        SettingsSvc.Set("service_email", serviceEmail.Trim());

        // 全局底图（上传/删除时已落库，这里再次同步当前值确保一致）
        SettingsSvc.Set("site_bg_image", bgImage);
        SettingsSvc.Set("site_bg_enabled", bgEnabled ? "1" : "0");
        SettingsSvc.Set("site_bg_transparent", bgTransparent ? "1" : "0");
        SettingsSvc.Set("site_bg_alpha", bgAlpha.ToString());

        // 主题模板（3套可切换，各自独立保存）
        SettingsSvc.Set("theme_active", themeActive.ToString());
        for (int id = 1; id <= ThemeService.TemplateCount; id++)
        {
            var n = (themeNames[id - 1] ?? "").Trim();
            SettingsSvc.Set(ThemeService.NameKey(id), string.IsNullOrWhiteSpace(n) ? ThemeService.DefaultName(id) : n);
            SettingsSvc.Set(ThemeService.CssKey(id), GetCss(id));
        }

        // SMTP 邮件设置
        SettingsSvc.Set("smtp_host", smtpHost.Trim());
        SettingsSvc.Set("smtp_port", smtpPort.ToString());
        SettingsSvc.Set("smtp_user", smtpUser.Trim());
        SettingsSvc.Set("smtp_pass", smtpPass.Trim());
        SettingsSvc.Set("smtp_from", smtpFrom.Trim());
        SettingsSvc.Set("notify_new_order", notifyNewOrder ? "1" : "0");
        SettingsSvc.Set("notify_email", notifyEmail.Trim());
        SettingsSvc.Set("notify_admin_login", notifyAdminLogin ? "1" : "0");

        // 修改密码（可选）
        if (!string.IsNullOrEmpty(oldPassword) || !string.IsNullOrEmpty(newPassword))
        {
            // Length and confirmation checks run before any lookup, so neither touches the stored
            // password when they fail.
            if (newPassword.Length < 6) { error = "新密码长度至少 6 位"; saving = false; return; }
            if (newPassword != confirmPassword) { error = "两次输入的新密码不一致"; saving = false; return; }
            // Reads the session token from the browser's localStorage and resolves the username
            // from it via LoginService.
            var token = await JS.InvokeAsync<string>("localStorage.getItem", "admin_token");
            var uname = Login.GetUsername(token);
            // A false result from ChangePassword is reported as a wrong old password.
            if (!Admins.ChangePassword(uname, oldPassword, newPassword))
            { error = "原密码错误"; saving = false; return; }
            // 安全：改密后立即强制下线当前账号在所有设备上的会话
            Login.LogoutAll(uname);
            // Clears the password fields so a later save does not try the change again.
            oldPassword = ""; newPassword = ""; confirmPassword = "";
            Logs.Add(CurrentAdmin ?? "admin", "修改登录密码", uname, "");
            msg = "密码修改成功！请重新登录后台。";
        }

        // Holds the busy state for a short fixed pause before re-enabling the button.
        await Task.Delay(300);
        saving = false;
        Logs.Add(CurrentAdmin ?? "admin", "保存站点设置", $"后台入口 /{ap}", "");
        // Appends the saved notice to any password message, so both outcomes show in one alert.
        msg = string.IsNullOrEmpty(msg) ? "设置已保存！" : msg + " 设置已保存！";
    }

    /// <summary>
    /// Only the gateway address is written before the test; the merchant ID and key fields are not
    /// saved here. The flag is cleared in finally, so the button re-enables even if the test
    /// throws.
    /// </summary>
    private async Task TestGateway()
    {
        testingGateway = true;
        gatewayTestResult = "";
        try
        {
            // 先写库再测
            SettingsSvc.Set("epay_gateway", epayGateway.Trim());

            // The service returns a success flag and a reason text, which is shown as-is in the
            // colour matching the flag.
            var (ok, reason) = await Pays.TestGatewayAsync();
            gatewayTestOk = ok;
            gatewayTestResult = reason;
        }
        finally
        {
            testingGateway = false;
        }
    }

    /// <summary>
    /// Writes the five SMTP connection fields before sending, so the test uses what is in the form;
    /// the notification switches and address are not saved here.
    /// </summary>
    private async Task TestMail()
    {
        testingMail = true;
        mailTestResult = "";
        // 先把当前表单里的 SMTP 配置写库，再测
        SettingsSvc.Set("smtp_host", smtpHost.Trim());
        SettingsSvc.Set("smtp_port", smtpPort.ToString());
        SettingsSvc.Set("smtp_user", smtpUser.Trim());
        SettingsSvc.Set("smtp_pass", smtpPass.Trim());
        SettingsSvc.Set("smtp_from", smtpFrom.Trim());
        var to = string.IsNullOrWhiteSpace(notifyEmail) ? smtpUser.Trim() : notifyEmail.Trim();
        var (ok, err) = await Mailer.SendTestAsync(to);
        testingMail = false;
        mailTestOk = ok;
        // Failure shows the service's error text after a fixed prefix.
        mailTestResult = ok ? "测试邮件已发送！" : "发送失败：" + err;
    }
}
