namespace SelneVex.Models;

/// <summary>
/// One tracked source IP for SMTP or FTP failed logins.
/// </summary>
public class ServiceFloodStat
{
    public string IpAddress { get; set; } = string.Empty;
    /// <summary>"SMTP" or "FTP".</summary>
    public string Protocol { get; set; } = string.Empty;
    public int FailuresInWindow { get; set; }
    /// <summary>"Blocked" or "Tracking".</summary>
    public string Status { get; set; } = string.Empty;
    public DateTime LastSeenUtc { get; set; }
}
