namespace SelneVex.Models;

/// <summary>
/// An extra host name served by a domain's site.
/// </summary>
public class DomainAlias
{
    public int Id { get; set; }
    public int DomainId { get; set; }
    public string AliasName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool HasSsl { get; set; }
    public string? SslThumbprint { get; set; }
}
