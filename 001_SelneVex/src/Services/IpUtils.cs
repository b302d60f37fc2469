using System.Net;
using System.Net.Sockets;

namespace SelneVex.Services;

/// <summary>
/// Central helpers for normalizing and matching client IP addresses.
/// The same client can show up as IPv4 (<c>192.0.2.1</c>) or as an IPv4-mapped
/// IPv6 address (<c>::ffff:192.0.2.1</c>) depending on the transport; these
/// helpers treat both forms as the same address.
/// </summary>
public static class IpUtils
{
    /// <summary>
    /// Canonical representation: IPv4-mapped IPv6 (<c>::ffff:a.b.c.d</c>) is
    /// collapsed into the plain IPv4 dotted-quad. Returns an empty string if null.
    /// </summary>
    public static string Canonical(IPAddress? ip)
    {
        if (ip == null) return "";
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return ip.ToString();
    }

    /// <summary>
    /// Stable key for the per-IP rate limit: collapses IPv6 privacy addresses
    /// within a /64 to a single bucket so the limit can't be bypassed by rotating
    /// the source address within the network.
    /// </summary>
    public static string RateKey(IPAddress? ip)
    {
        if (ip == null) return "";
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        // IPv4 clients, including mapped ones collapsed above, get one bucket per address; only
        // IPv6 is widened to a /64.
        if (ip.AddressFamily == AddressFamily.InterNetwork) return ip.ToString();
        var bytes = ip.GetAddressBytes();
        // Zeroing bytes 8 to 15 keeps only the first 64 bits, so 2001:db8:1:2:aaaa::1 and
        // 2001:db8:1:2:bbbb::9 both give "2001:db8:1:2::/64".
        for (int i = 8; i < bytes.Length; i++) bytes[i] = 0;
        return new IPAddress(bytes) + "/64";
    }

    /// <summary>
    /// Does <paramref name="clientIp"/> match an allowlist entry? Supports plain
    /// IPs (IPv4 / IPv6, with mapped↔plain normalization) and CIDR notation
    /// (<c>192.0.2.0/24</c>, <c>2001:db8::/32</c>). If <paramref name="clientIp"/>
    /// isn't recognizable as an IP, a legacy exact-string match applies.
    /// </summary>
    public static bool Matches(string? clientIp, string? entry)
    {
        if (string.IsNullOrWhiteSpace(clientIp) || string.IsNullOrWhiteSpace(entry)) return false;

        // A client value that doesn't parse as an IP falls back to a case-insensitive exact
        // comparison with the trimmed entry, so CIDR entries never match it.
        if (!IPAddress.TryParse(clientIp, out var clientIpAddr))
            return string.Equals(clientIp.Trim(), entry.Trim(), StringComparison.OrdinalIgnoreCase);
        if (clientIpAddr.IsIPv4MappedToIPv6) clientIpAddr = clientIpAddr.MapToIPv4();
        entry = entry.Trim();

        var slash = entry.IndexOf('/');
        if (slash < 0)
        {
            if (!IPAddress.TryParse(entry, out var entryIp)) return false;
            if (entryIp.IsIPv4MappedToIPv6) entryIp = entryIp.MapToIPv4();
            return entryIp.Equals(clientIpAddr);
        }

        var prefixStr = entry[..slash];
        if (!int.TryParse(entry[(slash + 1)..], out var prefix)) return false;
        if (!IPAddress.TryParse(prefixStr, out var networkIp)) return false;
        if (networkIp.IsIPv4MappedToIPv6) networkIp = networkIp.MapToIPv4();
        // An IPv4 range never matches an IPv6 client and vice versa; without this check the byte
        // arrays would differ in length.
        if (networkIp.AddressFamily != clientIpAddr.AddressFamily) return false;

        int maxPrefix = clientIpAddr.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        // A prefix outside 0..32 or 0..128 makes the entry match nothing rather than throw.
        if (prefix < 0 || prefix > maxPrefix) return false;

        return InSamePrefix(clientIpAddr.GetAddressBytes(), networkIp.GetAddressBytes(), prefix);
    }

