/*
 * Shows a fixed error page at /Error with an alert icon, a message and a link back to the home
 * page. On initialization it records a request id, preferring the current diagnostic activity's id
 * and falling back to the HTTP request's trace identifier.
 */
namespace quavevik.Components.Pages;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using System.Diagnostics;

[Route("/Error")]
public class Error : ComponentBase
{
    [CascadingParameter]
    private HttpContext? HttpContext { get; set; }

    private string? RequestId { get; set; }
    private bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "出错了");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "empty-box");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "empty-icon");
        builder.OpenComponent<Icon>(8);
        builder.AddComponentParameter(9, "Name", "alert");
        builder.AddComponentParameter(10, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n    ");
        builder.AddMarkupContent(12, "<h2>页面发生错误</h2>\r\n    ");
        builder.AddMarkupContent(13, "<p>很抱歉，处理您的请求时出现了异常，请稍后重试。</p>\r\n    ");
        builder.AddMarkupContent(14, "<a class=\"btn-back\" href=\"/\">返回首页</a>");
        builder.CloseElement();
    }

    /// <summary>
    /// HttpContext is present only when one is cascaded, so both sources can be missing, leaving
    /// RequestId null and ShowRequestId false.
    /// </summary>
    protected override void OnInitialized() =>
        RequestId = Activity.Current?.Id ?? HttpContext?.TraceIdentifier;
}
