namespace quavevik.Components
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using quavevik.Data;
    using static Microsoft.AspNetCore.Components.Web.RenderMode;

    public class App : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
            builder.OpenElement(1, "html");
            builder.AddAttribute(2, "lang", "zh-CN");
            builder.OpenElement(3, "head");
            builder.AddMarkupContent(4, "<meta charset=\"utf-8\">\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n    <base href=\"/\">\n    ");
            builder.OpenElement(5, "link");
            builder.AddAttribute(6, "rel", "icon");
            builder.AddAttribute(7, "href", siteIcon);
            builder.CloseElement();
            builder.AddMarkupContent(8, " ");
            builder.OpenComponent<ResourcePreloader>(9);
            builder.CloseComponent();
            builder.AddMarkupContent(10, " ");
            builder.OpenElement(11, "link");
            builder.AddAttribute(12, "rel", "stylesheet");
            builder.AddAttribute(13, "href", Assets["app.css"] + "?v=" + cssVer);
            builder.CloseElement();
            builder.AddMarkupContent(14, " ");
            builder.OpenElement(15, "link");
            builder.AddAttribute(16, "rel", "stylesheet");
            builder.AddAttribute(17, "href", Assets["quavevik.styles.css"]);
            builder.CloseElement();
            builder.AddMarkupContent(18, " ");
            builder.OpenComponent<ImportMap>(19);
            builder.CloseComponent();
            builder.AddMarkupContent(20, " \n    ");
            builder.OpenComponent<HeadOutlet>(21);
            builder.AddComponentRenderMode(InteractiveServer);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n\n");
            builder.OpenElement(23, "body");
            builder.AddAttribute(24, "class", _bgBodyClass);
            builder.AddAttribute(25, "style", _bgBodyStyle);
            builder.OpenElement(26, "style");
            builder.AddAttribute(27, "id", "faka-theme");
            builder.AddContent(28, (MarkupString)_themeCss);
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n    ");
            builder.OpenComponent<Routes>(30);
            builder.AddComponentRenderMode(InteractiveServer);
            builder.CloseComponent();
            builder.AddMarkupContent(31, "\n    ");
            builder.AddMarkupContent(32, "<div id=\"components-reconnect-modal\" class=\"reconnect-fixed\"><div class=\"reconnect-tip\">连接已断开，请刷新页面重试</div></div>\n    ");
            builder.OpenElement(33, "script");
            builder.AddAttribute(34, "src", Assets["_framework/blazor.web.js"]);
            builder.CloseElement();
            builder.AddMarkupContent(35, "\n    ");
            builder.AddMarkupContent(36, "<script>\n        // 读取登录页隐藏域中的预渲染 IP（交互电路阶段无 HttpContext，需从保留的 DOM 回读）\n        window.quavevikGetLoginIp = function () {\n            var el = document.getElementById(\'login-ip\');\n            return el ? el.value : \'\';\n        };\n\n        // 全局底图即时预览：与 App.razor 服务端注入保持同一套 body class 与 CSS 变量\n        // image=图片路径（空表示无图）；enabled=底图开关；transparent=组件透明化开关；alphaPct=组件不透明度(20-100)\n        window.quavevikApplyBg = function (image, enabled, transparent, alphaPct) {\n            var b = document.body;\n            if (image && enabled) {\n                b.style.setProperty(\'--faka-bg-image\', \'url(\"\' + image + \'\")\');\n                b.classList.add(\'bg-custom\');\n            } else {\n                b.classList.remove(\'bg-custom\');\n                b.style.removeProperty(\'--faka-bg-image\');\n            }\n            if (image && enabled && transparent) {\n                b.style.setProperty(\'--panel-alpha-pct\', alphaPct + \'%\');\n                b.classList.add(\'bg-transparent\');\n            } else {\n                b.classList.remove(\'bg-transparent\');\n                b.style.removeProperty(\'--panel-alpha-pct\');\n            }\n        };\n    </script>");
            builder.CloseElement();
            builder.CloseElement();
        }
        [Inject] private SettingService _settings { get; set; } = default!;
        [Inject] private SiteBackgroundService _backgroundSvc { get; set; } = default!;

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
