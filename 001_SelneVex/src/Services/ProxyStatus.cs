namespace SelneVex.Services;

/// <summary>
/// Current state of a site's reverse-proxy binding.
/// </summary>
public class ProxyStatus
{
    public bool SiteExists { get; set; }

    public bool IsRunning { get; set; }

    /// <summary>
    /// Domain bound to the site, null when there is none.
    /// </summary>
    public string? BoundDomain { get; set; }

    public string? PhysicalPath { get; set; }

    public bool ArrInstalled { get; set; }

    public bool HasHttps { get; set; }

    /// <summary>
    /// Certificate thumbprint of the HTTPS binding, null when HasHttps is false.
    /// </summary>
    public string? SslThumbprint { get; set; }
}
