/*
 * Runs DNS zones, records and templates through DnsService and DnsTemplateService on a temp
 * database, with zone files written into a temp folder owned by the test instance. SetupAsync
 * builds a container from in-memory settings, signs in the seeded admin and adds a fresh domain;
 * each test then checks both the database rows and the zone file text. Templates carry
 * placeholders that resolve from the Dns settings when applied.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SelneVex.Data;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Tests;

/// <summary>
/// DNS zones, records and templates through DnsService (File provider, as appsettings.json sets it)
/// and DnsTemplateService, registered as Program.cs registers them, on a temp database.
/// </summary>
[Collection("IisState")]
public class DnsTests
{
    /// <summary>
    /// A new class instance per test gives each test its own zones folder.
    /// </summary>
    private readonly string _zones = Path.Combine(Path.GetTempPath(), $"selnevex-zones-{Guid.NewGuid():N}");

    private async Task<(IServiceProvider sp, AppDbContext db, Domain domain)> SetupAsync(string provider = "File", bool domainServices = false)
    {
        // The IIS state file goes into this test's folder; the variable is process-wide, so tests
        // of the same collection do not run alongside.
        Environment.SetEnvironmentVariable("SELNEVEX_IIS_STATE", Path.Combine(_zones, "iis-state.json"));
        var (root, _) = await TestDb.CreateAsync(s =>
        {
            s.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Dns:Provider"] = provider, ["Dns:ZoneFilePath"] = _zones, ["Dns:PublicIPv4"] = "203.0.113.5",
                ["Dns:ServerHostname"] = "host.example.net", ["Security:EncryptionKeyPath"] = Path.Combine(_zones, "key"),
            }).Build());
            s.AddScoped<ResourceOwnershipService>();
            s.AddScoped<IDnsService, DnsService>();
            s.AddScoped<IDnsTemplateService, DnsTemplateService>();
            // Domain services are only added for the test that creates a domain through
            // IDomainService.
            if (!domainServices) return;
            TestDb.AddDomainServices(s);
        });
        var sp = root.CreateScope().ServiceProvider;
        var db = sp.GetRequiredService<AppDbContext>();
        // The seeded database holds one user, the admin, who owns the test domains.
        var adminId = db.Users.Single().Id;
        sp.GetRequiredService<ICurrentUserService>().SetFromClaims(new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, adminId), new Claim(ClaimTypes.Role, "Admin")], "test")));
        // "z" plus 9 hex digits gives a unique 10-character label before ".test".
        var domain = new Domain { Name = $"z{Guid.NewGuid():N}"[..10] + ".test", OwnerId = adminId, IsActive = true };
        db.Domains.Add(domain);
        await db.SaveChangesAsync();
        return (sp, db, domain);
    }

    private string ZoneFile(string zone) => File.ReadAllText(Path.Combine(_zones, zone + ".zone"));

    private static async Task<DnsTemplate> TemplateAsync(IDnsTemplateService t)
    {
        var template = await t.CreateTemplateAsync("Web", null);
        // The lowercase "a" type is stored as "A"; "<domain>." becomes the domain name with its
        // dot and "{ip}" the Dns:PublicIPv4 value.
        await t.AddRecordAsync(new DnsTemplateRecord { TemplateId = template.Id, Type = "a", Name = "<domain>.", Value = "{ip}" });
        // An empty name is stored as "@".
        await t.AddRecordAsync(new DnsTemplateRecord { TemplateId = template.Id, Type = "MX", Name = "", Value = "mail.<domain>.", Priority = 5 });
        // "<hostname>" resolves to Dns:ServerHostname.
        await t.AddRecordAsync(new DnsTemplateRecord { TemplateId = template.Id, Type = "TXT", Name = "@", Value = "v=spf1 +a:<hostname> -all" });
        // "<ipv6>" has no value without Dns:PublicIPv6, so this record is left out when applied.
        await t.AddRecordAsync(new DnsTemplateRecord { TemplateId = template.Id, Type = "AAAA", Name = "@", Value = "<ipv6>" });
        return template;
    }

    /// <summary>
    /// A record without a priority leaves a trailing space; sorting makes the comparison
    /// independent of storage order.
    /// </summary>
    private static string[] Rows(IEnumerable<DnsRecord> rs) =>
        rs.Select(r => $"{r.Type} {r.Name} {r.Value} {r.Priority}").OrderBy(x => x).ToArray();

    [Fact]
    public async Task CreateZone_SeedsDefaultRecordsAndWritesZoneFile()
    {
        var (sp, db, d) = await SetupAsync();

        var zone = await sp.GetRequiredService<IDnsService>().CreateZoneAsync(d.Id, d.Name, d.OwnerId);

        var recs = await sp.GetRequiredService<IDnsService>().GetRecordsAsync(zone.Id);
        // Six default records: A for @, mail, ns1 and www at the configured address, MX 10 to mail
        // and NS to ns1.
        Assert.Equal(new[] { $"A @ 203.0.113.5 ", $"A mail 203.0.113.5 ", "A ns1 203.0.113.5 ", "A www 203.0.113.5 ",
            $"MX @ mail.{d.Name}. 10", $"NS @ ns1.{d.Name}. " }, Rows(recs));
        // Creating the zone also updates the domain's stored record count.
        Assert.Equal(6, (await db.Domains.AsNoTracking().SingleAsync(x => x.Id == d.Id)).DnsRecordCount);
        // Zone file lines read name, TTL, IN, type, then data; the default TTL is 3600.
        Assert.Contains($"@ 3600 IN MX 10 mail.{d.Name}.", ZoneFile(d.Name));
    }

    [Fact]
    public async Task Records_AddEditDelete_ReachDatabaseAndZoneFile()
    {
        var (sp, _, d) = await SetupAsync();
        var dns = sp.GetRequiredService<IDnsService>();
        var zone = await dns.CreateZoneAsync(d.Id, d.Name, d.OwnerId, seedDefaultRecords: false);

        await dns.AddRecordAsync(new DnsRecord { ZoneId = zone.Id, Type = "SRV", Name = "_sip._tcp", Value = "sip", Ttl = 600, Priority = 1, Weight = 2, Port = 5060 });
        var rec = Assert.Single(await dns.GetRecordsAsync(zone.Id));
        // SRV data is written as priority, weight, port, then the target with a dot added.
        Assert.Contains("_sip._tcp 600 IN SRV 1 2 5060 sip.", ZoneFile(d.Name));

        // The update replaces the record found by Id with the values given here.
        await dns.UpdateRecordAsync(new DnsRecord { Id = rec.Id, Type = "SRV", Name = "_sip._tcp", Value = "sip2", Ttl = 600, Priority = 1, Weight = 3, Port = 5061 });
        Assert.Equal(5061, Assert.Single(await dns.GetRecordsAsync(zone.Id)).Port);
        Assert.Contains("_sip._tcp 600 IN SRV 1 3 5061 sip2.", ZoneFile(d.Name));

        await dns.DeleteRecordAsync(rec.Id);
        Assert.Empty(await dns.GetRecordsAsync(zone.Id));
        Assert.DoesNotContain("SRV", ZoneFile(d.Name));
    }

    [Fact]
    public async Task ApplyTemplateReplace_GivesTemplateRecordsWithPlaceholdersResolved()
    {
        var (sp, _, d) = await SetupAsync();
        var dns = sp.GetRequiredService<IDnsService>();
        var templates = sp.GetRequiredService<IDnsTemplateService>();
        var template = await TemplateAsync(templates);
        var zone = await dns.CreateZoneAsync(d.Id, d.Name, d.OwnerId);

        // Replace deletes the zone's six default records and adds the template's three resolved
        // records.
        var (added, deleted) = await templates.ApplyToZoneReplaceAsync(template.Id, zone.Id);

        // AAAA is dropped: no Dns:PublicIPv6 is configured.
        Assert.Equal((3, 6), (added, deleted));
        Assert.Equal(new[] { $"A {d.Name}. 203.0.113.5 ", $"MX @ mail.{d.Name}. 5", "TXT @ v=spf1 +a:host.example.net -all " },
            Rows(await dns.GetRecordsAsync(zone.Id)));
        // The NS record was among those deleted, so it leaves the zone file as well.
        Assert.DoesNotContain(" IN NS ", ZoneFile(d.Name));
    }

    [Fact]
    public async Task NewDomain_WithDefaultTemplate_GetsTemplateRecordsInsteadOfDefaults()
    {
        var (sp, db, _) = await SetupAsync(domainServices: true);
        var templates = sp.GetRequiredService<IDnsTemplateService>();
        // Marking the template as default makes CreateDomainAsync use it instead of the default
        // records.
        await templates.SetDefaultAsync((await TemplateAsync(templates)).Id, true);
        var name = $"n{Guid.NewGuid():N}"[..10] + ".test";

        var d = await sp.GetRequiredService<IDomainService>().CreateDomainAsync(new Domain { Name = name, AppType = AppType.None, IsActive = true });

        var zone = await db.DnsZones.Include(z => z.Records).SingleAsync(z => z.DomainId == d.Id);
        Assert.Equal(new[] { $"A {name}. 203.0.113.5 ", $"MX @ mail.{name}. 5", "TXT @ v=spf1 +a:host.example.net -all " }, Rows(zone.Records));
    }

    [Fact]
    public async Task RecordRefusedByProvider_IsNotKept()
    {
        // The Windows DNS provider refuses what it cannot take (here: no WMI on this host); the
        // row written before the provider call is removed again.
        var (sp, db, d) = await SetupAsync(provider: "WindowsDns");
        var dns = sp.GetRequiredService<IDnsService>();
        var zone = await dns.CreateZoneAsync(d.Id, d.Name, d.OwnerId, seedDefaultRecords: false);

        // A PTR record goes straight to the provider, and InvalidOperationException is what
        // reaches the caller.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            dns.AddRecordAsync(new DnsRecord { ZoneId = zone.Id, Type = "PTR", Name = "1", Value = d.Name, Ttl = 3600 }));
        Assert.False(await db.DnsRecords.AnyAsync(r => r.ZoneId == zone.Id));
    }
}
