/*
 * Declares certificate listing, upload, site binding, deletion, detail lookup, expiry listing and
 * renewal.
 */
using SelneVex.Models;

namespace SelneVex.Services;

public interface ISslService
{
    Task<List<SslCertificate>> GetCertificatesAsync();
    /// <summary>
    /// password and domainId may be null, and isPfx tells the method how certBytes is encoded.
    /// </summary>
    Task<SslCertificate> UploadCertificateAsync(byte[] certBytes, string? password, bool isPfx, int? domainId);
    Task BindCertificateToSiteAsync(int certId, int domainId, int port = 443);
    Task DeleteCertificateAsync(int certId);
    SslCertificateDetail GetCertificateDetail(SslCertificate cert);
    Task<List<SslCertificate>> GetExpiringCertsAsync();
    /// <summary>
    /// Renewal receives the ACME service as an argument instead of holding it.
    /// </summary>
    Task RenewExpiringCertsAsync(IAcmeService acme);
}
