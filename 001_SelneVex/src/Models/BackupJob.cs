namespace SelneVex.Models;

/// <summary>
/// A scheduled backup of site files or databases; Targets holds a JSON list of BackupTarget.
/// </summary>
public class BackupJob
{
    public int Id { get; set; }
    public string OwnerId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int? DomainId { get; set; }
    /// <summary>Cron expression, evaluated in the server's local time zone.</summary>
    public string? Schedule { get; set; }
    public string Targets { get; set; } = "[]";
    public string DestinationType { get; set; } = "Local";
    public string Destination { get; set; } = string.Empty;
    public string? FtpHost { get; set; }
    public int? FtpPort { get; set; }
    public string? FtpUsername { get; set; }
    public string? FtpPasswordEncrypted { get; set; }
    public bool FtpUseSsl { get; set; }
    public bool IsEnabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
