using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Installs WordPress for a domain.
/// </summary>
public interface IWordPressService
{
    /// <summary>
    /// Progress messages and cancellation are optional.
    /// </summary>
    Task InstallAsync(Domain domain, WordPressInstallOptions opts, IProgress<string>? progress = null, CancellationToken ct = default);

    /// <summary>True when WordPress is installed under the documentRoot.</summary>
    bool IsInstalled(string documentRoot);
}
