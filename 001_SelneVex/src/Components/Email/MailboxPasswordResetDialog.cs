/*
 * Renders a MudBlazor dialog by hand through RenderTreeBuilder, with a title row, a line naming
 * MailboxAddress, a form holding a new-password field and a confirm field, and Cancel and Reset
 * buttons. Field values flow into _password and _confirm through ValueChanged callbacks. The
 * form's validity flows into _valid through IsValidChanged, and _valid also drives the Reset
 * button's Disabled state. OnPasswordGenerated fills both fields and revalidates through the
 * captured _form reference. SubmitAsync validates, checks that the two values match, and closes
 * the dialog with the password as its Ok result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Components.Shared;
using SelneVex.Services;

namespace SelneVex.Components.Email;

/// <summary>
/// Asks for a new password for a mailbox and returns it as the dialog result.
/// Submission re-validates the form and relies on the bound IsValid value.
/// </summary>
public class MailboxPasswordResetDialog : ComponentBase
{
    /// <summary>
    /// SVG path markup handed straight to MudIcon's Icon parameter rather than a named icon
    /// constant.
    /// </summary>
    private const string LockIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zm3.1-9H8.9V6c0-1.71 1.39-3.1 3.1-3.1 1.71 0 3.1 1.39 3.1 3.1v2z\"/>";

    /// <summary>
    /// Used only as bold text in the dialog message; this component does nothing else with it.
    /// </summary>
    [Parameter] public string MailboxAddress { get; set; } = "";
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IMailService MailService { get; set; } = null!;
    /// <summary>
    /// Supplied in cascade by the hosting dialog; SubmitAsync and Cancel end the dialog through it.
    /// </summary>
    [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// Assigned by the reference capture on the MudForm during rendering, and used by
    /// OnPasswordGenerated and SubmitAsync to trigger validation.
    /// </summary>
    private MudForm _form = null!;
    /// <summary>
    /// Mirrors MudForm's IsValid through the two-way binding. It starts false, so the Reset button
    /// renders disabled until the form reports valid.
    /// </summary>
    private bool _valid;
    private string _password = "";
    private string _confirm = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site so Blazor's diff can match frames across
        // renders, and each one must stay the same between renders.
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudStack>(2);
            title.AddComponentParameter(3, "Row", true);
            title.AddComponentParameter(4, "AlignItems", (AlignItems?)AlignItems.Center);
            title.AddComponentParameter(5, "Spacing", 2);
            title.AddAttribute(6, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudIcon>(7);
                stack.AddComponentParameter(8, "Icon", LockIcon);
                stack.CloseComponent();
                stack.OpenComponent<MudText>(10);
                stack.AddComponentParameter(11, "Typo", Typo.h6);
                stack.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, "Reset Password")));
                stack.CloseComponent();
            }));
            title.CloseComponent();
        }));

        builder.AddAttribute(14, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(15);
            content.AddComponentParameter(16, "Class", "mb-3");
            content.AddAttribute(17, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(18, "Set a new password for ");
                text.OpenElement(19, "strong");
                text.AddContent(20, MailboxAddress);
                text.CloseElement();
            }));
            content.CloseComponent();

            content.OpenComponent<MudForm>(22);
            // IsValid and IsValidChanged form a manual two-way binding, and the callback is what
            // keeps _valid current.
            content.AddComponentParameter(23, "IsValid", _valid);
            content.AddComponentParameter(24, "IsValidChanged",
                EventCallback.Factory.Create<bool>(this, value => _valid = value));
            content.AddAttribute(25, "ChildContent", (RenderFragment)(form =>
            {
                form.OpenComponent<MudGrid>(26);
                form.AddComponentParameter(27, "Spacing", 2);
                form.AddAttribute(28, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<MudItem>(29);
                    grid.AddComponentParameter(30, "xs", 12);
                    grid.AddAttribute(31, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<PasswordField>(32);
                        item.AddComponentParameter(33, "Label", "New Password");
                        item.AddComponentParameter(34, "Required", true);
                        item.AddComponentParameter(35, "HelperText", "Min 8 chars, upper + lower + digit + symbol.");
                        // The field's validation delegates to PasswordGenerator.Validate, whose
                        // returned string is shown as the error text.
                        item.AddComponentParameter(36, "Validation", new Func<string, string>(PasswordGenerator.Validate));
                        item.AddComponentParameter(37, "OnGenerated",
                            EventCallback.Factory.Create<string>(this, OnPasswordGenerated));
                        item.AddComponentParameter(38, "Value", _password);
                        item.AddComponentParameter(39, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, value => _password = value));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(41);
                    grid.AddComponentParameter(42, "xs", 12);
                    grid.AddAttribute(43, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(44);
                        item.AddComponentParameter(45, "Label", "Confirm Password");
                        item.AddComponentParameter(46, "InputType", InputType.Password);
                        item.AddComponentParameter(47, "Variant", Variant.Outlined);
                        item.AddComponentParameter(48, "Required", true);
                        // Compares against _password as it is when validation runs. A null result
                        // counts as valid, and any other string becomes the error message.
                        item.AddComponentParameter(49, "Validation",
                            new Func<string, string?>(v => v == _password ? null : "Passwords do not match."));
                        item.AddComponentParameter(50, "Value", _confirm);
                        item.AddComponentParameter(51, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, value => _confirm = value));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                form.CloseComponent();
            }));
            // The reference capture sits inside the MudForm frame, before CloseComponent, so _form
            // receives the form instance.
            content.AddComponentReferenceCapture(52, value => _form = (MudForm)value);
            content.CloseComponent();
        }));

        builder.AddAttribute(53, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(54);
            actions.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(56, "ChildContent", (RenderFragment)(text => text.AddContent(57, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(59);
            actions.AddComponentParameter(60, "Variant", Variant.Filled);
            actions.AddComponentParameter(61, "Color", Color.Warning);
            actions.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
            // Reevaluated on each render, so the button enables once IsValidChanged has set _valid
            // to true.
            actions.AddComponentParameter(63, "Disabled", !_valid);
            actions.AddAttribute(64, "ChildContent", (RenderFragment)(text => text.AddContent(65, "Reset Password")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private async Task OnPasswordGenerated(string pwd)
    {
        // Setting both fields to the same generated value lets the confirm validator pass without
        // the user retyping it.
        _password = pwd;
        _confirm = pwd;
        // Both fields change at once: re-render and wait a tick so the form
        // sees the new values before it is validated again.
        StateHasChanged();
        await Task.Delay(50);
        await _form.Validate();
    }

    private async Task SubmitAsync()
    {
        // Revalidates so the form can report its current validity through the bound callback
        // before _valid is read.
        await _form.Validate();
        if (!_valid) return;
        // Repeats the match check apart from the form's validators. On a mismatch it warns through
        // the snackbar and leaves the dialog open.
        if (_password != _confirm)
        {
            Snackbar.Add("Passwords do not match.", Severity.Warning);
            return;
        }

        // The caller receives the plain password string as the dialog result's data.
        MudDialog.Close(DialogResult.Ok(_password));
    }

    /// <summary>
    /// Cancelling ends the dialog without passing back any password.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
