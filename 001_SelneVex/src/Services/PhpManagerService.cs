/*
 * Manages PHP installs on an IIS host. It finds php-cgi.exe builds under configured folders and
 * registers or unregisters them in the server-level FastCGI and handler lists through
 * ServerManager. It also maps a chosen build to a single site, tunes FastCGI limits, and edits
 * php.ini, per-site .user.ini files and extension lines. Each IIS operation opens its own
 * ServerManager and commits its changes once at the end. The php.ini is taken from the folder
 * holding the given executable. The same ExtRegex match and php_/.dll name trimming drive
 * extension listing, extension saving and mysqli enabling.
 */
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;
using Microsoft.Web.Administration;

namespace SelneVex.Services
{
    public class PhpManagerService : IPhpManagerService
    {
        private readonly IConfiguration _config;
        private readonly IEventLogService _eventLog;
        /// <summary>
        /// A new context is created and disposed inside each method that touches the database; no
        /// context is held by the service.
        /// </summary>
        private readonly IDbContextFactory<AppDbContext> _dbf;
        private readonly ICurrentUserService _currentUser;

        public PhpManagerService(IConfiguration config, IEventLogService eventLog, IDbContextFactory<AppDbContext> dbf, ICurrentUserService currentUser)
        { _config = config; _eventLog = eventLog; _dbf = dbf; _currentUser = currentUser; }

        /// <summary>
        /// The work runs synchronously and is returned as a completed task. A build counts as
        /// active when its exact path appears, ignoring case, as a fullPath in the FastCGI
        /// application list.
        /// </summary>
        public Task<List<PhpVersion>> GetVersionsAsync()
        {
            var paths  = _config.GetSection("Php:SearchPaths").Get<string[]>() ?? Array.Empty<string>();
            var custom = _config.GetSection("Php:CustomPaths").Get<string[]>() ?? Array.Empty<string>();
            var versions = new List<PhpVersion>();

            // Build active path set from IIS FastCGI config
            var activePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If IIS config cannot be read, activePaths stays empty and every found build is
            // reported as inactive instead of the scan failing.
            try
            {
                using var iis = new ServerManager();
                var fastCgi = iis.GetApplicationHostConfiguration()
                    .GetSection("system.webServer/fastCgi");
                foreach (ConfigurationElement ap in fastCgi.GetCollection())
                {
                    var fp = ap["fullPath"]?.ToString();
                    if (fp != null) activePaths.Add(fp);
                }
            }
            catch { /* Non-fatal: IIS may not be configured yet */ }

            // Missing files and paths already collected (compared ignoring case) are skipped, so a
            // folder listed in both SearchPaths and CustomPaths yields one entry. A file whose
            // version info cannot be read is dropped silently.
            void TryAdd(string cgiPath)
            {
                if (!File.Exists(cgiPath)) return;
                if (versions.Any(v => v.Path.Equals(cgiPath, StringComparison.OrdinalIgnoreCase))) return;
                try
                {
                    var vi = FileVersionInfo.GetVersionInfo(cgiPath);
                    // The label prefers ProductVersion, then FileVersion, and falls back to the
                    // literal "Unknown" when both are null.
                    var ver = vi.ProductVersion ?? vi.FileVersion ?? "Unknown";
                    versions.Add(new PhpVersion(ver, cgiPath, activePaths.Contains(cgiPath)));
                }
                catch { }
            }

            // The search goes one level deep: root\php-cgi.exe and root\<any
            // subfolder>\php-cgi.exe. For example, C:\php\8.2\php-cgi.exe is found from root
            // C:\php, but C:\php\v\8.2\php-cgi.exe is not.
            foreach (var root in paths.Concat(custom))
            {
                if (!Directory.Exists(root)) continue;
                TryAdd(Path.Combine(root, "php-cgi.exe"));
                foreach (var sub in Directory.GetDirectories(root))
                    TryAdd(Path.Combine(sub, "php-cgi.exe"));
            }

            // The list is ordered by the version label passed in as a string, which compares as
            // text, not by numeric parts.
            return Task.FromResult(versions.OrderBy(v => v.Version).ToList());
        }

