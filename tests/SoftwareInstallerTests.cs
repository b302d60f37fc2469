using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using SelneVex.Models;
using SelneVex.Services;
using WindowsFirewallHelper;

namespace SelneVex.Tests;

public class SoftwareInstallerTests
{
    // The installer as Program.cs registers it, with its firewall service, on TestDb's temp SQLite file.
    private static async Task<(IServiceScope scope, ISoftwareInstallerService installer)> CreateAsync()
    {
        var (sp, _) = await TestDb.CreateAsync(s =>
        {
            s.AddHttpContextAccessor();
            s.AddScoped<InputValidationService>();
            s.AddScoped<IFirewallService, FirewallService>();
            s.AddTransient<ISoftwareInstallerService, SoftwareInstallerService>();
        });
        var scope = sp.CreateScope();
        return (scope, scope.ServiceProvider.GetRequiredService<ISoftwareInstallerService>());
    }

    private sealed class Sink : IProgress<InstallProgress>
    {
        public readonly List<InstallProgress> Reports = new();
        public void Report(InstallProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task Detect_EveryCatalogEntry_ReportsNotInstalledOnThisMachine()
    {
        var (scope, installer) = await CreateAsync();
        using var _ = scope;
        var catalog = await installer.GetCatalogAsync();
        Assert.Contains(catalog, s => s.Id == "php");

        foreach (var sw in catalog)
        {
            var detected = await installer.DetectAsync(sw.Id);
            Assert.NotNull(detected);
            Assert.Equal(InstallState.NotInstalled, detected!.State);
            Assert.All(detected.AvailableVersions, v => Assert.Equal(InstallState.NotInstalled, v.State));
        }
        Assert.Null(await installer.DetectAsync("no-such-software"));
    }

    [Fact]
    public async Task Install_ZipExtractsToChosenFolder_AndOpensTheEntrysFirewallPorts()
    {
        var (scope, installer) = await CreateAsync();
        using var _ = scope;
        var dir = Directory.CreateTempSubdirectory("selnevex-sw-").FullName;
        var zip = Path.Combine(dir, "php.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var w = new StreamWriter(archive.CreateEntry("php-cgi.exe").Open())) w.Write("x");
        var sink = new Sink();

        await installer.InstallAsync("php", sink, versionLabel: "8.3", localInstallerPath: zip, installDestPath: Path.Combine(dir, "8.3"));
        Assert.True(File.Exists(Path.Combine(dir, "8.3", "php-cgi.exe")));
        Assert.Equal(100, sink.Reports.Last().Percent);

        await installer.ApplyFirewallRulesAsync("mariadb");
        Assert.Contains(FirewallManager.Instance.Rules, r => r.Name == "SelneVex MariaDB TCP 3306");
    }

    [Fact]
    public async Task Install_WithoutTheWindowsTools_FailsWithTheStartError_AndUninstallWithoutCommandIsRefused()
    {
        var (scope, installer) = await CreateAsync();
        using var _ = scope;
        var sink = new Sink();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallAsync("iis", sink));
        Assert.StartsWith("Could not start dism.exe", ex.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallAsync("mysql", sink));
        await Assert.ThrowsAsync<InvalidOperationException>(() => installer.UninstallAsync("git", sink));
    }
}
