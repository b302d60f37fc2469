/*
 * Builds a page header in two parts: a `BrandedPageTitle` that receives the same `Title`, then a
 * header div holding one row. That row has a text column and, only when `Actions` is set, an
 * actions column after it. The text column shows `Title` as an h4, with an icon before it when
 * `Icon` is non-empty, and adds a subtitle line only when `Subtitle` is non-empty. Everything
 * comes from the four parameters, so each render depends on nothing else.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SelneVex.Components.Shared;

/// <summary>
/// Page header.
/// Renders the page title via <c>BrandedPageTitle</c> alongside a bold
/// title, optional subtitle, and right-aligned action buttons.
/// </summary>
public class SolrovexPageHeader : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// Defaults to an empty string, so both the branded title and the heading get "" rather than
    /// null when no title is passed.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter] public string Title { get; set; } = "";
    [Microsoft.AspNetCore.Components.Parameter] public string? Subtitle { get; set; }
    [Microsoft.AspNetCore.Components.Parameter] public string? Icon { get; set; }
    [Microsoft.AspNetCore.Components.Parameter] public Microsoft.AspNetCore.Components.RenderFragment? Actions { get; set; }

    /// <summary>
    /// Each builder call keeps a fixed sequence number that Blazor uses to match output between
    /// renders. New calls should take unused numbers instead of renumbering existing ones.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<BrandedPageTitle>(0);
        __builder.AddComponentParameter(1, "Title", Title);
        __builder.CloseComponent();
        __builder.AddMarkupContent(2, "\n\n");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "solrovex-page-header");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "solrovex-page-header-row");
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "solrovex-page-header-text");
        __builder.OpenComponent<MudBlazor.MudText>(9);
        __builder.AddComponentParameter(10, "Typo", MudBlazor.Typo.h4);
        __builder.AddComponentParameter(11, "Class", "d-flex align-center gap-2");
        __builder.AddAttribute(12, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            // The icon sits inside the h4 before the title text, and its 1.4em font size scales
            // with the heading.
            if (!string.IsNullOrEmpty(Icon)) {
                __builder2.OpenComponent<MudBlazor.MudIcon>(13);
                __builder2.AddComponentParameter(14, "Icon", Icon);
                __builder2.AddComponentParameter(15, "Color", MudBlazor.Color.Primary);
                __builder2.AddComponentParameter(16, "Style", "font-size:1.4em;opacity:0.85;");
                __builder2.CloseComponent();
            }
            __builder2.AddContent(17, Title);
        }));
        __builder.CloseComponent();
        if (!string.IsNullOrEmpty(Subtitle))
        {
            __builder.OpenComponent<MudBlazor.MudText>(18);
            __builder.AddComponentParameter(19, "Typo", MudBlazor.Typo.body2);
            __builder.AddComponentParameter(20, "Color", MudBlazor.Color.Secondary);
            __builder.AddComponentParameter(21, "Class", "mt-1");
            __builder.AddComponentParameter(22, "Style", "max-width:600px;");
            __builder.AddAttribute(23, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
            {
                __builder2.AddContent(24, Subtitle);
            }));
            __builder.CloseComponent();
        }
        // Closes the text column, so the actions div that follows becomes its sibling inside the
        // row.
        __builder.CloseElement();
        if (Actions != null)
        {
            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "class", "solrovex-page-header-actions");
            __builder.AddContent(27, Actions);
            __builder.CloseElement();
        }
        // Closes the row, and the next call closes the outer header div.
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
