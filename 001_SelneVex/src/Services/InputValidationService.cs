using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace SelneVex.Services;

/// <summary>
/// Allow-list checks for names, hosts and URLs that reach SQL, shell commands or outbound requests.
/// </summary>
public class InputValidationService
{
    // Same rule as the create-database dialog: 1 to 64 ASCII letters, digits or underscores.
    private static readonly Regex DatabaseNameRegex = new(@"^[A-Za-z0-9_]{1,64}$", RegexOptions.Compiled);

    // Same rule as the FTP/Mongo dialogs: 3 to 32 ASCII letters, digits, '_' or '-'.
    private static readonly Regex UsernameRegex = new(@"^[A-Za-z0-9_\-]{3,32}$", RegexOptions.Compiled);

    // MySQL account host part: host names, IPv4/IPv6 literals, '%' and '_' wildcards, netmask '/'.
    private static readonly Regex MySqlHostRegex = new(@"^[A-Za-z0-9.\-_%:/]{1,255}$", RegexOptions.Compiled);

    private static readonly Regex DomainLabelRegex = new(@"^[a-z0-9]([a-z0-9\-]{0,61}[a-z0-9])?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // scp-like Git address: user@host:path, e.g. git@github.com:org/repo.git
    private static readonly Regex ScpGitUrlRegex = new(@"^[A-Za-z0-9_.\-]+@([A-Za-z0-9.\-]+):[A-Za-z0-9_.\-/~]+$",
        RegexOptions.Compiled);

    // Shell metacharacters rejected in cron commands, as the cron error message lists them, plus line breaks.
    private static readonly char[] CronForbiddenChars = [';', '|', '`', '$', '(', ')', '>', '<', '&', '\n', '\r', '\0'];

    public bool IsValidDatabaseName(string? name)
        => !string.IsNullOrEmpty(name) && DatabaseNameRegex.IsMatch(name);

    public bool IsValidUsername(string? username)
        => !string.IsNullOrEmpty(username) && UsernameRegex.IsMatch(username);

    public bool IsValidMySqlHost(string? host)
        => !string.IsNullOrEmpty(host) && MySqlHostRegex.IsMatch(host);

    /// <summary>
    /// At least two labels of letters, digits and inner hyphens; 253 characters at most.
    /// </summary>
    public bool IsValidDomainName(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain) || domain.Length > 253) return false;
        var labels = domain.Split('.');
        if (labels.Length < 2) return false;
        if (!labels.All(DomainLabelRegex.IsMatch)) return false;
        // The top-level label is never all digits, so a bare IPv4 address is not a domain.
        return !labels[^1].All(char.IsDigit);
    }

    public bool IsValidIpOrCidr(string? value) => IpUtils.IsValidIpOrCidr(value);

    /// <summary>
    /// https://, ssh:// or user@host:path to a public host; file paths, file:// and other schemes are refused.
    /// </summary>
    public bool IsValidGitUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || url.Length > 2048) return false;
        if (url.Any(char.IsWhiteSpace) || url.Any(char.IsControl)) return false;
        // A leading '-' could be read as an option by git tooling.
        if (url.StartsWith('-')) return false;

        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != "ssh") return false;
            return IsPublicHost(uri.Host);
        }

        var m = ScpGitUrlRegex.Match(url);
        return m.Success && IsPublicHost(m.Groups[1].Value);
    }

    /// <summary>
    /// HTTPS only, with no localhost, loopback, link-local or RFC1918 target.
    /// </summary>
    public bool IsValidWebhookUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps) return false;
        if (!string.IsNullOrEmpty(uri.UserInfo)) return false;
        return IsPublicHost(uri.Host);
    }

    public bool IsValidCronCommand(string? command)
        => !string.IsNullOrWhiteSpace(command) && command.IndexOfAny(CronForbiddenChars) < 0;

    /// <summary>
    /// False for localhost names and for literal addresses that are loopback, private, link-local or unspecified.
    /// </summary>
    private static bool IsPublicHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        host = host.Trim('[', ']').TrimEnd('.').ToLowerInvariant();
        if (host == "localhost" || host.EndsWith(".localhost") || host.EndsWith(".local") || host.EndsWith(".internal"))
            return false;

        // A single-label name such as "intranet" resolves inside the local network.
        if (!IPAddress.TryParse(host, out var ip))
            return host.Contains('.');

        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return false;
        if (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) || ip.Equals(IPAddress.None)) return false;

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            return !(b[0] == 10
                || b[0] == 0
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                || b[0] >= 224);
        }

        // IPv6: link-local, site-local, unique local (fc00::/7) and multicast are not public.
        if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast) return false;
        var first = ip.GetAddressBytes()[0];
        return (first & 0xFE) != 0xFC;
    }
}
