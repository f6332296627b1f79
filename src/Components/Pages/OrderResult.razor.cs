/*
 * A Blazor page for one order number that shows the order's result: "not found", "confirming", an
 * unpaid notice with a pay link, "cancelled", or the delivered card details. OnInitialized reads
 * the site settings and the order once. If the order is still pending after the first render, a
 * background loop re-reads it every three seconds and also asks the payment gateway. When the
 * status changes, or after 100 attempts, the loop stores the new state and re-renders through
 * InvokeAsync. Disposing the page cancels the loop's delay.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using quavevik.Data;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace quavevik.Components.Pages
{
 /// <summary>
 /// OrderNo is bound from the last route segment.
 /// </summary>
 [Route("/order/result/{OrderNo}")]
 public class OrderResult : ComponentBase, IDisposable
 {
 [Parameter] public string OrderNo { get; set; } = "";
 [Inject] private OrderService Orders { get; set; } = default!;
 [Inject] private PayService Pays { get; set; } = default!;
 [Inject] private SettingService Settings { get; set; } = default!;
 [Inject] private IJSRuntime JS { get; set; } = default!;

 /// <summary>
 /// Null means the lookup found nothing. The polling loop replaces it with a fresh copy once the
 /// status leaves "pending".
 /// </summary>
 private Order? order;
 private string siteName = "锦鲤发卡";
 private string serviceQq = "";
 private string serviceEmail = "";
 /// <summary>
 /// Starts true, so a pending order first shows the confirming screen. The loop sets it false on
 /// success or timeout, which moves a still-pending order to the pay-link branch.
 /// </summary>
 private bool waitingCallback = true; // 待支付状态下是否显示"确认中"
 /// <summary>
 /// Guards against starting a second polling loop for the same component instance.
 /// </summary>
 private bool pollStarted = false;
 /// <summary>
 /// Cancelled in Dispose so that a pending Task.Delay in the loop throws and the loop exits.
 /// </summary>
 private readonly CancellationTokenSource _cts = new();

 /// <summary>
 /// The branches are checked in order: missing order, pending while waiting, pending after waiting,
 /// cancelled. Any other status, not just a paid one, falls through to the delivered view.
 /// </summary>
 protected override void BuildRenderTree(RenderTreeBuilder builder)
 {
 builder.OpenComponent<PageTitle>(0);
 builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
 {
 title.AddMarkupContent(2, "订单结果 - ");
 title.AddContent(3, siteName);
 }));
 builder.CloseComponent();

 if (order == null)
 {
 builder.AddMarkupContent(4, "<div class=\"empty-box\">订单不存在</div>");
 return;
 }

 if (order.Status == "pending" && waitingCallback)
 {
 RenderConfirming(builder, order);
 return;
 }

 if (order.Status == "pending")
 {
 builder.OpenElement(68, "div");
 builder.AddAttribute(69, "class", "empty-box");
 builder.AddMarkupContent(70, "订单尚未支付，");
 builder.OpenElement(71, "a");
 builder.AddAttribute(72, "href", "/pay/" + order.OrderNo);
 builder.AddMarkupContent(73, "去支付");
 builder.CloseElement();
 builder.CloseElement();
 return;
 }

 if (order.Status == "cancelled")
 {
 builder.AddMarkupContent(74, "<div class=\"empty-box\">订单已取消</div>");
 return;
 }

 RenderDelivered(builder, order);
 }

 /// <summary>
 /// Fixed sequence numbers from 5 to 67 are spaced around the helpers' ranges. For example,
 /// AddOrderNoRow at 32 uses 32–36, AddAmountRow at 38 uses 38–44, and AddPayTypeRow at 46 uses up
 /// to 54.
 /// </summary>
 private void RenderConfirming(RenderTreeBuilder builder, Order current)
 {
 builder.OpenElement(5, "div");
 builder.AddAttribute(6, "class", "result-card");

 builder.OpenElement(7, "div");
 builder.AddAttribute(8, "class", "confirm-icon");
 AddIcon(builder, 9, "refresh", 34);
 builder.CloseElement();
 builder.AddMarkupContent(12, "\n<h2 class=\"result-title\">支付确认中</h2>\n<p class=\"result-sub\">已支付成功，正在确认到账，请稍候…</p>\n");

 builder.OpenElement(15, "div");
 builder.AddAttribute(16, "class", "confirm-flow");
 builder.OpenElement(17, "div");
 builder.AddAttribute(18, "class", "confirm-step done");
 builder.OpenElement(19, "span");
 builder.AddAttribute(20, "class", "step-dot");
 AddIcon(builder, 21, "check", 14);
 builder.CloseElement();
 builder.AddMarkupContent(25, "\n<span class=\"step-label\">支付成功</span>");
 builder.CloseElement();
 builder.AddMarkupContent(26, "\n<div class=\"confirm-bar done\"></div>\n"
 + "<div class=\"confirm-step active\"><span class=\"step-dot\">2</span>\n<span class=\"step-label\">确认到账</span></div>\n"
 + "<div class=\"confirm-bar\"></div>\n"
 + "<div class=\"confirm-step\"><span class=\"step-dot\">3</span>\n<span class=\"step-label\">自动发货</span></div>");
 builder.CloseElement();

 builder.OpenElement(30, "div");
 builder.AddAttribute(31, "class", "order-summary");
 AddOrderNoRow(builder, 32, current);
 AddAmountRow(builder, 38, current);
 AddPayTypeRow(builder, 46, current);
 builder.CloseElement();

 builder.AddMarkupContent(56, "\n<p class=\"confirm-tip\">页面将自动更新展示卡密；若长时间未更新，请点击下方按钮手动刷新</p>\n");
 builder.OpenElement(57, "div");
 builder.AddAttribute(58, "class", "result-actions");
 builder.OpenElement(59, "button");
 builder.AddAttribute(60, "class", "btn-confirm-refresh");
 // The manual refresh reloads the whole page in the browser, so the component is rebuilt and the
 // order is read again.
 builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(ReloadPage)));
 AddIcon(builder, 62, "refresh", 14);
 builder.AddMarkupContent(65, " 刷新页面");
 builder.CloseElement();
 builder.AddMarkupContent(67, "\n<a class=\"btn-cancel\" href=\"/\">返回首页</a>");
 builder.CloseElement();

 builder.CloseElement();
 }

 /// <summary>
 /// Uses sequence numbers 75–163, with gaps sized for the helpers: the order-number row at 87 and
 /// the amount row at 101 use 87–91 and 101–107.
 /// </summary>
 private void RenderDelivered(RenderTreeBuilder builder, Order current)
 {
 builder.OpenElement(75, "div");
 builder.AddAttribute(76, "class", "result-card");

 builder.OpenElement(77, "div");
 builder.AddAttribute(78, "class", "result-icon");
 AddIcon(builder, 79, "check-circle", 52);
 builder.CloseElement();
 builder.AddMarkupContent(83, "\n<h2 class=\"result-title\">支付成功，发货完成！</h2>\n<p class=\"result-sub\">您的商品已自动发货，请妥善保管卡密信息</p>\n");

 builder.OpenElement(85, "div");
 builder.AddAttribute(86, "class", "order-summary");
 AddOrderNoRow(builder, 87, current);

 builder.OpenElement(93, "div");
 builder.AddAttribute(94, "class", "summary-row");
 builder.AddMarkupContent(95, "<span>商品名称</span>");
 builder.OpenElement(96, "b");
 builder.AddContent(97, current.ProductName);
 builder.AddMarkupContent(98, " × ");
 builder.AddContent(99, current.Quantity);
 builder.CloseElement();
 builder.CloseElement();

 AddAmountRow(builder, 101, current);

 // The discount row appears only for a positive DiscountAmount, so zero or negative values leave
 // no row.
 if (current.DiscountAmount > 0)
 {
 builder.OpenElement(108, "div");
 builder.AddAttribute(109, "class", "summary-row");
 builder.AddMarkupContent(110, "<span>优惠减免</span>");
 builder.OpenElement(111, "b");
 builder.AddAttribute(112, "style", "color:#e65100");
 builder.AddMarkupContent(113, "-¥");
 builder.AddContent(114, current.DiscountAmount.ToString("0.##"));
 builder.CloseElement();
 builder.CloseElement();
 }

 AddPayTypeRow(builder, 115, current);

 builder.OpenElement(125, "div");
 builder.AddAttribute(126, "class", "summary-row");
 builder.AddMarkupContent(127, "<span>支付时间</span>");
 builder.OpenElement(128, "b");
 // An unset PaidAt shows "-" instead of a timestamp.
 builder.AddContent(129, current.PaidAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-");
 builder.CloseElement();
 builder.CloseElement();
 builder.CloseElement();

 builder.OpenElement(131, "div");
 builder.AddAttribute(132, "class", "card-box");
 builder.OpenElement(133, "div");
 builder.AddAttribute(134, "class", "card-box-head");
 builder.OpenElement(135, "span");
 AddIcon(builder, 136, "key", 14);
 builder.AddMarkupContent(139, " 卡密信息");
 builder.CloseElement();
 builder.OpenElement(141, "button");
 builder.AddAttribute(142, "class", "btn-copy");
 builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(CopyCard)));
 AddIcon(builder, 144, "copy", 13);
 builder.AddMarkupContent(147, " 复制全部");
 builder.CloseElement();
 builder.CloseElement();
 builder.OpenElement(149, "pre");
 builder.AddAttribute(150, "class", "card-content");
 // AddContent puts the card text in as text, not markup. Inside the pre element, its line breaks
 // are kept.
 builder.AddContent(151, current.CardInfo);
 builder.CloseElement();
 builder.CloseElement();

 builder.AddMarkupContent(153, "\n<div class=\"result-actions\"><a class=\"btn-back\" href=\"/\">继续逛逛</a>\n<a class=\"btn-query\" href=\"/query\">查询订单</a></div>");

 // The contact paragraph is written only when at least one of QQ or email is non-empty. Each span
 // is then added on its own.
 if (!string.IsNullOrEmpty(serviceQq) || !string.IsNullOrEmpty(serviceEmail))
 {
 builder.OpenElement(154, "p");
 builder.AddAttribute(155, "class", "confirm-tip");
 builder.AddAttribute(156, "style", "margin:18px 0 0;");
 builder.AddMarkupContent(157, "\n联系客服：\n");
 if (!string.IsNullOrEmpty(serviceQq))
 {
 builder.OpenElement(158, "span");
 builder.AddMarkupContent(159, "QQ：");
 builder.AddContent(160, serviceQq);
 builder.CloseElement();
 }
 if (!string.IsNullOrEmpty(serviceEmail))
 {
 builder.OpenElement(161, "span");
 builder.AddMarkupContent(162, "邮箱：");
 builder.AddContent(163, serviceEmail);
 builder.CloseElement();
 }
 builder.CloseElement();
 }

 builder.CloseElement();
 }

 /// <summary>
 /// Consumes three sequence numbers (sequence, +1, +2), so callers leave a gap of at least three
 /// after the number they pass.
 /// </summary>
 private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
 {
 builder.OpenComponent<Icon>(sequence);
 builder.AddComponentParameter(sequence + 1, "Name", name);
 builder.AddComponentParameter(sequence + 2, "Size", size);
 builder.CloseComponent();
 }

 /// <summary>
 /// Consumes sequence through sequence+4.
 /// </summary>
 private static void AddOrderNoRow(RenderTreeBuilder builder, int sequence, Order current)
 {
 builder.OpenElement(sequence, "div");
 builder.AddAttribute(sequence + 1, "class", "summary-row");
 builder.AddMarkupContent(sequence + 2, "<span>订单编号</span>");
 builder.OpenElement(sequence + 3, "b");
 builder.AddContent(sequence + 4, current.OrderNo);
 builder.CloseElement();
 builder.CloseElement();
 }

 /// <summary>
 /// Consumes sequence through sequence+6. The "0.##" format drops trailing zeros: 12.50 shows as
 /// "12.5" and 10 as "10".
 /// </summary>
 private static void AddAmountRow(RenderTreeBuilder builder, int sequence, Order current)
 {
 builder.OpenElement(sequence, "div");
 builder.AddAttribute(sequence + 1, "class", "summary-row");
 builder.AddMarkupContent(sequence + 2, "<span>支付金额</span>");
 builder.OpenElement(sequence + 3, "b");
 builder.AddAttribute(sequence + 4, "class", "amount");
 builder.AddMarkupContent(sequence + 5, "¥");
 builder.AddContent(sequence + 6, current.Amount.ToString("0.##"));
 builder.CloseElement();
 builder.CloseElement();
 }

 /// <summary>
 /// Consumes up to sequence+8. The pay type string itself is used as the icon name, only for the
 /// three listed values; other types show just the name text.
 /// </summary>
 private static void AddPayTypeRow(RenderTreeBuilder builder, int sequence, Order current)
 {
 builder.OpenElement(sequence, "div");
 builder.AddAttribute(sequence + 1, "class", "summary-row");
 builder.AddMarkupContent(sequence + 2, "<span>支付方式</span>\n");
 builder.OpenElement(sequence + 3, "b");
 builder.AddAttribute(sequence + 4, "class", "pay-with-icon");
 if (current.PayType is "alipay" or "wxpay" or "usdt")
 {
 AddIcon(builder, sequence + 5, current.PayType, 16);
 }
 builder.AddContent(sequence + 8, current.PayTypeName);
 builder.CloseElement();
 builder.CloseElement();
 }

 protected override void OnInitialized()
 {
 // Each setting falls back to the given default when Settings.Get is given no value for the key.
 siteName = Settings.Get("site_name", "锦鲤发卡");
 serviceQq = Settings.Get("service_qq", "");
 serviceEmail = Settings.Get("service_email", "");
 order = Orders.GetByOrderNo(OrderNo);
 }

 protected override void OnAfterRender(bool firstRender)
 {
 // Polling is started only on the first render and only for a pending order; pollStarted blocks a
 // repeat.
 if (firstRender && !pollStarted && order?.Status == "pending")
 {
 pollStarted = true;
 // Fire-and-forget: OnAfterRender returns at once while the loop runs in the background.
 _ = PollOrderAsync();
 }
 }

 /// <summary>
 /// 支付成功后异步回调可能有延迟（易支付服务器→本站 notify）。
 /// 轮询本地订单 + 主动查询网关订单状态，让用户无需手动刷新就能看到发货结果。
 /// </summary>
 private async Task PollOrderAsync()
 {
 // 最长约 5 分钟（100 × 3s）
 for (int i = 0; i < 100; i++)
 {
 // Cancellation ends the loop quietly with no final re-render, since the component is being
 // disposed.
 try { await Task.Delay(3000, _cts.Token); }
 catch (OperationCanceledException) { return; }

 // First the local record is checked again, because a payment notification may already have
 // changed it.
 var latest = Orders.GetByOrderNo(OrderNo);
 if (latest != null && latest.Status != "pending")
 {
 order = latest;
 waitingCallback = false;
 await InvokeAsync(StateHasChanged);
 return;
 }

 // 主动向网关查单：若已支付则本地补一次发货，避免异步回调延迟
 var (success, paid, _) = await Pays.QueryRemoteOrder(OrderNo);
 // Only a successful query that reports the order as paid triggers local delivery. A failed query
 // or an unpaid result just waits for the next round.
 if (success && paid)
 {
 Console.WriteLine($"[易支付查单] 订单 {OrderNo} 网关已支付，本地补发货");
 // After PaySuccess, the order is read again. If it is still pending, the loop goes on rather than
 // showing stale data.
 Orders.PaySuccess(OrderNo);
 var fixedOrder = Orders.GetByOrderNo(OrderNo);
 if (fixedOrder != null && fixedOrder.Status != "pending")
 {
 order = fixedOrder;
 waitingCallback = false;
 await InvokeAsync(StateHasChanged);
 return;
 }
 }
 }
 // 超时后停止等待，用户可手动刷新
 waitingCallback = false;
 // After 100 rounds of about 3 s each (roughly five minutes), the page stops showing "confirming"
 // and shows the pay-link notice for an order that is still pending.
 await InvokeAsync(StateHasChanged);
 }

 public void Dispose()
 {
 _cts.Cancel();
 }

 private async Task ReloadPage()
 {
 // Calls the browser's location.reload through JS interop.
 await JS.InvokeVoidAsync("location.reload");
 }

 private async Task CopyCard()
 {
 // The null check matters because the copy button is only rendered for an existing order. A null
 // order has nothing to copy.
 if (order == null) return;
 // The clipboard write is awaited before the alert, so the alert appears only after writeText has
 // finished.
 await JS.InvokeVoidAsync("navigator.clipboard.writeText", order.CardInfo);
 await JS.InvokeVoidAsync("alert", "卡密已复制到剪贴板！");
 }
 }
}
