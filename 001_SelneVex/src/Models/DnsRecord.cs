namespace SelneVex.Models;

/// <summary>
/// One resource record of a DNS zone. Priority applies to MX and SRV; Weight and Port to SRV.
/// </summary>
public class DnsRecord
{
    public int Id { get; set; }
    public int ZoneId { get; set; }
    public DnsZone? Zone { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public int Ttl { get; set; }
    public int? Priority { get; set; }
    public int? Weight { get; set; }
    public int? Port { get; set; }
}
