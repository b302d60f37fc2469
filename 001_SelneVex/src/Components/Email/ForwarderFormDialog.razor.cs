/*
 * Renders a MudBlazor dialog that collects one email forwarding rule for a single domain and hands
 * it back as an EmailForwarder in the dialog result, without saving anything itself. The render
 * tree is built by hand and contains a title, a form with two text fields, a checkbox and a
 * switch, and two action buttons. Each input writes back to a private field through its
 * ValueChanged callback. The form reports its validity into _valid, and that flag gates the submit
 * button. SubmitAsync validates again, builds the forwarder from the fields and the two
 * parameters, and closes the dialog with it, while Cancel closes it with no result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Models;

namespace SelneVex.Components.Email;

public class ForwarderFormDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the dialog host; SubmitAsync and Cancel both dereference it with !, so the
    /// component must be shown as a dialog.
    /// </summary>
    [CascadingParameter] private MudDialogInstance? MudDialog { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    /// <summary>
    /// Copied unchanged into the returned forwarder.
    /// </summary>
    [Parameter] public int DomainId { get; set; }
    /// <summary>
    /// Appended after '@' to form the source address, and also shown in the field adornment and
    /// helper text.
    /// </summary>
    [Parameter] public string DomainName { get; set; } = "";

    /// <summary>
    /// Assigned by the reference capture inside the DialogContent fragment once the form has
    /// rendered; SubmitAsync calls Validate on it.
    /// </summary>
    private MudForm _form = default!;
    private string _sourceUser = "";
    private string _destination = "";
    /// <summary>
    /// Starts as true, so a new forwarder is active unless the switch is turned off.
    /// </summary>
    private bool _isActive = true;
    private bool _keepCopy;
    /// <summary>
    /// Mirrors the form's validity through IsValidChanged and starts false, so submit stays
    /// disabled until the form reports valid.
    /// </summary>
    private bool _valid;
    /// <summary>
    /// Set just before closing; it disables both buttons and swaps a spinner into the submit label.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames across renders, and
    /// each OpenComponent is paired with a CloseComponent in the same fragment.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudStack>(2);
            title.AddComponentParameter(3, "Row", true);
            title.AddComponentParameter(4, "AlignItems", (AlignItems?)AlignItems.Center);
            title.AddComponentParameter(5, "Spacing", 2);
            title.AddComponentParameter(6, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudIcon>(7);
                stack.AddComponentParameter(8, "Icon", Icons.Material.Filled.Forward);
                stack.CloseComponent();
                stack.OpenComponent<MudText>(9);
                stack.AddComponentParameter(10, "Typo", Typo.h6);
                stack.AddComponentParameter(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, "Add Email Forwarder")));
                stack.CloseComponent();
            }));
            title.CloseComponent();
        }));

        builder.AddComponentParameter(13, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudForm>(14);
            // IsValid and IsValidChanged are bound by hand here, which is what keeps _valid in
            // step with the form.
            content.AddComponentParameter(15, "IsValid", _valid);
            content.AddComponentParameter(16, "IsValidChanged", EventCallback.Factory.Create<bool>(this, v => _valid = v));
            content.AddComponentParameter(17, "ChildContent", (RenderFragment)(form =>
            {
                form.OpenComponent<MudGrid>(18);
                form.AddComponentParameter(19, "Spacing", 2);
                form.AddComponentParameter(20, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<MudItem>(21);
                    grid.AddComponentParameter(22, "xs", 12);
                    grid.AddComponentParameter(23, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(24);
                        item.AddComponentParameter(25, "Label", "Forward From");
                        item.AddComponentParameter(26, "Placeholder", "info");
                        item.AddComponentParameter(27, "Variant", Variant.Outlined);
                        item.AddComponentParameter(28, "Required", true);
                        item.AddComponentParameter(29, "RequiredError", "Source address is required.");
                        // Re-evaluated on every render, so the preview address follows typing;
                        // each ValueChanged EventCallback targets this component and triggers that
                        // re-render.
                        item.AddComponentParameter(30, "HelperText", $"Emails sent to {_sourceUser}@{DomainName} will be forwarded");
                        item.AddComponentParameter(31, "Adornment", Adornment.End);
                        item.AddComponentParameter(32, "AdornmentText", "@" + DomainName);
                        item.AddComponentParameter(33, "Value", _sourceUser);
                        item.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _sourceUser = v));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(35);
                    grid.AddComponentParameter(36, "xs", 12);
                    grid.AddComponentParameter(37, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(38);
                        item.AddComponentParameter(39, "Label", "Forward To");
                        item.AddComponentParameter(40, "Placeholder", "someone@example.com");
                        item.AddComponentParameter(41, "Variant", Variant.Outlined);
                        item.AddComponentParameter(42, "Required", true);
                        item.AddComponentParameter(43, "RequiredError", "Destination address is required.");
                        item.AddComponentParameter(44, "HelperText", "Full destination email address");
                        // Checks only for an '@': "bob" returns the error text and "bob@host"
                        // passes with null.
                        item.AddComponentParameter(45, "Validation", new Func<string, string?>(v => v.Contains('@') ? null : "Enter a valid email address."));
                        item.AddComponentParameter(46, "Value", _destination);
                        item.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _destination = v));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(48);
                    grid.AddComponentParameter(49, "xs", 12);
                    grid.AddComponentParameter(50, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudCheckBox<bool>>(51);
                        item.AddComponentParameter(52, "Label", "Keep a copy in the mailbox");
                        item.AddComponentParameter(53, "Color", Color.Primary);
                        item.AddComponentParameter(54, "Value", _keepCopy);
                        item.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _keepCopy = v));
                        item.CloseComponent();
                        item.OpenComponent<MudText>(56);
                        item.AddComponentParameter(57, "Typo", Typo.caption);
                        item.AddComponentParameter(58, "Class", "mud-text-secondary ml-8");
                        // The caption is plain text; the forwarder carries the flag only as
                        // KeepCopy.
                        item.AddComponentParameter(59, "ChildContent", (RenderFragment)(text => text.AddContent(60,
                            "If the source is a mailbox, keep delivering to it as well as forwarding " +
                            "(MailEnable mailbox redirection). Ignored for non-mailbox aliases.")));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(61);
                    grid.AddComponentParameter(62, "xs", 12);
                    grid.AddComponentParameter(63, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudSwitch<bool>>(64);
                        item.AddComponentParameter(65, "Label", "Active");
                        item.AddComponentParameter(66, "Color", Color.Success);
                        item.AddComponentParameter(67, "Value", _isActive);
                        item.AddComponentParameter(68, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _isActive = v));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                form.CloseComponent();
            }));
            // Placed after all of the MudForm's parameters, as the builder requires, and stores
            // the instance in _form.
            content.AddComponentReferenceCapture(69, r => _form = (MudForm)r);
            content.CloseComponent();
        }));

        builder.AddComponentParameter(70, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(71);
            actions.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddComponentParameter(73, "Disabled", _saving);
            actions.AddComponentParameter(74, "ChildContent", (RenderFragment)(text => text.AddContent(75, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(76);
            actions.AddComponentParameter(77, "Variant", Variant.Filled);
            actions.AddComponentParameter(78, "Color", Color.Primary);
            actions.AddComponentParameter(79, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
            // The button is enabled only when not saving and the form has reported valid.
            actions.AddComponentParameter(80, "Disabled", _saving || !_valid);
            actions.AddComponentParameter(81, "ChildContent", (RenderFragment)(button =>
            {
                // Draws a small indeterminate spinner before the label while _saving is true.
                if (_saving)
                {
                    button.OpenComponent<MudProgressCircular>(82);
                    button.AddComponentParameter(83, "Size", Size.Small);
                    button.AddComponentParameter(84, "Indeterminate", true);
                    button.AddComponentParameter(85, "Class", "mr-1");
                    button.CloseComponent();
                }
                button.AddContent(86, "Add Forwarder");
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs in this order: validate, read _valid, recheck the destination, build the forwarder,
    /// then close. Any early return leaves the dialog open with its fields unchanged.
    /// </summary>
    private async Task SubmitAsync()
    {
        // Validate runs every field rule, and the form pushes the outcome into _valid through
        // IsValidChanged before the check below.
        await _form.Validate();
        if (!_valid) return;
        // Repeats the '@' rule and shows a warning snackbar instead of a field error.
        if (!_destination.Contains('@'))
        {
            Snackbar.Add("Enter a valid destination email address.", Severity.Warning);
            return;
        }
        var f = new EmailForwarder
        {
            DomainId = DomainId,
            SourceAddress = _sourceUser.Trim().ToLowerInvariant() + "@" + DomainName,
            DestinationAddress = _destination.Trim().ToLowerInvariant(),
            IsActive = _isActive,
            KeepCopy = _keepCopy,
            CreatedAt = DateTime.UtcNow
        };
        // The dialog closes right away, so persisting the forwarder is left to whoever awaited the
        // dialog result.
        _saving = true;
        // The Ok result carries the forwarder to the caller of the dialog.
        MudDialog!.Close(DialogResult.Ok(f));
    }

    /// <summary>
    /// Closes with a cancelled result and carries no forwarder.
    /// </summary>
    private void Cancel() => MudDialog!.Cancel();
}
