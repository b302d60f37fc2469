/*
 * Describes a fixed list of installable server software and checks whether each entry, or each of
 * its versions, is present on the machine. It then installs the chosen entry by enabling a Windows
 * feature, running an MSI or EXE installer, or extracting a zip, and opens inbound firewall ports
 * for it. Each public call builds a fresh catalog through BuildCatalog, so detection results and
 * state changes never leak between calls. Install and uninstall run external processes through
 * RunCheckedAsync and RunAsync, which stream each output line to an IProgress<InstallProgress>
 * callback. Installs also download through one shared HttpClient.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.ServiceProcess;
using Microsoft.Win32;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// The software installer: a fixed catalog, detection per entry and version (registry, file,
/// service, Windows feature, uninstall list), installs through DISM, msiexec or the vendor's
/// installer, uninstalls, and inbound firewall rules for the entry's ports. Detection off Windows
/// finds nothing, so every entry reports NotInstalled there.
/// </summary>
public class SoftwareInstallerService : ISoftwareInstallerService
{
    /// <summary>
    /// Receives the inbound rules built by ApplyFirewallRulesAsync once an install has finished.
    /// </summary>
    private readonly IFirewallService _firewall;
    private readonly ILogger<SoftwareInstallerService> _logger;
    /// <summary>
    /// A single static client is reused by every download of every instance; its timeout is raised
    /// to thirty minutes from the 100-second default.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    public SoftwareInstallerService(IFirewallService firewall, ILogger<SoftwareInstallerService> logger)
    {
        _firewall = firewall;
        _logger = logger;
    }

    // ── Catalog ───────────────────────────────────────────────────────────
    public IReadOnlyList<InstallableSoftware> GetCatalog() => BuildCatalog();

    /// <summary>
    /// Returns the same freshly built list as GetCatalog, already completed; no I/O happens here.
    /// </summary>
    public Task<List<InstallableSoftware>> GetCatalogAsync() => Task.FromResult(BuildCatalog());

    /// <summary>
    /// Builds one selectable version with its own detection method and key, so DetectAsync can test
    /// each version on its own; the state starts as Unknown until detection sets it.
    /// </summary>
    private static SoftwareVersionEntry Ver(string label, DetectionMethod method, string key,
        string? url, string installPath, bool latest = false, bool lts = false, bool eol = false,
        string? pageUrl = null) => new()
    {
        Label = label, IsLatest = latest, IsLts = lts, IsEol = eol, IsAvailable = true,
        DetectionMethod = method, DetectionKey = key, DirectDownloadUrl = url,
        DownloadPageUrl = pageUrl, DefaultInstallPath = installPath, State = InstallState.Unknown
    };

    /// <summary>
    /// Builds the free-version slot: InstallAsync falls back to it when the requested label matches
    /// no listed version, and its template carries a {version} placeholder in the URL.
    /// </summary>
    private static SoftwareVersionEntry Custom(string template, DetectionMethod method, string key, string installPath) => new()
    {
        Label = "custom", IsCustomVersion = true, IsAvailable = true, DownloadUrlTemplate = template,
        DetectionMethod = method, DetectionKey = key, DefaultInstallPath = installPath
    };

    /// <summary>
    /// Every call returns new objects, so DetectAsync can set State on its copy safely. Entries
    /// without their own DetectionKey or DISM feature are counted as installed through their
    /// versions. InstallParameters keys become KEY="value" pairs on the installer command line, and
    /// FirewallPorts feed ApplyFirewallRulesAsync.
    /// </summary>
    private static List<InstallableSoftware> BuildCatalog() => new()
    {
        new() { Id = "iis", DisplayName = "IIS Web Server", Category = SoftwareCategory.WebServer, IsRequired = true,
            Description = "Internet Information Services, the web server that hosts the panel's sites.",
            InstallMode = InstallMode.WindowsFeature, IsDismFeature = true, WinFeatureName = "IIS-WebServerRole",
            DetectionMethod = DetectionMethod.ServiceName, DetectionKey = "W3SVC", ServiceNames = { "W3SVC", "WAS" },
            FirewallPorts = { 80, 443 } },
        new() { Id = "urlrewrite", DisplayName = "IIS URL Rewrite 2.1", Category = SoftwareCategory.WebServer, IsRequired = true,
            Description = "Rewrite and redirect rules for IIS sites (needed by redirects and the reverse proxy).",
            InstallMode = InstallMode.AutoDownload, DetectionMethod = DetectionMethod.Registry,
            DetectionKey = @"SOFTWARE\Microsoft\IIS Extensions\URL Rewrite",
            DirectDownloadUrl = "https://download.microsoft.com/download/1/2/8/128E2E22-C1B9-44A4-BE2A-5859ED1D4592/rewrite_amd64_en-US.msi",
            DownloadPageUrl = "https://www.iis.net/downloads/microsoft/url-rewrite" },
        new() { Id = "arr", DisplayName = "Application Request Routing 3.0", Category = SoftwareCategory.WebServer,
            Description = "IIS reverse proxy used for Node.js, Python and .NET apps behind IIS.",
            InstallMode = InstallMode.AutoDownload, DetectionMethod = DetectionMethod.Registry,
            DetectionKey = @"SOFTWARE\Microsoft\IIS Extensions\Application Request Routing",
            DirectDownloadUrl = "https://download.microsoft.com/download/E/9/8/E9849D6A-020E-47E4-9FD0-A023E99B54EB/requestRouter_amd64.msi",
            DownloadPageUrl = "https://www.iis.net/downloads/microsoft/application-request-routing" },
        new() { Id = "aspnetcore-bundle", DisplayName = ".NET Hosting Bundle", Category = SoftwareCategory.Runtime,
            Description = "ASP.NET Core runtime and the IIS ASP.NET Core Module. Versions install side by side.",
            InstallMode = InstallMode.AutoDownload, MultiVersion = true,
            DetectionMethod = DetectionMethod.FilePath, DetectionKey = @"C:\Program Files\IIS\Asp.Net Core Module\V2\aspnetcorev2.dll",
            DownloadPageUrl = "https://dotnet.microsoft.com/download/dotnet",
            AvailableVersions =
            {
                Ver("10.0", DetectionMethod.Registry, @"SOFTWARE\Microsoft\ASP.NET Core\Shared Framework\v10.0", null, @"C:\Program Files\dotnet", latest: true, lts: true, pageUrl: "https://dotnet.microsoft.com/download/dotnet/10.0"),
                Ver("9.0", DetectionMethod.Registry, @"SOFTWARE\Microsoft\ASP.NET Core\Shared Framework\v9.0", null, @"C:\Program Files\dotnet", pageUrl: "https://dotnet.microsoft.com/download/dotnet/9.0"),
                Ver("8.0", DetectionMethod.Registry, @"SOFTWARE\Microsoft\ASP.NET Core\Shared Framework\v8.0", null, @"C:\Program Files\dotnet", lts: true, pageUrl: "https://dotnet.microsoft.com/download/dotnet/8.0"),
            } },
        new() { Id = "dotnet-framework", DisplayName = ".NET Framework", Category = SoftwareCategory.Runtime,
            Description = "Classic ASP.NET (4.8) and .NET 3.5 for legacy sites.",
            InstallMode = InstallMode.WindowsFeature, IsDismFeature = true, MultiVersion = true,
            DetectionMethod = DetectionMethod.Registry, DetectionKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full",
            AvailableVersions =
            {
                Ver("4.8", DetectionMethod.Registry, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", null, @"C:\Windows\Microsoft.NET\Framework64\v4.0.30319", latest: true),
                Ver("3.5", DetectionMethod.WindowsFeature, "NetFx3", null, @"C:\Windows\Microsoft.NET\Framework64\v2.0.50727", eol: true),
            } },
        new() { Id = "php", DisplayName = "PHP", Category = SoftwareCategory.Runtime, MultiVersion = true, CanSelectMultipleVersions = true,
            Description = "PHP for IIS (FastCGI), non-thread-safe builds. Each version extracts to its own folder.",
            InstallMode = InstallMode.AutoDownload, DownloadPageUrl = "https://windows.php.net/download/",
            AvailableVersions =
            {
                Ver("8.4", DetectionMethod.FilePath, @"C:\PHP\8.4\php-cgi.exe", "https://windows.php.net/downloads/releases/latest/php-8.4-nts-Win32-vs17-x64-latest.zip", @"C:\PHP\8.4", latest: true),
                Ver("8.3", DetectionMethod.FilePath, @"C:\PHP\8.3\php-cgi.exe", "https://windows.php.net/downloads/releases/latest/php-8.3-nts-Win32-vs16-x64-latest.zip", @"C:\PHP\8.3"),
                Ver("8.2", DetectionMethod.FilePath, @"C:\PHP\8.2\php-cgi.exe", "https://windows.php.net/downloads/releases/latest/php-8.2-nts-Win32-vs16-x64-latest.zip", @"C:\PHP\8.2"),
                Ver("8.1", DetectionMethod.FilePath, @"C:\PHP\8.1\php-cgi.exe", "https://windows.php.net/downloads/releases/latest/php-8.1-nts-Win32-vs16-x64-latest.zip", @"C:\PHP\8.1", eol: true),
                Custom("https://windows.php.net/downloads/releases/php-{version}-nts-Win32-vs16-x64.zip", DetectionMethod.FilePath, @"C:\PHP\custom\php-cgi.exe", @"C:\PHP\custom"),
            } },
        new() { Id = "nodejs", DisplayName = "Node.js", Category = SoftwareCategory.Runtime, MultiVersion = true,
            SingleInstance = true, CanSelectMultipleVersions = true,
            Description = "JavaScript runtime for Node.js sites behind IIS.",
            InstallMode = InstallMode.AutoDownload, DownloadPageUrl = "https://nodejs.org/en/download",
            AvailableVersions =
            {
                Ver("22", DetectionMethod.FilePath, @"C:\Program Files\nodejs\node.exe", "https://nodejs.org/dist/v22.12.0/node-v22.12.0-x64.msi", @"C:\Program Files\nodejs", latest: true, lts: true),
                Ver("20", DetectionMethod.FilePath, @"C:\Program Files\nodejs\node.exe", "https://nodejs.org/dist/v20.18.1/node-v20.18.1-x64.msi", @"C:\Program Files\nodejs", lts: true),
                Custom("https://nodejs.org/dist/v{version}/node-v{version}-x64.msi", DetectionMethod.FilePath, @"C:\Program Files\nodejs\node.exe", @"C:\Program Files\nodejs"),
            } },
        new() { Id = "python", DisplayName = "Python", Category = SoftwareCategory.Runtime, MultiVersion = true, CanSelectMultipleVersions = true,
            Description = "Python for WSGI/ASGI sites. Each version installs to its own folder.",
            InstallMode = InstallMode.AutoDownload, DownloadPageUrl = "https://www.python.org/downloads/windows/",
            AvailableVersions =
            {
                Ver("3.13", DetectionMethod.FilePath, @"C:\Python313\python.exe", "https://www.python.org/ftp/python/3.13.1/python-3.13.1-amd64.exe", @"C:\Python313", latest: true),
                Ver("3.12", DetectionMethod.FilePath, @"C:\Python312\python.exe", "https://www.python.org/ftp/python/3.12.8/python-3.12.8-amd64.exe", @"C:\Python312"),
                Custom("https://www.python.org/ftp/python/{version}/python-{version}-amd64.exe", DetectionMethod.FilePath, @"C:\Python\python.exe", @"C:\Python"),
            } },
        new() { Id = "mariadb", DisplayName = "MariaDB", Category = SoftwareCategory.Database, MultiVersion = true, SingleInstance = true,
            Description = "MySQL-compatible database server for hosted databases.",
            InstallMode = InstallMode.AutoDownload, DownloadPageUrl = "https://mariadb.org/download/",
            ServiceNames = { "MariaDB" }, FirewallPorts = { 3306 },
            InstallParameters =
            {
                new() { Key = "PASSWORD", Label = "Root password", Type = InstallParamType.Password, Required = true },
                new() { Key = "PORT", Label = "Port", Type = InstallParamType.Port, HelperText = "Default 3306" },
                new() { Key = "SERVICENAME", Label = "Service name", Type = InstallParamType.Text, HelperText = "Default MariaDB" },
            },
            AvailableVersions =
            {
                Ver("11.4", DetectionMethod.UninstallRegistry, "MariaDB 11.4", "https://archive.mariadb.org/mariadb-11.4.4/winx64-packages/mariadb-11.4.4-winx64.msi", @"C:\Program Files\MariaDB 11.4", latest: true, lts: true),
                Ver("10.11", DetectionMethod.UninstallRegistry, "MariaDB 10.11", "https://archive.mariadb.org/mariadb-10.11.10/winx64-packages/mariadb-10.11.10-winx64.msi", @"C:\Program Files\MariaDB 10.11", lts: true),
            } },
        new() { Id = "mysql", DisplayName = "MySQL Server", Category = SoftwareCategory.Database,
            Description = "Oracle MySQL Community Server.",
            InstallMode = InstallMode.ManualDownload, DetectionMethod = DetectionMethod.ServiceName, DetectionKey = "MySQL80",
            DownloadPageUrl = "https://dev.mysql.com/downloads/installer/", ServiceNames = { "MySQL80", "MySQL" }, FirewallPorts = { 3306 },
            DefaultInstallPath = @"C:\Program Files\MySQL" },
        new() { Id = "postgresql", DisplayName = "PostgreSQL", Category = SoftwareCategory.Database, MultiVersion = true,
            Description = "PostgreSQL database server for hosted databases.",
            InstallMode = InstallMode.AutoDownload, DownloadPageUrl = "https://www.enterprisedb.com/downloads/postgres-postgresql-downloads",
            FirewallPorts = { 5432 },
            InstallParameters =
            {
                new() { Key = "superpassword", Label = "postgres password", Type = InstallParamType.Password, Required = true },
                new() { Key = "serverport", Label = "Port", Type = InstallParamType.Port, HelperText = "Default 5432" },
            },
            AvailableVersions =
            {
                Ver("17", DetectionMethod.ServiceName, "postgresql-x64-17", "https://get.enterprisedb.com/postgresql/postgresql-17.2-1-windows-x64.exe", @"C:\Program Files\PostgreSQL\17", latest: true),
                Ver("16", DetectionMethod.ServiceName, "postgresql-x64-16", "https://get.enterprisedb.com/postgresql/postgresql-16.6-1-windows-x64.exe", @"C:\Program Files\PostgreSQL\16"),
            } },
        new() { Id = "mssql", DisplayName = "SQL Server Express", Category = SoftwareCategory.Database,
            Description = "Microsoft SQL Server Express for hosted MSSQL databases.",
            InstallMode = InstallMode.ManualDownload, DetectionMethod = DetectionMethod.ServiceName, DetectionKey = "MSSQL$SQLEXPRESS",
            DownloadPageUrl = "https://www.microsoft.com/sql-server/sql-server-downloads", ServiceNames = { "MSSQL$SQLEXPRESS", "MSSQLSERVER" },
            FirewallPorts = { 1433 } },
        new() { Id = "mongodb", DisplayName = "MongoDB Community Server", Category = SoftwareCategory.Database,
            Description = "Document database for hosted MongoDB databases.",
            InstallMode = InstallMode.AutoDownload, DetectionMethod = DetectionMethod.ServiceName, DetectionKey = "MongoDB",
            DirectDownloadUrl = "https://fastdl.mongodb.org/windows/mongodb-windows-x86_64-8.0.4-signed.msi",
            DownloadPageUrl = "https://www.mongodb.com/try/download/community", ServiceNames = { "MongoDB" }, FirewallPorts = { 27017 } },
        new() { Id = "hmailserver", DisplayName = "hMailServer", Category = SoftwareCategory.Mail,
            Description = "Mail server for hosted mailboxes (MailServer:Provider = hMailServer).",
            InstallMode = InstallMode.AutoDownload, DetectionMethod = DetectionMethod.ServiceName, DetectionKey = "hMailServer",
            DirectDownloadUrl = "https://www.hmailserver.com/files/hMailServer-5.6.8-B2574.exe",
            DownloadPageUrl = "https://www.hmailserver.com/download", ServiceNames = { "hMailServer" },
            FirewallPorts = { 25, 465, 587, 110, 995, 143, 993 } },
        new() { Id = "ftp", DisplayName = "IIS FTP Server", Category = SoftwareCategory.Ftp,
            Description = "FTP service of IIS for hosting FTP accounts.",
            InstallMode = InstallMode.WindowsFeature, IsDismFeature = true, WinFeatureName = "IIS-FTPServer",
            DetectionMethod = DetectionMethod.ServiceName, DetectionKey = "FTPSVC", ServiceNames = { "FTPSVC" }, FirewallPorts = { 21 } },
        new() { Id = "dns", DisplayName = "Windows DNS Server", Category = SoftwareCategory.Dns,
            Description = "Authoritative DNS for the panel's zones.",
            InstallMode = InstallMode.WindowsFeature, IsDismFeature = true, WinFeatureName = "DNS-Server-Full-Role",
            DetectionMethod = DetectionMethod.ServiceName, DetectionKey = "DNS", ServiceNames = { "DNS" }, FirewallPorts = { 53 } },
        new() { Id = "git", DisplayName = "Git for Windows", Category = SoftwareCategory.Tools,
            Description = "Command-line Git for deployments.",
            InstallMode = InstallMode.AutoDownload, DetectionMethod = DetectionMethod.FilePath, DetectionKey = @"C:\Program Files\Git\cmd\git.exe",
            DirectDownloadUrl = "https://github.com/git-for-windows/git/releases/download/v2.47.1.windows.1/Git-2.47.1-64-bit.exe",
            DownloadPageUrl = "https://git-scm.com/download/win", DefaultInstallPath = @"C:\Program Files\Git" },
    };

    // ── Detection ─────────────────────────────────────────────────────────
    public Task<InstallableSoftware?> DetectAsync(string id)
    {
        // Ids are compared exactly and case-sensitively; an unknown id yields null rather than an
        // exception.
        var sw = BuildCatalog().FirstOrDefault(s => s.Id == id);
        if (sw is null) return Task.FromResult<InstallableSoftware?>(null);
        // Detection can start dism.exe and wait on it synchronously, so the work runs on the
        // thread pool instead of the caller's thread.
        return Task.Run<InstallableSoftware?>(() =>
        {
            // Versions are detected first because the entry-level fallback below reads their
            // State.
            foreach (var v in sw.AvailableVersions)
            {
                var (found, version) = Detect(v.DetectionMethod, v.DetectionKey);
                v.State = found ? InstallState.Installed : InstallState.NotInstalled;
                // When a version is found but its probe reports no version text, such as a
                // directory hit or a registry key without Version, the version's label is used
                // instead. Two versions that share a file path both report Installed when that
                // file exists.
                v.InstalledVersion = found ? version ?? v.Label : null;
                v.InstalledPath = found ? v.DefaultInstallPath : null;
            }
            // An entry with its own detection key is detected by it; otherwise it is installed
            // when any of its versions is.
            if (!string.IsNullOrEmpty(sw.DetectionKey) || sw.IsDismFeature && sw.WinFeatureName != null)
            {
                // The condition above groups as key-present OR (DISM feature AND feature name);
                // with no key, the entry is probed as a Windows feature by its WinFeatureName.
                // Here, unlike per version, a missing version string stays null.
                var (found, version) = sw.DetectionKey is null
                    ? Detect(DetectionMethod.WindowsFeature, sw.WinFeatureName)
                    : Detect(sw.DetectionMethod, sw.DetectionKey);
                sw.State = found ? InstallState.Installed : InstallState.NotInstalled;
                sw.InstalledVersion = found ? version : null;
            }
            else
            {
                // The first installed version in catalog order wins, so for PHP with 8.3 and 8.1
                // present, InstalledVersion comes from 8.3.
                var installed = sw.AvailableVersions.FirstOrDefault(v => v.State == InstallState.Installed);
                sw.State = installed != null ? InstallState.Installed : InstallState.NotInstalled;
                sw.InstalledVersion = installed?.InstalledVersion;
            }
            return sw;
        });
    }

    /// <summary>Returns whether the key is found and the version it reports, if any.</summary>
    private (bool Found, string? Version) Detect(DetectionMethod method, string? key)
    {
        // An empty or whitespace key counts as not found, without touching the disk, registry or
        // services.
        if (string.IsNullOrWhiteSpace(key)) return (false, null);
        try
        {
            switch (method)
            {
                case DetectionMethod.FilePath:
                    // A directory counts as found but carries no version; only an existing file is
                    // asked for its ProductVersion, which may itself be null.
                    if (Directory.Exists(key)) return (true, null);
                    if (!File.Exists(key)) return (false, null);
                    // Works on any OS, unlike the other methods, which return not-found when not
                    // on Windows.
                    return (true, FileVersionInfo.GetVersionInfo(key).ProductVersion);
                case DetectionMethod.Registry:
                    if (!OperatingSystem.IsWindows()) return (false, null);
                    // Opens the key under HKEY_LOCAL_MACHINE; the Version value is preferred,
                    // DisplayVersion is the fallback, and a key with neither counts as found with
                    // no version.
                    using (var rk = Registry.LocalMachine.OpenSubKey(key))
                        return rk is null ? (false, null) : (true, (rk.GetValue("Version") ?? rk.GetValue("DisplayVersion"))?.ToString());
                case DetectionMethod.UninstallRegistry:
                    if (!OperatingSystem.IsWindows()) return (false, null);
                    // Searches the native uninstall list first, then the 32-bit view; the first
                    // subkey whose DisplayName starts with the key wins.
                    foreach (var root in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                    {
                        using var uk = Registry.LocalMachine.OpenSubKey(root);
                        if (uk is null) continue;
                        foreach (var name in uk.GetSubKeyNames())
                        {
                            using var entry = uk.OpenSubKey(name);
                            // The match is a case-insensitive prefix, so a key like "Name 11.4"
                            // also matches "Name 11.4 (x64)"; subkeys without a string DisplayName
                            // are skipped.
                            if (entry?.GetValue("DisplayName") is string dn && dn.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                                return (true, entry.GetValue("DisplayVersion")?.ToString());
                        }
                    }
                    return (false, null);
                case DetectionMethod.ServiceName:
                    if (!OperatingSystem.IsWindows()) return (false, null);
                    // Only existence is checked (name compared case-insensitively), not whether
                    // the service is running, and no version is reported.
                    return (ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, key, StringComparison.OrdinalIgnoreCase)), null);
                case DetectionMethod.WindowsFeature:
                    if (!OperatingSystem.IsWindows()) return (false, null);
                    // Blocks on the async helper with no progress callback; the feature counts as
                    // enabled only when DISM exits with 0 and prints "State : Enabled".
                    var (code, output) = RunAsync("dism.exe", $"/online /get-featureinfo /featurename:{key}", null, CancellationToken.None).GetAwaiter().GetResult();
                    return (code == 0 && output.Contains("State : Enabled", StringComparison.OrdinalIgnoreCase), null);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Detection of {Key} ({Method}) failed", key, method);
        }
        return (false, null);
    }

    // ── Install / uninstall ───────────────────────────────────────────────
    public async Task InstallAsync(string id, IProgress<InstallProgress> progress,
        string? versionLabel = null, string? userDownloadUrl = null, string? localInstallerPath = null,
        string? installDestPath = null, bool silentMode = false, string? extraInstallArgs = null,
        IReadOnlyDictionary<string, string>? installParams = null,
        CancellationToken ct = default)
    {
        // Unlike DetectAsync, an unknown id throws here, since there is nothing to install.
        var sw = BuildCatalog().FirstOrDefault(s => s.Id == id)
            ?? throw new InvalidOperationException($"Unknown software '{id}'.");
        // Version resolution: no label gives null and entry-level URLs and paths; "8.3" matches
        // its listed version; an unlisted label such as "8.2.15" falls back to the entry's custom
        // slot, or to null if it has none.
        var ver = versionLabel is null ? null
            : sw.AvailableVersions.FirstOrDefault(v => v.Label == versionLabel)
              ?? sw.AvailableVersions.FirstOrDefault(v => v.IsCustomVersion);
        void Report(int pct, string line, bool err = false) => progress.Report(new InstallProgress { Percent = pct, Line = line, IsError = err });

        // Windows features need no download: DISM enables them.
        var feature = ver?.DetectionMethod == DetectionMethod.WindowsFeature ? ver.DetectionKey : sw.WinFeatureName;
        // A supplied local installer file overrides the DISM path even for feature entries. A
        // version detected as a Windows feature (for example "3.5" → NetFx3) supplies its own
        // feature name, ahead of the entry's WinFeatureName. /all also enables parent features.
        if ((sw.IsDismFeature || sw.InstallMode == InstallMode.WindowsFeature) && feature != null && string.IsNullOrWhiteSpace(localInstallerPath))
        {
            Report(10, $"Enabling Windows feature {feature}…");
            await RunCheckedAsync("dism.exe", $"/online /enable-feature /featurename:{feature} /all /norestart", Report, ct);
        }
        else
        {
            // Precedence for the installer: local file, then caller URL, then version URL, then
            // entry URL; a missing local file throws before anything runs.
            var file = localInstallerPath;
            if (string.IsNullOrWhiteSpace(file))
            {
                // Only a whitespace check is applied; a blank caller-supplied URL is not skipped
                // in favour of the catalog URLs.
                var url = userDownloadUrl ?? ver?.DirectDownloadUrl ?? sw.DirectDownloadUrl;
                if (string.IsNullOrWhiteSpace(url))
                    throw new InvalidOperationException($"No download URL or installer file for {sw.DisplayName}{(versionLabel is null ? "" : " " + versionLabel)}.");
                file = await DownloadAsync(url, Report, ct);
            }
            else if (!File.Exists(file))
                throw new FileNotFoundException($"Installer file not found: {file}", file);

            // The caller's folder wins over the version's default, then the entry's; only the zip
            // case needs it.
            var dest = installDestPath ?? ver?.DefaultInstallPath ?? sw.DefaultInstallPath;
            // Blank values are dropped, so {PASSWORD:"x", PORT:""} yields PASSWORD="x". Each value
            // is wrapped in double quotes.
            var props = string.Join(" ", (installParams ?? new Dictionary<string, string>())
                .Where(p => !string.IsNullOrWhiteSpace(p.Value)).Select(p => $"{p.Key}=\"{p.Value}\""));
            // The file extension alone picks the install method, so a downloaded name like
            // setup.msi goes to msiexec whatever its content.
            var ext = Path.GetExtension(file).ToLowerInvariant();
            Report(60, $"Installing {sw.DisplayName} from {Path.GetFileName(file)}…");
            switch (ext)
            {
                case ".msi":
                    // Trim only strips the ends; the empty silent, property or extra slots leave
                    // inner double spaces, which msiexec tolerates.
                    await RunCheckedAsync("msiexec.exe",
                        $"/i \"{file}\" {(silentMode ? "/qn /norestart" : "")} {props} {extraInstallArgs}".Trim(), Report, ct);
                    break;
                case ".exe":
                    // The downloaded executable is run directly, and silent mode passes /quiet
                    // /norestart, switches the vendor installer may or may not honour.
                    await RunCheckedAsync(file,
                        $"{(silentMode ? "/quiet /norestart" : "")} {props} {extraInstallArgs}".Trim(), Report, ct);
                    break;
                case ".zip":
                    // Zip installs need a target folder, because they have no installer of their
                    // own to choose one.
                    if (string.IsNullOrWhiteSpace(dest))
                        throw new InvalidOperationException($"No folder to extract {sw.DisplayName} into.");
                    Directory.CreateDirectory(dest);
                    // Existing files are overwritten, so reinstalling a version over its folder
                    // replaces the binaries in place.
                    ZipFile.ExtractToDirectory(file, dest, overwriteFiles: true);
                    Report(90, $"Extracted to {dest}");
                    break;
                default:
                    throw new NotSupportedException($"Unsupported installer type '{ext}' ({Path.GetFileName(file)}).");
            }
        }

        // Reached only when every earlier step succeeded, because any failure throws first; the
        // rules belong to the entry, not to the chosen version.
        await ApplyFirewallRulesAsync(id);
        Report(100, $"{sw.DisplayName} installed.");
    }

    public async Task UninstallAsync(string id, IProgress<InstallProgress> progress, CancellationToken ct = default)
    {
        var sw = BuildCatalog().FirstOrDefault(s => s.Id == id)
            ?? throw new InvalidOperationException($"Unknown software '{id}'.");
        void Report(int pct, string line, bool err = false) => progress.Report(new InstallProgress { Percent = pct, Line = line, IsError = err });

        // DISM feature entries are disabled without /all and without restarting; other entries
        // need an UninstallCommand, which runs through cmd /c.
        if (sw.IsDismFeature && sw.WinFeatureName != null)
            await RunCheckedAsync("dism.exe", $"/online /disable-feature /featurename:{sw.WinFeatureName} /norestart", Report, ct);
        else if (!string.IsNullOrWhiteSpace(sw.UninstallCommand))
            await RunCheckedAsync("cmd.exe", "/c " + sw.UninstallCommand, Report, ct);
        else
            throw new InvalidOperationException($"No uninstall command is known for {sw.DisplayName}; remove it from Windows Settings › Apps.");
        Report(100, $"{sw.DisplayName} uninstalled.");
    }

    public async Task ApplyFirewallRulesAsync(string id)
    {
        var sw = BuildCatalog().FirstOrDefault(s => s.Id == id);
        // Unknown ids and entries without ports are silently skipped.
        if (sw is null || sw.FirewallPorts.Count == 0) return;
        // Makes one inbound TCP allow rule per port, named from the display name and port, such as
        // "SelneVex IIS Web Server TCP 443"; EnsureRulesAsync receives them all at once.
        await _firewall.EnsureRulesAsync(sw.FirewallPorts.Select(port => new FirewallRule
        {
            Name = $"SelneVex {sw.DisplayName} TCP {port}",
            Direction = "Inbound",
            Action = "Allow",
            Port = port,
            Protocol = "TCP",
            Description = $"Opened by the software installer for {sw.DisplayName}"
        }));
    }

    // ── Helpers ───────────────────────────────────────────────────────────
    private static async Task<string> DownloadAsync(string url, Action<int, string, bool> report, CancellationToken ct)
    {
        // Every download goes to one shared temp subfolder, which is created if it is missing.
        var dir = Path.Combine(Path.GetTempPath(), "selnevex-installers");
        Directory.CreateDirectory(dir);
        // The file name is the last path segment of the URL, so a link ending in
        // "/rewrite_amd64_en-US.msi" keeps its .msi extension, which the install switch depends
        // on; a relative URL makes new Uri throw.
        var name = Path.GetFileName(new Uri(url).LocalPath);
        // A URL whose path ends in "/" falls back to installer.exe and is therefore run as an
        // executable; File.Create below replaces any earlier file of the same name.
        var file = Path.Combine(dir, string.IsNullOrWhiteSpace(name) ? "installer.exe" : name);
        report(5, $"Downloading {url}…", false);
        // Reading the headers first lets the body stream in chunks instead of buffering a large
        // installer in memory; error status codes throw before any file is written.
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // ContentLength is null when the server sends no length; the percentage below then stays
        // at a flat 30.
        var total = resp.Content.Headers.ContentLength;
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(file);
        var buffer = new byte[81920];
        long done = 0;
        int read, lastPct = -1;
        while ((read = await src.ReadAsync(buffer, ct)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            // Download progress fills 5–55 %.
            var pct = total > 0 ? 5 + (int)(50 * done / total.Value) : 30;
            // Example: total 200 MB, 100 MB done → 5 + 50·100/200 = 30 %. Reporting only on a
            // change keeps per-chunk calls from flooding the progress sink; the MB figure is
            // rounded down.
            if (pct != lastPct) { lastPct = pct; report(pct, $"Downloaded {done / 1048576} MB", false); }
        }
        return file;
    }

    private static async Task RunCheckedAsync(string file, string args, Action<int, string, bool> report, CancellationToken ct)
    {
        // Shares RunAsync's progress reporting; only the exit code decides success.
        var (code, output) = await RunAsync(file, args, report, ct);
        // 3010: success, reboot required.
        if (code != 0 && code != 3010)
            throw new InvalidOperationException($"{Path.GetFileName(file)} exited with code {code}. {output.Trim().Split('\n').LastOrDefault()}");
    }

    private static async Task<(int Code, string Output)> RunAsync(string file, string args, Action<int, string, bool>? report, CancellationToken ct)
    {
        // Redirecting both streams needs UseShellExecute false; no window is shown.
        var psi = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
        };
        Process proc;
        try
        {
            // Start can return null without throwing, and a missing executable raises
            // Win32Exception; both become InvalidOperationException so callers catch one type.
            proc = Process.Start(psi) ?? throw new InvalidOperationException($"Could not start {file}.");
        }
        catch (Win32Exception ex)
        {
            throw new InvalidOperationException($"Could not start {file}: {ex.Message}", ex);
        }
        using (proc)
        {
            var output = new System.Text.StringBuilder();
            // Both streams feed one buffer and each line is also reported at 70 %; stderr lines
            // carry the error flag. The final null event marks the end of a stream and is ignored.
            proc.OutputDataReceived += (_, e) => { if (e.Data is null) return; output.AppendLine(e.Data); report?.Invoke(70, e.Data, false); };
            proc.ErrorDataReceived += (_, e) => { if (e.Data is null) return; output.AppendLine(e.Data); report?.Invoke(70, e.Data, true); };
            // Reading starts only after both handlers are attached, so no early lines are missed.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            // When cancelled, the process and all of its child processes are killed and the
            // cancellation is rethrown; a failed kill is ignored so the original cancellation
            // still surfaces.
            try { await proc.WaitForExitAsync(ct); }
            catch (OperationCanceledException) { try { proc.Kill(true); } catch { } throw; }
            // The exit code is read only after the wait completes; the buffer holds the lines
            // captured by the handlers in arrival order.
            return (proc.ExitCode, output.ToString());
        }
    }
}
