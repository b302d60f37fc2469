/*
 * Carries out file-manager operations (listing, create, delete, rename, copy, move, text edit,
 * zip, unzip, search) inside a per-domain base directory. Nearly every caller-supplied relative
 * path is first turned into a full path by the injected PathTraversalGuard; the exceptions are
 * listing with an empty relative path and search, which use basePath directly. The work runs
 * synchronously, and most methods just wrap their result in a completed Task. CopyDirectory and
 * AddDirectoryToZip are recursive helpers for the copy and compress paths.
 */
using System.IO.Compression;
using System.IO;
using System.Linq;
namespace SelneVex.Services;

/// <summary>
/// Name is the bare name in directory listings but a forward-slash path relative to the base in
/// search results; Size is 0 for directories, and search results leave Attributes at Normal.
/// </summary>
public record FileEntry(string Name, bool IsDirectory, long Size, DateTime Modified, FileAttributes Attributes = FileAttributes.Normal);

public class FileManagerService : IFileManagerService
{
    private readonly PathTraversalGuard _guard;
    public FileManagerService(PathTraversalGuard guard) { _guard = guard; }

    public Task<List<FileEntry>> ListDirectoryAsync(string basePath, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(basePath))
            throw new DirectoryNotFoundException("Base path is empty. Set a Document Root for this domain.");
        // An empty relativePath lists the base itself without going through the guard.
        var target = string.IsNullOrEmpty(relativePath) ? basePath : _guard.SafeResolvePath(basePath, relativePath);
        var entries = new List<FileEntry>();
        if (!Directory.Exists(target)) throw new DirectoryNotFoundException("Directory not found: " + target);