    /// <summary>
    /// Checks whether <paramref name="clientIp"/> matches any entry in the list
    /// (either a plain IP or a CIDR network). Empty or null lists return false.
    /// </summary>
    public static bool MatchesAny(string? clientIp, IEnumerable<string>? entries)
    {
        if (entries == null) return false;
        foreach (var entry in entries)
        {
            if (Matches(clientIp, entry)) return true;
        }
        return false;
    }

    /// <summary>
    /// Subnet/network key for sharing block/failure counters: IPv4 → /24, IPv6 → /64.
    /// A wayward actor rotating addresses within their own network then shares one
    /// counter bucket instead of one per IP.
    /// </summary>
    public static string? SubnetKey(string? ip)
    {
        if (!IPAddress.TryParse(ip, out var addr)) return null;
        if (addr.IsIPv4MappedToIPv6) addr = addr.MapToIPv4();
        var bytes = addr.GetAddressBytes();
        if (addr.AddressFamily == AddressFamily.InterNetwork)
        {
            bytes[3] = 0;
            return new IPAddress(bytes).ToString() + "/24";
        }
        for (int i = 8; i < bytes.Length; i++) bytes[i] = 0;
        return new IPAddress(bytes).ToString() + "/64";
    }

    /// <summary>
    /// Validates a single IP or CIDR range string, so an entry that would
    /// never match isn't silently stored.
    /// </summary>
    public static bool IsValidIpOrCidr(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        value = value.Trim();
        var slash = value.IndexOf('/');
        if (slash < 0) return IPAddress.TryParse(value, out _);
        if (!IPAddress.TryParse(value[..slash], out var addr)) return false;
        if (!int.TryParse(value[(slash + 1)..], out var prefix)) return false;
        int maxPrefix = addr.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        return prefix >= 0 && prefix <= maxPrefix;
    }

    /// <summary>
    /// CIDR range (inclusive start/end) as addresses. Returns null if the input
    /// isn't a well-formed CIDR. The first element is the start, the second the end.
    /// </summary>
    public static (IPAddress Start, IPAddress End)? CidrRange(string? cidr)
    {
        if (string.IsNullOrWhiteSpace(cidr)) return null;
        var slash = cidr.IndexOf('/');
        if (slash < 0) return null;
        if (!IPAddress.TryParse(cidr[..slash], out var addr)) return null;
        if (!int.TryParse(cidr[(slash + 1)..], out var prefix)) return null;

        var bits = addr.GetAddressBytes();
        int totalBits = bits.Length * 8;
        // A /0 gives the whole address space; a full-length prefix gives start equal to end.
        if (prefix < 0 || prefix > totalBits) return null;

        var start = (byte[])bits.Clone();
        var end = (byte[])bits.Clone();
        for (int bit = prefix; bit < totalBits; bit++)
        {
            int byteIndex = bit / 8;
            // Bits count from the most significant end of each byte: bit 20 is byte 2, mask 0x08.
            int bitMask = 1 << (7 - (bit % 8));
            start[byteIndex] = (byte)(start[byteIndex] & ~bitMask);
            end[byteIndex] = (byte)(end[byteIndex] | bitMask);
        }
        return (new IPAddress(start), new IPAddress(end));
    }

    private static bool InSamePrefix(byte[] a, byte[] b, int prefix)
    {
        // Different lengths mean different address families, which never share a prefix.
        if (a.Length != b.Length) return false;
        int wholeBytes = prefix / 8;
        int remainingBits = prefix % 8;
        for (int i = 0; i < wholeBytes; i++)
        {
            if (a[i] != b[i]) return false;
        }
        if (remainingBits > 0)
        {
            // For prefix 20 this compares two whole bytes, then the top 4 bits of byte 2 under
            // mask 0xF0.
            int mask = (0xFF << (8 - remainingBits)) & 0xFF;
            if ((a[wholeBytes] & mask) != (b[wholeBytes] & mask)) return false;
        }
        return true;
    }
}
