using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Web.Administration;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Redirect rules become URL Rewrite rules in the site's web.config
/// (system.webServer/rewrite/rules); domain aliases are extra host bindings on the domain's site.
/// </summary>
public class RedirectService : IRedirectService
{
    /// <summary>
    /// Prefix of the rewrite rules this service owns; rules with other names are left alone.
    /// </summary>
    private const string RulePrefix = "SelneVex_Redirect_";

    private static readonly Regex HostnamePattern = new(
        @"^(?=.{1,253}$)([a-z0-9]([a-z0-9\-]{0,61}[a-z0-9])?\.)+[a-z0-9]([a-z0-9\-]{0,61}[a-z0-9])?$",
        RegexOptions.Compiled);

    private readonly IDbContextFactory<AppDbContext> _dbf;
    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;
    private readonly ResourceOwnershipService _ownership;

    public RedirectService(IDbContextFactory<AppDbContext> dbf, IEventLogService eventLog, ICurrentUserService currentUser,
        ResourceOwnershipService ownership)
    {
        _dbf = dbf; _eventLog = eventLog; _currentUser = currentUser; _ownership = ownership;
    }

    private string UserId => _currentUser.UserId ?? "system";

    private async Task AssertDomainAccessAsync(int domainId)
    {
        if (!await _ownership.CanAccessDomainAsync(domainId))
            throw new UnauthorizedAccessException("You do not own this domain.");
    }

    // ---- redirect rules ----

    public async Task<List<RedirectRule>> GetRulesAsync(int domainId)
    {
        await AssertDomainAccessAsync(domainId);
        await using var db = _dbf.CreateDbContext();
        return await db.RedirectRules.AsNoTracking()
            .Where(r => r.DomainId == domainId)
            .OrderBy(r => r.Id)
            .ToListAsync();
    }

    public async Task SaveRuleAsync(RedirectRule r)
    {
        if (string.IsNullOrWhiteSpace(r.SourcePattern))
            throw new ArgumentException("Source pattern is required.");
        if (string.IsNullOrWhiteSpace(r.Destination))
            throw new ArgumentException("Destination URL is required.");
        if (r.StatusCode is not (301 or 302))
            throw new ArgumentException("Redirect type must be 301 or 302.");
        try { _ = new Regex(r.SourcePattern); }
        catch (ArgumentException ex) { throw new ArgumentException($"Invalid source pattern: {ex.Message}"); }

        await AssertDomainAccessAsync(r.DomainId);
        await using var db = _dbf.CreateDbContext();
        var domain = await db.Domains.FindAsync(r.DomainId)
            ?? throw new KeyNotFoundException("Domain not found.");

        if (r.Id == 0)
        {
            var rule = new RedirectRule
            {
                DomainId = r.DomainId,
                OwnerId = string.IsNullOrEmpty(r.OwnerId) ? domain.OwnerId : r.OwnerId,
                SourcePattern = r.SourcePattern.Trim(),
                Destination = r.Destination.Trim(),
                StatusCode = r.StatusCode,
                IsEnabled = r.IsEnabled
            };
            db.RedirectRules.Add(rule);
            await db.SaveChangesAsync();
            r.Id = rule.Id;
        }
        else
        {
            var existing = await db.RedirectRules.FindAsync(r.Id)
                ?? throw new KeyNotFoundException("Redirect rule not found.");
            // A rule may not be moved away from a domain the caller cannot manage.
            if (existing.DomainId != r.DomainId)
                await AssertDomainAccessAsync(existing.DomainId);

            existing.DomainId = r.DomainId;
            existing.SourcePattern = r.SourcePattern.Trim();
            existing.Destination = r.Destination.Trim();
            existing.StatusCode = r.StatusCode;
            existing.IsEnabled = r.IsEnabled;
            await db.SaveChangesAsync();
        }

        await _eventLog.LogAsync(EventSource.Hosting, EventType.Info,
            $"Redirect rule saved for {domain.Name}: {r.SourcePattern} -> {r.Destination} ({r.StatusCode})", UserId);
    }

