/*
 * Declares catalog reads, detection, install, uninstall and firewall setup for installable
 * software, each addressed by a string id. Install and uninstall report through IProgress and
 * accept a CancellationToken.
 */
using SelneVex.Models;

namespace SelneVex.Services;

public interface ISoftwareInstallerService
{
    /// <summary>
    /// The synchronous catalog read returns a read-only list, while GetCatalogAsync returns a
    /// mutable List.
    /// </summary>
    IReadOnlyList<InstallableSoftware> GetCatalog();
    Task<List<InstallableSoftware>> GetCatalogAsync();
    Task<InstallableSoftware?> DetectAsync(string id);
    /// <summary>
    /// Every argument after progress has a default, so callers usually pass by name only the
    /// options they need.
    /// </summary>
    Task InstallAsync(string id, IProgress<Models.InstallProgress> progress,
        string? versionLabel = null, string? userDownloadUrl = null, string? localInstallerPath = null,
        string? installDestPath = null, bool silentMode = false, string? extraInstallArgs = null,
        IReadOnlyDictionary<string, string>? installParams = null,
        CancellationToken ct = default);
    Task UninstallAsync(string id, IProgress<Models.InstallProgress> progress, CancellationToken ct = default);
    Task ApplyFirewallRulesAsync(string id);
}
