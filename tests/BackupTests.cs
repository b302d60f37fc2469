/*
 * Runs the backup, cron, notification and recurring jobs through the panel's real container on a
 * temp folder and temp database. Each test gets a fresh DI scope from Scope with a chosen user and
 * role set on ICurrentUserService, so owner filters and ownership rules apply as they would for
 * that caller. File backups are built by FilesJobAsync, which creates a domain folder and a job
 * pointing at it, then run and checked through the BackupHistories row each run writes. The
 * webhook test builds its own container and a local HTTPS listener instead of using the panel.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using SelneVex.Controllers;
using SelneVex.Data;
using SelneVex.Jobs;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Tests;

/// <summary>The panel with its backup root in its temp folder, and its own IIS stand-in state file.</summary>
public sealed class BackupPanel : PanelFactory
{
    /// <summary>
    /// The environment variable is process-wide, so every test in this process that reads the IIS
    /// state file reaches this fixture's file until another fixture sets it again.
    /// </summary>
    public BackupPanel() => Environment.SetEnvironmentVariable("SELNEVEX_IIS_STATE", Path.Combine(Dir, "iis-state.json"));

    /// <summary>
    /// Only Dir/backups is an allowed destination root, so Dir/elsewhere in the refusal test lies
    /// outside every allowed root.
    /// </summary>
    protected override IEnumerable<(string Key, string Value)> Settings =>
        [("Backup:AllowedDestinationRoots:0", Path.Combine(Dir, "backups")), ("Database:SettingsPath", Path.Combine(Dir, "dbsettings.json"))];
}

/// <summary>
/// Backups, cron jobs, notifications and the recurring jobs, through the panel's own container.
/// In the IisState collection: the jobs reach the IIS stand-in, and the panel's Hangfire sets
/// JobStorage.Current, which DomainTests and FileManagerTests read.
/// </summary>
[Collection("IisState")]
public class BackupTests(BackupPanel panel) : IClassFixture<BackupPanel>
{
    /// <summary>
    /// Each call makes a new scope, so scoped services such as AppDbContext are fresh and see only
    /// this user; services resolved from the returned provider share that identity.
    /// </summary>
    private IServiceProvider Scope(string userId, string role)
    {
        var sp = panel.Services.CreateScope().ServiceProvider;
        sp.GetRequiredService<ICurrentUserService>().SetFromClaims(new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, userId), new Claim(ClaimTypes.Role, role)], "test")));
        return sp;
    }

    /// <summary>
    /// Creates a unique folder holding index.html, a Domain row owned by ownerId with that folder
    /// as document root, and a daily job whose Targets JSON lists that one folder as a Files
    /// target. The job name carries a space and a slash, and the first test shows a run still
    /// succeeds with it.
    /// </summary>
    private async Task<BackupJob> FilesJobAsync(IServiceProvider sp, string ownerId, string destination)
    {
        var db = sp.GetRequiredService<AppDbContext>();
        // A new GUID folder per call keeps jobs from different tests apart under the same temp
        // Dir.
        var root = Directory.CreateDirectory(Path.Combine(panel.Dir, Guid.NewGuid().ToString("N"), "www")).FullName;
        await File.WriteAllTextAsync(Path.Combine(root, "index.html"), "hello");
        // "d" plus the first 11 hex digits of a GUID, then ".test", gives a 17-character name that
        // is unique per call.
        var domain = new Domain { Name = $"d{Guid.NewGuid():N}"[..12] + ".test", OwnerId = ownerId, DocumentRoot = root, IsActive = true };
        db.Domains.Add(domain);
        await db.SaveChangesAsync();
        // Serializing root escapes the backslashes of a Windows path, so C:\a becomes "C:\\a"
        // inside the JSON.
        return await sp.GetRequiredService<IBackupService>().CreateJobAsync(new BackupJob
        {
            Name = "Site A/Daily", OwnerId = ownerId, DomainId = domain.Id, Schedule = "0 2 * * *", Destination = destination,
            Targets = $"[{{\"Type\":\"Files\",\"Path\":{System.Text.Json.JsonSerializer.Serialize(root)}}}]",
        });
    }

    [Fact]
    public async Task ScheduledFilesBackup_ZipIsServedToItsOwner_AndRefusedToAnotherClient()
    {
        var sp = Scope("owner-1", "Client");
        var job = await FilesJobAsync(sp, "owner-1", Path.Combine(panel.Dir, "backups", "site"));

        // ActivatorUtilities builds the runner from the caller's scope, so it uses that scope's
        // database context and user.
        await ActivatorUtilities.CreateInstance<BackupRunnerJob>(sp).RunScheduledAsync(job.Id);

        // SingleAsync also proves a run writes exactly one history row per job.
        var h = await sp.GetRequiredService<AppDbContext>().BackupHistories.SingleAsync(x => x.BackupJobId == job.Id);
        Assert.Equal("Success", h.Status);
        // The zip holds the file under its path relative to the document root, with no folder
        // prefix.
        using (var zip = ZipFile.OpenRead(h.FilePath!))
            Assert.Equal("index.html", Assert.Single(zip.Entries).FullName);

        // Each download gets a new controller in a new scope, so the owner filter is evaluated for
        // that user only.
        Task<IActionResult> Download(string user) =>
            ActivatorUtilities.CreateInstance<BackupController>(Scope(user, "Client")).Download(h.Id);
        Assert.Equal(h.FilePath, Assert.IsType<PhysicalFileResult>(await Download("owner-1")).FileName);
        // The owner filter on BackupJobs hides another client's history row, so it reads as not found.
        Assert.IsType<NotFoundResult>(await Download("someone-else"));
    }

    [Fact]
    public async Task MariaDbBackup_OfADatabaseOnAServerGroup_AsTheDialogSavesIt_DumpsItsRows()
    {
        var sp = Scope("owner-5", "Client");
        var inst = await sp.GetRequiredService<IDbSettingsService>().AddServerGroupAsync(
            "MySQL", "local MySQL", "127.0.0.1", 3306, false, "selnevex", "SelneVexTest1!", null);
        var cs = sp.GetRequiredService<IDbInstanceService>().BuildConnectionString(inst);
        var my = sp.GetRequiredService<IMySqlService>();
        // "svb" plus 8 lowercase hex digits gives an 11-character name of letters and digits only,
        // which the database-name rule accepts.
        var db = "svb" + Guid.NewGuid().ToString("N")[..8];
        await my.CreateDatabaseAsync(inst, db, "utf8mb4", cs);
        try
        {
            // Setting Database on the builder makes the table land in the new database rather than
            // the account's default.
            await using (var conn = new MySqlConnection(new MySqlConnectionStringBuilder(cs) { Database = db }.ConnectionString))
            {
                await conn.OpenAsync();
                await new MySqlCommand("CREATE TABLE t (name VARCHAR(20)); INSERT INTO t VALUES ('kept-row')", conn).ExecuteNonQueryAsync();
            }
            var backups = sp.GetRequiredService<IBackupService>();
            var job = await backups.CreateJobAsync(new BackupJob
            {
                Name = "db", OwnerId = "owner-5", Schedule = "0 2 * * *", Destination = Path.Combine(panel.Dir, "backups", "db"),
                Targets = System.Text.Json.JsonSerializer.Serialize(new[] { new BackupTarget { Type = "MySQL", InstanceId = inst, DatabaseName = db } }),
            });

            // RunNowAsync runs the job straight away, without going through the scheduled runner.
            await backups.RunNowAsync(job.Id);

            var h = await sp.GetRequiredService<AppDbContext>().BackupHistories.SingleAsync(x => x.BackupJobId == job.Id);
            Assert.Equal("Success", h.Status);
            // The output is read as plain text, so the test expects an uncompressed dump that
            // carries the inserted row.
            Assert.Contains("kept-row", await File.ReadAllTextAsync(h.FilePath!));
        }
        finally { await my.DropDatabaseAsync(inst, db, cs); }
    }

    [Fact]
    public async Task Backup_ToADestinationOutsideTheAllowedRoots_IsRefusedAndRecordedFailed()
    {
        var sp = Scope("owner-2", "Client");
        var job = await FilesJobAsync(sp, "owner-2", Path.Combine(panel.Dir, "elsewhere"));

        // The SecurityException reaches the caller, yet a history row is still written, as the
        // next lines check.
        await Assert.ThrowsAsync<SecurityException>(() => sp.GetRequiredService<IBackupService>().RunNowAsync(job.Id));

        var h = await sp.GetRequiredService<AppDbContext>().BackupHistories.SingleAsync(x => x.BackupJobId == job.Id);
        Assert.Equal("Failed", h.Status);
        // The refusal comes before any folder is created at the destination.
        Assert.False(Directory.Exists(Path.Combine(panel.Dir, "elsewhere")));
    }

    [Fact]
    public async Task CronCreate_WithoutTaskScheduler_ThrowsButKeepsTheRow()
    {
        var sp = Scope("owner-3", "Client");
        var cron = sp.GetRequiredService<ICronJobService>();

        // No OwnerId is set on the job; the saved row carries owner-3, the scope's user. Where
        // Task Scheduler cannot be reached the call throws, so any exception type is accepted.
        await Assert.ThrowsAnyAsync<Exception>(() => cron.CreateJobAsync(new CronJob { Name = "nightly", Command = "php run.php", CronExpression = "0 3 * * *" }));

        // The row was saved before the scheduler step failed, so it remains with no scheduler
        // path.
        var row = Assert.Single(await cron.GetJobsAsync(), j => j.OwnerId == "owner-3");
        Assert.Equal(("nightly", null), (row.Name, row.TaskSchedulerPath));
        // Enabling or disabling works on a row that has no scheduler task.
        await cron.SetEnabledAsync(row.Id, false);
        Assert.False((await cron.GetJobsAsync()).Single(j => j.Id == row.Id).IsEnabled);
    }

    [Fact]
    public async Task EventLogRetention_ArchivesOldRowsToCsv_AndDeletesThem()
    {
        var sp = Scope("system", "Admin");
        var db = sp.GetRequiredService<AppDbContext>();
        var marker = Guid.NewGuid().ToString("N");
        // The message holds a double quote so the CSV quoting is checked, and 200 days is past the
        // retention cutoff that the archive name below implies.
        db.EventLogs.Add(new EventLog { Timestamp = DateTime.UtcNow.AddDays(-200), Source = EventSource.System, EventType = EventType.Info, Message = "old \"" + marker });
        db.EventLogs.Add(new EventLog { Timestamp = DateTime.UtcNow, Source = EventSource.System, EventType = EventType.Info, Message = "new " + marker });
        await db.SaveChangesAsync();

        await sp.GetRequiredService<EventLogRetentionJob>().ExecuteAsync();

        // Filtering on the marker keeps rows from other tests out of the comparison.
        Assert.Equal(["new " + marker], await db.EventLogs.AsNoTracking().Where(e => e.Message.Contains(marker)).Select(e => e.Message).ToListAsync());
        // The archive name carries the cutoff day, now minus 90 days in yyyyMMdd, under a fixed
        // folder that must be writable.
        var csv = Path.Combine(@"C:\selnevex.com\data\logs\archive", $"eventlog-{DateTime.UtcNow.AddDays(-90):yyyyMMdd}.csv");
        // CSV quoting wraps the field in quotes and doubles the inner quote, so old "x becomes
        // "old ""x".
        Assert.Contains($"\"old \"\"{marker}\"", await File.ReadAllTextAsync(csv));

        // A second run on the same day adds to that archive and keeps what the first one wrote.
        db.EventLogs.Add(new EventLog { Timestamp = DateTime.UtcNow.AddDays(-200), Source = EventSource.System, EventType = EventType.Info, Message = "older " + marker });
        await db.SaveChangesAsync();
        await sp.GetRequiredService<EventLogRetentionJob>().ExecuteAsync();
        Assert.Contains($"\"old \"\"{marker}\"", await File.ReadAllTextAsync(csv));
        Assert.Contains($"\"older {marker}\"", await File.ReadAllTextAsync(csv));
    }

    [Theory]
    [InlineData(typeof(LicenseRevalidationJob))]
    [InlineData(typeof(SslRenewalJob))]
    [InlineData(typeof(UsageSnapshotJob))]
    [InlineData(typeof(AlertCheckJob))]
    [InlineData(typeof(SecuritySummaryJob))]
    [InlineData(typeof(DependencyAuditJob))]
    [InlineData(typeof(EventLogRetentionJob))]
    [InlineData(typeof(MailSslRenewalJob))]
    [InlineData(typeof(StatsCollectorJob))]
    public async Task RecurringJob_RunsToItsEnd(Type jobType)
    {
        // Each job type is resolved from a fresh scope; the test passes when ExecuteAsync finishes
        // without throwing.
        using var sc = panel.Services.CreateScope();
        var job = sc.ServiceProvider.GetRequiredService(jobType);
        // ExecuteAsync is found by name with no arguments; the returned object is cast to Task and
        // awaited, so a fault inside the async body surfaces here.
        await (Task)jobType.GetMethod("ExecuteAsync")!.Invoke(job, null)!;
    }

    [Fact]
    public async Task WebhookChannel_AlertIsPostedWithAValidSignature()
    {
        // A minimal HTTPS listener on 127.0.0.1; the "webhook" client reaches it for the public
        // host name the channel uses, so the URL passes the SSRF check unchanged.
        using var rsa = RSA.Create(2048);
        // A self-signed certificate for the webhook host, valid from a day before now to a day
        // after.
        var cert = new CertificateRequest("CN=hooks.example.com", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // TrySetResult keeps the first request only; any later call to the hook is ignored.
        var received = new TaskCompletionSource<(string body, string sig)>();
        var web = WebApplication.CreateSlimBuilder();
        // Port 0 lets the operating system pick a free port, which is read back from listener.Urls
        // once started.
        web.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(cert)));
        await using var listener = web.Build();
        listener.MapPost("/hook", async (HttpRequest r) =>
        {
            received.TrySetResult((await new StreamReader(r.Body).ReadToEndAsync(), r.Headers["X-Hub-Signature-256"].ToString()));
            return Results.Ok();
        });
        await listener.StartAsync();
        var port = new Uri(listener.Urls.First()).Port;

        // The container gets a config with a new key file path, so the encryption key is created
        // fresh for this test.
        var (root, _) = await TestDb.CreateAsync(s =>
        {
            s.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
                { ["Security:EncryptionKeyPath"] = Path.Combine(Path.GetTempPath(), $"selnevex-test-{Guid.NewGuid():N}.key") }).Build());
            s.AddScoped<IMachineKeyService, WindowsMachineKeyService>();
            s.AddScoped<EncryptionService>();
            s.AddScoped<InputValidationService>();
            s.AddScoped<INotificationService, NotificationService>();
            // The ConnectCallback ignores the requested host and always opens a socket to the
            // local listener, so no name lookup for hooks.example.com takes place while TLS still
            // uses that host name.
            s.AddHttpClient("webhook").ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                ConnectCallback = async (_, ct) =>
                {
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    await socket.ConnectAsync(IPAddress.Loopback, port, ct);
                    return new NetworkStream(socket, ownsSocket: true);
                },
                SslOptions = { RemoteCertificateValidationCallback = (_, c, _, _) => c?.Subject == cert.Subject },
            });
        });
        var sp = root.CreateScope().ServiceProvider;
        var notifications = sp.GetRequiredService<INotificationService>();
        await notifications.CreateChannelAsync(new NotificationChannel
            { Name = "hook", Type = "Webhook", WebhookUrl = "https://hooks.example.com/hook", WebhookSecretEncrypted = "s3cret" });

        await notifications.SendAlertAsync("Disk Usage High: a.test", "at 91%");

        // WaitAsync bounds the wait so a missing delivery fails after ten seconds rather than
        // hanging.
        var (body, sig) = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The signature is HMAC-SHA256 over the raw body bytes, written as lowercase hex after
        // "sha256=".
        var expected = "sha256=" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("s3cret"), Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
        Assert.Equal(expected, sig);
        Assert.Contains("at 91%", body);
        // One alert to one channel leaves exactly one delivery log, marked successful.
        Assert.True(Assert.Single(await notifications.GetRecentLogsAsync(10)).Success);
    }
}
