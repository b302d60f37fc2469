using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Answers whether a user may touch a resource; admins pass every check, everyone else only for
/// rows whose OwnerId matches (domains also through their reseller or a DomainAccess grant).
/// </summary>
public class ResourceOwnershipService
{
    private readonly AppDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public ResourceOwnershipService(AppDbContext db, ICurrentUserService currentUser)
    {
        _db = db; _currentUser = currentUser;
    }

    public async Task<bool> CanAccessDomainAsync(int domainId, string? userId = null)
    {
        // With no user passed, the current user is checked; the admin shortcut always looks at the
        // current user's role, not the given user's.
        userId ??= _currentUser.UserId;
        if (_currentUser.Role == "Admin") return true;
        // Domains are also reachable by their reseller and by domain users granted access, not only by the direct owner.
        return await _db.Domains.AnyAsync(d => d.Id == domainId && (d.OwnerId == userId || d.ResellerId == userId))
            || await _db.DomainAccesses.AnyAsync(a => a.DomainId == domainId && a.UserId == userId);
    }

    /// <summary>
    /// Database access follows the owning domain, so the argument is a domain id.
    /// </summary>
    public async Task<bool> CanAccessDatabaseAsync(int domainId, string? userId = null) => await CanAccessDomainAsync(domainId, userId);

    public async Task<bool> CanAccessMailboxAsync(int mailboxId, string? userId = null)
    {
        userId ??= _currentUser.UserId;
        if (_currentUser.Role == "Admin") return true;
        return await _db.Mailboxes.AnyAsync(m => m.Id == mailboxId && m.OwnerId == userId);
    }

    public async Task<bool> CanAccessFtpAccountAsync(int ftpId, string? userId = null)
    {
        userId ??= _currentUser.UserId;
        if (_currentUser.Role == "Admin") return true;
        return await _db.FtpAccounts.AnyAsync(f => f.Id == ftpId && f.OwnerId == userId);
    }

    public async Task<bool> CanAccessBackupJobAsync(int jobId, string? userId = null)
    {
        userId ??= _currentUser.UserId;
        if (_currentUser.Role == "Admin") return true;
        return await _db.BackupJobs.AnyAsync(b => b.Id == jobId && b.OwnerId == userId);
    }
    
    /// <summary>
    /// Asserts that the current user has ownership over the given domain.
    /// Throws UnauthorizedAccessException when ownership fails.
    /// </summary>
    public async Task AssertDomainAccessAsync(int domainId)
    {
        // Same rule as CanAccessDomainAsync for the current user, but failure throws instead of
        // returning false.
        if (!await CanAccessDomainAsync(domainId))
        {
            throw new UnauthorizedAccessException("You do not own this domain.");
        }
    }
}
