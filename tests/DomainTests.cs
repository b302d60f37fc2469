/*
 * Exercises domain creation, document-root checks, subdomains, hosting configuration and the Git
 * webhook against real service registrations on a temporary database. Each test starts with
 * SetupAsync, which points the IIS state variable at this class's temp file, builds a provider
 * with its own encryption key path and signs the seeded admin in. Tests then check both database
 * rows and what ServerManager reads back. SignIn can be called again mid-test to switch the
 * current user, which is how access checks are exercised. Belonging to the IisState collection
 * keeps these tests from running in parallel with the other classes in that collection.
 */
using System.Security.Claims;
using System.Text;
using Hangfire;
using Hangfire.Storage.SQLite;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.Administration;
using SelneVex.Controllers;
using SelneVex.Data;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Tests;

/// <summary>
/// Domains, hosting config and the Git webhook through the services as Program.cs registers them,
/// on a temp database and a temp IIS stand-in state file.
/// </summary>
[Collection("IisState")]
public class DomainTests
{
    /// <summary>
    /// Static, so every test in this class writes the same file, named once per process; the GUID
    /// keeps separate runs apart.
    /// </summary>
    private static readonly string IisState = Path.Combine(Path.GetTempPath(), $"selnevex-iis-{Guid.NewGuid():N}.json");

