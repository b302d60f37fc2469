namespace SelneVex.Models;

/// <summary>
/// A client with its reseller, hosting plan and domain count.
/// </summary>
public class ClientSummary
{
    public AppUser User { get; set; } = null!;
    public string? ResellerName { get; set; }
    public string? PlanName { get; set; }
    public int DomainCount { get; set; }
}
