namespace SelneVex.Models;

/// <summary>
/// Snapshot of the service-flood protection counters.
/// </summary>
public class ServiceFloodStats
{
    public int SmtpTrackedIps { get; set; }
    public int FtpTrackedIps { get; set; }
    public long TotalSmtpBlocks { get; set; }
    public long TotalFtpBlocks { get; set; }
    public double DnsQueriesPerSecond { get; set; }
    public bool DnsOverThreshold { get; set; }
    public bool DnsAvailable { get; set; }
    public string? SmtpLogDir { get; set; }
    public DateTime? LastEventUtc { get; set; }
}
