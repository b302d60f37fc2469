using MudBlazor;

namespace SelneVex.Components.Shared;

/// <summary>
/// Row-shaped skeleton placeholder for a list / detail section while it
/// loads. Renders a configurable number of wave-animated
/// <c>MudSkeleton</c> rows, intended to be swapped out for the real list
/// the instant its data resolves.
///
/// Usage:
/// <code>
/// @if (_loading) { &lt;SolrovexListSkeleton/&gt; }
/// else { @* real list *@ }
/// </code>
/// </summary>
public class SolrovexListSkeleton : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>How many skeleton rows to render. Defaults to 5.</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public int Rows { get; set; } = 5;

    /// <summary>Height of each skeleton row. Defaults to 44px.</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public string RowHeight { get; set; } = "44px";

    /// <summary>
    /// Rows of zero or less render only the empty container div. Every row reuses sequence numbers
    /// 2 to 6, which the render-tree diff accepts inside a loop because rows differ only by
    /// position.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "solrovex-skeleton");
        // Rows are unkeyed, so changing Rows adds or removes rows at the end instead of rebuilding
        // the list.
        for (int i = 0; i < Rows; i++)
        {
            __builder.OpenComponent<MudBlazor.MudSkeleton>(2);
            // RowHeight is passed through as a CSS length string, so it needs its unit, as in
            // "44px".
            __builder.AddComponentParameter(3, "Animation", MudBlazor.Animation.Wave);
            __builder.AddComponentParameter(4, "Height", RowHeight);
            __builder.AddComponentParameter(5, "Width", "100%");
            __builder.AddComponentParameter(6, "Class", "solrovex-skeleton-row");
            __builder.CloseComponent();
        }
        __builder.CloseElement();
    }
}
