/*
 * Builds the admin dashboard's markup by hand with RenderTreeBuilder: a page title, a header, six
 * stat cards drawn from stats, a fixed grid of quick links, an optional low-stock table and a
 * table of recent orders. OnInitialized in the other part of the class fills stats, lowStock,
 * stockWarnEnabled and stockWarnThreshold, and this method only reads them. Repeated pieces go
 * through static helpers that wrap their frames in a region, which gives each helper its own
 * sequence numbers so it can be called many times from one call site.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace quavevik.Components.Pages.Admin;

public partial class Dashboard
{
    /// <summary>
    /// Raw whitespace markup added between table cells so the output keeps the spacing of
    /// hand-written markup.
    /// </summary>
    private const string CellGap = "\n                        ";

    /// <summary>
    /// Targets for the quick-action grid, shown in this order; the loop below emits one card per
    /// tuple, so a new link only needs an entry here.
    /// </summary>
    private static readonly (string Href, string Icon, string Text)[] QuickLinks =
    {
        ("/admin/products", "box", "查看商品"),
        ("/admin/products/edit", "plus", "新增商品"),
        ("/admin/cards", "key", "导入卡密"),
        ("/admin/orders", "list", "处理订单"),
        ("/admin/settings", "gear", "站点设置"),
        ("/admin/coupons", "tag", "优惠券"),
    };

    /// <summary>
    /// Sequence numbers are literal constants tied to source position, not counters: Blazor's diff
    /// compares them between renders, so each must stay the same for the same frame, and loops
    /// reuse the same numbers on every pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "仪表盘 - 管理后台")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card-title-row page-head");
        RenderIcon(builder, 6, "span", "title-icon", "chart", 18);
        builder.AddMarkupContent(7, "\n    ");
        builder.AddMarkupContent(8, "<h2 class=\"admin-page-title\">仪表盘</h2>");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n\n");

        // Rebuilt on each render from the current stats; money uses "0.##", so 12.5 shows as
        // "¥12.5", 12.0 as "¥12" and 3.456 as "¥3.46".
        var statCards = new (string Color, string Icon, string Value, string Label)[]
        {
            ("primary", "box", stats.ProductCount.ToString(), "商品总数"),
            ("primary", "key", stats.CardStock.ToString(), "卡密库存"),
            ("primary-dark", "list", stats.OrderCount.ToString(), "订单总数"),
            ("primary-dark", "clock", stats.TodayOrderCount.ToString(), "今日订单"),
            ("primary", "dollar", "¥" + stats.TotalSales.ToString("0.##"), "累计销售额"),
            ("primary-dark", "zap", "¥" + stats.TodaySales.ToString("0.##"), "今日销售额"),
        };
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "stat-grid");
        for (var i = 0; i < statCards.Length; i++)
        {
            // Whitespace goes only between cards, so six cards get five separators.
            if (i > 0) builder.AddMarkupContent(12, "\n    ");
            var card = statCards[i];
            // Every card gets sequence 13; the region opened inside RenderStatCard keeps each
            // card's inner frames apart, and cards are matched between renders by position.
            RenderStatCard(builder, 13, card.Color, card.Icon, card.Value, card.Label);
        }
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n\n");
        builder.AddMarkupContent(15, "<h3 class=\"section-title\">快捷操作</h3>\n");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "quick-grid");
        for (var i = 0; i < QuickLinks.Length; i++)
        {
            if (i > 0) builder.AddMarkupContent(18, "\n    ");
            var link = QuickLinks[i];
            RenderQuickCard(builder, 19, link.Href, link.Icon, link.Text);
        }
        builder.CloseElement();

        // Both checks are needed: lowStock stays empty when warnings are off, and with warnings on
        // an empty list hides the whole section rather than showing an empty table.
        if (stockWarnEnabled && lowStock.Count > 0)
        {
            builder.OpenElement(20, "h3");
            builder.AddAttribute(21, "class", "section-title");
            builder.AddMarkupContent(22, "库存预警 ");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "warn-badge");
            builder.AddContent(25, lowStock.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n    ");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "table-wrap");
            builder.OpenElement(29, "table");
            builder.AddAttribute(30, "class", "admin-table");
            // The fixed header is inserted as one raw HTML chunk, while the cells below use
            // AddContent, so product names are HTML-encoded.
            builder.AddMarkupContent(31, "<thead><tr><th>商品</th>\n                    <th>剩余库存</th>\n                    <th>预警阈值</th>\n                    <th>操作</th></tr></thead>\n            ");
            builder.OpenElement(32, "tbody");
            foreach (var p in lowStock)
            {
                builder.OpenElement(33, "tr");
                RenderCell(builder, 34, null, p.Name);
                builder.AddMarkupContent(35, CellGap);
                builder.OpenElement(36, "td");
                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "status-badge status-cancelled");
                builder.AddContent(39, $"仅剩 {p.Stock} 条");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(40, CellGap);
                // Every row shows the same threshold, e.g. a threshold of 10 renders "≤ 10" beside
                // each product's own remaining stock.
                RenderCell(builder, 41, "muted", $"≤ {stockWarnThreshold}");
                builder.AddMarkupContent(42, CellGap);
                builder.OpenElement(43, "td");
                builder.AddAttribute(44, "class", "op-cell");
                builder.OpenElement(45, "a");
                builder.AddAttribute(46, "class", "btn-sm btn-edit");
                // Each row's link ends in that product's Id, leading to the card page for that
                // product.
                builder.AddAttribute(47, "href", $"/admin/cards/{p.Id}");
                builder.AddContent(48, "补充卡密");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(49, "<h3 class=\"admin-section-title\">最近订单</h3>");
        // With no recent orders a placeholder box replaces the table; otherwise rows follow the
        // order of stats.RecentOrders.
        if (stats.RecentOrders.Count == 0)
        {
            builder.AddMarkupContent(50, "<div class=\"empty-box\">暂无订单</div>");
        }
        else
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "table-wrap");
            builder.OpenElement(53, "table");
            builder.AddAttribute(54, "class", "admin-table");
            builder.AddMarkupContent(55, "<thead><tr><th>订单号</th>\n                    <th>商品</th>\n                    <th>金额</th>\n                    <th>支付方式</th>\n                    <th>状态</th>\n                    <th>时间</th></tr></thead>\n            ");
            builder.OpenElement(56, "tbody");
            foreach (var o in stats.RecentOrders)
            {
                builder.OpenElement(57, "tr");
                RenderCell(builder, 58, "mono", o.OrderNo);
                builder.AddMarkupContent(59, CellGap);
                RenderCell(builder, 60, null, $"{o.ProductName} × {o.Quantity}");
                builder.AddMarkupContent(61, CellGap);
                RenderCell(builder, 62, "amount", "¥" + o.Amount.ToString("0.##"));
                builder.AddMarkupContent(63, CellGap);
                RenderCell(builder, 64, null, o.PayTypeName);
                builder.AddMarkupContent(65, CellGap);
                builder.OpenElement(66, "td");
                builder.OpenElement(67, "span");
                // The badge class is built from the raw Status value, so a Status of "x" yields
                // "status-x" and its look depends on a matching stylesheet rule.
                builder.AddAttribute(68, "class", "status-badge status-" + o.Status);
                builder.AddContent(69, o.StatusText);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(70, CellGap);
                // The short format drops year and seconds, so a time of 14:05:30 shows as
                // month-day followed by 14:05.
                RenderCell(builder, 71, "muted", o.CreatedAt.ToString("MM-dd HH:mm"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Wraps an Icon component with the given Name and Size in an element carrying cssClass;
    /// OpenRegion makes the inner numbers local, so this can run inside other helpers' regions too.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string element, string cssClass, string name, int size)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, element);
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenComponent<Icon>(2);
        builder.AddComponentParameter(3, "Name", name);
        builder.AddComponentParameter(4, "Size", size);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The color name becomes a CSS custom property, so "primary" gives style "--sc:var(--primary)"
    /// for the card's stylesheet to read; value and label are added as encoded text.
    /// </summary>
    private static void RenderStatCard(RenderTreeBuilder builder, int sequence, string color, string icon, string value, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "stat-card");
        builder.AddAttribute(2, "style", $"--sc:var(--{color})");
        RenderIcon(builder, 3, "div", "stat-icon", icon, 20);
        builder.AddMarkupContent(4, "\n        ");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "stat-info");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "stat-num");
        builder.AddContent(9, value);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n            ");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "stat-label");
        builder.AddContent(13, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderQuickCard(RenderTreeBuilder builder, int sequence, string href, string icon, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", "quick-card");
        builder.AddAttribute(2, "href", href);
        RenderIcon(builder, 3, "span", "quick-icon", icon, 18);
        builder.AddMarkupContent(4, "\n        ");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "quick-text");
        builder.AddContent(7, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The class attribute is left out entirely when cssClass is null, and the text is added as
    /// encoded content; each call is its own region, so rows reuse the same numbers safely.
    /// </summary>
    private static void RenderCell(RenderTreeBuilder builder, int sequence, string? cssClass, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        if (cssClass != null) builder.AddAttribute(1, "class", cssClass);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
