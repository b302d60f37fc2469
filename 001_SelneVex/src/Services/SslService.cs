/*
 * Keeps each TLS certificate in step across three places: a database row, an entry in the My
 * certificate store, and IIS HTTPS bindings that point at the certificate by its hash. An upload
 * parses PFX, PEM or DER bytes, refuses a thumbprint that is already recorded, installs the
 * certificate in the store and saves the row. When a domain was given and the certificate has a
 * private key, the upload then binds it to that domain's site. A delete removes the bindings, the
 * domain references and the store entry only when no other row shares the thumbprint. Listing and
 * expiry queries are narrowed by the caller's role and ownership, and renewal hands each due
 * auto-renew row to the ACME service. Each public async method opens and disposes its own context
 * from the factory.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Web.Administration;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Uploaded and issued certificates: rows in SslCertificates, the certificate itself in the
/// machine store (LocalMachine\My; CurrentUser\My on hosts without a machine store), and
/// HTTPS bindings with the certificate hash on the domain's IIS site.
/// </summary>
public class SslService : ISslService
{
    /// <summary>
    /// Shared by GetExpiringCertsAsync and RenewExpiringCertsAsync as an upper bound only. A
    /// certificate ending in 20 days is included and one ending in 40 is not. An already expired
    /// certificate is included too.
    /// </summary>
    private const int ExpiryWindowDays = 30;
    /// <summary>
    /// Passed to IIS with every new binding, so it must name the same store that InstallToStore
    /// writes to (StoreName.My).
    /// </summary>
    private const string StoreNameMy = "My";

    /// <summary>
    /// A factory rather than one context, so every operation creates a short-lived context and
    /// disposes it.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbf;
    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;
    private readonly ResourceOwnershipService _ownership;

    public SslService(IDbContextFactory<AppDbContext> dbf, IEventLogService eventLog, ICurrentUserService currentUser,
        ResourceOwnershipService ownership)
    {
        _dbf = dbf; _eventLog = eventLog; _currentUser = currentUser; _ownership = ownership;
    }

    /// <summary>
    /// Used both as the event log user and, for uploads without a domain, as the row's OwnerId. It
    /// falls back to "system" when no user is signed in, such as during the renewal job.
    /// </summary>
    private string UserId => _currentUser.UserId ?? "system";

    public async Task<List<SslCertificate>> GetCertificatesAsync()
    {
        await using var db = _dbf.CreateDbContext();
        // Soonest-expiring first, because ValidTo is stored in UTC.
        return await VisibleCertificates(db).OrderBy(c => c.ValidTo).ToListAsync();
    }

    public async Task<SslCertificate> UploadCertificateAsync(byte[] certBytes, string? password, bool isPfx, int? domainId)
    {
        // Null or empty input is rejected before any database, store or IIS work.
        if (certBytes == null || certBytes.Length == 0)
            throw new ArgumentException("The certificate file is empty.");

        await using var db = _dbf.CreateDbContext();
        Domain? domain = null;
        if (domainId.HasValue)
        {
            // The ownership check runs before the lookup, and a missing domain then gives
            // KeyNotFoundException.
            if (!await _ownership.CanAccessDomainAsync(domainId.Value))
                throw new UnauthorizedAccessException("You do not own this domain.");
            domain = await db.Domains.FindAsync(domainId.Value)
                ?? throw new KeyNotFoundException("Domain not found.");
        }

        // The using disposes only this object. After InstallToStore the store holds its own entry,
        // which stays in place.
        using var cert = isPfx ? LoadPfx(certBytes, password) : LoadPem(certBytes);

        // The check covers all rows, not just those the caller can see. It runs before
        // InstallToStore, so a duplicate leaves the store untouched.
        if (await db.SslCertificates.AnyAsync(c => c.Thumbprint == cert.Thumbprint))
            throw new InvalidOperationException("This certificate has already been uploaded.");

        // Installing comes before the row is saved, so a store failure throws and no row is
        // written.
        InstallToStore(cert);

        // DNS names only; they are joined with ", " into one column, or left null when the
        // certificate has none.
        var sans = GetSubjectAlternativeNames(cert);
        // OwnerId follows the domain's owner, so the domain owner keeps access even when someone
        // else uploads. Without a domain, OwnerId is the uploader. Issuer uses the issuer's simple
        // name, and both dates are converted to UTC to match ValidTo comparisons elsewhere.
        var record = new SslCertificate
        {
            DomainId = domainId,
            OwnerId = domain?.OwnerId ?? UserId,
            CommonName = cert.GetNameInfo(X509NameType.SimpleName, false),
            SubjectAlternativeNames = sans.Count > 0 ? string.Join(", ", sans) : null,
            Issuer = cert.GetNameInfo(X509NameType.SimpleName, true),
            Thumbprint = cert.Thumbprint,
            ValidFrom = cert.NotBefore.ToUniversalTime(),
            ValidTo = cert.NotAfter.ToUniversalTime(),
            AutoRenew = false,
            IsAcme = false
        };
        db.SslCertificates.Add(record);
        // Saved before binding because BindCertificateToSiteAsync looks the row up by the Id
        // assigned on save.
        await db.SaveChangesAsync();

        await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
            $"SSL certificate uploaded: {record.CommonName} (thumbprint {record.Thumbprint})", UserId);

        // Binding needs the private key; a public-only certificate is stored but left unbound.
        if (domain != null && cert.HasPrivateKey)
        {
            // Binding repeats the ownership check and reloads the row in its own context. A
            // failure here is logged as a warning and the uploaded record is still returned.
            try { await BindCertificateToSiteAsync(record.Id, domain.Id); }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.SSL, EventType.Warning,
                    $"SSL certificate {record.CommonName} uploaded but not bound to {domain.Name}: {ex.Message}", UserId);
            }
        }

        return record;
    }

    public async Task BindCertificateToSiteAsync(int certId, int domainId, int port = 443)
    {
        if (!await _ownership.CanAccessDomainAsync(domainId))
            throw new UnauthorizedAccessException("You do not own this domain.");

        await using var db = _dbf.CreateDbContext();
        var cert = await db.SslCertificates.FindAsync(certId)
            ?? throw new KeyNotFoundException("Certificate not found.");
        // A certificate already attached to another domain may be reused only if the caller can
        // also access that domain. A certificate with no DomainId passes this check.
        if (cert.DomainId.HasValue && cert.DomainId.Value != domainId && !await _ownership.CanAccessDomainAsync(cert.DomainId.Value))
            throw new UnauthorizedAccessException("You do not own this certificate.");
        var domain = await db.Domains.FindAsync(domainId)
            ?? throw new KeyNotFoundException("Domain not found.");

        // IIS stores the hash as bytes, so the hex thumbprint is converted. For example, 40 hex
        // characters become 20 bytes.
        var hash = Convert.FromHexString(cert.Thumbprint);
        using (var sm = new ServerManager())
        {
            // A site matches either by IIS site id or by name, with the name taken from
            // IisSiteName or else the domain name and compared case-insensitively. The first match
            // wins.
            var site = sm.Sites.FirstOrDefault(s =>
                s.Id == domain.IisSiteId || s.Name.Equals(domain.IisSiteName ?? domain.Name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"IIS site for {domain.Name} not found.");

            var hostnames = new List<string> { domain.Name };
            var wwwName = "www." + domain.Name;
            if (!domain.Name.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                && site.Bindings.Any(b => (b.Host ?? "").Equals(wwwName, StringComparison.OrdinalIgnoreCase)))
                hostnames.Add(wwwName);

            // ToList snapshots the matching bindings before removal, so the collection is not
            // changed while it is enumerated.
            foreach (var host in hostnames)
            {
                // The host's old HTTPS binding is replaced, so a port change takes effect too.
                foreach (var old in site.Bindings.Where(b =>
                             b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase) &&
                             (b.Host ?? "").Equals(host, StringComparison.OrdinalIgnoreCase)).ToList())
                    site.Bindings.Remove(old);

                // The binding "*:port:host" listens on all addresses, and the SNI flag lets
                // several certificates share one port.
                site.Bindings.Add($"*:{port}:{host}", hash, StoreNameMy, SslFlags.Sni);
            }
            // Nothing reaches IIS until this single commit, so an exception inside the block
            // leaves the server configuration unchanged.
            sm.CommitChanges();
        }

        // Only fills an empty DomainId, so a certificate attached to another domain keeps that
        // attachment.
        cert.DomainId ??= domainId;
        // DeleteCertificateAsync later looks domains up by this value to clear it.
        domain.SslCertificateThumbprint = cert.Thumbprint;
        await db.SaveChangesAsync();

        await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
            $"SSL certificate {cert.CommonName} bound to {domain.Name} on port {port}", UserId);
    }

    public async Task DeleteCertificateAsync(int certId)
    {
        await using var db = _dbf.CreateDbContext();
        var cert = await db.SslCertificates.FindAsync(certId)
            ?? throw new KeyNotFoundException("Certificate not found.");
        if (!await CanAccessCertificateAsync(cert))
            throw new UnauthorizedAccessException("You do not own this certificate.");

        // Another row with the same thumbprint means the certificate is still in use. In that case
        // bindings, domain references and the store entry are kept, and only this row is removed.
        var stillUsed = await db.SslCertificates.AnyAsync(c => c.Id != cert.Id && c.Thumbprint == cert.Thumbprint);
        if (!stillUsed)
        {
            // Unbinding and store removal are best effort: each failure is logged and the deletion
            // goes on.
            try { RemoveBindings(cert.Thumbprint); }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.SSL, EventType.Warning,
                    $"SSL unbind failed for {cert.CommonName}: {ex.Message}", UserId);
            }

            // Every domain pointing at this thumbprint is cleared, and the change is saved
            // together with the row removal.
            var domains = await db.Domains.Where(d => d.SslCertificateThumbprint == cert.Thumbprint).ToListAsync();
            foreach (var d in domains)
                d.SslCertificateThumbprint = null;

            try { RemoveFromStore(cert.Thumbprint); }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.SSL, EventType.Warning,
                    $"Certificate store cleanup failed for {cert.CommonName}: {ex.Message}", UserId);
            }
        }

        db.SslCertificates.Remove(cert);
        await db.SaveChangesAsync();

        await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
            $"SSL certificate deleted: {cert.CommonName} (thumbprint {cert.Thumbprint})", UserId);
    }

    /// <summary>
    /// Reads the certificate from the store by thumbprint; null when it is not there.
    /// </summary>
    public SslCertificateDetail GetCertificateDetail(SslCertificate cert)
    {
        // FindInStore returns null for an empty thumbprint or when no location holds the
        // certificate. The using disposes the store copy once its fields are read.
        using var x509 = FindInStore(cert.Thumbprint);
        if (x509 == null) return null!;

        var notAfter = x509.NotAfter.ToUniversalTime();
        return new SslCertificateDetail
        {
            Subject = x509.Subject,
            Issuer = x509.Issuer,
            SerialNumber = x509.SerialNumber,
            NotBefore = x509.NotBefore.ToUniversalTime(),
            NotAfter = notAfter,
            DaysRemaining = (int)Math.Floor((notAfter - DateTime.UtcNow).TotalDays),
            Thumbprint = x509.Thumbprint,
            SANs = GetSubjectAlternativeNames(x509)
        };
    }

    public async Task<List<SslCertificate>> GetExpiringCertsAsync()
    {
        // There is no lower bound, so expired certificates appear in the list too.
        var limit = DateTime.UtcNow.AddDays(ExpiryWindowDays);
        await using var db = _dbf.CreateDbContext();
        return await VisibleCertificates(db).Where(c => c.ValidTo <= limit).OrderBy(c => c.ValidTo).ToListAsync();
    }

    /// <summary>
    /// Runs as a server job: every auto-renew certificate of a domain that expires within the
    /// window is issued again through ACME, with its own challenge type. One failure does not
    /// stop the others.
    /// </summary>
    public async Task RenewExpiringCertsAsync(IAcmeService acme)
    {
        var limit = DateTime.UtcNow.AddDays(ExpiryWindowDays);
        List<SslCertificate> due;
        // The context is closed before the loop, so the ACME calls do not hold it. The rows are
        // only read, hence AsNoTracking.
        await using (var db = _dbf.CreateDbContext())
        {
            due = await db.SslCertificates.AsNoTracking()
                .Where(c => c.AutoRenew && c.DomainId != null && c.ValidTo <= limit)
                .ToListAsync();
        }

        foreach (var cert in due)
        {
            try
            {
                // DomainId is non-null because the query filtered on it. An empty challenge type
                // falls back to http-01.
                var result = await acme.IssueAsync(cert.DomainId!.Value,
                    string.IsNullOrEmpty(cert.AcmeChallengeType) ? "http-01" : cert.AcmeChallengeType);
                if (result.Success)
                    await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                        $"SSL certificate renewed: {cert.CommonName}", UserId);
                else
                    await _eventLog.LogAsync(EventSource.SSL, EventType.Warning,
                        $"SSL renewal failed for {cert.CommonName}: {result.ErrorMessage}", UserId);
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.SSL, EventType.Error,
                    $"SSL renewal failed for {cert.CommonName}: {ex.Message}", UserId);
            }
        }
    }

    // ---- scope ----

    /// <summary>
    /// Admins see every certificate; others see their own and those of domains they own or resell.
    /// </summary>
    private IQueryable<SslCertificate> VisibleCertificates(AppDbContext db)
    {
        // Read-only listing, so entities are not tracked.
        var query = db.SslCertificates.AsNoTracking();
        if (_currentUser.Role == "Admin") return query;

        var uid = _currentUser.UserId;
        // This query is not executed here. Used inside Contains, it becomes a subquery in the
        // single SQL statement for certificates.
        var domainIds = db.Domains.Where(d => d.OwnerId == uid || d.ResellerId == uid).Select(d => d.Id);
        return query.Where(c => c.OwnerId == uid || (c.DomainId != null && domainIds.Contains(c.DomainId.Value)));
    }

    private async Task<bool> CanAccessCertificateAsync(SslCertificate cert)
    {
        // Checked in order: admin, then row owner, then access to the attached domain through the
        // ownership service. A certificate with neither owner match nor domain is refused.
        if (_currentUser.Role == "Admin") return true;
        if (cert.OwnerId == _currentUser.UserId) return true;
        return cert.DomainId.HasValue && await _ownership.CanAccessDomainAsync(cert.DomainId.Value);
    }

    // ---- parsing ----

    private static X509Certificate2 LoadPfx(byte[] bytes, string? password)
    {
        try
        {
            // MachineKeySet and PersistKeySet keep the private key usable by the store and IIS
            // after this object is disposed. A wrong password and a malformed file both surface as
            // the same InvalidOperationException, with the cause kept as the inner exception.
            return X509CertificateLoader.LoadPkcs12(bytes, password,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException(
                "Invalid PFX password or the file is not a valid PFX certificate.", ex);
        }
    }

    /// <summary>
    /// PEM text (a private key after the certificate is picked up too) or a DER .cer/.crt file.
    /// </summary>
    private static X509Certificate2 LoadPem(byte[] bytes)
    {
        try
        {
            // Decoded only to look for PEM markers. Binary DER has no marker, so the original
            // bytes go straight to LoadCertificate.
            var text = Encoding.UTF8.GetString(bytes);
            if (!text.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal))
                return X509CertificateLoader.LoadCertificate(bytes);

            // The suffix matches any PEM private key label ending in "PRIVATE KEY-----". Without
            // one, the certificate is loaded public-only.
            if (!text.Contains("PRIVATE KEY-----", StringComparison.Ordinal))
                return X509Certificate2.CreateFromPem(text);

            // A key loaded from PEM is ephemeral; a PFX round trip gives it a persisted key the
            // store and IIS can use.
            using var withKey = X509Certificate2.CreateFromPem(text, text);
            // The export and re-import use no password, and the same storage flags as LoadPfx.
            return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException("The file is not a valid PEM or DER certificate.", ex);
        }
        catch (ArgumentException ex)
        {
            // CreateFromPem can throw either exception type, so both map to one message.
            throw new InvalidOperationException("The file is not a valid PEM or DER certificate.", ex);
        }
    }

    private static List<string> GetSubjectAlternativeNames(X509Certificate2 cert)
    {
        // The subject alternative name extension is found by its standard OID. When it is absent
        // or fails to parse, the result is an empty list rather than an error.
        var ext = cert.Extensions.FirstOrDefault(e => e.Oid?.Value == "2.5.29.17");
        if (ext == null) return new List<string>();
        try
        {
            return new X509SubjectAlternativeNameExtension(ext.RawData, ext.Critical)
                .EnumerateDnsNames().ToList();
        }
        catch (CryptographicException) { return new List<string>(); }
    }

    // ---- store ----

    /// <summary>
    /// LocalMachine\My, where IIS reads it; hosts without a machine store keep it in CurrentUser\My.
    /// </summary>
    private static IEnumerable<StoreLocation> StoreLocations() =>
        OperatingSystem.IsWindows()
            ? new[] { StoreLocation.LocalMachine }
            : new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser };

    /// <summary>
    /// Tries each location in order and stops at the first successful add. If every location fails,
    /// it throws with the last error. On Windows only LocalMachine is tried.
    /// </summary>
    private static void InstallToStore(X509Certificate2 cert)
    {
        Exception? last = null;
        foreach (var location in StoreLocations())
        {
            try
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                return;
            }
            catch (CryptographicException ex) { last = ex; }
            catch (PlatformNotSupportedException ex) { last = ex; }
        }
        throw new InvalidOperationException($"Certificate store error: {last?.Message}", last);
    }

    /// <summary>
    /// OpenExistingOnly keeps a lookup from creating a store, and an error at one location moves on
    /// to the next. The first match is returned, and the caller disposes it.
    /// </summary>
    private static X509Certificate2? FindInStore(string thumbprint)
    {
        if (string.IsNullOrEmpty(thumbprint)) return null;
        foreach (var location in StoreLocations())
        {
            try
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                if (found.Count > 0) return found[0];
            }
            catch (CryptographicException) { }
            catch (PlatformNotSupportedException) { }
        }
        return null;
    }

    /// <summary>
    /// Removes every match at every location. On Windows a CryptographicException propagates to
    /// DeleteCertificateAsync, which logs it. Elsewhere such errors are ignored.
    /// </summary>
    private static void RemoveFromStore(string thumbprint)
    {
        foreach (var location in StoreLocations())
        {
            try
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                foreach (var c in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false))
                    store.Remove(c);
            }
            catch (CryptographicException) when (!OperatingSystem.IsWindows()) { }
            catch (PlatformNotSupportedException) { }
        }
    }

    /// <summary>
    /// Removes every HTTPS binding on any site that serves this certificate.
    /// </summary>
    private static void RemoveBindings(string thumbprint)
    {
        // Scans every site, not just the domain's, and compares hashes byte by byte. ToList
        // snapshots the matches before removal, and the commit runs only when something was
        // removed.
        var hash = Convert.FromHexString(thumbprint);
        using var sm = new ServerManager();
        var changed = false;
        foreach (var site in sm.Sites)
        {
            foreach (var b in site.Bindings.Where(b =>
                         b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase) &&
                         b.CertificateHash != null && b.CertificateHash.SequenceEqual(hash)).ToList())
            {
                site.Bindings.Remove(b);
                changed = true;
            }
        }
        if (changed) sm.CommitChanges();
    }
}
