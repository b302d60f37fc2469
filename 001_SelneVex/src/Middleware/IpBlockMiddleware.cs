using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Middleware;

/// <summary>
/// Rejects requests from blocked IPs or CIDR ranges held in a cached copy of the BlockedIps table,
/// except addresses on the admin allow list.
/// </summary>
public class IpBlockMiddleware
{
    private readonly RequestDelegate _next;

    // Refresh from DB at most every 15s per process (single-instance panel) instead of
    // querying SQLite on every single HTTP request.
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(15);
    /// <summary>
    /// The sets are swapped whole on refresh, never changed in place, so readers never see a
    /// half-built set.
    /// </summary>
    private volatile HashSet<string> _blocked = new(StringComparer.OrdinalIgnoreCase);
    private volatile List<string> _blockedCidr = new();
    private DateTime _lastLoadUtc = DateTime.MinValue;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public IpBlockMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, IServiceScopeFactory scopeFactory, IConfiguration config)
    {
        await RefreshIfStaleAsync(scopeFactory);

        // Canonical() normalizes IPv4-mapped IPv6 (::ffff:x.x.x.x) so v4 blocks can't be bypassed via
        // the IPv6 socket form of the same address.
        string remoteIp = IpUtils.Canonical(context.Connection.RemoteIpAddress);
        if (!string.IsNullOrEmpty(remoteIp) &&
            (_blocked.Contains(remoteIp) || IpUtils.MatchesAny(remoteIp, _blockedCidr)))
        {
            // Admin IPs are always exempt
            var allowedIPs = config.GetSection("Security:AdminAllowedIPs").Get<string[]>() ?? Array.Empty<string>();
            // Unlike the HTTPS middleware, the admin list here goes through MatchesAny, so it may
            // hold ranges as well as exact addresses.
            if (!IpUtils.MatchesAny(remoteIp, allowedIPs))
            {
                context.Response.StatusCode = 403;
                await context.Response.WriteAsync("Your IP address has been blocked due to suspicious activity.");
                return;
            }
        }

        await _next(context);
    }

    private async Task RefreshIfStaleAsync(IServiceScopeFactory scopeFactory)
    {
        // Only the first load waits for the lock. Later refreshes skip if another one is running,
        // so requests keep using the old sets.
        bool initialLoad = _lastLoadUtc == DateTime.MinValue;
        if (!initialLoad && DateTime.UtcNow - _lastLoadUtc < CacheTtl) return;

        // First load must block until done or the window is fail-open.
        if (initialLoad) await _refreshLock.WaitAsync();
        else if (!await _refreshLock.WaitAsync(0)) return; // another refresh is in progress
        try
        {
            // Checked again inside the lock because another request may have refreshed while this
            // one waited.
            if (_lastLoadUtc != DateTime.MinValue && DateTime.UtcNow - _lastLoadUtc < CacheTtl) return;

            using var scope = scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            var now = DateTime.UtcNow;
            // Expired entries are deactivated and their firewall rules removed. A failing removal
            // is ignored so one bad rule cannot stop the rest.
            var expired = await db.BlockedIps.Where(b => b.IsActive && b.ExpiresAt != null && b.ExpiresAt < now).ToListAsync();
            if (expired.Count > 0)
            {
                var firewall = scope.ServiceProvider.GetRequiredService<IFirewallService>();
                foreach (var b in expired)
                {
                    b.IsActive = false;
                    try { await firewall.RemoveBlockRuleAsync(b.IpAddress); } catch { /* firewall rule may be absent */ }
                }
                await db.SaveChangesAsync();
            }

            var active = await db.BlockedIps.Where(b => b.IsActive && (b.ExpiresAt == null || b.ExpiresAt >= now)).Select(b => b.IpAddress).ToListAsync();
            // Entries containing '/' are treated as CIDR ranges and everything else as single
            // addresses.
            _blocked = new HashSet<string>(active.Where(a => !a.Contains('/')), StringComparer.OrdinalIgnoreCase);
            _blockedCidr = active.Where(a => a.Contains('/')).ToList();
            _lastLoadUtc = DateTime.UtcNow;
        }
        finally
        {
            _refreshLock.Release();
        }
    }
}
