namespace SelneVex.Models;

/// <summary>
/// Forwards mail from one address of a domain to another address.
/// </summary>
public class EmailForwarder
{
    public int Id { get; set; }
    public int DomainId { get; set; }
    public Domain? Domain { get; set; }
    public string OwnerId { get; set; } = string.Empty;
    public string SourceAddress { get; set; } = string.Empty;
    public string DestinationAddress { get; set; } = string.Empty;
    public bool IsActive { get; set; }

    /// <summary>True when stored as a redirection on the source mailbox rather than an alias.</summary>
    public bool IsMailboxRedirection { get; set; }
    public bool KeepCopy { get; set; }
    public DateTime CreatedAt { get; set; }
}
