namespace SelneVex.Models;

/// <summary>
/// The mail-server certificate of a domain (one per domain). Status is Pending, Issuing, Active or Failed.
/// </summary>
public class MailSslCert
{
    public int Id { get; set; }
    public int DomainId { get; set; }
    public Domain? Domain { get; set; }
    public string MailHostname { get; set; } = string.Empty;
    public bool IncludeWebmail { get; set; }
    public string? WebmailHostname { get; set; }
    public string ChallengeType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool AutoRenew { get; set; }
    public string? Thumbprint { get; set; }
    public string? Issuer { get; set; }
    public DateTime? IssuedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? LastError { get; set; }
}
