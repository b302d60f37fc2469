namespace SelneVex.Models;

/// <summary>
/// A scheduled command, run through a Task Scheduler task named after its id.
/// </summary>
public class CronJob
{
    public int Id { get; set; }
    public string OwnerId { get; set; } = string.Empty;
    public int? DomainId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string CronExpression { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public string? TaskSchedulerPath { get; set; }
    public DateTime? LastRunAt { get; set; }
    public string? LastStatus { get; set; }
    /// <summary>Not stored meaningfully: refreshed from Task Scheduler when jobs are listed.</summary>
    public DateTime? NextRunAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
