namespace SelneVex.Models;

/// <summary>
/// One record of a DNS template; Name and Value may hold placeholders filled in per zone.
/// </summary>
public class DnsTemplateRecord
{
    public int Id { get; set; }
    public int TemplateId { get; set; }
    public DnsTemplate? Template { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public int Ttl { get; set; }
    public int? Priority { get; set; }
    public int? Weight { get; set; }
    public int? Port { get; set; }
    public int SortOrder { get; set; }
}
