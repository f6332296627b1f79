/*
 * An admin page that manages the redeemable card codes of one product, chosen through the optional
 * route segment. With no product id it only lists products, each linking back to this route with
 * its id. With an id it shows a batch import box, a button that clears all cards, a paged card
 * table and a pager. The fields `currentPage`, `pageSize`, `totalCount` and `unsoldCount` are
 * shared state. `LoadCards` fills them from `CardService`, and every handler that changes data
 * writes an admin log entry, then reloads both the cards and the product list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using quavevik.Data;
using quavevik.Components.Layout;

namespace quavevik.Components.Pages.Admin;

[Layout(typeof(AdminLayout))]
[Route("/admin/cards/{ProductId:int?}")]
public class CardManage : ComponentBase
{
    /// <summary>
    /// Null selects the product picker view and any value selects the card view. The `int?` route
    /// constraint means a non-numeric segment does not match this route at all.
    /// </summary>
    [Parameter] public int? ProductId { get; set; }
    /// <summary>
    /// Supplied by name from an ancestor component. When it is null, log entries are attributed to
    /// "admin" instead.
    /// </summary>
    [CascadingParameter(Name = "CurrentAdmin")] private string? CurrentAdmin { get; set; }
    [Inject] private ProductService Products { get; set; } = default!;
    [Inject] private CardService Cards { get; set; } = default!;
    [Inject] private AdminLogService Logs { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private List<Product> products = new();
    private List<Card> cards = new();
    /// <summary>
    /// True while `BatchAdd` runs, which disables the import button. The button only shows as
    /// disabled because `BatchAdd` awaits a delay, and Blazor renders at a handler's first
    /// incomplete await.
    /// </summary>
    private bool adding;
    private string batchText = "";
    /// <summary>
    /// Result of the most recent `BatchAdd`. It is shown in the import button label while above
    /// zero and is only replaced by the next import.
    /// </summary>
    private int countAdded;

    // 分页：按商品的卡密列表
    private int currentPage = 1;
    /// <summary>
    /// The default of 10 matches the first option of the page-size select, which offers 10, 50 or
    /// 100.
    /// </summary>
    private int pageSize = 10;
    private int totalCount;
    /// <summary>
    /// Ceiling division kept at a minimum of 1. For example, 25 cards at 10 per page gives
    /// (25+9)/10 = 3. Zero cards gives 0, raised to 1, so the pager reads "1 / 1" and both buttons
    /// are disabled.
    /// </summary>
    private int totalPages => Math.Max(1, (totalCount + pageSize - 1) / pageSize);
    /// <summary>
    /// Taken from the `Stock` field of the page result and shown as the unsold count in the list
    /// heading.
    /// </summary>
    private int unsoldCount;

    /// <summary>
    /// Builds the markup by hand with fixed sequence numbers. The picker branch returns early, so
    /// the card view's sequence numbers (43 and up) are never mixed with the picker's.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "卡密管理 - 管理后台")));
        builder.CloseComponent();

        if (!ProductId.HasValue)
        {
            // 未选择商品：显示商品列表
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "admin-head");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "card-title-row");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "title-icon");
            builder.OpenComponent<Icon>(9);
            builder.AddComponentParameter(10, "Name", "key");
            builder.AddComponentParameter(11, "Size", 17);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(12, "<h2 class=\"admin-page-title\">卡密管理</h2>");
            builder.CloseElement();
            builder.AddMarkupContent(13, "<span class=\"page-tip\">请选择要管理卡密的商品</span>");
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "table-wrap");
            builder.OpenElement(16, "table");
            builder.AddAttribute(17, "class", "admin-table");
            builder.AddMarkupContent(18, "<thead><tr><th>商品</th><th>价格</th><th>库存</th><th>操作</th></tr></thead>");
            builder.OpenElement(19, "tbody");
            // Each link reloads this component with `ProductId` set, and `OnParametersSet` then
            // fetches that product's cards.
            foreach (var d in products)
            {
                builder.OpenElement(20, "tr");

                builder.OpenElement(21, "td");
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "cell-product");
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "cell-cover");
                builder.OpenComponent<Icon>(26);
                builder.AddComponentParameter(27, "Name", "box");
                builder.AddComponentParameter(28, "Size", 17);
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(29, "span");
                builder.AddContent(30, d.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(31, "td");
                builder.AddAttribute(32, "class", "amount");
                builder.AddContent(33, "¥");
                // The "0.##" format drops trailing zeros: 12.50 becomes "12.5" and 10 becomes
                // "10".
                builder.AddContent(34, d.Price.ToString("0.##"));
                builder.CloseElement();

                builder.OpenElement(35, "td");
                builder.AddContent(36, d.Stock);
                builder.CloseElement();

                builder.OpenElement(37, "td");
                builder.AddAttribute(38, "class", "op-cell");
                builder.OpenElement(39, "a");
                builder.AddAttribute(40, "class", "btn-sm btn-edit");
                builder.AddAttribute(41, "href", "/admin/cards/" + d.Id);
                builder.AddContent(42, "管理卡密");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Looked up in the already loaded product list. An unknown id gives null, so the heading
        // falls back to a generic label and the import form is hidden. The card table is still
        // rendered from `LoadCards` for that id.
        var product = products.FirstOrDefault(p => p.Id == ProductId.Value);

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "admin-head");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "card-title-row");
        builder.OpenElement(47, "span");
        builder.AddAttribute(48, "class", "title-icon");
        builder.OpenComponent<Icon>(49);
        builder.AddComponentParameter(50, "Name", "key");
        builder.AddComponentParameter(51, "Size", 17);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(52, "h2");
        builder.AddAttribute(53, "class", "admin-page-title");
        builder.AddContent(54, product?.Name ?? "商品");
        builder.AddContent(55, " 卡密管理");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(56, "<a class=\"btn-back\" href=\"/admin/cards\">返回选择商品</a>");
        builder.CloseElement();

        if (product != null)
        {
            // 批量添加卡密
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "form-card");
            builder.AddMarkupContent(59, "<h3 class=\"form-card-title\">批量添加卡密</h3>");
            builder.OpenElement(60, "textarea");
            builder.AddAttribute(61, "class", "text-input");
            builder.AddAttribute(62, "rows", "6");
            builder.AddAttribute(63, "placeholder", "每行一条卡密，卡密内多行内容用 # 分隔，账号：123456#密码：654321");
            // Manual two-way binding: the textarea value comes from `batchText`, and the `oninput`
            // binder writes every keystroke back to it.
            builder.AddAttribute(64, "value", BindConverter.FormatValue(batchText));
            builder.AddAttribute(65, "oninput", EventCallback.Factory.CreateBinder(this, value => batchText = value, batchText));
            // Marks `value` as the attribute the event updates, so the renderer keeps the DOM
            // value in step with `batchText`.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "form-actions");
            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "class", "btn-primary");
            // Blocks repeated clicks while an import is being processed.
            builder.AddAttribute(70, "disabled", adding);
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BatchAdd));
            builder.AddContent(72, "导入 ");
            // The label gains a success count such as "成功 3 条" only after an import added cards.
            builder.AddContent(73, countAdded > 0 ? $"成功 {countAdded} 条" : "");
            builder.CloseElement();
            builder.OpenElement(74, "button");
            builder.AddAttribute(75, "class", "btn-sm btn-danger");
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAll));
            builder.AddContent(77, "清空全部卡密");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // 卡密列表
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "admin-head card-head");
        builder.OpenElement(80, "h3");
        builder.AddAttribute(81, "class", "admin-section-title");
        builder.AddContent(82, "卡密列表（共 ");
        builder.AddContent(83, totalCount);
        builder.AddContent(84, " 条，未售 ");
        builder.AddContent(85, unsoldCount);
        builder.AddContent(86, " 条）");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "table-wrap");
        builder.OpenElement(89, "table");
        builder.AddAttribute(90, "class", "admin-table");
        builder.AddMarkupContent(91, "<thead><tr><th>卡密内容</th><th>状态</th><th>售出时间</th><th>操作</th></tr></thead>");
        builder.OpenElement(92, "tbody");
        // Reached when the current page returned no rows. `LoadCards` steps back past emptied
        // later pages, so this normally means the product has no cards at all.
        if (cards.Count == 0)
        {
            builder.AddMarkupContent(93, "<tr><td colspan=\"4\" class=\"empty-cell\">暂无卡密，请在上方批量添加</td></tr>");
        }
        else
        {
            foreach (var c in cards)
            {
                builder.OpenElement(94, "tr");
                // Sold cards get a muted row style.
                builder.AddAttribute(95, "class", c.IsSold ? "row-muted" : "");

                builder.OpenElement(96, "td");
                builder.AddAttribute(97, "class", "card-cell");
                builder.OpenElement(98, "pre");
                builder.AddAttribute(99, "class", "card-content");
                builder.AddContent(100, c.Content);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(101, "td");
                if (c.IsSold)
                    builder.AddMarkupContent(102, "<span class=\"status-badge status-pending\">已售出</span>");
                else
                    builder.AddMarkupContent(103, "<span class=\"status-badge status-shipped\">未售</span>");
                builder.CloseElement();

                builder.OpenElement(104, "td");
                builder.AddAttribute(105, "class", "muted");
                // Unsold cards have no sale time and show "-".
                builder.AddContent(106, c.SoldAt?.ToString("yyyy-MM-dd HH:mm") ?? "-");
                builder.CloseElement();

                builder.OpenElement(107, "td");
                builder.AddAttribute(108, "class", "op-cell");
                // Only unsold cards offer deletion, so sold cards stay in the list as a record.
                if (!c.IsSold)
                {
                    builder.OpenElement(109, "button");
                    builder.AddAttribute(110, "class", "btn-sm btn-danger");
                    // The lambda captures the loop's `c`, which is a fresh variable on each
                    // iteration, so each button deletes its own card id.
                    builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteCard(c.Id)));
                    builder.AddContent(112, "删除");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // 分页栏
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "pager-bar");
        builder.OpenElement(115, "select");
        builder.AddAttribute(116, "class", "pager-size");
        builder.AddAttribute(117, "value", BindConverter.FormatValue(pageSize));
        // The binder converts the selected string to an int, then `OnPageSizeChanged` restarts at
        // page 1 so the current page cannot exceed the new page count.
        builder.AddAttribute(118, "onchange", EventCallback.Factory.CreateBinder(this, value => { pageSize = value; OnPageSizeChanged(); }, pageSize));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(119, "option");
        builder.AddAttribute(120, "value", "10");
        builder.AddContent(121, "10 条/页");
        builder.CloseElement();
        builder.OpenElement(122, "option");
        builder.AddAttribute(123, "value", "50");
        builder.AddContent(124, "50 条/页");
        builder.CloseElement();
        builder.OpenElement(125, "option");
        builder.AddAttribute(126, "value", "100");
        builder.AddContent(127, "100 条/页");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(128, "span");
        builder.AddAttribute(129, "class", "pager-info");
        builder.AddContent(130, "共 ");
        builder.OpenElement(131, "b");
        builder.AddContent(132, totalCount);
        builder.CloseElement();
        builder.AddContent(133, " 条 · 第 ");
        builder.OpenElement(134, "b");
        builder.AddContent(135, currentPage);
        builder.CloseElement();
        builder.AddContent(136, " / ");
        builder.OpenElement(137, "b");
        builder.AddContent(138, totalPages);
        builder.CloseElement();
        builder.AddContent(139, " 页");
        builder.CloseElement();

        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "pager-btns");
        builder.OpenElement(142, "button");
        builder.AddAttribute(143, "class", "btn-sm");
        // Disabled on the first page. `GoPage` also rejects out-of-range targets.
        builder.AddAttribute(144, "disabled", currentPage <= 1);
        builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoPage(currentPage - 1)));
        builder.AddContent(146, "上一页");
        builder.CloseElement();
        builder.OpenElement(147, "button");
        builder.AddAttribute(148, "class", "btn-sm");
        // Disabled on the last page, including the single-page case where `totalPages` is 1.
        builder.AddAttribute(149, "disabled", currentPage >= totalPages);
        builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoPage(currentPage + 1)));
        builder.AddContent(151, "下一页");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on first render and again whenever the route parameter changes, such as going from the
    /// picker to "/admin/cards/5". It reloads the products (used for names and stock) and restarts
    /// the card list at page 1.
    /// </summary>
    protected override void OnParametersSet()
    {
        products = Products.GetAll();
        currentPage = 1;
        LoadCards();
    }

    private void LoadCards()
    {
        // The picker view shows no card list, so the card state is reset to empty.
        if (!ProductId.HasValue) { cards = new List<Card>(); totalCount = 0; unsoldCount = 0; return; }
        // One paged query returns the page items, the product's total card count and its unsold
        // count together.
        var r = Cards.GetPageByProduct(ProductId.Value, currentPage, pageSize);
        cards = r.Items;
        totalCount = r.Total;
        unsoldCount = r.Stock;
        // 删除导致当前页为空时，回退到上一页
        while (cards.Count == 0 && totalCount > 0 && currentPage > 1)
        {
            currentPage--;
            r = Cards.GetPageByProduct(ProductId.Value, currentPage, pageSize);
            cards = r.Items;
            totalCount = r.Total;
            unsoldCount = r.Stock;
        }
    }

    private void GoPage(int p)
    {
        // Ignores targets outside 1..`totalPages` and the page already shown, which avoids a
        // needless query.
        if (p < 1 || p > totalPages || p == currentPage) return;
        currentPage = p;
        LoadCards();
    }
    private void OnPageSizeChanged()
    {
        currentPage = 1;
        LoadCards();
    }

    /// <summary>
    /// Blank input does nothing. `ProductId` is assumed to be set because the import button is only
    /// rendered when the product was found.
    /// </summary>
    private async Task BatchAdd()
    {
        if (string.IsNullOrWhiteSpace(batchText)) return;
        adding = true;
        // Parsing the text into cards is left to `CardService`. Its return value is taken as the
        // number of cards added and is shown and logged.
        countAdded = Cards.BatchAdd(ProductId!.Value, batchText);
        batchText = "";
        // This keeps `adding` true across a render, so the button is visibly disabled for about
        // 200 ms.
        await Task.Delay(200);
        adding = false;
        // The product list is reloaded as well, so stock figures shown in the picker reflect the
        // new cards.
        currentPage = 1; // 跳回第一页以便看到新卡密
        LoadCards();
        products = Products.GetAll();
        // An import that added nothing is not logged.
        if (countAdded > 0)
            Logs.Add(CurrentAdmin ?? "admin", "批量导入卡密", $"商品 #{ProductId}，成功 {countAdded} 条", "");
    }


    private async Task DeleteCard(int id)
    {
        // Uses the browser's `confirm` dialog. Cancelling returns before anything is deleted or
        // logged.
        if (!await JS.InvokeAsync<bool>("confirm", "确定删除该卡密吗？")) return;
        Cards.Delete(id);
        Logs.Add(CurrentAdmin ?? "admin", "删除卡密", $"卡密 #{id}", "");
        // `currentPage` is kept here, so if this deletion emptied the page, `LoadCards` steps back
        // to the previous page.
        LoadCards();
        products = Products.GetAll();
    }

    private async Task ClearAll()
    {
        // Removes every card of the product after a confirmation, logs the action, and resets to
        // page 1 because no later page can remain.
        if (!await JS.InvokeAsync<bool>("confirm", "确定清空该商品的全部卡密吗？此操作不可恢复！")) return;
        Cards.DeleteByProduct(ProductId!.Value);
        Logs.Add(CurrentAdmin ?? "admin", "清空卡密", $"商品 #{ProductId} 全部卡密", "");
        currentPage = 1;
        LoadCards();
        products = Products.GetAll();
    }
}
