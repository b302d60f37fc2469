/*
 * Records which user and reseller own each database and database user on a server instance, keyed
 * by engine, instance id and name (plus host for users), and answers ownership questions from
 * those rows. Each method opens its own short-lived context from the factory, so no tracked
 * entities are shared between calls. Register and Unregister methods write rows, while the Owns,
 * Assert and Filter methods read them, with the Admin role skipping those checks. Non-admins also
 * get a per-client name prefix, and the ForOwner variants attribute rows to an explicit user id
 * instead of the current user.
 */
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

public class HostedDatabaseService : IHostedDatabaseService
{
    private readonly IDbContextFactory<AppDbContext> _dbf;
    private readonly ICurrentUserService _currentUser;

    public HostedDatabaseService(IDbContextFactory<AppDbContext> dbf, ICurrentUserService currentUser)
    {
        _dbf = dbf;
        _currentUser = currentUser;
    }

    /// <summary>
    /// The comparison is exact and case-sensitive, so only the literal role "Admin" gets the bypass
    /// used by the ownership, filter and prefix methods.
    /// </summary>
    private bool IsAdmin => _currentUser.Role == "Admin";

    public async Task RegisterAsync(string engine, string instanceId, string dbName, int? domainId = null)
    {
        await using var _db = _dbf.CreateDbContext();
        // IgnoreQueryFilters lets the duplicate check see rows that any query filters on the
        // context would hide. A row already registered under another owner still counts, so the
        // call returns without changing it.
        var existing = await _db.HostedDatabases.IgnoreQueryFilters()
            .FirstOrDefaultAsync(h => h.Engine == engine && h.InstanceId == instanceId && h.DbName == dbName);
        if (existing != null) return;

        _db.HostedDatabases.Add(new HostedDatabase
        {
            Engine     = engine,
            InstanceId = instanceId,
            DbName     = dbName,
            OwnerId    = _currentUser.UserId,
            ResellerId = _currentUser.Role == "Reseller" ? _currentUser.UserId : _currentUser.ResellerId,
            DomainId   = domainId,
            CreatedAt  = DateTime.UtcNow
        });
        await _db.SaveChangesAsync();
    }

    public async Task UnregisterAsync(string engine, string instanceId, string dbName)
    {
        await using var _db = _dbf.CreateDbContext();
        // This query keeps any configured query filters, so a row hidden from the current user is
        // not found and nothing is removed.
        var row = await _db.HostedDatabases
            .FirstOrDefaultAsync(h => h.Engine == engine && h.InstanceId == instanceId && h.DbName == dbName);
        if (row != null)
        {
            _db.HostedDatabases.Remove(row);
            await _db.SaveChangesAsync();
        }
    }

    public async Task<bool> OwnsAsync(string engine, string instanceId, string dbName)
    {
        if (IsAdmin) return true;
        await using var _db = _dbf.CreateDbContext();
        // The query matches only on engine, instance and name. Any per-user restriction comes from
        // query filters configured on the context.
        return await _db.HostedDatabases
            .AnyAsync(h => h.Engine == engine && h.InstanceId == instanceId && h.DbName == dbName);
    }

    public async Task AssertOwnershipAsync(string engine, string instanceId, string dbName)
    {
        // Throwing instead of returning false lets callers guard an operation with a single
        // awaited call.
        if (!await OwnsAsync(engine, instanceId, dbName))
            throw new UnauthorizedAccessException($"You do not have access to database '{dbName}'.");
    }

    public async Task<List<T>> FilterOwnedAsync<T>(string engine, string instanceId, IEnumerable<T> serverItems, Func<T, string> nameOf)
    {
        if (IsAdmin) return serverItems.ToList();

        await using var _db = _dbf.CreateDbContext();
        // All registered names for the instance are loaded in one query, and the server list is
        // then matched in memory.
        var owned = await _db.HostedDatabases
            .Where(h => h.Engine == engine && h.InstanceId == instanceId)
            .Select(h => h.DbName)
            .ToListAsync();
        // Names match case-insensitively here. For example, an owned "Shop" keeps a server item
        // reported as "shop".
        var ownedSet = new HashSet<string>(owned, StringComparer.OrdinalIgnoreCase);
        return serverItems.Where(i => ownedSet.Contains(nameOf(i))).ToList();
    }

    public async Task RegisterUserAsync(string engine, string instanceId, string username, string host = "")
    {
        await using var _db = _dbf.CreateDbContext();
        var existing = await _db.HostedDatabaseUsers.IgnoreQueryFilters()
            .FirstOrDefaultAsync(u => u.Engine == engine && u.InstanceId == instanceId && u.Username == username && u.Host == host);
        if (existing != null) return;

        _db.HostedDatabaseUsers.Add(new HostedDatabaseUser
        {
            Engine     = engine,
            InstanceId = instanceId,
            Username   = username,
            Host       = host,
            OwnerId    = _currentUser.UserId,
            ResellerId = _currentUser.Role == "Reseller" ? _currentUser.UserId : _currentUser.ResellerId,
            CreatedAt  = DateTime.UtcNow
        });
        await _db.SaveChangesAsync();
    }

    public async Task UnregisterUserAsync(string engine, string instanceId, string username, string host = "")
    {
        await using var _db = _dbf.CreateDbContext();
        var row = await _db.HostedDatabaseUsers
            .FirstOrDefaultAsync(u => u.Engine == engine && u.InstanceId == instanceId && u.Username == username && u.Host == host);
        if (row != null)
        {
            _db.HostedDatabaseUsers.Remove(row);
            await _db.SaveChangesAsync();
        }
    }

