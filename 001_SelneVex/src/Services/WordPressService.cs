/*
 * Installs WordPress into a domain's document root. InstallAsync checks ownership, the document
 * root and the database options, then downloads the release zip to a unique temp path. It extracts
 * the zip, copies the tree over the document root with CopyTree and writes wp-config.php last with
 * BuildWpConfig. IsInstalled is the guard that refuses a second install. The temp zip and folder
 * are removed on every exit.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Downloads the latest WordPress release from wordpress.org, unpacks it into the domain's
/// document root and writes wp-config.php with the given database settings.
/// </summary>
public class WordPressService : IWordPressService
{
    private const string DownloadUrl = "https://wordpress.org/latest.zip";

    private readonly IHttpClientFactory _httpFactory;
    private readonly ResourceOwnershipService _ownership;
    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;

    public WordPressService(IHttpClientFactory httpFactory, ResourceOwnershipService ownership,
        IEventLogService eventLog, ICurrentUserService currentUser)
    {
        _httpFactory = httpFactory; _ownership = ownership; _eventLog = eventLog; _currentUser = currentUser;
    }

    /// <summary>
    /// Needs both wp-config.php and the wp-includes folder, so a folder holding only one of them
    /// counts as not installed.
    /// </summary>
    public bool IsInstalled(string documentRoot) =>
        !string.IsNullOrWhiteSpace(documentRoot)
        && File.Exists(Path.Combine(documentRoot, "wp-config.php"))
        && Directory.Exists(Path.Combine(documentRoot, "wp-includes"));

    public async Task InstallAsync(Domain domain, WordPressInstallOptions opts, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Ownership is checked before anything touches the disk or the network.
        if (!await _ownership.CanAccessDomainAsync(domain.Id))
            throw new UnauthorizedAccessException("You do not own this domain.");
        var docRoot = domain.DocumentRoot;
        if (string.IsNullOrWhiteSpace(docRoot))
            throw new InvalidOperationException("This domain has no document root.");
        if (IsInstalled(docRoot))
            throw new InvalidOperationException($"WordPress is already installed in {docRoot}.");
        if (string.IsNullOrWhiteSpace(opts.DbName) || string.IsNullOrWhiteSpace(opts.DbUser))
            throw new ArgumentException("Database name and user are required.");

        // A fresh GUID per call keeps concurrent installs from sharing a work folder; the zip sits
        // beside that folder, not inside it.
        var work = Path.Combine(Path.GetTempPath(), "selnevex-wp-" + Guid.NewGuid().ToString("N"));
        var zipPath = work + ".zip";
        try
        {
            progress?.Report("Downloading WordPress...");
            try
            {
                var client = _httpFactory.CreateClient("wordpress");
                // ResponseHeadersRead lets the body stream straight into the file instead of being
                // buffered in memory first.
                using var response = await client.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(zipPath);
                await response.Content.CopyToAsync(file, ct);
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                // The filter takes HTTP failures and timeouts, meaning cancellations the caller
                // did not ask for, and rethrows them as a readable InvalidOperationException. A
                // caller's own cancellation passes through unchanged.
                await _eventLog.LogAsync(EventSource.Domains, EventType.Error,
                    $"WordPress download failed for {domain.Name}: {ex.Message}", _currentUser.UserId);
                throw new InvalidOperationException(
                    $"Could not download WordPress from wordpress.org ({ex.Message}). Check the server's internet access and try again.", ex);
            }

            progress?.Report("Extracting files...");
            // The download is finished before this runs, so extraction reads a complete archive.
            ZipFile.ExtractToDirectory(zipPath, work);
            // The archive holds one top-level "wordpress" folder.
            var source = Directory.Exists(Path.Combine(work, "wordpress")) ? Path.Combine(work, "wordpress") : work;
            // Overwrites same-named files already in the document root; files with other names
            // stay in place.
            CopyTree(source, docRoot, ct);

            progress?.Report("Writing wp-config.php...");
            // Written after the copy, so IsInstalled only becomes true once the files are in
            // place. A failure earlier leaves no wp-config.php, and a retry is not refused.
            await File.WriteAllTextAsync(Path.Combine(docRoot, "wp-config.php"), BuildWpConfig(opts), ct);

            await _eventLog.LogAsync(EventSource.Domains, EventType.Info,
                $"WordPress installed for {domain.Name} in {docRoot}", _currentUser.UserId);
            progress?.Report("WordPress installed.");
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot hide the install's own exception.
            try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
            try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
        }
    }

    /// <summary>
    /// Creates every folder first, then copies files. Cancellation is checked before each file, so
    /// a cancel can leave a partial tree.
    /// </summary>
    private static void CopyTree(string from, string to, CancellationToken ct)
    {
        Directory.CreateDirectory(to);
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), overwrite: true);
        }
    }

    /// <summary>Single-quoted PHP string literal.</summary>
    private static string Php(string value) => "'" + value.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

    /// <summary>
    /// Each call draws 64 characters from the set with a cryptographic generator.
    /// </summary>
    private static string Salt()
    {
        const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!@#$%^&*()-_[]{}<>~+=,.;:/?|";
        return RandomNumberGenerator.GetString(chars, 64);
    }

    /// <summary>
    /// Values go through Php, which escapes backslashes before quotes. For example, a'b\c becomes
    /// 'a\'b\\c'. In the other order, the backslash added before the quote would itself be doubled.
    /// </summary>
    private static string BuildWpConfig(WordPressInstallOptions o)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<?php");
        sb.AppendLine("// Written by SelneVex at install time.");
        sb.AppendLine($"define( 'DB_NAME', {Php(o.DbName)} );");
        sb.AppendLine($"define( 'DB_USER', {Php(o.DbUser)} );");
        sb.AppendLine($"define( 'DB_PASSWORD', {Php(o.DbPassword)} );");
        // An empty or blank host falls back to localhost.
        sb.AppendLine($"define( 'DB_HOST', {Php(string.IsNullOrWhiteSpace(o.DbHost) ? "localhost" : o.DbHost)} );");
        sb.AppendLine("define( 'DB_CHARSET', 'utf8mb4' );");
        sb.AppendLine("define( 'DB_COLLATE', '' );");
        sb.AppendLine();
        // Each of the eight constants gets its own fresh salt.
        foreach (var key in new[] { "AUTH_KEY", "SECURE_AUTH_KEY", "LOGGED_IN_KEY", "NONCE_KEY",
                                    "AUTH_SALT", "SECURE_AUTH_SALT", "LOGGED_IN_SALT", "NONCE_SALT" })
            sb.AppendLine($"define( '{key}', {Php(Salt())} );");
        sb.AppendLine();
        // An empty or blank prefix falls back to wp_.
        sb.AppendLine($"$table_prefix = {Php(string.IsNullOrWhiteSpace(o.TablePrefix) ? "wp_" : o.TablePrefix)};");
        sb.AppendLine();
        sb.AppendLine("define( 'WP_DEBUG', false );");
        sb.AppendLine();
        sb.AppendLine("if ( ! defined( 'ABSPATH' ) ) {");
        // ABSPATH becomes the folder holding wp-config.php, which is the document root.
        sb.AppendLine("\tdefine( 'ABSPATH', __DIR__ . '/' );");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("require_once ABSPATH . 'wp-settings.php';");
        return sb.ToString();
    }
}
