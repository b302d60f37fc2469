/*
 * Manages firewall rules by id, blocks and unblocks single IPs, ensures that a given set of rules
 * exists, and reapplies all rules, returning an int.
 */
using SelneVex.Models;
using SelneVex.Data;

namespace SelneVex.Services;

public interface IFirewallService
{
    Task<List<FirewallRule>> GetRulesAsync();
    Task<FirewallRule> AddRuleAsync(FirewallRule rule);
    Task UpdateRuleAsync(FirewallRule rule);
    Task DeleteRuleAsync(int ruleId);
    Task SetRuleEnabledAsync(int ruleId, bool enabled);
    /// <summary>
    /// Block rules are addressed by IP rather than by rule id, so removing one needs only the IP
    /// used to add it.
    /// </summary>
    Task AddBlockRuleAsync(string ip, string reason);
    Task RemoveBlockRuleAsync(string ip);
    Task EnsureRulesAsync(IEnumerable<FirewallRule> rules);
    Task<int> ReapplyAllRulesAsync();
}
