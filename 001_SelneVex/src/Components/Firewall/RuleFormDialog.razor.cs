/*
 * Shows a MudBlazor dialog with a form for creating or editing a firewall rule, and builds its
 * render tree in code rather than in Razor markup. The form fields bind to a private working rule.
 * When ExistingRule is passed, OnParametersSet replaces that working rule with a field-by-field
 * copy, so edits do not change the caller's object. Submitting validates through the captured
 * MudForm and calls the service's add or update method, chosen by whether ExistingRule is null. On
 * success it shows a snackbar and closes the dialog with an Ok result; on an exception the dialog
 * stays open and shows the message in an alert.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Firewall;

public class RuleFormDialog : ComponentBase
{
    /// <summary>
    /// The dialog host supplies this through a cascading parameter, and the Cancel and Save buttons
    /// use it to end the dialog.
    /// </summary>
    [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IFirewallService FirewallSvc { get; set; } = null!;

    [Parameter] public FirewallRule? ExistingRule { get; set; }

    private MudForm _form = null!;
    /// <summary>
    /// These are the defaults for a new rule: inbound, block, any protocol and enabled. Name,
    /// address, port and description keep the model's own defaults.
    /// </summary>
    private FirewallRule _model = new() { Direction = "Inbound", Action = "Block", Protocol = "Any", IsEnabled = true };
    /// <summary>
    /// The form's IsValidChanged callback keeps this current, and SubmitAsync reads it after
    /// validation.
    /// </summary>
    private bool _valid;
    /// <summary>
    /// While true, the submit button is disabled and shows a spinner, so a second click cannot
    /// start another service call.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// An empty string means no error alert is rendered.
    /// </summary>
    private string _error = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(0);
            title.AddAttribute(1, "Typo", Typo.h6);
            title.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, ExistingRule is null ? "Add Rule" : "Edit Rule")));
            title.CloseComponent();
        }));
        // The method groups are cast to RenderFragment, so each section is rendered again from
        // current state whenever the dialog re-renders.
        builder.AddAttribute(2, "DialogContent", (RenderFragment)RenderDialogContent);
        builder.AddAttribute(3, "DialogActions", (RenderFragment)RenderDialogActions);
        builder.CloseComponent();
    }

    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudForm>(0);
        builder.AddAttribute(1, "IsValid", _valid);
        builder.AddAttribute(2, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => { _valid = value; }));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderFields);
        // The reference is assigned during rendering, and rendering happens before any button can
        // be clicked, so SubmitAsync finds the form already set.
        builder.AddComponentReferenceCapture(4, reference => { _form = (MudForm)reference; });
        builder.CloseComponent();

        // The alert appears only after a failed submit, and the next submit attempt clears it.
        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenComponent<MudAlert>(5);
            builder.AddAttribute(6, "Severity", Severity.Error);
            builder.AddAttribute(7, "Class", "mt-2");
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, _error)));
            builder.CloseComponent();
        }
    }

    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(grid =>
        {
            // Widths are out of twelve grid columns: 12 is full width and 6 is half. When sm is
            // given it applies from small screens up. For example, the address field is full width
            // on phones and half width on wider screens, while port and protocol are a quarter
            // each.
            RenderItem(grid, 0, 12, null,
                TextField("Rule Name", _model.Name, value => { _model.Name = value; }, required: true));

            RenderItem(grid, 1, 6, null,
                SelectField("Direction", _model.Direction, value => { _model.Direction = value; }, "Inbound", "Outbound"));

            RenderItem(grid, 2, 6, null,
                SelectField("Action", _model.Action, value => { _model.Action = value; }, "Allow", "Block"));

            RenderItem(grid, 3, 12, 6,
                TextField("IP Address / CIDR", _model.IpOrCidr, value => { _model.IpOrCidr = value; },
                    placeholder: "192.168.1.0/24 or 1.2.3.4", helperText: "Leave blank for Any"));

            // Port is nullable: a blank field stores null, which the helper text presents as any
            // port. Min and Max limit entries to the valid port range 1 to 65535.
            RenderItem(grid, 4, 6, 3, port =>
            {
                port.OpenComponent<MudNumericField<int?>>(0);
                port.AddAttribute(1, "Label", "Port");
                port.AddAttribute(2, "Variant", Variant.Outlined);
                port.AddAttribute(3, "Min", (int?)1);
                port.AddAttribute(4, "Max", (int?)65535);
                port.AddAttribute(5, "HelperText", "Leave blank for Any");
                port.AddAttribute(6, "Value", _model.Port);
                port.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => { _model.Port = value; }));
                port.CloseComponent();
            });

            RenderItem(grid, 5, 6, 3,
                SelectField("Protocol", _model.Protocol, value => { _model.Protocol = value; }, "Any", "TCP", "UDP"));

            RenderItem(grid, 6, 12, null,
                TextField("Description (optional)", _model.Description, value => { _model.Description = value; }, lines: 2));

            RenderItem(grid, 7, 12, null, enabled =>
            {
                enabled.OpenComponent<MudSwitch<bool>>(0);
                enabled.AddAttribute(1, "Label", "Enabled");
                enabled.AddAttribute(2, "Color", Color.Success);
                enabled.AddAttribute(3, "Value", _model.IsEnabled);
                enabled.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { _model.IsEnabled = value; }));
                enabled.CloseComponent();
            });
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// OpenRegion gives each item its own sequence space, so every item can reuse sequence numbers
    /// 0 to 3 inside it. The outer sequence number keeps the items apart during diffing.
    /// </summary>
    private static void RenderItem(RenderTreeBuilder builder, int sequence, int xs, int? sm, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddAttribute(1, "xs", xs);
        // When sm is null the attribute is left out, so MudItem falls back to its own default for
        // that breakpoint.
        if (sm.HasValue) builder.AddAttribute(2, "sm", sm.Value);
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a closure that captures the value current at render time, and setValue writes edits
    /// back into the model. Optional attributes are added only when supplied, while their sequence
    /// numbers stay fixed whether or not the attribute is emitted.
    /// </summary>
    private RenderFragment TextField(string label, string? value, Action<string> setValue,
        bool required = false, string? placeholder = null, string? helperText = null, int lines = 0) => builder =>
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddAttribute(1, "Label", label);
        if (placeholder is not null) builder.AddAttribute(2, "Placeholder", placeholder);
        builder.AddAttribute(3, "Variant", Variant.Outlined);
        if (required) builder.AddAttribute(4, "Required", true);
        if (helperText is not null) builder.AddAttribute(5, "HelperText", helperText);
        // A value of 0 leaves Lines unset, giving a single-line field; only the description asks
        // for 2.
        if (lines > 0) builder.AddAttribute(6, "Lines", lines);
        builder.AddAttribute(7, "Value", value);
        builder.AddAttribute(8, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.CloseComponent();
    };

    /// <summary>
    /// Each option string is both the stored value and the visible text, so the model holds strings
    /// such as "TCP" exactly as they are listed.
    /// </summary>
    private RenderFragment SelectField(string label, string? value, Action<string> setValue, params string[] options) => builder =>
    {
        builder.OpenComponent<MudSelect<string>>(0);
        builder.AddAttribute(1, "Label", label);
        builder.AddAttribute(2, "Variant", Variant.Outlined);
        builder.AddAttribute(3, "Value", value);
        builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var option in options)
            {
                items.OpenComponent<MudSelectItem<string>>(0);
                items.AddAttribute(1, "Value", option);
                items.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, option)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
    };

    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        // Cancel ends the dialog without calling the service, so any edits to the working copy are
        // dropped.
        builder.AddAttribute(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { MudDialog.Cancel(); }));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancel")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(3);
        builder.AddAttribute(4, "Variant", Variant.Filled);
        builder.AddAttribute(5, "Color", Color.Primary);
        builder.AddAttribute(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
        builder.AddAttribute(7, "Disabled", _busy);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
        {
            if (_busy)
            {
                content.OpenComponent<MudProgressCircular>(0);
                content.AddAttribute(1, "Size", Size.Small);
                content.AddAttribute(2, "Indeterminate", true);
                content.AddAttribute(3, "Class", "mr-1");
                content.CloseComponent();
            }
            // The label uses sequence 4 so it keeps a distinct position after the optional
            // spinner.
            content.AddContent(4, ExistingRule is null ? "Add" : "Save");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs on every parameter update. A non-null ExistingRule always resets the working copy to a
    /// fresh copy and discards unsaved edits. With no rule, the current model is kept.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (ExistingRule is not null)
            _model = new FirewallRule
            {
                Id = ExistingRule.Id, Name = ExistingRule.Name, Direction = ExistingRule.Direction,
                Action = ExistingRule.Action, IpOrCidr = ExistingRule.IpOrCidr, Port = ExistingRule.Port,
                Protocol = ExistingRule.Protocol, Description = ExistingRule.Description, IsEnabled = ExistingRule.IsEnabled,
            };
    }

    private async Task SubmitAsync()
    {
        await _form.Validate();
        // Uses the validity last reported by the form. If it is false, the method returns before
        // any service call or busy state change.
        if (!_valid) return;

        _busy = true;
        // Clearing the error here removes the previous failure's alert on the re-render that
        // follows.
        _error = string.Empty;
        try
        {
            // Add or update is chosen by whether ExistingRule was supplied, not by the model's Id.
            if (ExistingRule is null) await FirewallSvc.AddRuleAsync(_model);
            else await FirewallSvc.UpdateRuleAsync(_model);

            Snackbar.Add(ExistingRule is null ? "Rule added." : "Rule updated.", Severity.Success);
            // Ok(true) lets the caller tell a saved change apart from a cancelled dialog.
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (Exception ex)
        {
            // Only the exception message is kept. The dialog stays open with the user's input
            // intact so the submit can be retried.
            _error = ex.Message;
        }
        finally { _busy = false; }
    }
}
