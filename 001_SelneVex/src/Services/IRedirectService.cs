/*
 * Declares redirect-rule and domain-alias operations, mostly keyed by domain id, plus applying a
 * domain's rules to IIS.
 */
using SelneVex.Models;

namespace SelneVex.Services;

public interface IRedirectService
{
    Task<List<RedirectRule>> GetRulesAsync(int domainId);
    Task SaveRuleAsync(RedirectRule r);
    Task DeleteRuleAsync(int id);
    Task ApplyToIisAsync(int domainId);
    Task<List<DomainAlias>> GetAliasesAsync(int domainId);
    /// <summary>
    /// The result is nullable, so callers must handle getting no alias back.
    /// </summary>
    Task<DomainAlias?> AddAliasAsync(int domainId, string aliasName);
    Task DeleteAliasAsync(int aliasId);
    Task ToggleAliasAsync(int aliasId, bool active);
}
