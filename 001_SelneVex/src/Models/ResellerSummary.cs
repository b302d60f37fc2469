namespace SelneVex.Models;

/// <summary>
/// A reseller with its quota and counts of clients and domains.
/// </summary>
public class ResellerSummary
{
    public AppUser User { get; set; } = null!;
    /// <summary>Null when the reseller has no quota row yet.</summary>
    public ResellerQuota? Quota { get; set; }
    public int ClientCount { get; set; }
    public int DomainCount { get; set; }
}
