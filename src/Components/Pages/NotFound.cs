namespace quavevik.Components.Pages;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// Rendered for unmatched routes (Routes' NotFoundPage) and for status codes re-executed to
/// /not-found by Program.cs.
/// </summary>
[Route("/not-found")]
public class NotFound : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "页面不存在");
        }));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "empty-box");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "empty-icon");
        builder.OpenComponent<Icon>(7);
        builder.AddComponentParameter(8, "Name", "search");
        builder.AddComponentParameter(9, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(10, "<h2>404 - 页面不存在</h2>");
        builder.AddMarkupContent(11, "<p>您访问的页面不存在或已被移除。</p>");
        builder.AddMarkupContent(12, "<a class=\"btn-back\" href=\"/\">返回首页</a>");
        builder.CloseElement();
    }
}
