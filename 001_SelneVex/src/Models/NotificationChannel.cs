namespace SelneVex.Models;

/// <summary>
/// Where alerts are sent: Type is "Email" (SMTP fields) or "Webhook" (URL and signing secret).
/// </summary>
public class NotificationChannel
{
    public int Id { get; set; }
    public string OwnerId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "Email";
    /// <summary>Only enabled channels send; the channel dialog never sets this.</summary>
    public bool IsEnabled { get; set; } = true;

    public string? EmailAddress { get; set; }
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; }
    public string? SmtpUsername { get; set; }
    public string? SmtpPasswordEncrypted { get; set; }
    public bool SmtpUseSsl { get; set; }

    public string? WebhookUrl { get; set; }
    public string? WebhookSecretEncrypted { get; set; }
}
