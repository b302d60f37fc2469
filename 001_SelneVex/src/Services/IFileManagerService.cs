/*
 * Performs file operations below a base directory. Every method takes basePath together with paths
 * relative to it. The operations cover listing, creating, reading, writing, copying, moving,
 * renaming, deleting, zipping, unzipping and searching.
 */
using Microsoft.Data.Sqlite;

namespace SelneVex.Services;

public interface IFileManagerService
{
    Task<List<FileEntry>> ListDirectoryAsync(string basePath, string relativePath);
    Task<string> CreateDirectoryAsync(string basePath, string relativePath);
    Task DeleteAsync(string basePath, string relativePath);
    Task RenameAsync(string basePath, string from, string to);
    /// <summary>Returns a stream for file download.</summary>
    Task<Stream> DownloadAsync(string basePath, string relativePath);
    Task<string> ReadTextFileAsync(string basePath, string relativePath);
    /// <summary>
    /// Writes text content, the counterpart of ReadTextFileAsync, to a path under basePath.
    /// </summary>
    Task WriteTextFileAsync(string basePath, string relativePath, string content);
    Task CopyItemAsync(string basePath, string sourcePath, string destPath);
    Task MoveItemAsync(string basePath, string sourcePath, string destPath);
    /// <summary>
    /// Zips any number of relative paths into one archive called zipName and returns a string.
    /// </summary>
    Task<string> CompressAsync(string basePath, IEnumerable<string> relPaths, string zipName);
    /// <summary>
    /// Both the archive and the destination are given relative to basePath.
    /// </summary>
    Task ExtractAsync(string basePath, string zipRelPath, string destRelPath);
    /// <summary>
    /// recursive defaults to true, so a caller must pass false to limit the search.
    /// </summary>
    Task<List<FileEntry>> SearchAsync(string basePath, string query, bool recursive = true);
    /// <summary>
    /// content defaults to an empty string, so leaving it out creates an empty file.
    /// </summary>
    Task CreateFileAsync(string basePath, string relativePath, string content = "");
}
