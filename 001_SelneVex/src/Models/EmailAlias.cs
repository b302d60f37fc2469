namespace SelneVex.Models;

/// <summary>
/// A mail alias of a domain.
/// </summary>
public class EmailAlias
{
    public int Id { get; set; }
    public int DomainId { get; set; }
}
