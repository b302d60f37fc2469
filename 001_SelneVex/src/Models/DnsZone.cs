/*
 * Links a domain, by DomainId and Domain, to a zone name and an owner; Records holds the zone's
 * entries and is empty on a new instance.
 */
namespace SelneVex.Models;

/// <summary>
/// The DNS zone of a domain.
/// </summary>
public class DnsZone
{
    public int Id { get; set; }
    public int DomainId { get; set; }
    public Domain? Domain { get; set; }
    public string ZoneName { get; set; } = string.Empty;
    public string OwnerId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public ICollection<DnsRecord> Records { get; set; } = new List<DnsRecord>();
}
