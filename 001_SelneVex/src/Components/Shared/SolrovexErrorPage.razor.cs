/*
 * Renders an error panel by building a render tree in code: an icon, an optional code line, a
 * heading, an optional message and a button that navigates to Href. Every text, icon and target
 * comes from a parameter with a default, so a caller that sets none still gets a generic page. The
 * Code and Message blocks are left out when null or empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SelneVex.Components.Shared;

public class SolrovexErrorPage : ComponentBase
{
    private const string HomeIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 20v-6h4v6h5v-8h3L12 3 2 12h3v8z\"/>";

    [Inject] private NavigationManager Nav { get; set; } = default!;

    [Parameter] public string? Code { get; set; }
    [Parameter] public string Title { get; set; } = "Something went wrong";
    [Parameter] public string? Message { get; set; }
    /// <summary>SVG path markup. Overrides the default alert-circle.</summary>
    [Parameter] public string Icon { get; set; } = "<path d=\"M11 15h2v2h-2v-2zm0-8h2v6h-2V7zm.99-5C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>";
    [Parameter] public string ButtonText { get; set; } = "Back to dashboard";
    [Parameter] public string Href { get; set; } = "/dashboard";

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position rather than counters, so
    /// the renderer's diff can match frames across renders even when the Code or Message branch is
    /// skipped; reusing or reordering them would break that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "solrovex-error-page");

        builder.OpenComponent<MudIcon>(2);
        builder.AddComponentParameter(3, "Icon", Icon);
        builder.AddComponentParameter(4, "Class", "solrovex-error-icon");
        builder.CloseComponent();

        if (!string.IsNullOrEmpty(Code))
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "solrovex-error-code");
            builder.AddContent(7, Code);
            builder.CloseElement();
        }

        builder.OpenComponent<MudText>(8);
        builder.AddComponentParameter(9, "Typo", Typo.h5);
        builder.AddComponentParameter(10, "Class", "mt-1");
        // MudText takes its text as a ChildContent render fragment, so the title is wrapped in a
        // lambda that writes it as encoded text.
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, Title)));
        builder.CloseComponent();

        if (!string.IsNullOrEmpty(Message))
        {
            builder.OpenComponent<MudText>(13);
            builder.AddComponentParameter(14, "Typo", Typo.body2);
            builder.AddComponentParameter(15, "Color", Color.Secondary);
            builder.AddComponentParameter(16, "Class", "mt-2 solrovex-error-msg");
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, Message)));
            builder.CloseComponent();
        }

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "mt-6");
        builder.OpenComponent<MudButton>(21);
        builder.AddComponentParameter(22, "Variant", Variant.Filled);
        builder.AddComponentParameter(23, "Color", Color.Primary);
        builder.AddComponentParameter(24, "StartIcon", HomeIcon);
        // Passing this as the receiver means the component re-renders after GoHome runs, as Blazor
        // does for EventCallback targets.
        builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoHome));
        builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(text => text.AddContent(27, ButtonText)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Navigates without forceLoad, so an Href inside the app such as the default /dashboard is
    /// handled by the client router.
    /// </summary>
    private void GoHome()
    {
        Nav.NavigateTo(Href);
    }
}