    public async Task DeleteRuleAsync(int id)
    {
        await using var db = _dbf.CreateDbContext();
        var rule = await db.RedirectRules.FindAsync(id)
            ?? throw new KeyNotFoundException("Redirect rule not found.");
        await AssertDomainAccessAsync(rule.DomainId);

        db.RedirectRules.Remove(rule);
        await db.SaveChangesAsync();
        await _eventLog.LogAsync(EventSource.Hosting, EventType.Info,
            $"Redirect rule deleted: {rule.SourcePattern} -> {rule.Destination}", UserId);
    }

    /// <summary>
    /// Replaces this service's rewrite rules in the site's web.config with the enabled rules, in
    /// id order, ahead of any other rules.
    /// </summary>
    public async Task ApplyToIisAsync(int domainId)
    {
        await AssertDomainAccessAsync(domainId);
        await using var db = _dbf.CreateDbContext();
        var domain = await db.Domains.FindAsync(domainId)
            ?? throw new KeyNotFoundException("Domain not found.");
        var rules = await db.RedirectRules.AsNoTracking()
            .Where(r => r.DomainId == domainId && r.IsEnabled)
            .OrderBy(r => r.Id)
            .ToListAsync();

        try
        {
            using var sm = new ServerManager();
            var config = sm.GetWebConfiguration(domain.IisSiteName ?? domain.Name);
            var collection = config.GetSection("system.webServer/rewrite/rules").GetCollection();

            foreach (var old in collection.Where(e =>
                         (e["name"]?.ToString() ?? "").StartsWith(RulePrefix, StringComparison.Ordinal)).ToList())
                collection.Remove(old);

            var index = 0;
            foreach (var r in rules)
            {
                var rule = collection.CreateElement("rule");
                rule["name"] = RulePrefix + r.Id;
                rule["stopProcessing"] = true;

                var match = rule.GetChildElement("match");
                match["url"] = ToIisUrlPattern(r.SourcePattern);

                var action = rule.GetChildElement("action");
                action["type"] = "Redirect";
                action["url"] = r.Destination;
                action["redirectType"] = r.StatusCode == 301 ? "Permanent" : "Found";
                action["appendQueryString"] = true;

                collection.AddAt(index++, rule);
            }

            sm.CommitChanges();
        }
        catch (Exception ex)
        {
            await _eventLog.LogAsync(EventSource.Hosting, EventType.Error,
                $"Applying redirects to IIS failed for {domain.Name}: {ex.Message}", UserId);
            throw;
        }

        await _eventLog.LogAsync(EventSource.Hosting, EventType.Info,
            $"Redirects applied to IIS for {domain.Name}: {rules.Count} rule(s)", UserId);
    }

    /// <summary>
    /// IIS matches the path without its leading slash, so "^/old-page$" is written as "^old-page$".
    /// </summary>
    private static string ToIisUrlPattern(string pattern)
    {
        pattern = pattern.Trim();
        if (pattern.StartsWith("^/", StringComparison.Ordinal)) return "^" + pattern[2..];
        if (pattern.StartsWith('/')) return pattern[1..];
        return pattern;
    }

    // ---- domain aliases ----

    public async Task<List<DomainAlias>> GetAliasesAsync(int domainId)
    {
        await AssertDomainAccessAsync(domainId);
        await using var db = _dbf.CreateDbContext();
        return await db.DomainAliases.AsNoTracking()
            .Where(a => a.DomainId == domainId)
            .OrderBy(a => a.AliasName)
            .ToListAsync();
    }

