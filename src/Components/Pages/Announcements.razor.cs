/*
 * Renders the announcements page. OnInitialized reads the site name from settings and loads the
 * visible announcements once. BuildRenderTree then draws either an empty-state box or a list of
 * collapsible cards. The expanded set of announcement ids decides which cards are open: the render
 * pass reads it, and Toggle changes it when a card's header button is clicked, after which the
 * component re-renders.
 */
namespace quavevik.Components.Pages;

using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using quavevik.Data;

[Route("/announcements")]
public class Announcements : ComponentBase
{
    [Inject]
    private AnnouncementService AnnouncementSvc { get; set; } = default!;

    [Inject]
    private SettingService Settings { get; set; } = default!;

    /// <summary>
    /// Title shown until OnInitialized reads the site_name setting, and also the default passed to
    /// that lookup.
    /// </summary>
    private string siteName = "锦鲤发卡";
    private List<Announcement> list = new();
    /// <summary>
    /// Ids of the open cards, held per component instance, so a newly created page starts with
    /// every card closed except in the single-announcement case.
    /// </summary>
    private readonly HashSet<int> expanded = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "公告 - ");
            title.AddContent(3, siteName);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card-title-row page-head");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "title-icon");
        builder.OpenComponent<Icon>(9);
        builder.AddComponentParameter(10, "Name", "bell");
        builder.AddComponentParameter(11, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n    ");
        builder.AddMarkupContent(13, "<h2 class=\"page-title\">公告中心</h2>");
        builder.CloseElement();

        // With no announcements the empty-state box follows the header alone, and returning here
        // skips the list container entirely.
        if (list.Count == 0)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "empty-box");
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "empty-icon");
            builder.OpenComponent<Icon>(18);
            builder.AddComponentParameter(19, "Name", "bell");
            builder.AddComponentParameter(20, "Size", 22);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n        ");
            builder.AddMarkupContent(22, "<p>暂无公告</p>");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "announce-list");
        foreach (var item in list)
        {
            var isOpen = expanded.Contains(item.Id);

            builder.OpenElement(25, "div");
            // A closed card gets the class "announce-card " with a trailing space, an open one
            // gets "announce-card open".
            builder.AddAttribute(26, "class", "announce-card " + (isOpen ? "open" : ""));

            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "type", "button");
            builder.AddAttribute(29, "class", "announce-head");
            // The lambda captures this iteration's item, so each header toggles only its own
            // announcement, and creating the callback with this as receiver re-renders the
            // component after Toggle runs.
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(item.Id)));

            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "announce-title");
            builder.AddContent(33, item.Title);
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n                    ");

            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "announce-meta");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "announce-time");
            builder.AddContent(39, item.CreatedAt.ToString("yyyy-MM-dd HH:mm"));
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n                        ");
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "announce-caret");
            builder.OpenComponent<Icon>(43);
            builder.AddComponentParameter(44, "Name", "chevron-down");
            builder.AddComponentParameter(45, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // Collapsed cards carry no body markup at all; the content is only added to the tree
            // while the card is open.
            if (isOpen)
            {
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "announce-content");
                // Casting to MarkupString inserts the content as HTML rather than encoded text, so
                // tags in it become real elements.
                builder.AddContent(48, (MarkupString)item.Content);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        siteName = Settings.Get("site_name", "锦鲤发卡");
        list = AnnouncementSvc.GetAll(onlyShow: true);

        // 只有一条公告时默认展开，方便直接阅读
        if (list.Count == 1)
            expanded.Add(list[0].Id);
    }

    /// <summary>
    /// Remove returns false when the id was not open, and only then is it added, so toggling id 3
    /// twice opens and then closes that card.
    /// </summary>
    private void Toggle(int id)
    {
        if (!expanded.Remove(id))
            expanded.Add(id);
    }
}
