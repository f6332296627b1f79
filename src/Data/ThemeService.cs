/*
 * Holds three built-in stylesheets as constant strings and chooses which one the user-facing pages
 * get. Each stylesheet redefines the shared :root variables such as --primary, --bg and --text,
 * then restyles the same groups of selectors: header, cards, inputs, tables and sidebar. Theme ids
 * 1 to 3 map to settings keys built by CssKey and NameKey, with DefaultName and DefaultCss as
 * fallbacks; any id other than 2 or 3 falls through to the orange defaults. ActiveId reads the
 * chosen id, and ActiveCss returns that theme's stored CSS or its default, ready to be placed in a
 * style element. The class is static and keeps no state, so callers pass a SettingService on every
 * call.
 */
using System;

namespace quavevik.Data
{
    /// <summary>
    /// 用户端模板（主题）服务：管理/渲染 3 个可编辑样式模板。
    ///   模板 1 = 阳光橙（系统默认）
    ///   模板 2 = 暗夜蓝
    ///   模板 3 = 清新绿
    /// 每个模板的 CSS 存储在 app_settings 表中（键：theme_{id}_css），管理员可在
    ///   后台「模板设置」页随时编辑。
    /// 当前启用的模板由 theme_active 决定，取出对应 CSS 注入内联 style，
    /// 从而覆盖 app.css 的默认主题。
    /// </summary>
    public static class ThemeService
    {
        /// <summary>模板数量</summary>
        public const int TemplateCount = 3;

        /// <summary>当前启用模板的设置键（1..3）</summary>
        public const string ActiveKey = "theme_active";

        // ===== 模板 1：阳光橙（默认） =====
        public const string OrangeCss = "/* ============================================================\n" +
"   模板 1 · 阳光橙（系统默认主题）\n" +
"   暖白背景 + 白色卡片 + 阳光橙主色\n" +
"   修改下方变量即可全局调整外观\n" +
"   ============================================================ */\n" +
"\n" +
":root {\n" +
"    --primary: #ff7a18;\n" +
"    --primary-dark: #ea580c;\n" +
"    --primary-light: #fff1e3;\n" +
"    --bg: #ffffff;\n" +
"    --card-bg: #fff;\n" +
"    --text: #2b2118;\n" +
"    --text-secondary: #6b5d4f;\n" +
"    --text-muted: #a6998a;\n" +
"    --border: #f0ddc9;\n" +
"    --border-light: #f5e9da;\n" +
"    --radius: 16px;\n" +
"    --radius-sm: 12px;\n" +
"    --radius-lg: 28px;\n" +
"}\n" +
"\n" +
"/* 页面背景：暖白 */\n" +
"body::before { background: #fffaf4; }\n" +
"\n" +
"/* 顶栏与页脚 */\n" +
".site-header { background: #fff; border-bottom: 1px solid var(--border-light); box-shadow: 0 1px 4px rgba(255,122,24,0.06); }\n" +
".site-footer { background: #fff; border-top: 1px solid var(--border-light); }\n" +
"\n" +
"/* 商品封面：暖橙底 */\n" +
".product-cover, .detail-cover { background: #fff3e6; }\n" +
".cover-placeholder { color: #ea580c; }\n" +
"\n" +
"/* 卡片：白底 + 暖橙柔影 */\n" +
".product-card, .detail-desc, .buy-card, .pay-card, .result-card, .query-card,\n" +
".announce-card, .stat-card, .quick-card, .table-wrap, .form-card,\n" +
".admin-deny-inner, .install-card, .popup-box, .empty-box, .theme-card {\n" +
"    background: #fff;\n" +
"    border-color: var(--border-light);\n" +
"    box-shadow: 0 2px 10px rgba(255,122,24,0.07);\n" +
"}\n" +
".product-card:hover { border-color: rgba(255,122,24,0.45); box-shadow: 0 10px 30px rgba(255,122,24,0.14); }\n" +
"\n" +
"/* 公告栏 / 数据卡图标 */\n" +
".notice-bar { background: #fff6ec; border-color: var(--border-light); }\n" +
".stat-icon { background: var(--primary-light); }\n" +
"\n" +
"/* 聚焦光晕 / 按钮悬浮阴影改橙 */\n" +
".text-input:focus { border-color: var(--primary); box-shadow: 0 0 0 3px rgba(255,122,24,0.15); }\n" +
".btn-buy:hover:not(:disabled), .btn-pay:hover:not(:disabled), .btn-query:hover,\n" +
".btn-primary:hover:not(:disabled), .btn-copy:hover, .btn-confirm-refresh:hover {\n" +
"    box-shadow: 0 4px 12px rgba(255,122,24,0.3);\n" +
"}\n" +
"\n" +
"/* 表格：暖橙表头与行悬浮 */\n" +
".admin-table th { background: #fff6ec; }\n" +
".admin-table tbody tr:hover { background: rgba(255,122,24,0.05); }\n" +
".row-expanded { background: #ffedd9 !important; }\n" +
"\n" +
"/* USDT 收款面板 */\n" +
".usdt-panel { background: #fff6ec; border-color: #ffd9ad; }\n" +
".usdt-head { color: var(--primary-dark); }\n" +
"\n" +
"/* 登录侧栏渐变转橙 / 后台侧栏深橙棕 */\n" +
".login-side { background: linear-gradient(160deg, rgba(255,122,24,0.95), rgba(234,88,12,0.95)); }\n" +
".admin-sidebar { background: #7c2d12; }\n" +
"\n" +
"/* 成功色块 / 信任图标 */\n" +
".confirm-icon, .result-icon, .install-done-icon, .trust-icon { background: #fff4e8; }";

