/*
 * Renders a product's detail and purchase form as a hand-built render tree and turns a filled form
 * into an order. OnInitialized reads site settings, prepares a captcha when enabled, loads the
 * product from the route code and preselects the first enabled payment method. Event callbacks
 * write straight into the component's fields (quantity, contact, payType, couponCode,
 * captchaInput), and Blazor re-renders after each one. Each render therefore recomputes
 * TotalAmount, FinalAmount and the tier and contact hints from current state. SubmitOrder checks
 * the form locally, calls Orders.Create and, on success, does a full navigation to the payment
 * page for the returned order number.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using quavevik.Data;

namespace quavevik.Components.Pages;

[Route("/product/{code}")]
public class ProductDetail : ComponentBase
{
    /// <summary>
    /// Placeholder title text only; OnInitialized replaces it with the site_name setting, which
    /// falls back to the same value.
    /// </summary>
    private string siteName = "锦鲤发卡";
    private Product? product;
    /// <summary>
    /// Filled once from Settings.EnabledPays. Each Key is what payType holds and what Orders.Create
    /// receives; Name, Icon and Color only affect how the radio option is drawn.
    /// </summary>
    private List<(string Key, string Name, string Icon, string Color)> payTypes = new();
    /// <summary>
    /// ChangeQty keeps this within 1..99. The typed input's min/max are browser attributes only,
    /// and its binder assigns the parsed number directly.
    /// </summary>
    private int quantity = 1;
    private string contact = "";
    private string payType = "";
    /// <summary>
    /// Set around the Orders.Create call. It disables the buy button and makes SubmitOrder return
    /// at once on a repeated click.
    /// </summary>
    private bool submitting;
    private string error = "";
    private string serviceQq = "";
    private string serviceEmail = "";
    private string couponCode = "";
    private string couponMsg = "";
    /// <summary>
    /// couponOk and couponDiscount are set only by CheckCoupon and cleared by OnCouponInput.
    /// FinalAmount uses the discount only while couponOk is true.
    /// </summary>
    private bool couponOk;
    private decimal couponDiscount;
    private bool buyCaptchaEnabled;
    private string captchaInput = "";
    private string captchaText = "";
    private string captchaImage = "";
    /// <summary>
    /// Read only when the buy captcha is enabled, and GenerateCaptcha has set it by then.
    /// </summary>
    private DateTime captchaExpire = DateTime.MinValue;
    /// <summary>
    /// Bound from the {code} route segment; LoadProduct resolves it to a product.
    /// </summary>
    [Parameter] public string Code { get; set; } = "";
    [Inject] private ProductService Products { get; set; } = null!;
    [Inject] private OrderService Orders { get; set; } = null!;
    [Inject] private SettingService Settings { get; set; } = null!;
    [Inject] private CouponService Coupons { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// The unit price comes from ProductService.UnitPrice for the current quantity, so tier pricing
    /// changes it. It is multiplied by quantity and rounded to 2 places with decimal's default
    /// to-even rounding, so a 3.335 unit price × 3 gives 10.005 and then 10.00.
    /// </summary>
    private decimal TotalAmount => product != null ? Math.Round(ProductService.UnitPrice(product, quantity) * quantity, 2) : 0;
    /// <summary>
    /// The result is never negative: a total of 8 with a stored discount of 10 gives 0. The
    /// discount stays as CheckCoupon stored it even if quantity changes afterwards; only editing
    /// the coupon box clears it.
    /// </summary>
    private decimal FinalAmount => couponOk ? Math.Max(0, TotalAmount - couponDiscount) : TotalAmount;

    /// <summary>
    /// True when the quantity's tier unit price is below the list Price. This makes the render
    /// strike through the undiscounted price × quantity.
    /// </summary>
    private bool tierDiscountActive => product != null && ProductService.UnitPrice(product, quantity) < product.Price;
    private string tierHint
    {
        get
        {
            if (product == null) return "";
            // The tiers are joined with " · ". For example, Qty 5/Discount 0.85 and Qty
            // 10/Discount 0.8 give "满5件8.5折 · 满10件8折".
            var tiers = ProductService.ParseTiers(product.TierConfig);
            // Each tier shows its Qty and its Discount in 折 (0.9 → 9折), as the admin's tier format
            // reads. An empty tier list gives an empty hint, which hides the hint span.
            return tiers.Count == 0 ? "" : string.Join(" · ", tiers.Select(t => $"满{t.Qty}件{t.Discount * 10:0.##}折"));
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match output between renders. The
    /// pay-option loop reuses 115–136 on every pass, which is how repeated content from one source
    /// position is numbered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is emitted before the null check, so a missing product still gets a
        // title, using the fallback name plus the site name.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, product?.Name ?? "商品详情");
            title.AddContent(3, " - ");
            title.AddContent(4, siteName);
        }));
        builder.CloseComponent();

        // An unknown code or an empty route value renders only this message; none of the form is
        // built.
        if (product == null)
        {
            builder.AddMarkupContent(5, "<div class=\"empty-box\">商品不存在或已下架</div>");
            return;
        }

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "detail-layout");

        // 左侧：封面与说明
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "detail-left");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "detail-cover");
        // A blank cover falls back to a placeholder showing one letter from GetCoverLetter.
        if (!string.IsNullOrWhiteSpace(product.Cover))
        {
            builder.OpenElement(12, "img");
            builder.AddAttribute(13, "src", product.Cover);
            builder.AddAttribute(14, "alt", product.Name);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "cover-placeholder large");
            builder.AddContent(17, GetCoverLetter(product.Name));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n            ");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "detail-desc");
        builder.AddMarkupContent(21, "<h3>商品说明</h3>\n                ");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "desc-text");
        // AddContent writes a text node, so markup in the description shows as literal text.
        builder.AddContent(24, product.Description);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n\n        ");

        // 右侧：购买卡片
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "detail-right");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "buy-card");

        builder.OpenElement(30, "h2");
        builder.AddAttribute(31, "class", "detail-name");
        builder.AddContent(32, product.Name);
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n                ");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "detail-tags");
        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "tag");
        builder.AddMarkupContent(38, "已售 ");
        builder.AddContent(39, product.SaleCount);
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n                    ");
        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "class", "tag");
        builder.AddMarkupContent(43, "库存 ");
        builder.AddContent(44, product.Stock);
        builder.CloseElement();
        if (product.ShipType == "manual")
            builder.AddMarkupContent(45, "<span class=\"tag tag-manual\">人工发货</span>");
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n                ");

        // 价格
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "detail-price");
        builder.AddMarkupContent(49, "<span class=\"price-label\">售价</span>\n                    ");
        builder.OpenElement(50, "span");
        builder.AddAttribute(51, "class", "price-value");
        builder.AddMarkupContent(52, "¥");
        // "0.##" drops trailing zeros: 12.50 prints as "12.5" and 12.00 as "12".
        builder.AddContent(53, product.Price.ToString("0.##"));
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n                    ");
        builder.AddMarkupContent(55, "<span class=\"price-unit\">/ 件</span>");
        // Reading tierHint re-parses TierConfig. An empty result means the product has no tiers,
        // and the span is left out.
        if (tierHint.Length > 0)
        {
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "tier-hint");
            builder.AddContent(58, tierHint);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n\n                ");

        // 数量
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "form-group");
        builder.AddMarkupContent(62, "<label>购买数量</label>\n                    ");
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "qty-box");
        builder.OpenElement(65, "button");
        builder.AddAttribute(66, "type", "button");
        builder.AddAttribute(67, "class", "qty-btn");
        // The − and ＋ buttons go through ChangeQty, which clamps to 1..99.
        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeQty(-1)));
        builder.AddMarkupContent(69, "−");
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n                        ");
        builder.OpenElement(71, "input");
        builder.AddAttribute(72, "class", "qty-input");
        builder.AddAttribute(73, "type", "number");
        builder.AddAttribute(74, "min", "1");
        builder.AddAttribute(75, "max", "99");
        // The value is formatted with the invariant culture, and the binder parses with the same
        // culture, so the digits round-trip on every keystroke.
        builder.AddAttribute(76, "value", BindConverter.FormatValue(quantity, CultureInfo.InvariantCulture));
        builder.AddAttribute(77, "oninput", EventCallback.Factory.CreateBinder(this, v => quantity = v, quantity, CultureInfo.InvariantCulture));
        // This tells the renderer that oninput updates "value", so the element's typed value and
        // the bound field stay in step.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n                        ");
        builder.OpenElement(79, "button");
        builder.AddAttribute(80, "type", "button");
        builder.AddAttribute(81, "class", "qty-btn");
        builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeQty(1)));
        builder.AddMarkupContent(83, "＋");
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n                        ");
        builder.OpenElement(85, "span");
        builder.AddAttribute(86, "class", "qty-total");
        builder.AddMarkupContent(87, "合计：\n");
        // Shown only when tier pricing applies, giving the struck-through list price next to the
        // tiered TotalAmount.
        if (tierDiscountActive)
        {
            builder.OpenElement(88, "s");
            builder.AddAttribute(89, "style", "color:var(--text-muted)");
            builder.AddMarkupContent(90, "¥");
            builder.AddContent(91, product.Price * quantity);
            builder.CloseElement();
        }
        builder.OpenElement(92, "b");
        builder.AddMarkupContent(93, "¥");
        builder.AddContent(94, TotalAmount);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(95, "\n\n                ");

        // 联系方式
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "form-group");
        builder.AddMarkupContent(98, "<label>联系方式（QQ / 邮箱 / 手机号）</label>\n                    ");
        builder.OpenElement(99, "input");
        builder.AddAttribute(100, "class", "text-input");
        builder.AddAttribute(101, "type", "text");
        builder.AddAttribute(102, "maxlength", "60");
        builder.AddAttribute(103, "placeholder", "用于接收订单信息，请务必填写正确");
        builder.AddAttribute(104, "value", BindConverter.FormatValue(contact));
        // The binder runs on every keystroke, so the contact hint below updates as the user types.
        builder.AddAttribute(105, "oninput", EventCallback.Factory.CreateBinder(this, v => contact = v, contact));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The hint appears only once something non-blank is typed. Its class and text come from
        // one classification, GetContactType.
        if (!string.IsNullOrWhiteSpace(contact))
        {
            builder.OpenElement(106, "p");
            builder.AddAttribute(107, "class", "contact-hint " + hintClass);
            builder.AddContent(108, hintText);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(109, "\n\n                ");

        // 支付方式
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "form-group");
        builder.AddMarkupContent(112, "<label>选择支付方式</label>\n                    ");
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "pay-select");
        // The foreach variable is captured fresh on each pass, so every option's onchange sets
        // payType to its own Key.
        foreach (var pay in payTypes)
        {
            builder.OpenElement(115, "label");
            // The "selected" class, the checked flag and the check icon all derive from payType,
            // so only the current choice is highlighted.
            builder.AddAttribute(116, "class", "pay-option " + (payType == pay.Key ? "selected" : ""));
            builder.AddAttribute(117, "style", "--pay-color:" + pay.Color);
            builder.OpenElement(118, "input");
            builder.AddAttribute(119, "type", "radio");
            builder.AddAttribute(120, "name", "paytype");
            builder.AddAttribute(121, "value", pay.Key);
            builder.AddAttribute(122, "checked", payType == pay.Key);
            builder.AddAttribute(123, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => payType = pay.Key));
            builder.CloseElement();
            builder.AddMarkupContent(124, "\n                                ");
            builder.OpenComponent<Icon>(125);
            builder.AddComponentParameter(126, "Name", pay.Icon);
            builder.AddComponentParameter(127, "Size", 22);
            builder.CloseComponent();
            builder.AddMarkupContent(128, "\n                                ");
            builder.OpenElement(129, "span");
            builder.AddAttribute(130, "class", "pay-name");
            builder.AddContent(131, pay.Name);
            builder.CloseElement();
            if (payType == pay.Key)
            {
                builder.OpenElement(132, "span");
                builder.AddAttribute(133, "class", "pay-check");
                builder.OpenComponent<Icon>(134);
                builder.AddComponentParameter(135, "Name", "check");
                builder.AddComponentParameter(136, "Size", 11);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(137, "\n\n                ");

        // 优惠码
        builder.OpenElement(138, "div");
        builder.AddAttribute(139, "class", "form-group");
        builder.AddMarkupContent(140, "<label>优惠码（可选）</label>\n                    ");
        builder.OpenElement(141, "div");
        builder.AddAttribute(142, "class", "coupon-row");
        builder.OpenElement(143, "input");
        builder.AddAttribute(144, "class", "text-input");
        builder.AddAttribute(145, "type", "text");
        builder.AddAttribute(146, "placeholder", "有优惠码？输入后点击使用");
        builder.AddAttribute(147, "value", BindConverter.FormatValue(couponCode));
        // Any edit to the code calls OnCouponInput, so a previously accepted discount stops
        // counting until "使用" is clicked again.
        builder.AddAttribute(148, "oninput", EventCallback.Factory.CreateBinder(this, v => { couponCode = v; OnCouponInput(); }, couponCode));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(149, "\n                        ");
        builder.OpenElement(150, "button");
        builder.AddAttribute(151, "type", "button");
        builder.AddAttribute(152, "class", "btn-sm");
        builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckCoupon));
        builder.AddMarkupContent(154, "使用");
        builder.CloseElement();
        builder.CloseElement();
        if (!string.IsNullOrEmpty(couponMsg))
        {
            builder.OpenElement(155, "p");
            // A failed check shows the service's message with the "invalid" style; an accepted
            // code shows the discount without it.
            builder.AddAttribute(156, "class", "contact-hint " + (couponOk ? "" : "invalid"));
            builder.AddContent(157, couponMsg);
            builder.CloseElement();
        }
        builder.CloseElement();

        // 验证码
        if (buyCaptchaEnabled)
        {
            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "class", "form-group");
            builder.AddMarkupContent(160, "<label>验证码</label>\n                        ");
            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "class", "captcha-row");
            builder.OpenElement(163, "input");
            builder.AddAttribute(164, "class", "text-input");
            builder.AddAttribute(165, "type", "text");
            builder.AddAttribute(166, "maxlength", "4");
            builder.AddAttribute(167, "autocomplete", "off");
            builder.AddAttribute(168, "placeholder", "请输入验证码");
            builder.AddAttribute(169, "value", BindConverter.FormatValue(captchaInput));
            builder.AddAttribute(170, "oninput", EventCallback.Factory.CreateBinder(this, v => captchaInput = v, captchaInput));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(171, "\n                            ");
            builder.OpenElement(172, "img");
            builder.AddAttribute(173, "class", "captcha-img");
            // The image source is whatever CaptchaService.Generate returned alongside the answer
            // text.
            builder.AddAttribute(174, "src", captchaImage);
            builder.AddAttribute(175, "title", "看不清？点击刷新");
            // Clicking the image issues a fresh challenge and clears the typed answer.
            builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshCaptcha));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The error is set by OnInitialized when no payment method exists, and by SubmitOrder
        // validation or Orders.Create failures.
        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "alert-error");
            builder.AddContent(179, error);
            builder.CloseElement();
        }

        builder.OpenElement(180, "button");
        builder.AddAttribute(181, "class", "btn-buy");
        builder.AddAttribute(182, "disabled", submitting);
        builder.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitOrder));
        builder.AddMarkupContent(184, "立即购买 · ¥");
        // The button shows the coupon-adjusted amount; the order itself is created by
        // Orders.Create.
        builder.AddContent(185, FinalAmount);
        builder.CloseElement();

        if (product.ShipType == "manual")
            builder.AddMarkupContent(186, "<p class=\"buy-tip\">该商品为人工发货，付款后管理员将尽快为您处理，卡密/服务内容将发送到您的联系方式</p>");
        else
            builder.AddMarkupContent(187, "<p class=\"buy-tip\">付款后自动发货，卡密即时展示</p>");

        // The line appears only if at least one service contact is configured, and each part shows
        // only when set.
        if (!string.IsNullOrEmpty(serviceQq) || !string.IsNullOrEmpty(serviceEmail))
        {
            builder.OpenElement(188, "p");
            builder.AddAttribute(189, "class", "buy-tip");
            builder.AddMarkupContent(190, "\n                        联系客服：\n");
            if (!string.IsNullOrEmpty(serviceQq))
            {
                builder.OpenElement(191, "span");
                builder.AddMarkupContent(192, "QQ：");
                builder.AddContent(193, serviceQq);
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(serviceEmail))
            {
                builder.OpenElement(194, "span");
                builder.AddMarkupContent(195, "邮箱：");
                builder.AddContent(196, serviceEmail);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Settings are read first so the captcha, product and pay list are ready before the first
    /// render. Only the exact value "1" enables the captcha.
    /// </summary>
    protected override void OnInitialized()
    {
        siteName           = Settings.Get("site_name", "锦鲤发卡");
        serviceQq          = Settings.Get("service_qq", "");
        serviceEmail       = Settings.Get("service_email", "");
        buyCaptchaEnabled  = Settings.Get("buy_captcha_enabled", "0") == "1";

        if (buyCaptchaEnabled) GenerateCaptcha();

        LoadProduct();
        payTypes = Settings.EnabledPays();
        // With no enabled pay methods, payType stays "" and the error shows on first render.
        // SubmitOrder also refuses an empty payType.
        if (payTypes.Count > 0) payType = payTypes[0].Key;
        else error = "暂无可用的支付方式，请联系管理员";
    }

    /// <summary>生成新验证码，有效期2分钟，并清空已输入内容。</summary>
    private void GenerateCaptcha()
    {
        (captchaText, captchaImage) = CaptchaService.Generate();
        // The expiry uses the same BeijingTime clock that SubmitOrder compares against.
        captchaExpire = BeijingTime.Now.AddMinutes(2);
        captchaInput = "";
    }

    private void RefreshCaptcha() => GenerateCaptcha();

    /// <summary>优惠码输入框内容变更时，重置已验证状态。</summary>
    private void OnCouponInput()
    {
        // Once couponOk is false, FinalAmount falls back to TotalAmount and SubmitOrder sends an
        // empty coupon code.
        couponOk = false;
        couponDiscount = 0;
        couponMsg = "";
    }

    /// <summary>
    /// The code is checked against the current TotalAmount, product Id and CategoryId, so the
    /// discount reflects the quantity at the moment of the click.
    /// </summary>
    private void CheckCoupon()
    {
        if (product == null) return;
        couponMsg = "";
        // A blank code clears any accepted discount and shows no message.
        if (string.IsNullOrWhiteSpace(couponCode)) { couponOk = false; couponDiscount = 0; return; }
        // The fourth value returned by Validate is not used here.
        var (ok, msg, discount, _) = Coupons.Validate(couponCode, TotalAmount, product.Id, product.CategoryId);
        couponOk = ok;
        couponDiscount = discount;
        // On success the message shows the discount with "0.##", so 5.50 appears as "立减 ¥5.5". On
        // failure the service's own message is shown.
        couponMsg = ok ? "优惠码可用，立减 ¥" + discount.ToString("0.##") : msg;
    }

    private void LoadProduct()
    {
        // The route value is trimmed before lookup; a blank value leaves product null.
        var raw = Code?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(raw)) { product = null; return; }
        product = Products.GetByCode(raw);
        // A code lookup is tried first and the numeric id only as a fallback. For "/product/42",
        // GetByCode("42") runs first, and GetById(42) runs only if that finds nothing.
        if (product == null && int.TryParse(raw, out var byId)) product = Products.GetById(byId);
    }

    /// <summary>
    /// Clamped at both ends: 99 + 1 stays 99 and 1 − 1 stays 1.
    /// </summary>
    private void ChangeQty(int delta) => quantity = Math.Clamp(quantity + delta, 1, 99);

    private async Task SubmitOrder()
    {
        // The earlier error is cleared so each attempt shows only its own failure.
        if (submitting || product == null) return;
        error = "";

        // ===== 前端自校验 =====
        var c = contact.Trim();
        // The trimmed contact is both what gets validated and what is sent to Orders.Create.
        if (string.IsNullOrWhiteSpace(c))
        { error = "请填写联系方式（QQ / 邮箱 / 手机号）"; return; }
        if (GetContactType(c) == "")
        { error = "联系方式格式不正确，请输入 QQ 号、邮箱或手机号"; return; }
        if (string.IsNullOrWhiteSpace(payType))
        { error = "暂无可用的支付方式，请联系管理员后刷新页面重试"; return; }

        // 验证码校验
        if (buyCaptchaEnabled)
        {
            if (string.IsNullOrWhiteSpace(captchaInput))
            { error = "请输入验证码"; return; }

            // The answer is trimmed and compared case-insensitively. A wrong or expired answer
            // triggers a new captcha, so the same challenge cannot be guessed again.
            if (BeijingTime.Now > captchaExpire ||
                !captchaInput.Trim().Equals(captchaText, StringComparison.OrdinalIgnoreCase))
            {
                error = "验证码错误或已过期，请重新输入";
                GenerateCaptcha();
                return;
            }

            // 验证通过即刻销毁
            GenerateCaptcha();
        }

        // submitting is set before the await, so the render Blazor does while the handler is
        // pending shows the button disabled.
        submitting = true;
        await Task.Delay(200);
        // The coupon is sent only while couponOk is true, trimmed; otherwise an empty code is
        // sent.
        var (orderNo, err) = Orders.Create(product.Id, quantity, c, payType, couponOk ? couponCode.Trim() : "");
        submitting = false;

        // On failure the service's message is shown and the product is reloaded, so the stock and
        // sales figures are read again.
        if (!string.IsNullOrEmpty(err)) { error = err; LoadProduct(); return; }
        // forceLoad makes the browser do a full page load of the pay route instead of client-side
        // routing.
        Nav.NavigateTo("/pay/" + orderNo, forceLoad: true);
    }

    /// <summary>
    /// An unrecognised contact gets the "invalid" class, the same style a rejected coupon uses.
    /// </summary>
    private string hintClass => GetContactType(contact.Trim()) != "" ? "" : "invalid";
    private string hintText
    {
        get
        {
            var t = GetContactType(contact.Trim());
            return t != "" ? $"已识别为：{t}" : "格式不正确，请输入 QQ 号、邮箱或手机号";
        }
    }

    /// <summary>识别联系方式类型：邮箱 / 手机号 / QQ 号，无效返回空串。</summary>
    private static string GetContactType(string s)
    {
        // Anything over 60 characters is rejected, matching the input's maxlength.
        if (string.IsNullOrWhiteSpace(s) || s.Length > 60) return "";
        // A string with '@' is judged only as an email and never falls through to the phone or QQ
        // patterns.
        if (s.Contains('@'))
        {
            var at = s.IndexOf('@');
            var dot = s.IndexOf('.', at);
            return (at > 0 && dot > at + 1 && dot < s.Length - 1) ? "邮箱" : "";
        }
        // Eleven digits starting with 1 and then 3–9. Phone is tested before QQ, so "13812345678",
        // which also fits the QQ pattern, is labelled a phone number.
        if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^1[3-9]\d{9}$")) return "手机号";
        // Five to eleven digits with no leading zero.
        if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^[1-9]\d{4,10}$")) return "QQ 号";
        return "";
    }

    /// <summary>从商品名取首字符作封面字母（中文直接取字）。</summary>
    private static string GetCoverLetter(string name)
    {
        // A blank name falls back to "商".
        if (string.IsNullOrWhiteSpace(name)) return "商";
        var first = name.Trim()[0];
        // Only the first character of the trimmed name is used, upper-cased invariantly: "apple"
        // gives "A", and a Chinese character is returned unchanged.
        return first.ToString().ToUpperInvariant();
    }
}
