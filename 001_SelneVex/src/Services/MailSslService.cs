using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Mail SSL management: server certificate store scan, Mail Enable SSL configuration
/// registry writes, service restarts, Let's Encrypt renewal for the mail hostname,
/// optional webmail hostname SSL binding, and Mail SSL Certificates table management.
/// </summary>
public class MailSslService : IMailSslService
{
    private readonly IDbContextFactory<AppDbContext> _dbf;
    private readonly IEventLogService                _eventLog;
    private readonly ICurrentUserService             _currentUser;

    // Mail Enable registry root
    private const string MeRegPath    = @"SOFTWARE\WOW6432Node\Mail Enable\Mail Enable";
    private const string SecurityKey  = @"Security";
    private const string CertValueName = "Default SSL Certificate";
    private const string SniValueName  = "Use SNI";

    public MailSslService(
        IDbContextFactory<AppDbContext> dbf,
        IEventLogService eventLog,
        ICurrentUserService currentUser)
    {
        _dbf         = dbf;
        _eventLog    = eventLog;
        _currentUser = currentUser;
    }

    // ── Certificate store ─────────────────────────────────────────────────────

    /// <summary>
    /// Scans LocalMachine\My for certificates that have a subject CN.
    /// Results are ordered by subject CN.
    /// </summary>
    public List<MailSslCertInfo> GetAvailableCertificates()
    {
        var list = new List<MailSslCertInfo>();
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);

        foreach (var cert in store.Certificates)
        {
            // Certificates without a subject CN cannot be written to the registry setting, which
            // holds a CN, so they are left out.
            var cn = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            if (string.IsNullOrWhiteSpace(cn)) continue;

            var issuer   = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
            // Truncation toward zero: 1.9 days left shows as 1, and an expired certificate gives
            // zero or a negative number.
            var daysLeft = (int)(cert.NotAfter - DateTime.UtcNow).TotalDays;

            list.Add(new MailSslCertInfo(
                SubjectCN:       cn,
                Issuer:          issuer,
                Thumbprint:      cert.Thumbprint,
                NotBefore:       cert.NotBefore,
                NotAfter:        cert.NotAfter,
                DaysRemaining:   daysLeft,
                HasPrivateKey:   cert.HasPrivateKey));
        }

