/*
 * Keeps firewall rules in the database and mirrors them into Windows Firewall through
 * WindowsFirewallHelper, using the rule name as the only link between a stored row and the OS
 * rule. Mutating methods save to the database and then call ApplyWindowsRule or RemoveWindowsRule.
 * Those helpers swallow every exception, so a database change stands even when the OS update
 * fails. Most changes are also written to the event log with the current user's id. Automatic IP
 * blocks use a name built from the address, so that RemoveBlockRuleAsync can find them again.
 */
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Firewall management — stores rules in DB and applies them via WindowsFirewallHelper NuGet.
/// </summary>
public class FirewallService : IFirewallService
{
    private readonly IDbContextFactory<AppDbContext> _dbf;
    private readonly IEventLogService _eventLog;
    private readonly InputValidationService _validation;
    private readonly ICurrentUserService _currentUser;

    public FirewallService(
        IDbContextFactory<AppDbContext> dbf,
        IEventLogService eventLog,
        InputValidationService validation,
        ICurrentUserService currentUser)
    {
        _dbf        = dbf;
        _eventLog   = eventLog;
        _validation = validation;
        _currentUser = currentUser;
    }

    public async Task<List<FirewallRule>> GetRulesAsync()
    {
        await using var _db = _dbf.CreateDbContext();
        // Read-only and ordered by name; EnsureRulesAsync uses it only to collect the names that
        // already exist.
        return await _db.FirewallRules.AsNoTracking().OrderBy(r => r.Name).ToListAsync();
    }

    public async Task<FirewallRule> AddRuleAsync(FirewallRule rule)
    {
        // A null or empty IpOrCidr is allowed and means no remote-address restriction. Validation
        // runs before the database is touched, so an invalid value throws and nothing is saved.
        if (!string.IsNullOrEmpty(rule.IpOrCidr) && !_validation.IsValidIpOrCidr(rule.IpOrCidr))
            throw new ArgumentException("Invalid IP or CIDR value.");

        await using var _db = _dbf.CreateDbContext();
        _db.FirewallRules.Add(rule);
        await _db.SaveChangesAsync();

        // Disabled rules are stored but not pushed to Windows.
        if (rule.IsEnabled)
            ApplyWindowsRule(rule);

        await _eventLog.LogAsync(EventSource.Firewall, EventType.Info,
            $"Firewall rule added: {rule.Name}", _currentUser.UserId);

        return rule;
    }

    public async Task UpdateRuleAsync(FirewallRule rule)
    {
        if (!string.IsNullOrEmpty(rule.IpOrCidr) && !_validation.IsValidIpOrCidr(rule.IpOrCidr))
            throw new ArgumentException("Invalid IP or CIDR value.");

        await using var _db = _dbf.CreateDbContext();
        _db.FirewallRules.Update(rule);
        // Update marks the entity as modified but does not save yet, so this still reads the
        // stored row, which gives the name before the rename. dbValues is null when no row has
        // this key, and then no old rule is removed.
        var dbValues = await _db.Entry(rule).GetDatabaseValuesAsync();
        var oldName = dbValues?.GetValue<string>(nameof(FirewallRule.Name));
        await _db.SaveChangesAsync();

        // ApplyWindowsRule replaces only rules that match the new name, so after a rename the OS
        // rule under the old name must be deleted here or it would stay active.
        if (!string.IsNullOrEmpty(oldName) && oldName != rule.Name)
            RemoveWindowsRule(oldName);

        // Called even for disabled rules; in that case it deletes the OS rule with this name and
        // adds nothing.
        ApplyWindowsRule(rule);

        await _eventLog.LogAsync(EventSource.Firewall, EventType.Info,
            $"Firewall rule updated: {rule.Name}", _currentUser.UserId);
    }

