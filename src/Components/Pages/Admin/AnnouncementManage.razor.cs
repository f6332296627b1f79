/*
 * Runs the admin page for announcements and the home-page popup, building its markup by hand in
 * BuildRenderTree. Two-way binders copy what is typed into private fields on each input or change
 * event. The buttons call SavePopup, Add, ToggleShow or Delete. OnInitialized loads the four popup
 * settings and the announcement list once. Each list-changing handler calls the service and then
 * Reload, so the table is always refetched from the store rather than patched locally. The popup
 * settings are read and written under the keys popup_title, popup_content, popup_enabled and
 * popup_interval, and each handler must use the same key string.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using quavevik.Components.Layout;
using quavevik.Data;

namespace quavevik.Components.Pages.Admin
{
    /// <summary>
    /// The Route attribute makes this class the page for that URL, and the Layout attribute wraps
    /// it in AdminLayout.
    /// </summary>
    [Layout(typeof(AdminLayout))]
    [Route("/admin/announcements")]
    public class AnnouncementManage : ComponentBase
    {
        /// <summary>
        /// Injected properties are set by the framework before OnInitialized runs, so the null!
        /// initialisers are never observed by the handlers.
        /// </summary>
        [Inject] private AnnouncementService Announcements { get; set; } = null!;
        [Inject] private SettingService Settings { get; set; } = null!;
        [Inject] private IJSRuntime JS { get; set; } = null!;
        /// <summary>
        /// Snapshot of the stored announcements. Reload replaces it as a whole, and every table row
        /// is rendered from it.
        /// </summary>
        private List<Announcement> list = new();
        /// <summary>
        /// Backing field for the publish form. It is cleared only after a successful Add, so
        /// rejected input stays in the box.
        /// </summary>
        private string title = "";
        private string content = "";
        private string popupTitle = "";
        private string popupContent = "";
        private bool popupEnabled;
        /// <summary>
        /// Kept as raw text so the number input can hold whatever was typed. It becomes an integer
        /// only inside SavePopup.
        /// </summary>
        private string popupInterval = "0";
        /// <summary>
        /// While empty, the green status span is not rendered. SavePopup is the only place that
        /// sets it.
        /// </summary>
        private string popupMsg = "";

        /// <summary>
        /// Sequence numbers are fixed literals tied to source position, and Blazor's diff matches
        /// frames across renders by them. New elements need their own unused literals. Numbers
        /// computed at run time would break that matching.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // PageTitle receives its text through a ChildContent render fragment, the same form
            // Razor would generate for nested content.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(2, "公告管理 - 管理后台")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");

            // 页面标题
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "admin-head");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "card-title-row");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "title-icon");
            builder.OpenComponent<Icon>(10);
            builder.AddComponentParameter(11, "Name", "bell");
            builder.AddComponentParameter(12, "Size", 17);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n        ");
            builder.AddMarkupContent(14, "<h2 class=\"admin-page-title\">公告管理</h2>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n\n");

            // 首页弹窗公告
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "form-card");
            builder.AddMarkupContent(18, "<h3 class=\"form-card-title\">首页弹窗公告</h3>\n    ");
            builder.AddMarkupContent(19, "<p class=\"form-card-tip\">进入首页时弹出展示；内容留空或关闭则不弹窗</p>\n    ");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "form-group");
            builder.AddMarkupContent(22, "<label>弹窗标题</label>\n        ");
            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "class", "text-input");
            builder.AddAttribute(25, "type", "text");
            builder.AddAttribute(26, "placeholder", "如：系统维护通知");
            // The value attribute, the oninput binder and SetUpdatesAttributeName together form
            // the bind pattern. The renderer knows the browser changes value itself, so it keeps
            // the field and the element in step without overwriting typing.
            builder.AddAttribute(27, "value", BindConverter.FormatValue(popupTitle));
            builder.AddAttribute(28, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => popupTitle = v, popupTitle));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n    ");

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "form-group");
            builder.AddMarkupContent(32, "<label>弹窗内容</label>\n        ");
            builder.OpenElement(33, "textarea");
            builder.AddAttribute(34, "class", "text-input");
            builder.AddAttribute(35, "rows", "5");
            builder.AddAttribute(36, "placeholder", "请输入弹窗公告内容");
            builder.AddAttribute(37, "value", BindConverter.FormatValue(popupContent));
            builder.AddAttribute(38, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => popupContent = v, popupContent));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n    ");

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "form-group");
            builder.AddMarkupContent(42, "<label>显示间隔（分钟）</label>\n        ");
            builder.OpenElement(43, "input");
            builder.AddAttribute(44, "class", "text-input");
            builder.AddAttribute(45, "type", "number");
            builder.AddAttribute(46, "min", "0");
            builder.AddAttribute(47, "placeholder", "如：60（1小时）、1440（1天）；0 表示每次打开首页都显示");
            builder.AddAttribute(48, "value", BindConverter.FormatValue(popupInterval, CultureInfo.InvariantCulture));
            // The binder stores the browser's string unchanged. A value like "-5" or "abc" reaches
            // popupInterval and is only checked on save.
            builder.AddAttribute(49, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => popupInterval = v, popupInterval, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n    ");

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "form-actions");
            builder.OpenElement(53, "label");
            builder.AddAttribute(54, "class", "switch-label");
            builder.AddAttribute(55, "style", "margin-right:14px;");
            builder.OpenElement(56, "input");
            builder.AddAttribute(57, "type", "checkbox");
            builder.AddAttribute(58, "checked", BindConverter.FormatValue(popupEnabled));
            // The checkbox binds through onchange and the checked attribute, so popupEnabled flips
            // when the box is clicked rather than on every keystroke.
            builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => popupEnabled = v, popupEnabled));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n            <span class=\"pay-switch-dot\" style=\"--dot:var(--primary)\"></span>\n            ");
            builder.AddMarkupContent(61, "<span>启用弹窗</span>");
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n        ");
            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "class", "btn-primary");
            // SavePopup is synchronous. EventCallback re-renders the component after it returns,
            // which is how popupMsg appears.
            builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePopup));
            builder.AddMarkupContent(66, "保存弹窗公告");
            builder.CloseElement();
            // The message span is emitted only once SavePopup has run.
            if (!string.IsNullOrEmpty(popupMsg))
            {
                builder.OpenElement(67, "span");
                builder.AddAttribute(68, "style", "font-size:13px;color:#16a34a");
                builder.AddContent(69, popupMsg);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n\n");

            // 发布公告
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "form-card");
            builder.AddMarkupContent(73, "<h3 class=\"form-card-title\">发布公告</h3>\n    ");

            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "form-group");
            builder.AddMarkupContent(76, "<label>公告标题</label>\n        ");
            builder.OpenElement(77, "input");
            builder.AddAttribute(78, "class", "text-input");
            builder.AddAttribute(79, "type", "text");
            builder.AddAttribute(80, "placeholder", "请输入公告标题");
            builder.AddAttribute(81, "value", BindConverter.FormatValue(title));
            builder.AddAttribute(82, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => title = v, title));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(83, "\n    ");

            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "form-group");
            builder.AddMarkupContent(86, "<label>公告内容</label>\n        ");
            builder.OpenElement(87, "textarea");
            builder.AddAttribute(88, "class", "text-input");
            builder.AddAttribute(89, "rows", "4");
            builder.AddAttribute(90, "placeholder", "请输入公告内容");
            builder.AddAttribute(91, "value", BindConverter.FormatValue(content));
            builder.AddAttribute(92, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => content = v, content));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(93, "\n    ");

            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "form-actions");
            builder.OpenElement(96, "button");
            builder.AddAttribute(97, "class", "btn-primary");
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
            builder.AddMarkupContent(99, "发布");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // 公告列表
            if (list.Count == 0)
            {
                builder.AddMarkupContent(100, "<div class=\"empty-box\">暂无公告</div>");
                return;
            }

            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "table-wrap");
            builder.OpenElement(103, "table");
            builder.AddAttribute(104, "class", "admin-table");
            builder.AddMarkupContent(105, "<thead><tr><th>标题</th>\n                    <th>内容</th>\n                    <th>时间</th>\n                    <th>状态</th>\n                    <th>操作</th></tr></thead>\n            ");
            builder.OpenElement(106, "tbody");
            // Every row reuses sequence numbers 107 to 133. Blazor tells rows apart by their
            // position inside the tbody.
            foreach (var a in list)
            {
                builder.OpenElement(107, "tr");

                builder.OpenElement(108, "td");
                builder.AddContent(109, a.Title);
                builder.CloseElement();
                builder.AddMarkupContent(110, "\n                        ");

                builder.OpenElement(111, "td");
                builder.AddAttribute(112, "class", "desc-cell");
                builder.AddContent(113, a.Content);
                builder.CloseElement();
                builder.AddMarkupContent(114, "\n                        ");

                builder.OpenElement(115, "td");
                builder.AddAttribute(116, "class", "muted");
                // The custom format string gives a minute-precision timestamp of the form
                // year-month-day hour:minute.
                builder.AddContent(117, a.CreatedAt.ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(118, "\n                        ");

                builder.OpenElement(119, "td");
                if (a.IsShow)
                    builder.AddMarkupContent(120, "<span class=\"status-badge status-shipped\">展示中</span>");
                else
                    builder.AddMarkupContent(121, "<span class=\"status-badge status-cancelled\">隐藏</span>");
                builder.CloseElement();
                builder.AddMarkupContent(122, "\n                        ");

                builder.OpenElement(123, "td");
                builder.AddAttribute(124, "class", "op-cell");
                builder.OpenElement(125, "button");
                builder.AddAttribute(126, "class", "btn-sm");
                // The foreach variable is fresh on each pass, so each button's lambda captures its
                // own row's announcement.
                builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleShow(a)));
                // The button label names the action, which is the opposite of the current state.
                builder.AddContent(128, a.IsShow ? "隐藏" : "展示");
                builder.CloseElement();
                builder.AddMarkupContent(129, "\n                            ");
                builder.OpenElement(130, "button");
                builder.AddAttribute(131, "class", "btn-sm btn-danger");
                // Delete returns a Task. EventCallback awaits it before re-rendering, so the row
                // disappears only after the confirm and the deletion.
                builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(a.Id)));
                builder.AddMarkupContent(133, "删除");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// When a key has never been saved, the defaults given here fill the form. Only the exact
        /// string "1" counts as enabled, so any other stored value shows the box unchecked.
        /// </summary>
        protected override void OnInitialized()
        {
            popupTitle = Settings.Get("popup_title", "锦鲤发卡 · 欢迎光临");
            popupContent = Settings.Get("popup_content", "");
            popupEnabled = Settings.Get("popup_enabled", "0") == "1";
            popupInterval = Settings.Get("popup_interval", "0");
            Reload();
        }
        /// <summary>
        /// The list is fetched again in full. The caller's event completion then triggers the
        /// re-render that shows it.
        /// </summary>
        private void Reload() => list = Announcements.GetAll(false);
        private void Add()
        {
            // If either field is blank or whitespace-only, nothing is saved and no message is
            // shown; the typed text stays.
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(content)) return;
            // Both values are trimmed before storing. For example, "  Notice " is saved as
            // "Notice".
            Announcements.Add(title.Trim(), content.Trim());
            // The fields are cleared only after the service call returns, so an exception there
            // leaves the form as typed.
            title = "";
            content = "";
            Reload();
        }
        private void ToggleShow(Announcement a)
        {
            // The new state is the negation of this row's snapshot value. Reload then refetches,
            // so the badge and button label come from the stored value.
            Announcements.SetShow(a.Id, !a.IsShow);
            Reload();
        }
        /// <summary>
        /// Writes the popup title, content and enabled flag unconditionally. The interval is stored
        /// only when int.TryParse accepts it and it is not negative. TryParse allows surrounding
        /// spaces, a sign and leading zeros, so " 007" is stored as "7" and "+15" as "15".
        /// </summary>
        private void SavePopup()
        {
            // The title is trimmed, but the content is stored exactly as typed. Per the page tip,
            // empty content means no popup is shown.
            Settings.Set("popup_title", popupTitle.Trim());
            Settings.Set("popup_content", popupContent);
            // "1" and "0" match the check OnInitialized uses when reading the flag back.
            Settings.Set("popup_enabled", popupEnabled ? "1" : "0");
            // 弹窗间隔：不小于 0 的数字，0 表示每次刷新都弹
            if (int.TryParse(popupInterval, out int iv) && iv >= 0) Settings.Set("popup_interval", iv.ToString());
            else popupInterval = Settings.Get("popup_interval", "0");
            // The success message is set in every case, including when the interval was rejected.
            // For example, input "-5" or "abc" leaves the stored interval as it was and shows it
            // again in the field.
            popupMsg = "弹窗公告已保存";
        }
        /// <summary>
        /// Asks the browser's confirm dialog through JS interop. A cancel returns false and leaves
        /// both the store and the list untouched.
        /// </summary>
        private async Task Delete(int id)
        {
            if (!await JS.InvokeAsync<bool>("confirm", "确定删除该公告吗？")) return;
            // The row is removed by id, then Reload refetches so the table no longer shows it.
            Announcements.Delete(id);
            Reload();
        }
    }
}
