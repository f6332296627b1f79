/*
 * Renders the operation-log page: a header with a clear button wired to Clear, then an empty-state
 * box or a table with one row per entry in logs, which the code-behind fills. Each cell goes
 * through RenderCell, whose region gives every call its own sequence numbers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace quavevik.Components.Pages.Admin;

public partial class LogManage
{
    /// <summary>
    /// Raw whitespace markup placed between cells to keep the spacing of hand-written markup.
    /// </summary>
    private const string CellGap = "\n                        ";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "操作日志 - 管理后台")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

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
        builder.AddMarkupContent(14, "<h2 class=\"admin-page-title\">操作日志</h2>");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n    ");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "btn-sm btn-danger");
        // Creating the callback with this as receiver makes the component re-render after the
        // async Clear finishes, so the reloaded list appears without calling StateHasChanged.
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
        builder.AddContent(19, "清空日志");
        builder.CloseElement();
        builder.CloseElement();

        // An empty list shows a single placeholder box instead of an empty table.
        if (logs.Count == 0)
        {
            builder.AddMarkupContent(20, "<div class=\"empty-box\">暂无操作日志</div>");
        }
        else
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "table-wrap");
            builder.OpenElement(23, "table");
            builder.AddAttribute(24, "class", "admin-table");
            builder.AddMarkupContent(25, "<thead><tr><th>时间</th>\n                    <th>管理员</th>\n                    <th>操作</th>\n                    <th>详情</th>\n                    <th>IP</th></tr></thead>\n            ");
            builder.OpenElement(26, "tbody");
            foreach (var l in logs)
            {
                builder.OpenElement(27, "tr");
                // The timestamp keeps year and seconds, e.g. 14:05:30 is shown in full.
                RenderCell(builder, 28, "muted", l.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
                builder.AddMarkupContent(29, CellGap);
                RenderCell(builder, 30, null, l.Username);
                builder.AddMarkupContent(31, CellGap);
                RenderCell(builder, 32, null, l.Action);
                builder.AddMarkupContent(33, CellGap);
                RenderCell(builder, 34, "muted", l.Detail);
                builder.AddMarkupContent(35, CellGap);
                // A null or empty Ip shows "-" so the column is never blank; the other fields are
                // passed as they are.
                RenderCell(builder, 36, "muted mono", string.IsNullOrEmpty(l.Ip) ? "-" : l.Ip);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Leaves out the class attribute when cssClass is null and adds the text as encoded content;
    /// inner numbers are local to the region.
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
