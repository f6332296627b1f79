#pragma warning disable 1591

namespace quavevik.Components
{
    #line default
    using System;
    using Microsoft.AspNetCore.Components;
    #line default
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.AspNetCore.Components.Authorization;
    using static global::Microsoft.AspNetCore.Components.Web.RenderMode;
    using global::quavevik.Data;
    using global::quavevik;
    #nullable restore
    #line 1 "D:\phpwww\quavevik\Components\_Imports.razor"
    using System.Net.Http;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 2 "D:\phpwww\quavevik\Components\_Imports.razor"
    using System.Net.Http.Json;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 3 "D:\phpwww\quavevik\Components\_Imports.razor"
    using Microsoft.AspNetCore.Components.Forms;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 4 "D:\phpwww\quavevik\Components\_Imports.razor"
    using Microsoft.AspNetCore.Components.Routing;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 5 "D:\phpwww\quavevik\Components\_Imports.razor"
    using Microsoft.AspNetCore.Components.Web;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 6 "D:\phpwww\quavevik\Components\_Imports.razor"
    using Microsoft.AspNetCore.Components.Web.Virtualization;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 7 "D:\phpwww\quavevik\Components\_Imports.razor"
    using Microsoft.JSInterop;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 8 "D:\phpwww\quavevik\Components\_Imports.razor"
    using quavevik;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 9 "D:\phpwww\quavevik\Components\_Imports.razor"
    using quavevik.Components;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 10 "D:\phpwww\quavevik\Components\_Imports.razor"
    using quavevik.Components.Layout;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 11 "D:\phpwww\quavevik\Components\_Imports.razor"
    using quavevik.Data;

#line default
#line hidden
#nullable disable
    public class App : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
            __builder.OpenElement(1, "html");
            __builder.AddAttribute(2, "lang", "zh-CN");
            __builder.OpenElement(3, "head");
            __builder.AddMarkupContent(4, "<meta charset=\"utf-8\">\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n    <base href=\"/\">\n    ");
            __builder.OpenElement(5, "link");
            __builder.AddAttribute(6, "rel", "icon");
            __builder.AddAttribute(7, "href",
#nullable restore
#line 10 "D:\phpwww\quavevik\Components\App.razor"
                        siteIcon

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(8, " ");
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.ResourcePreloader>(9);
            __builder.CloseComponent();
            __builder.AddMarkupContent(10, " ");
            __builder.OpenElement(11, "link");
            __builder.AddAttribute(12, "rel", "stylesheet");
            __builder.AddAttribute(13, "href",
#nullable restore
#line 12 "D:\phpwww\quavevik\Components\App.razor"
                            Assets["app.css"] + "?v=" + cssVer

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(14, " ");
            __builder.OpenElement(15, "link");
            __builder.AddAttribute(16, "rel", "stylesheet");
            __builder.AddAttribute(17, "href",
#nullable restore
#line 13 "D:\phpwww\quavevik\Components\App.razor"
                            Assets["quavevik.styles.css"]

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(18, " ");
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.ImportMap>(19);
            __builder.CloseComponent();
            __builder.AddMarkupContent(20, " \n    ");
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.HeadOutlet>(21);
            __builder.AddComponentRenderMode(
#nullable restore
#line 15 "D:\phpwww\quavevik\Components\App.razor"
                                     InteractiveServer

#line default
#line hidden
#nullable disable
            );
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(22, "\n\n");
            __builder.OpenElement(23, "body");
            __builder.AddAttribute(24, "class",
#nullable restore
#line 18 "D:\phpwww\quavevik\Components\App.razor"
                  _bgBodyClass

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(25, "style",
#nullable restore
#line 18 "D:\phpwww\quavevik\Components\App.razor"
                                    _bgBodyStyle

#line default
#line hidden
#nullable disable
            );
            __builder.OpenElement(26, "style");
            __builder.AddAttribute(27, "id", "faka-theme");
            __builder.AddContent(28,
#nullable restore
#line 20 "D:\phpwww\quavevik\Components\App.razor"
                              (MarkupString)_themeCss

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "\n    ");
            __builder.OpenComponent<global::quavevik.Components.Routes>(30);
            __builder.AddComponentRenderMode(
#nullable restore
#line 21 "D:\phpwww\quavevik\Components\App.razor"
                                   InteractiveServer

#line default
#line hidden
#nullable disable
            );
            __builder.CloseComponent();
            __builder.AddMarkupContent(31, "\n    ");
            __builder.AddMarkupContent(32, "<div id=\"components-reconnect-modal\" class=\"reconnect-fixed\"><div class=\"reconnect-tip\">连接已断开，请刷新页面重试</div></div>\n    ");
            __builder.OpenElement(33, "script");
            __builder.AddAttribute(34, "src",
#nullable restore
#line 23 "D:\phpwww\quavevik\Components\App.razor"
                            Assets["_framework/blazor.web.js"]

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(35, "\n    ");
            __builder.AddMarkupContent(36, "<script>\n        // 读取登录页隐藏域中的预渲染 IP（交互电路阶段无 HttpContext，需从保留的 DOM 回读）\n        window.quavevikGetLoginIp = function () {\n            var el = document.getElementById(\'login-ip\');\n            return el ? el.value : \'\';\n        };\n\n        // 全局底图即时预览：与 App.razor 服务端注入保持同一套 body class 与 CSS 变量\n        // image=图片路径（空表示无图）；enabled=底图开关；transparent=组件透明化开关；alphaPct=组件不透明度(20-100)\n        window.quavevikApplyBg = function (image, enabled, transparent, alphaPct) {\n            var b = document.body;\n            if (image && enabled) {\n                b.style.setProperty(\'--faka-bg-image\', \'url(\"\' + image + \'\")\');\n                b.classList.add(\'bg-custom\');\n            } else {\n                b.classList.remove(\'bg-custom\');\n                b.style.removeProperty(\'--faka-bg-image\');\n            }\n            if (image && enabled && transparent) {\n                b.style.setProperty(\'--panel-alpha-pct\', alphaPct + \'%\');\n                b.classList.add(\'bg-transparent\');\n            } else {\n                b.classList.remove(\'bg-transparent\');\n                b.style.removeProperty(\'--panel-alpha-pct\');\n            }\n        };\n    </script>");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private SettingService _settings { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private SiteBackgroundService _backgroundSvc { get; set; } = default!;

        private string siteIcon = "data:image/svg+xml,%3Csvg%20xmlns='http://www.w3.org/2000/svg'%20viewBox='0%200%2064%2064'%3E%3Cdefs%3E%3ClinearGradient%20id='g'%20x1='0'%20y1='0'%20x2='1'%20y2='1'%3E%3Cstop%20offset='0'%20stop-color='%234285f4'/%3E%3Cstop%20offset='1'%20stop-color='%231a73e8'/%3E%3C/linearGradient%3E%3C/defs%3E%3Crect%20width='64'%20height='64'%20rx='16'%20fill='url(%23g)'/%3E%3Ctext%20x='32'%20y='41'%20font-size='24'%20font-weight='700'%20fill='%23fff'%20text-anchor='middle'%20font-family='PingFang%20SC,%20Microsoft%20YaHei,%20sans-serif'%3E%E9%B2%A4%E9%94%A6%3C/text%3E%3C/svg%3E";
        private string _themeCss = "/* ============================================================\n   模板 1 · 阳光橙（系统默认主题）\n   暖白背景 + 白色卡片 + 阳光橙主色\n   修改下方变量即可全局调整外观\n   ============================================================ */\n\n:root {\n    --primary: #ff7a18;\n    --primary-dark: #ea580c;\n    --primary-light: #fff1e3;\n    --bg: #ffffff;\n    --card-bg: #fff;\n    --text: #2b2118;\n    --text-secondary: #6b5d4f;\n    --text-muted: #a6998a;\n    --border: #f0ddc9;\n    --border-light: #f5e9da;\n    --radius: 16px;\n    --radius-sm: 12px;\n    --radius-lg: 28px;\n}\n\n/* 页面背景：暖白 */\nbody::before { background: #fffaf4; }\n\n/* 顶栏与页脚 */\n.site-header { background: #fff; border-bottom: 1px solid var(--border-light); box-shadow: 0 1px 4px rgba(255,122,24,0.06); }\n.site-footer { background: #fff; border-top: 1px solid var(--border-light); }\n\n/* 商品封面：暖橙底 */\n.product-cover, .detail-cover { background: #fff3e6; }\n.cover-placeholder { color: #ea580c; }\n\n/* 卡片：白底 + 暖橙柔影 */\n.product-card, .detail-desc, .buy-card, .pay-card, .result-card, .query-card,\n.announce-card, .stat-card, .quick-card, .table-wrap, .form-card,\n.admin-deny-inner, .install-card, .popup-box, .empty-box, .theme-card {\n    background: #fff;\n    border-color: var(--border-light);\n    box-shadow: 0 2px 10px rgba(255,122,24,0.07);\n}\n.product-card:hover { border-color: rgba(255,122,24,0.45); box-shadow: 0 10px 30px rgba(255,122,24,0.14); }\n\n/* 公告栏 / 数据卡图标 */\n.notice-bar { background: #fff6ec; border-color: var(--border-light); }\n.stat-icon { background: var(--primary-light); }\n\n/* 聚焦光晕 / 按钮悬浮阴影改橙 */\n.text-input:focus { border-color: var(--primary); box-shadow: 0 0 0 3px rgba(255,122,24,0.15); }\n.btn-buy:hover:not(:disabled), .btn-pay:hover:not(:disabled), .btn-query:hover,\n.btn-primary:hover:not(:disabled), .btn-copy:hover, .btn-confirm-refresh:hover {\n    box-shadow: 0 4px 12px rgba(255,122,24,0.3);\n}\n\n/* 表格：暖橙表头与行悬浮 */\n.admin-table th { background: #fff6ec; }\n.admin-table tbody tr:hover { background: rgba(255,122,24,0.05); }\n.row-expanded { background: #ffedd9 !important; }\n\n/* USDT 收款面板 */\n.usdt-panel { background: #fff6ec; border-color: #ffd9ad; }\n.usdt-head { color: var(--primary-dark); }\n\n/* 登录侧栏渐变转橙 / 后台侧栏深橙棕 */\n.login-side { background: linear-gradient(160deg, rgba(255,122,24,0.95), rgba(234,88,12,0.95)); }\n.admin-sidebar { background: #7c2d12; }\n\n/* 成功色块 / 信任图标 */\n.confirm-icon, .result-icon, .install-done-icon, .trust-icon { background: #fff4e8; }";
        private string _bgBodyClass = "";
        private string _bgBodyStyle = "";
        private static readonly string cssVer = GetCssVer();

        // app.css 的最后修改时间作为缓存版本号，读取失败时回退为 "1"
        private static string GetCssVer()
        {
            try
            {
                var path = System.IO.Path.Combine(AppContext.BaseDirectory, "wwwroot", "app.css");
                if (!System.IO.File.Exists(path)) return "1";
                return new DateTimeOffset(System.IO.File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds().ToString();
            }
            catch
            {
                return "1";
            }
        }

        protected override void OnInitialized()
        {
            try
            {
                siteIcon = SiteDefaults.Resolve(_settings.Get("site_icon", ""));
                _themeCss = ThemeService.ActiveCss(_settings);
                var (bodyClass, bodyStyle) = _backgroundSvc.BuildBodyAttrs();
                _bgBodyClass = bodyClass;
                _bgBodyStyle = bodyStyle;
            }
            catch { }
        }
    }
}
#pragma warning restore 1591
