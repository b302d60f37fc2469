/*
 * Stores DNS record templates in the database and writes them into zones as real records.
 * Templates and their records are created, edited and deleted through the EF context, and each
 * record is normalized before it is saved. Applying a template reads the zone's current records
 * through IDnsService, substitutes placeholders such as {domain}, {ip}, {ipv6} and {hostname}, and
 * adds the results either beside the existing records, skipping exact matches, or after clearing
 * the zone. Server addresses and the hostname come from configuration first and from local host
 * lookups otherwise. Template-level changes and applications are written to the event log after
 * the database work.
 */
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

public class DnsTemplateService : IDnsTemplateService
{
    private readonly AppDbContext _db;
    private readonly IDnsService _dns;
    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;
    /// <summary>
    /// Supplies the Dns:PublicIPv4, Dns:PublicIPv6 and Dns:ServerHostname settings that override
    /// the local lookups.
    /// </summary>
    private readonly IConfiguration _config;

    public DnsTemplateService(AppDbContext db, IDnsService dns, IEventLogService eventLog, ICurrentUserService currentUser, IConfiguration config)
    {
        _db = db;
        _dns = dns;
        _eventLog = eventLog;
        _currentUser = currentUser;
        _config = config;
    }

    /// <summary>
    /// Sorting by IsDefault descending puts the default template first, because true sorts after
    /// false. The rest follow by name, and records are loaded with each template.
    /// </summary>
    public async Task<List<DnsTemplate>> GetTemplatesAsync()
        => await _db.DnsTemplates
            .Include(t => t.Records)
            .OrderByDescending(t => t.IsDefault)
            .ThenBy(t => t.Name)
            .ToListAsync();

    public async Task<DnsTemplate?> GetTemplateAsync(int id)
        => await _db.DnsTemplates
            .Include(t => t.Records)
            .FirstOrDefaultAsync(t => t.Id == id);

    /// <summary>
    /// The name is trimmed, and a blank or whitespace description is stored as null. The template
    /// is owned by the current user, and the log entry is written only after the save succeeds.
    /// </summary>
    public async Task<DnsTemplate> CreateTemplateAsync(string name, string? description)
    {
        var t = new DnsTemplate
        {
            Name = name.Trim(),
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            OwnerId = _currentUser.UserId,
            CreatedAt = DateTime.UtcNow
        };
        _db.DnsTemplates.Add(t);
        await _db.SaveChangesAsync();

        await _eventLog.LogAsync(EventSource.DNS, EventType.Info, $"DNS template created: {t.Name}", _currentUser.UserId);
        return t;
    }

    public async Task UpdateTemplateAsync(int id, string name, string? description)
    {
        var t = await _db.DnsTemplates.FindAsync(id) ?? throw new InvalidOperationException("Template not found.");
        t.Name = name.Trim();
        t.Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        await _db.SaveChangesAsync();

        await _eventLog.LogAsync(EventSource.DNS, EventType.Info, $"DNS template updated: {t.Name}", _currentUser.UserId);
    }

    /// <summary>
    /// An unknown id returns quietly. The template's records are removed explicitly and go in the
    /// same SaveChanges as the template.
    /// </summary>
    public async Task DeleteTemplateAsync(int id)
    {
        var t = await _db.DnsTemplates.Include(x => x.Records).FirstOrDefaultAsync(x => x.Id == id);
        if (t == null) return;

        _db.DnsTemplateRecords.RemoveRange(t.Records);
        _db.DnsTemplates.Remove(t);
        await _db.SaveChangesAsync();

        await _eventLog.LogAsync(EventSource.DNS, EventType.Warning, $"DNS template deleted: {t.Name}", _currentUser.UserId);
    }

    /// <summary>
    /// The record is saved with whatever template link the caller set on it. Only its fields are
    /// cleaned up first.
    /// </summary>
    public async Task<DnsTemplateRecord> AddRecordAsync(DnsTemplateRecord record)
    {
        Normalize(record);
        _db.DnsTemplateRecords.Add(record);
        await _db.SaveChangesAsync();
        return record;
    }

    /// <summary>
    /// Each editable field is copied onto the tracked entity and then normalized. The template link
    /// is not copied, so this cannot move a record to another template.
    /// </summary>
    public async Task UpdateRecordAsync(DnsTemplateRecord record)
    {
        var existing = await _db.DnsTemplateRecords.FindAsync(record.Id) ?? throw new InvalidOperationException("Record not found.");

        existing.Name = record.Name;
        existing.Type = record.Type;
        existing.Value = record.Value;
        existing.Ttl = record.Ttl;
        existing.Priority = record.Priority;
        existing.Weight = record.Weight;
        existing.Port = record.Port;
        existing.SortOrder = record.SortOrder;

        Normalize(existing);
        await _db.SaveChangesAsync();
    }

