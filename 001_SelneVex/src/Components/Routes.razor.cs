/*
 * Renders the app's router, which matches the current URL against routable components in the
 * assembly that defines App. A matched route goes through AuthorizeRouteView with MainLayout as
 * the default layout, so the route's authorization requirements decide between the page and the
 * NotAuthorized content. In that content, a user who is not signed in is redirected to login,
 * while a signed-in user without permission gets a 403 error page. An unmatched URL renders a 404
 * error page, wrapped in MainLayout explicitly.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using RouteData = Microsoft.AspNetCore.Components.RouteData;
using SelneVex.Components.Shared;

namespace SelneVex.Components
{
    public class Routes : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Sequence numbers are fixed literals so the renderer's diff can line frames up
            // between renders. Each Open call must be matched by a Close call in the same
            // fragment.
            __builder.OpenComponent<Router>(0);
            // Only components in the assembly that contains App are found as routes.
            __builder.AddComponentParameter(1, "AppAssembly", typeof(App).Assembly);
            __builder.AddAttribute(2, "Found", (RenderFragment<RouteData>)(routeData => __builder2 => {
                __builder2.OpenComponent<AuthorizeRouteView>(3);
                __builder2.AddComponentParameter(4, "RouteData", routeData);
                __builder2.AddComponentParameter(5, "DefaultLayout", typeof(MainLayout));
                __builder2.AddAttribute(6, "NotAuthorized", (RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)(context => __builder3 => {
                    // Comparing with `!= true` treats a null Identity the same as an
                    // unauthenticated one, so both redirect to login. The return ends the fragment
                    // there, so the redirect component is the only thing rendered.
                    if (context.User.Identity?.IsAuthenticated != true)
                    {
                        __builder3.OpenComponent<RedirectToLogin>(7);
                        __builder3.CloseComponent();
                        return;
                    }
                    // This point is reached only by an authenticated user who fails the page's
                    // authorization check, so they see a 403 page rather than being sent back to
                    // login.
                    __builder3.OpenComponent<BrandedPageTitle>(8);
                    __builder3.AddComponentParameter(9, "Title", "Access Denied");
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(10, "\n                    ");
                    __builder3.OpenComponent<SolrovexErrorPage>(11);
                    __builder3.AddComponentParameter(12, "Code", "403");
                    __builder3.AddComponentParameter(13, "Title", "Access denied");
                    __builder3.AddComponentParameter(14, "Message", "You don't have permission to view this page. If you think this is a mistake, contact your administrator.");
                    // Inline SVG path markup that SolrovexErrorPage draws as its icon.
                    __builder3.AddComponentParameter(15, "Icon", "<g fill=\"none\"><path d=\"M0 0h24v24H0V0z\"/><path d=\"M0 0h24v24H0V0z\" opacity=\".87\"/></g><path d=\"M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zM9 6c0-1.66 1.34-3 3-3s3 1.34 3 3v2H9V6zm9 14H6V10h12v10zm-6-3c1.1 0 2-.9 2-2s-.9-2-2-2-2 .9-2 2 .9 2 2 2z\"/>");
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(16, "\n        ");
                // FocusOnNavigate is rendered next to the route view and moves focus to the first
                // h1 after each navigation to a matched route.
                __builder2.OpenComponent<FocusOnNavigate>(17);
                __builder2.AddComponentParameter(18, "RouteData", routeData);
                __builder2.AddComponentParameter(19, "Selector", "h1");
                __builder2.CloseComponent();
            }));
            // A NotFound render has no route view to apply DefaultLayout, so LayoutView wraps the
            // error page in MainLayout itself. The title component sits outside that layout.
            __builder.AddAttribute(20, "NotFound", (RenderFragment)(__builder2 => {
                __builder2.OpenComponent<BrandedPageTitle>(21);
                __builder2.AddComponentParameter(22, "Title", "Not Found");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(23, "\n        ");
                __builder2.OpenComponent<LayoutView>(24);
                __builder2.AddComponentParameter(25, "Layout", typeof(MainLayout));
                __builder2.AddAttribute(26, "ChildContent", (RenderFragment)(__builder3 => {
                    __builder3.OpenComponent<SolrovexErrorPage>(27);
                    __builder3.AddComponentParameter(28, "Code", "404");
                    __builder3.AddComponentParameter(29, "Title", "Page not found");
                    __builder3.AddComponentParameter(30, "Message", "The page you’re looking for doesn’t exist or may have moved.");
                    __builder3.AddComponentParameter(31, "Icon", "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M19.3,16.9c0.4-0.7,0.7-1.5,0.7-2.4c0-2.5-2-4.5-4.5-4.5S11,12,11,14.5s2,4.5,4.5,4.5c0.9,0,1.7-0.3,2.4-0.7l3.2,3.2 l1.4-1.4L19.3,16.9z M15.5,17c-1.4,0-2.5-1.1-2.5-2.5s1.1-2.5,2.5-2.5s2.5,1.1,2.5,2.5S16.9,17,15.5,17z M12,20v2 C6.48,22,2,17.52,2,12C2,6.48,6.48,2,12,2c4.84,0,8.87,3.44,9.8,8h-2.07c-0.64-2.46-2.4-4.47-4.73-5.41V5c0,1.1-0.9,2-2,2h-2v2 c0,0.55-0.45,1-1,1H8v2h2v3H9l-4.79-4.79C4.08,10.79,4,11.38,4,12C4,16.41,7.59,20,12,20z\"/>");
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
    }
}
