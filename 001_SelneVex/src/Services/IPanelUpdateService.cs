using System.IO.Compression;
using Microsoft.Extensions.Logging;

namespace SelneVex.Services;

/// <summary>
/// Backups kept by updates are what RollbackAsync restores.
/// </summary>
public interface IPanelUpdateService
{
    /// <summary>Download zip from URL, apply it, return result.</summary>
    Task<PanelUpdateResult> DeployFromUrlAsync(string zipUrl, bool dryRun, Action<string> onProgress, CancellationToken ct = default);

    /// <summary>List available rollback backups.</summary>
    List<PanelBackupInfo> GetAvailableBackups();

    /// <summary>Restore files from a backup folder.</summary>
    Task<PanelUpdateResult> RollbackAsync(string backupFolderName, Action<string> onProgress, CancellationToken ct = default);
}
