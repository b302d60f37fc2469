/*
 * Renders a MudBlazor dialog that asks for a database name and, when IsMySQL is set, a character
 * set. Typing into the fields updates private state through the ValueChanged callbacks. Create
 * runs Submit, which either stores an error message shown in an alert on the next render or closes
 * the dialog with the result. Cancel closes it with no result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Text.RegularExpressions;

namespace SelneVex.Components.Databases;

/// <summary>
/// Dialog body for creating a database. The parent opens it through MudBlazor's dialog service and
/// receives the validated name as the dialog result; for MySQL the result is the name and the
/// chosen character set.
/// </summary>
public class CreateDbDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the MudBlazor dialog host that shows this component; Submit and the Cancel
    /// button both need it to end the dialog.
    /// </summary>
    [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private ISnackbar                     Snackbar  { get; set; } = default!;

    /// <summary>
    /// Defaults to true, so a caller that doesn't set it gets the character set picker and a (name,
    /// charset) tuple as the result.
    /// </summary>
    [Parameter] public bool   IsMySQL     { get; set; } = true;
    /// <summary>
    /// When set, this replaces both built-in titles.
    /// </summary>
    [Parameter] public string? EngineLabel { get; set; }

    private string _name    = string.Empty;
    /// <summary>
    /// Starts on the first option in the picker, so a MySQL submit always has a charset even if the
    /// user never opens the select.
    /// </summary>
    private string _charset = "utf8mb4";
    /// <summary>
    /// An empty string means no alert is rendered; Submit sets it and it stays until a later Submit
    /// replaces it or the dialog closes.
    /// </summary>
    private string _error   = string.Empty;

    /// <summary>
    /// The sequence numbers are fixed per call site rather than counters, so Blazor's diff can
    /// match each element between renders even when the picker or alert is skipped.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);

        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text =>
                text.AddContent(5, EngineLabel ?? (IsMySQL ? "New MySQL Database" : "New SQL Server Database"))));
            title.CloseComponent();
        }));

        builder.AddAttribute(6, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(7);
            content.AddComponentParameter(8, "Label", "Database Name");
            content.AddComponentParameter(9, "Variant", Variant.Outlined);
            content.AddComponentParameter(10, "AutoFocus", true);
            content.AddComponentParameter(11, "Placeholder", "my_database");
            content.AddComponentParameter(12, "HelperText", "Alphanumeric and underscores only");
            // Value and ValueChanged together form a manual two-way binding on _name.
            content.AddComponentParameter(13, "Value", _name);
            content.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _name = value));
            content.CloseComponent();

            if (IsMySQL)
            {
                content.OpenComponent<MudSelect<string>>(15);
                content.AddComponentParameter(16, "Label", "Character Set");
                content.AddComponentParameter(17, "Variant", Variant.Outlined);
                content.AddComponentParameter(18, "Class", "mt-3");
                content.AddComponentParameter(19, "Value", _charset);
                content.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _charset = value));
                content.AddAttribute(21, "ChildContent", (RenderFragment)(items =>
                {
                    // Each item uses three sequence numbers (n, n+1, n+2), so the separators sit
                    // at 25 and 29 and the next item starts four higher.
                    AddCharsetItem(items, 22, "utf8mb4", "utf8mb4 (recommended)");
                    items.AddMarkupContent(25, "\n                ");
                    AddCharsetItem(items, 26, "utf8", "utf8");
                    items.AddMarkupContent(29, "\n                ");
                    AddCharsetItem(items, 30, "latin1", "latin1");
                }));
                content.CloseComponent();
            }

            // On first render _error is empty, so the alert appears only after a failed Submit
            // triggers a re-render.
            if (!string.IsNullOrEmpty(_error))
            {
                content.OpenComponent<MudAlert>(33);
                content.AddComponentParameter(34, "Severity", Severity.Error);
                content.AddComponentParameter(35, "Class", "mt-2");
                content.AddAttribute(36, "ChildContent", (RenderFragment)(alert => alert.AddContent(37, _error)));
                content.CloseComponent();
            }
        }));

        builder.AddAttribute(38, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(39);
            actions.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(41, "ChildContent", (RenderFragment)(text => text.AddContent(42, "Cancel")));
            actions.CloseComponent();
            actions.AddMarkupContent(43, "\n        ");
            actions.OpenComponent<MudButton>(44);
            actions.AddComponentParameter(45, "Variant", Variant.Filled);
            actions.AddComponentParameter(46, "Color", Color.Primary);
            actions.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            actions.AddAttribute(48, "ChildContent", (RenderFragment)(text => text.AddContent(49, "Create")));
            actions.CloseComponent();
        }));

        builder.CloseComponent();
    }

    private static void AddCharsetItem(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        builder.OpenComponent<MudSelectItem<string>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        // The text is added inside its own child fragment, so sequence 0 does not collide with the
        // outer builder's numbers.
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(item => item.AddContent(0, text)));
        builder.CloseComponent();
    }

    private void Submit()
    {
        // Checked before the pattern so that blank or whitespace-only input gets the "required"
        // message rather than the format message.
        if (string.IsNullOrWhiteSpace(_name)) { _error = "Database name is required."; return; }
        // The name must be 1 to 64 characters from ASCII letters, digits and underscore; for
        // example, "sales_2" passes, "sales-2" fails on the hyphen, and a 65-character name fails
        // on length.
        if (!Regex.IsMatch(_name, @"^[a-zA-Z0-9_]{1,64}$")) { _error = "Name must be alphanumeric and underscores only, max 64 chars."; return; }
        // The result type differs by engine: a (string, string) tuple of name and charset for
        // MySQL, and a plain string otherwise. The caller must unpack it to match the IsMySQL
        // value it passed.
        MudDialog.Close(IsMySQL ? DialogResult.Ok((_name, _charset)) : DialogResult.Ok(_name));
    }
}
