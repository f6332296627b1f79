/*
 * Renders a license activation page as a hand-built render tree showing one of three views: a
 * server-IP-mismatch notice, the details of an active license with an optional re-activation form,
 * or a key entry form. On the interactive pass, initialization asks the injected license service
 * whether the license is valid. It then copies the key, bound IP, expiry and current server IP
 * into fields that the render method reads. Activation submits the typed key through the same
 * service. Success reloads the site root, and a failure whose message contains the rebinding text
 * switches the page to the mismatch view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using quavevik.Data;
using quavevik.Components.Layout;

namespace quavevik.Components.Pages;

[Layout(typeof(EmptyLayout))]
[Route("/license")]
public class License : ComponentBase
{
    /// <summary>
    /// Shared inline style for the label/value box, so the mismatch view and the activated view
    /// render identical boxes.
    /// </summary>
    private const string InfoBoxStyle = "margin:0 0 20px;padding:14px 16px;background:rgba(0,0,0,0.03);border-radius:8px;font-size:13px;line-height:2;color:var(--text-secondary);";

    [Inject] private LicenseService LicenseSvc { get; set; } = null!;
    [Inject] private SettingService Settings { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// This cascading value is non-null only during static prerendering, which OnInitializedAsync
    /// uses to defer the service calls to the interactive pass.
    /// </summary>
    [CascadingParameter] private HttpContext? HttpContext { get; set; }

    /// <summary>
    /// True while an activation request is in flight; it disables the button, swaps its caption and
    /// makes DoActivate return early on repeated clicks or Enter presses.
    /// </summary>
    private bool activating;
    private bool isIpMismatch;
    private bool isActivated;
    private bool showReactivate;
    /// <summary>
    /// Holds the text typed into the key input, kept current on every input event by the binder in
    /// RenderKeyForm.
    /// </summary>
    private string key = "";
    private string error = "";
    private string success = "";
    private string licenseKey = "";
    private string boundIp = "";
    private string currentIp = "";
    private string expireTime = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "站点授权 - 锦鲤发卡")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "install-page");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "install-card");
        builder.AddMarkupContent(6, "<h1 class=\"install-title\">锦鲤发卡 · 站点授权</h1>");
        RenderAlert(builder, 7, "alert-error", error);
        RenderAlert(builder, 8, "alert-success", success);

        // The mismatch check comes first, so it wins over the activated view; DoActivate clears
        // isActivated when it switches here, keeping the three views exclusive.
        if (isIpMismatch)
        {
            builder.AddMarkupContent(9, "<p class=\"install-sub\">检测到服务器 IP 已变化</p>");
            RenderInfoBox(builder, 10,
                ("当前 IP：", string.IsNullOrWhiteSpace(currentIp) ? "获取中..." : currentIp),
                ("绑定 IP：", string.IsNullOrWhiteSpace(boundIp) ? "--" : boundIp));
            builder.AddMarkupContent(11, "<p style=\"text-align:center;font-size:12.5px;line-height:1.9;color:var(--text-muted);\">\n                出于安全限制，自助换绑已关闭（防止卡密被复制到其他机器盗用）。<br>\n                如确需迁移服务器，请联系开发者手动更换绑定。\n            </p>");
        }
        else if (isActivated)
        {
            builder.AddMarkupContent(12, "<p class=\"install-sub\">本站授权运行中</p>");
            RenderInfoBox(builder, 13,
                ("授权卡密：", licenseKey),
                ("绑定 IP：", boundIp),
                ("当前 IP：", string.IsNullOrWhiteSpace(currentIp) ? "获取中..." : currentIp),
                ("到期时间：", string.IsNullOrWhiteSpace(expireTime) ? "永久" : expireTime));
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "install-actions");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "btn-back");
            // Toggles the re-activation form; the button caption and the form below both follow
            // showReactivate on the next render.
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showReactivate = !showReactivate));
            builder.AddContent(19, showReactivate ? "收起" : "重新激活");
            builder.CloseElement();
            builder.CloseElement();
            if (showReactivate)
            {
                RenderKeyForm(builder, 20, "授权卡密（输入新卡密将覆盖当前授权）", "请输入新授权卡密");
                builder.AddMarkupContent(21, "<p style=\"text-align:center;margin-top:12px;font-size:12px;color:var(--text-muted);\">\n                    重新激活将用新卡密替换当前授权\n                </p>");
            }
        }
        else
        {
            builder.AddMarkupContent(22, "<p class=\"install-sub\">本站尚未完成授权，请输入授权卡密激活后使用</p>");
            RenderKeyForm(builder, 23, "授权卡密", "请输入授权卡密");
            builder.AddMarkupContent(24, "<p style=\"text-align:center;margin-top:16px;font-size:12px;color:var(--text-muted);\">\n                授权卡密请联系开发者获取\n            </p>");
            builder.AddMarkupContent(25, "<div style=\"text-align:center;margin-top:12px;padding:12px;background:rgba(0,0,0,0.03);border-radius:8px;font-size:13px;color:var(--text-secondary);\"><p style=\"margin:0 0 6px;\"> QQ交流群：<b>10000000</b></p>\n                <p style=\"margin:0;\"> 授权购买网站：<a href=\"https://shop.example\" target=\"_blank\" style=\"color:var(--primary);text-decoration:none;\">shop.example</a></p></div>");
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private static void RenderAlert(RenderTreeBuilder builder, int sequence, string cssClass, string text)
    {
        // An empty message means no alert, so nothing is emitted and no region is opened.
        if (string.IsNullOrEmpty(text)) return;
        // The region gives the helper its own sequence numbering starting at 0, so its numbers
        // cannot clash with the page's outer sequence values.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderInfoBox(RenderTreeBuilder builder, int sequence, params (string Label, string Value)[] rows)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", InfoBoxStyle);
        // Each tuple becomes one paragraph with the label as plain text followed by the value in
        // bold; two rows yield two paragraphs inside the single box.
        foreach (var (label, value) in rows)
        {
            builder.OpenElement(2, "p");
            builder.AddAttribute(3, "style", "margin:0;");
            builder.AddContent(4, label);
            builder.OpenElement(5, "b");
            builder.AddContent(6, value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderKeyForm(RenderTreeBuilder builder, int sequence, string label, string placeholder)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-group");
        builder.OpenElement(2, "label");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "class", "text-input");
        builder.AddAttribute(6, "type", "text");
        builder.AddAttribute(7, "placeholder", placeholder);
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        // The value attribute, the oninput binder and SetUpdatesAttributeName together act like a
        // bind on the input event: key updates on every keystroke, so an Enter press submits the
        // full text.
        builder.AddAttribute(9, "value", BindConverter.FormatValue(key));
        builder.AddAttribute(10, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => key = value, key));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "install-actions");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "btn-primary");
        // Bound to the in-flight flag, so the button cannot be clicked again until the service
        // call returns.
        builder.AddAttribute(15, "disabled", activating);
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoActivate));
        builder.AddContent(17, activating ? "验证中..." : "立即激活");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // While this returns early, every flag stays false, so the prerendered HTML shows the key
        // entry form until the interactive pass fills the fields.
        if (HttpContext != null) return; // 预渲染阶段，等第二阶段
        var valid = await LicenseSvc.CheckAsync();
        if (valid)
        {
            // 授权有效，显示激活信息
            isActivated = true;
            licenseKey = LicenseSvc.Key;
            boundIp = LicenseSvc.IpBound;
            expireTime = LicenseSvc.Expire;
            // The current IP is fetched after the other fields are set; until it arrives, the
            // render shows a loading placeholder for a blank value.
            currentIp = await LicenseSvc.EnsureServerIpAsync();
        }
        else
        {
            // An invalid license without an IP mismatch leaves both flags false, which selects the
            // plain key entry view.
            isIpMismatch = LicenseSvc.IpMismatch;
            if (isIpMismatch)
            {
                licenseKey = LicenseSvc.Key;
                boundIp = LicenseSvc.IpBound;
                currentIp = await LicenseSvc.EnsureServerIpAsync();
            }
        }
    }

    private async Task DoActivate()
    {
        if (activating) return;
        // Clearing both messages first keeps a retry from showing the previous attempt's result.
        error = ""; success = "";
        activating = true;
        // Because this handler runs through an EventCallback, the component re-renders when it
        // first yields here, which displays the disabled button and its verifying caption.
        var (ok, msg) = await LicenseSvc.ActivateAsync(key);
        activating = false;
        if (ok)
        {
            success = "授权成功！即将进入站点...";
            // The pause lets the success message render before leaving; forceLoad makes the
            // browser do a full reload of the root instead of client-side routing.
            await Task.Delay(800);
            Nav.NavigateTo("/", forceLoad: true);
        }
        else
        {
            error = msg;
            // 换绑被拒后，确保页面切到换绑提示视图
            if (msg.Contains("换绑"))
            {
                // Also sets isActivated to false so the mismatch view replaces the activated one,
                // and refreshes the bound and current IPs shown in its info box.
                isIpMismatch = true;
                isActivated = false;
                boundIp = LicenseSvc.IpBound;
                currentIp = await LicenseSvc.EnsureServerIpAsync();
            }
        }
    }

    /// <summary>
    /// Only the Enter key submits; other keys are ignored, and DoActivate's in-flight guard
    /// prevents overlap with a button click.
    /// </summary>
    private async Task OnKeyDown(KeyboardEventArgs e) { if (e.Key == "Enter") await DoActivate(); }
}
