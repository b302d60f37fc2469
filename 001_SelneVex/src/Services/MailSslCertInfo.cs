/*
 * Certificate details for listing, and a domain paired with its optional mail certificate record.
 */
namespace SelneVex.Services;

public record MailSslCertInfo(
    string SubjectCN,
    string Issuer,
    string Thumbprint,
    DateTime NotBefore,
    DateTime NotAfter,
    int DaysRemaining,
    bool HasPrivateKey);

public record DomainMailCertStatus(SelneVex.Models.Domain Domain, SelneVex.Models.MailSslCert? Cert);