    public async Task DeleteRuleAsync(int ruleId)
    {
        await using var _db = _dbf.CreateDbContext();
        var rule = await _db.FirewallRules.FindAsync(ruleId);
        if (rule != null)
        {
            // The Windows rule is removed before the row is deleted. An id that is not found does
            // nothing and writes no log entry.
            RemoveWindowsRule(rule.Name);
            _db.FirewallRules.Remove(rule);
            await _db.SaveChangesAsync();

            await _eventLog.LogAsync(EventSource.Firewall, EventType.Warning,
                $"Firewall rule deleted: {rule.Name}", _currentUser.UserId);
        }
    }

    public async Task SetRuleEnabledAsync(int ruleId, bool enabled)
    {
        await using var _db = _dbf.CreateDbContext();
        var rule = await _db.FirewallRules.FindAsync(ruleId);
        if (rule != null)
        {
            // FindAsync returns a tracked entity, so SaveChanges persists the flag;
            // ApplyWindowsRule then adds the OS rule or deletes it.
            rule.IsEnabled = enabled;
            await _db.SaveChangesAsync();
            ApplyWindowsRule(rule);
        }
    }

    public async Task AddBlockRuleAsync(string ip, string reason)
    {
        // Unlike AddRuleAsync, an invalid address returns quietly instead of throwing.
        if (!_validation.IsValidIpOrCidr(ip)) return;

        await using var _db = _dbf.CreateDbContext();
        var ruleName = $"SelneVex-AutoBlock-{ip.Replace('.', '-').Replace(':', '-')}";

        var rule = new FirewallRule
        {
            Name        = ruleName,
            Direction   = "Inbound",
            Action      = "Block",
            IpOrCidr    = ip,
            Protocol    = "Any",
            IsEnabled   = true,
            Description = reason
        };

        _db.FirewallRules.Add(rule);
        await _db.SaveChangesAsync();

        // With Port null and Protocol "Any", the OS rule covers every port and protocol from this
        // address.
        ApplyWindowsRule(rule);
    }

