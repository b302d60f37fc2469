namespace SelneVex.Models;

/// <summary>
/// Git repository deployed into a domain; secrets are stored encrypted.
/// </summary>
public class GitDeployConfig
{
    public int Id { get; set; }
    public int DomainId { get; set; }
    public Domain? Domain { get; set; }
    public string? OwnerId { get; set; }
    public string RepoUrl { get; set; } = string.Empty;
    public string Branch { get; set; } = "main";
    /// <summary>Relative to the domain's document root; empty deploys into the root itself.</summary>
    public string? DeployPath { get; set; }
    public string? GitUsername { get; set; }
    public string? GitPatEncrypted { get; set; }
    public string? SshKeyEncrypted { get; set; }
    public string? WebhookSecret { get; set; }
    public bool AutoDeploy { get; set; }
    public ICollection<DeployLog> DeployLogs { get; set; } = new List<DeployLog>();
}
