namespace SelneVex.Models;

/// <summary>
/// A firewall rule stored in the panel and applied to the OS firewall.
/// </summary>
public class FirewallRule
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Direction { get; set; } = "Inbound";
    public string Action { get; set; } = "Block";
    public string? IpOrCidr { get; set; }
    public int? Port { get; set; }
    public string Protocol { get; set; } = "Any";
    public string? Description { get; set; }
    public bool IsEnabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
