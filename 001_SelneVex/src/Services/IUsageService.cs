/*
 * Declares usage snapshots and per-domain disk and bandwidth queries, with results in megabytes.
 */
namespace SelneVex.Services;

public interface IUsageService
{
    Task TakeSnapshotAsync();
    Task<long> GetDomainDiskUsageMbAsync(int domainId);
    /// <summary>
    /// Bandwidth is totalled over the from to window.
    /// </summary>
    Task<long> GetDomainBandwidthMbAsync(int domainId, DateTime from, DateTime to);
    Task<bool> IsBandwidthLoggingEnabledAsync(int domainId);
}