        return [.. list.OrderBy(c => c.SubjectCN)];
    }

    // ── Mail Enable registry ──────────────────────────────────────────────────

    /// <summary>Reads the currently configured Mail Enable default SSL certificate CN.</summary>
    public string? GetCurrentCertificateCN()
    {
        using var key = Registry.LocalMachine.OpenSubKey(MeRegPath + @"\" + SecurityKey);
        return key?.GetValue(CertValueName) as string;
    }

    /// <summary>Returns true if Mail Enable has SNI enabled.</summary>
    public bool GetSniEnabled()
    {
        using var key = Registry.LocalMachine.OpenSubKey(MeRegPath);
        var val = key?.GetValue(SniValueName);
        return val is int i && i == 1;
    }

    /// <summary>
    /// Writes the certificate CN to Mail Enable's Security registry key.
    /// </summary>
    public void SetDefaultCertificate(string subjectCN)
    {
        // CreateSubKey creates the Security key if absent, unlike the SNI setter, which does
        // nothing when the key is missing.
        using var key = Registry.LocalMachine.CreateSubKey(MeRegPath + @"\" + SecurityKey);
        key.SetValue(CertValueName, subjectCN, RegistryValueKind.String);
    }

    /// <summary>
    /// Enables or disables SNI in Mail Enable. Does nothing if the registry key is missing.
    /// </summary>
    public void SetSniEnabled(bool enabled)
    {
        using var key = Registry.LocalMachine.OpenSubKey(MeRegPath, writable: true);
        if (key is null) return;
        key.SetValue(SniValueName, enabled ? 1 : 0, RegistryValueKind.DWord);
    }

    // ── Service restarts ──────────────────────────────────────────────────────

    /// <summary>
    /// Restarts all three Mail Enable SSL services in sequence.
    /// Stopped services are just started again; running services are stopped first.
    /// Errors per service are swallowed so one unavailable service doesn't abort the others.
    /// </summary>
    public async Task RestartMailServicesAsync()
    {
        string[] services = ["MESMTPCS", "MEIMAPS", "MEPOPS"];

        foreach (var svcName in services)
        {
            try
            {
                // Constructing the controller does not check the service exists; an unknown name
                // surfaces as InvalidOperationException on the Status read and is handled below.
                using var sc = new System.ServiceProcess.ServiceController(svcName);

                // A service that is not running is only started, so a stopped service is brought
                // up rather than skipped.
                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    sc.Stop();
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped,
                        TimeSpan.FromSeconds(30));
                }
                sc.Start();
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running,
                    TimeSpan.FromSeconds(30));
            }
            catch (InvalidOperationException)
            {
                // Service not installed on this server — skip silently.
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
                    $"Failed to restart {svcName}: {ex.Message}", _currentUser.UserId);
            }
        }
    }

    // ── IIS site list ─────────────────────────────────────────────────────────

    /// <summary>
    /// Returns all current IIS site names. Used by the webmail SSL IIS picker.
    /// Filters out the SelneVex internal site so users don't accidentally bind to it.
    /// </summary>
    public List<string> GetIisSites()
    {
        try
        {
            using var sm = new Microsoft.Web.Administration.ServerManager();
            // Any failure reaching IIS, such as IIS not installed or no rights, yields an empty
            // list rather than an error.
            return sm.Sites
                .Select(s => s.Name)
                .Where(n => !n.Equals("SelneVex-Proxy", StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n)
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Returns the thumbprint of the certificate with a private key in
    /// <c>LocalMachine\My</c> whose subject CN or SAN matches <paramref name="host"/> exactly,
    /// preferring the one that expires last. Case-insensitive. Returns null if no match is found.
    /// </summary>
    public string? FindStoreCertThumbprintByHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return null;

        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);

        string? bestThumb   = null;
        DateTime bestExpiry = DateTime.MinValue;

        foreach (var cert in store.Certificates)
        {
            // Each certificate from the store collection is disposed after inspection, so none may
            // be kept beyond this block; only the thumbprint string and expiry are retained.
            using (cert)
            {
                if (!cert.HasPrivateKey) continue;

                // Match on subject CN
                var cn = cert.GetNameInfo(X509NameType.SimpleName, false);
                bool match = string.Equals(cn, host, StringComparison.OrdinalIgnoreCase);

                // Also match against SAN DNS names
                if (!match)
                {
                    foreach (var ext in cert.Extensions)
                    {
                        // Only the first SAN extension is examined; the break below stops the scan
                        // after it whether or not parsing succeeded.
                        if (ext.Oid?.Value != "2.5.29.17") continue; // SAN OID
                        try
                        {
                            var san = new X509SubjectAlternativeNameExtension(ext.RawData, false);
                            if (san.EnumerateDnsNames().Any(d =>
                                    string.Equals(d, host, StringComparison.OrdinalIgnoreCase)))
                            {
                                match = true;
                            }
                        }
                        catch { /* SAN parse failed — fall through */ }
                        break;
                    }
                }

                // Strictly greater keeps the first seen on an equal expiry. For example, two
                // matches expiring in 40 and 90 days yield the 90-day thumbprint.
                if (match && cert.NotAfter > bestExpiry)
                {
                    bestThumb  = cert.Thumbprint;
                    bestExpiry = cert.NotAfter;
                }
            }
        }

        return bestThumb;
    }

    /// <summary>
    /// Binds the certificate with the supplied thumbprint to an HTTPS 443 SNI
    /// site binding for the webmail hostname in IIS, replacing any existing one.
    /// </summary>
    public async Task<bool> SecureWebmailAsync(string webmailHostname, string thumbprint, string siteName)
    {
        if (string.IsNullOrWhiteSpace(webmailHostname) || string.IsNullOrWhiteSpace(thumbprint))
            throw new InvalidOperationException("A webmail hostname and an issued certificate are required.");

        try
        {
            // IIS expects the raw hash bytes, so colons and spaces in a pasted thumbprint are
            // stripped first. Any other non-hex character makes FromHexString throw, which is
            // logged and rethrown below.
            var hashBytes = Convert.FromHexString(thumbprint.Replace(":", "").Replace(" ", ""));
            using var sm  = new Microsoft.Web.Administration.ServerManager();

            var site = sm.Sites.FirstOrDefault(s => s.Name.Equals(siteName, StringComparison.OrdinalIgnoreCase))
                       ?? throw new InvalidOperationException($"IIS site '{siteName}' not found.");

            // Remove existing HTTPS 443 binding for this hostname before adding
            var existing = site.Bindings.FirstOrDefault(b =>
                b.Protocol == "https" && b.BindingInformation.EndsWith($":{webmailHostname}",
                    StringComparison.OrdinalIgnoreCase));
            if (existing is not null) site.Bindings.Remove(existing);

            // "My" names the LocalMachine personal store, the same store the thumbprint lookup
            // above reads, so the certificate must already be installed there.
            site.Bindings.Add($"*:443:{webmailHostname}", hashBytes, "My",
                Microsoft.Web.Administration.SslFlags.Sni);
            // Nothing reaches IIS until this commit; a failure before it leaves the old binding in
            // place.
            sm.CommitChanges();

            await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                $"Webmail SSL bound: https://{webmailHostname} → IIS site '{siteName}'",
                _currentUser.UserId);
            return true;
        }
        catch (Exception ex)
        {
            await _eventLog.LogAsync(EventSource.SSL, EventType.Error,
                $"Webmail SSL binding failed for {webmailHostname} → '{siteName}': {ex.Message}",
                _currentUser.UserId);
            // The error is logged and then rethrown, so the method never returns false; callers
            // see either true or an exception.
            throw;
        }
    }

    // ── MailSslCert table management ──────────────────────────────────────────

    public string GetDefaultMailHostname(string domainName)   => $"mail.{domainName}";
    public string GetDefaultWebmailHostname(string domainName) => $"webmail.{domainName}";

    public async Task<List<DomainMailCertStatus>> GetDomainsWithCertStatusAsync()
    {
        await using var _db = _dbf.CreateDbContext();

        var domains = await _db.Domains
            .Where(d => !d.IsSubdomain)
            .OrderBy(d => d.Name)
            .ToListAsync();

        // ToDictionary throws on a duplicate DomainId, so this relies on at most one MailSslCert
        // row per domain.
        var certMap = (await _db.MailSslCerts.ToListAsync())
            .ToDictionary(c => c.DomainId);

        return domains.Select(d =>
        {
            certMap.TryGetValue(d.Id, out var cert);
            return new DomainMailCertStatus(d, cert);
        }).ToList();
    }

    public async Task<MailSslCert> EnsureMailCertRecordAsync(
        int domainId, string mailHostname, string challengeType, bool includeWebmail = true,
        string? webmailHostname = null)
    {
        await using var _db = _dbf.CreateDbContext();

        // Upsert keyed on DomainId: an existing record keeps its Status, AutoRenew and expiry and
        // only has its hostnames and challenge settings replaced.
        var existing = await _db.MailSslCerts.FirstOrDefaultAsync(m => m.DomainId == domainId);
        if (existing is not null)
        {
            existing.MailHostname    = mailHostname;
            existing.ChallengeType   = challengeType;
            existing.IncludeWebmail  = includeWebmail;
            existing.WebmailHostname = webmailHostname;
            await _db.SaveChangesAsync();
            return existing;
        }

        var cert = new MailSslCert
        {
            DomainId        = domainId,
            MailHostname    = mailHostname,
            ChallengeType   = challengeType,
            IncludeWebmail  = includeWebmail,
            WebmailHostname = webmailHostname,
            Status          = "Pending",
            AutoRenew       = true,
        };
        _db.MailSslCerts.Add(cert);
        await _db.SaveChangesAsync();
        return cert;
    }

    public async Task RemoveMailCertAsync(int id)
    {
        await using var _db = _dbf.CreateDbContext();
        var cert = await _db.MailSslCerts.FindAsync(id);
        if (cert is null) return;
        // The hostname is captured before removal so the log entry below can still name it.
        var hostname = cert.MailHostname;
        _db.MailSslCerts.Remove(cert);
        await _db.SaveChangesAsync();
        await _eventLog.LogAsync(EventSource.Email, EventType.Info,
            $"Mail SSL cert record removed for {hostname}", _currentUser.UserId);
    }

    public async Task SetAutoRenewAsync(int id, bool enabled)
    {
        await using var _db = _dbf.CreateDbContext();
        var cert = await _db.MailSslCerts.FindAsync(id);
        if (cert is null) return;
        cert.AutoRenew = enabled;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Renews active, auto-renewing mail certs expiring within 30 days.
    /// </summary>
    public async Task RenewExpiringMailCertsAsync(IAcmeService acme)
    {
        await using var _db = _dbf.CreateDbContext();
        // ExpiresAt is compared against a UTC cutoff, so it must be stored in UTC. Example: run on
        // the 1st with expiry on the 20th, the record is due; with expiry 45 days out it is not.
        var cutoff = DateTime.UtcNow.AddDays(30);
        var due = await _db.MailSslCerts
            .Include(m => m.Domain)
            .Where(m => m.AutoRenew && m.Status == "Active" && m.ExpiresAt < cutoff)
            .ToListAsync();

        foreach (var cert in due)
        {
            // Renewals run one at a time; an exception from one issuance stops the loop and leaves
            // the remaining certificates for the next run.
            await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                $"Mail SSL auto-renew: starting renewal for {cert.MailHostname} " +
                $"(expires {cert.ExpiresAt:yyyy-MM-dd})", null);
            await acme.IssueForMailAsync(cert.Id);
        }
    }
}
