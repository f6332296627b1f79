/*
 * Admin page that lists orders, filters them by status, expands one order into a detail row, and
 * offers actions that depend on each order's status: ship, confirm receipt, cancel and delete. The
 * render tree is built by hand, and each action handler calls the order, pay, product or log
 * services, then calls Reload to fetch the list and the product ship-type map again, which
 * triggers a fresh render. The ship and confirm handlers share the operating flag, which disables
 * their buttons and makes repeat clicks return early. Ship either opens a modal for products whose
 * ship type is manual or calls AutoShip directly, and the modal fields are set by Ship and cleared
 * by CloseShipModal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using quavevik.Components.Layout;
using quavevik.Data;

namespace quavevik.Components.Pages.Admin;

[Layout(typeof(AdminLayout))]
[Route("/admin/orders")]
public class OrderManage : ComponentBase
{
    /// <summary>
    /// An empty string means no filter. It matches the "全部" tab for highlighting and is passed to
    /// the service as null.
    /// </summary>
    private string statusFilter = "";
    private List<Order> orders = new();
    /// <summary>
    /// Holds the id of the single order whose detail row is shown, or null when none is. It is
    /// reset on every filter change.
    /// </summary>
    private int? expandedId;
    /// <summary>
    /// Set to true while a ship or confirm call is in progress and rendered into the disabled
    /// attribute of those buttons. The cancel and delete handlers do not check it.
    /// </summary>
    private bool operating;
    /// <summary>
    /// Maps product id to ship type. A product missing from the map counts as not manual, so its
    /// orders go through AutoShip.
    /// </summary>
    private Dictionary<int, string> shipTypes = new();   // 商品ID -> 发货方式
    private bool showShipModal;                           // 人工发货弹窗
    private Order shipOrder;                              // 当前要发货的订单
    private string shipContent = "";                      // 弹窗输入内容

    /// <summary>
    /// When no admin name is cascaded, every log entry is written with "admin" instead.
    /// </summary>
    [CascadingParameter(Name = "CurrentAdmin")]
    private string CurrentAdmin { get; set; }

    [Inject] OrderService Orders { get; set; }
    [Inject] PayService Pays { get; set; }
    [Inject] ProductService Products { get; set; }
    [Inject] AdminLogService Logs { get; set; }

    [Inject] IJSRuntime JS { get; set; }

    /// <summary>
    /// Sequence numbers are fixed constants. The helper methods use their own fixed ranges, so each
    /// order row reuses the same numbers on every loop pass, which is how Blazor diffs repeated
    /// code paths.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "订单管理 - 管理后台")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        // 页头
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-head");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-title-row");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "title-icon");
        builder.OpenComponent<Icon>(10);
        builder.AddComponentParameter(11, "Name", "list");
        builder.AddComponentParameter(12, "Size", 17);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n        ");
        builder.AddMarkupContent(14, "<h2 class=\"admin-page-title\">订单管理</h2>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n\n");

        // 状态筛选
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "filter-tabs");
        // Each tab uses seq through seq+3, so the starting values are spaced five apart (18, 23,
        // 28, 33, 38), leaving room for the separator markup between tabs.
        RenderFilterTab(builder, 18, "", "全部");
        builder.AddMarkupContent(22, "\n    ");
        RenderFilterTab(builder, 23, "pending", "待支付");
        builder.AddMarkupContent(27, "\n    ");
        RenderFilterTab(builder, 28, "paid", "已支付");
        builder.AddMarkupContent(32, "\n    ");
        RenderFilterTab(builder, 33, "shipped", "已发货");
        builder.AddMarkupContent(37, "\n    ");
        RenderFilterTab(builder, 38, "cancelled", "已取消");
        builder.CloseElement();

        // Even with an empty list, the ship modal check below still runs.
        if (orders.Count == 0)
        {
            builder.AddMarkupContent(42, "<div class=\"empty-box\">暂无订单</div>");
        }
        else
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "table-wrap");
            builder.OpenElement(45, "table");
            builder.AddAttribute(46, "class", "admin-table");
            builder.AddMarkupContent(47, "<thead><tr><th>订单号</th>\n                    <th>商品</th>\n                    <th>金额</th>\n                    <th>联系方式</th>\n                    <th>支付</th>\n                    <th>状态</th>\n                    <th>时间</th>\n                    <th>操作</th></tr></thead>\n            ");
            builder.OpenElement(48, "tbody");
            foreach (var o in orders)
            {
                RenderOrderRow(builder, o);
                // The detail row is emitted right after its own order row, and only for the order
                // matching expandedId.
                if (expandedId == o.Id) RenderOrderDetail(builder, o);
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Both conditions are required. CloseShipModal clears both, so the modal never renders
        // without an order to show.
        if (showShipModal && shipOrder != null) RenderShipModal(builder);
    }

    private void RenderFilterTab(RenderTreeBuilder builder, int seq, string status, string text)
    {
        builder.OpenElement(seq, "button");
        // A tab is active when its status equals the current filter exactly. For example, the
        // default "" lights up "全部".
        builder.AddAttribute(seq + 1, "class", "filter-tab " + (statusFilter == status ? "active" : ""));
        // Each tab's lambda captures its own status value, so a click switches to that tab's
        // filter.
        builder.AddAttribute(seq + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(status)));
        builder.AddMarkupContent(seq + 3, text);
        builder.CloseElement();
    }

    private void RenderOrderRow(RenderTreeBuilder builder, Order o)
    {
        bool expanded = expandedId == o.Id;

        builder.OpenElement(49, "tr");
        builder.AddAttribute(50, "class", expanded ? "row-expanded" : "");

        builder.OpenElement(51, "td");
        builder.AddAttribute(52, "class", "mono");
        builder.AddContent(53, o.OrderNo);
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n                        ");

        builder.OpenElement(55, "td");
        builder.AddContent(56, o.ProductName);
        builder.AddMarkupContent(57, " × ");
        builder.AddContent(58, o.Quantity);
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n                        ");

        builder.OpenElement(60, "td");
        builder.AddAttribute(61, "class", "amount");
        builder.AddMarkupContent(62, "¥");
        // The "0.##" format drops trailing zeros and rounds to two places. For example, 12.50
        // shows as "12.5", 12 as "12" and 3.456 as "3.46".
        builder.AddContent(63, o.Amount.ToString("0.##"));
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n                        ");

        builder.OpenElement(65, "td");
        builder.AddContent(66, o.Contact);
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n                        ");

        builder.OpenElement(68, "td");
        builder.OpenElement(69, "span");
        builder.AddAttribute(70, "class", "pay-with-icon");
        // An icon appears only for these three pay types. Any other type shows just its display
        // name.
        if (o.PayType is "alipay" or "wxpay" or "usdt")
        {
            builder.OpenComponent<Icon>(71);
            builder.AddComponentParameter(72, "Name", o.PayType);
            builder.AddComponentParameter(73, "Size", 14);
            builder.CloseComponent();
        }
        builder.AddContent(74, o.PayTypeName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n                        ");

        builder.OpenElement(76, "td");
        builder.OpenElement(77, "span");
        // The raw status string becomes part of the CSS class. For example, "paid" gives
        // "status-badge status-paid".
        builder.AddAttribute(78, "class", "status-badge status-" + o.Status);
        builder.AddContent(79, o.StatusText);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(80, "\n                        ");

        builder.OpenElement(81, "td");
        builder.AddAttribute(82, "class", "muted");
        builder.AddContent(83, o.CreatedAt.ToString("MM-dd HH:mm"));
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n                        ");

        // 操作按钮
        builder.OpenElement(85, "td");
        builder.AddAttribute(86, "class", "op-cell");
        // Paid orders get ship and cancel buttons, and pending orders get confirm-receipt and
        // cancel buttons. Every status gets detail and delete buttons, and only the ship and
        // confirm buttons are disabled while operating.
        if (o.Status == "paid")
        {
            builder.OpenElement(87, "button");
            builder.AddAttribute(88, "class", "btn-sm btn-edit");
            builder.AddAttribute(89, "disabled", operating);
            // The handler receives the Order instance from the current list, and Ship reads its
            // ProductId to decide manual versus automatic.
            builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ship(o)));
            // The label comes from the same IsManual check Ship uses, so it matches the path a
            // click will take.
            builder.AddContent(91, IsManual(o) ? "手动发货" : "发货");
            builder.CloseElement();
            builder.AddMarkupContent(92, "\n                                ");
            builder.OpenElement(93, "button");
            builder.AddAttribute(94, "class", "btn-sm btn-danger");
            builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cancel(o.Id)));
            builder.AddMarkupContent(96, "取消");
            builder.CloseElement();
        }
        else if (o.Status == "pending")
        {
            builder.OpenElement(97, "button");
            builder.AddAttribute(98, "class", "btn-sm btn-edit");
            builder.AddAttribute(99, "disabled", operating);
            // Every pending order gets this button whatever its pay type, and the click goes to
            // ConfirmUsdt.
            builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmUsdt(o.Id)));
            builder.AddMarkupContent(101, "确认收款");
            builder.CloseElement();
            builder.AddMarkupContent(102, "\n                                ");
            builder.OpenElement(103, "button");
            builder.AddAttribute(104, "class", "btn-sm btn-danger");
            builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cancel(o.Id)));
            builder.AddMarkupContent(106, "取消");
            builder.CloseElement();
        }
        builder.OpenElement(107, "button");
        builder.AddAttribute(108, "class", "btn-sm");
        builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleDetail(o.Id)));
        builder.AddContent(110, expanded ? "收起" : "详情");
        builder.CloseElement();
        builder.AddMarkupContent(111, "\n                            ");
        builder.OpenElement(112, "button");
        builder.AddAttribute(113, "class", "btn-sm btn-danger");
        builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(o.Id)));
        builder.AddMarkupContent(115, "删除");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderOrderDetail(RenderTreeBuilder builder, Order o)
    {
        builder.OpenElement(116, "tr");
        builder.AddAttribute(117, "class", "detail-row");
        builder.OpenElement(118, "td");
        // The span of 8 matches the eight header columns, so the detail cell covers the full row
        // width.
        builder.AddAttribute(119, "colspan", "8");
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "order-detail");

        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "summary-row");
        builder.AddMarkupContent(124, "<span>订单编号</span>");
        builder.OpenElement(125, "b");
        builder.AddContent(126, o.OrderNo);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(127, "\n                                    ");

        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "summary-row");
        builder.AddMarkupContent(130, "<span>支付金额</span>");
        builder.OpenElement(131, "b");
        builder.AddAttribute(132, "class", "amount");
        builder.AddMarkupContent(133, "¥");
        builder.AddContent(134, o.Amount.ToString("0.##"));
        builder.CloseElement();
        builder.CloseElement();

        // The discount line appears only when the discount is positive. Zero or negative values
        // hide it.
        if (o.DiscountAmount > 0)
        {
            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "summary-row");
            builder.AddMarkupContent(137, "<span>优惠减免</span>");
            builder.OpenElement(138, "b");
            builder.AddAttribute(139, "style", "color:#e65100");
            builder.AddMarkupContent(140, "-¥");
            builder.AddContent(141, o.DiscountAmount.ToString("0.##"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "summary-row");
        builder.AddMarkupContent(144, "<span>支付时间</span>");
        builder.OpenElement(145, "b");
        // An order without a payment time shows "-".
        builder.AddContent(146, o.PaidAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-");
        builder.CloseElement();
        builder.CloseElement();

        // Card info appears only for shipped orders. The pre element keeps its line breaks.
        if (o.Status == "shipped")
        {
            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "class", "card-box");
            builder.AddMarkupContent(149, "<div class=\"card-box-head\"><span>发货卡密</span></div>\n                                            ");
            builder.OpenElement(150, "pre");
            builder.AddAttribute(151, "class", "card-content");
            builder.AddContent(152, o.CardInfo);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderShipModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(153, "div");
        builder.AddAttribute(154, "class", "popup-overlay");
        // Clicking the dimmed overlay closes the modal.
        builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseShipModal()));
        builder.OpenElement(156, "div");
        builder.AddAttribute(157, "class", "popup-box");
        // Stopping propagation here keeps clicks inside the box from reaching the overlay's close
        // handler.
        builder.AddEventStopPropagationAttribute(158, "onclick", true);

        builder.OpenElement(159, "div");
        builder.AddAttribute(160, "class", "popup-head");
        builder.AddMarkupContent(161, "<h3>手动发货</h3>\n                ");
        builder.OpenElement(162, "button");
        builder.AddAttribute(163, "class", "popup-close");
        builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseShipModal()));
        builder.AddAttribute(165, "title", "关闭");
        builder.AddMarkupContent(166, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(167, "\n            ");

        builder.OpenElement(168, "div");
        builder.AddAttribute(169, "class", "popup-body");
        builder.OpenElement(170, "p");
        builder.AddAttribute(171, "class", "form-card-tip");
        builder.AddAttribute(172, "style", "margin-bottom:12px;");
        builder.AddMarkupContent(173, "订单 ");
        builder.AddContent(174, shipOrder.OrderNo);
        builder.AddMarkupContent(175, " · ");
        builder.AddContent(176, shipOrder.ProductName);
        builder.AddMarkupContent(177, " × ");
        builder.AddContent(178, shipOrder.Quantity);
        builder.CloseElement();
        builder.AddMarkupContent(179, "\n                ");
        builder.OpenElement(180, "div");
        builder.AddAttribute(181, "class", "form-group");
        builder.AddMarkupContent(182, "<label>发货内容</label>\n                    ");
        builder.OpenElement(183, "textarea");
        builder.AddAttribute(184, "class", "text-input");
        builder.AddAttribute(185, "rows", "7");
        builder.AddAttribute(186, "placeholder", "多行内容用 # 分隔，例如：账号：123456#密码：654321#卡密内容直接换行粘贴也可以");
        // This is a manual two-way binding: value is formatted from shipContent, and oninput
        // writes each keystroke back. SetUpdatesAttributeName tells the renderer that the event
        // updates "value", so it does not reset what the user typed.
        builder.AddAttribute(187, "value", BindConverter.FormatValue(shipContent));
        builder.AddAttribute(188, "oninput", EventCallback.Factory.CreateBinder(this, value => shipContent = value, shipContent));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(189, "\n                    ");
        builder.AddMarkupContent(190, "<p class=\"form-card-tip\">输入 # 自动转为换行展示给买家；留空仅标记已发货</p>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(191, "\n            ");

        builder.OpenElement(192, "div");
        builder.AddAttribute(193, "class", "form-actions");
        builder.OpenElement(194, "button");
        builder.AddAttribute(195, "class", "btn-primary");
        builder.AddAttribute(196, "disabled", operating);
        builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmManualShip()));
        builder.AddMarkupContent(198, "确认发货");
        builder.CloseElement();
        builder.AddMarkupContent(199, "\n                ");
        builder.OpenElement(200, "button");
        builder.AddAttribute(201, "class", "btn-sm");
        builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseShipModal()));
        builder.AddMarkupContent(203, "取消");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once when the component is created. Reload then fetches orders for the initial empty
    /// filter, which means all orders.
    /// </summary>
    protected override void OnInitialized() { shipTypes = Products.GetAll().ToDictionary(p => p.Id, p => p.ShipType); Reload(); }

    private void Reload()
    {
        // An empty filter is passed as null rather than as an empty string.
        orders = Orders.GetAll(string.IsNullOrEmpty(statusFilter) ? null : statusFilter);
        // Fetched again on every reload, so a product's ship type changed elsewhere is picked up
        // on the next action.
        shipTypes = Products.GetAll().ToDictionary(p => p.Id, p => p.ShipType);   // 同步发货方式
    }

    /// <summary>
    /// True only when the product is in the map and its type equals "manual" exactly, with the
    /// comparison being case-sensitive.
    /// </summary>
    private bool IsManual(Order o) => shipTypes.TryGetValue(o.ProductId, out var t) && t == "manual";

    /// <summary>
    /// The expanded row is collapsed because that order may not be in the newly filtered list.
    /// </summary>
    private void SetFilter(string status) { statusFilter = status; expandedId = null; Reload(); }

    /// <summary>
    /// Clicking the open order's button closes it, while clicking another order's button switches
    /// the expansion to that order.
    /// </summary>
    private void ToggleDetail(int id) => expandedId = expandedId == id ? null : id;

    /// <summary>发货：手动发货方式的订单弹窗输入内容；其余直接自动发货</summary>
    private async Task Ship(Order o)
    {
        // Ignores clicks while another ship or confirm call is still running.
        if (operating) return;

        if (IsManual(o))
        {
            // 手动发货：弹窗输入内容（支持 # 转换行）
            shipOrder = o;
            // Clears text left over from an earlier modal, so each order starts with an empty box.
            shipContent = "";
            showShipModal = true;
            return;
        }

        // 自动发货
        operating = true;
        // AutoShip runs synchronously and returns a success flag and a message. A failure shows
        // the message in a browser alert, and a success writes a log entry.
        var (ok, msg) = Orders.AutoShip(o.Id);
        if (!ok) await JS.InvokeVoidAsync("alert", "发货失败：" + msg);
        else Logs.Add(CurrentAdmin ?? "admin", "手动发货", $"订单 #{o.Id}", "");
        // The flag is cleared and the list reloaded whatever the outcome, so the row reflects the
        // status after the attempt.
        operating = false;
        Reload();
    }

    /// <summary>关闭发货弹窗</summary>
    private void CloseShipModal()
    {
        showShipModal = false;
        shipOrder = null;
        shipContent = "";
    }

    /// <summary>确认手动发货 - 提交弹窗内容并记录日志</summary>
    private async Task ConfirmManualShip()
    {
        // Requires an order in the modal and no call in progress, so a double click on confirm
        // submits only once.
        if (operating || shipOrder == null) return;

        operating = true;
        // The service receives the text exactly as typed, without trimming, including any #
        // separators.
        var (ok, msg) = Orders.ManualShip(shipOrder.Id, shipContent);
        if (!ok) await JS.InvokeVoidAsync("alert", "发货失败：" + msg);
        else Logs.Add(CurrentAdmin ?? "admin", "手动发货（人工）", $"订单 #{shipOrder.Id}，内容：{(string.IsNullOrWhiteSpace(shipContent) ? "空" : shipContent.Trim())}", "");

        operating = false;
        // The modal closes whether or not shipping succeeded, so after a failure the content has
        // to be typed again.
        CloseShipModal();
        Reload();
    }

    /// <summary>USDT 待确认订单：人工确认收款 + 自动发货</summary>
    private async Task ConfirmUsdt(int id)
    {
        if (operating) return;
        // The browser confirm comes before operating is set, so declining leaves no state changed.
        if (!await JS.InvokeAsync<bool>("confirm", "确认该订单已收到款项？确认后将自动发货。")) return;

        operating = true;
        // 第 1 步：人工确认收款
        var (ok, msg) = Pays.ConfirmUsdtPayment(id);
        // When confirming payment fails, no shipping is tried. The list is reloaded so the row
        // shows the current status.
        if (!ok)
        {
            await JS.InvokeVoidAsync("alert", "确认失败：" + msg);
            operating = false;
            Reload();
            return;
        }

        // 第 2 步：自动发货
        var (shipOk, shipMsg) = Orders.AutoShip(id);
        // At this point the payment is already confirmed, so a shipping failure leaves the order
        // confirmed but not shipped. The alert text says so, and no log entry is written.
        if (!shipOk) await JS.InvokeVoidAsync("alert", "收款已确认但发货失败：" + shipMsg);
        else Logs.Add(CurrentAdmin ?? "admin", "USDT 确认收款并发货", $"订单 #{id}", "");

        operating = false;
        Reload();
    }

    private async Task Cancel(int id)
    {
        // There is no operating check here. Once the user confirms, the cancel call and its log
        // entry both run.
        if (!await JS.InvokeAsync<bool>("confirm", "确定取消该订单吗？")) return;
        Orders.Cancel(id);
        Logs.Add(CurrentAdmin ?? "admin", "取消订单", $"订单 #{id}", "");
        Reload();
    }

    private async Task Delete(int id)
    {
        // After the browser confirm, the order is deleted and a log entry keeping only its id is
        // written.
        if (!await JS.InvokeAsync<bool>("confirm", "确定删除该订单吗？删除后其已售卡密将一并删除，且不可恢复！"))
            return;
        Orders.Delete(id);
        Logs.Add(CurrentAdmin ?? "admin", "删除订单", $"订单 #{id}", "");
        Reload();
    }
}