    public async Task DeleteRecordAsync(int recordId)
    {
        var r = await _db.DnsTemplateRecords.FindAsync(recordId);
        if (r == null) return;
        _db.DnsTemplateRecords.Remove(r);
        await _db.SaveChangesAsync();
    }

    public async Task<(int Applied, int Skipped)> ApplyToZoneAsync(int templateId, int zoneId)
    {
        var template = await GetTemplateAsync(templateId)
            ?? throw new InvalidOperationException("Template not found.");

        var zone = await _db.DnsZones.FirstOrDefaultAsync(z => z.Id == zoneId)
            ?? throw new InvalidOperationException("Zone not found.");

        // This snapshot is taken once and is not updated as records are added. Two template
        // records that resolve to the same record are therefore both added.
        var existing = await _dns.GetRecordsAsync(zoneId);
        var ipv6 = GetPublicIpv6();
        int added = 0, skipped = 0;

        foreach (var tr in template.Records.OrderBy(r => r.SortOrder).ThenBy(r => r.Id))
        {
            // With no IPv6 configured, an AAAA record would otherwise get the "::1" fallback from
            // SubstituteAll, so it is skipped instead.
            if (tr.Type.Equals("AAAA", StringComparison.OrdinalIgnoreCase) && ipv6 == null)
            {
                skipped++;
                continue;
            }

            var name = SubstituteAll(tr.Name, zone.ZoneName, ipv6);
            var value = SubstituteAll(tr.Value, zone.ZoneName, ipv6);

            bool exists = existing.Any(e =>
                e.Type.Equals(tr.Type, StringComparison.OrdinalIgnoreCase) &&
                e.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                e.Value.Equals(value, StringComparison.OrdinalIgnoreCase));

            if (exists)
            {
                skipped++;
                continue;
            }

            // A TTL of zero or less becomes 3600, the same default that Normalize applies when a
            // template record is saved.
            await _dns.AddRecordAsync(new DnsRecord
            {
                ZoneId = zoneId,
                Name = name,
                Type = tr.Type,
                Value = value,
                Ttl = tr.Ttl > 0 ? tr.Ttl : 3600,
                Priority = tr.Priority,
                Weight = tr.Weight,
                Port = tr.Port
            });
            added++;
        }

        await _eventLog.LogAsync(EventSource.DNS, EventType.Info,
            $"DNS template '{template.Name}' applied to zone {zone.ZoneName}: {added} added, {skipped} skipped.",
            _currentUser.UserId);

        return (added, skipped);
    }

    /// <summary>
    /// Returns (0, 0) when no template is marked default. Otherwise the template is loaded again by
    /// id inside ApplyToZoneAsync.
    /// </summary>
    public async Task<(int Applied, int Skipped)> ApplyDefaultToZoneAsync(int zoneId)
    {
        var template = await _db.DnsTemplates.Include(t => t.Records).FirstOrDefaultAsync(t => t.IsDefault);
        if (template == null) return (0, 0);
        return await ApplyToZoneAsync(template.Id, zoneId);
    }

    /// <summary>
    /// Every current default flag is cleared first, so calling with isDefault false leaves no
    /// default at all. If the target is missing, the exception comes before SaveChanges and this
    /// call saves nothing.
    /// </summary>
    public async Task SetDefaultAsync(int templateId, bool isDefault)
    {
        var all = await _db.DnsTemplates.Where(t => t.IsDefault).ToListAsync();
        foreach (var t in all) t.IsDefault = false;

        if (isDefault)
        {
            var target = await _db.DnsTemplates.FindAsync(templateId) ?? throw new InvalidOperationException("Template not found.");
            target.IsDefault = true;
            await _eventLog.LogAsync(EventSource.DNS, EventType.Info,
                $"DNS template '{target.Name}' set as default.", _currentUser.UserId);
        }

        await _db.SaveChangesAsync();
    }

    public async Task<bool> HasDefaultTemplateAsync()
        => await _db.DnsTemplates.AnyAsync(t => t.IsDefault);

