/*
 * Renders the order lookup page at /query and handles its two actions. The visitor types an order
 * number, a contact value or both, and two-way bindings copy them into fields. Search checks them,
 * passes the trimmed values to Orders.QueryList and keeps the returned list, which BuildRenderTree
 * draws as a table. A row's button toggles expandedId, so at most one detail row is drawn below
 * its order. For shipped orders that detail offers ResendCard, which hands the order's contact and
 * card info to Mailer.NotifyBuyer and shows the outcome under the table; Blazor re-renders after
 * each handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using quavevik.Data;

namespace quavevik.Components.Pages;

[Microsoft.AspNetCore.Components.Route("/query")]
public class OrderQuery : ComponentBase
{
    /// <summary>
    /// Injected services are assigned by the framework before OnInitialized runs; default! only
    /// silences the nullable warning until then.
    /// </summary>
    [Inject] private OrderService Orders { get; set; } = default!;
    [Inject] private SettingService Settings { get; set; } = default!;
    [Inject] private MailService Mailer { get; set; } = default!;

    /// <summary>
    /// Default title suffix used on the first render; OnInitialized replaces it with the stored
    /// setting, passing this same text as the fallback.
    /// </summary>
    string siteName = "锦鲤发卡";
    /// <summary>
    /// Bound to the two inputs through oninput, so they hold the raw text on each keystroke; Search
    /// trims them only when querying.
    /// </summary>
    string orderNo = "", contact = "";
    /// <summary>
    /// Validation message; an empty string hides the alert box.
    /// </summary>
    string error = "";
    /// <summary>
    /// Orders from the last successful query; reset to a new empty list at the start of every
    /// Search.
    /// </summary>
    List<Order> results = new();
    /// <summary>
    /// Separates "not searched yet" from "searched, nothing found": only when true is the empty-box
    /// message or the table drawn.
    /// </summary>
    bool searched = false;
    /// <summary>
    /// Id of the single expanded order, or null when all rows are collapsed; comparing null with an
    /// int id is always false.
    /// </summary>
    int? expandedId;
    /// <summary>
    /// True while a query is in flight; drives the disabled attribute of the search button.
    /// </summary>
    bool searching = false;
    /// <summary>
    /// Shared by every resend button and by ResendCard's re-entry guard, so one send at a time can
    /// run on this page.
    /// </summary>
    bool resending = false;
    /// <summary>
    /// Result text of the last resend; shown below the table when non-empty, coloured by resendOk.
    /// </summary>
    string resendMsg = "";
    bool resendOk = false;

    /// <summary>
    /// Builds the markup by hand. Each sequence number is a fixed literal tied to its call site,
    /// and the diff matches frames by it, so a new call needs its own number and the numbers inside
    /// the foreach repeat on purpose for every row.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is the fixed lookup prefix followed by siteName, so it follows the
        // site_name setting.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "订单查询 - ");
            title.AddContent(3, siteName);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "query-card");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "card-title-row");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "title-icon");
        builder.OpenComponent<Icon>(11);
        builder.AddComponentParameter(12, "Name", "search");
        builder.AddComponentParameter(13, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");
        builder.AddMarkupContent(15, "<h2 class=\"query-title\">查询订单</h2>");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n    ");
        builder.AddMarkupContent(17, "<p class=\"query-sub\">输入订单编号或下单时填写的联系方式，展示该联系方式下支付成功的订单，点击「查看」获取购买内容</p>\n\n    ");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "form-group");
        builder.AddMarkupContent(20, "<label>订单编号（选填）</label>\n        ");
        builder.OpenElement(21, "input");
        builder.AddAttribute(22, "class", "text-input");
        builder.AddAttribute(23, "type", "text");
        builder.AddAttribute(24, "placeholder", "例如：20260807153000123456");
        // FormatValue turns the field into the attribute text; together with the binder below this
        // makes the input two-way.
        builder.AddAttribute(25, "value", BindConverter.FormatValue(orderNo));
        // CreateBinder receives the input's new string on every keystroke and assigns it to
        // orderNo; the third argument is the current value.
        builder.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, value => orderNo = value, orderNo));
        // Tells the renderer the oninput handler already updates value, so a re-render does not
        // overwrite what the user is typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n    ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "form-group");
        builder.AddMarkupContent(30, "<label>联系方式（选填，下单时填写的 QQ / 邮箱 / 手机号）</label>\n        ");
        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "class", "text-input");
        builder.AddAttribute(33, "type", "text");
        builder.AddAttribute(34, "placeholder", "填写后展示该联系方式下的全部订单");
        builder.AddAttribute(35, "value", BindConverter.FormatValue(contact));
        builder.AddAttribute(36, "oninput", EventCallback.Factory.CreateBinder(this, value => contact = value, contact));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Only Search sets error, and only when both inputs are blank or whitespace.
        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "alert-error");
            builder.AddContent(39, error);
            builder.CloseElement();
        }

        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "class", "btn-buy");
        // A bool attribute value: Blazor writes disabled when true and omits it when false, which
        // blocks double clicks during a query.
        builder.AddAttribute(42, "disabled", searching);
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Search));
        builder.OpenComponent<Icon>(44);
        builder.AddComponentParameter(45, "Name", "search");
        builder.AddComponentParameter(46, "Size", 15);
        builder.CloseComponent();
        builder.AddMarkupContent(47, " 查询\n    ");
        builder.CloseElement();

        // Three outcomes: nothing before a search or after a failed check, the empty-box message
        // for zero results, or the table.
        if (searched)
        {
            if (results.Count == 0)
            {
                builder.AddMarkupContent(48, "<div class=\"empty-box\" style=\"margin-top:20px;\">未查询到订单，请核对后重试</div>");
            }
            else
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "table-wrap");
                builder.AddAttribute(51, "style", "margin-top:20px;");
                builder.OpenElement(52, "table");
                builder.AddAttribute(53, "class", "admin-table");
                builder.AddMarkupContent(54, "<thead><tr><th>订单编号</th>\n                            <th>商品</th>\n                            <th>金额</th>\n                            <th>状态</th>\n                            <th>下单时间</th>\n                            <th>操作</th></tr></thead>\n                    ");
                builder.OpenElement(55, "tbody");

                // Since C# 5 each foreach pass has its own o, so the click lambdas below capture
                // that row's order and not the last one.
                foreach (var o in results)
                {
                    bool expanded = expandedId == o.Id;

                    builder.OpenElement(56, "tr");
                    // An empty string still writes an empty class attribute on collapsed rows.
                    builder.AddAttribute(57, "class", expanded ? "row-expanded" : "");
                    builder.OpenElement(58, "td");
                    builder.AddAttribute(59, "class", "mono");
                    builder.AddContent(60, o.OrderNo);
                    builder.CloseElement();
                    builder.AddMarkupContent(61, "\n                                ");
                    builder.OpenElement(62, "td");
                    builder.AddContent(63, o.ProductName);
                    builder.AddMarkupContent(64, " × ");
                    builder.AddContent(65, o.Quantity);
                    builder.CloseElement();
                    builder.AddMarkupContent(66, "\n                                ");
                    builder.OpenElement(67, "td");
                    builder.AddAttribute(68, "class", "amount");
                    builder.AddMarkupContent(69, "¥");
                    // "0.##" drops trailing zeros: 12.50 prints as "12.5", 10.00 as "10" and 9.99
                    // as "9.99".
                    builder.AddContent(70, o.Amount.ToString("0.##"));
                    builder.CloseElement();
                    builder.AddMarkupContent(71, "\n                                ");
                    builder.OpenElement(72, "td");
                    builder.OpenElement(73, "span");
                    // The badge class is built from the raw status, e.g. "shipped" gives
                    // "status-badge status-shipped".
                    builder.AddAttribute(74, "class", "status-badge status-" + o.Status);
                    builder.AddContent(75, o.StatusText);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(76, "\n                                ");
                    builder.OpenElement(77, "td");
                    builder.AddAttribute(78, "class", "muted");
                    builder.AddContent(79, o.CreatedAt.ToString("yyyy-MM-dd HH:mm"));
                    builder.CloseElement();
                    builder.AddMarkupContent(80, "\n                                ");
                    builder.OpenElement(81, "td");
                    builder.OpenElement(82, "button");
                    builder.AddAttribute(83, "class", "btn-sm");
                    // Clicking the same row again collapses it; clicking another row moves the
                    // expansion there.
                    builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleDetail(o.Id)));
                    builder.AddContent(85, expanded ? "收起" : "查看");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    if (expanded)
                    {
                        // The detail row is emitted right after its order's row, inside the same
                        // tbody.
                        builder.OpenElement(86, "tr");
                        builder.AddAttribute(87, "class", "detail-row");
                        builder.OpenElement(88, "td");
                        // Spans all six header columns so the detail uses the full table width.
                        builder.AddAttribute(89, "colspan", "6");
                        builder.OpenElement(90, "div");
                        builder.AddAttribute(91, "class", "order-detail");

                        builder.OpenElement(92, "div");
                        builder.AddAttribute(93, "class", "summary-row");
                        builder.AddMarkupContent(94, "<span>订单编号</span>");
                        builder.OpenElement(95, "b");
                        builder.AddContent(96, o.OrderNo);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(97, "\n                                            ");

                        builder.OpenElement(98, "div");
                        builder.AddAttribute(99, "class", "summary-row");
                        builder.AddMarkupContent(100, "<span>商品名称</span>");
                        builder.OpenElement(101, "b");
                        builder.AddContent(102, o.ProductName);
                        builder.AddMarkupContent(103, " × ");
                        builder.AddContent(104, o.Quantity);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(105, "\n                                            ");

                        builder.OpenElement(106, "div");
                        builder.AddAttribute(107, "class", "summary-row");
                        builder.AddMarkupContent(108, "<span>支付金额</span>");
                        builder.OpenElement(109, "b");
                        builder.AddAttribute(110, "class", "amount");
                        builder.AddMarkupContent(111, "¥");
                        builder.AddContent(112, o.Amount.ToString("0.##"));
                        builder.CloseElement();
                        builder.CloseElement();

                        // The discount line is drawn only for a positive amount; zero or negative
                        // shows nothing.
                        if (o.DiscountAmount > 0)
                        {
                            builder.OpenElement(113, "div");
                            builder.AddAttribute(114, "class", "summary-row");
                            builder.AddMarkupContent(115, "<span>优惠减免</span>");
                            builder.OpenElement(116, "b");
                            builder.AddAttribute(117, "style", "color:#e65100");
                            builder.AddMarkupContent(118, "-¥");
                            builder.AddContent(119, o.DiscountAmount.ToString("0.##"));
                            builder.CloseElement();
                            builder.CloseElement();
                        }

                        builder.OpenElement(120, "div");
                        builder.AddAttribute(121, "class", "summary-row");
                        builder.AddMarkupContent(122, "<span>支付方式</span>\n                                                ");
                        builder.OpenElement(123, "b");
                        builder.AddAttribute(124, "class", "pay-with-icon");
                        // Only these three pay types get an icon named after the type; any other
                        // value shows just PayTypeName.
                        if (o.PayType is "alipay" or "wxpay" or "usdt")
                        {
                            builder.OpenComponent<Icon>(125);
                            builder.AddComponentParameter(126, "Name", o.PayType);
                            builder.AddComponentParameter(127, "Size", 16);
                            builder.CloseComponent();
                        }
                        builder.AddContent(128, o.PayTypeName);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(129, "\n                                            ");

                        builder.OpenElement(130, "div");
                        builder.AddAttribute(131, "class", "summary-row");
                        builder.AddMarkupContent(132, "<span>支付时间</span>");
                        builder.OpenElement(133, "b");
                        // An unpaid order has no PaidAt, so the null case prints "-".
                        builder.AddContent(134, o.PaidAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-");
                        builder.CloseElement();
                        builder.CloseElement();

                        // Three branches by status: shipped shows the card content and a resend
                        // button, pending shows a link to the pay page, and every other status
                        // value falls through to the cancelled message.
                        if (o.Status == "shipped")
                        {
                            builder.OpenElement(135, "div");
                            builder.AddAttribute(136, "class", "card-box");
                            builder.OpenElement(137, "div");
                            builder.AddAttribute(138, "class", "card-box-head");
                            builder.OpenElement(139, "span");
                            builder.OpenComponent<Icon>(140);
                            builder.AddComponentParameter(141, "Name", "key");
                            builder.AddComponentParameter(142, "Size", 14);
                            builder.CloseComponent();
                            builder.AddMarkupContent(143, " 购买内容");
                            builder.CloseElement();
                            builder.AddMarkupContent(144, "\n                                                        ");
                            builder.OpenElement(145, "button");
                            builder.AddAttribute(146, "class", "btn-copy");
                            // While any resend runs, every visible resend button is disabled
                            // through the shared flag.
                            builder.AddAttribute(147, "disabled", resending);
                            builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResendCard(o)));
                            builder.OpenComponent<Icon>(149);
                            builder.AddComponentParameter(150, "Name", "mail");
                            builder.AddComponentParameter(151, "Size", 13);
                            builder.CloseComponent();
                            builder.AddMarkupContent(152, " 重发卡密到邮箱");
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.AddMarkupContent(153, "\n                                                    ");
                            builder.OpenElement(154, "pre");
                            builder.AddAttribute(155, "class", "card-content");
                            // CardInfo sits in a pre element, so line breaks and spacing in the
                            // card data are kept.
                            builder.AddContent(156, o.CardInfo);
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        else if (o.Status == "pending")
                        {
                            builder.OpenElement(157, "p");
                            builder.AddAttribute(158, "class", "form-card-tip");
                            builder.AddAttribute(159, "style", "color:#b45309;margin-top:10px;");
                            builder.AddMarkupContent(160, "订单尚未支付，");
                            builder.OpenElement(161, "a");
                            // The pay link is "/pay/" followed by the order number, e.g.
                            // /pay/20260807153000123456.
                            builder.AddAttribute(162, "href", "/pay/" + o.OrderNo);
                            builder.AddAttribute(163, "style", "color:var(--primary)");
                            builder.AddMarkupContent(164, "去支付");
                            builder.CloseElement();
                            builder.AddMarkupContent(165, " 后可查看购买内容");
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.AddMarkupContent(166, "<p class=\"form-card-tip\" style=\"margin-top:10px;\">订单已取消，无购买内容</p>");
                        }

                        // Closes the detail div, its cell and the detail row, in that order.
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }

                // Closes tbody, table and the wrapping div.
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Resend feedback sits below the table and is drawn only while results exist;
                // Search clears it.
                if (!string.IsNullOrEmpty(resendMsg))
                {
                    builder.OpenElement(167, "p");
                    builder.AddAttribute(168, "class", "form-card-tip");
                    // Green for a successful send, red otherwise, based on the last ResendCard
                    // result.
                    builder.AddAttribute(169, "style", "color:" + (resendOk ? "#16a34a" : "#dc2626"));
                    builder.AddContent(170, resendMsg);
                    builder.CloseElement();
                }
            }
        }

        // Closes the outer query-card div opened at the top.
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once before the first render, after injection.
    /// </summary>
    protected override void OnInitialized()
    {
        siteName = Settings.Get("site_name", "锦鲤发卡");
    }

    void ToggleDetail(int id)
    {
        // With expandedId 5, ToggleDetail(5) gives null and ToggleDetail(7) gives 7.
        expandedId = expandedId == id ? null : id;
    }

    async Task Search()
    {
        // All view state is reset first so old results, an open detail row or an old resend
        // message never stay next to a new query.
        error = "";
        resendMsg = "";
        results = new();
        searched = false;
        expandedId = null;
        // At least one field must hold non-whitespace text; on failure searched stays false, so
        // only the error shows and no empty-result box.
        if (string.IsNullOrWhiteSpace(orderNo) && string.IsNullOrWhiteSpace(contact))
        {
            error = "请填写订单编号或联系方式（至少填一项）";
            return;
        }
        // The await below gives back an unfinished task, so Blazor renders once with searching
        // true (button disabled) before the query runs.
        searching = true;
        await Task.Delay(150);
        // Both values are trimmed, so surrounding spaces from pasting do not affect the lookup; an
        // empty field is passed as an empty string.
        results = Orders.QueryList(orderNo.Trim(), contact.Trim());
        searching = false;
        // searched is set only after results is filled, so the empty-box message cannot flash
        // before the query ends.
        searched = true;
    }

    /// <summary>已发货订单：重新把卡密发到下单时填写的邮箱（下单未留邮箱则提示手动复制）。</summary>
    async Task ResendCard(Order o)
    {
        // A second click during a send returns at once.
        if (resending) return;
        resending = true;
        // Cleared before the await, so the render during the send shows no old message.
        resendMsg = "";
        // The mail goes to the contact stored on the order, not to the value typed in the contact
        // field.
        bool ok = await Mailer.NotifyBuyer(o.Contact, o.OrderNo, o.ProductName, o.CardInfo);
        resending = false;
        // resendOk and resendMsg are set together after the send, so the colour always matches the
        // message shown.
        resendOk = ok;
        resendMsg = ok
            ? $"卡密已重新发送到 {o.Contact}，请查收邮件"
            : "发送失败：下单时填写的联系方式不是邮箱，或邮件服务未配置，请直接复制上方卡密保管";
    }
}