        /// <summary>
        /// The file must exist and must not already be a FastCGI application. The new entry gets
        /// the limits 4, 10000, 300, 30 and 90. GetFastCgiSettingsAsync falls back to these same
        /// numbers when an attribute is missing.
        /// </summary>
        public async Task RegisterInIisAsync(string phpCgiPath)
        {
            if (!File.Exists(phpCgiPath)) throw new FileNotFoundException($"php-cgi.exe not found: {phpCgiPath}");

            try
            {
                using var sm = new ServerManager();
                var config = sm.GetApplicationHostConfiguration();
                var section = config.GetSection("system.webServer/fastCgi");
                var apps = section.GetCollection();

                // Check for duplicates
                foreach (ConfigurationElement app in apps)
                {
                    // The path match ignores case, so C:\PHP\php-cgi.exe and c:\php\php-cgi.exe
                    // count as the same registration.
                    if (string.Equals(app["fullPath"]?.ToString(), phpCgiPath, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("This PHP version is already registered in IIS.");
                }

                var newApp = apps.CreateElement("application");
                newApp["fullPath"]          = phpCgiPath;
                newApp["maxInstances"]      = 4;
                newApp["instanceMaxRequests"] = 10000;
                newApp["idleTimeout"]       = 300;
                newApp["activityTimeout"]   = 30;
                newApp["requestTimeout"]    = 90;
                apps.Add(newApp);

                // Add FastCgiModule handler at server level so all sites inherit it
                var handlersSection = config.GetSection("system.webServer/handlers");
                var handlersCol = handlersSection.GetCollection();
                // The handler name comes from the executable's parent folder:
                // C:\php\8.2\php-cgi.exe gives "PHP_8.2".
                var handlerName = "PHP_" + Path.GetFileName(Path.GetDirectoryName(phpCgiPath)!);
                // An existing handler is detected by its scriptProcessor, not by its name, so a
                // mapping added earlier under another name still prevents a second one.
                bool handlerExists = handlersCol.Any(h => string.Equals(h["scriptProcessor"]?.ToString(), phpCgiPath, StringComparison.OrdinalIgnoreCase));
                if (!handlerExists)
                {
                    var newHandler = handlersCol.CreateElement("add");
                    newHandler["name"]            = handlerName;
                    newHandler["path"]            = "*.php";
                    newHandler["verb"]            = "*";
                    newHandler["modules"]         = "FastCgiModule";
                    newHandler["scriptProcessor"] = phpCgiPath;
                    newHandler["resourceType"]    = "File";
                    // IIS checks handler mappings in order and the first match wins, so inserting
                    // at index 0 lets this *.php mapping take precedence over entries already in
                    // the list.
                    handlersCol.AddAt(0, newHandler);
                }

                // One commit writes the FastCGI entry and the handler together. Nothing is saved
                // if an exception is thrown before this point.
                sm.CommitChanges();
                await _eventLog.LogAsync(EventSource.Hosting, EventType.Info, $"PHP registered in IIS FastCGI: {phpCgiPath}", _currentUser.UserId);
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
                // The catch filter lets the duplicate-registration InvalidOperationException pass
                // through unlogged. Every other failure is logged as an error and then rethrown.
                await _eventLog.LogAsync(EventSource.Hosting, EventType.Error, $"PHP IIS registration failed: {ex.Message}", _currentUser.UserId);
                throw;
            }
        }

        /// <summary>
        /// Only the server-level applicationHost lists are edited. An entry that is absent is not
        /// treated as an error, and the commit and info log still happen.
        /// </summary>
        public async Task UnregisterFromIisAsync(string phpCgiPath)
        {
            try
            {
                using var sm = new ServerManager();
                var config  = sm.GetApplicationHostConfiguration();
                var section = config.GetSection("system.webServer/fastCgi");
                var apps    = section.GetCollection();

                // Only the first FastCGI entry whose fullPath matches is removed.
                var appEntry = apps.FirstOrDefault(a => string.Equals(a["fullPath"]?.ToString(), phpCgiPath, StringComparison.OrdinalIgnoreCase));
                if (appEntry != null) apps.Remove(appEntry);

                var handlersSection = config.GetSection("system.webServer/handlers");
                var handlersCol     = handlersSection.GetCollection();
                // Every server-level handler pointing at this executable is removed, whatever its
                // name. ToList snapshots the matches so the collection is not changed while it is
                // being enumerated.
                var handlerEntries  = handlersCol.Where(h => string.Equals(h["scriptProcessor"]?.ToString(), phpCgiPath, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var handler in handlerEntries)
                    handlersCol.Remove(handler);

                sm.CommitChanges();
                await _eventLog.LogAsync(EventSource.Hosting, EventType.Info, $"PHP unregistered from IIS: {phpCgiPath}", _currentUser.UserId);
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Hosting, EventType.Error, $"PHP unregister failed: {ex.Message}", _currentUser.UserId);
                throw;
            }
        }

        /// <summary>
        /// The IIS site name falls back to the domain name when none is stored. PhpVersion holds
        /// the php-cgi.exe path written by SetSitePhpVersionAsync, or null.
        /// </summary>
        public async Task<List<PhpSiteAssignment>> GetSiteAssignmentsAsync()
        {
            await using var _db = _dbf.CreateDbContext();
            var domains = await _db.Domains.ToListAsync();
            return domains.Select(d => new PhpSiteAssignment(d.Id, d.Name, d.IisSiteName ?? d.Name, d.PhpVersion)).ToList();
        }

        /// <summary>
        /// A null phpCgiPath clears the site's PHP mapping. The domain and the file are checked
        /// first. The IIS handler update is best-effort, and the database record is saved even when
        /// that update fails.
        /// </summary>
        public async Task SetSitePhpVersionAsync(int domainId, string? phpCgiPath)
        {
            await using var _db = _dbf.CreateDbContext();
            var domain = await _db.Domains.FindAsync(domainId) ?? throw new InvalidOperationException("Domain not found.");

            if (phpCgiPath != null && !File.Exists(phpCgiPath))
                throw new FileNotFoundException($"php-cgi.exe not found: {phpCgiPath}");

            // Update the FastCgiModule handler mapping for this specific site in IIS
            if (!string.IsNullOrEmpty(domain.IisSiteName))
            {
                try
                {
                    using var sm = new ServerManager();
                    // Site names are compared exactly. If no site matches, IIS is left untouched
                    // and no warning is logged.
                    var iisSite = sm.Sites.FirstOrDefault(s => s.Name == domain.IisSiteName);
                    if (iisSite != null)
                    {
                        // Only the site's first application is edited, usually the root "/". When
                        // the site has no applications, the applicationHost configuration is used
                        // instead, so the handler changes below apply to the server-level list.
                        var app = iisSite.Applications.FirstOrDefault();
                        var appPath = app?.Path ?? "/";
                        var config = app != null
                            ? sm.GetWebConfiguration(iisSite.Name, appPath)
                            : sm.GetApplicationHostConfiguration();

                        var handlersSection = config.GetSection("system.webServer/handlers");
                        var handlersCol = handlersSection.GetCollection();

                        // Find existing handler mapping for this site
                        var existing = handlersCol.Where(h =>
                            h["path"]?.ToString() == "*.php" &&
                            h["modules"]?.ToString() == "FastCgiModule").ToList();

                        // Remove old site-specific handler
                        foreach (var h in existing)
                            handlersCol.Remove(h);

                        // Add new handler if a version is chosen
                        if (phpCgiPath != null)
                        {
                            var newHandler = handlersCol.CreateElement("add");
                            newHandler["name"]            = "PHP_Site";
                            newHandler["path"]            = "*.php";
                            newHandler["verb"]            = "*";
                            newHandler["modules"]         = "FastCgiModule";
                            newHandler["scriptProcessor"] = phpCgiPath;
                            newHandler["resourceType"]    = "File";
                            // Inserted first so it is matched ahead of any other handler in this
                            // list.
                            handlersCol.AddAt(0, newHandler);
                        }

                        sm.CommitChanges();
                    }
                }
                catch (Exception ex)
                {
                    // The failure is logged as a warning and not rethrown, so the domain record
                    // below is still updated.
                    await _eventLog.LogAsync(EventSource.Hosting, EventType.Warning, $"IIS handler update failed for site {domain.Name}: {ex.Message}", _currentUser.UserId);
                }
            }

            domain.PhpVersion = phpCgiPath;
            await _db.SaveChangesAsync();
            await _eventLog.LogAsync(EventSource.Hosting, EventType.Info, $"PHP version for {domain.Name} set to: {phpCgiPath ?? "(none)"}", _currentUser.UserId);
        }

        public Task<PhpFastCgiSettings> GetFastCgiSettingsAsync(string phpCgiPath)
        {
            // When the build is not registered, or IIS cannot be read, the object comes back with
            // whatever values PhpFastCgiSettings starts with.
            var settings = new PhpFastCgiSettings();
            try
            {
                using var sm = new ServerManager();
                var section = sm.GetApplicationHostConfiguration().GetSection("system.webServer/fastCgi");
                var app = section.GetCollection().FirstOrDefault(a =>
                    string.Equals(a["fullPath"]?.ToString(), phpCgiPath, StringComparison.OrdinalIgnoreCase));
                if (app != null)
                {
                    // The attribute is unboxed as uint and then converted to int. A missing
                    // attribute falls back to the registration default. Any exception, including a
                    // failed cast, is swallowed and returns the fields set so far.
                    settings.MaxInstances        = (int?)(uint?)app["maxInstances"]        ?? 4;
                    settings.InstanceMaxRequests = (int?)(uint?)app["instanceMaxRequests"] ?? 10000;
                    settings.IdleTimeout         = (int?)(uint?)app["idleTimeout"]         ?? 300;
                    settings.ActivityTimeout     = (int?)(uint?)app["activityTimeout"]     ?? 30;
                    settings.RequestTimeout      = (int?)(uint?)app["requestTimeout"]      ?? 90;
                }
            }
            catch { }
            return Task.FromResult(settings);
        }

        /// <summary>
        /// Unlike registration, the not-registered InvalidOperationException here is logged as an
        /// error before it is rethrown.
        /// </summary>
        public async Task SaveFastCgiSettingsAsync(string phpCgiPath, PhpFastCgiSettings settings)
        {
            try
            {
                using var sm = new ServerManager();
                var section = sm.GetApplicationHostConfiguration().GetSection("system.webServer/fastCgi");
                var app = section.GetCollection().FirstOrDefault(a =>
                    string.Equals(a["fullPath"]?.ToString(), phpCgiPath, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("PHP version is not registered in IIS FastCGI.");

                // Each value is written as uint, the type GetFastCgiSettingsAsync unboxes when it
                // reads them back.
                app["maxInstances"]        = (uint)settings.MaxInstances;
                app["instanceMaxRequests"] = (uint)settings.InstanceMaxRequests;
                app["idleTimeout"]         = (uint)settings.IdleTimeout;
                app["activityTimeout"]     = (uint)settings.ActivityTimeout;
                app["requestTimeout"]      = (uint)settings.RequestTimeout;
                sm.CommitChanges();
                await _eventLog.LogAsync(EventSource.Hosting, EventType.Info, $"FastCGI settings updated for {phpCgiPath}", _currentUser.UserId);
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Hosting, EventType.Error, $"FastCGI settings save failed: {ex.Message}", _currentUser.UserId);
                throw;
            }
        }

        // ---- php.ini (server-level) ----

        public Task<PhpIniSettings> GetPhpIniSettingsAsync(string phpPath)
            => Task.FromResult(ParseIni(IniPathFor(phpPath)));

        public async Task SavePhpIniSettingsAsync(string phpPath, PhpIniSettings settings)
        {
            var path = IniPathFor(phpPath);
            // createIfMissing is false, so a missing php.ini raises FileNotFoundException and
            // nothing is logged.
            await WriteIniAsync(path, settings, createIfMissing: false);
            await _eventLog.LogAsync(EventSource.Hosting, EventType.Info, $"php.ini updated for {phpPath}", _currentUser.UserId);
        }

        // ---- .user.ini (per-site) ----

        public Task<PhpIniSettings> GetUserIniAsync(string documentRoot)
            => Task.FromResult(ParseIni(Path.Combine(documentRoot, ".user.ini")));

        public async Task SaveUserIniAsync(string documentRoot, PhpIniSettings settings)
        {
            // The folder must already exist. Only the .user.ini file itself is created when
            // absent.
            if (string.IsNullOrWhiteSpace(documentRoot) || !Directory.Exists(documentRoot))
                throw new DirectoryNotFoundException($"Document root not found: {documentRoot}");

            var path = Path.Combine(documentRoot, ".user.ini");
            await WriteIniAsync(path, settings, createIfMissing: true);
            await _eventLog.LogAsync(EventSource.Hosting, EventType.Info, $".user.ini updated for site at {documentRoot}", _currentUser.UserId);
        }

        // ---- Loaded extensions (server-level) ----

        public Task<List<PhpExtension>> GetExtensionsAsync(string phpPath)
        {
            var iniPath = IniPathFor(phpPath);
            var extensions = new List<PhpExtension>();
            // A missing php.ini yields an empty list instead of an error.
            if (!File.Exists(iniPath)) return Task.FromResult(extensions);

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in File.ReadAllLines(iniPath))
            {
                var m = ExtRegex.Match(raw);
                if (!m.Success) continue;
                // Group 2 is the token after "extension=". For ";extension=php_curl.dll" it is
                // "php_curl.dll", which is disabled, and its display name becomes "curl".
                var dllOrSo = m.Groups[2].Value.Trim();
                // Skip path-like and .so entries
                if (dllOrSo.Contains('/') || dllOrSo.EndsWith(".so", StringComparison.OrdinalIgnoreCase)) continue;
                var enabled = m.Groups[1].Value != ";";
                var name = dllOrSo;
                if (name.StartsWith("php_", StringComparison.OrdinalIgnoreCase)) name = name[4..];
                if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
                // Duplicates are judged by the raw token, and the first occurrence wins. "curl"
                // and "php_curl.dll" are different tokens, so both are listed under the name
                // "curl".
                if (!seen.Add(dllOrSo)) continue;
                extensions.Add(new PhpExtension(name, dllOrSo, enabled));
            }

            return Task.FromResult(extensions.OrderBy(e => e.Name).ToList());
        }

        /// <summary>
        /// enabledRaw may hold short names or raw tokens. First extension_dir is made valid, then
        /// every matching extension line is rewritten to enabled or disabled. Extensions with no
        /// line in the file are not added.
        /// </summary>
        public async Task SaveExtensionsAsync(string phpPath, IEnumerable<string> enabledRaw)
        {
            var iniPath = IniPathFor(phpPath);
            if (!File.Exists(iniPath)) throw new FileNotFoundException($"php.ini not found at: {Path.GetDirectoryName(iniPath)}");

            // The ext folder sits in the folder containing php-cgi.exe
            var phpDir  = Path.GetDirectoryName(phpPath) ?? Path.GetDirectoryName(iniPath)!;
            var extDir  = Path.Combine(phpDir, "ext");
            var enabled = new HashSet<string>(enabledRaw, StringComparer.OrdinalIgnoreCase);

            var lines = (await File.ReadAllLinesAsync(iniPath)).ToList();

            // Ensure extension_dir points to the ext folder
            bool extDirOk = false;
            // Only active key=value lines named extension_dir are checked. A value of "ext" or the
            // exact absolute ext path is accepted and stops the scan. Any other value is replaced
            // with the quoted absolute path, and later extension_dir lines are still checked.
            for (int i = 0; i < lines.Count; i++)
            {
                var t = lines[i].TrimStart();
                if (t.StartsWith(';') || t.StartsWith('#')) continue;
                var eq = t.IndexOf('=');
                if (eq <= 0) continue;
                var key = t[..eq].Trim();
                if (!key.Equals("extension_dir", StringComparison.OrdinalIgnoreCase)) continue;
                var val = t[(eq + 1)..].Trim().Trim('"');
                if (val.Equals("ext", StringComparison.OrdinalIgnoreCase)
                    || (Path.IsPathRooted(val) && val.Equals(extDir, StringComparison.OrdinalIgnoreCase)))
                { extDirOk = true; break; }
                // Update relative or wrong path
                lines[i] = $"extension_dir = \"{extDir}\"";
                extDirOk = true;
            }
            // With no active extension_dir line, the last commented line mentioning it is reused,
            // or a new line is appended at the end.
            if (!extDirOk)
            {
                int extDirIdx = lines.FindLastIndex(l => l.TrimStart().StartsWith(';') && l.Contains("extension_dir", StringComparison.OrdinalIgnoreCase));
                var extDirLine = $"extension_dir = \"{extDir}\"";
                if (extDirIdx >= 0) lines[extDirIdx] = extDirLine;
                else lines.Add(extDirLine);
            }

            for (int i = 0; i < lines.Count; i++)
            {
                var m = ExtRegex.Match(lines[i]);
                if (!m.Success) continue;
                var dllOrSo = m.Groups[2].Value.Trim();
                if (dllOrSo.Contains('/') || dllOrSo.EndsWith(".so", StringComparison.OrdinalIgnoreCase)) continue;
                var name = dllOrSo;
                if (name.StartsWith("php_", StringComparison.OrdinalIgnoreCase)) name = name[4..];
                if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
                // A line is enabled when the set holds either its short name or its raw token, so
                // "curl" matches both "curl" and "php_curl.dll". The rewrite drops leading
                // whitespace and any text after the token.
                lines[i] = (enabled.Contains(name) || enabled.Contains(dllOrSo)) ? $"extension={dllOrSo}" : $";extension={dllOrSo}";
            }

            await File.WriteAllLinesAsync(iniPath, lines);
            await _eventLog.LogAsync(EventSource.Hosting, EventType.Info, $"PHP extensions updated for {phpPath}", _currentUser.UserId);
        }

        /// <summary>
        /// Requires php_mysqli.dll in the ext folder and an existing php.ini. The file is rewritten
        /// only when a step actually changed a line.
        /// </summary>
        public async Task EnsureMysqliEnabledAsync(string phpCgiPath)
        {
            var phpDir  = Path.GetDirectoryName(phpCgiPath) ?? throw new ArgumentException("Invalid phpCgiPath");
            var extDir  = Path.Combine(phpDir, "ext");
            var dll     = Path.Combine(extDir, "php_mysqli.dll");
            var iniPath = IniPathFor(phpCgiPath);

            if (!File.Exists(dll))
                throw new FileNotFoundException($"php_mysqli.dll not found at '{extDir}'. Re-install PHP 8.x with the mysqli extension included.");

            if (!File.Exists(iniPath))
                throw new FileNotFoundException($"php.ini not found at '{phpDir}'.");

            var lines   = (await File.ReadAllLinesAsync(iniPath)).ToList();
            bool changed = false;

            // ── 1. extension_dir ──────────────────────────────────────────────
            bool extDirOk = false;
            for (int i = 0; i < lines.Count; i++)
            {
                var t = lines[i].TrimStart();
                if (t.StartsWith(';') || t.StartsWith('#')) continue;
                var eq = t.IndexOf('=');
                if (eq <= 0) continue;
                if (!t[..eq].Trim().Equals("extension_dir", StringComparison.OrdinalIgnoreCase)) continue;
                var val = t[(eq + 1)..].Trim().Trim('"');
                // The absolute and relative forms are both accepted and end the scan. Any other
                // value is overwritten and marked as a change.
                if (Path.IsPathRooted(val) && val.Equals(extDir, StringComparison.OrdinalIgnoreCase)) { extDirOk = true; break; }
                if (val.Equals("ext", StringComparison.OrdinalIgnoreCase)) { extDirOk = true; break; }
                lines[i] = $"extension_dir = \"{extDir}\"";
                changed  = true;
                extDirOk = true;
            }
            if (!extDirOk)
            {
                // The fallback reuses the last commented line that mentions extension_dir, or
                // appends a new line.
                int idx = lines.FindLastIndex(l => l.TrimStart().StartsWith(';') &&
                    l.Contains("extension_dir", StringComparison.OrdinalIgnoreCase) &&
                    l.Contains("ext", StringComparison.OrdinalIgnoreCase));
                var newLine = $"extension_dir = \"{extDir}\"";
                if (idx >= 0) lines[idx] = newLine; else lines.Add(newLine);
                changed = true;
            }

            // ── 2. mysqli — fix both short name and full path formats ─────────
            bool mysqliFound = false;
            for (int i = 0; i < lines.Count; i++)
            {
                var m = ExtRegex.Match(lines[i]);
                if (!m.Success) continue;
                var commented = m.Groups[1].Value == ";";
                var dllOrSo   = m.Groups[2].Value.Trim();

                // Full path extension — not usable on Windows, always comment it out
                if (dllOrSo.Contains('/') || dllOrSo.EndsWith(".so", StringComparison.OrdinalIgnoreCase))
                {
                    if (!commented)
                    {
                        // The semicolon goes in front of the trimmed line, so
                        // ";extension=/usr/lib/x.so" results from "  extension=/usr/lib/x.so".
                        lines[i] = ";" + lines[i].TrimStart();
                        changed  = true;
                    }
                    continue;
                }

                var name = dllOrSo;
                if (name.StartsWith("php_", StringComparison.OrdinalIgnoreCase)) name = name[4..];
                if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) name = name[..^4];

                if (name.Equals("mysqli", StringComparison.OrdinalIgnoreCase))
                {
                    // A commented mysqli line is replaced by the short form, whether it used
                    // "mysqli" or "php_mysqli.dll". An already active line is left as written.
                    if (commented) { lines[i] = "extension=mysqli"; changed = true; }
                    mysqliFound = true;
                }
            }

            // Not found at all — append
            if (!mysqliFound)
            {
                lines.Add("extension=mysqli");
                changed = true;
            }

            // When nothing changed, the file is not rewritten and no event is logged.
            if (changed)
            {
                await File.WriteAllLinesAsync(iniPath, lines);
                await _eventLog.LogAsync(EventSource.Hosting, EventType.Info, $"php.ini updated: extension_dir set and mysqli enabled for {phpCgiPath}", _currentUser.UserId);
            }
        }

        /// <summary>
        /// Two checks are made. The first looks for a module name inside IIS's
        /// administration.config. The second looks for a DLL under the 32-bit Program Files folder.
        /// A read error in the first check just moves on to the second.
        /// </summary>
        public Task<bool> IsIisPhpManagerInstalledAsync()
        {
            // Check 1: registered as an IIS feature in administration.config
            try
            {
                var adminConfig = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "inetsrv", "config", "administration.config");
                if (File.Exists(adminConfig) && File.ReadAllText(adminConfig).Contains("Web.Management.PHP", StringComparison.OrdinalIgnoreCase))
                    return Task.FromResult(true);
            }
            catch { /* non-fatal */ }

            // Check 2: official MSI install location (hardcoded path in PHP Manager for IIS)
            var msiPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "PHP Manager for IIS", "Web.Management.PHP.dll");
            return Task.FromResult(File.Exists(msiPath));
        }

