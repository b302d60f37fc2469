/*
 * Downloads a release zip, checks it, backs up the install folder and writes the package's files
 * over it, and can later copy a chosen backup back. DeployFromUrlAsync saves the zip to a temp
 * file and maps each entry to a path inside the install folder. It fails before any change if an
 * entry would land outside that folder or the marker DLL is missing, and a dry run stops there.
 * Deploy and rollback both write each file through a ".new" copy and Replace, skip IsProtected
 * names, and report each step to the result log and the callback.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging;

namespace SelneVex.Services;

/// <summary>
/// Self-update from a release zip: the install folder is copied to a timestamped backup beside it
/// first, then the zip's files are written over it. appsettings*.json are never overwritten.
/// </summary>
public class PanelUpdateService : IPanelUpdateService
{
    private const string BackupPrefix = "backup_";
    private const string MarkerFile = "SelneVex.dll";

    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<PanelUpdateService> _log;
    private readonly string _installDir;
    private readonly string _backupRoot;

    public PanelUpdateService(IHttpClientFactory httpFactory, ILogger<PanelUpdateService> log)
    {
        _httpFactory = httpFactory;
        _log = log;
        // The trailing separator is trimmed so later "_installDir + separator" prefix tests hold
        // and the parent is found. For example, "C:\panel\app\" gives install "C:\panel\app" and
        // backup root "C:\panel\app-backups".
        _installDir = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var parent = Path.GetDirectoryName(_installDir) ?? _installDir;
        _backupRoot = Path.Combine(parent, Path.GetFileName(_installDir) + "-backups");
    }

    public async Task<PanelUpdateResult> DeployFromUrlAsync(string zipUrl, bool dryRun, Action<string> onProgress, CancellationToken ct = default)
    {
        var result = new PanelUpdateResult();
        // Each step goes both to the returned log and to the optional callback.
        void Step(string msg) { result.Log.Add(msg); onProgress?.Invoke(msg); }

        if (!Uri.TryCreate(zipUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return Fail(result, "The update URL must be an absolute http(s) URL.");

        var tempZip = Path.Combine(Path.GetTempPath(), $"selnevex-update-{Guid.NewGuid():N}.zip");
        try
        {
            Step($"Downloading {uri}...");
            var http = _httpFactory.CreateClient("panel-update");
            // Completing on headers lets the body stream straight to the temp file instead of
            // being buffered in memory.
            using (var resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!resp.IsSuccessStatusCode)
                    return Fail(result, $"Download failed: HTTP {(int)resp.StatusCode}.");
                await using var src = await resp.Content.ReadAsStreamAsync(ct);
                await using var dst = File.Create(tempZip);
                await src.CopyToAsync(dst, ct);
            }
            Step($"Downloaded {new FileInfo(tempZip).Length:N0} bytes.");

            using var zip = ZipFile.OpenRead(tempZip);
            // Directory entries have an empty Name and are left out, so only files are planned.
            var files = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
            // Release zips may wrap everything in one top-level folder; that folder is dropped.
            var root = CommonRoot(files.Select(e => e.FullName));
            var plan = new List<(ZipArchiveEntry Entry, string Target)>();
            foreach (var e in files)
            {
                // The shared root is stripped, so with root "pkg/" the entry "pkg/wwwroot/app.css"
                // maps to "wwwroot/app.css" under the install folder.
                var rel = e.FullName[root.Length..];
                var target = Path.GetFullPath(Path.Combine(_installDir, rel));
                // GetFullPath resolves ".." segments, so an entry like "../x.dll" lands outside
                // the folder. The whole deploy then fails before the backup or any write, because
                // the plan is complete before anything changes.
                if (!target.StartsWith(_installDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return Fail(result, $"Package entry escapes the install folder: {e.FullName}");
                plan.Add((e, target));
            }
            // The marker is checked before protected names are dropped.
            if (!plan.Any(p => Path.GetFileName(p.Target).Equals(MarkerFile, StringComparison.OrdinalIgnoreCase)))
                return Fail(result, $"The zip is not a SelneVex package ({MarkerFile} missing).");
            // Dropping protected names keeps the package's appsettings files and any ".old" or
            // ".new" leftovers from being written.
            plan.RemoveAll(p => IsProtected(p.Target));
            Step($"Package holds {plan.Count} file(s) to write.");

            if (dryRun)
            {
                // Counts planned targets that do not exist yet; a dry run writes nothing.
                var newCount = plan.Count(p => !File.Exists(p.Target));
                result.Success = true;
                result.Message = $"Dry run: {plan.Count} file(s) would be written ({newCount} new). Nothing was changed.";
                Step(result.Message);
                return result;
            }

            // The name uses local time to the second. Two updates in the same second share one
            // folder, and CopyTree overwrites the earlier copy.
            var backupDir = Path.Combine(_backupRoot, BackupPrefix + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Step($"Backing up {_installDir} to {backupDir}...");
            // The backup finishes before the first write, so a backup failure throws to the catch
            // with the install untouched.
            CopyTree(_installDir, backupDir, ct);

            Step("Writing new files...");
            foreach (var (entry, target) in plan)
            {
                ct.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Each file is extracted beside its target first. If the loop fails part way,
                // files already replaced stay new, and the backup is the way back.
                var staged = target + ".new";
                entry.ExtractToFile(staged, overwrite: true);
                Replace(staged, target);
            }

            result.Success = true;
            result.Message = $"Update applied ({plan.Count} files). Restart the panel to load it. Backup: {Path.GetFileName(backupDir)}";
            Step(result.Message);
            return result;
        }
        catch (OperationCanceledException)
        {
            return Fail(result, "Update cancelled.");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Panel update from {Url} failed", zipUrl);
            return Fail(result, $"Update failed: {ex.Message}");
        }
        finally
        {
            // The using on the zip ends with the try block, so the archive is closed before this
            // delete. Errors from the delete are ignored.
            try { File.Delete(tempZip); } catch { }
        }
    }

    public List<PanelBackupInfo> GetAvailableBackups()
    {
        if (!Directory.Exists(_backupRoot)) return new List<PanelBackupInfo>();
        // Only folders with the backup prefix are listed, newest creation time first. HasExe is
        // true when either the exe or the marker DLL is present.
        return new DirectoryInfo(_backupRoot).GetDirectories(BackupPrefix + "*")
            .OrderByDescending(d => d.CreationTimeUtc)
            .Select(d => new PanelBackupInfo
            {
                FolderName = d.Name,
                FullPath = d.FullName,
                CreatedAt = d.CreationTime,
                HasExe = File.Exists(Path.Combine(d.FullName, "SelneVex.exe")) || File.Exists(Path.Combine(d.FullName, MarkerFile)),
                Age = FormatAge(DateTime.Now - d.CreationTime),
            })
            .ToList();
    }

    public async Task<PanelUpdateResult> RollbackAsync(string backupFolderName, Action<string> onProgress, CancellationToken ct = default)
    {
        var result = new PanelUpdateResult();
        void Step(string msg) { result.Log.Add(msg); onProgress?.Invoke(msg); }

        // Only a bare folder name from GetAvailableBackups is accepted.
        if (string.IsNullOrWhiteSpace(backupFolderName) || Path.GetFileName(backupFolderName) != backupFolderName
            || !backupFolderName.StartsWith(BackupPrefix, StringComparison.Ordinal))
            return Fail(result, "Invalid backup name.");
        var source = Path.Combine(_backupRoot, backupFolderName);
        if (!Directory.Exists(source))
            return Fail(result, "Backup not found.");

        try
        {
            Step($"Restoring {backupFolderName} to {_installDir}...");
            var count = 0;
            // Protected names are skipped here too, so the install keeps its current appsettings
            // even though CopyTree put them in the backup. Files the update added that the backup
            // lacks are not removed.
            await Task.Run(() =>
            {
                foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    var target = Path.Combine(_installDir, Path.GetRelativePath(source, file));
                    if (IsProtected(target)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    var staged = target + ".new";
                    File.Copy(file, staged, overwrite: true);
                    Replace(staged, target);
                    count++;
                }
            }, ct);
            result.Success = true;
            result.Message = $"Rollback restored {count} file(s). Restart the panel to load it.";
            Step(result.Message);
        }
        catch (OperationCanceledException)
        {
            return Fail(result, "Rollback cancelled.");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Panel rollback to {Backup} failed", backupFolderName);
            return Fail(result, $"Rollback failed: {ex.Message}");
        }
        return result;
    }

    /// <summary>
    /// The failure message is added to the log but is not sent to the progress callback.
    /// </summary>
    private static PanelUpdateResult Fail(PanelUpdateResult result, string message)
    {
        result.Success = false;
        result.Message = message;
        result.Log.Add(message);
        return result;
    }

    // Site configuration stays with the installation, and leftovers of earlier swaps are not copied.
    private static bool IsProtected(string path)
    {
        var name = Path.GetFileName(path);
        return (name.StartsWith("appsettings", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            || name.EndsWith(".old", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".new", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves the staged file into place. A file in use by the running panel cannot be overwritten on
    /// Windows but can be renamed, so it is moved aside to ".old" first.
    /// </summary>
    private static void Replace(string staged, string target)
    {
        // The fallback runs only when the target exists. Any earlier ".old" is deleted, the target
        // is renamed, for example to "SelneVex.dll.old", and the staged file takes its name. If
        // the target does not exist, the exception propagates.
        try
        {
            File.Move(staged, target, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && File.Exists(target))
        {
            var old = target + ".old";
            if (File.Exists(old)) File.Delete(old);
            File.Move(target, old);
            File.Move(staged, target);
        }
    }

    private void CopyTree(string from, string to, CancellationToken ct)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            if (file.StartsWith(_backupRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            // appsettings files are copied into the backup even though IsProtected matches them,
            // but ".old" and ".new" leftovers are not.
            if (IsProtected(file) && !Path.GetFileName(file).StartsWith("appsettings", StringComparison.OrdinalIgnoreCase)) continue;
            var dest = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, overwrite: true);
        }
    }

    /// <summary>
    /// Returns the first path segment of the first entry when every entry starts with it.
    /// ["pkg/a.dll", "pkg/b/c.js"] gives "pkg/", ["pkg/a.dll", "x.txt"] gives "", and a first entry
    /// with no slash gives "".
    /// </summary>
    private static string CommonRoot(IEnumerable<string> names)
    {
        var list = names.ToList();
        if (list.Count == 0) return "";
        var slash = list[0].IndexOf('/');
        if (slash < 0) return "";
        var root = list[0][..(slash + 1)];
        return list.All(n => n.StartsWith(root, StringComparison.Ordinal)) ? root : "";
    }

    /// <summary>
    /// Units are whole and rounded down: 90 minutes gives "1 h ago", and 36 hours gives "1 day(s)
    /// ago".
    /// </summary>
    private static string FormatAge(TimeSpan age)
    {
        if (age.TotalMinutes < 1) return "just now";
        if (age.TotalHours < 1) return $"{(int)age.TotalMinutes} min ago";
        if (age.TotalDays < 1) return $"{(int)age.TotalHours} h ago";
        return $"{(int)age.TotalDays} day(s) ago";
    }
}
