using SelneVex.Models;
using SelneVex.Data;
using Microsoft.Web.Administration;

namespace SelneVex.Services;

/// <summary>
/// Handles mail server certificates, SNI, and the webmail site binding.
/// </summary>
public interface IMailSslService
{
    /// <summary>Lists available store certificates.</summary>
    List<MailSslCertInfo> GetAvailableCertificates();

    /// <summary>Gets the CN of the currently configured certificate.</summary>
    string GetCurrentCertificateCN();

    /// <summary>Returns whether SNI hostname routing is enabled.</summary>
    bool GetSniEnabled();

    /// <summary>Sets a certificate as the default by its Subject CN.</summary>
    void SetDefaultCertificate(string subjectCN);

    /// <summary>Enables or disables SNI hostname routing.</summary>
    void SetSniEnabled(bool enabled);

    /// <summary>Restarts the mail services.</summary>
    Task RestartMailServicesAsync();

    /// <summary>Lists IIS site names.</summary>
    List<string> GetIisSites();

    /// <summary>Finds an installed store certificate that covers the given hostname.</summary>
    string? FindStoreCertThumbprintByHost(string host);

    /// <summary>
    /// Applies a store certificate to the webmail domain.
    /// </summary>
    Task<bool> SecureWebmailAsync(string webmailHostname, string thumbprint, string siteName);

    /// <summary>Returns panel domains with mail hostnames and cert status.</summary>
    Task<List<DomainMailCertStatus>> GetDomainsWithCertStatusAsync();

    /// <summary>Creates or updates a MailSslCert record for a domain.</summary>
    Task<SelneVex.Models.MailSslCert> EnsureMailCertRecordAsync(int domainId, string mailHostname, string challengeType, bool includeWebmail = true, string? webmailHostname = null);

    /// <summary>Deletes a MailSslCert record.</summary>
    Task RemoveMailCertAsync(int id);

    /// <summary>Enables or disables auto-renew on a MailSslCert record.</summary>
    Task SetAutoRenewAsync(int id, bool enabled);

    /// <summary>Renews expiring mail certificates.</summary>
    Task RenewExpiringMailCertsAsync(IAcmeService acme);

    /// <summary>Builds the default mail hostname for a domain.</summary>
    string GetDefaultMailHostname(string domainName);

    /// <summary>Builds the default webmail hostname for a domain.</summary>
    string GetDefaultWebmailHostname(string domainName);
}
