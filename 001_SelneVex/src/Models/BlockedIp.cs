namespace SelneVex.Models;

/// <summary>
/// An IP address or CIDR range refused by the panel; a null ExpiresAt blocks permanently.
/// </summary>
public class BlockedIp
{
    public int Id { get; set; }
    public string IpAddress { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public DateTime BlockedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsActive { get; set; }
}
