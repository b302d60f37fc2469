using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services
{
    /// <summary>
    /// Manages DNS zones and records for the SelneVex platform.
    /// Supports two provider backends: Windows Server DNS (WMI root\MicrosoftDNS)
    /// and a standalone file-based provider that writes RFC 1035 zone files on disk.
    /// </summary>
    public class DnsService : IDnsService
    {
        private readonly IDbContextFactory<AppDbContext> _dbf;
        private readonly IEventLogService _eventLog;
        private readonly ICurrentUserService _currentUser;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
        private readonly ResourceOwnershipService _ownership;

        private string Provider => _config["Dns:Provider"] ?? "None";
        private string ZoneFilePath => _config["Dns:ZoneFilePath"] ?? @"C:\selnevex.com\data\zones";
        private string WmiServer => _config["Dns:WindowsDnsServer"] ?? "localhost";

        /// <summary>
        /// Escape a value for use as a WQL (WMI Query Language) single-quoted
        /// string literal: backslashes and single quotes are the two characters
        /// that otherwise break out of the literal and let the caller inject
        /// arbitrary WQL.
        /// </summary>
        private static string WqlEscape(string value)
            => (value ?? string.Empty).Replace(@"\", @"\\").Replace("'", @"\'");

        public DnsService(IDbContextFactory<AppDbContext> dbf, IEventLogService eventLog, ICurrentUserService currentUser, Microsoft.Extensions.Configuration.IConfiguration config, ResourceOwnershipService ownership)
        {
            _dbf = dbf;
            _eventLog = eventLog;
            _currentUser = currentUser;
            _config = config;
            _ownership = ownership;
        }

        /// <summary>
        /// Verifies the current user is allowed to manage the zone's owning domain.
        /// Administrators pass through unconditionally.
        /// </summary>
        private async Task AssertZoneAccessAsync(int zoneId)
        {
            using var _db = _dbf.CreateDbContext();
            var domainId = await _db.DnsZones.Where(z => z.Id == zoneId).Select(z => (int?)z.DomainId).FirstOrDefaultAsync();
            if (domainId.HasValue && !await _ownership.CanAccessDomainAsync(domainId.Value))
                throw new UnauthorizedAccessException("You do not have access to this DNS zone.");
        }

        /// <summary>Create a new zone for a domain.</summary>
        public async Task<DnsZone> CreateZoneAsync(int domainId, string zoneName, string ownerId, bool seedDefaultRecords = true)
        {
            if (!await _ownership.CanAccessDomainAsync(domainId))
                throw new UnauthorizedAccessException("You do not own this domain.");

            using var _db = _dbf.CreateDbContext();
            var existing = await _db.DnsZones.FirstOrDefaultAsync(z => z.ZoneName == zoneName);
            if (existing != null) return existing;

            var zone = new DnsZone
            {
                DomainId = domainId,
                ZoneName = zoneName,
                OwnerId = ownerId,
                CreatedAt = DateTime.UtcNow
            };
            _db.DnsZones.Add(zone);
            await _db.SaveChangesAsync();

            if (Provider == "WindowsDns")
                await CreateWindowsDnsZoneAsync(zoneName);

            if (seedDefaultRecords)
            {
                // Seed with default records: NS, A and MX pointing at the server's public IPv4
                var serverIp = GetPublicIpv4();
                var defaultRecords = new List<DnsRecord>
                {
                    new() { ZoneId = zone.Id, Name = "@", Type = "NS", Value = $"ns1.{zoneName}.", Ttl = 3600 },
                    new() { ZoneId = zone.Id, Name = "ns1", Type = "A", Value = serverIp, Ttl = 3600 },
                    new() { ZoneId = zone.Id, Name = "@", Type = "A", Value = serverIp, Ttl = 3600 },
                    new() { ZoneId = zone.Id, Name = "www", Type = "A", Value = serverIp, Ttl = 3600 },
                    new() { ZoneId = zone.Id, Name = "@", Type = "MX", Value = $"mail.{zoneName}.", Ttl = 3600, Priority = 10 },
                    new() { ZoneId = zone.Id, Name = "mail", Type = "A", Value = serverIp, Ttl = 3600 }
                };
                _db.DnsRecords.AddRange(defaultRecords);
                await _db.SaveChangesAsync();

                if (Provider == "WindowsDns")
                    foreach (var rec in defaultRecords) await AddWindowsDnsRecordAsync(rec);
                else if (Provider == "File")
                    await WriteZoneFileAsync(zone.Id);

                var domain = await _db.Domains.FindAsync(domainId);
                if (domain != null)
                {
                    domain.DnsRecordCount = defaultRecords.Count;
                    await _db.SaveChangesAsync();
                }

                await _eventLog.LogAsync(EventSource.DNS, EventType.Info, $"DNS zone created for {zoneName} with {defaultRecords.Count} default records.", ownerId);
            }
            else
            {
                await _eventLog.LogAsync(EventSource.DNS, EventType.Info,
                    $"DNS zone created for {zoneName} (records will be applied from DNS template).", ownerId);
            }
            return zone;
        }

        /// <summary>
        /// Delete every record in a zone (used when re-applying a DNS template so
        /// the new record set replaces the old one). The zone itself is kept.
        /// </summary>
        public async Task DeleteAllRecordsAsync(int zoneId)
        {
            await AssertZoneAccessAsync(zoneId);
            using var _db = _dbf.CreateDbContext();
            var zone = await _db.DnsZones.FindAsync(zoneId)
                ?? throw new InvalidOperationException("Zone not found.");
            var records = await _db.DnsRecords.Where(r => r.ZoneId == zoneId).ToListAsync();

            if (Provider == "WindowsDns")
            {
                // Best-effort WMI cleanup of every concrete resource record in the
                // zone, independent of the DB rows, so stale Windows DNS records do
                // not survive a template re-application.
                try
                {
                    var scope = new ManagementScope($@"\\{WmiServer}\root\MicrosoftDNS", new ConnectionOptions
                    { Impersonation = ImpersonationLevel.Impersonate });
                    scope.Connect();
                    var query = new ObjectQuery($"SELECT * FROM MicrosoftDNS_ResourceRecord WHERE ContainerName='{WqlEscape(zone.ZoneName)}'");
                    using var searcher = new ManagementObjectSearcher(scope, query);
                    using var results = searcher.Get();
                    foreach (ManagementObject rr in results)
                    {
                        using (rr)
                        {
                            var rtype = rr["RecordType"]?.ToString() ?? "";
                            if (rtype == "6") continue; // keep SOA
                            try { rr.Delete(); } catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    await _eventLog.LogAsync(EventSource.DNS, EventType.Warning,
                        $"WMI clear records failed for {zone.ZoneName}: {ex.Message}");
                }
            }

            _db.DnsRecords.RemoveRange(records);
            await _db.SaveChangesAsync();
            if (Provider == "File") await WriteZoneFileAsync(zoneId);

            var domain = await _db.Domains.FirstOrDefaultAsync(d => d.Id == zone.DomainId);
            if (domain != null)
            {
                domain.DnsRecordCount = 0;
                await _db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// The server's external-facing IPv4 address, used for default A/MX
        /// records and NS host A glue. Resolution order: explicit Dns:PublicIPv4
        /// config, then the first IPv4 address of the Dns host resolver, and
        /// finally 127.0.0.1 as a last resort.
        /// </summary>
        private string GetPublicIpv4()
        {
            var configured = _config["Dns:PublicIPv4"];
            if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim();

            try
            {
                var host = System.Net.Dns.GetHostName();
                var addrs = System.Net.Dns.GetHostAddresses(host);
                var fallback = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return fallback?.ToString() ?? "127.0.0.1";
            }
            catch { return "127.0.0.1"; }
        }

        #region Windows DNS helpers

        private async Task CreateWindowsDnsZoneAsync(string zoneName)
        {
            try
            {
                var scope = new ManagementScope($@"\\{WmiServer}\root\MicrosoftDNS",
                    new ConnectionOptions
                    {
                        Impersonation = ImpersonationLevel.Impersonate
                    });
                scope.Connect();

                var zoneClass = new ManagementClass(scope, new ManagementPath("MicrosoftDNS_Zone"), null);
                var inParams = zoneClass.GetMethodParameters("CreateZone");
                inParams["ZoneName"] = zoneName;
                inParams["ZoneType"] = 0; // Primary
                inParams["DsIntegrated"] = false;
                zoneClass.InvokeMethod("CreateZone", inParams, null);

                // Best-effort cleanup: the Windows DNS server auto-generates an NS
                // record for the new zone. Remove every NS record other than the
                // zone's own ns1/ns2 hosts.
                RemoveAutoGeneratedNsRecords(scope, zoneName);
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.DNS, EventType.Warning,
                    $"Windows DNS zone creation via WMI failed for {zoneName}: {ex.Message}");
            }
        }

        private static void RemoveAutoGeneratedNsRecords(ManagementScope scope, string zoneName)
        {
            try
            {
                var autoHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    $"ns1.{zoneName}.", $"ns2.{zoneName}.", $"ns1.{zoneName}", $"ns2.{zoneName}"
                };
                var query = new ObjectQuery($"SELECT * FROM MicrosoftDNS_NSType WHERE ContainerName='{WqlEscape(zoneName)}'");
                using var searcher = new ManagementObjectSearcher(scope, query);
                using var results = searcher.Get();
                foreach (ManagementObject nsRec in results)
                {
                    using (nsRec)
                    {
                        var host = nsRec["NSHost"]?.ToString() ?? "";
                        if (!autoHosts.Contains(host))
                            nsRec.Delete();
                    }
                }
            }
            catch { /* best-effort */ }
        }

        private async Task DeleteWindowsDnsZoneAsync(string zoneName)
        {
            try
            {
                var scope = new ManagementScope($@"\\{WmiServer}\root\MicrosoftDNS",
                    new ConnectionOptions
                    {
                        Impersonation = ImpersonationLevel.Impersonate
                    });
                scope.Connect();

                var query = new ObjectQuery($"SELECT * FROM MicrosoftDNS_Zone WHERE Name='{WqlEscape(zoneName)}'");
                using var searcher = new ManagementObjectSearcher(scope, query);
                using var results = searcher.Get();
                foreach (ManagementObject zone in results)
                {
                    using (zone)
                    {
                        // MicrosoftDNS_Zone.DataFile returns the zone's on-disk file
                        // name (e.g. "example.com.dns") relative to the DNS server's
                        // Zones directory. Delete the WMI object first, then make a
                        // best-effort removal of the underlying file.
                        var dataFile = zone["DataFile"]?.ToString();

                        zone.Delete();

                        if (!string.IsNullOrWhiteSpace(dataFile) && WmiServer.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                        {
                            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "dns", dataFile);
                            if (File.Exists(path)) File.Delete(path);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.DNS, EventType.Warning,
                    $"Windows DNS zone deletion via WMI failed for {zoneName}: {ex.Message}");
            }
        }

        private async Task AddWindowsDnsRecordAsync(DnsRecord r)
        {
            using var _db = _dbf.CreateDbContext();
            var zone = await _db.DnsZones.FindAsync(r.ZoneId);
            if (zone == null) return;

            try
            {
                var scope = new ManagementScope($@"\\{WmiServer}\root\MicrosoftDNS",
                    new ConnectionOptions
                    {
                        Impersonation = ImpersonationLevel.Impersonate
                    });
                scope.Connect();

                // CreateInstanceFromTextRepresentation expects a *classic zone
                // file* line: "<owner> <ttl> <TYPE> <rdata>", with the owner
                // already expanded to its FQDN. Build the record type's RDATA
                // directly and put the FQDN in front of it.
                string rdata = r.Type.ToUpper() switch
                {
                    "A"     => $"A {r.Value}",
                    "AAAA"  => $"AAAA {r.Value}",
                    "CNAME" => $"CNAME {EnsureTrailingDot(r.Value)}",
                    "MX"    => $"MX {r.Priority ?? 10} {EnsureTrailingDot(r.Value)}",
                    "TXT"   => "TXT " + SplitTxt(r.Value),
                    "NS"    => $"NS {EnsureTrailingDot(r.Value)}",
                    "SRV"   => $"SRV {r.Priority ?? 0} {r.Weight ?? 0} {r.Port ?? 80} {EnsureTrailingDot(r.Value)}",
                    _       => throw new NotSupportedException($"DNS record type '{r.Type}' not supported via WMI.")
                };

                var ownerFqdn = BuildOwnerFqdn(r.Name, zone.ZoneName);

                var recClass = new ManagementClass(scope, new ManagementPath("MicrosoftDNS_ResourceRecord"), null);
                var inParams = recClass.GetMethodParameters("CreateInstanceFromTextRepresentation");
                inParams["DnsServerName"] = WmiServer;
                inParams["ContainerName"] = zone.ZoneName;
                inParams["TextRepresentation"] = $"{EnsureTrailingDot(ownerFqdn)} {r.Ttl} {rdata}";
                recClass.InvokeMethod("CreateInstanceFromTextRepresentation", inParams, null);
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.DNS, EventType.Error,
                    $"Windows DNS WMI add failed for {r.Type} {r.Name}: {ex.Message}");
                throw new InvalidOperationException(
                    $"Windows DNS rejected the {r.Type} record '{r.Name}': {ex.Message}", ex);
            }
        }

        private async Task DeleteWindowsDnsRecordAsync(DnsRecord r)
        {
            using var _db = _dbf.CreateDbContext();
            var zone = await _db.DnsZones.FindAsync(r.ZoneId);
            if (zone == null) return;

            try
            {
                var scope = new ManagementScope($@"\\{WmiServer}\root\MicrosoftDNS",
                    new ConnectionOptions
                    {
                        Impersonation = ImpersonationLevel.Impersonate
                    });
                scope.Connect();

                var className = r.Type.ToUpper() switch
                {
                    "A" => "MicrosoftDNS_AType",
                    "AAAA" => "MicrosoftDNS_AAAAType",
                    "CNAME" => "MicrosoftDNS_CNAMEType",
                    "MX" => "MicrosoftDNS_MXType",
                    "TXT" => "MicrosoftDNS_TXTType",
                    "NS" => "MicrosoftDNS_NSType",
                    "SRV" => "MicrosoftDNS_SRVType",
                    _ => null
                };
                if (className == null) return;
                // The property holding the record's value, so only this record goes and not the
                // others of its type and owner (round-robin A records, several MX).
                var valueProperty = r.Type.ToUpper() switch
                {
                    "A" => "IPAddress",
                    "AAAA" => "IPv6Address",
                    "CNAME" => "PrimaryName",
                    "MX" => "MailExchange",
                    "TXT" => "DescriptiveText",
                    "NS" => "NSHost",
                    _ => "DomainName"
                };

                var ownerName = BuildOwnerFqdn(r.Name, zone.ZoneName);

                var query = new ObjectQuery($"SELECT * FROM {className} WHERE ContainerName='{WqlEscape(zone.ZoneName)}' AND OwnerName='{WqlEscape(ownerName)}'");
                using var searcher = new ManagementObjectSearcher(scope, query);
                using var results = searcher.Get();
                foreach (ManagementObject rec in results)
                {
                    using (rec)
                    {
                        if (RecordValueKey(rec[valueProperty]?.ToString()) != RecordValueKey(r.Value))
                            continue;
                        rec.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.DNS, EventType.Error,
                    $"Windows DNS WMI delete failed for {r.Type} {r.Name}: {ex.Message}");
                throw new InvalidOperationException(
                    $"Windows DNS failed to delete the {r.Type} record '{r.Name}': {ex.Message}", ex);
            }
        }

        #endregion

        #region Zone file helpers

        /// <summary>Write all records for a zone to a standard RFC 1035 .zone file.</summary>
        private async Task WriteZoneFileAsync(int zoneId)
        {
            using var _db = _dbf.CreateDbContext();
            var zone = await _db.DnsZones.AsNoTracking()
                .Include(z => z.Records)
                .FirstOrDefaultAsync(z => z.Id == zoneId);
            if (zone == null) return;

            try
            {
                Directory.CreateDirectory(ZoneFilePath);
                var path = Path.Combine(ZoneFilePath, zone.ZoneName + ".zone");
                var sb = new StringBuilder();
                sb.AppendLine($"; Zone file for {zone.ZoneName}");
                sb.AppendLine($"; Generated by SelneVex at {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
                sb.AppendLine($"$ORIGIN {EnsureTrailingDot(zone.ZoneName)}");
                sb.AppendLine("$TTL 3600");
                sb.AppendLine();

                // SOA record
                sb.AppendLine($"; SOA record");
                sb.AppendLine($"@ IN SOA ns1.{zone.ZoneName}. hostmaster.{zone.ZoneName}. (");
                sb.AppendLine($"    {DateTime.UtcNow:yyyyMMdd}01 ; serial");
                sb.AppendLine($"    3600 ; refresh");
                sb.AppendLine($"    900  ; retry");
                sb.AppendLine($"    604800 ; expire");
                sb.AppendLine($"    300  ; minimum TTL");
                sb.AppendLine(")");
                sb.AppendLine();

                foreach (var r in zone.Records)
                {
                    var name = r.Name.Equals("@") ? "@" : r.Name;
                    var value = r.Value;
                    var line = r.Type.ToUpper() switch
                    {
                        "MX"    => $"{name} {r.Ttl} IN MX {r.Priority ?? 10} {EnsureTrailingDot(value)}",
                        "SRV"   => $"{name} {r.Ttl} IN SRV {r.Priority ?? 0} {r.Weight ?? 0} {r.Port ?? 80} {EnsureTrailingDot(value)}",
                        "TXT"   => $"{name} {r.Ttl} IN TXT {SplitTxt(value)}",
                        "CNAME" or "NS" => $"{name} {r.Ttl} IN {r.Type} {EnsureTrailingDot(value)}",
                        _       => $"{name} {r.Ttl} IN {r.Type} {value}"
                    };
                    sb.AppendLine(line);
                }

                await File.WriteAllTextAsync(path, sb.ToString());
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.DNS, EventType.Warning,
                    $"Zone file write failed for zone {zoneId}: {ex.Message}");
            }
        }

        #endregion

        #region Helpers

        private async Task UpdateDomainRecordCountAsync(int zoneId)
        {
            using var _db = _dbf.CreateDbContext();
            var zone = await _db.DnsZones.Include(z => z.Domain).FirstOrDefaultAsync(z => z.Id == zoneId);
            if (zone?.Domain != null)
            {
                var count = await _db.DnsRecords.CountAsync(r => r.ZoneId == zoneId);
                zone.Domain.DnsRecordCount = count;
                await _db.SaveChangesAsync();
            }
        }

        private static string EnsureTrailingDot(string v) => v.EndsWith('.') ? v : v + ".";

        /// <summary>
        /// A record value as compared on delete: an address in its parsed form, anything else
        /// without quotes, whitespace (split TXT strings), a trailing dot or case.
        /// </summary>
        private static string RecordValueKey(string? v) => System.Net.IPAddress.TryParse(v, out var ip)
            ? ip.ToString()
            : new string((v ?? "").Where(c => c != '"' && !char.IsWhiteSpace(c)).ToArray()).TrimEnd('.').ToLowerInvariant();

        /// <summary>
        /// Encode a TXT record value as one or more quoted character-strings.
        /// DNS TXT strings are limited to 255 bytes each (RFC 1035 §3.3.14), so
        /// longer values must be split across multiple quoted strings — otherwise
        /// the Windows DNS WMI provider rejects them as invalid RDATA.
        /// </summary>
        private static string SplitTxt(string value)
        {
            var v = (value ?? string.Empty).Replace("\"", string.Empty);
            if (v.Length <= 255) return $"\"{v}\"";
            var sb = new StringBuilder();
            for (var i = 0; i < v.Length; i += 255)
            {
                if (i > 0) sb.Append(' ');
                sb.Append('"').Append(v.Substring(i, Math.Min(255, v.Length - i))).Append('"');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Build the fully-qualified owner name for a record, as the DNS WMI
        /// classic-zone-file representation requires. "@", an empty name, or
        /// the zone apex itself expands to the zone root; anything already
        /// ending in the zone is left as-is; everything else is appended.
        /// </summary>
        private static string BuildOwnerFqdn(string name, string zoneName)
        {
            var zoneFqdn = zoneName.TrimEnd('.');
            var n = (name ?? string.Empty).Trim().TrimEnd('.');
            if (string.IsNullOrEmpty(n) || n == "@" || n.Equals(zoneFqdn, StringComparison.OrdinalIgnoreCase))
                return zoneFqdn;
            if (n.EndsWith("." + zoneFqdn, StringComparison.OrdinalIgnoreCase))
                return n;
            return $"{n}.{zoneFqdn}";
        }

        #endregion

        /// <summary>Get all zones the current user can access.</summary>
        public async Task<List<DnsZone>> GetZonesAsync()
        {
            using var _db = _dbf.CreateDbContext();
            var zones = await _db.DnsZones.AsNoTracking().Include(z => z.Records).OrderBy(z => z.ZoneName).ToListAsync();
            if (_currentUser.Role == "Admin")
                return zones;
            var accessibleDomainIds = new HashSet<int>();
            foreach (var domainId in zones.Select(z => z.DomainId).Distinct())
            {
                if (await _ownership.CanAccessDomainAsync(domainId))
                    accessibleDomainIds.Add(domainId);
            }
            return zones.Where(z => accessibleDomainIds.Contains(z.DomainId)).ToList();
        }

        /// <summary>Get all records for a specific zone.</summary>
        public async Task<List<DnsRecord>> GetRecordsAsync(int zoneId)
        {
            await AssertZoneAccessAsync(zoneId);
            using var _db = _dbf.CreateDbContext();
            return await _db.DnsRecords.AsNoTracking().Where(r => r.ZoneId == zoneId).OrderBy(r => r.Type).ThenBy(r => r.Name).ToListAsync();
        }

        /// <summary>Add a DNS record to a zone in the database and on the provider.</summary>
        public async Task AddRecordAsync(DnsRecord r)
        {
            await AssertZoneAccessAsync(r.ZoneId);
            using var _db = _dbf.CreateDbContext();
            _db.DnsRecords.Add(r);
            await _db.SaveChangesAsync();

            // Provider-specific write
            try
            {
                switch (Provider)
                {
                    case "WindowsDns": await AddWindowsDnsRecordAsync(r); break;
                    case "File": await WriteZoneFileAsync(r.ZoneId); break;
                }
            }
            catch
            {
                // A provider rejection (e.g. Windows DNS refusing the RDATA)
                // must not leave a record saved in the DB that the server never
                // actually received — that silently invents records that don't
                // resolve. Undo the DB row and let the caller see the failure.
                _db.DnsRecords.Remove(r);
                await _db.SaveChangesAsync();
                throw;
            }

            await UpdateDomainRecordCountAsync(r.ZoneId);
            await _eventLog.LogAsync(EventSource.DNS, EventType.Info, $"DNS record added: {r.Type} {r.Name} -> {r.Value}", _currentUser.UserId);
        }

        /// <summary>Update an existing DNS record in the database and on the DNS server.</summary>
        public async Task UpdateRecordAsync(DnsRecord r)
        {
            using var _db = _dbf.CreateDbContext();
            var existing = await _db.DnsRecords.FindAsync(r.Id)
                ?? throw new KeyNotFoundException($"DNS record {r.Id} not found.");
            await AssertZoneAccessAsync(existing.ZoneId);
            var oldRecord = new DnsRecord
            {
                ZoneId = existing.ZoneId,
                Type = existing.Type,
                Name = existing.Name,
                Value = existing.Value,
                Ttl = existing.Ttl,
                Priority = existing.Priority,
                Weight = existing.Weight,
                Port = existing.Port
            };
            existing.Type = r.Type;
            existing.Name = r.Name;
            existing.Value = r.Value;
            existing.Ttl = r.Ttl;
            existing.Priority = r.Priority;
            existing.Weight = r.Weight;
            existing.Port = r.Port;
            await _db.SaveChangesAsync();

            switch (Provider)
            {
                case "WindowsDns":
                    await DeleteWindowsDnsRecordAsync(oldRecord);
                    await AddWindowsDnsRecordAsync(existing);
                    break;
                case "File":
                    await WriteZoneFileAsync(existing.ZoneId);
                    break;
            }

            await _eventLog.LogAsync(EventSource.DNS, EventType.Info, $"DNS record updated: {r.Type} {r.Name} -> {r.Value}", _currentUser.UserId);
        }

        /// <summary>Delete a DNS record from the database and provider.</summary>
        public async Task DeleteRecordAsync(int id)
        {
            using var _db = _dbf.CreateDbContext();
            var r = await _db.DnsRecords.Include(rec => rec.Zone).FirstOrDefaultAsync(rec => rec.Id == id);
            if (r != null)
            {
                await AssertZoneAccessAsync(r.ZoneId);
                var zoneId = r.ZoneId;
                _db.DnsRecords.Remove(r);
                await _db.SaveChangesAsync();

                switch (Provider)
                {
                    case "WindowsDns": await DeleteWindowsDnsRecordAsync(r); break;
                    case "File": await WriteZoneFileAsync(zoneId); break;
                }

                await UpdateDomainRecordCountAsync(zoneId);
                await _eventLog.LogAsync(EventSource.DNS, EventType.Info, $"DNS record deleted: {r.Type} {r.Name}", _currentUser.UserId);
            }
        }

        /// <summary>Delete a DNS zone and all its records from the database and provider.</summary>
        public async Task DeleteZoneAsync(int zoneId)
        {
            await AssertZoneAccessAsync(zoneId);
            using var _db = _dbf.CreateDbContext();
            var zone = await _db.DnsZones.Include(z => z.Records).FirstOrDefaultAsync(z => z.Id == zoneId);
            if (zone != null)
            {
                switch (Provider)
                {
                    case "WindowsDns":
                        // Remove the whole zone from the Windows DNS server via WMI;
                        // deleting each row individually would leave the server-side
                        // zone (and every record in it, keyed by that zone's name)
                        // intact, so the zone would silently keep resolving.
                        await DeleteWindowsDnsZoneAsync(zone.ZoneName);
                        break;
                    case "File":
                        try
                        {
                            var path = Path.Combine(ZoneFilePath, zone.ZoneName + ".zone");
                            if (File.Exists(path)) File.Delete(path);
                        }
                        catch (Exception ex)
                        {
                            await _eventLog.LogAsync(EventSource.DNS, EventType.Warning,
                                $"Zone file deletion failed for {zone.ZoneName}: {ex.Message}");
                        }
                        break;
                }

                _db.DnsRecords.RemoveRange(zone.Records);
                _db.DnsZones.Remove(zone);
                await _db.SaveChangesAsync();

                var domain = await _db.Domains.FindAsync(zone.DomainId);
                if (domain != null)
                {
                    domain.DnsRecordCount = 0;
                    await _db.SaveChangesAsync();
                }

                await _eventLog.LogAsync(EventSource.DNS, EventType.Info, $"DNS zone deleted: {zone.ZoneName}", _currentUser.UserId);
            }
        }
    }
}
