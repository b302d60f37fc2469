using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Text.RegularExpressions;
using SelneVex.Components.Shared;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Email;

/// <summary>
/// Dialog that collects a new mailbox's local part, password, quota and active flag for one domain.
/// It saves nothing itself: on submit it builds a Mailbox and returns it through the dialog result
/// to whoever opened the dialog.
/// </summary>
public class MailboxFormDialog : ComponentBase
{
    /// <summary>
    /// Whole-string match against ASCII letters, digits, dot, underscore and hyphen only. Dot
    /// placement rules are checked separately in ValidateUsername, because this pattern accepts
    /// ".a", "a." and "a..b".
    /// </summary>
    private static readonly Regex _usernameRegex = new(@"^[a-zA-Z0-9._\-]+$",
        RegexOptions.Compiled);

    /// <summary>
    /// Filled by the reference capture on the MudForm during the first render. SubmitAsync and
    /// OnPasswordGenerated call Validate on it, so they rely on the dialog having rendered at least
    /// once.
    /// </summary>
    private MudForm _form = null!;
    /// <summary>
    /// Mirrors the MudForm's IsValid through IsValidChanged. It keeps the Create button disabled
    /// while any field fails its validation.
    /// </summary>
    private bool _valid;
    /// <summary>
    /// Set only when submitting succeeds, just before the dialog closes. It disables both buttons
    /// and swaps in the spinner, so a second click cannot close the dialog twice.
    /// </summary>
    private bool _saving;