    private static async Task<(IServiceProvider sp, AppDbContext db, string adminId)> SetupAsync()
    {
        // Set on every setup before any service is resolved; each call writes the same path
        // because IisState is static.
        Environment.SetEnvironmentVariable("SELNEVEX_IIS_STATE", IisState);
        // Each setup gets its own key path, so tests do not share an encryption key file.
        var keyPath = Path.Combine(Path.GetTempPath(), $"selnevex-test-{Guid.NewGuid():N}.key");
        var (root, _) = await TestDb.CreateAsync(s =>
        {
            s.AddSingleton<IConfiguration>(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Security:EncryptionKeyPath"] = keyPath }).Build());
            s.AddScoped<ResourceOwnershipService>();
            s.AddScoped<IDnsService, DnsService>();
            s.AddScoped<IDnsTemplateService, DnsTemplateService>();
            TestDb.AddDomainServices(s);
            s.AddScoped<IPhpManagerService, PhpManagerService>();
            s.AddScoped<IPythonManagerService, PythonManagerService>();
            s.AddScoped<IHostingEngineService, HostingEngineService>();
            s.AddScoped<IDomainUserService, DomainUserService>();
            s.AddScoped<IGitDeployService, GitDeployService>();
        });
        // Resolved from a scope so scoped registrations such as AppDbContext and the current-user
        // service are single instances shared by the whole test.
        var sp = root.CreateScope().ServiceProvider;
        var db = sp.GetRequiredService<AppDbContext>();
        // Single throws unless the migrated database holds exactly one user, the seeded admin.
        var adminId = db.Users.Single().Id;
        SignIn(sp, adminId, "Admin");
        return (sp, db, adminId);
    }

    /// <summary>
    /// Replaces this scope's user with a principal carrying only an id and a role; the non-null
    /// authentication type "test" makes the identity count as authenticated.
    /// </summary>
    private static void SignIn(IServiceProvider sp, string userId, string role) =>
        sp.GetRequiredService<ICurrentUserService>().SetFromClaims(new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, userId), new Claim(ClaimTypes.Role, role)], "test")));

    /// <summary>
    /// "d" plus 32 hex digits is cut to 12 characters and ".test" is added, e.g. d3f2a9c0b1e4.test,
    /// 17 characters in all; the leading letter keeps the label from starting with a digit.
    /// </summary>
    private static string NewName() => $"d{Guid.NewGuid():N}"[..12] + ".test";

    [Fact]
    public async Task CreateDomain_WritesSitePoolDocRootRowAndFtpAccount()
    {
        var (sp, db, adminId) = await SetupAsync();
        var name = NewName();

        var d = await sp.GetRequiredService<IDomainService>().CreateDomainAsync(new Domain { Name = name, AppType = AppType.PHP, IsActive = true });

        using var sm = new ServerManager();
        var site = sm.Sites[name];
        Assert.NotNull(site);
        // Pool names are SelneVex_ plus the full domain name with its dots kept; subdomain pools
        // use a different pattern.
        Assert.Equal($"SelneVex_{name}", site.ApplicationDefaults.ApplicationPoolName);
        Assert.NotNull(sm.ApplicationPools[$"SelneVex_{name}"]);
        Assert.Equal((int)site.Id, d.IisSiteId);
        Assert.True(Directory.Exists(d.DocumentRoot));
        var row = await db.Domains.SingleAsync(x => x.Name == name);
        Assert.Equal((adminId, name), (row.OwnerId, row.IisSiteName));
        var ftp = await db.FtpAccounts.SingleAsync(f => f.DomainId == d.Id);
        Assert.Equal((d.DocumentRoot, adminId), (ftp.HomeDirectory, ftp.OwnerId));
    }

    [Fact]
    public async Task DocumentRoot_TheWebRootItself_IsRefusedWithOrWithoutATrailingSeparator_ASubfolderSaves()
    {
        var (sp, db, _) = await SetupAsync();
        var domains = sp.GetRequiredService<IDomainService>();
        var d = await domains.CreateDomainAsync(new Domain { Name = NewName(), AppType = AppType.PHP, IsActive = true });

        // Both spellings of the web root must fail, so a check that compares only the exact string
        // would be caught by the second one.
        foreach (var root in new[] { @"C:\inetpub\vhosts", @"C:\inetpub\vhosts\" })
        {
            d.DocumentRoot = root;
            await Assert.ThrowsAsync<InvalidOperationException>(() => domains.UpdateDomainAsync(d));
        }
        d.DocumentRoot = $@"C:\inetpub\vhosts\{d.Name}\public";
        await domains.UpdateDomainAsync(d);
        // AsNoTracking makes this a real database read rather than the tracked instance changed in
        // memory above.
        Assert.Equal(d.DocumentRoot, (await db.Domains.AsNoTracking().SingleAsync(x => x.Id == d.Id)).DocumentRoot);
    }

    [Fact]
    public async Task Subdomain_IsCreatedUnderParent_AndDeletingParentRemovesBoth()
    {
        var (sp, db, _) = await SetupAsync();
        var domains = sp.GetRequiredService<IDomainService>();
        var name = NewName();
        var parent = await domains.CreateDomainAsync(new Domain { Name = name, AppType = AppType.PHP, IsActive = true });

        // The label is given in mixed case; the assertions show it is lowercased, prefixed to the
        // parent name, and may use a different app type than the parent.
        var sub = await domains.CreateSubdomainAsync(parent.Id, "Blog", AppType.NodeJs);

        Assert.Equal(($"blog.{name}", true, parent.Id), (sub.Name, sub.IsSubdomain, sub.ParentDomainId));
        Assert.Equal(Path.Combine(parent.DocumentRoot, "blog"), sub.DocumentRoot);
        using (var sm = new ServerManager())
        {
            Assert.NotNull(sm.Sites[sub.Name]);
            // Dots in the parent name become underscores, e.g. a parent d1234567890a.test gives
            // the pool SelneVex_blog_d1234567890a_test.
            Assert.NotNull(sm.ApplicationPools[$"SelneVex_blog_{name.Replace('.', '_')}"]);
        }
        Assert.Single(await domains.GetSubdomainsAsync(parent.Id));

        await domains.DeleteDomainAsync(parent.Id);

        using (var sm = new ServerManager())
        {
            Assert.Null(sm.Sites[name]);
            Assert.Null(sm.Sites[sub.Name]);
            Assert.Null(sm.ApplicationPools[$"SelneVex_{name}"]);
        }
        Assert.False(Directory.Exists(parent.DocumentRoot));
        // EndsWith(name) matches both the parent row and the blog.<name> row.
        Assert.False(await db.Domains.AnyAsync(x => x.Name.EndsWith(name)));
        // The check spans the whole table, so it also shows the FTP account created with the
        // parent was removed.
        Assert.False(await db.FtpAccounts.AnyAsync());
    }

    [Fact]
    public async Task HostingConfig_SaveRoundTrips_ForADomainUserWithAccess()
    {
        var (sp, db, _) = await SetupAsync();
        var d = await sp.GetRequiredService<IDomainService>().CreateDomainAsync(new Domain { Name = NewName(), AppType = AppType.PHP, IsActive = true });
        var users = sp.GetRequiredService<IDomainUserService>();
        // Succeeded is asserted so a rejected account fails here rather than as a null du below.
        Assert.True((await users.CreateDomainUserAsync("Dom User", "du@example.test", "Du@Password12345", null)).Succeeded);
        var du = await sp.GetRequiredService<UserManager<AppUser>>().FindByEmailAsync("du@example.test");
        await users.GrantAccessAsync(du!.Id, d.Id);

        SignIn(sp, du.Id, "DomainUser");
        var hosting = sp.GetRequiredService<IHostingEngineService>();
        var cfg = await hosting.GetConfigAsync(d.Id);
        cfg.AppType = AppType.PHP;
        cfg.FastCgiInstanceCount = 7;
        cfg.Enable32Bit = true;
        await hosting.SaveConfigAsync(cfg);

        var back = await hosting.GetConfigAsync(d.Id);
        // A positive Id shows the save inserted a row rather than GetConfigAsync only returning
        // defaults.
        Assert.True(back.Id > 0);
        Assert.Equal((7, true), (back.FastCgiInstanceCount, back.Enable32Bit));
        using var sm = new ServerManager();
        // Enable32Bit is pushed to the site's pool as well as stored.
        Assert.True(sm.ApplicationPools[$"SelneVex_{d.Name}"].Enable32BitAppOnWin64);

        // A Client with no grant on the domain is refused even for a read.
        SignIn(sp, "someone-else", "Client");
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => hosting.GetConfigAsync(d.Id));
    }

    [Fact]
    public async Task GitWebhook_GoodSignatureQueuesDeploy_BadSignatureIsRefused()
    {
        var (sp, db, _) = await SetupAsync();
        // Replaces Hangfire's global JobStorage with a fresh SQLite file so the queue starts empty
        // for the count below.
        JobStorage.Current = new SQLiteStorage(Path.Combine(Path.GetTempPath(), $"selnevex-hf-{Guid.NewGuid():N}.db"));
        var d = await sp.GetRequiredService<IDomainService>().CreateDomainAsync(new Domain { Name = NewName(), AppType = AppType.PHP, IsActive = true });
        await sp.GetRequiredService<IGitDeployService>().SaveConfigAsync(new GitDeployConfig
            { DomainId = d.Id, RepoUrl = "https://example.com/site.git", WebhookSecret = "s3cret", AutoDeploy = true });
        const string body = "{\"ref\":\"refs/heads/main\"}";

        // A new context and controller per call, because reading the request body consumes its
        // stream.
        Task<IActionResult> Post(string signature)
        {
            var ctx = new DefaultHttpContext();
            ctx.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
            ctx.Request.Headers["X-Hub-Signature-256"] = signature;
            // Built by hand with the same db instance, so the controller sees the config saved
            // above.
            var controller = new WebhookController(db, sp.GetRequiredService<IGitDeployService>(),
                sp.GetRequiredService<IEventLogService>(), sp.GetRequiredService<EncryptionService>())
                { ControllerContext = new ControllerContext { HttpContext = ctx } };
            return controller.GitWebhook(d.Id);
        }

        // HMAC-SHA256 over the exact UTF-8 body bytes, keyed with the webhook secret, as lowercase
        // hex for the sha256= header form.
        var good = Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(
            Encoding.UTF8.GetBytes("s3cret"), Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
        Assert.IsType<OkObjectResult>(await Post("sha256=" + good));
        // Exactly one job sits in the default queue, and it calls DeployAsync.
        var job = Assert.Single(JobStorage.Current.GetMonitoringApi().EnqueuedJobs("default", 0, 10));
        Assert.Equal(nameof(IGitDeployService.DeployAsync), job.Value.Job.Method.Name);

        // A digest of the right length that does not match is refused, and the queue still holds
        // only the first job.
        Assert.IsType<UnauthorizedObjectResult>(await Post("sha256=" + new string('0', 64)));
        Assert.Single(JobStorage.Current.GetMonitoringApi().EnqueuedJobs("default", 0, 10));
    }
}