        /// <summary>
        /// Group 1 captures an optional leading ';' and group 2 captures the token up to whitespace
        /// or ';'. For example, "  ; extension = mysqli ; note" gives ";" and "mysqli". A line with
        /// "#" before "extension" does not match.
        /// </summary>
        private static readonly Regex ExtRegex = new(@"^\s*(;?)\s*extension\s*=\s*([^\s;]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // ---- Helpers ----

        private static string IniPathFor(string phpPath)
            => Path.Combine(Path.GetDirectoryName(phpPath) ?? "", "php.ini");

        /// <summary>
        /// Set throws SecurityException for these keys before any line is touched.
        /// </summary>
        private static readonly HashSet<string> BlockedDirectives = new(StringComparer.OrdinalIgnoreCase)
        {
            "disable_functions", "enable_dl", "allow_url_fopen", "allow_url_include",
            "open_basedir", "safe_mode", "suhosin.executor.func.blacklist", "suhosin.executor.eval.blacklist"
        };

        /// <summary>
        /// A missing file returns a default PhpIniSettings. Comment lines, "#" lines and lines
        /// without '=' (such as [PHP] headers) are skipped. When a key repeats, the last occurrence
        /// wins.
        /// </summary>
        private static PhpIniSettings ParseIni(string iniPath)
        {
            var s = new PhpIniSettings();
            if (!File.Exists(iniPath)) return s;
            foreach (var raw in File.ReadAllLines(iniPath))
            {
                var line = raw.Trim();
                if (line.StartsWith(';') || line.StartsWith('#') || !line.Contains('=')) continue;
                var eq  = line.IndexOf('=');
                var key = line[..eq].Trim();
                var val = line[(eq + 1)..].Trim();
                // Strip inline comments
                var comment = val.IndexOf(';');
                // An inline comment is cut only when ';' is not the first character of the value.
                // Quotes are kept, so default_charset = "UTF-8" is stored with its quotes.
                if (comment > 0) val = val[..comment].Trim();

                switch (key.ToLowerInvariant())
                {
                    case "memory_limit":          s.MemoryLimit      = val; break;
                    case "upload_max_filesize":   s.UploadMaxFilesize = val; break;
                    case "post_max_size":         s.PostMaxSize      = val; break;
                    // A value that fails to parse leaves the previous or default number in place.
                    case "max_execution_time":    if (int.TryParse(val, out var met))  s.MaxExecutionTime = met;  break;
                    case "max_input_time":        if (int.TryParse(val, out var mit))  s.MaxInputTime     = mit;  break;
                    case "max_file_uploads":      if (int.TryParse(val, out var mfu))  s.MaxFileUploads   = mfu;  break;
                    case "default_charset":       s.DefaultCharset  = val; break;
                    case "date.timezone":         s.DefaultTimezone = val; break;
                    // Only "On", ignoring case, reads as true. Values such as "1" or "true" read
                    // as false.
                    case "display_errors":        s.DisplayErrors   = val.Equals("On", StringComparison.OrdinalIgnoreCase); break;
                    case "log_errors":            s.LogErrors       = val.Equals("On", StringComparison.OrdinalIgnoreCase); break;
                    case "error_log":             s.ErrorLog        = val; break;
                }
            }
            return s;
        }

        /// <summary>
        /// All edits are applied to an in-memory copy of the lines, which is written back in one
        /// call at the end. With createIfMissing, the folder is created and the file starts empty.
        /// </summary>
        private async Task WriteIniAsync(string iniPath, PhpIniSettings s, bool createIfMissing)
        {
            List<string> lines;
            if (File.Exists(iniPath))
                lines = (await File.ReadAllLinesAsync(iniPath)).ToList();
            else if (createIfMissing)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(iniPath)!);
                lines = new List<string>();
            }
            else
                throw new FileNotFoundException($"php.ini not found at: {Path.GetDirectoryName(iniPath)}");

