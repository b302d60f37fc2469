using SelneVex.Models;
using Microsoft.Web.Administration;

namespace SelneVex.Services;

/// <summary>
/// PHP versions are identified by the path to their php-cgi binary.
/// </summary>
public interface IPhpManagerService
{
    Task<List<PhpVersion>> GetVersionsAsync();
    Task RegisterInIisAsync(string phpCgiPath);
    Task UnregisterFromIisAsync(string phpCgiPath);
    Task<List<PhpSiteAssignment>> GetSiteAssignmentsAsync();
    /// <summary>
    /// Points the domain's site at the PHP binary found at phpCgiPath.
    /// </summary>
    Task SetSitePhpVersionAsync(int domainId, string phpCgiPath);

    /// <summary>Reads the FastCGI process settings for a registered PHP binary.</summary>
    Task<PhpFastCgiSettings> GetFastCgiSettingsAsync(string phpCgiPath);

    /// <summary>Saves FastCGI settings for a registered PHP binary.</summary>
    Task SaveFastCgiSettingsAsync(string phpCgiPath, PhpFastCgiSettings settings);

    /// <summary>
    /// The php.ini settings are read per binary, while user.ini is read per document root.
    /// </summary>
    Task<PhpIniSettings> GetPhpIniSettingsAsync(string phpPath);
    Task SavePhpIniSettingsAsync(string phpPath, PhpIniSettings settings);

    /// <summary>Reads settings from the domain's user.ini file.</summary>
    Task<PhpIniSettings> GetUserIniAsync(string documentRoot);
    /// <summary>Writes settings to the domain's user.ini file.</summary>
    Task SaveUserIniAsync(string documentRoot, PhpIniSettings settings);

    Task<List<PhpExtension>> GetExtensionsAsync(string phpPath);
    /// <summary>
    /// enabledRaw lists the extensions to enable, and all others are left off.
    /// </summary>
    Task SaveExtensionsAsync(string phpPath, IEnumerable<string> enabledRaw);

    /// <summary>Returns true if the IIS PHP Manager is present on this server.</summary>
    Task<bool> IsIisPhpManagerInstalledAsync();

    /// <summary>
    /// Ensures the PHP version registered at phpCgiPath has the mysqli extension enabled.
    /// </summary>
    Task EnsureMysqliEnabledAsync(string phpCgiPath);
}
