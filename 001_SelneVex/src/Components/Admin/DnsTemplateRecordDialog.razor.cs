/*
 * A MudBlazor dialog for adding or editing one DNS template record, built directly with
 * RenderTreeBuilder calls instead of Razor markup. OnParametersSet copies the incoming Record into
 * a private working copy, and every input writes into that copy through its ValueChanged callback,
 * so the caller's object stays untouched while the user edits. The chosen Type decides which extra
 * numeric fields render. Save rejects a blank Value, otherwise it closes the dialog with the copy
 * as the Ok result, while Cancel closes it without data.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Models;

namespace SelneVex.Components.Admin;

public class DnsTemplateRecordDialog : ComponentBase
{
    /// <summary>
    /// Cascaded in by the hosting dialog. Cancel and SaveAsync use it to end the dialog and hand a
    /// result back to whoever opened it.
    /// </summary>
    [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// Input only: nothing here writes to it. OnParametersSet copies its fields into _record, and
    /// the edited values leave the dialog only through the dialog result.
    /// </summary>
    [Parameter] public DnsTemplateRecord Record { get; set; } = new();

    /// <summary>
    /// Working copy that every field reads from and writes to. It is replaced wholesale each time
    /// parameters are set.
    /// </summary>
    private DnsTemplateRecord _record = new();

    /// <summary>
    /// Options offered in the Type select, shown in this order. A type not listed here cannot be
    /// picked from the UI.
    /// </summary>
    private static readonly string[] _recordTypes = ["A", "AAAA", "CNAME", "MX", "TXT", "NS", "SRV", "PTR"];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each sequence number must stay fixed for its call site so Blazor's diffing can match
        // frames between renders, which is why the numbers are hard-coded and not computed.
        builder.OpenComponent<MudDialog>(0);
        // An Id of 0 is treated as a record that is not stored yet, so the title reads "Add". Any
        // other Id reads "Edit".
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
            title.AddContent(2, _record.Id == 0 ? "Add DNS Record" : "Edit DNS Record")));
        builder.AddAttribute(3, "DialogContent", (RenderFragment)RenderDialogContent);
        builder.AddAttribute(90, "DialogActions", (RenderFragment)RenderDialogActions);
        builder.CloseComponent();
    }

    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(4);
        builder.AddAttribute(5, "Spacing", 2);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderFields);
        builder.CloseComponent();

        // Static hint text under the grid showing sample name/value pairs that use the placeholder
        // syntax.
        builder.OpenComponent<MudText>(79);
        builder.AddAttribute(80, "Typo", Typo.caption);
        builder.AddAttribute(81, "Color", Color.Secondary);
        builder.AddAttribute(82, "Class", "mt-2");
        builder.AddAttribute(83, "ChildContent", (RenderFragment)(text =>
        {
            // AddMarkupContent emits raw HTML, so the angle brackets in the placeholders must stay
            // escaped as &lt; and &gt; or they are parsed as tags.
            text.AddMarkupContent(84, "\n            Examples: A → name ");
            text.AddMarkupContent(85, "<code>&lt;domain&gt;.</code> value ");
            text.AddMarkupContent(86, "<code>&lt;ip&gt;</code> ·\n            MX → name ");
            text.AddMarkupContent(87, "<code>apex</code> value ");
            text.AddMarkupContent(88, "<code>mail.&lt;domain&gt;.</code> prio 10 ·\n            TXT → ");
            text.AddMarkupContent(89, "<code>v=spf1 +a +mx +a:&lt;hostname&gt; -all</code>");
        }));
        builder.CloseComponent();
    }

    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudItem>(7);
        builder.AddAttribute(8, "xs", 4);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudSelect<string>>(10);
            item.AddAttribute(11, "Label", "Type");
            item.AddAttribute(12, "Variant", Variant.Outlined);
            item.AddAttribute(13, "Dense", true);
            item.AddAttribute(14, "Value", _record.Type);
            // Because the callback is created with this component as receiver, the component
            // re-renders after the handler runs. That re-render is what adds or removes the
            // Priority, Weight and Port fields below when the type changes.
            item.AddAttribute(15, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _record.Type = value));
            item.AddAttribute(16, "ChildContent", (RenderFragment)(options =>
            {
                // The loop reuses sequence numbers 17 to 20 for every option, which Blazor allows
                // inside a loop because each iteration emits the same frame shape.
                foreach (var rt in _recordTypes)
                {
                    options.OpenComponent<MudSelectItem<string>>(17);
                    options.AddAttribute(18, "Value", rt);
                    options.AddAttribute(19, "ChildContent", (RenderFragment)(option => option.AddContent(20, rt)));
                    options.CloseComponent();
                }
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(22);
        builder.AddAttribute(23, "xs", 8);
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudTextField<string>>(25);
            item.AddAttribute(26, "Label", "Name / Host");
            item.AddAttribute(27, "Variant", Variant.Outlined);
            item.AddAttribute(28, "Placeholder", "apex / subdomain");
            // HelperText is rendered as plain text, so the angle brackets here need no escaping,
            // unlike the AddMarkupContent caption.
            item.AddAttribute(29, "HelperText", "Use the apex symbol for the zone root. Supports <domain> placeholder.");
            item.AddAttribute(30, "Value", _record.Name);
            item.AddAttribute(31, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _record.Name = value));
            item.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(33);
        builder.AddAttribute(34, "xs", 12);
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudTextField<string>>(36);
            item.AddAttribute(37, "Label", "Value");
            item.AddAttribute(38, "Variant", Variant.Outlined);
            item.AddAttribute(39, "Lines", 2);
            item.AddAttribute(40, "HelperText", "Supports <domain>, <ip>, <ipv6>, <hostname> (or {curly} forms).");
            item.AddAttribute(41, "Value", _record.Value);
            item.AddAttribute(42, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _record.Value = value));
            item.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(44);
        builder.AddAttribute(45, "xs", 3);
        builder.AddAttribute(46, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudNumericField<int>>(47);
            item.AddAttribute(48, "Label", "TTL");
            item.AddAttribute(49, "Variant", Variant.Outlined);
            // Gives the field a lower bound of 60. SaveAsync does not re-check the TTL, so the
            // dialog has no other TTL rule.
            item.AddAttribute(50, "Min", 60);
            item.AddAttribute(51, "Value", _record.Ttl);
            item.AddAttribute(52, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _record.Ttl = value));
            item.CloseComponent();
        }));
        builder.CloseComponent();

        // For example, Type "MX" shows only Priority, "SRV" shows Priority, Weight and Port, and
        // "A" shows none. Switching from SRV to A only hides the fields: their values remain in
        // _record and are returned on save.
        if (_record.Type is "MX" or "SRV")
        {
            builder.OpenComponent<MudItem>(53);
            builder.AddAttribute(54, "xs", 3);
            builder.AddAttribute(55, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudNumericField<int?>>(56);
                item.AddAttribute(57, "Label", "Priority");
                item.AddAttribute(58, "Variant", Variant.Outlined);
                item.AddAttribute(59, "Value", _record.Priority);
                item.AddAttribute(60, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => _record.Priority = value));
                item.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // Weight and Port exist only for SRV, so they sit in a separate check from the Priority
        // block above.
        if (_record.Type == "SRV")
        {
            builder.OpenComponent<MudItem>(61);
            builder.AddAttribute(62, "xs", 3);
            builder.AddAttribute(63, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudNumericField<int?>>(64);
                item.AddAttribute(65, "Label", "Weight");
                item.AddAttribute(66, "Variant", Variant.Outlined);
                item.AddAttribute(67, "Value", _record.Weight);
                item.AddAttribute(68, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => _record.Weight = value));
                item.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudItem>(70);
            builder.AddAttribute(71, "xs", 3);
            builder.AddAttribute(72, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudNumericField<int?>>(73);
                item.AddAttribute(74, "Label", "Port");
                item.AddAttribute(75, "Variant", Variant.Outlined);
                item.AddAttribute(76, "Value", _record.Port);
                item.AddAttribute(77, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => _record.Port = value));
                item.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(91);
        // Cancel and Save are method groups wrapped as MouseEventArgs callbacks. Neither method
        // reads the event arguments.
        builder.AddAttribute(92, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(93, "ChildContent", (RenderFragment)(button => button.AddContent(94, "Cancel")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(96);
        builder.AddAttribute(97, "Color", Color.Primary);
        builder.AddAttribute(98, "Variant", Variant.Filled);
        builder.AddAttribute(99, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddAttribute(100, "ChildContent", (RenderFragment)(button => button.AddContent(101, "Save")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Rebuilds the working copy field by field each time parameters are set, so edits never touch
    /// the caller's Record. A property added to DnsTemplateRecord must also be added here, or it
    /// comes back from the dialog with its default value.
    /// </summary>
    protected override void OnParametersSet()
    {
        _record = new DnsTemplateRecord
        {
            Id = Record.Id,
            TemplateId = Record.TemplateId,
            Type = Record.Type,
            Name = Record.Name,
            Value = Record.Value,
            Ttl = Record.Ttl,
            Priority = Record.Priority,
            Weight = Record.Weight,
            Port = Record.Port,
            SortOrder = Record.SortOrder
        };
    }

    /// <summary>
    /// Closes the dialog as cancelled and returns no record, so discarded edits in _record are
    /// simply dropped.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// Runs synchronously despite its name. Value is the only field checked: a Value of "" or "   "
    /// shows a warning snackbar and leaves the dialog open, while an empty Name or Type passes.
    /// </summary>
    private void SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(_record.Value))
        {
            Snackbar.Add("Value is required.", Severity.Warning);
            return;
        }
        // The result carries the working copy instance itself, so the caller receives this object,
        // not the Record it passed in.
        MudDialog.Close(DialogResult.Ok(_record));
    }
}
