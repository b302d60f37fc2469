namespace SelneVex.Models;

/// <summary>
/// A domain user with its parent client and the number of domains it may access.
/// </summary>
public class DomainUserSummary
{
    public AppUser User { get; set; } = null!;
    public string? ParentClientName { get; set; }
    public int DomainCount { get; set; }
}
