/*
 * An admin page that lists product categories and lets an admin add, rename, re-sort, enable,
 * disable and delete them. The render tree is built by hand from the `categories` snapshot plus a
 * few form fields. Every change follows the same order: call `CategoriesSvc`, write an audit entry
 * through `Logs` (using the cascaded admin name, or "admin" when none is supplied), then call
 * `Reload` so the next render shows what the service now holds. `editingId` picks which single row
 * shows inline inputs, and `editName`/`editSort` hold that row's unsaved draft.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using quavevik.Components.Layout;
using quavevik.Data;

namespace quavevik.Components.Pages.Admin;

[Layout(typeof(AdminLayout))]
[Route("/admin/categories")]
public class CategoryManage : ComponentBase
{
    /// <summary>
    /// Supplied by an ancestor under the cascade name "CurrentAdmin"; when it is null, every log
    /// call falls back to the literal "admin".
    /// </summary>
    [CascadingParameter(Name = "CurrentAdmin")]
    private string? CurrentAdmin { get; set; }

    [Inject] private CategoryService CategoriesSvc { get; set; } = default!;
    [Inject] private AdminLogService Logs { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Holds the list from the last `Reload`. Handlers look rows up by id in this list, so it must
    /// hold the row being acted on.
    /// </summary>
    private List<Category> categories = new();
    private string newName = "";
    private int newSort = 0;
    /// <summary>
    /// A single nullable id means at most one row is in edit mode. Calling `BeginEdit` on another
    /// row moves edit mode there and overwrites the draft.
    /// </summary>
    private int? editingId;
    private string editName = "";
    private int editSort = 0;

    /// <summary>
    /// Sequence numbers are fixed literals tied to their position in this method. This lets the
    /// diffing algorithm match frames between renders; inside the loop every row reuses the same
    /// numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "分类管理 - 管理后台")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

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
        builder.AddMarkupContent(14, "<h2 class=\"admin-page-title\">分类管理</h2>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n\n");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "form-card");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "form-row");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "form-group");
        builder.AddMarkupContent(22, "<label>分类名称</label>\n            ");
        builder.OpenElement(23, "input");
        builder.AddAttribute(24, "class", "text-input");
        builder.AddAttribute(25, "type", "text");
        builder.AddAttribute(26, "placeholder", "例如：游戏账号");
        builder.AddAttribute(27, "value", BindConverter.FormatValue(newName));
        // The binder updates `newName` on every keystroke, not only on change.
        // `SetUpdatesAttributeName` tells the renderer that this event keeps the "value" attribute
        // in sync.
        builder.AddAttribute(28, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => newName = v, newName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n        ");

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "form-group");
        builder.AddMarkupContent(32, "<label>排序</label>\n            ");
        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "class", "text-input");
        builder.AddAttribute(35, "type", "number");
        builder.AddAttribute(36, "min", "0");
        builder.AddAttribute(37, "placeholder", "0");
        builder.AddAttribute(38, "value", BindConverter.FormatValue(newSort, CultureInfo.InvariantCulture));
        // Parsing and formatting both use the invariant culture, so the number text does not
        // depend on the server's locale.
        builder.AddAttribute(39, "oninput", EventCallback.Factory.CreateBinder(this, (int v) => newSort = v, newSort, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n        ");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "form-group form-group-btn");
        builder.AddMarkupContent(43, "<label>&nbsp;</label>\n            ");
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "class", "btn-primary");
        // `Add` is synchronous. The callback re-renders the component after it returns, so the
        // cleared form and the reloaded table appear together.
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        builder.AddMarkupContent(47, "添加分类");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // With no categories the page stops after the add form, so neither the table nor its
        // header is rendered.
        if (categories.Count == 0)
        {
            builder.AddMarkupContent(48, "<div class=\"empty-box\">暂无分类</div>");
            return;
        }

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "table-wrap");
        builder.OpenElement(51, "table");
        builder.AddAttribute(52, "class", "admin-table");
        builder.AddMarkupContent(53, "<thead><tr><th>名称</th>\n                    <th>排序</th>\n                    <th>状态</th>\n                    <th>操作</th></tr></thead>\n            ");
        builder.OpenElement(54, "tbody");
        // Each loop iteration gets its own `c`, so each row's button lambdas capture that row's
        // category, not the last one.
        foreach (var c in categories)
        {
            // Comparing the nullable `editingId` to an int is false while it is null, so no row is
            // in edit mode then.
            var editing = editingId == c.Id;
            builder.OpenElement(55, "tr");

            builder.OpenElement(56, "td");
            if (editing)
            {
                builder.OpenElement(57, "input");
                builder.AddAttribute(58, "class", "text-input inline-input");
                builder.AddAttribute(59, "type", "text");
                builder.AddAttribute(60, "value", BindConverter.FormatValue(editName));
                builder.AddAttribute(61, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => editName = v, editName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(62, c.Name);
            }
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n                        ");

            builder.OpenElement(64, "td");
            if (editing)
            {
                builder.OpenElement(65, "input");
                builder.AddAttribute(66, "class", "text-input inline-input");
                builder.AddAttribute(67, "type", "number");
                builder.AddAttribute(68, "min", "0");
                builder.AddAttribute(69, "value", BindConverter.FormatValue(editSort, CultureInfo.InvariantCulture));
                builder.AddAttribute(70, "oninput", EventCallback.Factory.CreateBinder(this, (int v) => editSort = v, editSort, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(71, c.Sort);
            }
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n                        ");

            builder.OpenElement(73, "td");
            if (c.IsActive)
                builder.AddMarkupContent(74, "<span class=\"status-badge status-shipped\">启用</span>");
            else
                builder.AddMarkupContent(75, "<span class=\"status-badge status-cancelled\">停用</span>");
            builder.CloseElement();
            builder.AddMarkupContent(76, "\n                        ");

            builder.OpenElement(77, "td");
            builder.AddAttribute(78, "class", "op-cell");
            if (editing)
            {
                builder.OpenElement(79, "button");
                builder.AddAttribute(80, "class", "btn-sm btn-edit");
                // Passes only the id, so `SaveEdit` reads status and old name from the current
                // snapshot rather than from the captured object.
                builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveEdit(c.Id)));
                builder.AddMarkupContent(82, "保存");
                builder.CloseElement();
                builder.AddMarkupContent(83, "\n                                ");
                builder.OpenElement(84, "button");
                builder.AddAttribute(85, "class", "btn-sm");
                builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
                builder.AddMarkupContent(87, "取消");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(88, "button");
                builder.AddAttribute(89, "class", "btn-sm btn-edit");
                builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEdit(c)));
                builder.AddMarkupContent(91, "编辑");
                builder.CloseElement();
                builder.AddMarkupContent(92, "\n                                ");
                builder.OpenElement(93, "button");
                builder.AddAttribute(94, "class", "btn-sm");
                builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleActive(c)));
                // The label names the action, the opposite of the current state: an active row
                // shows the disable text.
                builder.AddContent(96, c.IsActive ? "停用" : "启用");
                builder.CloseElement();
                builder.AddMarkupContent(97, "\n                                ");
                builder.OpenElement(98, "button");
                builder.AddAttribute(99, "class", "btn-sm btn-danger");
                builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(c.Id)));
                builder.AddMarkupContent(101, "删除");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Loads synchronously before the first render, because `GetAll` returns the list directly.
    /// </summary>
    protected override void OnInitialized() => Reload();

    private void Reload() => categories = CategoriesSvc.GetAll();

    void Add()
    {
        // Whitespace-only input is ignored without feedback. Otherwise the name is trimmed for
        // both storage and the log, so "  Games " is stored as "Games".
        if (string.IsNullOrWhiteSpace(newName)) return;
        CategoriesSvc.Add(newName.Trim(), newSort);
        Logs.Add(CurrentAdmin ?? "admin", "新增分类", newName.Trim(), "");
        // The form resets only after a successful add; a rejected blank input keeps the typed sort
        // value.
        newName = "";
        newSort = 0;
        Reload();
    }

    void BeginEdit(Category c)
    {
        editingId = c.Id;
        editName = c.Name;
        editSort = c.Sort;
    }

    /// <summary>
    /// The draft fields are left as they are; the next `BeginEdit` overwrites them.
    /// </summary>
    void CancelEdit() => editingId = null;

    /// <summary>
    /// A blank draft name leaves the row in edit mode and changes nothing.
    /// </summary>
    void SaveEdit(int id)
    {
        if (string.IsNullOrWhiteSpace(editName)) return;
        // `First` throws if the id is no longer in the snapshot. The pre-edit row supplies the old
        // name for the log and its active flag.
        var before = categories.First(x => x.Id == id);
        // Passing `before.IsActive` keeps the status unchanged, so editing touches only name and
        // sort.
        CategoriesSvc.Update(id, editName.Trim(), editSort, before.IsActive);
        // The log detail records the rename as old name, arrow, new name, for example "A → B". It
        // is recorded even when the name is unchanged.
        Logs.Add(CurrentAdmin ?? "admin", "修改分类", $"{before.Name} → {editName.Trim()}", "");
        editingId = null;
        Reload();
    }

    void ToggleActive(Category c)
    {
        // Name and sort are resent unchanged and only the flag is inverted.
        CategoriesSvc.Update(c.Id, c.Name, c.Sort, !c.IsActive);
        // `c` is the pre-toggle object, so a row that was active logs the disable action. `Reload`
        // replaces the list but does not mutate `c`.
        Logs.Add(CurrentAdmin ?? "admin", c.IsActive ? "停用分类" : "启用分类", c.Name, "");
        Reload();
    }

    async Task Delete(int id)
    {
        // Reads the row before the dialog so its name is still available for the log after
        // deletion.
        var c = categories.First(x => x.Id == id);
        // Uses the browser's `confirm` through JS interop; a false result aborts with no service
        // call and no log entry.
        var ok = await JS.InvokeAsync<bool>("confirm", $"确定删除分类「{c.Name}」吗？该分类下的商品将变为未分类。");
        if (!ok) return;
        CategoriesSvc.Delete(id);
        Logs.Add(CurrentAdmin ?? "admin", "删除分类", c.Name, "");
        // Because this handler is async, the component re-renders after the awaited work and this
        // reload finish.
        Reload();
    }
}
