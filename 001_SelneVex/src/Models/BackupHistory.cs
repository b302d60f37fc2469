namespace SelneVex.Models;

/// <summary>
/// One run of a backup job; Status is Running, Success or Failed.
/// </summary>
public class BackupHistory
{
    public Guid Id { get; set; }
    public int BackupJobId { get; set; }
    public BackupJob? BackupJob { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string? FilePath { get; set; }
    public string? ErrorMessage { get; set; }
}
