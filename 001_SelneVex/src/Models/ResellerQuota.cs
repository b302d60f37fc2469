namespace SelneVex.Models;

/// <summary>
/// Resource limits of one reseller account.
/// </summary>
public class ResellerQuota
{
    public int Id { get; set; }
    public string ResellerId { get; set; } = string.Empty;
    public int MaxDomains { get; set; }
    public int MaxDatabases { get; set; }
    public long MaxDiskMb { get; set; }
    public long MaxBandwidthMb { get; set; }
    public int MaxEmailAccounts { get; set; }
    public int MaxFtpUsers { get; set; }
}
