/*
 * Obtains Let's Encrypt certificates through the Certes ACME client for hosted domains, domain
 * aliases, the panel's own access domain and mail hostnames, installs them in the Windows
 * certificate store and attaches them to IIS sites. The four issue methods share one path: load
 * the account key from disk or register a new account, open an order, prove control of each name
 * with HTTP-01 token files under .well-known/acme-challenge, generate an ES256 key and
 * certificate, convert it to PFX and install it. The domain, alias and mail flows first check
 * ownership and afterwards save the result in the database. IIS is reached through ServerManager
 * for binding lookups, temporary proxy bindings and SNI HTTPS bindings. Failures inside the
 * issuance try blocks are logged and returned as a failed AcmeResult or false rather than thrown.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Certes;
using Certes.Acme;
using Certes.Acme.Resource;
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;
using Microsoft.Web.Administration;
using Directory = System.IO.Directory;

namespace SelneVex.Services
{
    /// <summary>
    /// Each issuance method reads Acme:AccountEmail, Acme:UseStaging and Acme:AccountKeyPath at the
    /// start of every call rather than caching them. The defaults are admin@localhost, the
    /// production endpoint and a fixed key path, and all methods share the same account key file.
    /// </summary>
    public class AcmeService : IAcmeService
    {
        private readonly AppDbContext _db;
        private readonly IEventLogService _eventLog;
        private readonly ICurrentUserService _currentUser;
        private readonly IConfiguration _config;
        /// <summary>
        /// Null unless MailServer:Provider equals hMailServer (in any case) and a
        /// HMailServerComBridge is registered in the container.
        /// </summary>
        private readonly HMailServerComBridge? _hmail;
        private readonly ResourceOwnershipService _ownership;

        // Dropped beside ACME challenge tokens so IIS serves them as plain static text
        // to anonymous clients, even under the .well-known hidden segment.
        private const string AcmeChallengeWebConfig =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            "<configuration>\n" +
            "  <system.webServer>\n" +
            "    <staticContent>\n" +
            "      <remove fileExtension=\".\" />\n" +
            "      <mimeMap fileExtension=\".\" mimeType=\"text/plain\" />\n" +
            "    </staticContent>\n" +
            "    <handlers>\n" +
            "      <clear />\n" +
            "      <add name=\"ACMEStaticFile\" path=\"*\" verb=\"*\" modules=\"StaticFileModule\" resourceType=\"Either\" requireAccess=\"Read\" />\n" +
            "    </handlers>\n" +
            "    <validation validateIntegratedModeConfiguration=\"false\" />\n" +
            "    <security>\n" +
            "      <requestFiltering>\n" +
            "        <hiddenSegments>\n" +
            "          <remove segment=\".well-known\" />\n" +
            "        </hiddenSegments>\n" +
            "      </requestFiltering>\n" +
            "    </security>\n" +
            "  </system.webServer>\n" +
            "  <system.web>\n" +
            "    <authorization>\n" +
            "      <allow users=\"*\" />\n" +
            "    </authorization>\n" +
            "  </system.web>\n" +
            "</configuration>\n";

        public AcmeService(
            AppDbContext db,
            IEventLogService eventLog,
            ICurrentUserService currentUser,
            IConfiguration config,
            IServiceProvider services,
            ResourceOwnershipService ownership)
        {
            _db = db;
            _eventLog = eventLog;
            _currentUser = currentUser;
            _config = config;
            // Resolved through IServiceProvider.GetService rather than constructor injection, so
            // the service can still be built when no bridge is registered; in that case GetService
            // yields null.
            _hmail = string.Equals(config["MailServer:Provider"], "hMailServer", StringComparison.OrdinalIgnoreCase)
                ? services.GetService<HMailServerComBridge>()
                : null;
            _ownership = ownership;
        }

        /// <summary>Ensures the current user owns the domain before allowing operations.</summary>
        private async Task AssertDomainOwnershipAsync(int domainId)
        {
            // Only the Client and Reseller roles are checked against ownership. Any other role,
            // including a null role, passes without a lookup.
            bool isClientOrReseller = _currentUser.Role is "Client" or "Reseller";
            if (isClientOrReseller && !await _ownership.CanAccessDomainAsync(domainId))
                throw new UnauthorizedAccessException("You do not own this domain.");
        }

        public async Task<AcmeResult> IssueAsync(int domainId, string challengeType)
        {
            // Runs before the try block, so UnauthorizedAccessException and the not-found
            // InvalidOperationException reach the caller instead of becoming AcmeResult.Fail.
            await AssertDomainOwnershipAsync(domainId);
            var domain = await _db.Domains.FindAsync(domainId)
                ?? throw new InvalidOperationException($"Domain {domainId} not found.");

            var accountEmail = _config["Acme:AccountEmail"] ?? "admin@localhost";
            // GetValue falls back to false when the key is absent, so production Let's Encrypt is
            // the default. Staging changes only the endpoint and the Issuer text stored later.
            var useStaging = _config.GetValue<bool>("Acme:UseStaging", false);
            var accountKeyPath = _config["Acme:AccountKeyPath"] ?? @"C:\selnevex.com\data\acme-account.pem";
            var domainName = domain.Name;

            await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                $"ACME: Starting certificate issuance for {domainName} (challenge={challengeType})",
                _currentUser.UserId);

            // Creates the key's folder so the later write can succeed, and audits the ACL of an
            // existing key file. It never creates the key itself; that happens below when the file
            // is missing.
            await CheckOrCreateAccountKeyAsync(accountKeyPath);

            string thumbprint;
            try
            {
                var acmeUri = useStaging
                    ? WellKnownServers.LetsEncryptStagingV2
                    : WellKnownServers.LetsEncryptV2;

                AcmeContext acme;
                // There are three paths. A stored key that the CA accepts is reused. A stored key
                // that is rejected is replaced by a new key that overwrites the file. A missing
                // file gets a new key written to it. Under ACME, NewAccount with an already
                // registered key returns that existing account, so only a rejected key lands in
                // the catch.
                if (File.Exists(accountKeyPath))
                {
                    var existingPem = await File.ReadAllTextAsync(accountKeyPath);
                    var existingKey = KeyFactory.FromPem(existingPem);
                    acme = new AcmeContext(acmeUri, existingKey);
                    try
                    {
                        await acme.NewAccount(accountEmail, termsOfServiceAgreed: true);
                    }
                    catch (Exception accountEx)
                    {
                        // Stored account key is invalid or unacceptable to Let's Encrypt:
                        // generate a fresh key (exactly once) so issuance can proceed.
                        await _eventLog.LogAsync(EventSource.SSL, EventType.Warning,
                            $"ACME: existing account key could not be reused ({accountEx.Message}); regenerating a fresh account key.",
                            _currentUser.UserId);

                        // The replacement key overwrites the file, so every later call on any flow
                        // uses the new account. RestrictFileAcl runs right after the write to
                        // tighten the new file's ACL.
                        acme = new AcmeContext(acmeUri);
                        await acme.NewAccount(accountEmail, termsOfServiceAgreed: true);
                        await File.WriteAllTextAsync(accountKeyPath, acme.AccountKey.ToPem());
                        RestrictFileAcl(accountKeyPath);

                        await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                            "ACME: New account created for " + accountEmail,
                            _currentUser.UserId);
                    }
                }
                else
                {
                    acme = new AcmeContext(acmeUri);
                    var account = await acme.NewAccount(accountEmail, termsOfServiceAgreed: true);
                    var keyPem = acme.AccountKey.ToPem();
                    await File.WriteAllTextAsync(accountKeyPath, keyPem);
                    RestrictFileAcl(accountKeyPath);

                    await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                        "ACME: New account created for " + accountEmail,
                        _currentUser.UserId);
                }

                // Build SAN list — include www. only if IIS has a www. binding
                var sanNames = new List<string> { domainName };
                var wwwName = "www." + domainName;
                if (!domainName.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                    && HasIisBinding(domain, wwwName))
                {
                    sanNames.Add(wwwName);
                    await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                        $"ACME: Including www SAN — IIS has binding for {wwwName}",
                        _currentUser.UserId);
                }

                // The order gets one authorization per name in the list, and the challenge handler
                // below must satisfy every one before Generate can succeed.
                var order = await acme.NewOrder(sanNames.ToArray());

                // The challenge type is compared case-insensitively. An unsupported value throws
                // inside the try, so the caller receives it as AcmeResult.Fail with the raw
                // message.
                if (challengeType.Equals("http-01", StringComparison.OrdinalIgnoreCase))
                {
                    await HandleHttp01Async(acme, order, domain);
                }
                else if (challengeType.Equals("dns-01", StringComparison.OrdinalIgnoreCase))
                {
                    await HandleDns01Async(acme, order, domain);
                }
                else
                {
                    throw new ArgumentException("Unsupported challenge type: " + challengeType);
                }

                // A fresh ES256 key is made for each certificate, separate from the account key.
                // Here it is used only to build the PFX.
                var privateKey = KeyFactory.NewKey(KeyAlgorithm.ES256);
                var csrInfo = new CsrInfo { CommonName = domainName };
                var cert = await order.Generate(csrInfo, privateKey);

                // Convert Certes PEM chain to PFX — X509Certificate2.CreateFromPem is .NET 5+
                byte[] pfxBytes = BuildPfx(cert, privateKey, domainName);

                // Install to Windows LocalMachine\My
                thumbprint = InstallCertToStore(pfxBytes);

                // BindCertToIis swallows its own errors, so issuance is reported as successful
                // even when no IIS binding was made.
                BindCertToIis(domain, thumbprint);

                // ValidFrom and ValidTo come from the current time plus 90 days, not from the
                // issued certificate. OwnerId becomes "system" when no user is signed in.
                // SubjectAlternativeNames stays null for a single-name certificate.
                var sslRecord = new SslCertificate
                {
                    DomainId = domainId,
                    OwnerId = _currentUser.UserId ?? "system",
                    CommonName = domainName,
                    SubjectAlternativeNames = sanNames.Count > 1 ? string.Join(", ", sanNames) : null,
                    Issuer = useStaging ? "Let's Encrypt (Staging)" : "Let's Encrypt",
                    Thumbprint = thumbprint,
                    ValidFrom = DateTime.UtcNow,
                    ValidTo = DateTime.UtcNow.AddDays(90),
                    AutoRenew = true,
                    IsAcme = true,
                    AcmeChallengeType = challengeType
                };

                // At most one row per domain is replaced: the first existing row found is removed
                // and the new one is added. A single SaveChangesAsync commits both changes
                // together.
                var existing = await _db.SslCertificates
                    .FirstOrDefaultAsync(c => c.DomainId == domainId);
                if (existing != null)
                    _db.SslCertificates.Remove(existing);

                _db.SslCertificates.Add(sslRecord);
                await _db.SaveChangesAsync();

                // The thumbprint is a 40-character hex SHA-1 string, so the [..16] slice below is
                // always in range.
                var cnList = sanNames.Count > 1 ? string.Join(", ", sanNames) : domainName;
                await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                    $"ACME: Certificate issued for {cnList} (thumbprint {thumbprint[..16]}...)",
                    _currentUser.UserId);

                return AcmeResult.Ok(thumbprint);
            }
            catch (Exception ex)
            {
                // The event log gets the raw ex.Message, while the caller gets the translated text
                // from BuildUserFriendlyError.
                var friendlyError = BuildUserFriendlyError(domainName, ex);
                await _eventLog.LogAsync(EventSource.SSL, EventType.Error,
                    $"ACME: Certificate issuance failed for {domainName}: {ex.Message}",
                    _currentUser.UserId);
                return AcmeResult.Fail(friendlyError);
            }
        }

        /// <summary>
        /// Issues a Let's Encrypt certificate covering an alias domain (its own name
        /// plus the www. SAN) and binds it to the alias IIS site when one exists, so
        /// the sslip.io preview URL — and the user's pointed alias — serve real HTTPS.
        /// </summary>
        public async Task<AcmeResult> IssueForAliasAsync(int aliasId, string challengeType)
        {
            // The alias is loaded before the ownership check because ownership is decided on the
            // alias's parent DomainId. Both lookups and the check sit outside the try, so their
            // exceptions reach the caller.
            var alias = await _db.DomainAliases.FindAsync(aliasId)
                ?? throw new InvalidOperationException($"Alias {aliasId} not found.");
            await AssertDomainOwnershipAsync(alias.DomainId);

            var domain = await _db.Domains.FindAsync(alias.DomainId)
                ?? throw new InvalidOperationException($"Domain {alias.DomainId} not found.");

            var aliasName = alias.AliasName;
            var accountEmail = _config["Acme:AccountEmail"] ?? "admin@localhost";
            var useStaging = _config.GetValue<bool>("Acme:UseStaging", false);
            var accountKeyPath = _config["Acme:AccountKeyPath"] ?? @"C:\selnevex.com\data\acme-account.pem";

            await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                $"ACME: Starting certificate issuance for alias {aliasName} (domain {domain.Name})",
                _currentUser.UserId);

            await CheckOrCreateAccountKeyAsync(accountKeyPath);

            string thumbprint;
            try
            {
                var acmeUri = useStaging
                    ? WellKnownServers.LetsEncryptStagingV2
                    : WellKnownServers.LetsEncryptV2;

                AcmeContext acme;
                // Same three-way account key handling as IssueAsync. Here a rejected key is
                // replaced without any event log entry.
                if (File.Exists(accountKeyPath))
                {
                    string existingPem = await File.ReadAllTextAsync(accountKeyPath);
                    var existingKey = KeyFactory.FromPem(existingPem);
                    acme = new AcmeContext(acmeUri, existingKey);
                    try
                    {
                        await acme.NewAccount(accountEmail, termsOfServiceAgreed: true);
                    }
                    catch
                    {
                        acme = new AcmeContext(acmeUri);
                        await acme.NewAccount(accountEmail, termsOfServiceAgreed: true);
                        await File.WriteAllTextAsync(accountKeyPath, acme.AccountKey.ToPem());
                        RestrictFileAcl(accountKeyPath);
                    }
                }
                else
                {
                    acme = new AcmeContext(acmeUri);
                    await acme.NewAccount(accountEmail, termsOfServiceAgreed: true);
                    await File.WriteAllTextAsync(accountKeyPath, acme.AccountKey.ToPem());
                    RestrictFileAcl(accountKeyPath);
                }

                // Cover the alias itself and its www. SAN when IIS has the www binding.
                var sanNames = new List<string> { aliasName };
                var wwwName = "www." + aliasName;
                if (HasIisBinding(domain, wwwName))
                    sanNames.Add(wwwName);

                var order = await acme.NewOrder(sanNames.ToArray());

                if (challengeType.Equals("http-01", StringComparison.OrdinalIgnoreCase))
                {
                    // HandleHttp01Async writes tokens under the parent domain's DocumentRoot. HTTP
                    // requests to the alias names must therefore reach that same folder for
                    // validation to pass.
                    await HandleHttp01Async(acme, order, domain);
                }
                else if (challengeType.Equals("dns-01", StringComparison.OrdinalIgnoreCase))
                {
                    await HandleDns01Async(acme, order, domain);
                }
                else
                {
                    throw new ArgumentException("Unsupported challenge type: " + challengeType);
                }

                var privateKey = KeyFactory.NewKey(KeyAlgorithm.ES256);
                // The alias name is the CommonName. The PFX and the store thumbprint are built
                // just as for a domain.
                var csrInfo = new CsrInfo { CommonName = aliasName };
                var cert = await order.Generate(csrInfo, privateKey);

                byte[] pfxBytes = BuildPfx(cert, privateKey, aliasName);
                thumbprint = InstallCertToStore(pfxBytes);

                // Bind to the alias IIS site so sslip.io and the pointed alias serve HTTPS.
                var bindError = BindAliasCertToIis(domain, aliasName, thumbprint);
                // A binding failure only produces a warning. The alias is still marked as having
                // SSL, and Ok is returned.
                if (bindError != null)
                    await _eventLog.LogAsync(EventSource.SSL, EventType.Warning,
                        $"ACME: Alias cert issued but IIS HTTPS binding failed for {aliasName}: {bindError}. " +
                        "Bind manually via SSL Certificates page.",
                        _currentUser.UserId);

                // Mirror the issuance state on the alias row so the Domain Aliases UI
                // reflects the now-installed certificate/HTTPS binding.
                alias.HasSsl = true;
                // The alias came from FindAsync and is tracked by the context, so this
                // SaveChangesAsync persists HasSsl and SslThumbprint.
                alias.SslThumbprint = thumbprint;
                await _db.SaveChangesAsync();

                var cnList = sanNames.Count > 1 ? string.Join(", ", sanNames) : aliasName;
                await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                    $"ACME: Certificate issued for alias {cnList} (thumbprint {thumbprint[..16]}...)",
                    _currentUser.UserId);

                return AcmeResult.Ok(thumbprint);
            }
            catch (Exception ex)
            {
                var friendlyError = BuildUserFriendlyError(aliasName, ex);
                await _eventLog.LogAsync(EventSource.SSL, EventType.Error,
                    $"ACME: Certificate issuance failed for alias {aliasName}: {ex.Message}",
                    _currentUser.UserId);
                return AcmeResult.Fail(friendlyError);
            }
        }

        // After storing the alias cert, bind it to the domain IIS site's *:443: entries.
        // Uses SNI so each hostname sharing port 443 is matched to its own certificate.
        // Returns an error string on failure, null on success.
        private static string? BindAliasCertToIis(SelneVex.Models.Domain domain, string aliasName, string thumbprint)
        {
            try
            {
                // The site is matched by IisSiteId or by name, with IisSiteName falling back to
                // the domain name. When no site matches, null is returned, so the caller treats it
                // as success and logs no warning.
                using var sm = new ServerManager();
                var site = sm.Sites.FirstOrDefault(s =>
                    s.Id == domain.IisSiteId || s.Name.Equals(domain.IisSiteName ?? domain.Name, StringComparison.OrdinalIgnoreCase));
                if (site == null)
                    return null;

                // The store thumbprint is hex, so this gives the 20 raw SHA-1 bytes that IIS
                // expects as CertificateHash.
                var hashBytes = Convert.FromHexString(thumbprint);

                var hostnames = new List<string> { aliasName };
                var wwwAlias = "www." + aliasName;
                if (site.Bindings.Any(b =>
                        b.Protocol.Equals("http", StringComparison.OrdinalIgnoreCase) &&
                        (b.Host ?? "").Equals(wwwAlias, StringComparison.OrdinalIgnoreCase)))
                {
                    hostnames.Add(wwwAlias);
                }

                foreach (var hostname in hostnames)
                {
                    var httpsBinding = site.Bindings.FirstOrDefault(b =>
                        b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase) &&
                        (b.Host ?? "").Equals(hostname, StringComparison.OrdinalIgnoreCase));

                    // An existing https binding for the host is updated in place and keeps its
                    // address, port and flags. Otherwise a new SNI binding on all addresses, port
                    // 443, is added.
                    if (httpsBinding != null)
                    {
                        httpsBinding.CertificateHash = hashBytes;
                        httpsBinding.CertificateStoreName = "My";
                    }
                    else
                    {
                        site.Bindings.Add("*:443:" + hostname, hashBytes, "My", SslFlags.Sni);
                    }
                }

                // One commit covers every hostname. Any exception before it leaves IIS unchanged,
                // and its message is returned as the error.
                sm.CommitChanges();
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Issues a Let's Encrypt certificate for Panel:AccessDomain and installs it
        /// to Windows LocalMachine\My. Binding to the panel-proxy is done by the caller
        /// after this returns Ok.
        /// </summary>
        public async Task<AcmeResult> IssueForPanelAsync()
        {
            var panelDomain = _config["Panel:AccessDomain"];
            if (string.IsNullOrWhiteSpace(panelDomain))
                return AcmeResult.Fail("Panel:AccessDomain is not configured. Set it in Panel Settings → General first.");

            // Only a null setting falls back to <app base>/../proxy-root, made absolute. An empty
            // string is kept and then fails the existence check below.
            var proxyRootPath = _config["Panel:ProxyRootPath"]
                ?? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "proxy-root"));

            // These early failures return before any logging or account setup, so nothing is
            // written to disk or to the event log.
            if (!Directory.Exists(proxyRootPath))
                return AcmeResult.Fail(
                    $"Proxy root directory not found: {proxyRootPath}. " +
                    "Create the IIS proxy site first via Panel Settings → General → Create Proxy Site.");

            var accountEmail = _config["Acme:AccountEmail"] ?? "admin@localhost";
            var useStaging = _config.GetValue<bool>("Acme:UseStaging", false);
            var accountKeyPath = _config["Acme:AccountKeyPath"] ?? @"C:\selnevex.com\data\acme-account.pem";

            await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                $"ACME: Starting panel certificate issuance for {panelDomain}",
                _currentUser.UserId);

            await CheckOrCreateAccountKeyAsync(accountKeyPath);

            string thumbprint;
            try
            {
                var acmeUri = useStaging
                    ? WellKnownServers.LetsEncryptStagingV2
                    : WellKnownServers.LetsEncryptV2;

                AcmeContext acme;
                if (File.Exists(accountKeyPath))
                {
                    var existingPem = await File.ReadAllTextAsync(accountKeyPath);
                    var existingKey = KeyFactory.FromPem(existingPem);
                    acme = new AcmeContext(acmeUri, existingKey);
                    try
                    {
                        await acme.NewAccount(accountEmail, termsOfServiceAgreed: true);
                    }
                    catch (Exception accountEx)
                    {
                        await _eventLog.LogAsync(EventSource.SSL, EventType.Warning,
                            $"ACME: existing key could not be reused ({accountEx.Message}); regenerating.",
                            _currentUser.UserId);
                        acme = new AcmeContext(acmeUri);
                        await acme.NewAccount(accountEmail, termsOfServiceAgreed: true);
                        await File.WriteAllTextAsync(accountKeyPath, acme.AccountKey.ToPem());
                        RestrictFileAcl(accountKeyPath);
                    }
                }
                else
                {
                    acme = new AcmeContext(acmeUri);
                    await acme.NewAccount(accountEmail, termsOfServiceAgreed: true);
                    await File.WriteAllTextAsync(accountKeyPath, acme.AccountKey.ToPem());
                    RestrictFileAcl(accountKeyPath);
                    await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                        "ACME: New account created for " + accountEmail, _currentUser.UserId);
                }

                // The order has one name and therefore one authorization, which is satisfied
                // through files under the proxy root.
                var order = await acme.NewOrder(new[] { panelDomain });
                await HandlePanelHttp01Async(acme, order, panelDomain, proxyRootPath);

                var privateKey = KeyFactory.NewKey(KeyAlgorithm.ES256);
                var cert = await order.Generate(new CsrInfo { CommonName = panelDomain }, privateKey);

                byte[] pfxBytes = BuildPfx(cert, privateKey, panelDomain);
                thumbprint = InstallCertToStore(pfxBytes);

                await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                    $"ACME: Panel certificate issued for {panelDomain} (thumbprint {thumbprint[..16]}...)",
                    _currentUser.UserId);

                return AcmeResult.Ok(thumbprint);
            }
            catch (Exception ex)
            {
                var friendlyError = BuildUserFriendlyError(panelDomain, ex);
                await _eventLog.LogAsync(EventSource.SSL, EventType.Error,
                    $"ACME: Panel certificate issuance failed for {panelDomain}: {ex.Message}",
                    _currentUser.UserId);
                return AcmeResult.Fail(friendlyError);
            }
        }

        /// <summary>
        /// Handles the HTTP-01 challenge for the panel access domain without a DB domain record.
        /// Challenge files are served from the proxy-root site's document root.
        /// </summary>
        private static async Task HandlePanelHttp01Async(AcmeContext acme, IOrderContext order, string panelDomain, string proxyRootPath)
        {
            var challengeRoot = proxyRootPath;

            // Authorizations are handled one at a time. The token for the next one is written only
            // after the previous one is valid and its files are deleted.
            var authzs = await order.Authorizations();
            foreach (var authz in authzs)
            {
                // Authorizations that offer no HTTP-01 challenge are skipped here. The order then
                // fails later at Generate if one of them is still pending.
                var challenge = await authz.Http();
                if (challenge is null) continue;

                var token = challenge.Token;
                var keyAuth = challenge.KeyAuthz;
                // For example, token T with a proxy root of R is served from
                // R\.well-known\acme-challenge\T, and its content is the key authorization string
                // that the CA compares.
                var wellKnownDir = Path.Combine(challengeRoot, ".well-known", "acme-challenge");
                var tokenFile = Path.Combine(wellKnownDir, token);
                var webConfigFile = Path.Combine(wellKnownDir, "web.config");

                try
                {
                    Directory.CreateDirectory(wellKnownDir);
                    await File.WriteAllTextAsync(tokenFile, keyAuth);
                    // The web.config is written next to the token so IIS serves the extensionless
                    // token file as text/plain, as described on AcmeChallengeWebConfig.
                    await File.WriteAllTextAsync(webConfigFile, AcmeChallengeWebConfig);
                    // Validate only asks the CA to fetch the file. The result has to be polled
                    // from the authorization resource.
                    await challenge.Validate();

                    var auth = null as Authorization;
                    // Up to 20 polls, each after a 3-second wait, gives about 60 seconds. The
                    // first wait comes before the first check. Valid ends the loop early, and
                    // Invalid throws at once with the CA's reason.
                    for (int i = 0; i < 20; i++)
                    {
                        await Task.Delay(3000);
                        auth = await authz.Resource();
                        if (auth.Status == AuthorizationStatus.Valid)
                            break;
                        if (auth.Status == AuthorizationStatus.Invalid)
                            throw new InvalidOperationException(
                                $"ACME HTTP-01 challenge failed for {panelDomain}: {DescribeChallengeError(auth)} " +
                                $"Ensure DNS for {panelDomain} points to this server, port 80 is open, and the proxy site is running.");
                    }

                    // Still pending or processing after all 20 polls counts as a timeout.
                    if (auth is null || auth.Status != AuthorizationStatus.Valid)
                        throw new InvalidOperationException($"ACME HTTP-01 challenge timed out for {panelDomain}.");
                }
                finally
                {
                    // Runs on success and on failure alike, so no token file or web.config from
                    // this authorization is left in the proxy root.
                    if (File.Exists(tokenFile)) File.Delete(tokenFile);
                    if (File.Exists(webConfigFile)) File.Delete(webConfigFile);
                }
            }
        }

        /// <summary>
        /// Translates raw Let's Encrypt / ACME errors into actionable English auto-messages for the panel log.
        /// Covers rate limiting, DNS misconfiguration, port-80 blocking, and challenge timeouts.
        /// </summary>
        private static string BuildUserFriendlyError(string domainName, Exception ex)
        {
            // Checks run top to bottom and the first match returns, so their order decides the
            // category. In the DNS test, && binds tighter than ||, so its last clause needs both
            // "dns" and "error". A challenge-failed message whose CA error text contains both
            // words therefore gets the DNS wording instead of being returned unchanged further
            // down.
            var msg = ex.Message;

            // Duplicate certificate / rate limit
            if (msg.Contains("rateLimited", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("rate limit", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("too many certificates", StringComparison.OrdinalIgnoreCase))
            {
                // The returned text always keeps the original message after "Detail:", so the CA's
                // exact wording is not lost.
                return $"Rate limit exceeded: Let's Encrypt allows 5 certificates per domain per week. " +
                       $"Wait 7 days before retrying {domainName}. Detail: {msg}";
            }

            // DNS resolution failures (NXDOMAIN, wrong IP, no A record)
            if (msg.Contains("No valid IP", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("NXDOMAIN", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("could not resolve", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("dns", StringComparison.OrdinalIgnoreCase) && msg.Contains("error", StringComparison.OrdinalIgnoreCase))
            {
                return $"DNS resolution failure: {domainName} does not resolve to this server's IP address. " +
                       $"Add/update the A record in your DNS provider and wait for propagation. Detail: {msg}";
            }

            // Challenge timed out — LE could not complete the request within the window
            if (msg.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("ACME HTTP-01 challenge timed out", StringComparison.OrdinalIgnoreCase))
            {
                // The 60 seconds matches the 20 polls of 3 seconds in the HTTP-01 handlers.
                return $"Challenge timed out: Let's Encrypt could not reach http://{domainName}/.well-known/acme-challenge/ " +
                       "within 60 seconds. Ensure port 80 is open in your firewall and the IIS site for this domain is started.";
            }

            // Connection refused / port blocked
            if (msg.Contains("connection refused", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("connection was refused", StringComparison.OrdinalIgnoreCase))
            {
                // Only the domain name and fixed advice are returned here; the raw message is left
                // out.
                return $"Port 80 blocked or IIS not listening: Let's Encrypt could not connect to http://{domainName}/. " +
                       "Open TCP port 80 in your Windows Firewall and verify the domain's IIS site is running.";
            }

            // Challenge explicitly rejected by LE (token not found or wrong key authorization)
            if (msg.Contains("HTTP-01 challenge failed", StringComparison.OrdinalIgnoreCase))
            {
                return msg; // already includes the specific reason from DescribeChallengeError
            }

            // Account key mismatch (old key from different account on this ACME endpoint)
            if (msg.Contains("accountDoesNotExist", StringComparison.OrdinalIgnoreCase))
            {
                // The path in this text is a fixed string and is shown even when
                // Acme:AccountKeyPath points elsewhere.
                return "Let's Encrypt account not found. The stored account key is not registered with this ACME server. " +
                       "Delete C:\\selnevex.com\\data\\acme-account.pem and retry to create a fresh account.";
            }

            // Certificate store / PFX installation failure
            if (msg.Contains("X509", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("Certificate Store", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("PFX", StringComparison.OrdinalIgnoreCase))
            {
                // Matches on substrings that may appear in exceptions from PFX export or from the
                // X509Store in InstallCertToStore.
                return $"Certificate installation error: {msg}. " +
                       "Ensure the SelneVex service account has permission to write to the LocalMachine certificate store.";
            }

            // Fallback: return the raw exception message (non-empty by design)
            return msg;
        }

        /// <summary>
        /// Deletes stored ACME account credentials, forcing the next issuance to register
        /// a fresh account. Used when Let's Encrypt rejects a stored account key as
        /// invalid or unacceptable (e.g. account created for a different ToS revision).
        /// Returns true when the key file was removed (or did not exist), false on IO error.
        /// </summary>
        public async Task<bool> ResetAccountAsync()
        {
            // Uses the same configured path and default as the issue methods, so a reset affects
            // every flow.
            var accountKeyPath = _config["Acme:AccountKeyPath"] ?? @"C:\selnevex.com\data\acme-account.pem";
            try
            {
                // A missing file also returns true, but nothing is logged. The next issuance then
                // takes the "no key file" path and registers a new account.
                if (File.Exists(accountKeyPath))
                {
                    File.Delete(accountKeyPath);
                    await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                        "ACME: Account key reset — a new Let's Encrypt account will be registered " +
                        "with the configured email on the next certificate issuance.",
                        _currentUser.UserId);
                }
                return true;
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.SSL, EventType.Error,
                    $"ACME: Failed to reset account key: {ex.Message}",
                    _currentUser.UserId);
                return false;
            }
        }

        public async Task<bool> IssueForMailAsync(int mailSslCertId)
        {
            // Include loads the Domain navigation so domain.Name can be used below without another
            // query.
            var mailCert = await _db.MailSslCerts
                .Include(m => m.Domain)
                .FirstOrDefaultAsync(m => m.Id == mailSslCertId)
                ?? throw new InvalidOperationException($"MailSslCert {mailSslCertId} not found.");
            // Checked on the cert's DomainId after loading. Both the not-found and the
            // unauthorized exceptions escape to the caller instead of returning false.
            await AssertDomainOwnershipAsync(mailCert.DomainId);

            var domain = mailCert.Domain;
            var mailHostname = mailCert.MailHostname;
            var accountEmail = _config["Acme:AccountEmail"] ?? "admin@localhost";
            var useStaging = _config.GetValue<bool>("Acme:UseStaging", false);
            var accountKeyPath = _config["Acme:AccountKeyPath"] ?? @"C:\selnevex.com\data\acme-account.pem";

            await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                $"ACME: Starting mail cert issuance for {mailHostname} (domain: {domain.Name})",
                _currentUser.UserId);

            // Issuing is saved before any ACME traffic so the row shows progress. The catch below
            // sets Failed with the raw message, and success sets Active.
            mailCert.Status = "Issuing";
            mailCert.LastError = null;
            await _db.SaveChangesAsync();

            // Called outside the try, so an exception thrown here propagates to the caller rather
            // than setting Failed.
            await CheckOrCreateAccountKeyAsync(accountKeyPath);

            try
            {
                var acmeUri = useStaging
                    ? WellKnownServers.LetsEncryptStagingV2
                    : WellKnownServers.LetsEncryptV2;

                AcmeContext acme;
                if (File.Exists(accountKeyPath))
                {
                    var existingPem = await File.ReadAllTextAsync(accountKeyPath);
                    var existingKey = KeyFactory.FromPem(existingPem);
                    acme = new AcmeContext(acmeUri, existingKey);
                    try
                    {
                        await acme.NewAccount(accountEmail, termsOfServiceAgreed: true);
                    }
                    catch (Exception accountEx)
                    {
                        await _eventLog.LogAsync(EventSource.SSL, EventType.Warning,
                            $"ACME: existing account key could not be reused ({accountEx.Message}); regenerating.",
                            _currentUser.UserId);
                        acme = new AcmeContext(acmeUri);
                        await acme.NewAccount(accountEmail, termsOfServiceAgreed: true);
                        await File.WriteAllTextAsync(accountKeyPath, acme.AccountKey.ToPem());
                        RestrictFileAcl(accountKeyPath);
                    }
                }
                else
                {
                    acme = new AcmeContext(acmeUri);
                    await acme.NewAccount(accountEmail, termsOfServiceAgreed: true);
                    await File.WriteAllTextAsync(accountKeyPath, acme.AccountKey.ToPem());
                    RestrictFileAcl(accountKeyPath);

                    await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                        "ACME: New account created for " + accountEmail,
                        _currentUser.UserId);
                }

                // The mail hostname is the CommonName and always the first SAN. The webmail
                // hostname is added only when IncludeWebmail is set and the name is not blank.
                var sanNames = new List<string> { mailHostname };
                if (mailCert.IncludeWebmail && !string.IsNullOrWhiteSpace(mailCert.WebmailHostname))
                    sanNames.Add(mailCert.WebmailHostname);

                // Unlike IssueForPanelAsync, a blank setting here also falls back to <app
                // base>/../proxy-root.
                var proxyRootPath = _config["Panel:ProxyRootPath"];
                if (string.IsNullOrWhiteSpace(proxyRootPath))
                    proxyRootPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "proxy-root"));

                // The root must exist even when every hostname later resolves to its own site.
                // Throwing here lands in the catch and marks the row Failed.
                if (!Directory.Exists(proxyRootPath))
                    throw new InvalidOperationException(
                        $"Proxy root directory not found: {proxyRootPath}. " +
                        "Create the IIS proxy site first via Panel Settings → General → Create Proxy Site.");

                var order = await acme.NewOrder(sanNames.ToArray());
                // Tokens go to each hostname's own IIS document root when one is found, otherwise
                // to the proxy root through temporary bindings.
                await HandleMailHttp01Async(acme, order, sanNames, proxyRootPath);

                var privateKey = KeyFactory.NewKey(KeyAlgorithm.ES256);
                var csrInfo = new CsrInfo { CommonName = mailHostname };
                var cert = await order.Generate(csrInfo, privateKey);

                byte[] pfxBytes = BuildPfx(cert, privateKey, mailHostname);
                var thumbprint = InstallCertToStore(pfxBytes);

                // Binding errors are logged as a warning and not rethrown, so issuance can still
                // end as Active.
                await BindMailCertToOwningSitesAsync(sanNames, thumbprint);

                // Only with the hMailServer provider are the PEM chain and key written out as
                // files and handed to the mail server.
                if (string.Equals(_config["MailServer:Provider"], "hMailServer", StringComparison.OrdinalIgnoreCase))
                {
                    string certPem = cert.ToPem();
                    string keyPem = privateKey.ToPem();
                    await ApplyMailCertToHMailServerAsync(mailHostname, certPem, keyPem);
                }

                // ExpiresAt is the current time plus 90 days, not a value read from the
                // certificate. LastError is cleared again after the successful run.
                mailCert.Thumbprint = thumbprint;
                mailCert.Issuer = useStaging ? "Let's Encrypt (Staging)" : "Let's Encrypt";
                mailCert.IssuedAt = DateTime.UtcNow;
                mailCert.ExpiresAt = DateTime.UtcNow.AddDays(90);
                mailCert.Status = "Active";
                mailCert.LastError = null;
                await _db.SaveChangesAsync();

                var cnList = sanNames.Count > 1 ? string.Join(", ", sanNames) : mailHostname;
                await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                    $"ACME: Mail cert issued for {cnList} (thumbprint {thumbprint[..16]}...)",
                    _currentUser.UserId);

                return true;
            }
            catch (Exception ex)
            {
                // The row keeps the raw exception text, while the event log entry below repeats
                // it.
                mailCert.Status = "Failed";
                mailCert.LastError = ex.Message;
                await _db.SaveChangesAsync();

                await _eventLog.LogAsync(EventSource.SSL, EventType.Error,
                    $"ACME: Mail cert issuance failed for {mailHostname}: {ex.Message}",
                    _currentUser.UserId);

                return false;
            }
        }

        private static async Task HandleHttp01Async(AcmeContext acme, IOrderContext order, SelneVex.Models.Domain domain)
        {
            // Each authorization is handled in turn: write the token, request validation, poll,
            // then delete the files. A failure stops the loop, so later names in the order are
            // never attempted.
            var authzs = await order.Authorizations();
            foreach (var authz in authzs)
            {
                var challenge = await authz.Http();
                if (challenge == null) continue;

                var token = challenge.Token;
                var keyAuth = challenge.KeyAuthz;

                var wellKnownDir = Path.Combine(domain.DocumentRoot, ".well-known", "acme-challenge");
                var tokenFile = Path.Combine(wellKnownDir, token);
                var webConfigFile = Path.Combine(wellKnownDir, "web.config");

                try
                {
                    Directory.CreateDirectory(wellKnownDir);
                    await File.WriteAllTextAsync(tokenFile, keyAuth);
                    // Ensure the file is served: no auth, plain text, no hidden-segment block
                    await File.WriteAllTextAsync(webConfigFile, AcmeChallengeWebConfig);
                    await challenge.Validate();

                    // Poll until the CA has a definitive answer (up to 60 s)
                    Authorization? auth = null;
                    // Same 20 × 3-second polling as the panel handler. Here an Invalid result
                    // throws a message that includes the exact URL the CA tried.
                    for (int i = 0; i < 20; i++)
                    {
                        await Task.Delay(3000);
                        auth = await authz.Resource();
                        if (auth.Status == AuthorizationStatus.Valid)
                            break;
                        if (auth.Status == AuthorizationStatus.Invalid)
                            throw new InvalidOperationException(
                                $"ACME HTTP-01 challenge failed for {domain.Name}: {DescribeChallengeError(auth)} " +
                                $"(Let's Encrypt could not fetch http://{domain.Name}/.well-known/acme-challenge/{token} " +
                                "— verify the domain's A record points to this server, port 80 is open, and the site serves the .well-known/acme-challenge path.)");
                    }

                    // The null-conditional covers the case where no poll ran, and also a status
                    // still pending after 60 seconds.
                    if (auth?.Status != AuthorizationStatus.Valid)
                        throw new InvalidOperationException("ACME HTTP-01 challenge timed out.");
                }
                finally
                {
                    // Cleanup runs whether validation passed, failed or timed out.
                    if (File.Exists(tokenFile)) File.Delete(tokenFile);
                    if (File.Exists(webConfigFile)) File.Delete(webConfigFile);
                }
            }
        }

        // Picks the first challenge error reported by the CA, or falls back to the authorization status.
        private static string DescribeChallengeError(Authorization auth)
        {
            // Only the first challenge that carries an error is reported, as "Type: Detail", with
            // "no detail" when the CA sent none.
            var failed = auth.Challenges?.FirstOrDefault(c => c.Error != null);
            if (failed?.Error != null)
                return failed.Error.Type + ": " + (failed.Error.Detail ?? "no detail");

            // Used when no challenge has an error. It gives the authorization status text, or
            // "Invalid" when the status is null.
            return auth.Status?.ToString() ?? "Invalid";
        }

        /// <summary>
        /// Name of the panel proxy IIS site, matched case-insensitively. Lookups for owning sites
        /// skip it, and temporary challenge bindings are added to it.
        /// </summary>
        private const string PanelProxySiteName = "SelneVex-Proxy";

        // Returns a map of alias → document root for each alias in the SAN list.
        // Hostnames with a non-proxy IIS site get that site's document root so the
        // challenge file lands where the site actually serves .well-known from.
        // Hostnames only on the proxy site (panel domain) get proxyRootPath.
        // Also returns the list of hostnames that needed proxy-site bindings.
        private static Dictionary<string, string> ResolveChallengeRoots(
            IList<string> hostnames,
            string proxyRootPath,
            out List<string> proxyBindHosts)
        {
            var roots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var needsProxy = new List<string>();

            try
            {
                // One ServerManager serves every host. The first site, other than the proxy, with
                // an http binding for the host wins.
                using var sm = new ServerManager();
                foreach (var host in hostnames)
                {
                    // Look for an HTTP binding for this host on any site except the panel proxy site
                    var site = sm.Sites.FirstOrDefault(s =>
                        !s.Name.Equals(PanelProxySiteName, StringComparison.OrdinalIgnoreCase) &&
                        s.Bindings.Any(b => b.Protocol == "http" && HostOfBinding(b.BindingInformation).Equals(host, StringComparison.OrdinalIgnoreCase)));

                    // The physical path of the site's root application and root virtual directory.
                    // Environment variables are expanded, for example
                    // %SystemDrive%\inetpub\wwwroot becomes C:\inetpub\wwwroot when the system
                    // drive is C:.
                    var pd = site?.Applications["/"]?.VirtualDirectories["/"]?.PhysicalPath;
                    if (!string.IsNullOrWhiteSpace(pd))
                    {
                        roots[host] = Environment.ExpandEnvironmentVariables(pd);
                    }
                    else
                    {
                        // With no owning site, or a site without a usable path, the host is served
                        // from the proxy root and needs a temporary proxy binding.
                        roots[host] = proxyRootPath;
                        needsProxy.Add(host);
                    }
                }
            }
            catch
            {
                // IIS not available — fall back to proxy root for all
                needsProxy = hostnames.ToList();
                // Any IIS failure replaces whatever was resolved so far: every host then maps to
                // the proxy root and is marked for a proxy binding.
                foreach (var h in hostnames) roots[h] = proxyRootPath;
            }

            proxyBindHosts = needsProxy;
            return roots;
        }

        // Extract the hostname portion from an IIS binding info string ("*:80:hostname").
        private static string HostOfBinding(string bindingInfo)
        {
            // "*:80:mail.h" splits into ["*", "80", "mail.h"] and yields "mail.h". A string with
            // fewer than three parts yields an empty string, which never equals a real hostname.
            var parts = bindingInfo.Split(':');
            return parts.Length >= 3 ? parts[2] : string.Empty;
        }

        // After storing the cert in LocalMachine\My, find the IIS site that owns each
        // hostname and replace its *:443: binding with one that uses this cert.
        private async Task BindMailCertToOwningSitesAsync(IList<string> hostnames, string thumbprint)
        {
            try
            {
                // Colons and spaces are removed before hex decoding, so "AB:CD" and "AB CD" both
                // decode to the bytes AB CD.
                var hashBytes = Convert.FromHexString(thumbprint.Replace(":", "").Replace(" ", ""));
                using var sm = new ServerManager();

                var boundSites = new List<string>();
                foreach (var host in hostnames)
                {
                    // Find the site whose HTTP binding matches this hostname (excludes the panel proxy site)
                    var site = sm.Sites.FirstOrDefault(s =>
                        !s.Name.Equals(PanelProxySiteName, StringComparison.OrdinalIgnoreCase) &&
                        s.Bindings.Any(b => b.Protocol == "http" && HostOfBinding(b.BindingInformation).Equals(host, StringComparison.OrdinalIgnoreCase)));

                    // A host with no owning site other than the proxy, such as one validated only
                    // through the proxy, gets no HTTPS binding here.
                    if (site == null) continue;

                    var existing = site.Bindings.FirstOrDefault(b =>
                        b.Protocol == "https" && HostOfBinding(b.BindingInformation).Equals(host, StringComparison.OrdinalIgnoreCase));
                    // Any existing https binding for the host is removed and recreated, so its old
                    // address, port and flags are replaced by *:443 with SNI.
                    if (existing != null) site.Bindings.Remove(existing);

                    site.Bindings.Add("*:443:" + host, hashBytes, "My", SslFlags.Sni);
                    boundSites.Add($"{host} → {site.Name}");
                }

                // Changes are committed, and success logged as "host → site" pairs, only when at
                // least one host was bound.
                if (boundSites.Count > 0)
                {
                    sm.CommitChanges();
                    await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                        "Mail cert bound to IIS HTTPS: " + string.Join(", ", boundSites),
                        _currentUser.UserId);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged as a warning. The caller goes on to hMailServer setup and
                // to the Active status.
                await _eventLog.LogAsync(EventSource.SSL, EventType.Warning,
                    $"Mail cert issued but binding HTTPS to webmail site failed: {ex.Message}",
                    _currentUser.UserId);
            }
        }

        // Adds a temporary HTTP binding for hostname on the panel proxy site.
        // Returns true if the binding was added, false if it already existed or could not be added.
        private static bool AddTemporaryProxyBinding(string hostname)
        {
            try
            {
                using var sm = new ServerManager();
                var site = sm.Sites.FirstOrDefault(s =>
                    s.Name.Equals(PanelProxySiteName, StringComparison.OrdinalIgnoreCase));
                // Returns false without the proxy site, so the caller records nothing to remove.
                if (site == null) return false;

                // An http binding on the proxy whose binding information ends in ":host" counts as
                // existing, whatever its port.
                bool exists = site.Bindings.Any(b =>
                    b.Protocol == "http" &&
                    b.BindingInformation.EndsWith(":" + hostname, StringComparison.OrdinalIgnoreCase));
                // Returns false for an existing binding so the caller never removes a binding it
                // did not add.
                if (exists) return false;

                // Binds all addresses on port 80 with the hostname as host header and commits at
                // once, so the CA can reach the proxy site under that name.
                site.Bindings.Add("*:80:" + hostname, "http");
                sm.CommitChanges();
                return true;
            }
            catch { return false; }
        }

        // Removes a temporary HTTP binding added by AddTemporaryProxyBinding.
        private static void RemoveTemporaryProxyBinding(string hostname)
        {
            try
            {
                using var sm = new ServerManager();
                var site = sm.Sites.FirstOrDefault(s =>
                    s.Name.Equals(PanelProxySiteName, StringComparison.OrdinalIgnoreCase));
                if (site == null) return;

                // Removes only the first matching http binding and commits only if one was found.
                // Every error is ignored so cleanup never throws.
                var binding = site.Bindings.FirstOrDefault(b =>
                    b.Protocol == "http" &&
                    b.BindingInformation.EndsWith(":" + hostname, StringComparison.OrdinalIgnoreCase));
                if (binding != null)
                {
                    site.Bindings.Remove(binding);
                    sm.CommitChanges();
                }
            }
            catch { }
        }

        // Writes every challenge token first, asks the CA to validate them all, then polls each
        // authorization. Temporary proxy bindings, token files and web.config files created here
        // are removed afterwards.
        private static async Task HandleMailHttp01Async(
            AcmeContext acme, IOrderContext order,
            IList<string> hostnames, string proxyRootPath)
        {
            // These three lists record only what this method created, so the finally block undoes
            // exactly those items.
            var tokenFiles = new List<string>();
            var webConfigFiles = new List<string>();
            var addedBindings = new List<string>();

            // Determine each hostname's actual IIS document root.
            var challengeRoots = ResolveChallengeRoots(hostnames, proxyRootPath, out var proxyBindHosts);

            // Hostnames served only by the proxy site need that site to exist and be running.
            if (proxyBindHosts.Count > 0)
            {
                // The proxy site's existence and Started state are checked only when some host
                // depends on it. Otherwise no ServerManager is opened here.
                try
                {
                    using var sm = new ServerManager();
                    var proxySite = sm.Sites.FirstOrDefault(s =>
                        s.Name.Equals(PanelProxySiteName, StringComparison.OrdinalIgnoreCase));
                    if (proxySite == null)
                        throw new InvalidOperationException(
                            "The 'SelneVex-Proxy' IIS site was not found. Go to Panel Settings → General → Create Proxy Site to set it up, then retry SSL issuance.");
                    if (proxySite.State != ObjectState.Started)
                        throw new InvalidOperationException(
                            $"The '{PanelProxySiteName}' IIS site exists but is not started " +
                            $"(state: {proxySite.State}). Start it in IIS Manager, then retry SSL issuance.");
                }
                catch (InvalidOperationException)
                {
                    // Its own InvalidOperationExceptions pass through unchanged. Any other
                    // failure, such as missing IIS rights, is wrapped with setup advice below.
                    throw;
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Could not verify '{PanelProxySiteName}' IIS site status: {ex.Message} " +
                        "Ensure the panel is running with IIS administration privileges.", ex);
                }
            }

            try
            {
                // For hostnames only present on the proxy site add a temporary HTTP binding
                // so LE can reach them on port 80.
                foreach (var host in proxyBindHosts)
                {
                    // Only bindings this call actually added are recorded. A binding that already
                    // existed stays in place after cleanup.
                    if (AddTemporaryProxyBinding(host))
                        addedBindings.Add(host);
                }

                var authzs = await order.Authorizations();
                var pending = new List<(IAuthorizationContext Authz, string Token, string Host)>();
                foreach (var authz in authzs)
                {
                    var challenge = await authz.Http();
                    // Authorizations with no HTTP-01 challenge are skipped and never polled.
                    if (challenge is null)
                        continue;

                    // The authorization resource is fetched to learn which hostname it covers. A
                    // missing identifier becomes "unknown", which then maps to the proxy root.
                    var authzHost = (await authz.Resource()).Identifier?.Value ?? "unknown";
                    // The lookup is case-insensitive, as ResolveChallengeRoots builds it with
                    // OrdinalIgnoreCase. Unmatched hosts use the proxy root.
                    var webRoot = challengeRoots.TryGetValue(authzHost, out var r) ? r : proxyRootPath;
                    var wellKnownDir = Path.Combine(webRoot, ".well-known", "acme-challenge");
                    Directory.CreateDirectory(wellKnownDir);

                    // Only write web.config when the site has its own document root: proxy-root
                    // keeps its own web.config.
                    if (!string.Equals(webRoot, proxyRootPath, StringComparison.OrdinalIgnoreCase))
                    {
                        var webConfigPath = Path.Combine(wellKnownDir, "web.config");
                        // An existing web.config is never overwritten or deleted. Only files
                        // written here are recorded for removal.
                        if (!File.Exists(webConfigPath))
                        {
                            await File.WriteAllTextAsync(webConfigPath, AcmeChallengeWebConfig);
                            webConfigFiles.Add(webConfigPath);
                        }
                    }

                    var tokenFile = Path.Combine(wellKnownDir, challenge.Token);
                    // The path is recorded before the write, so even a file left by a failed write
                    // is removed in the finally block.
                    tokenFiles.Add(tokenFile);

                    await File.WriteAllTextAsync(tokenFile, challenge.KeyAuthz);
                    // Validation is requested for every authorization in this loop and polling
                    // happens in the next one. No host waits on another host's result before its
                    // own request goes out.
                    await challenge.Validate();

                    pending.Add((authz, challenge.Token, authzHost));
                }

                // Each pending authorization is polled for up to 60 seconds, so with n hosts the
                // worst case is about n × 60 seconds. The first Invalid result throws and stops
                // the rest.
                foreach (var (authz, _, host) in pending)
                {
                    Authorization? auth = null;
                    for (int i = 0; i < 20; i++)
                    {
                        await Task.Delay(3000);
                        auth = await authz.Resource();
                        if (auth.Status == AuthorizationStatus.Valid)
                            break;
                        if (auth.Status == AuthorizationStatus.Invalid)
                            throw new InvalidOperationException(
                                $"ACME HTTP-01 challenge failed for {host}: {DescribeChallengeError(auth)} " +
                                "(Ensure an A record for " + host + " points to this server and TCP port 80 is open inbound from the internet.)");
                    }

                    if (auth?.Status != AuthorizationStatus.Valid)
                        throw new InvalidOperationException($"ACME HTTP-01 challenge timed out for {host}.");
                }
            }
            finally
            {
                // Temporary bindings are removed first, then token files, then web.config files.
                // Each step runs even if an earlier authorization failed.
                foreach (var host in addedBindings)
                    RemoveTemporaryProxyBinding(host);

                foreach (var file in tokenFiles)
                    if (File.Exists(file)) File.Delete(file);

                foreach (var file in webConfigFiles)
                    if (File.Exists(file)) File.Delete(file);
            }
        }

        private static Task HandleDns01Async(AcmeContext acme, IOrderContext order, SelneVex.Models.Domain domain)
            => throw new NotSupportedException("DNS-01 challenge requires direct access to IDnsService. Use HTTP-01 for automatic issuance, or inject IDnsService separately.");

        private async Task ApplyMailCertToHMailServerAsync(string mailHostname, string certPem, string keyPem)
        {
            try
            {
                // The certificate folder defaults to the standard hMailServer install path and is
                // created if missing.
                var certStorePath = _config["HMailServer:CertificatePath"]
                    ?? @"C:\Program Files (x86)\hMailServer\Certificates";

                Directory.CreateDirectory(certStorePath);
                // A wildcard name such as *.h becomes _wildcard.h, giving _wildcard.h.crt and
                // _wildcard.h.key, because * can't be used in a Windows file name.
                var safeHostname = mailHostname.Replace("*", "_wildcard");
                var certFile = Path.Combine(certStorePath, safeHostname + ".crt");
                var keyFile = Path.Combine(certStorePath, safeHostname + ".key");

                await File.WriteAllTextAsync(certFile, certPem);
                // The PEM files overwrite any earlier ones for the same hostname, so a renewal
                // replaces them in place.
                await File.WriteAllTextAsync(keyFile, keyPem);

                // The certificate is applied first and the server restarted afterwards, so the new
                // certificate is in place when the server starts again.
                await _hmail.ApplySslCertificateAsync(mailHostname, certFile, keyFile);
                await _hmail.RestartServerAsync();

                await _eventLog.LogAsync(EventSource.SSL, EventType.Info,
                    $"hMailServer SSL applied for {mailHostname} and bound to secure mail ports.",
                    _currentUser.UserId);
            }
            catch (Exception ex)
            {
                // Any failure, including in the file writes or the bridge calls, only logs a
                // warning. The Windows store copy from InstallCertToStore is unaffected.
                await _eventLog.LogAsync(EventSource.SSL, EventType.Warning,
                    $"hMailServer SSL apply failed for {mailHostname}: {ex.Message}. " +
                    "The certificate is issued and in the Windows store; apply it manually from Mail SSL → Restart hMailServer.",
                    _currentUser.UserId);
            }
        }

        private static byte[] BuildPfx(CertificateChain cert, IKey privateKey, string alias)
        {
            var certPem = cert.ToPem();
            var keyPem = privateKey.ToPem();

            // Combines the chain PEM and the private key PEM into one certificate with its key.
            // The using disposes this in-memory copy once the PFX bytes are exported.
            using var x509 = X509Certificate2.CreateFromPem(certPem, keyPem);
            // Exported without a password, which is why InstallCertToStore opens the bytes with a
            // null password.
            return x509.Export(X509ContentType.Pfx);
        }

        private static string InstallCertToStore(byte[] pfxBytes)
        {
            // MachineKeySet puts the private key in the machine key store, and PersistKeySet keeps
            // it there after this object is disposed, so IIS can use it later.
            var flags = X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet;
            using var cert = new X509Certificate2(pfxBytes, (string?)null, flags);

            // Hosts without a machine store (not Windows) keep it in CurrentUser\My, as SslService does.
            using var store = new X509Store(StoreName.My, OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            store.Close();

            // The uppercase hex SHA-1 thumbprint. Callers decode it back to bytes for IIS bindings
            // and store it in the database.
            return cert.Thumbprint;
        }

        private static void BindCertToIis(SelneVex.Models.Domain domain, string thumbprint)
        {
            try
            {
                using var sm = new ServerManager();
                // The site is matched by IisSiteId or by name, with IisSiteName falling back to
                // the domain name. Without a match the method returns quietly and nothing is
                // bound.
                var site = sm.Sites.FirstOrDefault(s =>
                    s.Id == domain.IisSiteId || s.Name.Equals(domain.IisSiteName ?? domain.Name, StringComparison.OrdinalIgnoreCase));
                if (site == null) return;

                var hashBytes = Convert.FromHexString(thumbprint);

                var hostnames = new List<string> { domain.Name };
                var wwwName = "www." + domain.Name;
                if (!domain.Name.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                    && site.Bindings.Any(b =>
                        b.Protocol.Equals("http", StringComparison.OrdinalIgnoreCase) &&
                        (b.Host ?? "").Equals(wwwName, StringComparison.OrdinalIgnoreCase)))
                {
                    hostnames.Add(wwwName);
                }

                foreach (var hostname in hostnames)
                {
                    var existingHttps = site.Bindings.FirstOrDefault(b =>
                        b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase) &&
                        (b.Host ?? "").Equals(hostname, StringComparison.OrdinalIgnoreCase));

                    // An existing https binding is retargeted in place and keeps its address, port
                    // and flags. Otherwise a new SNI binding on all addresses, port 443, is added.
                    if (existingHttps != null)
                    {
                        existingHttps.CertificateHash = hashBytes;
                        existingHttps.CertificateStoreName = "My";
                    }
                    else
                    {
                        site.Bindings.Add("*:443:" + hostname,
                            hashBytes, "My", SslFlags.Sni);
                    }
                }

                // One commit for both names. Any exception is swallowed, so the caller cannot tell
                // whether IIS was updated.
                sm.CommitChanges();
            }
            catch { }
        }

        private static bool HasIisBinding(SelneVex.Models.Domain domain, string hostname)
        {
            try
            {
                using var sm = new ServerManager();
                var site = sm.Sites.FirstOrDefault(s =>
                    s.Id == domain.IisSiteId || s.Name.Equals(domain.IisSiteName ?? domain.Name, StringComparison.OrdinalIgnoreCase));
                // Bindings of any protocol count. The == true turns the null from a missing site
                // into false.
                return site?.Bindings.Any(b =>
                    (b.Host ?? "").Equals(hostname, StringComparison.OrdinalIgnoreCase)) == true;
            }
            catch { return false; }
        }

        private async Task CheckOrCreateAccountKeyAsync(string path)
        {
            // The directory is created even when the key file already exists. This makes the later
            // File.WriteAllTextAsync of a new key safe.
            var dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);

            // A missing file returns at once; the key is created later by the issue method.
            if (!File.Exists(path)) return;

            try
            {
                var fileInfo = new FileInfo(path);
                var acl = fileInfo.GetAccessControl();
                // Only explicit rules are read; inherited ones are not checked.
                var rules = acl.GetAccessRules(true, false, typeof(System.Security.Principal.NTAccount));
                bool isPermissive = false;

                foreach (System.Security.AccessControl.FileSystemAccessRule rule in rules)
                {
                    var identity = rule.IdentityReference.Value;
                    // A substring match, so identities such as BUILTIN\Users or NT
                    // AUTHORITY\Authenticated Users both count as permissive.
                    if (identity.Contains("Everyone", StringComparison.OrdinalIgnoreCase) ||
                        identity.Contains("Users", StringComparison.OrdinalIgnoreCase))
                    {
                        isPermissive = true;
                        break;
                    }
                }

                if (isPermissive)
                {
                    // Only a warning under the Security source with no user id. The ACL itself is
                    // not changed here.
                    await _eventLog.LogAsync(EventSource.Security, EventType.Warning,
                        $"SECURITY: ACME account key at {path} has overly permissive ACL. " +
                        "Access should be restricted to SYSTEM and PanelSvc only.",
                        null);
                }
            }
            catch { }
        }

        private static void RestrictFileAcl(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                var acl = fi.GetAccessControl();
                // Turns off inheritance and drops inherited rules, so only explicit rules remain.
                // Explicit rules already on the file are kept.
                acl.SetAccessRuleProtection(true, false);
                acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    "SYSTEM", System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
                // Grants full control to the identity the process runs under, so the service can
                // read the key back on the next issuance.
                acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    System.Security.Principal.WindowsIdentity.GetCurrent().Name,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
                // Applies the new ACL. Any failure in this method is ignored and leaves the file
                // with the ACL it had.
                fi.SetAccessControl(acl);
            }
            catch { }
        }
    }
}
