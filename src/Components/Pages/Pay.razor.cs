/*
 * Renders the checkout page for one order, found by the order number in the route, and drives its
 * payment. OnInitialized loads the site name and the order, checks which payment channels are
 * configured and picks the countdown length. For USDT it works out the amount, the address and a
 * QR image. For Alipay or WeChat with e-pay configured it redirects to the payment URL straight
 * away. After the first render of a pending order that was not redirected, a one-second timer
 * counts down and cancels the order when time runs out. The confirm button either leaves for the
 * e-pay URL or starts polling a USDT order until its status changes, and Dispose stops both the
 * timer and the polling.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using quavevik.Data;
using Microsoft.AspNetCore.Http;
using QRCoder;

namespace quavevik.Components.Pages;

[Route("/pay/{OrderNo}")]
public class Pay : ComponentBase, IDisposable
{
    /// <summary>
    /// Order lookup and cancellation, site settings and payment-channel helpers are all reached
    /// through these injected services.
    /// </summary>
    [Inject] private OrderService Orders { get; set; } = default!;
    [Inject] private SettingService Settings { get; set; } = default!;
    [Inject] private PayService Pays { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IHttpContextAccessor HttpAccessor { get; set; } = default!;

    /// <summary>警告提示文案（根据当前支付方式返回）</summary>
    private string PayTipText
    {
        // The checks run in this order: a configured USDT channel, then a configured e-pay channel
        // for alipay or wxpay, then any non-blank pay type whose channel is missing, and last a
        // blank pay type.
        get
        {
            if (payType == "usdt" && isUsdtConfigured)
                return "请使用上方二维码或地址转账，到账后自动发货";

            if ((payType == "alipay" || payType == "wxpay") && isEpayConfigured)
                return "请点击下方按钮跳转至支付平台完成付款";

            if (!string.IsNullOrWhiteSpace(payType))
                return "支付通道未配置，请联系管理员在后台完成支付设置后再试";

            return "该订单支付方式异常，请返回首页重新下单";
        }
    }

    [Parameter] public string OrderNo { get; set; } = "";
    private string siteName = "锦鲤发卡";
    private Order? order;
    private string error = "";
    /// <summary>
    /// Remaining seconds shown on the page. OnInitialized sets it to 1800 or 300, and each timer
    /// tick lowers it by one.
    /// </summary>
    private int countdown = 300;     // 支付窗口 5 分钟，过期自动取消订单
    /// <summary>
    /// While true the pay button is disabled, and ConfirmPay returns at once, so repeat clicks do
    /// nothing.
    /// </summary>
    private bool paying;
    private string payType = "";
    private Timer? timer;
    /// <summary>
    /// Set when OnInitialized starts a redirect, so OnAfterRender skips starting the timer for a
    /// page that is leaving.
    /// </summary>
    private bool _redirected;
    /// <summary>
    /// Switches on the confirmation-wait block and changes the button text; only the USDT path in
    /// ConfirmPay sets it.
    /// </summary>
    private bool waitingConfirm;
    /// <summary>
    /// Created by PollOrderAsync and cancelled by Dispose to end the polling loop.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    private bool isEpayConfigured;
    private bool isUsdtConfigured;

    // USDT 专属字段
    private decimal usdtAmount;
    private string usdtAddress = "";
    private string usdtQrDataUri = "";

    /// <summary>
    /// Each helper uses its own block of sequence numbers: 0–21, 59, 92–94 and 119–125 here, 22–58
    /// in RenderInfoList, 60–91 in the USDT panel, 95–118 in the wait block and 126–138 in the
    /// actions. This keeps every call site's number unique, which the diffing of frames between
    /// renders depends on.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "收银台 - ");
            title.AddContent(3, siteName);
        }));
        builder.CloseComponent();

        // A null order, for example an unknown order number, gets only the title and a not-found
        // message.
        if (order is null)
        {
            builder.AddMarkupContent(4, "<div class=\"empty-box\">订单不存在</div>");
            return;
        }

        // Shipped and cancelled orders end the render early, so the countdown and pay button
        // appear only for other statuses.
        if (order.Status == "shipped")
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "empty-box");
            builder.AddMarkupContent(7, "订单已完成，卡密已发送，");
            builder.OpenElement(8, "a");
            builder.AddAttribute(9, "href", "/order/result/" + order.OrderNo);
            builder.AddMarkupContent(10, "点击查看卡密");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        if (order.Status == "cancelled")
        {
            builder.AddMarkupContent(11, "<div class=\"empty-box\">订单已取消，<a href=\"/\">返回首页重新购买</a></div>");
            return;
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "pay-layout");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "pay-card");
        builder.AddMarkupContent(16, "<h2 class=\"pay-title\">订单收银台</h2>\n            ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "pay-amount");
        builder.AddMarkupContent(19, "¥");
        // The "0.##" format drops trailing zeros: 12.50 shows as "12.5" and 10.00 shows as "10".
        builder.AddContent(20, order.Amount.ToString("0.##"));
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n            ");

        RenderInfoList(builder, order);

        builder.AddMarkupContent(59, "\n\n            <div class=\"qr-box\"></div>");

        // The USDT panel needs both a USDT order and a configured USDT channel; an unconfigured
        // USDT order shows only the common parts.
        if (payType == "usdt" && isUsdtConfigured)
            RenderUsdtPanel(builder, order);

        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "alert-error");
            builder.AddContent(94, error);
            builder.CloseElement();
        }

        // Appears only after a USDT confirmation has started polling.
        if (waitingConfirm)
            RenderConfirmWait(builder);

        builder.OpenElement(119, "p");
        builder.AddAttribute(120, "class", "pay-countdown");
        builder.AddMarkupContent(121, "订单将在 ");
        builder.OpenElement(122, "b");
        builder.AddContent(123, countdown);
        builder.CloseElement();
        builder.AddMarkupContent(124, " 秒后自动关闭，请尽快完成支付");
        builder.CloseElement();
        builder.AddMarkupContent(125, "\n\n            ");

        RenderActions(builder);

        builder.CloseElement();   // pay-card
        builder.CloseElement();   // pay-layout
    }

    /// <summary>订单信息列表：编号、商品、支付方式、优惠、下单时间</summary>
    private void RenderInfoList(RenderTreeBuilder builder, Order current)
    {
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "pay-info-list");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "pay-info-row");
        builder.AddMarkupContent(26, "<span>订单编号</span>");
        builder.OpenElement(27, "b");
        builder.AddContent(28, current.OrderNo);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n                ");

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "pay-info-row");
        builder.AddMarkupContent(32, "<span>商品名称</span>");
        builder.OpenElement(33, "b");
        builder.AddContent(34, current.ProductName);
        builder.AddMarkupContent(35, " × ");
        builder.AddContent(36, current.Quantity);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n                ");

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "pay-info-row");
        builder.AddMarkupContent(40, "<span>支付方式</span>\n                    ");
        builder.OpenElement(41, "b");
        builder.AddAttribute(42, "class", "pay-with-icon");
        // Only these three pay types get an icon; any other type shows just its display name.
        if (payType is "alipay" or "wxpay" or "usdt")
        {
            builder.OpenComponent<Icon>(43);
            builder.AddComponentParameter(44, "Name", payType);
            builder.AddComponentParameter(45, "Size", 16);
            builder.CloseComponent();
        }
        builder.AddContent(46, current.PayTypeName);
        builder.CloseElement();
        builder.CloseElement();

        // The discount row is left out entirely when the discount is zero or negative.
        if (current.DiscountAmount > 0m)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "pay-info-row");
            builder.AddMarkupContent(49, "<span>优惠减免</span>");
            builder.OpenElement(50, "b");
            builder.AddAttribute(51, "style", "color:#e65100");
            builder.AddMarkupContent(52, "-¥");
            builder.AddContent(53, current.DiscountAmount.ToString("0.##"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "pay-info-row");
        builder.AddMarkupContent(56, "<span>下单时间</span>");
        builder.OpenElement(57, "b");
        builder.AddContent(58, current.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>USDT 收款面板：金额、二维码、地址与网络提醒</summary>
    private void RenderUsdtPanel(RenderTreeBuilder builder, Order current)
    {
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "usdt-panel");

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "usdt-head");
        builder.OpenComponent<Icon>(64);
        builder.AddComponentParameter(65, "Name", "usdt");
        builder.AddComponentParameter(66, "Size", 18);
        builder.CloseComponent();
        builder.AddMarkupContent(67, "\n                        ");
        builder.AddMarkupContent(68, "<span>USDT 收款信息</span>");
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n                    ");

        builder.OpenElement(70, "p");
        builder.AddAttribute(71, "class", "usdt-amount");
        // usdtAmount comes from Pays.CalcUsdtAmount in OnInitialized; the CNY amount beside it is
        // the order total.
        builder.AddContent(72, usdtAmount);
        builder.AddContent(73, " USDT ");
        builder.OpenElement(74, "span");
        builder.AddAttribute(75, "class", "usdt-amount-cny");
        builder.AddMarkupContent(76, "≈ ¥");
        builder.AddContent(77, current.Amount.ToString("0.##"));
        builder.CloseElement();
        builder.CloseElement();

        // usdtQrDataUri is an empty string when the address is blank, so then no image element is
        // emitted.
        if (!string.IsNullOrEmpty(usdtQrDataUri))
        {
            builder.OpenElement(78, "img");
            builder.AddAttribute(79, "class", "usdt-qr");
            builder.AddAttribute(80, "src", usdtQrDataUri);
            builder.AddAttribute(81, "alt", "USDT 收款二维码");
            builder.CloseElement();
        }

        builder.OpenElement(82, "p");
        builder.AddAttribute(83, "class", "usdt-tip");
        builder.AddContent(84, PayTipText);
        builder.CloseElement();
        builder.AddMarkupContent(85, "\n                    ");
        builder.AddMarkupContent(86, "<p class=\"usdt-label\">收款地址（TRC20）</p>\n                    ");

        builder.OpenElement(87, "p");
        builder.AddAttribute(88, "class", "usdt-value mono");
        builder.AddContent(89, usdtAddress);
        builder.CloseElement();
        builder.AddMarkupContent(90, "\n                    ");
        builder.AddMarkupContent(91, "<div class=\"usdt-network-tip\">⚠\uFE0F 请务必选择 <b>TRC20</b> 网络转账，选错网络（如 ERC20 / BEP20）资金将无法找回</div>");

        builder.CloseElement();
    }

    /// <summary>支付确认等待提示与进度流程</summary>
    private static void RenderConfirmWait(RenderTreeBuilder builder)
    {
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "pay-confirm-wait");

        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "confirm-icon");
        builder.OpenComponent<Icon>(99);
        builder.AddComponentParameter(100, "Name", "refresh");
        builder.AddComponentParameter(101, "Size", 24);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(102, "\n                    ");
        builder.AddMarkupContent(103, "<p class=\"confirm-title\">支付确认中，请稍候…</p>\n                    ");
        builder.AddMarkupContent(104, "<p class=\"confirm-sub\">已提交支付，到账后页面将自动展示卡密；若长时间未更新，请稍候或刷新页面</p>\n                    ");

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "confirm-flow");
        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "confirm-step done");
        builder.OpenElement(109, "span");
        builder.AddAttribute(110, "class", "step-dot");
        builder.OpenComponent<Icon>(111);
        builder.AddComponentParameter(112, "Name", "check");
        builder.AddComponentParameter(113, "Size", 13);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(114, "\n                            ");
        builder.AddMarkupContent(115, "<span class=\"step-label\">已提交</span>");
        builder.CloseElement();
        builder.AddMarkupContent(116, "\n                        <div class=\"confirm-bar done\"></div>\n                        ");
        builder.AddMarkupContent(117, "<div class=\"confirm-step active\"><span class=\"step-dot\">2</span>\n                            <span class=\"step-label\">确认到账</span></div>\n                        <div class=\"confirm-bar\"></div>\n                        ");
        builder.AddMarkupContent(118, "<div class=\"confirm-step\"><span class=\"step-dot\">3</span>\n                            <span class=\"step-label\">自动发货</span></div>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>确认支付 / 取消按钮</summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "pay-actions");

        builder.OpenElement(128, "button");
        builder.AddAttribute(129, "class", "btn-pay");
        // Binding disabled to the bool means the attribute is present only while paying is true.
        builder.AddAttribute(130, "disabled", paying);
        // Binds the click to ConfirmPay. The handler returns void, so the component re-renders
        // after it returns.
        builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmPay));
        builder.OpenComponent<Icon>(132);
        builder.AddComponentParameter(133, "Name", "check");
        builder.AddComponentParameter(134, "Size", 16);
        builder.CloseComponent();
        builder.AddContent(135, " ");
        builder.AddContent(136, waitingConfirm ? "等待确认中…" : "确认支付");
        builder.CloseElement();

        builder.AddMarkupContent(137, "\n                ");
        builder.AddMarkupContent(138, "<a class=\"btn-cancel\" href=\"/\">取消并返回</a>");

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Runs once when the component starts. Every later decision on this page reads the fields
        // set here rather than querying again.
        siteName = Settings.Get("site_name", "锦鲤发卡");
        // When no order matches, all pay fields keep their defaults and the render shows the
        // not-found message.
        order = Orders.GetByOrderNo(OrderNo);
        if (order is not null)
        {
            payType = order.PayType;

            // 支付通道可用性（运行时动态判断）
            isEpayConfigured = Pays.IsEpayConfigured();
            // Both flags are read once, here. They also pick the countdown below: a USDT order
            // with USDT configured gets 1800 seconds, and any other case, including USDT not
            // configured, gets 300.
            isUsdtConfigured = Pays.IsUsdtConfigured();

            // USDT 订单：放宽倒计时到 30 分钟，给用户转账留余量
            countdown = (payType == "usdt" && isUsdtConfigured) ? 1800 : 300;

            // USDT：预计算金额、收款信息与二维码
            if (payType == "usdt")
            {
                // These run for every USDT order, even if the channel is not configured. The
                // values are used only when the panel is rendered.
                usdtAmount = Pays.CalcUsdtAmount(order.Amount);
                usdtAddress = Pays.GetUsdtAddress();
                usdtQrDataUri = BuildQrDataUri(usdtAddress);
            }

            // 支付宝/微信：SSR 直出支付页（HTTP 302 最可靠，不依赖 WebSocket）
            if ((payType == "alipay" || payType == "wxpay") && isEpayConfigured)
            {
                var payUrl = Pays.BuildEpayUrl(order, payType);
                if (!string.IsNullOrEmpty(payUrl))
                {
                    // Set before the redirect so the first OnAfterRender returns without starting
                    // the countdown.
                    _redirected = true;
                    var httpCtx = HttpAccessor.HttpContext;
                    // During a plain HTTP request whose response hasn't begun, a 302 is written
                    // directly. If there is no HttpContext or the headers were already sent, it
                    // falls back to a forced full-page navigation.
                    if (httpCtx is not null && !httpCtx.Response.HasStarted)
                        httpCtx.Response.Redirect(payUrl);   // 标准 302 重定向
                    else
                        Nav.NavigateTo(payUrl, forceLoad: true);
                }
                else
                    error = "无法生成支付链接（站点地址获取失败），请刷新页面重试。";
            }

            // Checked last, so for a blank pay type this message replaces any error set above.
            if (string.IsNullOrWhiteSpace(order.PayType))
            {
                error = "该订单支付方式异常，无法完成支付，请返回首页重新下单。";
            }
        }
    }

    /// <summary>把任意文本生成二维码 data-uri（纯服务端渲染，无需 JS 二维码库）</summary>
    private static string BuildQrDataUri(string text)
    {
        // Returning an empty string here is the signal RenderUsdtPanel uses to skip the image.
        if (string.IsNullOrWhiteSpace(text)) return "";
        using var gen = new QRCodeGenerator();
        // Medium (M) error correction is used for the QR code.
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // The argument 20 is the pixel size of each QR module in the PNG.
        var bytes = new PngByteQRCode(data).GetGraphic(20);   // 每格 20px，清晰不糊
        return "data:image/png;base64," + Convert.ToBase64String(bytes);
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Only the first render is considered, so at most one timer is ever created.
        if (firstRender && _redirected) return;   // 支付宝重定向已触发，无需启动倒计时/轮询
        // The timer starts only for pending orders. It first fires after one second and then every
        // second.
        if (firstRender && order?.Status == "pending")
        {
            // 倒计时器
            // Each tick runs on the renderer's dispatcher, so ticks never overlap each other or a
            // render.
            timer = new Timer(_ => InvokeAsync(() =>
            {
                countdown--;
                // When the count reaches zero, the timer is disposed first so no further ticks
                // follow.
                if (countdown <= 0)
                {
                    timer?.Dispose();
                    // Re-checks the status, because the order may have changed since the page
                    // loaded.
                    if (order?.Status == "pending")
                    {
                        Orders.Cancel(order.Id);   // 超时未支付 → 取消，释放预占库存
                        // Reloading picks up the status that Cancel stored, so the next render can
                        // take the cancelled branch instead of the pay card.
                        order = Orders.GetByOrderNo(OrderNo);
                        error = "订单已超时关闭，请重新下单。";
                    }
                }
                StateHasChanged();
            }), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
    }

    private void ConfirmPay()
    {
        // A click while a payment is in progress, or with no order, is ignored.
        if (paying || order is null) return;

        if (string.IsNullOrWhiteSpace(payType))
        {
            error = "该订单支付方式异常，无法完成支付，请返回首页重新下单。";
            return;
        }

        paying = true;
        error = "";

        // On success paying stays true, since the page is about to be replaced by the payment
        // site.
        if ((payType == "alipay" || payType == "wxpay") && isEpayConfigured)
        {
            var payUrl = Pays.BuildEpayUrl(order, payType);
            if (string.IsNullOrEmpty(payUrl))
            {
                paying = false;
                error = "无法生成支付链接（站点地址获取失败），请刷新页面重试。";
                return;
            }
            Nav.NavigateTo(payUrl, forceLoad: true);
            return;
        }

        // paying stays true here too, so the button stays disabled while polling runs. This also
        // means PollOrderAsync is started only once.
        if (payType == "usdt" && isUsdtConfigured)
        {
            waitingConfirm = true;
            // Fire-and-forget: the task ends by navigating away or through cancellation in
            // Dispose.
            _ = PollOrderAsync();
            return;
        }

        // Reached when the order's channel is not configured, so paying is reset and the user can
        // click again.
        paying = false;
        error = "支付通道未配置，请联系管理员在后台完成支付设置后再试。";
    }

    private async Task PollOrderAsync()
    {
        // A new source each call; Dispose cancels whichever source was created last.
        _pollCts = new CancellationTokenSource();
        try
        {
            // 用 Task.Delay（可取消）取代 Thread.Sleep（阻塞线程、不可取消）
            while (true)
            {
                // Waits three seconds between database checks. Cancelling the token makes this
                // throw, which ends the loop.
                await Task.Delay(3000, _pollCts.Token);
                var o = Orders.GetByOrderNo(OrderNo);
                // Any status other than pending, cancelled included, sends the user to the result
                // page.
                if (o is not null && o.Status != "pending")
                {
                    // Stopping the countdown first keeps a late tick from cancelling an order that
                    // has just been paid.
                    timer?.Dispose();
                    Nav.NavigateTo("/order/result/" + OrderNo, forceLoad: true);
                    break;
                }
            }
        }
        catch (OperationCanceledException) { /* 用户离开页面，轮询自然终止 */ }
    }

    /// <summary>
    /// Called when the component is removed. It stops the countdown and ends any active polling.
    /// </summary>
    public void Dispose()
    {
        timer?.Dispose();
        // Cancelling makes the pending Task.Delay throw OperationCanceledException, which
        // PollOrderAsync catches.
        _pollCts?.Cancel();
    }
}
