/*
 * Declares flood-protection settings read and update, statistics, top offenders and a self-test.
 */
using SelneVex.Models;

namespace SelneVex.Services;

public interface IServiceFloodProtectionService
{
    ServiceFloodSettings GetSettings();
    /// <summary>
    /// userId is nullable and may be omitted.
    /// </summary>
    Task UpdateSettingsAsync(ServiceFloodSettings settings, string? userId);
    ServiceFloodStats GetStats();
    IReadOnlyList<ServiceFloodStat> GetTopOffenders(int count);
    Models.DdosSelfTestResult RunSelfTest();
}
