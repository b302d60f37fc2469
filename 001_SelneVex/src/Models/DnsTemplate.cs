namespace SelneVex.Models;

/// <summary>
/// A named set of DNS records that can be applied to a zone.
/// </summary>
public class DnsTemplate
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsDefault { get; set; }
    public string? OwnerId { get; set; }
    public DateTime CreatedAt { get; set; }
    public ICollection<DnsTemplateRecord> Records { get; set; } = new List<DnsTemplateRecord>();
}