        // ===== 模板 2：暗夜蓝 =====
        public const string DarkCss = "/* ============================================================\n" +
"   模板 2 · 暗夜蓝\n" +
"   深蓝黑背景 + 深色卡片 + 亮蓝主色 + 极光光斑\n" +
"   修改下方变量与选择器即可调整外观\n" +
"   ============================================================ */\n" +
"\n" +
":root {\n" +
"    --primary: #60a5fa;\n" +
"    --primary-dark: #3b82f6;\n" +
"    --primary-light: rgba(96, 165, 250, 0.16);\n" +
"    --bg: #0b1220;\n" +
"    --card-bg: #151d30;\n" +
"    --text: #e8edf7;\n" +
"    --text-secondary: #aab6cb;\n" +
"    --text-muted: #64748b;\n" +
"    --border: #2a3650;\n" +
"    --border-light: #1e2a42;\n" +
"    --radius: 16px;\n" +
"    --radius-sm: 12px;\n" +
"    --radius-lg: 28px;\n" +
"}\n" +
"\n" +
"/* 页面背景与极光光斑 */\n" +
"html, body { color: var(--text); }\n" +
"body::before { background: #0b1220; }\n" +
"body::after { background: radial-gradient(circle, rgba(96,165,250,0.12), transparent 70%); }\n" +
"html::after { background: radial-gradient(circle, rgba(139,92,246,0.10), transparent 70%); }\n" +
"\n" +
"/* 顶栏 / 页脚 */\n" +
".site-header { background: rgba(17, 25, 44, 0.92); border-bottom: 1px solid var(--border-light); box-shadow: 0 1px 4px rgba(0,0,0,0.35); }\n" +
".site-footer { background: #101828; border-top: 1px solid var(--border-light); }\n" +
".header-sep { background: var(--border); }\n" +
"\n" +
"/* 商品封面：深蓝底（!important 覆盖页面内联样式） */\n" +
".product-cover, .detail-cover { background: #16213a; }\n" +
".cover-placeholder { background: #16213a !important; color: #60a5fa; }\n" +
"\n" +
"/* 卡片全局覆盖 */\n" +
".product-card, .detail-desc, .buy-card, .pay-card, .result-card, .query-card,\n" +
".announce-card, .stat-card, .quick-card, .table-wrap, .form-card,\n" +
".admin-deny-inner, .install-card, .popup-box, .empty-box, .theme-card {\n" +
"    background: #151d30;\n" +
"    border-color: var(--border-light);\n" +
"    box-shadow: 0 1px 4px rgba(0,0,0,0.35);\n" +
"}\n" +
".product-card:hover { border-color: var(--border); box-shadow: 0 8px 28px rgba(0,0,0,0.45); }\n" +
"\n" +
"/* 输入框 / 按钮 / 数量选择 / 支付选项 */\n" +
".text-input, select.text-input, .qty-btn, .qty-input, .pay-option,\n" +
".btn-back, .btn-sm, .pager-size, .icon-preview, .entry-preview, .captcha-img {\n" +
"    background: #101828;\n" +
"    border-color: var(--border);\n" +
"    color: var(--text);\n" +
"}\n" +
".text-input:focus { background: #101828; border-color: var(--primary); box-shadow: 0 0 0 3px rgba(96,165,250,0.18); }\n" +
".qty-btn:hover { background: rgba(96,165,250,0.16); }\n" +
".pay-option.selected { background: rgba(96,165,250,0.14); }\n" +
"\n" +
"/* 卡密框 / 浅灰区域 */\n" +
".card-box, .detail-row td, .card-cell .card-content, .cell-cover { background: #101828; }\n" +
".card-box-head { background: #1a2438; }\n" +
".card-content { color: var(--text-secondary); }\n" +
"\n" +
"/* 表格 */\n" +
".admin-table th { background: #1a2438; border-bottom: 1px solid var(--border); }\n" +
".admin-table td { border-bottom-color: var(--border-light); }\n" +
".admin-table tbody tr:hover { background: rgba(96,165,250,0.06); }\n" +
".row-expanded { background: rgba(96,165,250,0.18) !important; }\n" +
"\n" +
"/* USDT 收款面板 */\n" +
".usdt-panel { background: rgba(96,165,250,0.10); border-color: #2a3650; }\n" +
".usdt-qr { background: #fff; }\n" +
"\n" +
"/* 提示框 */\n" +
".alert-error { background: rgba(220,38,38,0.12); border-color: rgba(220,38,38,0.35); color: #fca5a5; }\n" +
".alert-success { background: rgba(22,163,74,0.12); border-color: rgba(22,163,74,0.35); color: #86efac; }\n" +
"\n" +
"/* 确认流程 / 结果图标 */\n" +
".step-dot { background: #1a2438; border-color: var(--border); }\n" +
".confirm-icon, .result-icon { background: rgba(22,163,74,0.16); }\n" +
"\n" +
"/* 弹窗 */\n" +
".popup-overlay { background: rgba(0,0,0,0.62); }\n" +
".popup-head { border-bottom-color: var(--border-light); }\n" +
".popup-close { background: #1a2438; color: #aab6cb; }\n" +
".popup-close:hover { background: #2a3650; color: #fff; }\n" +
"\n" +
"/* 登录页 / 安装页 */\n" +
".admin-login-bg { background: #0b1220; }\n" +
".login-shell { background: #151d30; border-color: var(--border); }\n" +
".login-title { color: var(--text); }\n" +
".login-sub, .login-tip, .login-back, .login-foot { color: var(--text-muted); }\n" +
".install-card .btn-primary { background: #101828 !important; border-color: var(--border) !important; color: var(--text) !important; }\n" +
"\n" +
"/* 后台侧栏微调 */\n" +
".admin-sidebar { background: #0d1526; }\n" +
"\n" +
"/* 空状态 */\n" +
".notice-bar { border-color: var(--border-light); background: transparent; }\n" +
"\n" +
"/* 重连提示 */\n" +
".reconnect-tip { background: #151d30; color: var(--text); }";

