/*
 * Lists, creates and deletes users in the "DomainUser" role and manages which domains they may
 * reach through DomainAccess rows. User records go through UserManager, while access rows and
 * domains are read and written through short-lived contexts from the factory. Role filtering
 * narrows what callers see, and two guards check the caller before each change: one for the domain
 * user's parent client and one for the domain owner. Admin skips both guards. Both queries end in
 * BuildDetailsAsync, which attaches domains and a parent name to each user, and successful
 * mutations write an event-log entry.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

// DTO returned to API / Blazor UI
public class DomainUserDetail
{
    public AppUser User { get; set; } = null!;
    /// <summary>
    /// Parent's FullName, falling back to Email; null when the user has no parent or the parent
    /// record is not found.
    /// </summary>
    public string? ParentClientName { get; set; }
    /// <summary>
    /// Filled from the user's DomainAccess rows, with each row's Domain loaded.
    /// </summary>
    public List<Domain> AssignedDomains { get; set; } = [];
}

public class DomainUserService : IDomainUserService
{
    /// <summary>
    /// A factory rather than one context, so every call creates and disposes its own context.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbf;
    private readonly UserManager<AppUser>            _um;
    /// <summary>
    /// Role is compared against exact strings such as "Admin", "Client" and "Reseller" throughout
    /// the class.
    /// </summary>
    private readonly ICurrentUserService             _currentUser;
    private readonly IEventLogService                _eventLog;

    public DomainUserService(
        IDbContextFactory<AppDbContext> dbf,
        UserManager<AppUser>            um,
        ICurrentUserService             currentUser,
        IEventLogService                eventLog)
    {
        _dbf         = dbf;
        _um          = um;
        _currentUser = currentUser;
        _eventLog    = eventLog;
    }

    // ── Queries ──────────────────────────────────────────────────────────

    public async Task<List<DomainUserDetail>> GetDomainUsersAsync()
    {
        await using var _db = _dbf.CreateDbContext();

        var role = _currentUser.Role;
        var uid  = _currentUser.UserId;

        // Fetch domain users based on role
        List<AppUser> allDomainUsers = (await _um.GetUsersInRoleAsync("DomainUser")).ToList();

        List<AppUser> users;

        // A Client sees users parented to them plus users holding access to any domain they own;
        // e.g. owned domains {4,9} with access rows for users A and B yield A, B and every user
        // whose ParentClientId is the caller.
        if (role == "Client")
        {
            // domain users whose parent is this client OR who have DomainAccess on this client's domains
            var clientDomainIds = await _db.Domains
                .Where(d => d.OwnerId == uid)
                .Select(d => d.Id)
                .ToListAsync();

            var accessUserIds = await _db.DomainAccesses
                .Where(da => clientDomainIds.Contains(da.DomainId))
                .Select(da => da.UserId)
                .Distinct()
                .ToListAsync();

            // Filtering runs in memory over the role members, so a user matching both conditions
            // still appears once.
            users = allDomainUsers.Where(u => accessUserIds.Contains(u.Id) || u.ParentClientId == uid).ToList();
        }
        else if (role == "Reseller")
        {
            // Clients of a reseller are any users whose ResellerId equals the caller, regardless
            // of their role.
            var clientIds = await _um.Users
                .Where(u => u.ResellerId == uid)
                .Select(u => u.Id)
                .ToListAsync();

            var resellerDomainIds = await _db.Domains
                .Where(d => clientIds.Contains(d.OwnerId))
                .Select(d => d.Id)
                .ToListAsync();

            var accessUserIds = await _db.DomainAccesses
                .Where(da => resellerDomainIds.Contains(da.DomainId))
                .Select(da => da.UserId)
                .Distinct()
                .ToListAsync();

            // The null check keeps users without a parent from being matched against the client id
            // list.
            users = allDomainUsers.Where(u =>
                accessUserIds.Contains(u.Id) ||
                (u.ParentClientId != null && clientIds.Contains(u.ParentClientId))
            ).ToList();
        }
        else // Admin, Staff
        {
            // Any role other than Client or Reseller reaches this branch and gets every domain
            // user.
            users = allDomainUsers;
        }

        return await BuildDetailsAsync(users);
    }

    public async Task<List<DomainUserDetail>> GetUsersForDomainAsync(int domainId)
    {
        await using var _db = _dbf.CreateDbContext();
        // Throws before any read if a non-Admin caller does not own the domain.
        await EnsureDomainOwnershipAsync(_db, domainId);

        var userIds = await _db.DomainAccesses
            .Where(da => da.DomainId == domainId)
            .Select(da => da.UserId)
            .ToListAsync();

        // Returns every user holding access to the domain, without a role filter.
        var users = await _um.Users
            .Where(u => userIds.Contains(u.Id))
            .ToListAsync();

        return await BuildDetailsAsync(users);
    }

    // ── Mutations ─────────────────────────────────────────────────────────

    public async Task<IdentityResult> CreateDomainUserAsync(
        string fullName, string email, string password, string? parentClientId = null)
    {
        // Creation is limited to these two roles; a Client's own parentClientId argument is
        // ignored in favour of their id, while an Admin may leave the parent null.
        if (_currentUser.Role != "Client" && _currentUser.Role != "Admin")
            throw new UnauthorizedAccessException("Only Clients and Admins can create Domain Users.");

        // Client must be set to themselves
        var resolvedParent = _currentUser.Role == "Client"
            ? _currentUser.UserId
            : parentClientId;

        // The email doubles as the user name, and the account starts confirmed and active.
        var user = new AppUser
        {
            UserName        = email,
            Email           = email,
            FullName        = fullName,
            IsActive        = true,
            CreatedAt       = DateTime.UtcNow,
            EmailConfirmed  = true,
            ParentClientId  = resolvedParent
        };

        var result = await _um.CreateAsync(user, password);
        // A failed create returns before the role is added or anything is logged.
        if (!result.Succeeded) return result;

        await _um.AddToRoleAsync(user, "DomainUser");
        await _eventLog.LogAsync(EventSource.Auth, EventType.Info,
            $"Domain user {email} created by {_currentUser.UserId}.",
            _currentUser.UserId);

        return result;
    }

    public async Task DeleteDomainUserAsync(string userId)
    {
        await using var _db = _dbf.CreateDbContext();

        var user = await _um.FindByIdAsync(userId)
                   ?? throw new InvalidOperationException("User not found.");

        // Only an Admin or the user's own parent client passes; Resellers and Staff are refused
        // here.
        EnsureOwnership(user);

        // Remove all access records first
        var accesses = await _db.DomainAccesses.Where(da => da.UserId == userId).ToListAsync();
        // Access rows are removed and saved in their own call, before the identity record is
        // deleted.
        _db.DomainAccesses.RemoveRange(accesses);
        await _db.SaveChangesAsync();

        await _um.DeleteAsync(user);
        await _eventLog.LogAsync(EventSource.Auth, EventType.Warning,
            $"Domain user {user.Email} deleted by {_currentUser.UserId}.",
            _currentUser.UserId);
    }

    public async Task GrantAccessAsync(string userId, int domainId)
    {
        await using var _db = _dbf.CreateDbContext();

        var user = await _um.FindByIdAsync(userId)
                   ?? throw new InvalidOperationException("User not found.");

        EnsureOwnership(user);
        await EnsureDomainOwnershipAsync(_db, domainId);

        // The existence check makes a repeated grant a no-op that writes no log entry.
        var exists = await _db.DomainAccesses
            .AnyAsync(da => da.UserId == userId && da.DomainId == domainId);

        if (!exists)
        {
            _db.DomainAccesses.Add(new DomainAccess { UserId = userId, DomainId = domainId });
            await _db.SaveChangesAsync();
            await _eventLog.LogAsync(EventSource.Domains, EventType.Info,
                $"Domain access granted: user {userId} → domain {domainId}.",
                _currentUser.UserId);
        }
    }

    public async Task RevokeAccessAsync(string userId, int domainId)
    {
        await using var _db = _dbf.CreateDbContext();

        var user = await _um.FindByIdAsync(userId)
                   ?? throw new InvalidOperationException("User not found.");

        EnsureOwnership(user);
        await EnsureDomainOwnershipAsync(_db, domainId);

        var access = await _db.DomainAccesses
            .FirstOrDefaultAsync(da => da.UserId == userId && da.DomainId == domainId);

        // Revoking access that does not exist does nothing and logs nothing.
        if (access != null)
        {
            _db.DomainAccesses.Remove(access);
            await _db.SaveChangesAsync();
            await _eventLog.LogAsync(EventSource.Domains, EventType.Info,
                $"Domain access revoked: user {userId} → domain {domainId}.",
                _currentUser.UserId);
        }
    }

    /// <summary>Replaces all domain access for a user with the given set of domain IDs.</summary>
    public async Task SetAccessAsync(string userId, IEnumerable<int> domainIds)
    {
        await using var _db = _dbf.CreateDbContext();

        var user = await _um.FindByIdAsync(userId)
                   ?? throw new InvalidOperationException("User not found.");

        EnsureOwnership(user);

        // Materialised once so the caller's sequence is enumerated a single time for both loops.
        var domainList = domainIds.ToList();
        // Every domain is checked before any change, so one unowned id throws and leaves existing
        // access untouched.
        foreach (var domainId in domainList)
            await EnsureDomainOwnershipAsync(_db, domainId);

        var existing = await _db.DomainAccesses
            .Where(da => da.UserId == userId)
            .ToListAsync();

        // The old rows are removed and the new ones added in one SaveChanges; e.g. existing {1,2}
        // and input {2,3} remove both rows and add 2 and 3, logging "2 domain(s)". An empty input
        // removes all access.
        _db.DomainAccesses.RemoveRange(existing);

        foreach (var domainId in domainList)
        {
            _db.DomainAccesses.Add(new DomainAccess { UserId = userId, DomainId = domainId });
        }

        await _db.SaveChangesAsync();
        await _eventLog.LogAsync(EventSource.Domains, EventType.Info,
            $"Domain access updated for user {userId}: {domainList.Count} domain(s).",
            _currentUser.UserId);
    }

    public async Task<List<Domain>> GetClientDomainsAsync(string? ownerId = null)
    {
        await using var _db = _dbf.CreateDbContext();

        // Only top-level domains of the given owner (default: the current user) are listed, ordered
        // by name; subdomains are left out.
        ownerId ??= _currentUser.UserId;
        var q = _db.Domains.Where(d => d.OwnerId == ownerId && !d.IsSubdomain);

        return await q.OrderBy(d => d.Name).ToListAsync();
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    /// <summary>
    /// Throws if the current user is not the parent client of the given domain user
    /// and is not an Admin.
    /// </summary>
    private void EnsureOwnership(AppUser user)
    {
        // An Admin passes without any check of the user.
        if (_currentUser.Role == "Admin") return;
        if (_currentUser.Role == "Client" && user.ParentClientId == _currentUser.UserId) return;
        // Any other caller, including a Client who is not the user's parent, ends here.
        throw new UnauthorizedAccessException("You do not have permission to manage this user.");
    }

    private async Task EnsureDomainOwnershipAsync(AppDbContext _db, int domainId)
    {
        // An Admin passes without the domain's existence being checked.
        if (_currentUser.Role == "Admin") return;

        // A missing domain raises the same exception type as a foreign one, so callers cannot tell
        // the two apart by type.
        var domain = await _db.Domains.FirstOrDefaultAsync(d => d.Id == domainId)
                     ?? throw new UnauthorizedAccessException($"Domain {domainId} not found or not accessible.");

        if (domain.OwnerId != _currentUser.UserId)
            throw new UnauthorizedAccessException("You do not own this domain.");
    }

    private async Task<List<DomainUserDetail>> BuildDetailsAsync(List<AppUser> users)
    {
        // An empty input returns before a context is opened.
        if (users.Count == 0) return [];

        await using var _db = _dbf.CreateDbContext();

        var userIds = users.Select(u => u.Id).ToList();

        // Include loads each row's Domain so AssignedDomains can be filled without further
        // queries.
        var accesses = await _db.DomainAccesses
            .Where(da => userIds.Contains(da.UserId))
            .Include(da => da.Domain)
            .ToListAsync();

        // Parent ids are deduplicated, so each parent is loaded once however many users share it.
        var allParentIds = users.Select(u => u.ParentClientId).Where(id => id != null).Distinct().ToList();
        var parents = await _um.Users
            .Where(u => allParentIds.Contains(u.Id))
            .ToListAsync();

        // Joins in memory: a user with ParentClientId "c1" whose parent has no FullName gets that
        // parent's Email as ParentClientName.
        return users.Select(u => new DomainUserDetail
        {
            User              = u,
            AssignedDomains   = accesses.Where(da => da.UserId == u.Id).Select(da => da.Domain).ToList(),
            ParentClientName  = parents.FirstOrDefault(p => p.Id == u.ParentClientId)?.FullName
                                ?? parents.FirstOrDefault(p => p.Id == u.ParentClientId)?.Email
        }).ToList();
    }
}
