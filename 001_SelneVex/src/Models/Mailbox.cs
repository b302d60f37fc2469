namespace SelneVex.Models;

/// <summary>
/// A mail account under a domain.
/// </summary>
public class Mailbox
{
    public int Id { get; set; }
    public int DomainId { get; set; }
    public Domain? Domain { get; set; }
    public string Address { get; set; } = string.Empty;

    /// <summary>Encrypted password; holds the plain password only until CreateMailboxAsync encrypts it.</summary>
    public string PasswordEncrypted { get; set; } = string.Empty;
    public long QuotaMb { get; set; }
    public bool IsActive { get; set; }
    public string OwnerId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}
