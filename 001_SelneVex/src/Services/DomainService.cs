/*
 * Creates, updates and removes hosted domains by keeping `Domain` rows in step with IIS sites and
 * application pools, document-root folders, NTFS permissions, and the FTP, mail, DNS and
 * hosted-database services injected here. Each public method creates and disposes its own
 * `AppDbContext` from the factory, so no tracked entities are shared between calls or between a
 * recursive delete and its caller. Creation validates the name and path, builds the folder and IIS
 * objects, saves the row, and only then adds the post office, DNS zone and FTP account, because
 * those need the generated Id. Deletion walks the same resources in reverse, with subdomains first
 * and the domain row removed last. Nearly every external step catches its own exception and logs a
 * warning, so a partial failure leaves the database row in place rather than aborting. The private
 * permission helpers are shared by creation and by the two repair methods.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Web.Administration;
using System.IO;
using System.Linq;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services
{
    /// <summary>
    /// Combines database work with direct IIS configuration through `ServerManager`, so its methods
    /// must run on the IIS host with rights to change IIS configuration and folder ACLs.
    /// </summary>
    public class DomainService : IDomainService
    {
        /// <summary>
        /// A factory rather than one context: each method opens a fresh context, which lets
        /// `DeleteDomainAsync` call itself for subdomains without the two levels sharing change
        /// tracking.
        /// </summary>
        private readonly IDbContextFactory<AppDbContext> _dbf;
        private readonly IEventLogService _eventLog;
        private readonly ICurrentUserService _currentUser;
        /// <summary>
        /// Used for per-domain access checks in subdomain creation, update, deletion and permission
        /// repair.
        /// </summary>
        private readonly ResourceOwnershipService _ownership;
        private readonly InputValidationService _validation;
        private readonly IFtpService _ftp;
        private readonly IMailService _mail;
        private readonly IDnsService _dns;
        private readonly IDnsTemplateService _dnsTemplates;
        /// <summary>
        /// Read for the `Hosting:AllowedWebRoots` list, which bounds document roots, limits
        /// parent-folder cleanup on delete and selects the folders that get the shared IIS_IUSRS
        /// grant.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
        private readonly IMySqlService _mySql;
        private readonly IMsSqlService _msSql;
        private readonly IHostedDatabaseService _hostedDb;

        public DomainService(IDbContextFactory<AppDbContext> dbf, IEventLogService eventLog, ICurrentUserService currentUser, ResourceOwnershipService ownership, InputValidationService validation, IFtpService ftp, IMailService mail, IDnsService dns, IDnsTemplateService dnsTemplates, Microsoft.Extensions.Configuration.IConfiguration config, IMySqlService mySql, IMsSqlService msSql, IHostedDatabaseService hostedDb)
        {
            _dbf = dbf; _eventLog = eventLog; _currentUser = currentUser; _ownership = ownership;
            _validation = validation;
            _ftp = ftp; _mail = mail; _dns = dns; _dnsTemplates = dnsTemplates; _config = config;
            _mySql = mySql; _msSql = msSql; _hostedDb = hostedDb;
        }

        /// <summary>
        /// Validates that a document root path is inside one of the allowed web root directories.
        /// Prevents IIS hosting access to arbitrary system paths (e.g. C:\Windows).
        /// </summary>
        private void EnforceAllowedDocumentRoot(string docRoot)
        {
            // When the section is absent, `Get<string[]>` yields null and the two inetpub folders
            // in the fallback become the only allowed roots.
            var allowedRoots = _config.GetSection("Hosting:AllowedWebRoots").Get<string[]>()
                ?? new[] { @"C:\inetpub\vhosts", @"C:\inetpub\wwwroot" };

            string full;
            // `GetFullPath` resolves relative parts and ".." segments before any prefix test, so a
            // path such as `C:\inetpub\vhosts\..\..\Windows` is judged as `C:\Windows`, where it
            // really lands. The trailing backslash is removed so that the equality and
            // backslash-suffix comparisons below line up. A malformed path surfaces as an
            // `ArgumentException` without the inner detail.
            try { full = Path.GetFullPath(docRoot).TrimEnd('\\'); }
            catch { throw new ArgumentException("Invalid document root path."); }

            // Explicitly deny known system/sensitive directories
            var deniedPaths = new[] { @"C:\Windows", @"C:\selnevex.com\data" };
            // A denied match is either the protected folder itself or anything below it. Appending
            // a backslash before `StartsWith` keeps a sibling such as `C:\WindowsApps` from
            // counting as inside `C:\Windows`. Comparison ignores case, as Windows paths do.
            if (deniedPaths.Any(d =>
                full.Equals(Path.GetFullPath(d), StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(Path.GetFullPath(d) + "\\", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"Document root cannot be inside a protected directory: {full}");
            }

            // Only `StartsWith(root + "\")` is tested, so the web root itself is rejected. With
            // the fallback list, `C:\inetpub\vhosts` fails and `C:\inetpub\vhosts\a.com` passes. A
            // document root must sit at least one folder below an allowed root.
            var allowed = allowedRoots.Any(r =>
            {
                var root = Path.GetFullPath(r).TrimEnd('\\');
                return full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
            });

            // The message lists the configured roots as they appear in configuration, not their
            // normalized full paths.
            if (!allowed)
                throw new InvalidOperationException(
                    $"Document root must be inside an allowed web root: {string.Join(", ", allowedRoots)}.");
        }

        /// <summary>
        /// Checks if a domain name already exists across ALL users (system-wide uniqueness).
        /// Returns true only if the name string matches, regardless of ownership.
        /// Uses raw SQL COUNT to avoid applying QueryFilters (ownership, reseller) on the check.
        /// </summary>
        private static async Task<bool> DomainNameExistsGloballyAsync(AppDbContext db, string name)
        {
            // The interpolated string goes to `SqlQuery` as a `FormattableString`, so EF Core
            // sends `name` as a parameter instead of splicing text. The column alias "Value" is
            // the name EF Core expects for a scalar `SqlQuery<int>` result.
            var count = await db.Database
                .SqlQuery<int>($"SELECT COUNT(*) AS \"Value\" FROM Domains WHERE Name = {name}")
                .FirstAsync();
            return count > 0;
        }

        public async Task<List<Domain>> GetDomainsAsync()
        {
            // Loads every visible domain, both roots and subdomain rows, each with its
            // `Subdomains` collection. Any query filters the context defines still apply here,
            // unlike the raw count above.
            await using var _db = _dbf.CreateDbContext();
            return await _db.Domains
                .Include(d => d.Subdomains)
                .OrderBy(d => d.Name)
                .ToListAsync();
        }

        /// <summary>
        /// The same query as `GetDomainsAsync` narrowed to rows whose `IsSubdomain` is false, with
        /// children still eagerly loaded.
        /// </summary>
        public async Task<List<Domain>> GetRootDomainsAsync()
        {
            await using var _db = _dbf.CreateDbContext();
            return await _db.Domains
                .Include(d => d.Subdomains)
                .Where(d => !d.IsSubdomain)
                .OrderBy(d => d.Name)
                .ToListAsync();
        }

        public async Task<List<Domain>> GetSubdomainsAsync(int parentDomainId)
        {
            await using var _db = _dbf.CreateDbContext();
            return await _db.Domains.Where(d => d.ParentDomainId == parentDomainId).OrderBy(d => d.Name).ToListAsync();
        }

        /// <summary>
        /// Callers get `KeyNotFoundException` instead of null whether the row is absent or not
        /// visible through the context.
        /// </summary>
        public async Task<Domain> GetDomainAsync(int id)
        {
            await using var _db = _dbf.CreateDbContext();
            var domain = await _db.Domains.FirstOrDefaultAsync(d => d.Id == id);
            return domain ?? throw new KeyNotFoundException($"Domain {id} not found.");
        }

        /// <summary>
        /// The order of steps matters. Name validation, global uniqueness, owner assignment and the
        /// document-root check all run before anything touches disk or IIS. The folder is created
        /// next, then the IIS pool and site. The row is saved before the post office, DNS zone and
        /// FTP account, because `CreateZoneAsync` and the FTP account both need `domain.Id`.
        /// Exceptions from IIS, mail, DNS and FTP are logged and swallowed. An exception from
        /// validation, the folder step or `SaveChangesAsync` propagates to the caller. `progress`,
        /// when given, receives one message per stage.
        /// </summary>
        public async Task<Domain> CreateDomainAsync(Domain domain, IProgress<string>? progress = null, bool createPostOffice = false)
        {
            await using var _db = _dbf.CreateDbContext();
            // Strict domain name validation — only safe chars allowed
            if (!_validation.IsValidDomainName(domain.Name))
                throw new ArgumentException("Invalid domain name.");

            // System-wide uniqueness: reject if name already exists under ANY user
            var globalExists = await DomainNameExistsGloballyAsync(_db, domain.Name);
            // A duplicate name aborts before the current user is read and before any folder or IIS
            // object exists, so nothing needs undoing.
            if (globalExists)
                throw new InvalidOperationException($"Domain '{domain.Name}' already exists.");

            // The current user always becomes owner, overwriting any `OwnerId` the caller set, and
            // a missing user context aborts here. On the next line `??=` keeps a `ResellerId` the
            // caller supplied. Otherwise a Reseller gets their own id, and anyone else inherits
            // the owner's `ResellerId`, which is null if the user row is not found.
            domain.OwnerId = _currentUser.UserId ?? throw new InvalidOperationException("No user context.");
            // The reseller scope (query filters, ownership checks) reads ResellerId: a reseller's own
            // domain, else the owner's reseller.
            domain.ResellerId ??= _currentUser.Role == "Reseller" ? _currentUser.UserId : (await _db.Users.FindAsync(domain.OwnerId))?.ResellerId;
            domain.CreatedAt = DateTime.UtcNow;

            // Create document root directory
            progress?.Report("Creating document root folder...");
            // Worked default: for example.com this gives
            // `C:\inetpub\vhosts\example.com\public_html`, two levels under vhosts. That path
            // passes the allowed-root check with the fallback list, and `DeleteDomainAsync` later
            // removes the emptied example.com folder because of exactly this layout.
            if (string.IsNullOrEmpty(domain.DocumentRoot))
                domain.DocumentRoot = $@"C:\inetpub\vhosts\{domain.Name}\public_html";

            // Enforce that document root cannot escape to arbitrary system paths
            EnforceAllowedDocumentRoot(domain.DocumentRoot);

            // The folder exists before the IIS site points at it. This step is outside the try
            // below, so an I/O failure here throws and no row is saved.
            if (!Directory.Exists(domain.DocumentRoot))
                Directory.CreateDirectory(domain.DocumentRoot);

            // Create IIS Application Pool and Site
            progress?.Report("Creating IIS application pool...");
            // Everything in this try (pool, site, commit, permissions, default documents) is best
            // effort. Any exception is logged as a warning, and the row is still saved, possibly
            // without `IisSiteId` and `IisSiteName` if the failure came before they were set.
            try
            {
                using var serverManager = new ServerManager();

            // App Pool
            var appPoolName = $"SelneVex_{domain.Name}";
            // An existing pool with this name is reused as it is, without running
            // `ConfigureAppPool`, so it keeps whatever runtime settings it already had. For root
            // domains the dots stay in the name, e.g. `SelneVex_example.com`.
            if (serverManager.ApplicationPools[appPoolName] == null)
            {
                var appPool = serverManager.ApplicationPools.Add(appPoolName);
                // `ConfigureAppPool` also sets `ApplicationPoolIdentity`, so the assignment after
                // it writes the same value again.
                ConfigureAppPool(appPool, domain.AppType, domain.RuntimeVersion);
                // IIS manages app pool identity automatically — no manual password needed
                appPool.ProcessModel.IdentityType = ProcessModelIdentityType.ApplicationPoolIdentity;
            }

            // Site — reuse existing IIS site if present (e.g. metadata lost after re-install)
            progress?.Report("Creating IIS site and bindings...");

            // An `IisSiteName` supplied by the caller takes precedence over the bare domain name.
            var siteName = domain.IisSiteName ?? domain.Name;
            var existingSite = serverManager.Sites[siteName];
            // When a site with this name already exists, it is adopted: only its Id and name are
            // recorded, and its bindings, pool and physical path are left untouched.
            if (existingSite == null)
            {
                // The binding string is IP:port:host. `*` means all addresses, port 80 is plain
                // HTTP, and the host header is the domain name. No HTTPS binding is created here.
                var site = serverManager.Sites.Add(siteName, "http", $"*:80:{domain.Name}", domain.DocumentRoot);
                site.ApplicationDefaults.ApplicationPoolName = appPoolName;

                // Only add www binding for root domains, not subdomains
                if (!domain.IsSubdomain)
                    site.Bindings.Add($"*:80:www.{domain.Name}", "http");

                // Enable sc-bytes/cs-bytes in W3C logs so bandwidth monitoring works without per-request byte counting
                EnableByteLogging(site);

                // IIS reports the site Id as a long, and the entity stores an int.
                // `EnsureByteLoggingOnAllSitesAsync` treats values of zero or below as unlinked.
                domain.IisSiteId = (int)site.Id;
                domain.IisSiteName = siteName;
            }
            else
            {
                domain.IisSiteId = (int)existingSite.Id;
                domain.IisSiteName = siteName;
            }

                // One commit writes the pool and the site together. The steps after it depend on
                // this: `ConfigureDefaultDocuments` opens its own `ServerManager` and finds the
                // site by name, so the site must already exist in the committed configuration.
                serverManager.CommitChanges();

                // Set folder permissions for IIS AppPool BEFORE putting site into service
                // so IIS can read the index file on its first request.
                progress?.Report("Setting folder permissions...");
                // The shared grant gives IIS_IUSRS read access on the inetpub folders. The next
                // two calls give the pool identity full control of the document root and read
                // access on its temp folder. The existing comment explains why this happens before
                // the first request.
                GrantSharedWebRootPermissions();
                GrantAppPoolPermissions(domain.DocumentRoot, appPoolName);
                GrantAppPoolTempPermissions(appPoolName);

                // Ensure default documents are set so https://domain works without explicit index name
                progress?.Report("Configuring default documents...");
                // This replaces the site's default-document list with the one chosen for
                // `domain.AppType`.
                ConfigureDefaultDocuments(domain.IisSiteName ?? domain.Name, domain.AppType);
            }
            catch (Exception ex)
            {
                // Only `ex.Message` is logged. The domain continues to the database save even
                // though IIS may be half-configured.
                await _eventLog.LogAsync(EventSource.Domains, EventType.Warning, $"IIS site creation failed for {domain.Name}: {ex.Message}", _currentUser.UserId);
            }

            progress?.Report("Saving domain to database...");
            // Saving assigns `domain.Id`, which the DNS zone and FTP account below depend on.
            _db.Domains.Add(domain);
            await _db.SaveChangesAsync();
            await _eventLog.LogAsync(EventSource.Domains, EventType.Info, $"Domain created: {domain.Name} ({domain.AppType})", _currentUser.UserId);

            // Create default mail post office for this domain (only when requested)
            if (createPostOffice)
            {
                progress?.Report("Creating mail post office...");
                // The post office is keyed by the domain name, not the Id, and a failure here is
                // logged without undoing the saved row.
                try { await _mail.EnsurePostOfficeAsync(domain.Name); }
                catch (Exception ex) { await _eventLog.LogAsync(EventSource.Email, EventType.Warning, $"MailEnable postoffice create failed for {domain.Name}: {ex.Message}", _currentUser.UserId); }
            }

            // Auto-create DNS zone so this domain is ready for subdomains
            // Skipped for subdomains.
            if (!domain.IsSubdomain)
            {
                progress?.Report("Creating DNS zone...");
                try
                {
                    // Exactly one source fills the new zone. Either the default template is
                    // applied after creation, or, when there is no template, `CreateZoneAsync` is
                    // asked to seed its own default records.
                    var hasDefaultTemplate = await _dnsTemplates.HasDefaultTemplateAsync();
                    // The zone owner is the acting user, with `domain.OwnerId` as the fallback.
                    // Both come from the same user context set earlier in this method.
                    var zone = await _dns.CreateZoneAsync(domain.Id, domain.Name, _currentUser.UserId ?? domain.OwnerId, seedDefaultRecords: !hasDefaultTemplate);
                    if (hasDefaultTemplate)
                        await _dnsTemplates.ApplyDefaultToZoneAsync(zone.Id);
                }
                catch (Exception ex) { await _eventLog.LogAsync(EventSource.DNS, EventType.Warning, $"Auto DNS zone creation failed for {domain.Name}: {ex.Message}", _currentUser.UserId); }
            }

            // Auto-create a default FTP account for this domain
            progress?.Report("Creating FTP account...");
            try
            {
                // Generate a safe FTP username from the domain name.
                // Replace all non-alphanumeric chars (dots, hyphens, etc.) with underscores,
                // convert to lowercase, then truncate to the 16-char Windows username limit.
                var ftpUsername = System.Text.RegularExpressions.Regex.Replace(domain.Name, @"[^a-zA-Z0-9_]", "_").ToLowerInvariant();
                // Worked example: `my-site.example.com` becomes `my_site_example_com` (19
                // characters). Truncation gives `my_site_example_`, and trimming the underscore
                // leaves `my_site_example` (15 characters).
                if (ftpUsername.Length > 16) ftpUsername = ftpUsername[..16];
                // Ensure we didn't truncate mid-underscore; strip trailing underscore
                ftpUsername = ftpUsername.TrimEnd('_');

                // Windows usernames cannot be shorter than 3 chars
                if (ftpUsername.Length < 3) ftpUsername = "ftp_" + ftpUsername;

                // The account is created only if no FTP row yet references the new Id, so it is
                // skipped if one already exists.
                if (!await _db.FtpAccounts.AnyAsync(f => f.DomainId == domain.Id))
                {
                    // The generated password goes only to `CreateAccountAsync`. It is not stored,
                    // logged or returned by this method.
                    var password = Services.FtpService.GeneratePassword(16);
                    var ftpAccount = new FtpAccount { DomainId = domain.Id, Username = ftpUsername, CanRead = true, CanWrite = true, IsActive = true };
                    await _ftp.CreateAccountAsync(ftpAccount, password);
                    await _eventLog.LogAsync(EventSource.FTP, EventType.Info, $"Auto FTP account created: {ftpUsername} for {domain.Name}", _currentUser.UserId);
                }
            }
            catch (Exception ex) { await _eventLog.LogAsync(EventSource.FTP, EventType.Warning, $"Auto FTP account creation failed for {domain.Name}: {ex.Message}", _currentUser.UserId); }

            progress?.Report("Domain created successfully.");
            // The returned entity carries the generated Id and the IIS fields set above, even when
            // later side steps failed and were only logged.
            return domain;
        }

        /// <summary>
        /// Builds `prefix.parent` as its own IIS site and pool, with a folder inside the parent's
        /// document root. It inherits the parent's `ResellerId`, saves the row, and then adds an A
        /// record to the parent's zone when one exists. As with root creation, IIS and DNS failures
        /// are logged, not thrown, while validation, access and folder failures propagate.
        /// </summary>
        public async Task<Domain> CreateSubdomainAsync(int parentDomainId, string prefix, AppType appType, string? runtimeVersion = null, IProgress<string>? progress = null)
        {
            await using var _db = _dbf.CreateDbContext();
            // The prefix is normalized before matching. The pattern allows 1 to 63 characters of
            // lowercase letters, digits and hyphens, with no leading or trailing hyphen and no
            // dots, so it is always a single label. `" Blog "` becomes `"blog"` and passes, while
            // `"-blog"` and `"a.b"` are rejected.
            prefix = prefix.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(prefix) || !System.Text.RegularExpressions.Regex.IsMatch(prefix, @"^[a-z0-9]([a-z0-9\-]{0,61}[a-z0-9])?$"))
                throw new ArgumentException("Invalid subdomain prefix. Use lowercase letters, numbers and hyphens only.");

            // Existence is checked before ownership, so a missing parent gives
            // `KeyNotFoundException` rather than `UnauthorizedAccessException`.
            var parent = await _db.Domains.FindAsync(parentDomainId) ?? throw new KeyNotFoundException("Parent domain not found.");

            if (!await _ownership.CanAccessDomainAsync(parentDomainId))
                throw new UnauthorizedAccessException("You do not own the parent domain.");

            // The subdomain is named after its stored parent, so a child of `blog.example.com`
            // becomes `x.blog.example.com`.
            var fullName = $"{prefix}.{parent.Name}";

            // System-wide uniqueness: reject if name already exists under ANY user
            var globalExists = await DomainNameExistsGloballyAsync(_db, fullName);
            if (globalExists)
                throw new InvalidOperationException($"Subdomain {fullName} already exists.");

            progress?.Report("Creating document root folder...");
            // The folder nests inside the parent's: `C:\inetpub\vhosts\example.com\public_html`
            // plus `blog` gives `...\public_html\blog`. That folder is therefore also inside the
            // parent site's physical path.
            var docRoot = Path.Combine(parent.DocumentRoot, prefix);
            if (!Directory.Exists(docRoot))
                Directory.CreateDirectory(docRoot);

            var subdomain = new Domain
            {
                Name = fullName,
                OwnerId = _currentUser.UserId ?? throw new InvalidOperationException("No user context."),
                ResellerId = parent.ResellerId,
                DocumentRoot = docRoot,
                AppType = appType,
                RuntimeVersion = runtimeVersion,
                IsActive = true,
                IsSubdomain = true,
                ParentDomainId = parentDomainId,
                CreatedAt = DateTime.UtcNow
            };

            progress?.Report("Creating IIS application pool...");

            try
            {
                // Create IIS site for subdomain
                using (var serverManager = new ServerManager())
                {
                    // Dots are replaced for subdomain pools, so `blog.example.com` gives
                    // `SelneVex_blog_example_com`. `DeleteDomainAsync` rebuilds the same name when
                    // the site record can't tell it.
                    var appPoolName = $"SelneVex_{fullName.Replace('.', '_')}";
                    var siteName = fullName;
                    if (serverManager.ApplicationPools[appPoolName] == null)
                    {
                        var appPool = serverManager.ApplicationPools.Add(appPoolName);
                        ConfigureAppPool(appPool, appType, runtimeVersion);
                        appPool.ProcessModel.IdentityType = ProcessModelIdentityType.ApplicationPoolIdentity;
                    }

                    progress?.Report("Creating IIS site and bindings...");
                    // When a site with this name already exists, nothing is recorded on the
                    // entity, so `IisSiteId` stays at its default and `IisSiteName` stays null.
                    // `EnsureByteLoggingOnAllSitesAsync` can link such rows later by matching
                    // `Name` against IIS site names.
                    if (serverManager.Sites[siteName] == null)
                    {
                        var site = serverManager.Sites.Add(siteName, "http", $"*:80:{fullName}", docRoot);
                        site.ApplicationDefaults.ApplicationPoolName = appPoolName;
                        EnableByteLogging(site);
                        subdomain.IisSiteId = (int)site.Id;
                        subdomain.IisSiteName = siteName;
                    }
                    // The pool and site are committed before the permission and default-document
                    // steps, because `ConfigureDefaultDocuments` looks the site up through a
                    // separate `ServerManager`.
                    serverManager.CommitChanges();

                    // Set folder permissions
                    progress?.Report("Setting folder permissions...");
                    GrantAppPoolPermissions(docRoot, appPoolName);
                    GrantAppPoolTempPermissions(appPoolName);

                    // Ensure default documents are set so https://sub works without explicit index name
                    progress?.Report("Configuring default documents...");
                    // `siteName` is passed directly here, because the entity's `IisSiteName` may
                    // still be null if the site already existed.
                    ConfigureDefaultDocuments(siteName, appType);
                }
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Domains, EventType.Warning, $"IIS site creation failed for subdomain {fullName}: {ex.Message}", _currentUser.UserId);
            }

            progress?.Report("Saving subdomain to database...");
            // The row is saved even if the IIS block failed, so the subdomain can exist in the
            // database without an IIS site.
            _db.Domains.Add(subdomain);
            await _db.SaveChangesAsync();
            await _eventLog.LogAsync(EventSource.Domains, EventType.Info, $"Subdomain created: {fullName} under {parent.Name} ({appType})", _currentUser.UserId);

            // Auto-create DNS A record for the subdomain if parent's DNS zone exists
            try
            {
                // The zone is found by matching the parent's name, not by `DomainId`, so only a
                // zone named exactly like the parent receives the record.
                var dnsZone = await _db.DnsZones.FirstOrDefaultAsync(z => z.ZoneName == parent.Name);
                if (dnsZone != null)
                {
                    // An existing A record with the same label is left alone, so the step can run
                    // twice without creating duplicates.
                    var hasRecord = await _db.DnsRecords.AnyAsync(r => r.ZoneId == dnsZone.Id && r.Name == prefix && r.Type == "A");
                    if (!hasRecord)
                    {
                        var wildcardRecord = await _db.DnsRecords.FirstOrDefaultAsync(r => r.ZoneId == dnsZone.Id && r.Name == "@" && r.Type == "A");
                        var target = wildcardRecord?.Value ?? "127.0.0.1";
                        // The TTL is 3600 seconds, one hour.
                        await _dns.AddRecordAsync(new DnsRecord { ZoneId = dnsZone.Id, Name = prefix, Type = "A", Value = target, Ttl = 3600 });
                    }
                }
            }
            catch (Exception ex) { await _eventLog.LogAsync(EventSource.DNS, EventType.Warning, $"Auto A record creation failed for subdomain {fullName}: {ex.Message}", _currentUser.UserId); }

            return subdomain;
        }

        /// <summary>
        /// Expects a complete `Domain`. `Update` on an entity from outside this context marks every
        /// property modified, so all fields the caller passes are written, including ones left at
        /// their defaults. The path checks run before the name check, IIS is updated on a
        /// best-effort basis, and the row is saved even if IIS fails.
        /// </summary>
        public async Task UpdateDomainAsync(Domain domain)
        {
            await using var _db = _dbf.CreateDbContext();
            if (!await _ownership.CanAccessDomainAsync(domain.Id))
                throw new UnauthorizedAccessException();

            // Validate document root if it's being changed
            if (!string.IsNullOrEmpty(domain.DocumentRoot))
            {
                // The new path must first pass the allowed-root and denied-folder rules, and then
                // must not overlap any other account's site.
                EnforceAllowedDocumentRoot(domain.DocumentRoot);
                var newRoot = Path.GetFullPath(domain.DocumentRoot).TrimEnd('\\');
                // The owner comes from the stored row rather than the incoming entity, so an
                // `OwnerId` changed by the caller does not alter which roots count as foreign.
                var ownerId = await _db.Domains.AsNoTracking().Where(d => d.Id == domain.Id).Select(d => d.OwnerId).FirstOrDefaultAsync();
                // Query filters are ignored here so that document roots of accounts outside the
                // caller's visible scope still count as foreign.
                var foreignRoots = await _db.Domains.IgnoreQueryFilters().AsNoTracking()
                    .Where(d => d.Id != domain.Id && d.OwnerId != ownerId && !string.IsNullOrEmpty(d.DocumentRoot))
                    .Select(d => d.DocumentRoot).ToListAsync();
                if (foreignRoots.Any(r =>
                {
                    var other = Path.GetFullPath(r).TrimEnd('\\');
                    // Three overlaps are rejected: the same folder, the new root inside another's,
                    // or another's root inside the new one. With another account at
                    // `C:\inetpub\vhosts\a.com\public_html`, a new root of
                    // `C:\inetpub\vhosts\a.com` hits the third case. The backslash suffix keeps
                    // `a.com\public_html2` distinct from `a.com\public_html`.
                    return newRoot.Equals(other, StringComparison.OrdinalIgnoreCase) ||
                           newRoot.StartsWith(other + "\\", StringComparison.OrdinalIgnoreCase) ||
                           other.StartsWith(newRoot + "\\", StringComparison.OrdinalIgnoreCase);
                }))
                    throw new InvalidOperationException("Document root overlaps a site owned by another account.");
            }

            // Validate new domain name if being renamed
            if (!string.IsNullOrEmpty(domain.Name))
            {
                // The name is validated only when it differs from the stored one, so an unchanged
                // name is saved without being checked again.
                var existing = await _db.Domains.AsNoTracking().FirstOrDefaultAsync(d => d.Id == domain.Id);
                if (existing != null && existing.Name != domain.Name && !_validation.IsValidDomainName(domain.Name))
                    throw new ArgumentException("Invalid domain name.");
            }

            try
            {
                using var serverManager = new ServerManager();
                // IIS is touched only when the entity carries `IisSiteName`. Bindings are not
                // changed here, so host headers stay as they were created.
                if (!string.IsNullOrEmpty(domain.IisSiteName))
                {
                    var site = serverManager.Sites[domain.IisSiteName];
                    if (site != null)
                    {
                        // The root application's root virtual directory holds the site's physical
                        // path, which is switched to `domain.DocumentRoot`.
                        site.Applications["/"].VirtualDirectories["/"].PhysicalPath = domain.DocumentRoot;
                        var pool = serverManager.ApplicationPools[site.ApplicationDefaults.ApplicationPoolName];
                        // The site's default pool is reconfigured for the current `AppType`. The
                        // default-document list written at creation is not rewritten.
                        if (pool != null) ConfigureAppPool(pool, domain.AppType, domain.RuntimeVersion);
                        serverManager.CommitChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Domains, EventType.Warning, $"IIS update failed for {domain.Name}: {ex.Message}", _currentUser.UserId);
            }

            // The database write happens whether or not the IIS step succeeded.
            _db.Domains.Update(domain);
            await _db.SaveChangesAsync();
            await _eventLog.LogAsync(EventSource.Domains, EventType.Info, $"Domain updated: {domain.Name}", _currentUser.UserId);
        }

        /// <summary>
        /// Runs the removal in a fixed order: access check, load with children, subdomains
        /// recursively, FTP accounts, mailboxes, SSL binding, post office, DNS zones, hosted
        /// databases, related rows, IIS site and pool, files, and finally the domain row. Each
        /// external step has its own catch that logs and continues. A domain that passes the access
        /// check but is not found returns silently after the first progress message.
        /// </summary>
        public async Task DeleteDomainAsync(int domainId, IProgress<string>? progress = null)
        {
            await using var _db = _dbf.CreateDbContext();
            // The check also runs inside each recursive call, so every subdomain is checked
            // against the same current user.
            if (!await _ownership.CanAccessDomainAsync(domainId))
                throw new UnauthorizedAccessException();

            progress?.Report("Loading domain data...");
            // The `Include` calls load the child collections into this context. Some are handed to
            // services and detached, and the rest are removed in batch before the final save.
            var domain = await _db.Domains
                .Include(d => d.Subdomains)
                .Include(d => d.FtpAccounts)
                .Include(d => d.Mailboxes)
                .Include(d => d.BackupJobs)
                .Include(d => d.CronJobs)
                .Include(d => d.RedirectRules)
                .FirstOrDefaultAsync(d => d.Id == domainId);

            if (domain != null)
            {
                // Recursively delete subdomains first
                foreach (var sub in domain.Subdomains.ToList())
                {
                    progress?.Report($"Deleting subdomain {sub.Name}...");
                    // The recursive call uses its own context, which deletes the subdomain row
                    // there. Detaching the subdomain here keeps this context from acting on that
                    // row again during its own `SaveChangesAsync`. `ToList` snapshots the
                    // collection before iterating.
                    try { await DeleteDomainAsync(sub.Id, progress); }
                    catch (Exception ex) { await _eventLog.LogAsync(EventSource.Domains, EventType.Warning, $"Subdomain cleanup failed for {sub.Name}: {ex.Message}", _currentUser.UserId); }
                    _db.Entry(sub).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                }

                // Remove FTP accounts
                progress?.Report("Removing FTP accounts...");
                foreach (var ftp in domain.FtpAccounts.ToList())
                {
                    // If the FTP service throws, the local Windows account with the same username
                    // is deleted directly, and any error from that fallback is discarded.
                    try { await _ftp.DeleteAccountAsync(ftp.Id); }
                    catch (Exception ex) { await _eventLog.LogAsync(EventSource.FTP, EventType.Warning, $"FTP cleanup failed for {ftp.Username}: {ex.Message}", _currentUser.UserId);
                        // Fall back to deleting the Windows user directly
                        try { CleanupWindowsUser(ftp.Username); } catch { }
                    }
                    // Detach so later operations don’t hit stale state
                    _db.Entry(ftp).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                }

                // Remove mailboxes from MailEnable
                progress?.Report("Removing mailboxes...");
                foreach (var mb in domain.Mailboxes.ToList())
                {
                    // Mailbox Ids stay readable after detaching, which the autoresponder cleanup
                    // further down relies on.
                    try { await _mail.DeleteMailboxAsync(mb.Id); }
                    catch (Exception ex) { await _eventLog.LogAsync(EventSource.Email, EventType.Warning, $"Mailbox cleanup failed for {mb.Address}: {ex.Message}", _currentUser.UserId); }
                    _db.Entry(mb).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                }

                // Unbind SSL from IIS
                progress?.Report("Unbinding SSL certificate...");
                // Runs only when a certificate thumbprint is recorded. It removes just the first
                // https binding it finds, and the site itself is removed later in the IIS step.
                if (!string.IsNullOrEmpty(domain.SslCertificateThumbprint))
                {
                    try
                    {
                        using var sm = new Microsoft.Web.Administration.ServerManager();
                        var site = sm.Sites.FirstOrDefault(s => s.Name == domain.IisSiteName);
                        if (site != null)
                        {
                            var httpsBinding = site.Bindings.FirstOrDefault(b => b.Protocol == "https");
                            if (httpsBinding != null) { site.Bindings.Remove(httpsBinding); sm.CommitChanges(); }
                        }
                    }
                    catch (Exception ex) { await _eventLog.LogAsync(EventSource.SSL, EventType.Warning, $"SSL unbind failed for {domain.Name}: {ex.Message}", _currentUser.UserId); }
                }

                // Remove mail post office before the domain row / caches go away (admin: domain still exists).
                progress?.Report("Removing mail post office...");
                try { await _mail.DeletePostOfficeAsync(domain.Name); }
                catch (Exception ex) { await _eventLog.LogAsync(EventSource.Email, EventType.Warning, $"Post office cleanup failed for {domain.Name}: {ex.Message}", _currentUser.UserId); }

                // Remove DNS zones
                progress?.Report("Removing DNS zones...");
                // Zones are matched by `DomainId` here, whereas subdomain A records were matched
                // by zone name.
                var zones = await _db.DnsZones.Where(z => z.DomainId == domainId).ToListAsync();
                foreach (var zone in zones)
                {
                    try { await _dns.DeleteZoneAsync(zone.Id); }
                    catch (Exception ex) { await _eventLog.LogAsync(EventSource.DNS, EventType.Warning, $"DNS zone cleanup failed for {zone.ZoneName}: {ex.Message}", _currentUser.UserId); }
                    _db.Entry(zone).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                }

                // Remove hosted databases
                progress?.Report("Dropping hosted databases...");
                var hostedDbs = await _db.HostedDatabases.Where(h => h.DomainId == domainId).ToListAsync();
                foreach (var hdb in hostedDbs)
                {
                    try
                    {
                        // Engine names are compared exactly. A row with any other engine value
                        // skips the drop but is still unregistered.
                        if (hdb.Engine == "MySQL")
                            await _mySql.DropDatabaseAsync(hdb.InstanceId, hdb.DbName);
                        else if (hdb.Engine == "MsSql")
                            await _msSql.DropDatabaseAsync(hdb.InstanceId, hdb.DbName);
                        // Unregistering happens only after a successful drop; if the drop throws,
                        // the registration remains and a warning is logged.
                        await _hostedDb.UnregisterAsync(hdb.Engine, hdb.InstanceId, hdb.DbName);
                    }
                    catch (Exception ex) { await _eventLog.LogAsync(EventSource.Databases, EventType.Warning, $"Database cleanup failed for {hdb.Engine}/{hdb.DbName}: {ex.Message}", _currentUser.UserId); }
                    _db.Entry(hdb).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                }

                // Remove related database records in batch
                progress?.Report("Cleaning up related records...");
                // These removals are only staged. They are written together with the domain row by
                // the final `SaveChangesAsync`.
                _db.BackupJobs.RemoveRange(domain.BackupJobs);
                _db.CronJobs.RemoveRange(domain.CronJobs);
                _db.RedirectRules.RemoveRange(domain.RedirectRules);
                var gitConfig = await _db.GitDeployConfigs.FirstOrDefaultAsync(g => g.DomainId == domainId);
                if (gitConfig != null) _db.GitDeployConfigs.Remove(gitConfig);
                var hosting = await _db.HostingEngineConfigs.FirstOrDefaultAsync(h => h.DomainId == domainId);
                if (hosting != null) _db.HostingEngineConfigs.Remove(hosting);
                var certs = await _db.SslCertificates.Where(c => c.DomainId == domainId).ToListAsync();
                _db.SslCertificates.RemoveRange(certs);
                var snaps = await _db.UsageSnapshots.Where(u => u.DomainId == domainId).ToListAsync();
                _db.UsageSnapshots.RemoveRange(snaps);
                var forwarders = await _db.EmailForwarders.Where(f => f.DomainId == domainId).ToListAsync();
                _db.EmailForwarders.RemoveRange(forwarders);
                var aliases = await _db.EmailAliases.Where(a => a.DomainId == domainId).ToListAsync();
                _db.EmailAliases.RemoveRange(aliases);
                // Remove autoresponder rows for this domain's mailboxes only
                var mailboxIds = domain.Mailboxes.Select(m => m.Id).ToList();
                // The Ids come from the mailboxes loaded above. The `Any` guard skips the query
                // when the domain has no mailboxes.
                if (mailboxIds.Any())
                {
                    var autos = await _db.Autoresponders.Where(a => mailboxIds.Contains(a.MailboxId)).ToListAsync();
                    _db.Autoresponders.RemoveRange(autos);
                }

                // Remove IIS site and app pool
                progress?.Report("Removing IIS site and application pool...");
                try
                {
                    using var serverManager = new ServerManager();
                    string? poolName = null;
                    // The pool name is read from the site before the site is removed, so a custom
                    // pool assignment is honored. When the site is missing, the creation naming is
                    // rebuilt, with dots replaced only for subdomains: `blog.example.com` gives
                    // `SelneVex_blog_example_com`, and `example.com` gives `SelneVex_example.com`.
                    var site = !string.IsNullOrEmpty(domain.IisSiteName) ? serverManager.Sites[domain.IisSiteName] : null;
                    if (site != null)
                    {
                        poolName = site.ApplicationDefaults.ApplicationPoolName;
                        serverManager.Sites.Remove(site);
                    }
                    if (string.IsNullOrEmpty(poolName))
                        poolName = domain.IsSubdomain ? $"SelneVex_{domain.Name.Replace('.', '_')}" : $"SelneVex_{domain.Name}";
                    var pool = serverManager.ApplicationPools[poolName];
                    if (pool != null) serverManager.ApplicationPools.Remove(pool);
                    // One commit removes the site and the pool together.
                    serverManager.CommitChanges();
                }
                catch (Exception ex) { await _eventLog.LogAsync(EventSource.Domains, EventType.Warning, $"IIS removal failed for {domain.Name}: {ex.Message}", _currentUser.UserId); }

                // Remove physical document root
                progress?.Report("Deleting document root files...");
                if (!string.IsNullOrEmpty(domain.DocumentRoot) && Directory.Exists(domain.DocumentRoot))
                {
                    try
                    {
                        var dir = new DirectoryInfo(domain.DocumentRoot);
                        // Read-only flags are cleared first because a recursive `Directory.Delete`
                        // throws on read-only files.
                        foreach (var file in dir.GetFiles("*", SearchOption.AllDirectories))
                        {
                            if ((file.Attributes & FileAttributes.ReadOnly) != 0)
                                file.Attributes &= ~FileAttributes.ReadOnly;
                        }
                        Directory.Delete(domain.DocumentRoot, recursive: true);

                        // Uses the same fallback list as `EnforceAllowedDocumentRoot`, normalized
                        // into a case-insensitive set for lookup.
                        var configuredRoots = (_config.GetSection("Hosting:AllowedWebRoots").Get<string[]>()
                            ?? new[] { @"C:\inetpub\vhosts", @"C:\inetpub\wwwroot" })
                            .Select(r => Path.GetFullPath(r).TrimEnd('\\'))
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                        // Worked example: the root `C:\inetpub\vhosts\example.com\public_html` has
                        // parent `...\example.com` and grandparent `C:\inetpub\vhosts`, which is
                        // in the set, so the parent is removed if it is empty. For a subdomain
                        // root `...\public_html\blog`, the grandparent is `example.com`, so
                        // nothing more is removed.
                        var parentDir = Path.GetDirectoryName(domain.DocumentRoot);
                        if (!string.IsNullOrEmpty(parentDir))
                        {
                            // Remove the now-empty parent folder only when it sits directly under a configured web root
                            var fullParent = Path.GetFullPath(parentDir);
                            var grandParent = Path.GetDirectoryName(fullParent) ?? string.Empty;
                            var underWebRoot = configuredRoots.Contains(Path.GetFullPath(grandParent).TrimEnd('\\'));
                            // The non-recursive `Directory.Delete` and the emptiness test ensure
                            // only an empty folder is ever removed here.
                            if (underWebRoot && Directory.Exists(parentDir) && !Directory.EnumerateFileSystemEntries(parentDir).Any())
                                Directory.Delete(parentDir);
                        }
                    }
                    catch (Exception ex) { await _eventLog.LogAsync(EventSource.Domains, EventType.Warning, $"Document root deletion failed for {domain.Name}: {ex.Message}", _currentUser.UserId); }
                }

                progress?.Report("Removing domain from database...");
                // This save commits the batch removals above together with the domain row. The
                // children handled by services were detached, so they are not part of it.
                _db.Domains.Remove(domain);
                await _db.SaveChangesAsync();
                // The deletion summary is logged with the Warning type, not Info.
                await _eventLog.LogAsync(EventSource.Domains, EventType.Warning, $"Domain deleted: {domain.Name} — FTP, mailboxes, DNS, SSL, backups, cron, git, redirects removed.", _currentUser.UserId);
                progress?.Report("Domain deleted successfully.");
            }
        }

        /// <summary>
        /// The IIS site is looked up by `IisSiteName`, falling back to `Name`. An IIS exception is
        /// logged and rethrown, so `IsActive` changes only when the IIS call succeeds or the site
        /// is absent. An unknown domain id is ignored.
        /// </summary>
        public async Task StartSiteAsync(int domainId)
        {
            await using var _db = _dbf.CreateDbContext();
            var domain = await _db.Domains.FindAsync(domainId);
            if (domain != null) {
                try
                {
                    using var sm = new ServerManager();
                    var site = sm.Sites[domain.IisSiteName ?? domain.Name];
                    if (site != null) { site.Start(); sm.CommitChanges(); }
                }
                catch (Exception ex)
                {
                    await _eventLog.LogAsync(EventSource.Domains, EventType.Warning, $"Failed to start site {domain.Name}: {ex.Message}", _currentUser.UserId);
                    throw;
                }
                domain.IsActive = true;
                await _db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Mirrors `StartSiteAsync`: an IIS failure is rethrown before `IsActive` is cleared, and a
        /// missing site still clears the flag.
        /// </summary>
        public async Task StopSiteAsync(int domainId)
        {
            await using var _db = _dbf.CreateDbContext();
            var domain = await _db.Domains.FindAsync(domainId);
            if (domain != null) {
                try
                {
                    using var sm = new ServerManager();
                    var site = sm.Sites[domain.IisSiteName ?? domain.Name];
                    if (site != null) { site.Stop(); sm.CommitChanges(); }
                }
                catch (Exception ex)
                {
                    await _eventLog.LogAsync(EventSource.Domains, EventType.Warning, $"Failed to stop site {domain.Name}: {ex.Message}", _currentUser.UserId);
                    throw;
                }
                domain.IsActive = false;
                await _db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Synchronous. It returns the IIS state name, such as Started or Stopped, or "Unknown"
        /// when the site is missing or any exception occurs.
        /// </summary>
        public string GetSiteStatus(Domain domain)
        {
            try
            {
                using var sm = new ServerManager();
                var site = sm.Sites[domain.IisSiteName ?? domain.Name];
                return site?.State.ToString() ?? "Unknown";
            }
            catch { return "Unknown"; }
        }

        /// <summary>
        /// Changes `OwnerId` on the domain and on the rows whose `ParentDomainId` equals this id,
        /// all in one save. `ResellerId`, IIS objects, FTP accounts and other resources are left as
        /// they are. An unknown id does nothing.
        /// </summary>
        public async Task TransferDomainAsync(int domainId, string newOwnerId)
        {
            await using var _db = _dbf.CreateDbContext();
            var domain = await _db.Domains.FindAsync(domainId);
            
            if (domain != null) {
                var oldOwner = domain.OwnerId;
                domain.OwnerId = newOwnerId;
                foreach (var sub in await _db.Domains.Where(d => d.ParentDomainId == domainId).ToListAsync())
                    sub.OwnerId = newOwnerId;
                await _db.SaveChangesAsync();
                await _eventLog.LogAsync(EventSource.Domains, EventType.Info, $"Domain transferred: {domain.Name} from {oldOwner} to {newOwnerId}", _currentUser.UserId);
            }
        }

        /// <summary>
        /// An empty `ManagedRuntimeVersion` is IIS's "No Managed Code" setting, which is used for
        /// the four non-CLR types. `AspNet` defaults to v4.0 when no version is given. Any other
        /// `AppType` falls through without changing runtime or pipeline mode, but still gets
        /// `AutoStart` and the pool identity.
        /// </summary>
        private static void ConfigureAppPool(ApplicationPool pool, AppType appType, string? runtimeVersion)
        {
            switch (appType)
            {
                case AppType.PHP:
                case AppType.AspNetCore:
                case AppType.NodeJs:
                case AppType.Python:
                    // PHP, ASP.NET Core, Node.js, Python — no managed CLR in the app pool
                    pool.ManagedRuntimeVersion = "";
                    pool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                    break;
                case AppType.AspNet:
                    // ASP.NET 4.x — CLR runs INSIDE w3wp.exe under an AppPool
                    pool.ManagedRuntimeVersion = runtimeVersion ?? "v4.0";
                    pool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                    break;
            }
            pool.AutoStart = true;
            // IIS manages app pool identity automatically — no manual password needed
            pool.ProcessModel.IdentityType = ProcessModelIdentityType.ApplicationPoolIdentity;
        }

        /// <summary>
        /// Opens its own `ServerManager` and edits the site-level `defaultDocument` section.
        /// Clearing the collection first means only the listed names apply, and they are tried in
        /// array order. For PHP, `index.php` is served before `index.html` when both exist.
        /// </summary>
        private static void ConfigureDefaultDocuments(string siteName, AppType appType)
        {
            using var sm = new ServerManager();
            var config = sm.GetWebConfiguration(siteName);
            var defaultDocSection = config.GetSection("system.webServer/defaultDocument");
            defaultDocSection["enabled"] = true;

            var files = defaultDocSection.GetCollection("files");
            files.Clear();

            string[] docs;
            switch (appType)
            {
                case AppType.PHP:
                    docs = new[] { "index.php", "index.html", "index.htm", "default.php" };
                    break;
                case AppType.AspNet:
                    docs = new[] { "Default.aspx", "default.aspx", "index.html", "index.htm", "Default.htm" };
                    break;
                case AppType.AspNetCore:
                case AppType.NodeJs:
                case AppType.Python:
                    docs = new[] { "index.html", "index.htm", "default.html" };
                    break;
                default:
                    docs = new[] { "index.html", "index.htm", "Default.htm" };
                    break;
            }
            foreach (var doc in docs)
            {
                var item = files.CreateElement("add");
                item["value"] = doc;
                files.Add(item);
            }

            sm.CommitChanges();
        }

        /// <summary>
        /// Delete a Windows user account directly (used as a fallback when
        /// the FTP account deletion fails).
        /// </summary>
        private static void CleanupWindowsUser(string username)
        {
            // The machine context searches local accounts only. When no account matches the name,
            // `FindByIdentity` returns null and nothing happens.
            using var context = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Machine);
            var user = System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentity(context, username);
            if (user != null)
            {
                user.Delete();
            }
        }

        /// <summary>
        /// OR-ing the byte flags keeps any log fields already enabled while ensuring both byte
        /// counts are written in W3C format.
        /// </summary>
        private static void EnableByteLogging(Site site)
        {
            // LogFormat.W3c is required for W3C extended-file-format
            site.LogFile.LogFormat = LogFormat.W3c;

            // LogExtFileFlags bit positions: BytesSent = 0x1000, BytesRecv = 0x2000
            site.LogFile.LogExtFileFlags |= LogExtFileFlags.BytesSent
                                       | LogExtFileFlags.BytesRecv;
        }

        /// <summary>
        /// Enables sc-bytes and cs-bytes on all existing IIS sites that lack it, so
        /// the bandwidth monitor can read daily totals without per-request byte counting.
        /// Returns the number of sites updated.
        /// </summary>
        public async Task<int> EnsureByteLoggingOnAllSitesAsync()
        {
            // Works in two phases. The first turns on the byte fields on every IIS site that lacks
            // them. The second links database rows that have no site Id to the matching IIS site
            // by name. The returned count covers only the first phase. Any exception is logged,
            // and the count reached so far is returned.
            var updated = 0;
            try
            {
                using var sm = new ServerManager();
                foreach (var site in sm.Sites)
                {
                    var expectedFlags = LogExtFileFlags.BytesSent | LogExtFileFlags.BytesRecv;
                    // Both bits must be present; a site with only one of them is counted and gets
                    // both.
                    if ((site.LogFile.LogExtFileFlags & expectedFlags) != expectedFlags)
                    {
                        site.LogFile.LogFormat = LogFormat.W3c;
                        site.LogFile.LogExtFileFlags |= LogExtFileFlags.BytesSent
                                                     | LogExtFileFlags.BytesRecv;
                        updated++;
                    }
                }
                if (updated > 0) sm.CommitChanges();

                // Domains seeded before IisSiteId was persisted (or left behind by a manual
                // re-install) still carry the default 0, which the bandwidth API rejects.
                // Resolve them from the live IIS config for the legacy backfill.
                var sitesByName = sm.Sites.ToDictionary(s => s.Name, s => (int)s.Id, StringComparer.OrdinalIgnoreCase);
                // The site map built above is keyed case-insensitively, so a row named
                // `Example.com` still finds the IIS site `example.com`.
                await using var db = _dbf.CreateDbContext();
                // Rows are matched by `IisSiteName`, or `Name` when that is null. Rows without a
                // matching site keep their zero Id.
                var unlinked = await db.Domains.Where(d => d.IisSiteId <= 0).ToListAsync();
                var fixedCount = 0;
                foreach (var d in unlinked)
                {
                    var expected = d.IisSiteName ?? d.Name;
                    if (sitesByName.TryGetValue(expected, out var siteId))
                    {
                        d.IisSiteId = siteId;
                        // The matched name is written back so later lookups by `IisSiteName` find
                        // the same site.
                        d.IisSiteName = expected;
                        fixedCount++;
                    }
                }
                if (fixedCount > 0)
                {
                    await db.SaveChangesAsync();
                    await _eventLog.LogAsync(EventSource.Domains, EventType.Info,
                        $"Linked {fixedCount} domain(s) to their existing IIS site Id (was 0) — " +
                        "bandwidth monitoring and IIS log lookups now work for them.");
                }
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Domains, EventType.Warning,
                    $"Failed to enable byte logging on IIS sites: {ex.Message}");
                return updated;
            }

            // This success entry appears only when log flags changed. Linking rows is reported
            // separately above.
            if (updated > 0)
                await _eventLog.LogAsync(EventSource.Domains, EventType.Info,
                    $"Enabled sc-bytes/cs-bytes W3C logging on {updated} IIS site(s) for bandwidth monitoring. " +
                    "New log entries will include byte counts.");
            return updated;
        }

        /// <summary>
        /// Re-applies all filesystem & IIS permissions for a domain's document root.
        /// </summary>
        public async Task RepairPermissionsAsync(int domainId)
        {
            // The domain is loaded before the access check, so an unknown id throws
            // `KeyNotFoundException` even for a caller without access.
            await using var db = _dbf.CreateDbContext();
            var domain = await db.Domains.FirstOrDefaultAsync(d => d.Id == domainId)
                ?? throw new KeyNotFoundException($"Domain {domainId} not found.");

            // Admins bypass the ownership check; every other role must pass
            // `CanAccessDomainAsync`.
            if (_currentUser.Role != "Admin" && !await _ownership.CanAccessDomainAsync(domainId))
                throw new UnauthorizedAccessException();

            // A missing root is logged, and the method returns normally, so
            // `RepairAllPermissionsAsync` counts such a domain as repaired.
            if (string.IsNullOrEmpty(domain.DocumentRoot) || !Directory.Exists(domain.DocumentRoot))
            {
                await _eventLog.LogAsync(EventSource.Domains, EventType.Warning,
                    $"Repair skipped for {domain.Name}: document root missing ({domain.DocumentRoot}).",
                    _currentUser.UserId);
                return;
            }

            GrantSharedWebRootPermissions();

            string? poolName = null;
            try
            {
                using var sm = new ServerManager();
                var site = sm.Sites[domain.IisSiteName ?? domain.Name];
                if (site is not null)
                {
                    var sitePool = site.ApplicationDefaults.ApplicationPoolName;
                    var appPool = site.Applications["/"]?.ApplicationPoolName;
                    // The root application's own pool wins over the site's default pool. If the
                    // site is missing or IIS can't be read, `poolName` stays null, the pool grants
                    // are skipped, and the FTP repair below still runs.
                    poolName = !string.IsNullOrEmpty(appPool) ? appPool : sitePool;
                }
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Domains, EventType.Warning,
                    $"Repair: couldn't read IIS pool for {domain.Name}: {ex.Message}", _currentUser.UserId);
            }

            if (!string.IsNullOrEmpty(poolName))
            {
                GrantAppPoolPermissions(domain.DocumentRoot, poolName);
                GrantAppPoolTempPermissions(poolName);
            }

            // Each FTP account is repaired independently; a failure is logged and the loop
            // continues with the next one.
            var ftpIds = await db.FtpAccounts.Where(a => a.DomainId == domainId).Select(a => a.Id).ToListAsync();
            foreach (var ftpId in ftpIds)
            {
                try
                {
                    await _ftp.RepairAccountPermissionsAsync(ftpId);
                }
                catch (Exception ex)
                {
                    await _eventLog.LogAsync(EventSource.FTP, EventType.Warning,
                        $"Repair failed for FTP account {ftpId} on {domain.Name}: {ex.Message}", _currentUser.UserId);
                }
            }

            await _eventLog.LogAsync(EventSource.Domains, EventType.Info,
                $"Permissions repaired for {domain.Name} (pool: {poolName ?? "n/a"}, " +
                $"ftp accounts: {ftpIds.Count}).", _currentUser.UserId);
        }

        /// <summary>
        /// Repairs permissions for every domain on the server. Returns a tuple of (succeeded, failed).
        /// </summary>
        public async Task<(int Repaired, int Skipped)> RepairAllPermissionsAsync()
        {
            // The shared grant runs once here and again inside each `RepairPermissionsAsync` call.
            // `ok` counts calls that returned, including skipped missing roots. `bad` counts calls
            // that threw, which for a non-admin includes `UnauthorizedAccessException` on domains
            // they can't access.
            GrantSharedWebRootPermissions();

            await using var db = _dbf.CreateDbContext();
            var ids = await db.Domains.Select(d => d.Id).ToListAsync();
            int ok = 0, bad = 0;
            foreach (var id in ids)
            {
                try { await RepairPermissionsAsync(id); ok++; }
                catch (Exception ex)
                {
                    bad++;
                    await _eventLog.LogAsync(EventSource.Domains, EventType.Warning,
                        $"Bulk repair failed for domain {id}: {ex.Message}", _currentUser.UserId);
                }
            }
            return (ok, bad);
        }

        private void GrantAppPoolTempPermissions(string poolName)
        {
            try
            {
                // The pool identity gets read and execute on its own folder under
                // `C:\inetpub\temp\apppools`. `CreateDirectory` does nothing when the folder
                // already exists.
                var tempDir = Path.Combine(@"C:\inetpub\temp\apppools", poolName);
                Directory.CreateDirectory(tempDir);
                var dirInfo = new DirectoryInfo(tempDir);
                var security = dirInfo.GetAccessControl();
                var iisRule = new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.NTAccount($"IIS AppPool\\{poolName}"),
                    System.Security.AccessControl.FileSystemRights.ReadAndExecute,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                    System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow);
                security.AddAccessRule(iisRule);
                dirInfo.SetAccessControl(security);
            }
            catch (Exception ex)
            {
                // The method is synchronous, so the log call is awaited by blocking. A failure
                // here never stops the caller.
                _eventLog.LogAsync(EventSource.Domains, EventType.Warning, $"Failed to set app pool temp permissions for {poolName}: {ex.Message}", _currentUser.UserId).GetAwaiter().GetResult();
            }
        }

        private void GrantSharedWebRootPermissions()
        {
            // Unlike the other helpers, there is no fallback list here. With the setting absent,
            // only `C:\inetpub` itself is considered.
            var webRoots = _config.GetSection("Hosting:AllowedWebRoots").Get<string[]>() ?? Array.Empty<string>();
            // Worked example: the root `C:\inetpub\vhosts` maps to `C:\inetpub`, while a root like
            // `D:\sites\web` with no inetpub ancestor stays as it is. `C:\inetpub` is then
            // appended, missing folders are dropped, and duplicates are removed
            // case-insensitively, so the default roots yield a single grant on `C:\inetpub`.
            var inetpubRoots = webRoots
                .Select(r => GetInetpubRoot(r) ?? r)
                .Append(@"C:\inetpub")
                .Where(Directory.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var root in inetpubRoots)
            {
                try
                {
                    var dirInfo = new DirectoryInfo(root);
                    var security = dirInfo.GetAccessControl();
                    security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                        new System.Security.Principal.NTAccount("BUILTIN", "IIS_IUSRS"),
                        System.Security.AccessControl.FileSystemRights.ReadAndExecute,
                        System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                        System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                        System.Security.AccessControl.PropagationFlags.None,
                        System.Security.AccessControl.AccessControlType.Allow));
                    dirInfo.SetAccessControl(security);
                }
                catch (Exception ex)
                {
                    // Each folder is handled separately; a failure on one is logged and the loop
                    // moves on to the next.
                    _eventLog.LogAsync(EventSource.Domains, EventType.Warning, $"Failed to set shared IIS_IUSRS permissions on {root}: {ex.Message}", _currentUser.UserId).GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Walks up from the full path, including the path itself, and returns the first folder
        /// named inetpub, ignoring case. `D:\x\inetpub\vhosts` gives `D:\x\inetpub`. The loop ends
        /// with null once the drive root's parent is reached.
        /// </summary>
        private static string? GetInetpubRoot(string webRoot)
        {
            var current = new DirectoryInfo(Path.GetFullPath(webRoot));
            while (current is not null)
            {
                if (string.Equals(current.Name, "inetpub", StringComparison.OrdinalIgnoreCase))
                    return current.FullName;
                current = current.Parent;
            }
            return null;
        }

        /// <summary>
        /// Adds two inheriting rules to the document root: full control for the pool's virtual
        /// account and read and execute for IIS_IUSRS, both flowing to subfolders and files.
        /// Exceptions are logged, not thrown, so domain creation and repair continue.
        /// </summary>
        private void GrantAppPoolPermissions(string documentRoot, string poolName)
        {
            try
            {
                var dirInfo = new DirectoryInfo(documentRoot);
                var security = dirInfo.GetAccessControl();

                // Grant the specific AppPool Identity full control
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.NTAccount($"IIS AppPool\\{poolName}"),
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));

                // Grant IIS_IUSRS read/execute permissions (standard practice)
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.NTAccount("BUILTIN", "IIS_IUSRS"),
                    System.Security.AccessControl.FileSystemRights.ReadAndExecute,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));

                // Both rules are staged on the same security object and written to the folder in
                // this single call.
                dirInfo.SetAccessControl(security);
            }
            catch (Exception ex)
            {
                _eventLog.LogAsync(EventSource.Domains, EventType.Warning, $"Failed to set app pool permissions on {documentRoot}: {ex.Message}", _currentUser.UserId).GetAwaiter().GetResult();
            }
        }
    }
}
