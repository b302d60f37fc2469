using Microsoft.Web.Administration;
using Microsoft.AspNetCore.Identity;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Domain is written fully qualified here because of the Microsoft.Web.Administration import.
/// </summary>
public interface IDomainService
{
    /// <summary>
    /// Returns root domains and subdomains together, while the two calls after it split them.
    /// </summary>
    Task<List<SelneVex.Models.Domain>> GetDomainsAsync();
    Task<List<SelneVex.Models.Domain>> GetRootDomainsAsync();
    Task<List<SelneVex.Models.Domain>> GetSubdomainsAsync(int parentDomainId);
    Task<SelneVex.Models.Domain?>      GetDomainAsync(int id);

    /// <param name="progress">Optional callback for streaming status messages to the UI.</param>
    Task<SelneVex.Models.Domain> CreateDomainAsync(
        SelneVex.Models.Domain domain, IProgress<string>? progress = null,
        bool createPostOffice = false);

    /// <summary>
    /// Creates a subdomain under an existing root domain.
    /// </summary>
    Task<SelneVex.Models.Domain> CreateSubdomainAsync(
        int parentDomainId, string prefix, AppType appType,
        string? runtimeVersion = null, IProgress<string>? progress = null);

    /// <summary>
    /// Saves changes to an existing domain.
    /// </summary>
    Task UpdateDomainAsync(SelneVex.Models.Domain domain);

    /// <param name="progress">Optional callback for streaming status messages to the UI.</param>
    Task DeleteDomainAsync(int domainId, IProgress<string>? progress = null);

    /// <summary>
    /// Starts and stops the domain's site; GetSiteStatus reads its state without any await.
    /// </summary>
    Task StartSiteAsync(int domainId);
    Task StopSiteAsync(int domainId);
    string GetSiteStatus(SelneVex.Models.Domain domain);

    /// <summary>
    /// Moves the domain to newOwnerId.
    /// </summary>
    Task TransferDomainAsync(int domainId, string newOwnerId);

    /// <summary>
    /// Enables per-vhost (per-domain) byte logging on all sites.
    /// Returns the number of sites whose settings were changed.
    /// </summary>
    Task<int> EnsureByteLoggingOnAllSitesAsync();

    /// <summary>
    /// Re-applies the filesystem rules to an existing domain's document root.
    /// </summary>
    Task RepairPermissionsAsync(int domainId);

    /// <summary>Runs <see cref="RepairPermissionsAsync"/> for every domain. Returns (repaired, skipped).</summary>
    Task<(int Repaired, int Skipped)> RepairAllPermissionsAsync();
}
