/*
 * Declares user administration, covering listing, suspension, deletion, impersonation, reseller
 * and client management, reseller quotas and plan assignment.
 */
using SelneVex.Models;

namespace SelneVex.Services;

public interface IUserManagementService
{
    Task<List<AppUser>> GetUsersAsync();
    Task<List<UserWithRole>> GetUsersWithRolesAsync();
    Task SuspendUserAsync(string id);
    Task UnsuspendUserAsync(string id);
    Task DeleteUserAsync(string id);
    Task ImpersonateAsync(string targetUserId);
    Task StopImpersonationAsync();
    Task<List<ResellerSummary>> GetResellersAsync();
    /// <summary>
    /// resellerId defaults to null, so callers may leave it out.
    /// </summary>
    Task<List<ClientSummary>> GetClientsAsync(string? resellerId = null);
    Task<List<DomainUserSummary>> GetDomainUsersAsync();
    Task UpdateResellerQuotaAsync(string resellerId, ResellerQuota quota);
    /// <summary>
    /// planId is nullable, so a call can assign no plan at all.
    /// </summary>
    Task AssignPlanAsync(string userId, int? planId);
    /// <summary>
    /// Creation returns an Identity IdentityResult, so callers should read its Succeeded flag and
    /// Errors to learn the outcome.
    /// </summary>
    Task<Microsoft.AspNetCore.Identity.IdentityResult> CreateClientAsync(string fullName, string email, string password, string resellerId, int? planId);
    /// <summary>
    /// Unlike CreateClientAsync, a reseller gets a quota and takes neither a reseller id nor a
    /// plan.
    /// </summary>
    Task<Microsoft.AspNetCore.Identity.IdentityResult> CreateResellerAsync(string fullName, string email, string password, ResellerQuota quota);
}
