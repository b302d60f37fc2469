namespace SelneVex.Models;

/// <summary>
/// Grants a domain user access to one domain.
/// </summary>
public class DomainAccess
{
    public int Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public int DomainId { get; set; }
    public Domain? Domain { get; set; }
}