    [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    [Parameter] public int DomainId { get; set; }
    [Parameter] public string DomainName { get; set; } = "";

    // Internal fields
    private string _username = "";
    private string _password = "";
    private string _confirmPassword = "";
    /// <summary>
    /// Default of 1024 MB, inside the 1 to 102400 range enforced by the quota field.
    /// </summary>
    private long _quotaMb = 1024L;
    private bool _isActive = true;

    // User types only the local part; strip any accidental @host suffix so that
    // ValidateUsername (which rejects '@') and the typed _username stay aligned.
    private string Username
    {
        get => _username;
        set
        {
            var v = value ?? "";
            var at = v.IndexOf('@');
            // Example: typing "bob@other" stores "bob". A value starting with '@' stores an empty
            // string, which then fails the required check.
            _username = at >= 0 ? v[..at] : v;
        }
    }

    /// <summary>
    /// Render tree written by hand instead of markup. Sequence numbers restart at 0 inside each
    /// RenderFragment lambda and must stay fixed per call site, because Blazor diffs frames by
    /// these numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);

        builder.AddComponentParameter(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudStack>(0);
            title.AddComponentParameter(1, "Row", true);
            title.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
            title.AddComponentParameter(3, "Spacing", 2);
            title.AddComponentParameter(4, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudIcon>(0);
                // Raw SVG path markup passed as the icon content.
                stack.AddComponentParameter(1, "Icon",
                    "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm0 4l-8 5-8-5V6l8 5 8-5v2z\"/>");
                stack.CloseComponent();

                stack.OpenComponent<MudText>(2);
                stack.AddComponentParameter(3, "Typo", Typo.h6);
                stack.AddComponentParameter(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, "New Mailbox")));
                stack.CloseComponent();
            }));
            title.CloseComponent();
        }));

        builder.AddComponentParameter(2, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudForm>(0);
            // Two-way binding of form validity: MudForm reports changes through the callback
            // below, and the value is fed back on each render.
            content.AddComponentParameter(1, "IsValid", _valid);
            content.AddComponentParameter(2, "IsValidChanged", EventCallback.Factory.Create<bool>(this, v => _valid = v));
            content.AddComponentParameter(3, "ChildContent", (RenderFragment)(form =>
            {
                form.OpenComponent<MudGrid>(0);
                form.AddComponentParameter(1, "Spacing", 2);
                form.AddComponentParameter(2, "ChildContent", (RenderFragment)(grid =>
                {
                    // Username (local part)
                    grid.OpenComponent<MudItem>(0);
                    grid.AddComponentParameter(1, "xs", 12);
                    grid.AddComponentParameter(2, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(0);
                        item.AddComponentParameter(1, "Label", "Username");
                        item.AddComponentParameter(2, "Placeholder", "user");
                        item.AddComponentParameter(3, "Variant", Variant.Outlined);
                        item.AddComponentParameter(4, "Required", true);
                        item.AddComponentParameter(5, "RequiredError", "Username is required.");
                        item.AddComponentParameter(6, "Immediate", true);
                        item.AddAttribute(7, "autocomplete", "off");
                        item.AddAttribute(8, "name", "vp-mailbox-localpart");
                        // The same validator also drives the helper text below, so the helper text
                        // and the error message always agree.
                        item.AddComponentParameter(9, "Validation", new Func<string, string?>(ValidateUsername));
                        // Recomputed on every render from _username. Example: for "info" the
                        // helper shows "info", "@" and DomainName. For an empty or invalid value
                        // it falls back to the hint text.
                        item.AddComponentParameter(10, "HelperText",
                            !string.IsNullOrWhiteSpace(_username) && ValidateUsername(_username) == null
                                ? "Full address will be: " + _username + "@" + DomainName
                                : "Enter mail ID (e.g. admin, info, support)");
                        item.AddComponentParameter(11, "Adornment", Adornment.End);
                        item.AddComponentParameter(12, "AdornmentText", "@" + DomainName);
                        // Bound through the Username property rather than _username, so every edit
                        // passes through the setter that cuts off any '@' suffix.
                        item.AddComponentParameter(13, "Value", Username);
                        item.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Username = v));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    // Password
                    grid.OpenComponent<MudItem>(3);
                    grid.AddComponentParameter(4, "xs", 12);
                    grid.AddComponentParameter(5, "sm", 6);
                    grid.AddComponentParameter(6, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<PasswordField>(0);
                        item.AddComponentParameter(1, "Label", "Password");
                        item.AddComponentParameter(2, "Required", true);
                        item.AddComponentParameter(3, "HelperText", "Min 8 chars, upper + lower + digit + symbol.");
                        // Password rules are delegated to PasswordGenerator.Validate, and its
                        // returned message is shown as the field error.
                        item.AddComponentParameter(4, "Validation", new Func<string, string>(PasswordGenerator.Validate));
                        // A generated password fills both the password and the confirmation field;
                        // see OnPasswordGenerated.
                        item.AddComponentParameter(5, "OnGenerated", EventCallback.Factory.Create<string>(this, OnPasswordGenerated));
                        item.AddComponentParameter(6, "Value", _password);
                        item.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _password = v));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    // Confirm password
                    grid.OpenComponent<MudItem>(7);
                    grid.AddComponentParameter(8, "xs", 12);
                    grid.AddComponentParameter(9, "sm", 6);
                    grid.AddComponentParameter(10, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(0);
                        item.AddComponentParameter(1, "Label", "Confirm Password");
                        item.AddComponentParameter(2, "InputType", InputType.Password);
                        item.AddComponentParameter(3, "Variant", Variant.Outlined);
                        item.AddComponentParameter(4, "Required", true);
                        item.AddAttribute(5, "autocomplete", "new-password");
                        item.AddAttribute(6, "name", "vp-mailbox-confirm");
                        item.AddComponentParameter(7, "RequiredError", "Confirm password is required.");
                        // The closure reads _password at validation time. Changing the password
                        // therefore updates the mismatch message on this field only when this
                        // field or the whole form is validated again.
                        item.AddComponentParameter(8, "Validation",
                            new Func<string, string?>(v => v == _password ? null : "Passwords do not match."));
                        item.AddComponentParameter(9, "Value", _confirmPassword);
                        item.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _confirmPassword = v));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    // Quota
                    grid.OpenComponent<MudItem>(11);
                    grid.AddComponentParameter(12, "xs", 12);
                    grid.AddComponentParameter(13, "sm", 6);
                    grid.AddComponentParameter(14, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudNumericField<long>>(0);
                        item.AddComponentParameter(1, "Label", "Quota (MB)");
                        item.AddComponentParameter(2, "Variant", Variant.Outlined);
                        item.AddComponentParameter(3, "Min", 1L);
                        // Upper bound of 102400 MB, which is 100 GB; Min keeps the quota at least
                        // 1 MB.
                        item.AddComponentParameter(4, "Max", 102400L);
                        item.AddComponentParameter(5, "HelperText", "Storage quota in MB (e.g. 1024 = 1 GB)");
                        item.AddComponentParameter(6, "Value", _quotaMb);
                        item.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<long>(this, v => _quotaMb = v));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    // Active
                    grid.OpenComponent<MudItem>(15);
                    grid.AddComponentParameter(16, "xs", 12);
                    grid.AddComponentParameter(17, "sm", 6);
                    grid.AddComponentParameter(18, "Class", "d-flex align-center");
                    grid.AddComponentParameter(19, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudSwitch<bool>>(0);
                        item.AddComponentParameter(1, "Label", "Active");
                        item.AddComponentParameter(2, "Color", Color.Success);
                        item.AddComponentParameter(3, "Value", _isActive);
                        item.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _isActive = v));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                form.CloseComponent();
            }));
            // Captures the MudForm instance into _form. It is added after all of the form's
            // parameters, because Blazor requires reference captures to follow a component's
            // attributes.
            content.AddComponentReferenceCapture(4, r => _form = (MudForm)r);
            content.CloseComponent();
        }));

        builder.AddComponentParameter(3, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            actions.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            // Cancel stays usable during normal editing and is locked only once submission has
            // started.
            actions.AddComponentParameter(2, "Disabled", _saving);
            actions.AddComponentParameter(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(4);
            actions.AddComponentParameter(5, "Variant", Variant.Filled);
            actions.AddComponentParameter(6, "Color", Color.Primary);
            actions.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
            // Create is enabled only while the form reports valid and no submission is in
            // progress.
            actions.AddComponentParameter(8, "Disabled", _saving || !_valid);
            actions.AddComponentParameter(9, "ChildContent", (RenderFragment)(b =>
            {
                if (_saving)
                {
                    b.OpenComponent<MudProgressCircular>(0);
                    b.AddComponentParameter(1, "Size", Size.Small);
                    b.AddComponentParameter(2, "Indeterminate", true);
                    b.AddComponentParameter(3, "Class", "mr-1");
                    b.CloseComponent();
                }
                b.AddContent(4, "Create Mailbox");
            }));
            actions.CloseComponent();
        }));

        builder.CloseComponent();
    }

    /// <summary>
    /// Checks run in order and the first failure wins. Examples: "   " gives the required message,
    /// "a b" fails the pattern, ".x" passes the pattern but is rejected for the leading dot, and
    /// "a..b" passes both and is caught by the consecutive-dot check.
    /// </summary>
    private string? ValidateUsername(string value)
    {
        if (string.IsNullOrWhiteSpace(value))        return "Username is required.";
        if (value.Contains('@'))                     return "Username must not contain '@'.";
        // 64 is the length limit for an address local part.
        if (value.Length > 64)                       return "Username must be 64 characters or fewer.";
        if (!_usernameRegex.IsMatch(value))          return "Only letters, numbers, dots, hyphens, and underscores are allowed.";
        if (value.StartsWith('.') || value.EndsWith('.')) return "Username must not start or end with a dot.";
        if (value.Contains(".."))                    return "Username must not contain consecutive dots.";
        return null;
    }

    /// <summary>
    /// The generated value is written to both fields, and a re-render is requested through
    /// InvokeAsync. After a 50 ms pause the form is validated, so Validate runs after the fields
    /// have been given the new value rather than the old one.
    /// </summary>
    private async Task OnPasswordGenerated(string pwd)
    {
        _password        = pwd;
        _confirmPassword = pwd;
        await InvokeAsync(StateHasChanged);
        await Task.Delay(50);
        await _form.Validate();
    }

    private async Task SubmitAsync()
    {
        // Forces validation of every field, including ones the user never touched. The _valid flag
        // is then set by IsValidChanged.
        await _form.Validate();
        if (!_valid) return;

        // A second equality check, independent of the confirmation field's validator, shown as a
        // snackbar warning.
        if (_password != _confirmPassword)
        {
            Snackbar.Add("Passwords do not match.", Severity.Warning);
            return;
        }

        var mailbox = new Mailbox
        {
            DomainId          = DomainId,
            Address           = _username.Trim().ToLowerInvariant() + "@" + DomainName,
            PasswordEncrypted = _password,
            QuotaMb           = _quotaMb,
            IsActive          = _isActive,
            CreatedAt         = DateTime.UtcNow,
        };

        _saving = true;
        // Closes with the built Mailbox as the dialog's OK data; the caller decides what to do
        // with it.
        MudDialog.Close(DialogResult.Ok(mailbox));
    }

    /// <summary>
    /// Closes the dialog as cancelled, so no Mailbox is returned.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
