namespace SelneVex.Models;

/// <summary>
/// Ownership record of a database created on a server instance; Engine is one of DbEngines.
/// </summary>
public class HostedDatabase
{
    public int Id { get; set; }
    public string Engine { get; set; } = string.Empty;
    public string InstanceId { get; set; } = string.Empty;
    public string DbName { get; set; } = string.Empty;
    public string? OwnerId { get; set; }
    public string? ResellerId { get; set; }
    public int? DomainId { get; set; }
    /// <summary>Scoped login used by the database editor; the password is stored encrypted.</summary>
    public string? EditorLoginUser { get; set; }
    public string? EditorLoginPasswordEncrypted { get; set; }
    public DateTime CreatedAt { get; set; }
}