    /// <summary>
    /// Returns null when the name is already used by a domain or another alias.
    /// </summary>
    public async Task<DomainAlias?> AddAliasAsync(int domainId, string aliasName)
    {
        var name = (aliasName ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        if (!HostnamePattern.IsMatch(name))
            throw new ArgumentException("Invalid alias name. Use a full host name such as example.net.");

        await AssertDomainAccessAsync(domainId);
        await using var db = _dbf.CreateDbContext();
        var domain = await db.Domains.FindAsync(domainId)
            ?? throw new KeyNotFoundException("Domain not found.");

        if (await db.Domains.IgnoreQueryFilters().AnyAsync(d => d.Name == name) || await db.DomainAliases.AnyAsync(a => a.AliasName == name))
            return null;

        var alias = new DomainAlias { DomainId = domainId, AliasName = name, IsActive = true };

        try { AddAliasBindings(domain, alias); }
        catch (Exception ex)
        {
            await _eventLog.LogAsync(EventSource.Domains, EventType.Warning,
                $"IIS binding for alias {name} on {domain.Name} failed: {ex.Message}", UserId);
        }

        db.DomainAliases.Add(alias);
        await db.SaveChangesAsync();
        await _eventLog.LogAsync(EventSource.Domains, EventType.Info, $"Domain alias added: {name} -> {domain.Name}", UserId);
        return alias;
    }

    public async Task DeleteAliasAsync(int aliasId)
    {
        await using var db = _dbf.CreateDbContext();
        var alias = await db.DomainAliases.FindAsync(aliasId)
            ?? throw new KeyNotFoundException("Alias not found.");
        await AssertDomainAccessAsync(alias.DomainId);
        var domain = await db.Domains.FindAsync(alias.DomainId);

        if (domain != null)
        {
            try { RemoveAliasBindings(domain, alias.AliasName); }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Domains, EventType.Warning,
                    $"IIS binding removal for alias {alias.AliasName} failed: {ex.Message}", UserId);
            }
        }

        db.DomainAliases.Remove(alias);
        await db.SaveChangesAsync();
        await _eventLog.LogAsync(EventSource.Domains, EventType.Info, $"Domain alias deleted: {alias.AliasName}", UserId);
    }

    public async Task ToggleAliasAsync(int aliasId, bool active)
    {
        await using var db = _dbf.CreateDbContext();
        var alias = await db.DomainAliases.FindAsync(aliasId)
            ?? throw new KeyNotFoundException("Alias not found.");
        await AssertDomainAccessAsync(alias.DomainId);
        var domain = await db.Domains.FindAsync(alias.DomainId)
            ?? throw new KeyNotFoundException("Domain not found.");

        try
        {
            if (active) AddAliasBindings(domain, alias);
            else RemoveAliasBindings(domain, alias.AliasName);
        }
        catch (Exception ex)
        {
            await _eventLog.LogAsync(EventSource.Domains, EventType.Warning,
                $"IIS binding update for alias {alias.AliasName} failed: {ex.Message}", UserId);
        }

        alias.IsActive = active;
        await db.SaveChangesAsync();
        await _eventLog.LogAsync(EventSource.Domains, EventType.Info,
            $"Domain alias {alias.AliasName} {(active ? "enabled" : "disabled")}", UserId);
    }

    private static Site? FindSite(ServerManager sm, Domain domain) =>
        sm.Sites.FirstOrDefault(s =>
            s.Id == domain.IisSiteId || s.Name.Equals(domain.IisSiteName ?? domain.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Adds the alias's HTTP binding, and its HTTPS binding when the alias has an installed
    /// certificate.
    /// </summary>
    private static void AddAliasBindings(Domain domain, DomainAlias alias)
    {
        using var sm = new ServerManager();
        var site = FindSite(sm, domain)
            ?? throw new InvalidOperationException($"IIS site for {domain.Name} not found.");

        bool Has(string protocol) => site.Bindings.Any(b =>
            b.Protocol.Equals(protocol, StringComparison.OrdinalIgnoreCase) &&
            (b.Host ?? "").Equals(alias.AliasName, StringComparison.OrdinalIgnoreCase));

        if (!Has("http"))
            site.Bindings.Add($"*:80:{alias.AliasName}", "http");
        if (alias.HasSsl && !string.IsNullOrEmpty(alias.SslThumbprint) && !Has("https"))
            site.Bindings.Add($"*:443:{alias.AliasName}", Convert.FromHexString(alias.SslThumbprint), "My", SslFlags.Sni);

        sm.CommitChanges();
    }

    private static void RemoveAliasBindings(Domain domain, string aliasName)
    {
        using var sm = new ServerManager();
        var site = FindSite(sm, domain);
        if (site == null) return;

        var bindings = site.Bindings.Where(b =>
            (b.Host ?? "").Equals(aliasName, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var b in bindings)
            site.Bindings.Remove(b);
        if (bindings.Count > 0) sm.CommitChanges();
    }
}