    public async Task RemoveBlockRuleAsync(string ip)
    {
        var ruleName = $"SelneVex-AutoBlock-{ip.Replace('.', '-').Replace(':', '-')}";
        // The OS rule is removed even when no matching row exists, and only the first row with
        // this name is deleted.
        RemoveWindowsRule(ruleName);

        await using var _db = _dbf.CreateDbContext();
        var rule = await _db.FirewallRules.FirstOrDefaultAsync(r => r.Name == ruleName);
        if (rule != null)
        {
            _db.FirewallRules.Remove(rule);
            await _db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Ensures the given rule set exists in the DB and is enforced in Windows Firewall.
    /// Existing rules (matched by name) are left untouched; missing ones are created and applied.
    /// </summary>
    public async Task EnsureRulesAsync(IEnumerable<FirewallRule> rules)
    {
        await using var _db = _dbf.CreateDbContext();

        // Names are compared case-insensitively, so a stored "block smb" causes an incoming "Block
        // SMB" to be skipped.
        var existing = (await GetRulesAsync())
            .Select(r => r.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var rule in rules)
        {
            if (existing.Contains(rule.Name)) continue;

            // Overwrites the caller's IsEnabled and CreatedAt. Each rule is saved on its own, so
            // rules added earlier stay stored if a later one fails.
            rule.IsEnabled = true;
            rule.CreatedAt = DateTime.UtcNow;
            _db.FirewallRules.Add(rule);
            await _db.SaveChangesAsync();
            ApplyWindowsRule(rule);

            await _eventLog.LogAsync(EventSource.Firewall, EventType.Info,
                $"Firewall rule auto-added by installer: {rule.Name}", _currentUser.UserId);
        }
    }

    public async Task<int> ReapplyAllRulesAsync()
    {
        await using var _db = _dbf.CreateDbContext();
        var rules = await _db.FirewallRules.AsNoTracking().ToListAsync();
        var count = 0;
        // Only enabled rules are pushed; disabled ones are neither removed from Windows nor
        // counted. The count is logged and returned.
        foreach (var rule in rules.Where(r => r.IsEnabled))
        {
            ApplyWindowsRule(rule);
            count++;
        }
        await _eventLog.LogAsync(EventSource.Firewall, EventType.Info,
            $"Re-applied {count} firewall rule(s) to Windows Firewall (all profiles).", _currentUser.UserId);
        return count;
    }

    /// <summary>
    /// Works as an upsert keyed by name. Any OS rule with the same name is deleted first, and a
    /// disabled rule stops after that deletion.
    /// </summary>
    private static void ApplyWindowsRule(FirewallRule rule)
    {
        try
        {
            var fw = WindowsFirewallHelper.FirewallManager.Instance;

            // Remove existing rule with same name
            var existing = fw.Rules.FirstOrDefault(r => r.Name == rule.Name);
            if (existing != null)
                fw.Rules.Remove(existing);

            if (!rule.IsEnabled) return;

            // The comparisons are exact and case-sensitive: any Action other than "Allow" becomes
            // Block, and any Direction other than "Outbound" becomes Inbound.
            var action = rule.Action == "Allow"
                ? WindowsFirewallHelper.FirewallAction.Allow
                : WindowsFirewallHelper.FirewallAction.Block;

            var direction = rule.Direction == "Outbound"
                ? WindowsFirewallHelper.FirewallDirection.Outbound
                : WindowsFirewallHelper.FirewallDirection.Inbound;

            // Apply the rule on all profiles (Domain, Private, Public)
            var profiles = WindowsFirewallHelper.FirewallProfiles.Domain
                         | WindowsFirewallHelper.FirewallProfiles.Private
                         | WindowsFirewallHelper.FirewallProfiles.Public;

            // A null Port is passed as 0.
            var newRule = WindowsFirewallHelper.FirewallManager.Instance.CreatePortRule(
                profiles,
                rule.Name,
                action,
                (ushort)(rule.Port ?? 0));

            // Ports are cleared and the protocol widened only when Port is null and Protocol is
            // exactly "Any"; every other combination keeps the port rule as created.
            if (rule.Port == null && rule.Protocol == "Any")
            {
                newRule.LocalPorts = Array.Empty<ushort>();
                newRule.Protocol   = WindowsFirewallHelper.FirewallProtocol.Any;
            }

            newRule.Direction = direction;
            newRule.IsEnable  = rule.IsEnabled;

            // CreatePortRule defaults remote address to Any, preserve IP restrictions if set
            if (!string.IsNullOrEmpty(rule.IpOrCidr))
            {
                WindowsFirewallHelper.IAddress? remote = null;
                if (rule.IpOrCidr.Contains('/'))
                {
                    // CIDR → start/end range
                    var range = IpUtils.CidrRange(rule.IpOrCidr);
                    if (range is { } r)
                        remote = new WindowsFirewallHelper.Addresses.IPRange(r.Item1, r.Item2);
                }
                else
                {
                    remote = WindowsFirewallHelper.Addresses.SingleIP.Parse(rule.IpOrCidr);
                }

                // An Allow rule with an unusable address is still added, without any
                // remote-address restriction.
                if (remote == null)
                {
                    // Malformed IP/CIDR — skip Block rules, since applying them
                    // to any address would block all traffic.
                    if (rule.Action == "Block")
                        return;
                }
                else
                {
                    newRule.RemoteAddresses = new[] { remote };
                }
            }

            // Any exception is caught below, so callers go on to log success even when nothing
            // reached Windows.
            WindowsFirewallHelper.FirewallManager.Instance.Rules.Add(newRule);
        }
        catch (Exception)
        {
            // Firewall API may not be accessible — ignore silently, DB record still created
        }
    }

    /// <summary>
    /// Names must match exactly, and only the first matching OS rule is deleted.
    /// </summary>
    private static void RemoveWindowsRule(string name)
    {
        try
        {
            var fw = WindowsFirewallHelper.FirewallManager.Instance;
            var existing = fw.Rules.FirstOrDefault(r => r.Name == name);
            if (existing != null)
                fw.Rules.Remove(existing);
        }
        catch (Exception)
        {
            // Windows Firewall manipulation is best-effort — may fail without admin rights
        }
    }
}
