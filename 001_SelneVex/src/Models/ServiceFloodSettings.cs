namespace SelneVex.Models;

/// <summary>
/// SMTP/FTP failed-login and DNS query-rate thresholds, stored as JSON by
/// ServiceFloodProtectionService.
/// </summary>
public class ServiceFloodSettings
{
    public bool SmtpEnabled { get; set; } = true;
    public int SmtpFailuresPerWindow { get; set; } = 10;
    public int SmtpWindowSeconds { get; set; } = 300;
    public bool SmtpAutoBlock { get; set; } = true;
    public bool SmtpGroupBySubnet { get; set; }
    /// <summary>Overrides the MailEnable log folder read from the registry.</summary>
    public string? MailEnableLogDir { get; set; }

    public bool FtpEnabled { get; set; } = true;
    public int FtpFailuresPerWindow { get; set; } = 10;
    public int FtpWindowSeconds { get; set; } = 300;
    public bool FtpAutoBlock { get; set; } = true;

    public bool DnsEnabled { get; set; } = true;
    public int DnsQpsAlertThreshold { get; set; } = 1000;

    public int BlockMinutes { get; set; } = 60;
    /// <summary>IPs or CIDR ranges never blocked.</summary>
    public List<string> Whitelist { get; set; } = new();
}
