/*
 * Declares the operations on DNS zones and on the records inside them.
 */
using SelneVex.Models;
using SelneVex.Data;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Services;

public interface IDnsService
{
    Task<List<DnsZone>> GetZonesAsync();
    Task<List<DnsRecord>> GetRecordsAsync(int zoneId);
    Task AddRecordAsync(DnsRecord r);
    Task UpdateRecordAsync(DnsRecord r);
    Task DeleteRecordAsync(int id);
    /// <summary>
    /// seedDefaultRecords defaults to true, so a caller that leaves it out gets seeding. The zone
    /// is tied to both a domain id and an owner id.
    /// </summary>
    Task<DnsZone> CreateZoneAsync(int domainId, string zoneName, string ownerId, bool seedDefaultRecords = true);
    Task DeleteZoneAsync(int zoneId);

    /// <summary>Deletes every record for a zone without deleting the zone itself.</summary>
    Task DeleteAllRecordsAsync(int zoneId);
}
