namespace SelneVex.Models;

/// <summary>
/// Disk and bandwidth use of one domain at one point in time, in whole megabytes.
/// </summary>
public class UsageSnapshot
{
    public int Id { get; set; }
    public int DomainId { get; set; }
    public DateTime Timestamp { get; set; }
    public long DiskUsedMb { get; set; }
    public long BandwidthMb { get; set; }
}
