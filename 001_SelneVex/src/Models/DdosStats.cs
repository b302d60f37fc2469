namespace SelneVex.Models;

/// <summary>
/// Snapshot of the DDoS protection counters.
/// </summary>
public class DdosStats
{
    public bool Enabled { get; set; }
    public int TrackedIps { get; set; }
    public int CurrentlyThrottled { get; set; }
    public long TotalThrottledRequests { get; set; }
    public long TotalBlocks { get; set; }
    public DateTime? LastEventUtc { get; set; }
}