        // Directories are listed before files; no further sorting is applied beyond the file
        // system's enumeration order.
        foreach (var dir in Directory.GetDirectories(target))
        {
            var di = new DirectoryInfo(dir);
            entries.Add(new FileEntry(di.Name, true, 0, di.LastWriteTimeUtc, di.Attributes));
        }
        foreach (var file in Directory.GetFiles(target))
        {
            var fi = new FileInfo(file);
            entries.Add(new FileEntry(fi.Name, false, fi.Length, fi.LastWriteTimeUtc, fi.Attributes));
        }
        return Task.FromResult(entries);
    }

    public Task<string> CreateDirectoryAsync(string basePath, string relativePath)
    {
        var path = _guard.SafeResolvePath(basePath, relativePath);
        Directory.CreateDirectory(path);
        return Task.FromResult(path);
    }

    public Task DeleteAsync(string basePath, string relativePath)
    {
        var path = _guard.SafeResolvePath(basePath, relativePath);
        // Directory.Delete with true removes all contents. A path that is neither a directory nor
        // a file is ignored without error.
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    public Task RenameAsync(string basePath, string from, string to)
    {
        var src = _guard.SafeResolvePath(basePath, from);
        var dst = _guard.SafeResolvePath(basePath, to);
        // Unlike MoveItemAsync, a missing source does nothing here instead of throwing.
        if (Directory.Exists(src)) Directory.Move(src, dst);
        else if (File.Exists(src)) File.Move(src, dst);
        return Task.CompletedTask;
    }

    public Task<Stream> DownloadAsync(string basePath, string relativePath)
    {
        var path = _guard.SafeResolvePath(basePath, relativePath);
        // The caller owns the returned stream and must dispose it to release the file handle.
        return Task.FromResult<Stream>(File.OpenRead(path));
    }

    // ---- Text editing ----
    public async Task<string> ReadTextFileAsync(string basePath, string relativePath)
    {
        var path = _guard.SafeResolvePath(basePath, relativePath);
        if (!File.Exists(path)) throw new FileNotFoundException("File not found.", path);
        // 5 MB hard limit for in-browser editing
        var fi = new FileInfo(path);
        // The limit is 5 * 1024 * 1024 = 5,242,880 bytes, checked before anything is read.
        if (fi.Length > 5 * 1024 * 1024) throw new InvalidOperationException("File too large to edit in browser (max 5 MB).");
        return await File.ReadAllTextAsync(path);
    }

    public async Task WriteTextFileAsync(string basePath, string relativePath, string content)
    {
        var path = _guard.SafeResolvePath(basePath, relativePath);
        // Creates the file or replaces its whole content. Unlike reading, no size limit applies.
        await File.WriteAllTextAsync(path, content);
    }

    public Task CreateFileAsync(string basePath, string relativePath, string content = "")
    {
        var path = _guard.SafeResolvePath(basePath, relativePath);
        // Existing files are never overwritten here; WriteTextFileAsync is the path for changing
        // content.
        if (File.Exists(path)) throw new InvalidOperationException("File already exists.");
        File.WriteAllText(path, content);
        return Task.CompletedTask;
    }

    // ---- Copy / Move ----
    public Task CopyItemAsync(string basePath, string sourcePath, string destPath)
    {
        var src = _guard.SafeResolvePath(basePath, sourcePath);
        var dst = _guard.SafeResolvePath(basePath, destPath);
        // Directory copies use overwrite false per file, so any file already present at the
        // destination makes the copy throw partway through.
        if (Directory.Exists(src)) CopyDirectory(src, dst);
        else if (File.Exists(src)) File.Copy(src, dst, overwrite: false);
        else throw new FileNotFoundException("Source not found.", src);
        return Task.CompletedTask;
    }

    public Task MoveItemAsync(string basePath, string sourcePath, string destPath)
    {
        var src = _guard.SafeResolvePath(basePath, sourcePath);
        var dst = _guard.SafeResolvePath(basePath, destPath);
        if (Directory.Exists(src)) Directory.Move(src, dst);
        else if (File.Exists(src)) File.Move(src, dst, overwrite: false);
        else throw new FileNotFoundException("Source not found.", src);
        return Task.CompletedTask;
    }

    // ---- Archive ----
    public Task<string> CompressAsync(string basePath, IEnumerable<string> relPaths, string zipName)
    {
        // With no name given, the archive is written as archive.zip in the base root, and that
        // relative name is returned.
        var zipRel = string.IsNullOrEmpty(zipName) ? "archive.zip" : zipName;
        var zipPath = _guard.SafeResolvePath(basePath, zipRel);
        // Deleting first means a same-named archive is replaced rather than reopened.
        if (File.Exists(zipPath)) File.Delete(zipPath);

        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        // Each entry is named by the item's last path segment, so two selections with the same
        // name give duplicate entries. Paths that no longer exist are skipped.
        foreach (var rel in relPaths)
        {
            var full = _guard.SafeResolvePath(basePath, rel);
            if (File.Exists(full))
                archive.CreateEntryFromFile(full, Path.GetFileName(full));
            else if (Directory.Exists(full))
                AddDirectoryToZip(archive, full, Path.GetFileName(full));
        }
        return Task.FromResult(zipRel);
    }

    public Task ExtractAsync(string basePath, string zipRelPath, string destRelPath)
    {
        var zipPath = _guard.SafeResolvePath(basePath, zipRelPath);
        // An empty destination extracts into the folder that holds the zip.
        var destPath = string.IsNullOrEmpty(destRelPath)
            ? Path.GetDirectoryName(zipPath)!
            : _guard.SafeResolvePath(basePath, destRelPath);

        Directory.CreateDirectory(destPath);
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            // Directory entries have an empty Name and are skipped; their folders get created from
            // file paths instead.
            if (string.IsNullOrEmpty(entry.Name)) continue;
            // Each entry path is resolved by the guard against the extraction folder, not the base
            // path.
            var entryDest = _guard.SafeResolvePath(destPath, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(entryDest)!);
            // Existing files are overwritten, unlike copy and move.
            entry.ExtractToFile(entryDest, overwrite: true);
        }
        return Task.CompletedTask;
    }

    // ---- Search ----
    public Task<List<FileEntry>> SearchAsync(string basePath, string query, bool recursive = true)
    {
        var results = new List<FileEntry>();
        // A blank query returns nothing rather than matching every entry.
        if (string.IsNullOrWhiteSpace(query)) return Task.FromResult(results);
        var opt = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        foreach (var file in Directory.GetFiles(basePath, "*" + query + "*", opt))
        {
            var fi = new FileInfo(file);
            // Separators become '/', e.g. "css\site.css" becomes "css/site.css".
            var rel = Path.GetRelativePath(basePath, file).Replace('\\', '/');
            results.Add(new FileEntry(rel, false, fi.Length, fi.LastWriteTimeUtc));
        }
        foreach (var dir in Directory.GetDirectories(basePath, "*" + query + "*", opt))
        {
            var rel = Path.GetRelativePath(basePath, dir).Replace('\\', '/');
            results.Add(new FileEntry(rel, true, 0, Directory.GetLastWriteTimeUtc(dir)));
        }
        // All matches are enumerated first; only the first 200 are returned.
        return Task.FromResult(results.Take(200).ToList());
    }

    // ---- Private helpers ----
    private static void CopyDirectory(string src, string dest)
        => CopyDirectory(src, dest, Path.TrimEndingDirectorySeparator(Path.GetFullPath(dest)));

    /// <summary>
    /// root is the trimmed full destination path, computed once by the wrapper and passed unchanged
    /// through the recursion.
    /// </summary>
    private static void CopyDirectory(string src, string dest, string root)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.GetFiles(src))
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: false);
        foreach (var dir in Directory.GetDirectories(src))
        {
            // The destination folder itself is not copied again when it lies inside the source.
            if (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)), root,
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                continue;
            CopyDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)), root);
        }
    }

    /// <summary>
    /// Entry names use '/' and grow by prefix, e.g. "site/css/a.css". Empty directories produce no
    /// entry.
    /// </summary>
    private static void AddDirectoryToZip(ZipArchive archive, string dirPath, string entryPrefix)
    {
        foreach (var file in Directory.GetFiles(dirPath))
            archive.CreateEntryFromFile(file, $"{entryPrefix}/{Path.GetFileName(file)}");
        foreach (var sub in Directory.GetDirectories(dirPath))
            AddDirectoryToZip(archive, sub, $"{entryPrefix}/{Path.GetFileName(sub)}");
    }
}
