using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace quavevik.Components;

/// <summary>内联 SVG 线条图标，颜色跟随文字（currentColor）。未知名称渲染为空白占位。</summary>
public class Icon : ComponentBase
{
    [Parameter] public string Name { get; set; } = "";
    [Parameter] public int Size { get; set; } = 16;

    private static readonly Dictionary<string, string> Paths = new()
    {
        ["home"] = "<path d='M3 11l9-8 9 8'/><path d='M5 10v10h14V10'/><path d='M10 20v-6h4v6'/>",
        ["bell"] = "<path d='M6 16V11a6 6 0 0 1 12 0v5l2 2H4z'/><path d='M10 20a2 2 0 0 0 4 0'/>",
        ["search"] = "<circle cx='11' cy='11' r='7'/><path d='M21 21l-5-5'/>",
        ["box"] = "<path d='M3 7l9-4 9 4v10l-9 4-9-4z'/><path d='M3 7l9 4 9-4'/><path d='M12 11v10'/>",
        ["check"] = "<path d='M5 12l5 5 9-10'/>",
        ["check-circle"] = "<circle cx='12' cy='12' r='9'/><path d='M8 12l3 3 5-6'/>",
        ["alipay"] = "<rect x='3' y='3' width='18' height='18' rx='4'/><path d='M7 9h10M12 6v6M8 13h8c-1 3-4 5-8 5'/><path d='M11 15c2 1 5 2 7 3'/>",
        ["wxpay"] = "<path d='M9 4C5 4 2 6.5 2 9.5c0 1.7 1 3.2 2.5 4.2L4 16l2.5-1.3c.8.2 1.6.3 2.5.3'/><path d='M15 9c3.9 0 7 2.4 7 5.3 0 1.5-.8 2.8-2 3.8l.5 2-2.3-1.1c-1 .3-2 .5-3.2.5-3.9 0-7-2.4-7-5.2S11.1 9 15 9z'/>",
        ["usdt"] = "<circle cx='12' cy='12' r='9'/><path d='M7 8h10M12 8v9'/><ellipse cx='12' cy='11.5' rx='5' ry='1.5'/>",
        ["refresh"] = "<path d='M20 11a8 8 0 0 0-14.5-4.5L4 8'/><path d='M4 3v5h5'/><path d='M4 13a8 8 0 0 0 14.5 4.5L20 16'/><path d='M20 21v-5h-5'/>",
        ["key"] = "<circle cx='8' cy='15' r='4'/><path d='M11 12l9-9'/><path d='M16 7l3 3'/>",
        ["copy"] = "<rect x='9' y='9' width='12' height='12' rx='2'/><path d='M5 15H4a1 1 0 0 1-1-1V4a1 1 0 0 1 1-1h10a1 1 0 0 1 1 1v1'/>",
        ["mail"] = "<rect x='3' y='5' width='18' height='14' rx='2'/><path d='M3 7l9 6 9-6'/>",
        ["chevron-down"] = "<path d='M6 9l6 6 6-6'/>",
        ["alert"] = "<path d='M12 3l10 18H2z'/><path d='M12 10v5M12 18v.5'/>",
        ["info"] = "<circle cx='12' cy='12' r='9'/><path d='M12 11v6M12 7.5v.5'/>",
        ["user"] = "<circle cx='12' cy='8' r='4'/><path d='M4 21c0-4 4-6 8-6s8 2 8 6'/>",
        ["chart"] = "<path d='M3 3v18h18'/><path d='M7 15l4-4 3 3 5-6'/>",
        ["tag"] = "<path d='M3 12V3h9l9 9-9 9z'/><circle cx='7.5' cy='7.5' r='1.5'/>",
        ["list"] = "<path d='M8 6h13M8 12h13M8 18h13'/><path d='M3 6h.5M3 12h.5M3 18h.5'/>",
        ["download"] = "<path d='M12 3v12'/><path d='M7 10l5 5 5-5'/><path d='M4 19h16'/>",
        ["upload"] = "<path d='M12 21V9'/><path d='M7 14l5-5 5 5'/><path d='M4 5h16'/>",
        ["gear"] = "<circle cx='12' cy='12' r='3'/><path d='M12 2v3M12 19v3M2 12h3M19 12h3M4.9 4.9l2.1 2.1M17 17l2.1 2.1M4.9 19.1L7 17M17 7l2.1-2.1'/>",
        ["logout"] = "<path d='M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4'/><path d='M16 17l5-5-5-5'/><path d='M21 12H9'/>",
        ["edit"] = "<path d='M4 20h4L19 9l-4-4L4 16z'/><path d='M13 7l4 4'/>",
        ["plus"] = "<path d='M12 5v14M5 12h14'/>",
        ["trash"] = "<path d='M4 7h16'/><path d='M9 7V4h6v3'/><path d='M6 7l1 13h10l1-13'/>",
        ["arrow-left"] = "<path d='M19 12H5'/><path d='M11 6l-6 6 6 6'/>",
        ["clock"] = "<circle cx='12' cy='12' r='9'/><path d='M12 7v5l3 3'/>",
        ["dollar"] = "<path d='M12 2v20'/><path d='M17 6H10a3 3 0 0 0 0 6h4a3 3 0 0 1 0 6H6'/>",
        ["zap"] = "<path d='M13 2L4 14h7l-1 8 9-12h-7z'/>",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var inner = Paths.GetValueOrDefault(Name ?? "", "");
        builder.AddMarkupContent(0,
            $"<svg class=\"icon\" width=\"{Size}\" height=\"{Size}\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" " +
            $"stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">{inner}</svg>");
    }
}
