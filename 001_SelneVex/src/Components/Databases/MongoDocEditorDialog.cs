/*
 * Edits a MongoDB document as raw JSON text inside a MudBlazor dialog whose render tree is built
 * by hand rather than from markup. The text field writes each change back into DocJson, and Submit
 * checks that text by parsing it as a BsonDocument. If it parses, the dialog closes with the
 * unchanged text as its result; if not, the parser's message is stored in _error and shown in an
 * alert. EditDocId only switches the title and button labels between insert and edit wording.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MongoDB.Bson;
using MudBlazor;

namespace SelneVex.Components.Databases;

public class MongoDocEditorDialog : ComponentBase
{
    /// <summary>
    /// Cancel and Submit close the dialog through this cascaded instance.
    /// </summary>
    [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    [Parameter] public string DocJson { get; set; } = "{}";
    /// <summary>
    /// Null gives insert wording; any non-null value, even an empty string, gives edit wording.
    /// </summary>
    [Parameter] public string? EditDocId { get; set; }

    /// <summary>
    /// An empty string hides the error alert.
    /// </summary>
    private string _error = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can match frames across renders;
        // they must stay unique and must not be computed at run time.
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text =>
                text.AddContent(5, EditDocId == null ? "Insert Document" : "Edit Document")));
            title.CloseComponent();
        }));
        builder.AddAttribute(6, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(7);
            content.AddComponentParameter(8, "Label", "Document JSON");
            content.AddComponentParameter(9, "Lines", 16);
            content.AddComponentParameter(10, "Variant", Variant.Outlined);
            content.AddComponentParameter(11, "FullWidth", true);
            content.AddComponentParameter(12, "Style", "font-family:monospace;font-size:13px;");
            content.AddComponentParameter(13, "Value", DocJson);
            content.AddComponentParameter(14, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => DocJson = value));
            content.CloseComponent();

            if (!string.IsNullOrEmpty(_error))
            {
                content.OpenComponent<MudAlert>(15);
                content.AddComponentParameter(16, "Severity", Severity.Error);
                content.AddComponentParameter(17, "Dense", true);
                content.AddComponentParameter(18, "Class", "mt-2");
                content.AddAttribute(19, "ChildContent", (RenderFragment)(alert =>
                    alert.AddContent(20, _error)));
                content.CloseComponent();
            }
        }));
        builder.AddAttribute(21, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(22);
            actions.AddComponentParameter(23, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(24, "ChildContent", (RenderFragment)(text =>
                text.AddContent(25, "Cancel")));
            actions.CloseComponent();
            actions.AddMarkupContent(26, "\n        ");
            actions.OpenComponent<MudButton>(27);
            actions.AddComponentParameter(28, "Variant", Variant.Filled);
            actions.AddComponentParameter(29, "Color", Color.Primary);
            actions.AddComponentParameter(30, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            actions.AddAttribute(31, "ChildContent", (RenderFragment)(text =>
                text.AddContent(32, EditDocId == null ? "Insert" : "Save")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void Cancel() => MudDialog.Cancel();

    private void Submit()
    {
        // Clearing first means a failed retry shows only the newest parser message.
        _error = "";
        try
        {
            // The parsed result is discarded; parsing serves only as validation, and the caller
            // receives the original text, not a normalized form.
            BsonDocument.Parse(DocJson);
            MudDialog.Close(DialogResult.Ok(DocJson));
        }
        catch (Exception ex)
        {
            // The dialog stays open, and the button's event callback re-renders the component so
            // the alert appears.
            _error = "Invalid JSON: " + ex.Message;
        }
    }
}
