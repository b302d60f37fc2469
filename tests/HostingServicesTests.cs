/*
 * Drives the hosting engine, Python virtual environment setup, Node dependency install and
 * WordPress install against a per-instance temp folder that holds the SQLite database and the site
 * files. The constructor registers the services, makes every connection of the "wordpress" HTTP
 * client fail, builds the provider and migrates the database. xUnit builds a new instance for each
 * test, so each starts with an empty database, and Dispose removes the folder. AddDomainAsync
 * writes a domain row and then a matching pool and site through ServerManager, so the services
 * find IIS entries as the panel would have left them.
 */
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.Administration;
using SelneVex.Data;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Tests;

/// <summary>
/// Hosting engine, Python and WordPress services, wired as Program.cs wires them. The IIS stand-in
/// keeps one state file per working folder, so each test uses its own site name.
/// </summary>
[Collection("IisState")]
public class HostingServicesTests : IDisposable
{
    /// <summary>
    /// Random suffix per instance; Dispose deletes the whole tree.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("sv-hosting-").FullName;
    private readonly ServiceProvider _sp;

    public HostingServicesTests()
    {
        var s = TestDb.BuildServices(Path.Combine(_dir, "panel.db"));
        s.AddScoped<ResourceOwnershipService>();
        s.AddScoped<IPhpManagerService, PhpManagerService>();
        s.AddScoped<IPythonManagerService, PythonManagerService>();
        s.AddScoped<IHostingEngineService, HostingEngineService>();
        s.AddScoped<IWordPressService, WordPressService>();
        // No network: every connection of the "wordpress" client is refused.
        s.AddHttpClient("wordpress").ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
        {
            ConnectCallback = (_, _) => throw new SocketException((int)SocketError.ConnectionRefused)
        });
        _sp = s.BuildServiceProvider();
        using var db = _sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
        // Migrated once here so every context the factory creates later sees the schema.
        db.Database.Migrate();
    }

    public void Dispose()
    {
        _sp.Dispose();
        // Any deletion failure is swallowed so cleanup never fails the test.
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>A scope whose current user is the admin (system context).</summary>
    private IServiceProvider Scope()
    {
        var scope = _sp.CreateScope().ServiceProvider;
        scope.GetRequiredService<ICurrentUserService>().SetSystemContext();
        return scope;
    }

    private async Task<Domain> AddDomainAsync(AppType type, string? documentRoot = null)
    {
        // A GUID in each name keeps every test's site distinct in the shared IIS state.
        var name = $"t{Guid.NewGuid():N}.test";
        var domain = new Domain { Name = name, OwnerId = "owner", AppType = type, IisSiteName = name,
            DocumentRoot = documentRoot ?? Directory.CreateDirectory(Path.Combine(_dir, "www")).FullName };
        await using (var db = _sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext())
        {
            db.Domains.Add(domain);
            await db.SaveChangesAsync();
        }
        using var sm = new ServerManager();
        // Same SelneVex_ plus name pattern as the pools the domain service creates.
        sm.ApplicationPools.Add("SelneVex_" + name);
        // The binding *:80:name listens on every address on port 80 with the domain as host
        // header.
        sm.Sites.Add(name, "http", "*:80:" + name, domain.DocumentRoot).ApplicationDefaults.ApplicationPoolName = "SelneVex_" + name;
        sm.CommitChanges();
        return domain;
    }

    [Fact]
    public async Task ResavedConfig_UpdatesItsRow_AndTheSiteWebConfig()
    {
        // A root as the panel makes them (C:\inetpub\...): off Windows, a relative path that is no URI.
        var domain = await AddDomainAsync(AppType.AspNetCore, $@"C:\inetpub\{Guid.NewGuid():N}");
        var engine = Scope().GetRequiredService<IHostingEngineService>();

        var cfg = await engine.GetConfigAsync(domain.Id);
        cfg.AppType = AppType.AspNetCore;
        cfg.ProcessModel = "OutOfProcess";
        cfg.NodeEntryPoint = "App.dll";
        await engine.SaveConfigAsync(cfg);
        cfg.ProcessModel = "InProcess";
        // Saving a second time with a changed model must update the one row, not add another; the
        // count below checks this.
        await engine.SaveConfigAsync(cfg);

        // A fresh scope rereads from the database rather than reusing the first engine instance.
        var again = await Scope().GetRequiredService<IHostingEngineService>().GetConfigAsync(domain.Id);
        Assert.Equal((cfg.Id, "InProcess", "App.dll"), (again.Id, again.ProcessModel, again.NodeEntryPoint));
        await using (var db = _sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext())
            Assert.Equal(1, await db.HostingEngineConfigs.CountAsync());
        // The web.config holds the process model in lowercase.
        Assert.Contains("hostingModel=\"inprocess\"", File.ReadAllText(Path.Combine(domain.DocumentRoot, "web.config")));
    }

    [Fact]
    public async Task AppPoolSettings_AreWrittenToTheSitePool()
    {
        var domain = await AddDomainAsync(AppType.PHP);
        var engine = Scope().GetRequiredService<IHostingEngineService>();
        await engine.ApplyAppPoolSettingsAsync(domain.Id, new AppPoolSettings(5, 60, 1024, "AlwaysRunning", 2, 500));
        // Equality of the two AppPoolSettings values compares all six settings at once.
        Assert.Equal(new AppPoolSettings(5, 60, 1024, "AlwaysRunning", 2, 500), await engine.GetAppPoolSettingsAsync(domain.Id));
    }

    [Fact]
    public async Task Venv_IsCreatedUnderTheDocRoot_AndTheSiteRunsUnderIt()
    {
        var domain = await AddDomainAsync(AppType.Python);
        var scope = Scope();
        var cfg = new HostingEngineConfig { DomainId = domain.Id, AppType = AppType.Python, PythonFramework = "Waitress",
            PythonEntryPoint = "app.py", PythonExePath = "python3" };

        // The environment is created before saving so SaveConfigAsync can write its interpreter
        // path into web.config.
        await scope.GetRequiredService<IPythonManagerService>().CreateVirtualEnvAsync(cfg, domain);
        await scope.GetRequiredService<IHostingEngineService>().SaveConfigAsync(cfg);

        Assert.Equal(Path.Combine(domain.DocumentRoot, ".venv"), cfg.PythonVirtualEnvPath);
        var webConfig = File.ReadAllText(Path.Combine(domain.DocumentRoot, "web.config"));
        // bin/python is where a virtual environment keeps its interpreter outside Windows.
        Assert.Contains(Path.Combine(cfg.PythonVirtualEnvPath, "bin", "python"), webConfig);
        Assert.Contains("-m waitress", webConfig);
    }

    [Fact]
    public async Task NodeDependencies_InstallInTheDocRoot()
    {
        var domain = await AddDomainAsync(AppType.NodeJs);
        File.WriteAllText(Path.Combine(domain.DocumentRoot, "package.json"), "{\"name\":\"site\",\"version\":\"1.0.0\"}");
        var output = await Scope().GetRequiredService<IHostingEngineService>().InstallDependenciesAsync(domain.Id);
        // npm reports "up to date" for a package.json with no dependencies, which shows the
        // install ran in the doc root.
        Assert.Contains("up to date", output);
    }

    [Fact]
    public async Task WordPress_FailedDownload_TellsTheUser_AndLeavesNoInstall()
    {
        var domain = await AddDomainAsync(AppType.PHP);
        var wp = Scope().GetRequiredService<IWordPressService>();
        // With every connection refused the download fails, and it must surface as
        // InvalidOperationException with a readable message.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            wp.InstallAsync(domain, new WordPressInstallOptions { DbName = "wp", DbUser = "wp", DbPassword = "x" }));
        Assert.Contains("Could not download WordPress", ex.Message);
        // Nothing partial is left behind that IsInstalled would recognise.
        Assert.False(wp.IsInstalled(domain.DocumentRoot));
    }
}