    public async Task<bool> OwnsUserAsync(string engine, string instanceId, string username, string host = "")
    {
        if (IsAdmin) return true;
        await using var _db = _dbf.CreateDbContext();
        return await _db.HostedDatabaseUsers
            .AnyAsync(u => u.Engine == engine && u.InstanceId == instanceId && u.Username == username && u.Host == host);
    }

    public async Task AssertUserOwnershipAsync(string engine, string instanceId, string username, string host = "")
    {
        if (!await OwnsUserAsync(engine, instanceId, username, host))
            throw new UnauthorizedAccessException($"You do not have access to database user '{username}'.");
    }

    public async Task<List<T>> FilterOwnedUsersAsync<T>(string engine, string instanceId, IEnumerable<T> serverItems, Func<T, string> nameOf, Func<T, string>? hostOf = null)
    {
        if (IsAdmin) return serverItems.ToList();

        await using var _db = _dbf.CreateDbContext();
        var owned = await _db.HostedDatabaseUsers
            .Where(u => u.Engine == engine && u.InstanceId == instanceId)
            .Select(u => new { u.Username, u.Host })
            .ToListAsync();
        // Username and host are joined with a NUL separator into one key, so ("ab","c") and
        // ("a","bc") stay distinct.
        var ownedSet = new HashSet<string>(
            owned.Select(o => o.Username + "\0" + o.Host),
            StringComparer.OrdinalIgnoreCase);
        // When hostOf is null every server item is matched with an empty host, so only rows
        // registered with host "" keep it.
        return serverItems.Where(i => ownedSet.Contains(nameOf(i) + "\0" + (hostOf != null ? hostOf(i) : ""))).ToList();
    }

    // Returns the current user's "c{N}_" prefix (empty for admins), auto-assigning N if the
    // user doesn't have one yet.
    public async Task<string> GetPrefixAsync()
    {
        if (IsAdmin) return string.Empty;

        await using var _db = _dbf.CreateDbContext();
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == _currentUser.UserId);
        if (user == null) return string.Empty;
        // A ClientNumber of 0 means none is assigned yet. The new number is the current maximum
        // plus one: with existing numbers 3 and 7 it becomes 8, and if every user still has 0 it
        // becomes 1.
        if (user.ClientNumber == 0)
        {
            user.ClientNumber = (await _db.Users.MaxAsync(u => (int?)u.ClientNumber)).GetValueOrDefault() + 1;
            await _db.SaveChangesAsync();
        }
        return $"c{user.ClientNumber}_";
    }

    public async Task<string> ApplyPrefixAsync(string name)
    {
        var prefix = await GetPrefixAsync();
        // The name is returned unchanged when the prefix is empty (admin or unknown user) or the
        // name already starts with it in any case. With prefix "c8_", "C8_shop" stays as it is and
        // "shop" becomes "c8_shop".
        return string.IsNullOrEmpty(prefix) || name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? name
            : prefix + name;
    }

    // Owner-explicit registration (provisioning flow). Ownership is resolved by user id,
    // no current ICurrentUserService requirement, so it's safe outside any authenticated
    // request scope; the reseller is derived from the owner's own ResellerId.
    public async Task RegisterForOwnerAsync(string engine, string instanceId, string dbName, string ownerId, int? domainId = null)
    {
        await using var _db = _dbf.CreateDbContext();
        // The call fails before touching any hosted row when the id has no user.
        var owner = await _db.Users.FirstOrDefaultAsync(u => u.Id == ownerId)
            ?? throw new InvalidOperationException("Owner not found.");
        var existing = await _db.HostedDatabases.IgnoreQueryFilters()
            .FirstOrDefaultAsync(h => h.Engine == engine && h.InstanceId == instanceId && h.DbName == dbName);
        // Unlike RegisterAsync, an existing row is reassigned to the given owner, that owner's
        // reseller and the given domain. A null domainId clears the stored domain.
        if (existing != null)
        {
            existing.OwnerId = ownerId;
            existing.ResellerId = owner.ResellerId;
            existing.DomainId = domainId;
        }
        else
        {
            _db.HostedDatabases.Add(new HostedDatabase
            {
                Engine = engine, InstanceId = instanceId, DbName = dbName,
                OwnerId = ownerId, ResellerId = owner.ResellerId, DomainId = domainId,
                CreatedAt = DateTime.UtcNow,
            });
        }
        await _db.SaveChangesAsync();
    }

    public async Task RegisterUserForOwnerAsync(string engine, string instanceId, string username, string host, string ownerId)
    {
        await using var _db = _dbf.CreateDbContext();
        var owner = await _db.Users.FirstOrDefaultAsync(u => u.Id == ownerId)
            ?? throw new InvalidOperationException("Owner not found.");
        var existing = await _db.HostedDatabaseUsers.IgnoreQueryFilters()
            .FirstOrDefaultAsync(u => u.Engine == engine && u.InstanceId == instanceId && u.Username == username && u.Host == host);
        if (existing != null)
        {
            existing.OwnerId = ownerId;
            // Users are reassigned in the same way. Host is part of the key, so the same username
            // on another host is a separate row.
            existing.ResellerId = owner.ResellerId;
        }
        else
        {
            _db.HostedDatabaseUsers.Add(new HostedDatabaseUser
            {
                Engine = engine, InstanceId = instanceId, Username = username, Host = host,
                OwnerId = ownerId, ResellerId = owner.ResellerId, CreatedAt = DateTime.UtcNow,
            });
        }
        await _db.SaveChangesAsync();
    }
}
