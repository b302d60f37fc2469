/*
 * Administers accounts on behalf of Admin and Reseller callers: listing, suspending, deleting,
 * impersonating, setting quotas and plans, and creating clients and resellers. Most paths first
 * pass a role gate (EnsureAdmin, VisibleUsers or GetManageableUserAsync) that limits a reseller to
 * users whose ResellerId is its own id and keeps it away from Admin and Reseller accounts.
 * Identity data changes go through UserManager, while quotas, access rows and relationship columns
 * are changed through the injected AppDbContext. Plans are checked against the owning reseller's
 * quota by CheckPlanFitsResellerAsync. Creation runs through CreateWithRoleAsync, which numbers
 * the account and deletes it again if its role cannot be added.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// User, reseller and client administration. Admins manage everyone; a reseller manages only
/// its own clients (users whose ResellerId is the reseller). Impersonation uses the
/// "ImpersonatedUserId" session key read by ImpersonationMiddleware.
/// </summary>
public class UserManagementService : IUserManagementService
{
    /// <summary>
    /// ImpersonateAsync writes the target id under this key, and StopImpersonationAsync removes it.
    /// </summary>
    private const string ImpersonationSessionKey = "ImpersonatedUserId";

    private readonly UserManager<AppUser>      _um;
    private readonly RoleManager<IdentityRole> _roles;
    /// <summary>
    /// One context instance serves every call made through this service instance, so entities it
    /// tracks carry over between those calls.
    /// </summary>
    private readonly AppDbContext              _db;
    private readonly IEventLogService          _eventLog;
    private readonly ICurrentUserService       _currentUser;
    private readonly IHttpContextAccessor      _http;

    public UserManagementService(
        UserManager<AppUser>      um,
        RoleManager<IdentityRole> roles,
        AppDbContext              db,
        IEventLogService          eventLog,
        ICurrentUserService       currentUser,
        IHttpContextAccessor      http)
    {
        _um          = um;
        _roles       = roles;
        _db          = db;
        _eventLog    = eventLog;
        _currentUser = currentUser;
        _http        = http;
    }

    /// <summary>
    /// Exact string comparison against the single Role value that the current user service exposes.
    /// </summary>
    private bool IsAdmin    => _currentUser.Role == "Admin";
    private bool IsReseller => _currentUser.Role == "Reseller";

    // ── Users ─────────────────────────────────────────────────────────────

    public async Task<List<AppUser>> GetUsersAsync()
    {
        // VisibleUsers throws for any role other than Admin or Reseller, so only those two roles
        // get a list.
        return await VisibleUsers().OrderBy(u => u.Email).ToListAsync();
    }

    public async Task<List<UserWithRole>> GetUsersWithRolesAsync()
    {
        var users = await GetUsersAsync();
        // The roles for all listed users are loaded in one query instead of one query per user.
        var roles = await LoadRolesAsync(users.Select(u => u.Id).ToList());
        return users.Select(u => new UserWithRole
        {
            User = u,
            Role = PrimaryRole(roles.TryGetValue(u.Id, out var r) ? r : [])
        }).ToList();
    }

    public async Task SuspendUserAsync(string id)
    {
        // allowSelf is false, so callers cannot suspend their own account.
        var user = await GetManageableUserAsync(id);
        user.IsActive = false;
        // The update must succeed before the stamp is rotated; a failure throws and leaves the
        // stamp unchanged.
        ThrowOnFailure(await _um.UpdateAsync(user));
        // A new security stamp invalidates the suspended user's existing cookies.
        await _um.UpdateSecurityStampAsync(user);
        await _eventLog.LogAsync(EventSource.Auth, EventType.Warning,
            $"User {user.Email} suspended by {_currentUser.UserId}.", _currentUser.UserId);
    }

    public async Task UnsuspendUserAsync(string id)
    {
        // Only IsActive is restored; the security stamp is not touched.
        var user = await GetManageableUserAsync(id);
        user.IsActive = true;
        ThrowOnFailure(await _um.UpdateAsync(user));
        await _eventLog.LogAsync(EventSource.Auth, EventType.Info,
            $"User {user.Email} unsuspended by {_currentUser.UserId}.", _currentUser.UserId);
    }

    /// <summary>
    /// Refuses while the user still owns domains. Removes the user's domain access rows, sessions
    /// and reseller quota, and detaches the clients, domains and domain users that pointed at the
    /// user.
    /// </summary>
    public async Task DeleteUserAsync(string id)
    {
        // Self-deletion is refused by the manageability check.
        var user = await GetManageableUserAsync(id);

        // IgnoreQueryFilters counts every owned domain, including rows any global query filter
        // would otherwise hide.
        var ownedDomains = await _db.Domains.IgnoreQueryFilters().CountAsync(d => d.OwnerId == id);
        if (ownedDomains > 0)
            throw new InvalidOperationException(
                $"{user.Email} still owns {ownedDomains} domain(s). Delete or reassign them first.");

        // These removals and the detachments below are only staged; a single SaveChangesAsync
        // commits them together.
        _db.DomainAccesses.RemoveRange(await _db.DomainAccesses.Where(da => da.UserId == id).ToListAsync());
        _db.ActiveSessions.RemoveRange(await _db.ActiveSessions.Where(s => s.UserId == id).ToListAsync());
        _db.ResellerQuotas.RemoveRange(await _db.ResellerQuotas.Where(q => q.ResellerId == id).ToListAsync());

        foreach (var client in await _db.Users.Where(u => u.ResellerId == id).ToListAsync())
            client.ResellerId = null;
        foreach (var domainUser in await _db.Users.Where(u => u.ParentClientId == id).ToListAsync())
            domainUser.ParentClientId = null;
        foreach (var domain in await _db.Domains.Where(d => d.ResellerId == id).ToListAsync())
            domain.ResellerId = null;

        // The clean-up is saved before UserManager deletes the account, so no access row, session,
        // quota or pointer still refers to the user when it goes.
        await _db.SaveChangesAsync();
        ThrowOnFailure(await _um.DeleteAsync(user));

        await _eventLog.LogAsync(EventSource.Auth, EventType.Warning,
            $"User {user.Email} deleted by {_currentUser.UserId}.", _currentUser.UserId);
    }

    // ── Impersonation ─────────────────────────────────────────────────────

    /// <summary>
    /// Same rules as AuthController.Impersonate: no nesting, active targets only, and a reseller
    /// only reaches its own clients, never an Admin or Reseller.
    /// </summary>
    public async Task ImpersonateAsync(string targetUserId)
    {
        // An HTTP context is required because the result lives in the session.
        var ctx = _http.HttpContext
                  ?? throw new InvalidOperationException("Impersonation needs an HTTP request.");

        if (!IsAdmin && !IsReseller)
            throw new UnauthorizedAccessException("Only Admins and Resellers can impersonate users.");
        // The "IsImpersonation" claim marks an already impersonated principal, so nesting is
        // refused.
        if (ctx.User.FindFirstValue("IsImpersonation") == "true")
            throw new InvalidOperationException("Cannot impersonate while already impersonating.");

        var target = await _um.FindByIdAsync(targetUserId)
                     ?? throw new InvalidOperationException("User not found.");
        if (!target.IsActive)
            throw new InvalidOperationException("Target user is suspended.");

        // Admins skip these checks and may impersonate any active user.
        if (IsReseller)
        {
            if (target.ResellerId != _currentUser.UserId)
                throw new UnauthorizedAccessException("You can only impersonate your own clients.");
            if (await _um.IsInRoleAsync(target, "Admin") || await _um.IsInRoleAsync(target, "Reseller"))
                throw new UnauthorizedAccessException("Cannot impersonate Admin or Reseller accounts.");
        }

        // Only the session value changes here; the principal of the current request stays as it
        // is.
        ctx.Session.SetString(ImpersonationSessionKey, target.Id);
        await _eventLog.LogAsync(EventSource.Auth, EventType.Warning,
            $"User {_currentUser.UserId} started impersonating {target.Email}", _currentUser.UserId);
    }

    public async Task StopImpersonationAsync()
    {
        var ctx = _http.HttpContext
                  ?? throw new InvalidOperationException("Impersonation needs an HTTP request.");

        // The id falls back to NameIdentifier when there is no OriginalUserId claim. It is used
        // only as the log user, and this method has no role check.
        var originalUserId = ctx.User.FindFirstValue("OriginalUserId")
                             ?? ctx.User.FindFirstValue(ClaimTypes.NameIdentifier);
        ctx.Session.Remove(ImpersonationSessionKey);
        await _eventLog.LogAsync(EventSource.Auth, EventType.Info,
            "Impersonation ended.", originalUserId);
    }

    // ── Resellers, clients, domain users ──────────────────────────────────

    public async Task<List<ResellerSummary>> GetResellersAsync()
    {
        EnsureAdmin();

        // Resellers come from Identity role membership and are ordered by email.
        var resellers = (await _um.GetUsersInRoleAsync("Reseller")).OrderBy(u => u.Email).ToList();
        var ids = resellers.Select(r => r.Id).ToList();

        // Quotas for all listed resellers come from one query. A reseller without a row gets a
        // null Quota.
        var quotas = await _db.ResellerQuotas.AsNoTracking()
            .Where(q => ids.Contains(q.ResellerId))
            .ToListAsync();
        // Counted in the database; a reseller with no clients is missing from the dictionary and
        // shows 0.
        var clientCounts = await _db.Users
            .Where(u => u.ResellerId != null && ids.Contains(u.ResellerId))
            .GroupBy(u => u.ResellerId!)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count);
        // A domain counts for a reseller it is owned by or resold by. Because the test is an OR, a
        // domain that is both owned and resold by the same reseller counts once.
        var domains = await _db.Domains
            .Where(d => ids.Contains(d.OwnerId) || (d.ResellerId != null && ids.Contains(d.ResellerId)))
            .Select(d => new { d.OwnerId, d.ResellerId })
            .ToListAsync();

        return resellers.Select(r => new ResellerSummary
        {
            User        = r,
            Quota       = quotas.FirstOrDefault(q => q.ResellerId == r.Id),
            ClientCount = clientCounts.TryGetValue(r.Id, out var c) ? c : 0,
            DomainCount = domains.Count(d => d.OwnerId == r.Id || d.ResellerId == r.Id)
        }).ToList();
    }

    /// <summary>
    /// A reseller always gets its own clients, whatever id is passed.
    /// </summary>
    public async Task<List<ClientSummary>> GetClientsAsync(string? resellerId = null)
    {
        // A reseller's own id overrides the argument. For an admin, a null id lists every client,
        // and any other role is refused by EnsureAdmin.
        if (IsReseller) resellerId = _currentUser.UserId;
        else EnsureAdmin();

        // All Client role members are loaded first and then filtered in memory.
        var clients = (await _um.GetUsersInRoleAsync("Client"))
            .Where(u => resellerId == null || u.ResellerId == resellerId)
            .OrderBy(u => u.Email)
            .ToList();
        var ids = clients.Select(c => c.Id).ToList();

        // Reseller names come from one query and show FullName, or Email when FullName is null.
        var resellerIds = clients.Where(c => c.ResellerId != null).Select(c => c.ResellerId!).Distinct().ToList();
        var resellers = await _db.Users.AsNoTracking()
            .Where(u => resellerIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id);
        // Every plan is loaded once, keyed by Id, for name lookups.
        var plans = await _db.HostingPlans.AsNoTracking().ToDictionaryAsync(p => p.Id);
        // DomainCount counts only domains the client owns.
        var domainCounts = await _db.Domains
            .Where(d => ids.Contains(d.OwnerId))
            .GroupBy(d => d.OwnerId)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count);

        return clients.Select(c => new ClientSummary
        {
            User         = c,
            ResellerName = c.ResellerId != null && resellers.TryGetValue(c.ResellerId, out var r)
                               ? r.FullName ?? r.Email
                               : null,
            PlanName     = c.HostingPlanId is int pid && plans.TryGetValue(pid, out var p) ? p.Name : null,
            DomainCount  = domainCounts.TryGetValue(c.Id, out var n) ? n : 0
        }).ToList();
    }

    /// <summary>
    /// Admins see every domain user, a reseller those under its clients, a client its own.
    /// </summary>
    public async Task<List<DomainUserSummary>> GetDomainUsersAsync()
    {
        // Every DomainUser role member is loaded, then narrowed in memory according to the
        // caller's role.
        var all = await _um.GetUsersInRoleAsync("DomainUser");
        List<AppUser> users;
        if (IsAdmin)
        {
            users = all.ToList();
        }
        else if (IsReseller)
        {
            // A reseller sees the domain users whose ParentClientId is one of its clients.
            var clientIds = await _db.Users
                .Where(u => u.ResellerId == _currentUser.UserId)
                .Select(u => u.Id)
                .ToListAsync();
            users = all.Where(u => u.ParentClientId != null && clientIds.Contains(u.ParentClientId)).ToList();
        }
        else
        {
            // Any other caller, including a client, gets the domain users whose ParentClientId is
            // its own id; nothing is thrown here.
            users = all.Where(u => u.ParentClientId == _currentUser.UserId).ToList();
        }
        users = users.OrderBy(u => u.Email).ToList();

        var ids = users.Select(u => u.Id).ToList();
        var parentIds = users.Where(u => u.ParentClientId != null).Select(u => u.ParentClientId!).Distinct().ToList();
        var parents = await _db.Users.AsNoTracking()
            .Where(u => parentIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id);
        // DomainCount here counts DomainAccess rows, not owned domains.
        var accessCounts = await _db.DomainAccesses
            .Where(da => ids.Contains(da.UserId))
            .GroupBy(da => da.UserId)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count);

        return users.Select(u => new DomainUserSummary
        {
            User             = u,
            ParentClientName = u.ParentClientId != null && parents.TryGetValue(u.ParentClientId, out var p)
                                   ? p.FullName ?? p.Email
                                   : null,
            DomainCount      = accessCounts.TryGetValue(u.Id, out var n) ? n : 0
        }).ToList();
    }

    // ── Quotas and plans ──────────────────────────────────────────────────

    /// <summary>
    /// Admin only. Creates the reseller's quota row when there is none.
    /// </summary>
    public async Task UpdateResellerQuotaAsync(string resellerId, ResellerQuota quota)
    {
        EnsureAdmin();

        var reseller = await _um.FindByIdAsync(resellerId)
                       ?? throw new InvalidOperationException("Reseller not found.");
        // The target must hold the Reseller role.
        if (!await _um.IsInRoleAsync(reseller, "Reseller"))
            throw new InvalidOperationException($"{reseller.Email} is not a reseller.");
        // Negative values are rejected before anything is written.
        ValidateQuota(quota);

        // Tracked, so the copied values are saved. When no row exists, a new one is added for
        // resellerId.
        var existing = await _db.ResellerQuotas.FirstOrDefaultAsync(q => q.ResellerId == resellerId);
        if (existing == null)
        {
            existing = new ResellerQuota { ResellerId = resellerId };
            _db.ResellerQuotas.Add(existing);
        }
        // Only the six limit fields are copied; the incoming object's ResellerId is not used.
        CopyQuota(quota, existing);
        await _db.SaveChangesAsync();

        await _eventLog.LogAsync(EventSource.Auth, EventType.Info,
            $"Reseller quota updated for {reseller.Email}: {quota.MaxDomains} domains, {quota.MaxDatabases} databases, " +
            $"{quota.MaxDiskMb} MB disk, {quota.MaxBandwidthMb} MB bandwidth, {quota.MaxEmailAccounts} mailboxes, " +
            $"{quota.MaxFtpUsers} FTP users.", _currentUser.UserId);
    }

    /// <summary>
    /// For a reseller's client the plan must fit within the reseller's quota.
    /// </summary>
    public async Task AssignPlanAsync(string userId, int? planId)
    {
        // Self is allowed here, unlike suspend and delete, but the reseller ownership checks still
        // run.
        var user = await GetManageableUserAsync(userId, allowSelf: true);

        HostingPlan? plan = null;
        // A null planId clears the plan without any quota check.
        if (planId is int id)
        {
            plan = await _db.HostingPlans.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id)
                   ?? throw new InvalidOperationException("Hosting plan not found.");
            // The plan is checked against the target user's reseller, not the caller's, so an
            // admin is held to the same quota.
            var error = await CheckPlanFitsResellerAsync(user.ResellerId, plan);
            if (error != null) throw new InvalidOperationException(error);
        }

        user.HostingPlanId = planId;
        ThrowOnFailure(await _um.UpdateAsync(user));
        await _eventLog.LogAsync(EventSource.Auth, EventType.Info,
            $"Plan for {user.Email} set to {plan?.Name ?? "none"}.", _currentUser.UserId);
    }

    // ── Creation ──────────────────────────────────────────────────────────

    /// <summary>
    /// Admins and resellers only; a reseller's clients are always its own. An empty reseller id
    /// from an admin creates a client with no reseller.
    /// </summary>
    public async Task<IdentityResult> CreateClientAsync(string fullName, string email, string password, string resellerId, int? planId)
    {
        // A reseller's own id is forced; an admin's argument is used as given.
        if (IsReseller) resellerId = _currentUser.UserId!;
        else EnsureAdmin();

        // An empty or whitespace id means a client with no reseller.
        string? resolvedReseller = string.IsNullOrWhiteSpace(resellerId) ? null : resellerId;
        if (resolvedReseller != null)
        {
            var reseller = await _um.FindByIdAsync(resolvedReseller);
            // Failures here come back as IdentityResult errors with their own codes instead of
            // exceptions, matching what CreateWithRoleAsync returns.
            if (reseller == null || !await _um.IsInRoleAsync(reseller, "Reseller"))
                return Fail("ResellerNotFound", "Reseller not found.");
            if (!reseller.IsActive)
                return Fail("ResellerSuspended", "The reseller account is suspended.");
        }

        if (planId is int id)
        {
            var plan = await _db.HostingPlans.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id);
            if (plan == null) return Fail("PlanNotFound", "Hosting plan not found.");
            // When there is no reseller, or the reseller has no quota row, the plan passes.
            var error = await CheckPlanFitsResellerAsync(resolvedReseller, plan);
            if (error != null) return Fail("QuotaExceeded", error);
        }

        var user = NewUser(fullName, email);
        user.ResellerId    = resolvedReseller;
        user.HostingPlanId = planId;

        // A failed result, including a duplicate email, is returned unchanged and nothing is
        // logged.
        var result = await CreateWithRoleAsync(user, password, "Client");
        if (!result.Succeeded) return result;

        await _eventLog.LogAsync(EventSource.Auth, EventType.Info,
            $"Client {email} created by {_currentUser.UserId}.", _currentUser.UserId);
        return result;
    }

    /// <summary>
    /// Admin only; the reseller gets the given quota.
    /// </summary>
    public async Task<IdentityResult> CreateResellerAsync(string fullName, string email, string password, ResellerQuota quota)
    {
        EnsureAdmin();
        // Checked before the account exists, so a negative quota creates nothing.
        ValidateQuota(quota);

        var user = NewUser(fullName, email);
        var result = await CreateWithRoleAsync(user, password, "Reseller");
        if (!result.Succeeded) return result;

        // The quota row is added only after the account and its role were created.
        var row = new ResellerQuota { ResellerId = user.Id };
        CopyQuota(quota, row);
        _db.ResellerQuotas.Add(row);
        await _db.SaveChangesAsync();

        await _eventLog.LogAsync(EventSource.Auth, EventType.Info,
            $"Reseller {email} created by {_currentUser.UserId}.", _currentUser.UserId);
        return result;
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private IQueryable<AppUser> VisibleUsers()
    {
        // An admin gets the whole Users set; a reseller gets the users whose ResellerId is the
        // caller's id.
        if (IsAdmin) return _db.Users;
        if (IsReseller) return _db.Users.Where(u => u.ResellerId == _currentUser.UserId);
        throw new UnauthorizedAccessException("Only Admins and Resellers can manage users.");
    }

    private void EnsureAdmin()
    {
        if (!IsAdmin)
            throw new UnauthorizedAccessException("Only Admins can do this.");
    }

    /// <summary>
    /// Loads a user the caller may change: never the caller itself (unless allowed), and for a
    /// reseller only its own clients, never an Admin or Reseller.
    /// </summary>
    private async Task<AppUser> GetManageableUserAsync(string id, bool allowSelf = false)
    {
        // Checks run in order: caller role, self, existence, then ownership. For example, a
        // reseller passing an unknown id gets "User not found".
        if (!IsAdmin && !IsReseller)
            throw new UnauthorizedAccessException("Only Admins and Resellers can manage users.");
        if (!allowSelf && id == _currentUser.UserId)
            throw new InvalidOperationException("You cannot do this to your own account.");

        var user = await _um.FindByIdAsync(id)
                   ?? throw new InvalidOperationException("User not found.");

        if (IsReseller)
        {
            if (user.ResellerId != _currentUser.UserId)
                throw new UnauthorizedAccessException("You can only manage your own clients.");
            if (await _um.IsInRoleAsync(user, "Admin") || await _um.IsInRoleAsync(user, "Reseller"))
                throw new UnauthorizedAccessException("Cannot manage Admin or Reseller accounts.");
        }
        return user;
    }

    private async Task<Dictionary<string, List<string>>> LoadRolesAsync(List<string> userIds)
    {
        // Joins UserRoles to Roles in one query, and a null role name becomes "".
        var pairs = await (from ur in _db.UserRoles
                           join r in _db.Roles on ur.RoleId equals r.Id
                           where userIds.Contains(ur.UserId)
                           select new { ur.UserId, r.Name }).ToListAsync();
        return pairs.GroupBy(p => p.UserId)
                    .ToDictionary(g => g.Key, g => g.Select(p => p.Name ?? "").ToList());
    }

    /// <summary>
    /// The highest-ranked role wins: Admin, Reseller, Client, DomainUser.
    /// </summary>
    private static string PrimaryRole(List<string> roles)
    {
        // Checked in rank order, so ["Client","Reseller"] gives "Reseller". A list of only unknown
        // roles gives its first entry, and an empty list gives "".
        foreach (var role in new[] { "Admin", "Reseller", "Client", "DomainUser" })
            if (roles.Contains(role)) return role;
        return roles.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Null when the plan fits, or when there is no reseller or the reseller has no quota row.
    /// </summary>
    private async Task<string?> CheckPlanFitsResellerAsync(string? resellerId, HostingPlan plan)
    {
        if (resellerId == null) return null;
        var quota = await _db.ResellerQuotas.AsNoTracking().FirstOrDefaultAsync(q => q.ResellerId == resellerId);
        if (quota == null) return null;

        // Each limit is compared separately with strict greater-than, and every exceeded limit is
        // named. With a quota of 10 domains, a 10-domain plan fits and an 11-domain plan adds
        // "domains".
        var over = new List<string>();
        if (plan.MaxDomains > quota.MaxDomains) over.Add("domains");
        if (plan.MaxDatabases > quota.MaxDatabases) over.Add("databases");
        if (plan.DiskQuotaMb > quota.MaxDiskMb) over.Add("disk");
        if (plan.BandwidthQuotaMb > quota.MaxBandwidthMb) over.Add("bandwidth");
        if (plan.MaxEmailAccounts > quota.MaxEmailAccounts) over.Add("email accounts");
        if (plan.MaxFtpUsers > quota.MaxFtpUsers) over.Add("FTP users");

        return over.Count == 0
            ? null
            : $"Plan '{plan.Name}' exceeds the reseller quota for: {string.Join(", ", over)}.";
    }

    private static void ValidateQuota(ResellerQuota quota)
    {
        // Zero is allowed; only negative values are refused.
        if (quota.MaxDomains < 0 || quota.MaxDatabases < 0 || quota.MaxDiskMb < 0 ||
            quota.MaxBandwidthMb < 0 || quota.MaxEmailAccounts < 0 || quota.MaxFtpUsers < 0)
            throw new ArgumentException("Quota values cannot be negative.");
    }

    private static void CopyQuota(ResellerQuota from, ResellerQuota to)
    {
        to.MaxDomains       = from.MaxDomains;
        to.MaxDatabases     = from.MaxDatabases;
        to.MaxDiskMb        = from.MaxDiskMb;
        to.MaxBandwidthMb   = from.MaxBandwidthMb;
        to.MaxEmailAccounts = from.MaxEmailAccounts;
        to.MaxFtpUsers      = from.MaxFtpUsers;
    }

    /// <summary>
    /// The trimmed email serves as both user name and email. The account starts active and already
    /// confirmed.
    /// </summary>
    private static AppUser NewUser(string fullName, string email) => new()
    {
        UserName       = email.Trim(),
        Email          = email.Trim(),
        FullName       = fullName.Trim(),
        IsActive       = true,
        CreatedAt      = DateTime.UtcNow,
        EmailConfirmed = true
    };

    /// <summary>
    /// Refuses a duplicate email, assigns the next ClientNumber (highest plus one, as
    /// HostedDatabaseService does), creates the user and adds the role.
    /// </summary>
    private async Task<IdentityResult> CreateWithRoleAsync(AppUser user, string password, string role)
    {
        // Uses Identity's own DuplicateEmail error, so callers see the same shape as other
        // Identity failures.
        if (await _um.FindByEmailAsync(user.Email!) != null)
            return IdentityResult.Failed(_um.ErrorDescriber.DuplicateEmail(user.Email!));

        // Highest ClientNumber plus one. On an empty table the max is null, so the first user gets
        // 1; an existing max of 41 gives 42.
        user.ClientNumber = (await _db.Users.MaxAsync(u => (int?)u.ClientNumber)).GetValueOrDefault() + 1;

        // CreateAsync validates and hashes the password; a failure returns before any role work.
        var result = await _um.CreateAsync(user, password);
        if (!result.Succeeded) return result;

        // The role is created on demand the first time it is needed.
        if (!await _roles.RoleExistsAsync(role))
            await _roles.CreateAsync(new IdentityRole(role));
        var roleResult = await _um.AddToRoleAsync(user, role);
        if (!roleResult.Succeeded)
        {
            // A user without its role would sign in with the wrong rights, so it is removed.
            await _um.DeleteAsync(user);
            return roleResult;
        }
        return result;
    }

    private static IdentityResult Fail(string code, string description) =>
        IdentityResult.Failed(new IdentityError { Code = code, Description = description });

    /// <summary>
    /// Turns a failed Identity result into an InvalidOperationException whose message is the error
    /// descriptions joined with spaces, for methods that do not return IdentityResult.
    /// </summary>
    private static void ThrowOnFailure(IdentityResult result)
    {
        if (!result.Succeeded)
            throw new InvalidOperationException(string.Join(" ", result.Errors.Select(e => e.Description)));
    }
}
