/*
 * Detects repeated failed logins from one address and blocks it, keeps the list of blocked
 * addresses and records sensitive actions in the event log. Failures are not kept in a store of
 * their own: CheckLoginAnomalyAsync counts recent Auth warnings and errors for the address in the
 * EventLogs table, so it relies on failed logins being logged that way with the IP. A block is an
 * active BlockedIps row plus a firewall rule; UnblockIpAsync undoes both and also releases any
 * block held by the DDoS protection service.
 */
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Lightweight intrusion detection + audit: brute-force auto-block, IP blocklist management,
/// and a sensitive-action audit trail.
/// </summary>
public class SecurityAuditService
{
    private readonly IDbContextFactory<AppDbContext>         _dbf;
    private readonly IEventLogService                        _eventLog;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly IFirewallService                        _firewall;
    private readonly IDdosProtectionService                  _ddos;

    public SecurityAuditService(
        IDbContextFactory<AppDbContext> dbf, IEventLogService eventLog,
        Microsoft.Extensions.Configuration.IConfiguration config,
        IFirewallService firewall, IDdosProtectionService ddos)
    {
        _dbf      = dbf;
        _eventLog = eventLog;
        _config   = config;
        _firewall = firewall;
        _ddos     = ddos;
    }

    /// <summary>
    /// Called after each login attempt. On a failed login, checks if this IP has exceeded the
    /// failure threshold within the window; if so, auto-blocks it (if not an admin-allowed IP).
    /// </summary>
    public async Task CheckLoginAnomalyAsync(string ip, bool success)
    {
        if (success) return;
        if (string.IsNullOrWhiteSpace(ip)) return;

        // With the defaults, five logged failures within ten minutes block the address for 24
        // hours.
        int threshold  = _config.GetValue<int>("Security:Ids:FailureThreshold", 5);
        int windowMins = _config.GetValue<int>("Security:Ids:WindowMinutes", 10);
        int blockHours = _config.GetValue<int>("Security:Ids:BlockHours", 24);
        var adminIps   = _config.GetSection("Security:AdminAllowedIPs").Get<string[]>() ?? Array.Empty<string>();
        // Exact string comparison; an address written differently from the configured entry is not
        // treated as an admin IP.
        bool isAdminIp = adminIps.Contains(ip);

        await using var _db = _dbf.CreateDbContext();

        var cutoff = DateTime.UtcNow.AddMinutes(-windowMins);
        int failures = await _db.EventLogs.CountAsync(e =>
            e.IpAddress == ip &&
            (e.EventType == EventType.Warning || e.EventType == EventType.Error) &&
            e.Source == EventSource.Auth &&
            e.Timestamp >= cutoff);

        // Example: with threshold 5, four failures in the window do nothing; the fifth gives a
        // count of 5 and triggers the block, and every later failure in the window also reaches
        // this branch.
        if (failures >= threshold)
        {
            if (isAdminIp)
            {
                await _eventLog.LogAsync(EventSource.Security, EventType.Warning,
                    $"ALERT: {threshold}+ failed logins from admin IP {ip} — not auto-blocking.");
                return;
            }

            // Later failures while the block is active find this row and add neither a second row
            // nor a second firewall rule.
            bool alreadyBlocked = await _db.BlockedIps.AnyAsync(b => b.IpAddress == ip && b.IsActive);
            if (!alreadyBlocked)
            {
                _db.BlockedIps.Add(new BlockedIp
                {
                    IpAddress = ip,
                    Reason    = $"Auto-blocked: {threshold}+ failed logins in {windowMins} minutes",
                    BlockedAt = DateTime.UtcNow,
                    ExpiresAt = DateTime.UtcNow.AddHours(blockHours),
                    IsActive  = true,
                });
                await _db.SaveChangesAsync();
                // A firewall error is logged instead of thrown, so the database block stays in
                // place without a matching rule.
                try { await _firewall.AddBlockRuleAsync(ip, "Auto-blocked: brute force"); }
                catch (Exception fwX) { await _eventLog.LogAsync(EventSource.Security, EventType.Warning, "Firewall block rule failed for " + ip + ": " + fwX.Message); }
                await _eventLog.LogAsync(EventSource.Security, EventType.Warning,
                    $"IP {ip} auto-blocked after {threshold}+ failed logins.");
            }
        }
    }

    /// <summary>
    /// Audit-logs a sensitive action with what/where and the acting user.
    /// </summary>
    public async Task RecordSensitiveActionAsync(string action, string? userId, string details)
    {
        await _eventLog.LogAsync(EventSource.Security, EventType.Warning,
            $"SENSITIVE ACTION [{action}]: {details}", userId);
    }

    public async Task<List<BlockedIp>> GetBlockedIpsAsync()
    {
        await using var _db = _dbf.CreateDbContext();
        // Filters on IsActive only, newest block first.
        return await _db.BlockedIps.AsNoTracking()
            .Where(b => b.IsActive)
            .OrderByDescending(b => b.BlockedAt)
            .ToListAsync();
    }

    public async Task UnblockIpAsync(int id)
    {
        await using var _db = _dbf.CreateDbContext();
        // An unknown id does nothing.
        var ip = await _db.BlockedIps.FindAsync(id);
        if (ip != null)
        {
            ip.IsActive = false;
            await _db.SaveChangesAsync();
            // The row is deactivated and saved before the firewall rule is removed and the DDoS
            // block released.
            await _firewall.RemoveBlockRuleAsync(ip.IpAddress);
            _ddos.ReleaseBlock(ip.IpAddress);
            await _eventLog.LogAsync(EventSource.Security, EventType.Info,
                $"IP {ip.IpAddress} manually unblocked.");
        }
    }
}