            void Set(string key, string value)
            {
                if (BlockedDirectives.Contains(key))
                    throw new SecurityException($"Directive '{key}' is protected and cannot be modified.");
                // A blank value is skipped, leaving any existing line for that key unchanged.
                if (string.IsNullOrWhiteSpace(value)) return;
                // The value must stay on one line so it cannot add extra directives to the file.
                if (value.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                    throw new ArgumentException($"Value for directive '{key}' must be a single line.", nameof(value));
                // Only the first active line for the key is replaced. Later lines with the same
                // key, and commented examples, stay as they are.
                var idx = lines.FindIndex(l =>
                {
                    var t = l.TrimStart();
                    if (t.StartsWith(';') || t.StartsWith('#')) return false;
                    var i = t.IndexOf('=');
                    return i > 0 && t[..i].Trim().Equals(key, StringComparison.OrdinalIgnoreCase);
                });
                // The value is written unquoted, as "key = value".
                var newLine = $"{key} = {value}";
                if (idx >= 0) lines[idx] = newLine; else lines.Add(newLine);
            }

            Set("memory_limit",        s.MemoryLimit);
            Set("upload_max_filesize", s.UploadMaxFilesize);
            Set("post_max_size",       s.PostMaxSize);
            // Numeric settings always produce a line, since ToString is never blank. A value of 0
            // is written as "0".
            Set("max_execution_time",  s.MaxExecutionTime.ToString());
            Set("max_input_time",      s.MaxInputTime.ToString());
            Set("max_file_uploads",    s.MaxFileUploads.ToString());
            if (!string.IsNullOrWhiteSpace(s.DefaultCharset))  Set("default_charset",  s.DefaultCharset);
            if (!string.IsNullOrWhiteSpace(s.DefaultTimezone)) Set("date.timezone", s.DefaultTimezone);
            // Both flags are always written as On or Off, so an existing display_errors line is
            // overwritten every time.
            Set("display_errors", s.DisplayErrors ? "On" : "Off");
            Set("log_errors",     s.LogErrors     ? "On" : "Off");
            if (!string.IsNullOrWhiteSpace(s.ErrorLog)) Set("error_log", s.ErrorLog);

            // The whole file is replaced with the edited lines, keeping unrelated lines in their
            // original order.
            await File.WriteAllLinesAsync(iniPath, lines);
        }
    }
}
