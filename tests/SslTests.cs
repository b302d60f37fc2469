using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.Administration;
using SelneVex.Data;
using SelneVex.Jobs;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Tests;

/// <summary>
/// SSL certificates (upload, details, ACME issue, renewal jobs) and redirects through the services as
/// Program.cs registers them, on a temp database, a temp IIS stand-in state file and the Certes stand-in.
/// </summary>
[Collection("IisState")]
public class SslTests
{
    private static readonly string IisState = Path.Combine(Path.GetTempPath(), $"selnevex-iis-{Guid.NewGuid():N}.json");

    private static async Task<(IServiceProvider sp, AppDbContext db)> SetupAsync()
    {
        Environment.SetEnvironmentVariable("SELNEVEX_IIS_STATE", IisState);
        var keyPath = Path.Combine(Path.GetTempPath(), $"selnevex-acme-{Guid.NewGuid():N}.pem");
        var (root, _) = await TestDb.CreateAsync(s =>
        {
            s.AddSingleton<IConfiguration>(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Acme:AccountKeyPath"] = keyPath }).Build());
            s.AddScoped<ResourceOwnershipService>();
            s.AddScoped<ISslService, SslService>();
            s.AddScoped<IAcmeService, AcmeService>();
            s.AddScoped<IMailSslService, MailSslService>();
            s.AddScoped<IRedirectService, RedirectService>();
            s.AddTransient<SslRenewalJob>();
            s.AddTransient<MailSslRenewalJob>();
        });
        var sp = root.CreateScope().ServiceProvider;
        var db = sp.GetRequiredService<AppDbContext>();
        sp.GetRequiredService<ICurrentUserService>().SetFromClaims(new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, db.Users.Single().Id), new Claim(ClaimTypes.Role, "Admin")], "test")));
        return (sp, db);
    }

    /// <summary>A domain row with its site (http binding, document root) in the IIS stand-in.</summary>
    private static async Task<Domain> NewDomainAsync(AppDbContext db)
    {
        var name = $"s{Guid.NewGuid():N}"[..12] + ".test";
        var root = Directory.CreateTempSubdirectory("selnevex-site-").FullName;
        long siteId;
        using (var sm = new ServerManager())
        {
            siteId = sm.Sites.Add(name, "http", $"*:80:{name}", root).Id;
            sm.CommitChanges();
        }
        var d = new Domain { Name = name, OwnerId = db.Users.Single().Id, DocumentRoot = root, IsActive = true,
            IisSiteId = (int)siteId, IisSiteName = name, CreatedAt = DateTime.UtcNow };
        db.Domains.Add(d);
        await db.SaveChangesAsync();
        return d;
    }

    private static byte[] MakePfx(string cn, string password)
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest($"CN={cn}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(cn);
        req.CertificateExtensions.Add(san.Build());
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(60));
        return cert.Export(X509ContentType.Pfx, password);
    }

    private static Binding? Https(string site) =>
        new ServerManager().Sites[site].Bindings.FirstOrDefault(b => b.Protocol == "https");

    [Fact]
    public async Task UploadPfx_DetailsReadBack_BoundThenDeleted()
    {
        var (sp, db) = await SetupAsync();
        var domain = await NewDomainAsync(db);
        var ssl = sp.GetRequiredService<ISslService>();

        var cert = await ssl.UploadCertificateAsync(MakePfx(domain.Name, "pw-123"), "pw-123", true, domain.Id);

        var detail = ssl.GetCertificateDetail(cert);
        Assert.Equal($"CN={domain.Name}", detail.Subject);
        Assert.Equal(cert.Thumbprint, detail.Thumbprint);
        Assert.Contains(domain.Name, detail.SANs);
        Assert.InRange(detail.DaysRemaining, 58, 60);
        Assert.Equal(Convert.FromHexString(cert.Thumbprint), Https(domain.Name)!.CertificateHash);

        await ssl.DeleteCertificateAsync(cert.Id);
        Assert.Null(Https(domain.Name));
        Assert.Null(ssl.GetCertificateDetail(cert));
    }

    [Fact]
    public async Task UploadPfx_WrongPassword_IsRefused()
    {
        var (sp, _) = await SetupAsync();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            sp.GetRequiredService<ISslService>().UploadCertificateAsync(MakePfx("bad.test", "right"), "wrong", true, null));
        Assert.Contains("Invalid PFX password", ex.Message);
    }

    [Fact]
    public async Task AcmeIssue_StoresCertificateAndBindsSite()
    {
        var (sp, db) = await SetupAsync();
        var domain = await NewDomainAsync(db);

        var result = await sp.GetRequiredService<IAcmeService>().IssueAsync(domain.Id, "http-01");

        Assert.True(result.Success, result.ErrorMessage);
        var row = await db.SslCertificates.AsNoTracking().SingleAsync(c => c.DomainId == domain.Id);
        Assert.True(row.IsAcme && row.AutoRenew);
        Assert.Equal(Convert.FromHexString(row.Thumbprint), Https(domain.Name)!.CertificateHash);
        // The HTTP-01 challenge went into the site's folder (the token itself is removed afterwards).
        Assert.True(Directory.Exists(Path.Combine(domain.DocumentRoot, ".well-known", "acme-challenge")));
        Assert.Equal(domain.Name, sp.GetRequiredService<ISslService>().GetCertificateDetail(row).SANs.Single());
        await sp.GetRequiredService<ISslService>().DeleteCertificateAsync(row.Id);
    }

    [Fact]
    public async Task RenewalJobs_ReissueDueAutoRenewCertificate_AndRunToTheEnd()
    {
        var (sp, db) = await SetupAsync();
        var domain = await NewDomainAsync(db);
        db.SslCertificates.Add(new SslCertificate { DomainId = domain.Id, OwnerId = domain.OwnerId, CommonName = domain.Name,
            Thumbprint = "00", AutoRenew = true, ValidFrom = DateTime.UtcNow.AddDays(-80), ValidTo = DateTime.UtcNow.AddDays(5) });
        await db.SaveChangesAsync();

        await sp.GetRequiredService<SslRenewalJob>().ExecuteAsync();
        await sp.GetRequiredService<MailSslRenewalJob>().ExecuteAsync();

        var row = await db.SslCertificates.AsNoTracking().SingleAsync(c => c.DomainId == domain.Id);
        Assert.True(row.IsAcme);
        Assert.True(row.ValidTo > DateTime.UtcNow.AddDays(80));
        var log = await db.EventLogs.AsNoTracking().Select(e => e.Message).ToListAsync();
        Assert.Contains("SSL renewal job completed.", log);
        Assert.Contains("Mail SSL renewal job completed.", log);
        await sp.GetRequiredService<ISslService>().DeleteCertificateAsync(row.Id);
    }

    [Fact]
    public async Task RedirectRule_SavedAndAppliedToSiteConfiguration()
    {
        var (sp, db) = await SetupAsync();
        var domain = await NewDomainAsync(db);
        var svc = sp.GetRequiredService<IRedirectService>();

        await svc.SaveRuleAsync(new RedirectRule { DomainId = domain.Id, SourcePattern = "^/old$", Destination = "https://x.test/new", StatusCode = 301 });
        await svc.ApplyToIisAsync(domain.Id);

        var rule = Assert.Single(await svc.GetRulesAsync(domain.Id));
        var el = Assert.Single(new ServerManager().GetWebConfiguration(domain.Name)
            .GetSection("system.webServer/rewrite/rules").GetCollection());
        Assert.Equal("SelneVex_Redirect_" + rule.Id, el["name"]);
        Assert.Equal("^old$", el.GetChildElement("match")["url"]);
        Assert.Equal("https://x.test/new", el.GetChildElement("action")["url"]);
        Assert.Equal("Permanent", el.GetChildElement("action")["redirectType"]);
    }
}
