/*
 * Shows a MudBlazor dialog, built in code, that collects a new notification channel of type SMTP
 * email or HTTPS webhook and saves it through the notification service. BuildRenderTree puts
 * together the title, form and buttons from separate fragment methods. Most fields bind directly
 * to _model, but the SMTP password and webhook secret are held in their own strings. The form
 * reports its validity into _valid, and Save stays disabled until it is true. Submit validates
 * again, sets the owner, copies any entered secrets onto the model and closes the dialog only when
 * the service call succeeds.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Notifications;

public class NotificationChannelDialog : ComponentBase
{
    /// <summary>
    /// Set by the reference capture when the MudForm renders; Submit calls Validate on it, which it
    /// can reach only from a button shown after that render.
    /// </summary>
    private MudForm _form = default!;
    /// <summary>
    /// Tracks the form's IsValid through the two-way binding below. It starts false, so Save is
    /// disabled until the form first reports itself valid.
    /// </summary>
    private bool _valid;

    /// <summary>
    /// Comes from the dialog host that shows this component; Submit and Cancel end the dialog
    /// through it.
    /// </summary>
    [CascadingParameter]
    private MudDialogInstance MudDialog { get; set; } = default!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private ICurrentUserService CurrentUser { get; set; } = default!;

    [Inject]
    private INotificationService NotificationService { get; set; } = default!;

    /// <summary>
    /// The defaults select Email with port 587 and SSL on, so the Email field group renders first.
    /// Type decides which group BuildFormFields emits on each render.
    /// </summary>
    private NotificationChannel _model = new()
    {
        Type = "Email",
        SmtpPort = 587,
        SmtpUseSsl = true
    };
    
    /// <summary>
    /// The secrets are kept apart from the model and are written onto it at submit only when
    /// non-empty.
    /// </summary>
    private string _smtpPassword = string.Empty;
    private string _webhookSecret = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each call has a fixed sequence number so the renderer's diff can match frames between
        // renders. The numbers continue through the nested fragment methods, so any new call needs
        // a number of its own.
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)BuildTitle);
        builder.AddAttribute(6, "DialogContent", (RenderFragment)BuildDialogContent);
        builder.AddAttribute(88, "DialogActions", (RenderFragment)BuildDialogActions);
        builder.CloseComponent();
    }

    private void BuildTitle(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.h6);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, "Add Notification Channel")));
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudForm>(7);
        // IsValid with IsValidChanged forms a two-way binding: the form pushes its validity into
        // _valid, and the next render updates Save's Disabled state.
        builder.AddComponentParameter(8, "IsValid", _valid);
        builder.AddComponentParameter(9, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _valid = value));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)BuildFormFields);
        // Stores the rendered MudForm instance so Submit can trigger validation on it.
        builder.AddComponentReferenceCapture(87, reference => _form = (MudForm)reference);
        builder.CloseComponent();
    }

    private void BuildFormFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(11);
        builder.AddComponentParameter(12, "Label", "Channel Name");
        builder.AddComponentParameter(13, "Required", true);
        builder.AddComponentParameter(14, "Class", "mb-3");
        builder.AddComponentParameter(15, "Value", _model.Name);
        builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Name = value));
        builder.CloseComponent();

        builder.OpenComponent<MudSelect<string>>(18);
        builder.AddComponentParameter(19, "Label", "Type");
        builder.AddComponentParameter(20, "Required", true);
        builder.AddComponentParameter(21, "Class", "mb-3");
        builder.AddComponentParameter(22, "Value", _model.Type);
        builder.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Type = value));
        // These item values must match the "Email" string compared below, or the Email fields will
        // not appear.
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(items =>
        {
            items.OpenComponent<MudSelectItem<string>>(25);
            items.AddComponentParameter(26, "Value", "Email");
            items.AddAttribute(27, "ChildContent", (RenderFragment)(text => text.AddContent(28, "Email (SMTP)")));
            items.CloseComponent();

            items.OpenComponent<MudSelectItem<string>>(30);
            items.AddComponentParameter(31, "Value", "Webhook");
            items.AddAttribute(32, "ChildContent", (RenderFragment)(text => text.AddContent(33, "Webhook (HTTPS)")));
            items.CloseComponent();
        }));
        builder.CloseComponent();

        // Any Type other than exactly "Email", including null, renders the webhook fields instead.
        if (_model.Type == "Email")
        {
            builder.OpenComponent<MudTextField<string>>(34);
            builder.AddComponentParameter(35, "Label", "To Email Address");
            builder.AddComponentParameter(36, "Required", true);
            builder.AddComponentParameter(37, "InputType", InputType.Email);
            builder.AddComponentParameter(38, "Class", "mb-3");
            builder.AddComponentParameter(39, "Value", _model.EmailAddress);
            builder.AddComponentParameter(40, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.EmailAddress = value));
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(42);
            builder.AddComponentParameter(43, "Label", "SMTP Host");
            builder.AddComponentParameter(44, "Required", true);
            builder.AddComponentParameter(45, "Class", "mb-3");
            builder.AddComponentParameter(46, "Value", _model.SmtpHost);
            builder.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.SmtpHost = value));
            builder.CloseComponent();

            // The field limits the value to the valid TCP port range 1 to 65535. Its starting
            // value is the 587 default.
            builder.OpenComponent<MudNumericField<int>>(49);
            builder.AddComponentParameter(50, "Label", "SMTP Port");
            builder.AddComponentParameter(51, "Min", 1);
            builder.AddComponentParameter(52, "Max", 65535);
            builder.AddComponentParameter(53, "Class", "mb-3");
            builder.AddComponentParameter(54, "Value", _model.SmtpPort);
            builder.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _model.SmtpPort = value));
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(57);
            builder.AddComponentParameter(58, "Label", "SMTP Username");
            builder.AddComponentParameter(59, "Class", "mb-3");
            builder.AddComponentParameter(60, "Value", _model.SmtpUsername);
            builder.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.SmtpUsername = value));
            builder.CloseComponent();

            // Bound to _smtpPassword rather than the model, so the model receives a password only
            // through Submit.
            builder.OpenComponent<MudTextField<string>>(63);
            builder.AddComponentParameter(64, "Label", "SMTP Password");
            builder.AddComponentParameter(65, "InputType", InputType.Password);
            builder.AddComponentParameter(66, "Class", "mb-3");
            builder.AddComponentParameter(67, "Value", _smtpPassword);
            builder.AddComponentParameter(68, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _smtpPassword = value));
            builder.CloseComponent();

            builder.OpenComponent<MudCheckBox<bool>>(70);
            builder.AddComponentParameter(71, "Label", "Use SSL/TLS");
            builder.AddComponentParameter(72, "Value", _model.SmtpUseSsl);
            builder.AddComponentParameter(73, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _model.SmtpUseSsl = value));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudTextField<string>>(74);
            builder.AddComponentParameter(75, "Label", "Webhook URL (HTTPS)");
            builder.AddComponentParameter(76, "Required", true);
            builder.AddComponentParameter(77, "Class", "mb-3");
            // The form only requires a value here. The HTTPS and address rules in the helper text
            // are not checked in this dialog.
            builder.AddComponentParameter(78, "HelperText", "Must be an HTTPS URL. RFC1918 private IPs are blocked.");
            builder.AddComponentParameter(79, "Value", _model.WebhookUrl);
            builder.AddComponentParameter(80, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.WebhookUrl = value));
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(82);
            builder.AddComponentParameter(83, "Label", "Webhook Secret (for HMAC-SHA256)");
            builder.AddComponentParameter(84, "Class", "mb-3");
            builder.AddComponentParameter(85, "Value", _webhookSecret);
            builder.AddComponentParameter(86, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _webhookSecret = value));
            builder.CloseComponent();
        }
    }

    private void BuildDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(89);
        builder.AddComponentParameter(90, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(91, "ChildContent", (RenderFragment)(text => text.AddContent(92, "Cancel")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(94);
        builder.AddComponentParameter(95, "Variant", Variant.Filled);
        builder.AddComponentParameter(96, "Color", Color.Primary);
        builder.AddComponentParameter(97, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
        // Re-evaluated on each render, so Save is enabled once _valid turns true.
        builder.AddComponentParameter(98, "Disabled", !_valid);
        builder.AddAttribute(99, "ChildContent", (RenderFragment)(text => text.AddContent(100, "Save")));
        builder.CloseComponent();
    }

    private async Task Submit()
    {
        // Runs every field validator before _valid is checked, so the check does not rely on a
        // result from before the last edit.
        await _form.Validate();
        if (!_valid) return;

        // A null user id is stored as an empty string rather than null.
        _model.OwnerId = CurrentUser.UserId ?? "";
        // An empty entry leaves the model's current value untouched. Fields hidden by a type
        // switch keep what was typed, so both secrets are copied if both were entered at some
        // point.
        if (!string.IsNullOrEmpty(_smtpPassword))
        {
            _model.SmtpPasswordEncrypted = _smtpPassword;
        }
        if (!string.IsNullOrEmpty(_webhookSecret))
        {
            _model.WebhookSecretEncrypted = _webhookSecret;
        }

        try
        {
            // On success the dialog closes with Ok(true). On an exception the message appears as
            // an error snackbar and the dialog stays open. _model keeps the owner and secrets, so
            // pressing Save again resubmits the same data.
            await NotificationService.CreateChannelAsync(_model);
            Snackbar.Add("Channel saved.", Severity.Success);
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Dismisses the dialog with a cancelled result and saves nothing.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