        // ===== 模板 3：清新绿 =====
        public const string GreenCss = "/* ============================================================\n" +
"   模板 3 · 清新绿\n" +
"   薄荷浅绿背景 + 白色卡片 + 翡翠绿主色\n" +
"   修改下方变量与选择器即可调整外观\n" +
"   ============================================================ */\n" +
"\n" +
":root {\n" +
"    --primary: #10b981;\n" +
"    --primary-dark: #059669;\n" +
"    --primary-light: #d1fae5;\n" +
"    --bg: #ffffff;\n" +
"    --card-bg: #fff;\n" +
"    --text: #1f2937;\n" +
"    --text-secondary: #4b5563;\n" +
"    --text-muted: #9ca3af;\n" +
"    --border: #d1d5db;\n" +
"    --border-light: #e5e7eb;\n" +
"    --radius: 18px;\n" +
"    --radius-sm: 12px;\n" +
"    --radius-lg: 28px;\n" +
"}\n" +
"\n" +
"/* 页面背景：薄荷浅绿 + 淡绿光斑 */\n" +
"body::before { background: #f2fbf7; }\n" +
"body::after { background: radial-gradient(circle, rgba(16,185,129,0.08), transparent 70%); }\n" +
"html::after { background: radial-gradient(circle, rgba(5,150,105,0.06), transparent 70%); }\n" +
"\n" +
"/* 顶栏与页脚 */\n" +
".site-header { background: rgba(255,255,255,0.94); border-bottom: 1px solid var(--border-light); box-shadow: 0 1px 4px rgba(16,185,129,0.06); }\n" +
".site-footer { background: #fff; border-top: 1px solid var(--border-light); }\n" +
"\n" +
"/* 商品封面：薄荷绿底（!important 覆盖页面内联样式） */\n" +
".product-cover, .detail-cover { background: #e6f7f0; }\n" +
".cover-placeholder { background: #e6f7f0 !important; color: #059669; }\n" +
"\n" +
"/* 卡片：白底 + 淡绿柔影 */\n" +
".product-card, .detail-desc, .buy-card, .pay-card, .result-card, .query-card,\n" +
".announce-card, .stat-card, .quick-card, .table-wrap, .form-card,\n" +
".admin-deny-inner, .install-card, .popup-box, .empty-box, .theme-card {\n" +
"    background: #fff;\n" +
"    border-color: var(--border-light);\n" +
"    box-shadow: 0 2px 10px rgba(16,185,129,0.06);\n" +
"}\n" +
".product-card:hover { border-color: rgba(16,185,129,0.45); box-shadow: 0 10px 30px rgba(16,185,129,0.12); }\n" +
"\n" +
"/* 聚焦光晕 / 按钮悬浮阴影改绿 */\n" +
".text-input:focus { border-color: var(--primary); box-shadow: 0 0 0 3px rgba(16,185,129,0.14); }\n" +
".btn-buy:hover:not(:disabled), .btn-pay:hover:not(:disabled), .btn-query:hover,\n" +
".btn-primary:hover:not(:disabled), .btn-copy:hover, .btn-confirm-refresh:hover {\n" +
"    box-shadow: 0 4px 12px rgba(16,185,129,0.3);\n" +
"}\n" +
"\n" +
"/* 表格：淡绿表头与行悬浮 */\n" +
".admin-table th { background: #f0fdf4; }\n" +
".admin-table tbody tr:hover { background: rgba(16,185,129,0.05); }\n" +
".row-expanded { background: rgba(16,185,129,0.14) !important; }\n" +
"\n" +
"/* 登录侧栏渐变转绿 / 后台侧栏深绿 */\n" +
".login-side { background: linear-gradient(160deg, rgba(16,185,129,0.94), rgba(5,150,105,0.94)); }\n" +
".admin-sidebar { background: #064e3b; }\n" +
"\n" +
"/* 成功色块 / 信任图标 */\n" +
".confirm-icon, .result-icon, .install-done-icon, .trust-icon { background: #ecfdf5; }\n" +
"\n" +
"/* 数量按钮悬浮 */\n" +
".qty-btn:hover { background: var(--primary-light); }";

