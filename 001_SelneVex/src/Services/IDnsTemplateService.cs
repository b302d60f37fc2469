using SelneVex.Models;
using SelneVex.Data;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Services;

/// <summary>
/// Templates are record sets that get copied into zones.
/// </summary>
public interface IDnsTemplateService
{
    Task<List<DnsTemplate>> GetTemplatesAsync();
    Task<DnsTemplate?>      GetTemplateAsync(int id);
    Task<DnsTemplate>       CreateTemplateAsync(string name, string? description);
    Task                    UpdateTemplateAsync(int id, string name, string? description);
    /// <summary>
    /// Deleting the default template leaves HasDefaultTemplateAsync false.
    /// </summary>
    Task                    DeleteTemplateAsync(int id);

    /// <summary>
    /// Records added here belong to a template, not to a live zone.
    /// </summary>
    Task<DnsTemplateRecord>         AddRecordAsync(DnsTemplateRecord record);
    Task                            UpdateRecordAsync(DnsTemplateRecord record);
    Task                            DeleteRecordAsync(int recordId);

    /// <summary>Apply a template to a zone. Returns (applied, skipped).</summary>
    Task<(int Applied, int Skipped)> ApplyToZoneAsync(int templateId, int zoneId);

    /// <summary>Apply the default template to a zone. Returns (applied, skipped). Returns (0,0) if no default set.</summary>
    Task<(int Applied, int Skipped)> ApplyDefaultToZoneAsync(int zoneId);

    /// <summary>Mark a template as the default (or clear it). Only one template can be default at a time.</summary>
    Task SetDefaultAsync(int templateId, bool isDefault);

    /// <summary>True if there is at least one template marked as default. Used at zone-auto-create time.</summary>
    Task<bool> HasDefaultTemplateAsync();

    /// <summary>Apply with delete-first: wipes the zone's existing records then applies the template.</summary>
    Task<(int Added, int Deleted)> ApplyToZoneReplaceAsync(int templateId, int zoneId);

    /// <summary>Replace the &lt;domain&gt;, &lt;ip&gt;, &lt;ipv6&gt; and &lt;hostname&gt; placeholders (or their {curly} forms, and {serverip}). Other text is left as-is.</summary>
    string ResolvePlaceholders(string input, string? domain);
}
