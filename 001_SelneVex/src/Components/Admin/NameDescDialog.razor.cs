namespace SelneVex.Components.Admin;

using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

public class NameDescDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog host; Save and Cancel end the dialog through it,
    /// so the component only works when opened as a dialog.
    /// </summary>
    [CascadingParameter] MudDialogInstance MudDialog { get; set; }
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string Name { get; set; } = "";
    [Parameter] public string Description { get; set; } = "";

    /// <summary>
    /// Renders the markup by hand. Sequence numbers are fixed constants so Blazor can diff renders;
    /// each must stay unique and unchanged between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(2);
            content.AddAttribute(3, "Label", "Name");
            content.AddAttribute(4, "Variant", Variant.Outlined);
            content.AddAttribute(5, "Required", true);
            content.AddAttribute(6, "AutoFocus", true);
            content.AddAttribute(7, "Class", "mb-3");
            content.AddAttribute(8, "Value", Name);
            // The callback is bound to this component, so every edit stores the new text in Name
            // and re-renders, which re-evaluates the Save button's Disabled state below.
            content.AddAttribute(9, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { Name = v; }));
            content.CloseComponent();
            content.AddMarkupContent(10, "\n        ");
            content.OpenComponent<MudTextField<string>>(11);
            content.AddAttribute(12, "Label", "Description (optional)");
            content.AddAttribute(13, "Variant", Variant.Outlined);
            content.AddAttribute(14, "Lines", 2);
            content.AddAttribute(15, "Value", Description);
            content.AddAttribute(16, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { Description = v; }));
            content.CloseComponent();
        }));
        builder.AddAttribute(17, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(18);
            // Cancel closes the dialog as cancelled, without returning any data.
            actions.AddAttribute(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, "Cancel")));
            actions.CloseComponent();
            actions.AddMarkupContent(22, "\n        ");
            actions.OpenComponent<MudButton>(23);
            actions.AddAttribute(24, "Color", Color.Primary);
            actions.AddAttribute(25, "Variant", Variant.Filled);
            actions.AddAttribute(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            // Save is disabled while Name is null, empty or whitespace, so Save never runs with a
            // missing name and Name.Trim() cannot hit null.
            actions.AddAttribute(27, "Disabled", string.IsNullOrWhiteSpace(Name));
            actions.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, "Save")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns a (name, description) tuple as the OK result. Both values are trimmed, and a blank
    /// description becomes null: " Foo " gives "Foo", while "   " gives null.
    /// </summary>
    void Save() => MudDialog.Close(DialogResult.Ok((Name.Trim(), string.IsNullOrWhiteSpace(Description)?null:Description.Trim())));
    void Cancel() => MudDialog.Cancel();
}
