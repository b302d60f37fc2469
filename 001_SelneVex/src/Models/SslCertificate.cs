using System.ComponentModel.DataAnnotations.Schema;

namespace SelneVex.Models;

/// <summary>
/// A website certificate recorded by the panel (uploaded or issued through ACME).
/// </summary>
public class SslCertificate
{
    public int Id { get; set; }
    public int? DomainId { get; set; }
    public Domain? Domain { get; set; }
    public string OwnerId { get; set; } = string.Empty;
    public string CommonName { get; set; } = string.Empty;
    public string? SubjectAlternativeNames { get; set; }
    public string Issuer { get; set; } = string.Empty;
    public string Thumbprint { get; set; } = string.Empty;
    public DateTime ValidFrom { get; set; }
    public DateTime ValidTo { get; set; }
    public bool AutoRenew { get; set; }
    public bool IsAcme { get; set; }
    public string? AcmeChallengeType { get; set; }

    /// <summary>Whole days until ValidTo (negative once expired); not stored.</summary>
    [NotMapped]
    public int DaysRemaining => (int)(ValidTo - DateTime.UtcNow).TotalDays;
}
