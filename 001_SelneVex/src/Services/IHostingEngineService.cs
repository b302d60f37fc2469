using Microsoft.Web.Administration;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Holds per-domain runtime and app-pool settings for IIS sites.
/// </summary>
public interface IHostingEngineService
{
    Task<HostingEngineConfig> GetConfigAsync(int domainId);
    Task SaveConfigAsync(HostingEngineConfig cfg);
    /// <summary>
    /// Recycles the pool picked by site name, not by domain id.
    /// </summary>
    Task RecycleAppPoolAsync(string siteName);

    // Installed ASP.NET Core runtimes
    Task<List<string>> GetDotNetCoreRuntimesAsync();

    // Installed Node.js runtimes
    Task<List<NodeRuntime>> GetNodeVersionsAsync();

    // App-pool operational settings
    Task<AppPoolSettings> GetAppPoolSettingsAsync(int domainId);
    /// <summary>
    /// Writes the settings onto the domain's live app pool.
    /// </summary>
    Task ApplyAppPoolSettingsAsync(int domainId, AppPoolSettings settings);

    /// <summary>
    /// Runs the dependency installer for the domain's runtime and returns its combined
    /// output.
    /// </summary>
    Task<string> InstallDependenciesAsync(int domainId);
}
