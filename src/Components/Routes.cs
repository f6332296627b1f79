/*
 * Sets up routing: the Router finds routable components in the assembly that contains Program and
 * renders a matched page through RouteView with MainLayout. When no route matches, it shows the
 * NotFound page instead.
 */
namespace quavevik.Components
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Routing;

    public class Routes : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Router>(0);
            builder.AddComponentParameter(1, "AppAssembly", typeof(Program).Assembly);
            builder.AddComponentParameter(2, "NotFoundPage", typeof(quavevik.Components.Pages.NotFound));
            // RouteView applies MainLayout only to pages that declare no layout of their own.
            builder.AddAttribute(3, "Found", (RenderFragment<RouteData>)(routeData => view =>
            {
                view.OpenComponent<RouteView>(4);
                view.AddComponentParameter(5, "RouteData", routeData);
                view.AddComponentParameter(6, "DefaultLayout", typeof(quavevik.Components.Layout.MainLayout));
                view.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