    /// <summary>
    /// Replace apply: the zone is emptied and then filled from the template. Deleted is the count
    /// read before the deletion. AAAA records without configured IPv6 are dropped without being
    /// counted, and the tuple is returned in (added, deleted) order.
    /// </summary>
    public async Task<(int Added, int Deleted)> ApplyToZoneReplaceAsync(int templateId, int zoneId)
    {
        var template = await GetTemplateAsync(templateId)
            ?? throw new InvalidOperationException("Template not found.");

        var zone = await _db.DnsZones.FirstOrDefaultAsync(z => z.Id == zoneId)
            ?? throw new InvalidOperationException("Zone not found.");

        var existing = await _dns.GetRecordsAsync(zoneId);
        int deleted = existing.Count;
        await _dns.DeleteAllRecordsAsync(zoneId);

        var ipv6 = GetPublicIpv6();
        int added = 0;

        foreach (var tr in template.Records.OrderBy(r => r.SortOrder).ThenBy(r => r.Id))
        {
            if (tr.Type.Equals("AAAA", StringComparison.OrdinalIgnoreCase) && ipv6 == null)
                continue;

            var name = SubstituteAll(tr.Name, zone.ZoneName, ipv6);
            var value = SubstituteAll(tr.Value, zone.ZoneName, ipv6);

            await _dns.AddRecordAsync(new DnsRecord
            {
                ZoneId = zoneId,
                Name = name,
                Type = tr.Type,
                Value = value,
                Ttl = tr.Ttl > 0 ? tr.Ttl : 3600,
                Priority = tr.Priority,
                Weight = tr.Weight,
                Port = tr.Port
            });
            added++;
        }

        await _eventLog.LogAsync(EventSource.DNS, EventType.Info,
            $"DNS template '{template.Name}' applied (replace) to zone {zone.ZoneName}: {deleted} deleted, {added} added.",
            _currentUser.UserId);

        return (added, deleted);
    }

    /// <summary>
    /// Exposes the same substitution used when applying a template, with the configured IPv6 or
    /// none.
    /// </summary>
    public string ResolvePlaceholders(string input, string domain)
        => SubstituteAll(input, domain, GetPublicIpv6());

    // ── private helpers ──────────────────────────────────────────────────────

    private string SubstituteAll(string input, string domain, string? ipv6)
    {
        // The IPv4 address and hostname are resolved again on every call, which means twice per
        // template record during an apply. Tokens match case-insensitively in both brace and angle
        // forms, so "mail.<DOMAIN>" with example.com gives "mail.example.com". {serverip} is an
        // alias for {ip}.
        var serverIpv4 = GetPublicIpv4();
        var hostname = GetServerHostname();

        return input
            .Replace("{domain}", domain, StringComparison.OrdinalIgnoreCase)
            .Replace("<domain>", domain, StringComparison.OrdinalIgnoreCase)
            .Replace("{ip}", serverIpv4, StringComparison.OrdinalIgnoreCase)
            .Replace("<ip>", serverIpv4, StringComparison.OrdinalIgnoreCase)
            .Replace("{serverip}", serverIpv4, StringComparison.OrdinalIgnoreCase)
            .Replace("{ipv6}", ipv6 ?? "::1", StringComparison.OrdinalIgnoreCase)
            .Replace("<ipv6>", ipv6 ?? "::1", StringComparison.OrdinalIgnoreCase)
            .Replace("{hostname}", hostname, StringComparison.OrdinalIgnoreCase)
            .Replace("<hostname>", hostname, StringComparison.OrdinalIgnoreCase);
    }

    private string GetPublicIpv4()
    {
        var configured = _config["Dns:PublicIPv4"];
        if (!string.IsNullOrWhiteSpace(configured))
            return configured.Trim();

        try
        {
            var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            var ip = host.AddressList.FirstOrDefault(a =>
                a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                !System.Net.IPAddress.IsLoopback(a));
            return ip?.ToString() ?? "0.0.0.0";
        }
        catch
        {
            return "0.0.0.0";
        }
    }

    private string? GetPublicIpv6()
    {
        // Returning null here is what makes both apply methods leave out AAAA records.
        var configured = _config["Dns:PublicIPv6"];
        if (!string.IsNullOrWhiteSpace(configured))
            return configured.Trim();

        return null; // don't guess — require explicit config
    }

    private string GetServerHostname()
    {
        var configured = _config["Dns:ServerHostname"];
        if (!string.IsNullOrWhiteSpace(configured))
            return configured.Trim();

        try
        {
            // Resolving the empty string looks up the local machine. The machine name is used if
            // that lookup throws.
            return System.Net.Dns.GetHostEntry(string.Empty).HostName;
        }
        catch
        {
            return Environment.MachineName;
        }
    }

    /// <summary>
    /// The type is upper-cased, so "mx" is stored as "MX", and a blank name becomes "@". Priority
    /// is kept only for MX and SRV, and weight and port only for SRV. For example, an A record
    /// submitted with priority 10 is saved with a null priority.
    /// </summary>
    private static void Normalize(DnsTemplateRecord r)
    {
        r.Type = r.Type.Trim().ToUpperInvariant();
        r.Name = string.IsNullOrWhiteSpace(r.Name) ? "@" : r.Name.Trim();
        r.Value = r.Value.Trim();
        if (r.Ttl <= 0) r.Ttl = 3600;
        if (r.Type != "MX" && r.Type != "SRV") r.Priority = null;
        if (r.Type != "SRV") { r.Weight = null; r.Port = null; }
    }
}