        /// <summary>模板 CSS 设置键</summary>
        public static string CssKey(int id) => $"theme_{id}_css";

        /// <summary>模板名称设置键</summary>
        public static string NameKey(int id) => $"theme_{id}_name";

        /// <summary>返回模板的默认名称</summary>
        public static string DefaultName(int id) => id switch
        {
            2 => "暗夜蓝",
            3 => "清新绿",
            _ => "阳光橙"
        };

        /// <summary>返回模板的默认 CSS</summary>
        public static string DefaultCss(int id) => id switch
        {
            2 => DarkCss,
            3 => GreenCss,
            _ => OrangeCss
        };

        /// <summary>当前启用模板 ID（1..3，非法时回退 1）</summary>
        public static int ActiveId(SettingService settings)
        {
            // The default "1" means that with no stored choice the orange theme is active.
            var v = settings.Get(ActiveKey, "1");
            // Anything outside 1..TemplateCount falls back to 1, so "0", "4", "" or "abc" all
            // select the orange theme and the returned id always has a matching key and default.
            if (!int.TryParse(v, out var id) || id < 1 || id > TemplateCount) return 1;
            return id;
        }

        /// <summary>
        /// 获取当前启用模板的完整 CSS（注入到 style 标签中，覆盖 app.css 默认值）。
        /// 若模板 CSS 为空则回退该模板的默认 CSS。
        /// </summary>
        public static string ActiveCss(SettingService settings)
        {
            // Any exception while reading settings returns the orange stylesheet instead of
            // propagating into page rendering.
            try
            {
                // The id is within 1..3 here, so the key read next is theme_1_css, theme_2_css or
                // theme_3_css.
                var id = ActiveId(settings);
                // A missing row gives an empty string, which takes the fallback on the next line
                // just like a stored blank.
                var css = settings.Get(CssKey(id), "");
                // Blank or whitespace-only stored CSS falls back to the built-in stylesheet of the
                // same id, e.g. an empty theme_2_css gives DarkCss; the built-in strings are
                // returned without the replacement below.
                if (string.IsNullOrWhiteSpace(css)) return DefaultCss(id);
                // Every </style>, matched in any letter case, is rewritten as <\/style>, so an
                // exact closing tag typed into the stored CSS does not end the style element the
                // CSS is injected into; e.g. "a{}</STYLE>b" comes back as "a{}<\/style>b", with
                // the replacement always in lowercase.
                return css.Replace("</style>", @"<\/style>", StringComparison.OrdinalIgnoreCase);
            }
            catch { return OrangeCss; }
        }
    }
}
