/*
 * Stores a plan's disk and bandwidth quotas in megabytes and its maximum counts of domains,
 * databases, mail accounts and FTP users; AllowedAppTypes reuses the AppType type.
 */
namespace SelneVex.Models;

/// <summary>
/// A named set of hosting limits.
/// </summary>
public class HostingPlan
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public long DiskQuotaMb { get; set; }
    public long BandwidthQuotaMb { get; set; }
    public int MaxDomains { get; set; }
    public int MaxDatabases { get; set; }
    public int MaxEmailAccounts { get; set; }
    public int MaxFtpUsers { get; set; }
    public AppType AllowedAppTypes { get; set; }
    public bool IsDefault { get; set; }
}
