/*
 * Runs the admin page at /admin/coupons, where staff create coupons and list, enable, disable or
 * delete them, and draws all of its markup by hand with RenderTreeBuilder. Form inputs are two-way
 * bound to the private new* fields. Add reads those fields, checks them, passes them to
 * CouponService, writes an admin log entry, resets the form and reloads the list. OnInitialized
 * loads categories and products before the first Reload so that the scope column can show names
 * instead of ids. Every change (Add, Toggle and Delete) ends with Reload, so the table always
 * shows what the service returns next.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using quavevik.Data;

namespace quavevik.Components.Pages.Admin;

/// <summary>
/// The layout attribute wraps the page in AdminLayout, and the route attribute maps it to the fixed
/// admin URL.
/// </summary>
[Layout(typeof(quavevik.Components.Layout.AdminLayout))]
[Route("/admin/coupons")]
public class CouponManage : ComponentBase
{
    /// <summary>
    /// Supplied by an ancestor under the cascade name "CurrentAdmin"; each log call below uses
    /// "admin" when it is null.
    /// </summary>
    [CascadingParameter(Name = "CurrentAdmin")] private string? CurrentAdmin { get; set; }
    /// <summary>
    /// CouponService does the reads and writes, and Add reports an (ok, err) pair that the page
    /// shows as feedback.
    /// </summary>
    [Inject] private CouponService CouponsSvc { get; set; } = default!;
    [Inject] private CategoryService CategoriesSvc { get; set; } = default!;
    [Inject] private ProductService ProductsSvc { get; set; } = default!;
    /// <summary>
    /// Writes an audit entry after each successful create, after each toggle and after each
    /// confirmed delete.
    /// </summary>
    [Inject] private AdminLogService Logs { get; set; } = default!;
    /// <summary>
    /// Used only to show the browser's confirm dialog before a delete.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Replaced as a whole by Reload. While it is empty the page renders an empty-state box instead
    /// of the table.
    /// </summary>
    private List<Coupon> coupons = [];
    private string newCode = "";
    /// <summary>
    /// Starts at "percent", which matches the first option of the type select, so the select and
    /// the field agree before the user touches it.
    /// </summary>
    private string newType = "percent";
    /// <summary>
    /// Its meaning depends on newType: a percentage (the tip says 1 to 100) for "percent", or an
    /// amount in yuan for "fixed".
    /// </summary>
    private decimal newValue;
    private decimal newMinAmount;
    /// <summary>
    /// 0 means unlimited, which is the same rule the list uses when it shows MaxUses.
    /// </summary>
    private int newMaxUses;
    /// <summary>
    /// Null means the coupon never expires. Add turns a chosen day into an end-of-day DateTime.
    /// </summary>
    private DateOnly? newExpires;
    /// <summary>
    /// Holds one of "all", "category" or "product". Only the radio handlers set it, and only Add
    /// resets it.
    /// </summary>
    private string newScopeType = "all";
    /// <summary>
    /// 0 matches the placeholder option in both target selects. The value is kept when the scope
    /// radio changes, and only a successful Add resets it.
    /// </summary>
    private int newTargetId;
    private List<Category> categories = [];
    private List<Product> products = [];
    /// <summary>
    /// Success text, shown in green beside the add button.
    /// </summary>
    private string msg = "";
    /// <summary>
    /// Error text, shown in red. Add clears both messages at its start, so only the latest result
    /// is shown.
    /// </summary>
    private string error = "";

    /// <summary>
    /// Sequence numbers are fixed constants per call site, and the renderer uses them to match the
    /// old and new trees when it diffs. Elements inside loops reuse the same numbers on each pass.
    /// Every Open call needs a matching Close in the same order, or the tree is malformed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "优惠券管理 - 管理后台")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        // Page header
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-head");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-title-row");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "title-icon");
        builder.OpenComponent<Icon>(10);
        builder.AddComponentParameter(11, "Name", "tag");
        builder.AddComponentParameter(12, "Size", 17);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n        ");
        builder.AddMarkupContent(14, "<h2 class=\"admin-page-title\">优惠券管理</h2>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n\n");

        // New coupon form
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "form-card");
        builder.AddMarkupContent(18, "<h3 class=\"form-card-title\">新增优惠券</h3>\n    ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "form-row");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "form-group");
        builder.AddMarkupContent(23, "<label>优惠码 <b class=\"req\">*</b></label>\n            ");
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "class", "text-input");
        builder.AddAttribute(26, "type", "text");
        builder.AddAttribute(27, "placeholder", "如：VIP50（自动转大写）");
        // Standard two-way binding: the current field value is rendered into "value", and the
        // binder writes user input back into the field.
        builder.AddAttribute(28, "value", BindConverter.FormatValue(newCode));
        // Uses oninput rather than onchange, so newCode is updated on every keystroke and not only
        // when the input loses focus.
        builder.AddAttribute(29, "oninput", EventCallback.Factory.CreateBinder(this, value => newCode = value, newCode));
        // Tells the renderer that this event updates the "value" attribute, so a re-render does
        // not overwrite what the user is typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n        ");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "form-group");
        builder.AddMarkupContent(33, "<label>类型</label>\n            ");
        builder.OpenElement(34, "select");
        builder.AddAttribute(35, "class", "text-input");
        builder.AddAttribute(36, "value", BindConverter.FormatValue(newType));
        // A select raises onchange when a new option is picked. The option values "percent" and
        // "fixed" are the strings stored as the coupon Type.
        builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, value => newType = value, newType));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(38, "option");
        builder.AddAttribute(39, "value", "percent");
        builder.AddMarkupContent(40, "百分比减免");
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n                ");
        builder.OpenElement(42, "option");
        builder.AddAttribute(43, "value", "fixed");
        builder.AddMarkupContent(44, "固定金额减免");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n        ");

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "form-group");
        builder.AddMarkupContent(48, "<label>减免值</label>\n            ");
        builder.OpenElement(49, "input");
        builder.AddAttribute(50, "class", "text-input");
        builder.AddAttribute(51, "type", "number");
        builder.AddAttribute(52, "step", "0.01");
        builder.AddAttribute(53, "min", "0");
        builder.AddAttribute(54, "placeholder", "如 20");
        // Uses the invariant culture so the decimal point is always ".", the form a number input
        // sends and expects, whatever the server culture is.
        builder.AddAttribute(55, "value", BindConverter.FormatValue(newValue, CultureInfo.InvariantCulture));
        builder.AddAttribute(56, "oninput", EventCallback.Factory.CreateBinder(this, value => newValue = value, newValue, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n            ");
        // The hint only guides the user; the page itself does no range check on newValue.
        builder.AddMarkupContent(58, "<p class=\"form-card-tip\">百分比填 1-100，固定金额填元</p>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n    ");

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "form-row");

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "form-group");
        builder.AddMarkupContent(64, "<label>订单金额门槛（元，0=不限）</label>\n            ");
        builder.OpenElement(65, "input");
        builder.AddAttribute(66, "class", "text-input");
        builder.AddAttribute(67, "type", "number");
        builder.AddAttribute(68, "step", "0.01");
        builder.AddAttribute(69, "min", "0");
        builder.AddAttribute(70, "placeholder", "0");
        builder.AddAttribute(71, "value", BindConverter.FormatValue(newMinAmount, CultureInfo.InvariantCulture));
        builder.AddAttribute(72, "oninput", EventCallback.Factory.CreateBinder(this, value => newMinAmount = value, newMinAmount, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n        ");

        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "form-group");
        builder.AddMarkupContent(76, "<label>最大使用次数（0=不限）</label>\n            ");
        builder.OpenElement(77, "input");
        builder.AddAttribute(78, "class", "text-input");
        builder.AddAttribute(79, "type", "number");
        builder.AddAttribute(80, "min", "0");
        builder.AddAttribute(81, "placeholder", "0");
        builder.AddAttribute(82, "value", BindConverter.FormatValue(newMaxUses, CultureInfo.InvariantCulture));
        // Binds an int, so the field takes whole use counts.
        builder.AddAttribute(83, "oninput", EventCallback.Factory.CreateBinder(this, value => newMaxUses = value, newMaxUses, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n        ");

        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "form-group");
        builder.AddMarkupContent(87, "<label>有效期至（留空=永久）</label>\n            ");
        builder.OpenElement(88, "input");
        builder.AddAttribute(89, "class", "text-input");
        builder.AddAttribute(90, "type", "date");
        // "yyyy-MM-dd" is the value format that an HTML date input reads and sends.
        builder.AddAttribute(91, "value", BindConverter.FormatValue(newExpires, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(92, "onchange", EventCallback.Factory.CreateBinder(this, value => newExpires = value, newExpires, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(93, "\n    ");

        // Scope selection
        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "form-group");
        builder.AddMarkupContent(96, "<label>适用范围</label>\n        ");
        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "coupon-scope");

        builder.OpenElement(99, "label");
        builder.AddAttribute(100, "class", "switch-label");
        builder.OpenElement(101, "input");
        builder.AddAttribute(102, "type", "radio");
        builder.AddAttribute(103, "name", "scope");
        builder.AddAttribute(104, "value", "all");
        // The shared name "scope" makes the browser allow one checked radio. The checked state is
        // also computed from newScopeType on each render, so the radios follow the field after Add
        // resets it.
        builder.AddAttribute(105, "checked", newScopeType == "all");
        // The handler ignores the event value and sets the literal, so the stored scope string is
        // fixed by code and not taken from the markup.
        builder.AddAttribute(106, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => newScopeType = "all"));
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n                ");
        builder.AddMarkupContent(108, "<span>全局优惠（所有商品）</span>");
        builder.CloseElement();
        builder.AddMarkupContent(109, "\n            ");

        builder.OpenElement(110, "label");
        builder.AddAttribute(111, "class", "switch-label");
        builder.OpenElement(112, "input");
        builder.AddAttribute(113, "type", "radio");
        builder.AddAttribute(114, "name", "scope");
        builder.AddAttribute(115, "value", "category");
        builder.AddAttribute(116, "checked", newScopeType == "category");
        builder.AddAttribute(117, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => newScopeType = "category"));
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n                ");
        builder.AddMarkupContent(119, "<span>指定分类</span>");
        builder.CloseElement();
        builder.AddMarkupContent(120, "\n            ");

        builder.OpenElement(121, "label");
        builder.AddAttribute(122, "class", "switch-label");
        builder.OpenElement(123, "input");
        builder.AddAttribute(124, "type", "radio");
        builder.AddAttribute(125, "name", "scope");
        builder.AddAttribute(126, "value", "product");
        builder.AddAttribute(127, "checked", newScopeType == "product");
        builder.AddAttribute(128, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => newScopeType = "product"));
        builder.CloseElement();
        builder.AddMarkupContent(129, "\n                ");
        builder.AddMarkupContent(130, "<span>指定商品</span>");
        builder.CloseElement();
        builder.CloseElement();

        // The target picker appears only for category or product scope. With "all", no picker is
        // shown, but Add still passes the current newTargetId to the service.
        if (newScopeType == "category")
        {
            builder.OpenElement(131, "select");
            builder.AddAttribute(132, "class", "text-input");
            builder.AddAttribute(133, "style", "margin-top:8px;max-width:320px");
            // Option values are entity ids. The binder parses the chosen value back into the int
            // newTargetId, and the "0" option stands for no selection.
            builder.AddAttribute(134, "value", BindConverter.FormatValue(newTargetId));
            builder.AddAttribute(135, "onchange", EventCallback.Factory.CreateBinder(this, value => newTargetId = value, newTargetId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(136, "option");
            builder.AddAttribute(137, "value", "0");
            builder.AddMarkupContent(138, "请选择分类");
            builder.CloseElement();
            // Built from the list loaded once in OnInitialized, so categories added later do not
            // appear until the page is reloaded.
            foreach (var category in categories)
            {
                builder.OpenElement(139, "option");
                builder.AddAttribute(140, "value", category.Id);
                builder.AddContent(141, category.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (newScopeType == "product")
        {
            builder.OpenElement(142, "select");
            builder.AddAttribute(143, "class", "text-input");
            builder.AddAttribute(144, "style", "margin-top:8px;max-width:320px");
            builder.AddAttribute(145, "value", BindConverter.FormatValue(newTargetId));
            builder.AddAttribute(146, "onchange", EventCallback.Factory.CreateBinder(this, value => newTargetId = value, newTargetId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(147, "option");
            builder.AddAttribute(148, "value", "0");
            builder.AddMarkupContent(149, "请选择商品");
            builder.CloseElement();
            // Products are likewise taken from the snapshot loaded at initialization.
            foreach (var product in products)
            {
                builder.OpenElement(150, "option");
                builder.AddAttribute(151, "value", product.Id);
                builder.AddContent(152, product.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(153, "\n    ");

        // Actions and feedback
        builder.OpenElement(154, "div");
        builder.AddAttribute(155, "class", "form-actions");
        builder.OpenElement(156, "button");
        builder.AddAttribute(157, "class", "btn-primary");
        // Add runs through an EventCallback, so the component re-renders afterwards and the
        // messages, reset fields and reloaded list all appear.
        builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        builder.AddMarkupContent(159, "添加优惠券");
        builder.CloseElement();
        // Add clears both messages first, so at most one of the two spans is normally visible.
        if (!string.IsNullOrEmpty(msg))
        {
            builder.OpenElement(160, "span");
            builder.AddAttribute(161, "style", "font-size:13px;color:#16a34a");
            builder.AddContent(162, msg);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(163, "span");
            builder.AddAttribute(164, "style", "font-size:13px;color:#dc2626");
            builder.AddContent(165, error);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Returns before the table is built. The form and its feedback above are still rendered.
        if (coupons.Count == 0)
        {
            builder.AddMarkupContent(166, "<div class=\"empty-box\">暂无优惠券，请在上方创建</div>");
            return;
        }

        // Coupon list
        builder.OpenElement(167, "div");
        builder.AddAttribute(168, "class", "table-wrap");
        builder.OpenElement(169, "table");
        builder.AddAttribute(170, "class", "admin-table");
        builder.AddMarkupContent(171, "<thead><tr><th>优惠码</th>\n                    <th>类型</th>\n                    <th>减免</th>\n                    <th>门槛</th>\n                    <th>已用/次数</th>\n                    <th>有效期</th>\n                    <th>适用范围</th>\n                    <th>状态</th>\n                    <th>操作</th></tr></thead>\n            ");
        builder.OpenElement(172, "tbody");
        // C# foreach gives each pass its own c, so the Toggle and Delete lambdas in a row act on
        // that row's coupon.
        foreach (var c in coupons)
        {
            builder.OpenElement(173, "tr");

            builder.OpenElement(174, "td");
            builder.AddAttribute(175, "class", "mono");
            builder.OpenElement(176, "b");
            builder.AddContent(177, c.Code);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(178, "\n                        ");

            builder.OpenElement(179, "td");
            builder.AddContent(180, c.Type == "percent" ? "百分比" : "固定金额");
            builder.CloseElement();
            builder.AddMarkupContent(181, "\n                        ");

            builder.OpenElement(182, "td");
            builder.AddAttribute(183, "class", "amount");
            // The "0.##" format drops trailing zeros. For example, 12.50 shows as "12.5" and 20.00
            // as "20". A percent coupon gets a "%" suffix, and a fixed coupon gets a "¥" prefix.
            builder.AddContent(184, c.Type == "percent" ? c.Value.ToString("0.##") + "%" : "¥" + c.Value.ToString("0.##"));
            builder.CloseElement();
            builder.AddMarkupContent(185, "\n                        ");

            builder.OpenElement(186, "td");
            // A threshold of 0 or less shows "-", which matches the form's rule that 0 means no
            // threshold.
            builder.AddContent(187, c.MinAmount > 0 ? "¥" + c.MinAmount.ToString("0.##") : "-");
            builder.CloseElement();
            builder.AddMarkupContent(188, "\n                        ");

            builder.OpenElement(189, "td");
            builder.AddContent(190, c.UsedCount);
            builder.AddContent(191, " / ");
            // Shows the used count against the limit. A limit of 0 shows the unlimited label
            // instead of the number.
            builder.AddContent(192, c.MaxUses == 0 ? "不限" : c.MaxUses.ToString());
            builder.CloseElement();
            builder.AddMarkupContent(193, "\n                        ");

            builder.OpenElement(194, "td");
            builder.AddAttribute(195, "class", "muted");
            // Shows only the date part of ExpiresAt. Null shows the permanent label.
            builder.AddContent(196, c.ExpiresAt is { } expires ? expires.ToString("yyyy-MM-dd") : "永久");
            builder.CloseElement();
            builder.AddMarkupContent(197, "\n                        ");

            builder.OpenElement(198, "td");
            builder.AddContent(199, ScopeText(c));
            builder.CloseElement();
            builder.AddMarkupContent(200, "\n                        ");

            builder.OpenElement(201, "td");
            builder.OpenElement(202, "span");
            // Reuses the order-status badge classes: shipped styling for enabled coupons,
            // cancelled styling for disabled ones.
            builder.AddAttribute(203, "class", "status-badge " + (c.Enabled ? "status-shipped" : "status-cancelled"));
            builder.AddContent(204, c.Enabled ? "启用" : "停用");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(205, "\n                        ");

            builder.OpenElement(206, "td");
            builder.AddAttribute(207, "class", "op-cell");
            builder.OpenElement(208, "button");
            builder.AddAttribute(209, "class", "btn-sm");
            builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(c)));
            // The button label names the opposite of the current state, which is the action Toggle
            // will take.
            builder.AddContent(211, c.Enabled ? "停用" : "启用");
            builder.CloseElement();
            builder.AddMarkupContent(212, "\n                            ");
            builder.OpenElement(213, "button");
            builder.AddAttribute(214, "class", "btn-sm btn-danger");
            // Passes only the id. Delete looks the coupon up again in the current list.
            builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(c.Id)));
            builder.AddMarkupContent(216, "删除");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Finds the target's name in the category or product list loaded at startup. If the id is not
    /// found, it falls back to "#id". For example, TargetId 7 with no category 7 gives the category
    /// prefix followed by "#7". Any other ScopeType, including "all", gives the global label.
    /// </summary>
    private string ScopeText(Coupon c)
    {
        return c.ScopeType switch
        {
            "category" => "分类：" + (categories.FirstOrDefault(x => x.Id == c.TargetId)?.Name ?? $"#{c.TargetId}"),
            "product" => "商品：" + (products.FirstOrDefault(x => x.Id == c.TargetId)?.Name ?? $"#{c.TargetId}"),
            _ => "全局"
        };
    }

    /// <summary>
    /// Runs once, synchronously. Categories and products are loaded before Reload so that ScopeText
    /// and the pickers have names on the first render. Those two lists are not refreshed later.
    /// </summary>
    protected override void OnInitialized()
    {
        categories = CategoriesSvc.GetAll();
        products = ProductsSvc.GetAll();
        Reload();
    }

    /// <summary>
    /// Replaces the list with whatever the service returns, so the table never holds stale edits
    /// made on this page.
    /// </summary>
    private void Reload() => coupons = CouponsSvc.GetAll();

    /// <summary>
    /// Clears the messages, rejects a blank code, converts the expiry date and calls the service.
    /// On success it logs, confirms, resets the form and reloads. On failure it shows the service's
    /// error and leaves the form as it was.
    /// </summary>
    private void Add()
    {
        msg = ""; error = "";
        // A code that is empty or only whitespace is rejected before the service is called, and
        // nothing else changes.
        if (string.IsNullOrWhiteSpace(newCode)) { error = "请输入优惠码"; return; }
        DateTime? exp = null;
        // Moves the chosen day to its last second: midnight, plus one day, minus one second, which
        // gives 23:59:59 of that day. The coupon therefore stays valid for the whole selected day.
        if (newExpires is { } d) exp = d.ToDateTime(TimeOnly.MinValue).AddDays(1).AddSeconds(-1);
        // The coupon is always created enabled. The raw, untrimmed newCode is passed, and the
        // service reports success and any error text as a tuple.
        var (ok, err) = CouponsSvc.Add(newCode, newType, newValue, newMinAmount, newMaxUses, true, exp, newScopeType, newTargetId);
        // On failure the inputs are kept, so the admin can correct them and try again.
        if (!ok) { error = err; return; }
        // The log shows the code trimmed and upper-cased. For example, " vip50 " is logged as
        // "VIP50". ScopeTypeText supplies the scope part.
        Logs.Add(CurrentAdmin ?? "admin", "新增优惠券", $"优惠码 {newCode.Trim().ToUpperInvariant()}（{ScopeTypeText(newScopeType, newTargetId)}）", "");
        // Built before the reset on the next line, because it still needs to read newCode.
        msg = $"优惠券 {newCode.Trim().ToUpperInvariant()} 已创建";
        // Resets every input except newType, so the next coupon starts with the last chosen type.
        newCode = ""; newValue = 0; newMinAmount = 0; newMaxUses = 0; newExpires = null; newScopeType = "all"; newTargetId = 0;
        Reload();
    }

    /// <summary>
    /// Same lookup as ScopeText but with different wording: a space separator and a bare numeric id
    /// as the fallback. It is used only to build the log text in Add.
    /// </summary>
    private string ScopeTypeText(string scopeType, int targetId)
    {
        return scopeType switch
        {
            "category" => "分类 " + (categories.FirstOrDefault(x => x.Id == targetId)?.Name ?? targetId.ToString()),
            "product" => "商品 " + (products.FirstOrDefault(x => x.Id == targetId)?.Name ?? targetId.ToString()),
            _ => "全局"
        };
    }

    /// <summary>
    /// Sends the coupon's current fields back through Update with only Enabled flipped, so the
    /// other values stay as listed.
    /// </summary>
    private void Toggle(Coupon c)
    {
        // The result of Update is not read here. The next Reload shows whatever state the service
        // then holds.
        CouponsSvc.Update(c.Id, c.Code, c.Type, c.Value, c.MinAmount, c.MaxUses, !c.Enabled, c.ExpiresAt, c.ScopeType, c.TargetId);
        // When c.Enabled reads true here, the disable action is logged; otherwise the enable
        // action is logged.
        Logs.Add(CurrentAdmin ?? "admin", c.Enabled ? "停用优惠券" : "启用优惠券", "优惠码 " + c.Code, "");
        Reload();
    }

    /// <summary>
    /// Asks for browser confirmation before deleting. If the user cancels, nothing is deleted,
    /// logged or reloaded.
    /// </summary>
    private async Task Delete(int id)
    {
        // First requires the id to be in the loaded list. The coupon is captured here so its code
        // is still available for the prompt and the log after the delete.
        var c = coupons.First(x => x.Id == id);
        // JS interop calls the browser's window.confirm, which blocks the page until the user
        // answers. Only a true answer continues.
        if (!await JS.InvokeAsync<bool>("confirm", $"确定删除优惠券「{c.Code}」吗？")) return;
        CouponsSvc.Delete(id);
        // Logs the code captured before the delete, because after Reload the coupon is no longer
        // in the list.
        Logs.Add(CurrentAdmin ?? "admin", "删除优惠券", "优惠码 " + c.Code, "");
        Reload();
    }
}
