/*
 * Renders the storefront home page at the root route: a title and hero, an optional notice, a
 * category tab bar, a grid of product cards and an optional announcement popup. OnInitialized
 * reads the display settings and loads categories and products before the first render. Clicking a
 * category tab calls SelectCategory, which reloads the product list that BuildRenderTree draws.
 * The popup is decided only after the first render, because it reads a dismissal timestamp from
 * the browser's localStorage through JS interop. ClosePopup writes or clears that timestamp, so
 * later visits can be suppressed for popupInterval minutes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using quavevik.Data;

namespace quavevik.Components.Pages
{
    [Route("/")]
    public class Home : ComponentBase
    {
        /// <summary>
        /// Holds this literal only until OnInitialized replaces it with the site_name setting.
        /// </summary>
        private string siteName = "锦鲤发卡";
        private string notice = "";
        private List<Category> categories = new();
        private List<Product> products = new();
        private string popupTitle = "公告";
        /// <summary>
        /// Stays empty unless the popup_enabled setting is exactly "1", and empty content means the
        /// popup never opens.
        /// </summary>
        private string popupContent = "";
        /// <summary>
        /// Null stands for the "全部" tab, which then gets the "on" class, and it is passed as-is to
        /// Products.GetActive.
        /// </summary>
        private int? activeCategoryId;
        /// <summary>
        /// Minutes to hide the popup after a dismissal. A value of 0 or less, including an
        /// unparsable setting, shows the popup on every first render.
        /// </summary>
        private int popupInterval;
        /// <summary>
        /// Set to true only in OnAfterRenderAsync and back to false in ClosePopup.
        /// </summary>
        private bool showPopup;

        [Inject] private ProductService Products { get; set; } = default!;
        [Inject] private CategoryService CategoriesSvc { get; set; } = default!;
        [Inject] private SettingService Settings { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;

        /// <summary>
        /// Sequence numbers are fixed per call site, not per element, so inside the category and
        /// product loops the same numbers repeat for every item and the diff matches items by their
        /// order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // Gives PageTitle a child fragment, so the document title reads as siteName followed
            // by the fixed suffix.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, siteName);
                title.AddMarkupContent(3, " - 首页");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(4, "\r\n\r\n");

            // Hero banner
            builder.OpenElement(5, "section");
            builder.AddAttribute(6, "class", "hero");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "hero-body");
            builder.OpenElement(9, "h1");
            builder.AddAttribute(10, "class", "hero-title");
            builder.AddContent(11, siteName);
            builder.CloseElement();
            builder.AddMarkupContent(12, "\r\n        <div class=\"hero-rule\"></div>\r\n        ");
            builder.AddMarkupContent(13, "<p class=\"hero-sub\">全自动发货 · 付款秒到账 · 卡密即时发放</p>");
            builder.CloseElement();
            builder.CloseElement();

            // Notice bar
            if (!string.IsNullOrWhiteSpace(notice))
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "notice-bar");
                builder.AddMarkupContent(16, "<span class=\"notice-label\">公告</span>\r\n        ");
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "notice-text");
                // The MarkupString cast inserts the notice as raw HTML instead of encoded text, so
                // tags in the setting are rendered as tags.
                builder.AddContent(19, (MarkupString)notice);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Category navigation
            builder.OpenElement(20, "nav");
            builder.AddAttribute(21, "class", "cat-nav");

            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "type", "button");
            // Builds either "cat-link on" or "cat-link " with a trailing space; only the selected
            // tab carries "on".
            builder.AddAttribute(24, "class", "cat-link " + (activeCategoryId == null ? "on" : ""));
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCategory(null)));
            builder.AddMarkupContent(26, "全部");
            builder.CloseElement();

            foreach (var category in categories)
            {
                bool isActive = activeCategoryId == category.Id;
                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "type", "button");
                builder.AddAttribute(29, "class", "cat-link " + (isActive ? "on" : ""));
                // Each lambda captures its own loop iteration's category. EventCallback created
                // with this as receiver re-renders the component after SelectCategory replaces the
                // product list.
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCategory(category.Id)));
                builder.AddContent(31, category.Name);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Product list
            if (products.Count == 0)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "empty-box");
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "empty-icon");
                builder.OpenComponent<Icon>(36);
                builder.AddComponentParameter(37, "Name", "box");
                builder.AddComponentParameter(38, "Size", 22);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(39, "\r\n        ");
                builder.AddMarkupContent(40, "<p>该分类下暂无商品</p>");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "product-grid");
                foreach (var product in products)
                {
                    // The link uses the product code when it has one, otherwise the numeric id;
                    // for example, a blank Code with Id 42 gives "/product/42".
                    string slug = string.IsNullOrWhiteSpace(product.Code) ? product.Id.ToString() : product.Code;
                    // Any ShipType other than exactly "manual", including null, is shown with the
                    // automatic badge.
                    bool manualShip = product.ShipType == "manual";

                    builder.OpenElement(43, "a");
                    builder.AddAttribute(44, "class", "product-card");
                    builder.AddAttribute(45, "href", "/product/" + slug);

                    builder.OpenElement(46, "div");
                    builder.AddAttribute(47, "class", "product-cover");
                    // Products without a cover URL get a placeholder showing a single letter from
                    // GetCoverLetter instead of an img.
                    if (!string.IsNullOrWhiteSpace(product.Cover))
                    {
                        builder.OpenElement(48, "img");
                        builder.AddAttribute(49, "src", product.Cover);
                        builder.AddAttribute(50, "alt", product.Name);
                        builder.AddAttribute(51, "loading", "lazy");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(52, "div");
                        builder.AddAttribute(53, "class", "cover-placeholder");
                        builder.AddContent(54, GetCoverLetter(product.Name));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(55, "\r\n                ");

                    builder.OpenElement(56, "div");
                    builder.AddAttribute(57, "class", "product-body");
                    builder.OpenElement(58, "h3");
                    builder.AddAttribute(59, "class", "product-name");
                    builder.AddContent(60, product.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(61, "\r\n                    ");
                    builder.OpenElement(62, "p");
                    builder.AddAttribute(63, "class", "product-desc");
                    builder.AddContent(64, product.Description);
                    builder.CloseElement();
                    builder.AddMarkupContent(65, "\r\n                    ");

                    builder.OpenElement(66, "div");
                    builder.AddAttribute(67, "class", "product-foot");
                    builder.OpenElement(68, "span");
                    builder.AddAttribute(69, "class", "product-price");
                    builder.AddMarkupContent(70, "¥");
                    // The "0.##" format drops trailing zeros, so 12.50 shows as "12.5" and 10 as
                    // "10", using the current culture's decimal separator.
                    builder.AddContent(71, product.Price.ToString("0.##"));
                    builder.CloseElement();
                    builder.AddMarkupContent(72, "\r\n                        ");
                    builder.OpenElement(73, "span");
                    builder.AddAttribute(74, "class", "product-sold");
                    builder.AddMarkupContent(75, "已售 ");
                    builder.AddContent(76, product.SaleCount);
                    builder.CloseElement();
                    builder.AddMarkupContent(77, "\r\n                        ");
                    builder.OpenElement(78, "span");
                    builder.AddAttribute(79, "class", "product-stock");
                    builder.AddMarkupContent(80, "库存 ");
                    builder.AddContent(81, product.Stock);
                    builder.CloseElement();
                    builder.AddMarkupContent(82, "\r\n                        ");
                    builder.OpenElement(83, "span");
                    builder.AddAttribute(84, "class", "ship-badge " + (manualShip ? "manual" : "auto"));
                    builder.AddContent(85, manualShip ? "人工发货" : "自动发货");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Announcement popup
            if (showPopup)
            {
                builder.OpenElement(86, "div");
                builder.AddAttribute(87, "class", "popup-overlay");
                // Clicking the dimmed overlay outside the box closes the popup.
                builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePopup));
                builder.OpenElement(89, "div");
                builder.AddAttribute(90, "class", "popup-box");
                // Stops clicks inside the box from bubbling to the overlay. The × button's own
                // handler still runs first, so one click on it calls ClosePopup once.
                builder.AddEventStopPropagationAttribute(91, "onclick", true);

                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "popup-head");
                builder.OpenElement(94, "h3");
                builder.AddContent(95, popupTitle);
                builder.CloseElement();
                builder.AddMarkupContent(96, "\r\n                ");
                builder.OpenElement(97, "button");
                builder.AddAttribute(98, "class", "popup-close");
                builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePopup));
                builder.AddAttribute(100, "title", "关闭");
                builder.AddMarkupContent(101, "×");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(102, "\r\n            ");

                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "popup-body");
                // popupContent is also inserted as raw HTML.
                builder.AddContent(105, (MarkupString)popupContent);
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Runs before the first render, so the hero, tabs and grid already use the stored settings
        /// and data when they first appear.
        /// </summary>
        protected override void OnInitialized()
        {
            siteName = Settings.Get("site_name", "锦鲤发卡");
            notice = Settings.Get("site_notice", "");
            popupTitle = Settings.Get("popup_title", "锦鲤发卡 · 欢迎光临");
            popupContent = Settings.Get("popup_enabled", "0") == "1"
                ? Settings.Get("popup_content", "") : "";
            // When parsing fails, TryParse sets popupInterval to 0, which means the popup is shown
            // without any suppression.
            int.TryParse(Settings.Get("popup_interval", "0"), out popupInterval);

            categories = CategoriesSvc.GetActive();
            // activeCategoryId is still null here, so the first load asks for the unfiltered list.
            LoadProducts();
        }

        /// <summary>
        /// The popup check waits until after the first render because it needs JS interop. Later
        /// renders skip it, so the popup opens at most once per page load.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender && !string.IsNullOrWhiteSpace(popupContent))
            {
                if (popupInterval <= 0)
                {
                    showPopup = true;
                    // Changing showPopup inside an after-render hook does not redraw by itself, so
                    // StateHasChanged is needed for the popup to appear.
                    StateHasChanged();
                }
                else
                {
                    // Any interop failure or unreadable value falls through to showing the popup,
                    // so the popup is never suppressed by accident.
                    try
                    {
                        var raw = await JS.InvokeAsync<string?>("localStorage.getItem", "faka_popup_dismiss");
                        if (long.TryParse(raw, out long ts))
                        {
                            DateTime dismissedAt = BeijingTime.FromUnixTimeSeconds(ts);
                            // Example: with an interval of 30 and a dismissal 10 minutes ago, 10 <
                            // 30 returns early and no popup shows; after 45 minutes it shows
                            // again.
                            if ((BeijingTime.Now - dismissedAt) < TimeSpan.FromMinutes(popupInterval))
                                return;
                        }
                    }
                    catch { }
                    showPopup = true;
                    StateHasChanged();
                }
            }
        }

        /// <summary>
        /// Hides the popup and then records the dismissal in the browser, so OnAfterRenderAsync can
        /// suppress it on later visits within popupInterval.
        /// </summary>
        private async Task ClosePopup()
        {
            showPopup = false;
            if (popupInterval > 0)
            {
                try
                {
                    // The value is stored as Unix seconds in text form, which OnAfterRenderAsync
                    // parses back with long.TryParse.
                    long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    await JS.InvokeVoidAsync("localStorage.setItem", "faka_popup_dismiss", ts.ToString());
                }
                catch { }
            }
            else
            {
                try
                {
                    // With no interval in effect, any stale timestamp is removed, so it cannot
                    // suppress the popup if an interval is configured later.
                    await JS.InvokeVoidAsync("localStorage.removeItem", "faka_popup_dismiss");
                }
                catch { }
            }
        }

        private void LoadProducts()
        {
            // Replaces the whole list each time. The render code reads products directly, so an
            // empty result shows the empty-box message.
            products = Products.GetActive(activeCategoryId);
        }

        private void SelectCategory(int? id)
        {
            // The id is set before reloading, so both the tab highlight and the product grid
            // reflect the new choice in the same render.
            activeCategoryId = id;
            LoadProducts();
        }

        /// <summary>
        /// Gives the first non-blank character, upper-cased: "  apple" gives "A". A blank or null
        /// name gives "商".
        /// </summary>
        private static string GetCoverLetter(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "商";
            return name.Trim()[0].ToString().ToUpperInvariant();
        }
    }
}
