/*
 * A MudBlazor dialog that gathers a username, a password and read/write flags for a new FTP
 * account under the domain given by DomainId, with DocumentRoot as its home directory. The render
 * tree is built by hand from the private fields, and each input's ValueChanged callback writes
 * straight back into those fields. Create runs Submit, which validates, sets the busy flag, builds
 * an FtpAccount and passes it with the password to the FTP service, then closes the dialog with a
 * true result. Validation messages live in two string fields that the next render displays.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using SelneVex.Components.Shared;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Ftp;

public class FtpAccountFormDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the hosting dialog; Submit and Cancel use it with the null-forgiving operator,
    /// so both expect it to be set when the buttons are clicked.
    /// </summary>
    [CascadingParameter] private MudDialogInstance? MudDialog { get; set; }
    [Inject] private ILogger<FtpAccountFormDialog>? Logger { get; set; }
    [Inject] private ICurrentUserService CurrentUser { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Parameter] public int DomainId { get; set; }
    [Inject] private IFtpService FtpService { get; set; } = null!;
    [Parameter] public string DocumentRoot { get; set; } = string.Empty;

    private string _username = string.Empty;
    private string _password = string.Empty;
    private bool _canRead = true;
    private bool _canWrite = true;
    /// <summary>
    /// True while CreateAccountAsync is pending; the render then disables the username field, both
    /// checkboxes and both buttons, and puts a spinner in the Create button.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// An empty string means no error. Validate resets and refills these, and the render turns a
    /// non-empty value into the username field's Error flag or the password caption.
    /// </summary>
    private string _usernameError = string.Empty;
    private string _passwordError = string.Empty;

    /// <summary>
    /// The integer passed with each builder call is the frame's sequence number, which Blazor uses
    /// to match frames between renders, so each call site keeps a fixed number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);

        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddAttribute(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, "Add FTP Account")));
            title.CloseComponent();
        }));

        builder.AddAttribute(6, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(7);
            content.AddAttribute(8, "Label", "Username");
            content.AddAttribute(9, "Required", true);
            content.AddAttribute(10, "Class", "mb-3");
            content.AddAttribute(11, "Error", !string.IsNullOrEmpty(_usernameError));
            content.AddAttribute(12, "ErrorText", _usernameError);
            content.AddAttribute(13, "HelperText", "3–32 chars, letters/numbers/underscore/hyphen only");
            content.AddAttribute(14, "Disabled", _busy);
            content.AddAttribute(15, "Value", _username);
            // Typing only updates the field; nothing is revalidated until the next Submit, so an
            // error message stays visible until then.
            content.AddAttribute(16, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _username = value));
            content.CloseComponent();

            content.OpenComponent<PasswordField>(18);
            content.AddAttribute(19, "Label", "Password");
            content.AddAttribute(20, "Required", true);
            content.AddAttribute(21, "Class", "mb-3");
            content.AddAttribute(22, "HelperText", "Min 8 chars, mixed case + number or symbol");
            content.AddAttribute(23, "Value", _password);
            content.AddAttribute(24, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _password = value));
            content.CloseComponent();

            // PasswordField has no error parameters, so the password error is shown beneath it.
            if (!string.IsNullOrEmpty(_passwordError))
            {
                // This caption appears only after a Submit that failed validation and disappears
                // when a later Submit clears the message.
                content.OpenComponent<MudText>(25);
                content.AddAttribute(64, "Color", Color.Error);
                content.AddAttribute(65, "Typo", Typo.caption);
                content.AddAttribute(66, "ChildContent", (RenderFragment)(text => text.AddContent(67, _passwordError)));
                content.CloseComponent();
            }

            content.OpenComponent<MudAlert>(26);
            content.AddAttribute(27, "Severity", Severity.Info);
            content.AddAttribute(28, "Class", "mb-3");
            content.AddAttribute(29, "Dense", true);
            content.AddAttribute(30, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddMarkupContent(31, "Home directory: ");
                alert.OpenElement(32, "strong");
                // The same DocumentRoot value becomes the account's HomeDirectory in Submit.
                alert.AddContent(33, DocumentRoot);
                alert.CloseElement();
            }));
            content.CloseComponent();

            content.OpenComponent<MudCheckBox<bool>>(35);
            content.AddAttribute(36, "Label", "Allow Read");
            content.AddAttribute(37, "Disabled", _busy);
            content.AddAttribute(38, "Value", _canRead);
            content.AddAttribute(39, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _canRead = value));
            content.CloseComponent();

            content.OpenComponent<MudCheckBox<bool>>(41);
            content.AddAttribute(42, "Label", "Allow Write");
            content.AddAttribute(43, "Disabled", _busy);
            content.AddAttribute(44, "Value", _canWrite);
            content.AddAttribute(45, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _canWrite = value));
            content.CloseComponent();
        }));

        builder.AddAttribute(46, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(47);
            actions.AddAttribute(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(49, "Disabled", _busy);
            actions.AddAttribute(50, "ChildContent", (RenderFragment)(text => text.AddContent(51, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(53);
            actions.AddAttribute(54, "Variant", Variant.Filled);
            actions.AddAttribute(55, "Color", Color.Primary);
            actions.AddAttribute(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            actions.AddAttribute(57, "Disabled", _busy);
            actions.AddAttribute(58, "ChildContent", (RenderFragment)(text =>
            {
                if (_busy)
                {
                    text.OpenComponent<MudProgressCircular>(59);
                    text.AddAttribute(60, "Size", Size.Small);
                    text.AddAttribute(61, "Indeterminate", true);
                    text.AddAttribute(62, "Class", "mr-2");
                    text.CloseComponent();
                }
                text.AddContent(63, "Create");
            }));
            actions.CloseComponent();
        }));

        builder.CloseComponent();
    }

    /// <summary>
    /// Both messages are cleared first, then the username rules run in order and only the first
    /// failure is reported: blank, length outside 3–32, then any character other than a letter,
    /// digit, underscore or hyphen. For example "ab" gives the length message, while "bad name" is
    /// 8 characters long but fails the pattern because of the space. The password is checked for
    /// blank, then for fewer than 8 characters. The result is true only when both messages are
    /// still empty.
    /// </summary>
    private bool Validate()
    {
        _usernameError = string.Empty;
        _passwordError = string.Empty;
        if (string.IsNullOrWhiteSpace(_username))
            _usernameError = "Username is required.";
        else if (_username.Length < 3 || _username.Length > 32)
            _usernameError = "Must be 3–32 characters.";
        else if (!Regex.IsMatch(_username, @"^[a-zA-Z0-9_\-]+$"))
            _usernameError = "Only letters, numbers, underscore and hyphen allowed.";

        if (string.IsNullOrWhiteSpace(_password))
            _passwordError = "Password is required.";
        else if (_password.Length < 8)
            _passwordError = "Password must be at least 8 characters.";

        return string.IsNullOrEmpty(_usernameError) && string.IsNullOrEmpty(_passwordError);
    }

    private async Task Submit()
    {
        Logger?.LogInformation("FTP Submit: user='{User}' domainId={Dom}", _username, DomainId);

        if (!Validate())
        {
            Logger?.LogInformation("FTP Submit: validation failed — userErr={UE} pwdErr={PE}", _usernameError, _passwordError);
            StateHasChanged();
            return;
        }
        _busy = true;
        // Rendering here shows the disabled controls and spinner before the service call starts.
        StateHasChanged();
        try
        {
            // The username is trimmed, the owner falls back to an empty string when there is no
            // current user id, and the creation time is taken in UTC.
            var account = new FtpAccount
            {
                DomainId      = DomainId,
                Username      = _username.Trim(),
                HomeDirectory = DocumentRoot,
                CanRead       = _canRead,
                CanWrite      = _canWrite,
                OwnerId       = CurrentUser.UserId ?? string.Empty,
                IsActive      = true,
                CreatedAt     = DateTime.UtcNow
            };
            // If this throws, the dialog stays open with its values, the exception message goes to
            // a snackbar, and the finally block clears _busy so the user can try again.
            await FtpService.CreateAccountAsync(account, _password);
            Snackbar.Add("FTP account created successfully.", Severity.Success);
            // Closing with Ok(true) lets the opener tell a created account apart from the Cancel
            // path.
            MudDialog!.Close(DialogResult.Ok(true));
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "FTP Submit: exception in CreateAccountAsync");
            Snackbar.Add($"Failed: {ex.Message}", Severity.Error);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Closes the dialog as cancelled, with no account created.
    /// </summary>
    private void Cancel() => MudDialog!.Cancel();
}
