namespace SelneVex.Models;

/// <summary>
/// Host TCP/IP hardening values as read from the registry.
/// </summary>
public class KernelHardeningStatus
{
    /// <summary>True only when every recommended value is applied.</summary>
    public bool Hardened { get; set; }
    public string? Error { get; set; }
    /// <summary>Value name to current value, in read order.</summary>
    public Dictionary<string, string> Values { get; set; } = new();
}
