using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Keeps the ActiveSessions table: one row per sign-in, shown and killed from the Security Center.
/// </summary>
public class SessionTrackingService
{
    private readonly IDbContextFactory<AppDbContext> _dbf;
    private readonly IHttpContextAccessor _http;
    private readonly UserManager<AppUser> _userManager;
    private readonly IConfiguration _config;

    public SessionTrackingService(IDbContextFactory<AppDbContext> dbf, IHttpContextAccessor http,
        UserManager<AppUser> userManager, IConfiguration config)
    {
        _dbf = dbf;
        _http = http;
        _userManager = userManager;
        _config = config;
    }

    public async Task CreateSessionAsync(ActiveSession session)
    {
        await using var db = _dbf.CreateDbContext();
        var now = DateTime.UtcNow;
        session.CreatedAt = now;
        session.LastActivityAt = now;
        db.ActiveSessions.Add(session);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Marks the user's current session (see FindCurrentAsync) as having passed MFA.
    /// </summary>
    public async Task UpdateMfaPassedAsync(string userId)
    {
        await using var db = _dbf.CreateDbContext();
        var session = await FindCurrentAsync(db, userId, pendingMfaOnly: true);
        if (session == null) return;
        session.MfaPassed = true;
        session.LastActivityAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Removes the session of the signing-out request.
    /// </summary>
    public async Task EndSessionForCurrentAsync(string userId)
    {
        if (string.IsNullOrEmpty(userId)) return;
        await using var db = _dbf.CreateDbContext();
        var session = await FindCurrentAsync(db, userId, pendingMfaOnly: false);
        if (session == null) return;
        db.ActiveSessions.Remove(session);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Deletes sessions idle longer than Identity:SessionTimeoutMinutes (480 by default, the
    /// auth cookie's lifetime). Returns how many were removed.
    /// </summary>
    public async Task<int> ExpireStaleSessionsAsync()
    {
        var minutes = _config.GetValue("Identity:SessionTimeoutMinutes", 480);
        if (minutes <= 0) minutes = 480;
        var cutoff = DateTime.UtcNow.AddMinutes(-minutes);

        await using var db = _dbf.CreateDbContext();
        var stale = await db.ActiveSessions.Where(s => s.LastActivityAt < cutoff).ToListAsync();
        if (stale.Count == 0) return 0;
        db.ActiveSessions.RemoveRange(stale);
        await db.SaveChangesAsync();
        return stale.Count;
    }

    /// <summary>
    /// All tracked sessions, most recently active first.
    /// </summary>
    public async Task<List<ActiveSession>> GetActiveSessionsAsync()
    {
        await using var db = _dbf.CreateDbContext();
        var list = await db.ActiveSessions.AsNoTracking().ToListAsync();
        return list.OrderByDescending(s => s.LastActivityAt).ToList();
    }

    /// <summary>
    /// Removes the session and renews the owner's security stamp, so the owner's auth cookies
    /// are refused at their next validation.
    /// </summary>
    public async Task KillSessionAsync(string sessionId)
    {
        await using var db = _dbf.CreateDbContext();
        var session = await db.ActiveSessions.FirstOrDefaultAsync(s => s.SessionId == sessionId);
        if (session == null) return;
        db.ActiveSessions.Remove(session);
        await db.SaveChangesAsync();
        await RenewStampAsync(session.UserId);
    }

    /// <summary>
    /// Kills every session except those of <paramref name="exceptUserId"/> (the admin doing it).
    /// Returns how many were removed.
    /// </summary>
    public async Task<int> KillAllSessionsAsync(string? exceptUserId = null)
    {
        await using var db = _dbf.CreateDbContext();
        var sessions = await db.ActiveSessions
            .Where(s => exceptUserId == null || s.UserId != exceptUserId)
            .ToListAsync();
        if (sessions.Count == 0) return 0;
        db.ActiveSessions.RemoveRange(sessions);
        await db.SaveChangesAsync();
        foreach (var userId in sessions.Select(s => s.UserId).Distinct())
            await RenewStampAsync(userId);
        return sessions.Count;
    }

    /// <summary>
    /// The user's session that matches this request's IP and user agent, else their latest one.
    /// </summary>
    private async Task<ActiveSession?> FindCurrentAsync(AppDbContext db, string userId, bool pendingMfaOnly)
    {
        var sessions = await db.ActiveSessions
            .Where(s => s.UserId == userId && (!pendingMfaOnly || !s.MfaPassed))
            .ToListAsync();
        if (sessions.Count == 0) return null;

        var ctx = _http.HttpContext;
        var ip = ctx?.Connection.RemoteIpAddress?.ToString() ?? "";
        var agent = ctx?.Request.Headers.UserAgent.ToString() ?? "";
        var ordered = sessions.OrderByDescending(s => s.CreatedAt).ToList();
        return ordered.FirstOrDefault(s => s.IpAddress == ip && s.UserAgent == agent) ?? ordered[0];
    }

    private async Task RenewStampAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user != null) await _userManager.UpdateSecurityStampAsync(user);
    }
}
