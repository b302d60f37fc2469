using Microsoft.Web.Administration;

namespace SelneVex.Services;

/// <summary>
/// Keeps the "SelneVex-Proxy" IIS site, which forwards a domain to the panel on 127.0.0.1
/// through ARR and URL Rewrite. Its document root is Panel:ProxyRootPath (default
/// "../proxy-root" beside the app), where ACME challenge files are also served from.
/// </summary>
public class PanelProxyService : IPanelProxyService
{
    private const string SiteName = "SelneVex-Proxy";
    private const string PoolName = "SelneVex-Proxy";

    private readonly IConfiguration _config;

    public PanelProxyService(IConfiguration config)
    {
        _config = config;
    }

    /// <summary>
    /// Never throws: when IIS cannot be read, the status reports no site and no ARR.
    /// </summary>
    public ProxyStatus GetStatus()
    {
        var status = new ProxyStatus();
        try
        {
            using var sm = new ServerManager();
            status.ArrInstalled = IsArrInstalled(sm);

            var site = sm.Sites[SiteName];
            if (site == null) return status;

            status.SiteExists = true;
            try { status.IsRunning = site.State == ObjectState.Started; }
            catch { status.IsRunning = false; }
            status.PhysicalPath = site.Applications["/"]?.VirtualDirectories["/"]?.PhysicalPath;

            // The first HTTP binding carries the panel domain; temporary ACME bindings are added
            // after it.
            var http = site.Bindings.FirstOrDefault(b => b.Protocol == "http" && !string.IsNullOrEmpty(b.Host));
            var https = site.Bindings.FirstOrDefault(b => b.Protocol == "https");
            var host = http?.Host ?? https?.Host;
            status.BoundDomain = string.IsNullOrEmpty(host) ? null : host;

            status.HasHttps = https != null;
            var hash = https?.CertificateHash;
            status.SslThumbprint = hash is { Length: > 0 } ? Convert.ToHexString(hash) : null;
        }
        catch
        {
            // IIS not available — report what was gathered so far.
        }
        return status;
    }

    public async Task CreateOrUpdateAsync(string domain, int panelPort, string? sslThumbprint = null)
    {
        domain = (domain ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(domain) || Uri.CheckHostName(domain) != UriHostNameType.Dns)
            throw new ArgumentException($"'{domain}' is not a valid domain name.", nameof(domain));
        if (panelPort is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(panelPort), "The panel port must be between 1 and 65535.");

        // Colons and spaces are stripped so a thumbprint pasted in grouped form also parses.
        byte[]? hashBytes = string.IsNullOrWhiteSpace(sslThumbprint)
            ? null
            : Convert.FromHexString(sslThumbprint.Replace(":", "").Replace(" ", ""));

        var rootPath = GetProxyRootPath();
        Directory.CreateDirectory(rootPath);
        await File.WriteAllTextAsync(Path.Combine(rootPath, "web.config"), BuildWebConfig(panelPort));

        using (var sm = new ServerManager())
        {
            if (!IsArrInstalled(sm))
                throw new InvalidOperationException(
                    "IIS Application Request Routing (ARR) and URL Rewrite must be installed to create the proxy site.");

            // ARR forwards with the original Host header so the panel sees the public domain.
            var proxySection = sm.GetApplicationHostConfiguration().GetSection("system.webServer/proxy");
            proxySection["enabled"] = true;
            proxySection["preserveHostHeader"] = true;

            // The pool runs no managed code: the site only rewrites requests to the panel.
            var pool = sm.ApplicationPools[PoolName] ?? sm.ApplicationPools.Add(PoolName);
            pool.ManagedRuntimeVersion = "";
            pool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
            pool.AutoStart = true;

            var site = sm.Sites[SiteName];
            if (site == null)
            {
                site = sm.Sites.Add(SiteName, "http", $"*:80:{domain}", rootPath);
            }
            else
            {
                // Calling again replaces every binding, so a changed domain or a dropped
                // certificate leaves nothing stale behind.
                foreach (var b in site.Bindings.ToList())
                    site.Bindings.Remove(b);
                site.Bindings.Add($"*:80:{domain}", "http");
                site.Applications["/"].VirtualDirectories["/"].PhysicalPath = rootPath;
            }
            site.ApplicationDefaults.ApplicationPoolName = PoolName;

            if (hashBytes != null)
                site.Bindings.Add($"*:443:{domain}", hashBytes, "My", SslFlags.Sni);

            sm.CommitChanges();
        }

        try
        {
            using var sm = new ServerManager();
            var site = sm.Sites[SiteName];
            if (site != null && site.State != ObjectState.Started) { site.Start(); sm.CommitChanges(); }
        }
        catch
        {
            // A site that cannot start (for example port 80 in use) shows as stopped in GetStatus.
        }
    }

    /// <summary>
    /// Deletes the site and its pool; the proxy-root folder is left in place.
    /// </summary>
    public Task RemoveAsync()
    {
        using var sm = new ServerManager();
        var site = sm.Sites[SiteName];
        if (site != null) sm.Sites.Remove(site);
        var pool = sm.ApplicationPools[PoolName];
        if (pool != null) sm.ApplicationPools.Remove(pool);
        sm.CommitChanges();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same setting and default as AcmeService, so challenge files land in this site's root.
    /// </summary>
    private string GetProxyRootPath()
    {
        var path = _config["Panel:ProxyRootPath"];
        return string.IsNullOrWhiteSpace(path)
            ? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "proxy-root"))
            : path;
    }

    /// <summary>
    /// ARR registers the system.webServer/proxy section; reading it fails when ARR is missing.
    /// </summary>
    private static bool IsArrInstalled(ServerManager sm)
    {
        try
        {
            sm.GetApplicationHostConfiguration().GetSection("system.webServer/proxy");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rewrites everything to the panel except ACME challenge files, which are served from disk.
    /// </summary>
    private static string BuildWebConfig(int panelPort) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
        "<configuration>\n" +
        "  <system.webServer>\n" +
        "    <rewrite>\n" +
        "      <rules>\n" +
        "        <rule name=\"SelneVex-AcmeChallenge\" stopProcessing=\"true\">\n" +
        "          <match url=\"^\\.well-known/acme-challenge/.*\" />\n" +
        "          <action type=\"None\" />\n" +
        "        </rule>\n" +
        "        <rule name=\"SelneVex-Proxy\" stopProcessing=\"true\">\n" +
        "          <match url=\"(.*)\" />\n" +
        $"          <action type=\"Rewrite\" url=\"http://127.0.0.1:{panelPort}/{{R:1}}\" />\n" +
        "        </rule>\n" +
        "      </rules>\n" +
        "    </rewrite>\n" +
        "    <staticContent>\n" +
        "      <remove fileExtension=\".\" />\n" +
        "      <mimeMap fileExtension=\".\" mimeType=\"text/plain\" />\n" +
        "    </staticContent>\n" +
        "    <security>\n" +
        "      <requestFiltering>\n" +
        "        <hiddenSegments>\n" +
        "          <remove segment=\".well-known\" />\n" +
        "        </hiddenSegments>\n" +
        "      </requestFiltering>\n" +
        "    </security>\n" +
        "  </system.webServer>\n" +
        "</configuration>\n";
}
