using Microsoft.Extensions.Configuration;

namespace SelneVex.Services;

/// <summary>
/// Server-side upload checks: size limit (Security:MaxUploadSizeBytes), the file manager's blocked
/// extensions, and executable content under a harmless name.
/// </summary>
public class FileUploadSecurityService
{
    private const long DefaultMaxUploadBytes = 2_147_483_648L; // 2 GB, the file manager's default

    // The same list the file manager applies in the browser before uploading.
    private static readonly HashSet<string> BlockedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".php", ".php3", ".php4", ".php5", ".php6", ".php7", ".php8", ".phtml", ".phar",
        ".asp", ".aspx", ".ashx", ".asmx", ".axd", ".cshtml", ".vbhtml",
        ".exe", ".dll", ".com", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".wsf", ".hta",
        ".py", ".pl", ".rb", ".cgi", ".sh", ".bash", ".ksh",
        ".htaccess", ".htpasswd", ".config", ".web.config",
        ".asa", ".cer", ".cdx", ".shtml", ".shtm", ".stm",
    };

    private readonly IConfiguration _config;

    public FileUploadSecurityService(IConfiguration config)
    {
        _config = config;
    }

    public async Task<(bool Valid, string Reason)> ValidateAsync(IFormFile file, string destPath)
    {
        if (file == null || file.Length == 0)
            return (false, "Empty file.");

        var maxBytes = _config.GetValue("Security:MaxUploadSizeBytes", DefaultMaxUploadBytes);
        if (file.Length > maxBytes)
            return (false, "File exceeds maximum upload size.");

        foreach (var name in new[] { Path.GetFileName(file.FileName ?? ""), Path.GetFileName(destPath ?? "") })
        {
            // An NTFS alternate data stream ("a.txt:evil.php") is written beside the visible file.
            if (name.Contains(':'))
                return (false, "File name is not allowed.");
            // Trailing dots and spaces are dropped by Windows, so "shell.php." is judged as ".php".
            var clean = name.TrimEnd('.', ' ');
            if (string.IsNullOrEmpty(clean))
                return (false, "File name is not allowed.");
            var ext = Path.GetExtension(clean);
            if (BlockedExtensions.Contains(ext) || BlockedExtensions.Contains(clean)
                || clean.EndsWith(".web.config", StringComparison.OrdinalIgnoreCase))
                return (false, $"Extension '{(ext.Length > 0 ? ext : clean)}' is blocked.");
        }

        // A Windows or Linux executable renamed to an allowed extension is still refused.
        var header = new byte[4];
        await using (var stream = file.OpenReadStream())
        {
            var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false);
            if (read >= 2 && header[0] == (byte)'M' && header[1] == (byte)'Z')
                return (false, "Executable content is not allowed.");
            if (read >= 4 && header[0] == 0x7F && header[1] == (byte)'E' && header[2] == (byte)'L' && header[3] == (byte)'F')
                return (false, "Executable content is not allowed.");
        }

        return (true, "");
    }
}
