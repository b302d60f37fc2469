namespace SelneVex.Models;

/// <summary>
/// Ownership record of a database login; Username plus Host identify it, and "" is a host.
/// </summary>
public class HostedDatabaseUser
{
    public int Id { get; set; }
    public string Engine { get; set; } = string.Empty;
    public string InstanceId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public string? OwnerId { get; set; }
    public string? ResellerId { get; set; }
    public DateTime CreatedAt { get; set; }
}
