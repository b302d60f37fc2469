using Microsoft.AspNetCore.Identity;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Domain-only users see just the domains assigned to them.
/// </summary>
public interface IDomainUserService
{
    /// <summary>
    /// Returns every user with domain-only access, together with their assigned domains.
    /// </summary>
    Task<List<DomainUserDetail>> GetDomainUsersAsync();

    /// <summary>Users that have access to a specific domain.</summary>
    Task<List<DomainUserDetail>> GetUsersForDomainAsync(int domainId);

    /// <summary>Creates a user that can log in to the panel.</summary>
    Task<IdentityResult> CreateDomainUserAsync(string fullName, string email, string password, string? parentClientId = null);

    /// <summary>
    /// Removes the user together with that user's domain assignments.
    /// </summary>
    Task DeleteDomainUserAsync(string userId);

    /// <summary>Grants an existing user access to one domain.</summary>
    Task GrantAccessAsync(string userId, int domainId);

    /// <summary>Revokes a user's access to one domain.</summary>
    Task RevokeAccessAsync(string userId, int domainId);

    /// <summary>Replaces the user's complete set of domain assignments.</summary>
    Task SetAccessAsync(string userId, IEnumerable<int> domainIds);

    /// <summary>Top-level domains of ownerId, or of the signed-in user when ownerId is null.</summary>
    Task<List<SelneVex.Models.Domain>> GetClientDomainsAsync(string? ownerId = null);
}
