/*
 * Wraps the framework's PageTitle so each page's document title ends with a configured panel name.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;

namespace SelneVex.Components.Shared;

/// <summary>
/// Renders a document title as &quot;[Title] — [Panel:Name]&quot; (Panel:Name from configuration, defaults to SelneVex).
/// </summary>
public class BrandedPageTitle : ComponentBase
{
    [Inject]
    private IConfiguration Config { get; set; } = default!;

    [Parameter]
    public string Title { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle reads its text from a ChildContent fragment, so the whole title is built
        // inside this delegate.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(2, Title);
            content.AddMarkupContent(3, " — ");
            var panelName = Config["Panel:Name"];
            // A missing or empty setting falls back, so Title "Home" then yields "Home —
            // SelneVex".
            content.AddContent(4, string.IsNullOrEmpty(panelName) ? "SelneVex" : panelName);
        }));
        builder.CloseComponent();
    }
}
