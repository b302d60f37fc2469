using SelneVex.Models;
using SelneVex.Data;

namespace SelneVex.Services;

/// <summary>
/// Works per request: BeginRequest decides, RecordResponse feeds in the status code, and EndRequest
/// closes it.
/// </summary>
public interface IDdosProtectionService
{
    /// <summary>
    /// Each BeginRequest should be paired with EndRequest for the same IP, so per-IP state stays
    /// balanced.
    /// </summary>
    DdosDecision BeginRequest(string ip, string path);
    void RecordResponse(string ip, int statusCode);
    void EndRequest(string ip);

    DdosSettings GetSettings();
    Task UpdateSettingsAsync(DdosSettings settings, string userId);

    DdosStats GetStats();
    /// <summary>
    /// count caps how many of the busiest IPs are returned.
    /// </summary>
    IReadOnlyList<DdosLiveStat> GetTopTalkers(int count);

    Task ManualBlockAsync(string ip, string reason, string userId);
    /// <summary>
    /// Drops the IP's in-memory state, so a block released in the database is not kept here.
    /// </summary>
    void ReleaseBlock(string ip);
    DdosSelfTestResult RunSelfTest();
    /// <summary>
    /// Exempt IPs are never blocked by this service.
    /// </summary>
    bool IsExempt(string ip);
}
