namespace SelneVex.Models;

/// <summary>
/// One git deploy run; Status is Running, Success or Failed.
/// </summary>
public class DeployLog
{
    public int Id { get; set; }
    public int GitDeployConfigId { get; set; }
    public string Branch { get; set; } = string.Empty;
    public string? CommitHash { get; set; }
    public string TriggeredBy { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Log { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}
