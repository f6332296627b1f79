/*
 * Layout that renders only the routed page body, for pages such as login.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace quavevik.Components.Layout;

/// <summary>空布局，用于登录等无侧边栏页面。</summary>
public class EmptyLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, Body);
    }
}
