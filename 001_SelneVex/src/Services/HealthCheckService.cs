/*
 * Runs a fixed series of diagnostic checks over the panel's own database, encryption key, schema,
 * license, IIS, database engines, mail, DNS, firewall, Hangfire, backup schedules, ACME key and
 * configured Windows services, and collects one ModuleHealth entry per check into a HealthReport.
 * A repair pass applies migrations, starts configured services, re-applies firewall rules, ensures
 * IIS byte-logging and re-syncs backup schedules into a RepairReport. Each check or step is a
 * lambda handed to Probe or RepairStep, which turn any exception into a Fail entry so later checks
 * still run. Checks are awaited one after another, so report order follows code order.
 * Dependencies are resolved from the injected service provider inside each lambda rather than held
 * as fields.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.ServiceProcess;
using Hangfire;
using Hangfire.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Web.Administration;
using SelneVex.Data;
using SelneVex.Models;
using WindowsFirewallHelper;

namespace SelneVex.Services;

/// <summary>Scans every SelneVex integration and builds a health report.</summary>
public class HealthCheckService : IHealthCheckService
{
    /// <summary>
    /// Used to resolve each dependency lazily inside a check, so a service that cannot be
    /// constructed fails only its own probe.
    /// </summary>
    private readonly IServiceProvider _sp;
    private readonly IConfiguration _config;
    private readonly ILogger<HealthCheckService> _log;

    public HealthCheckService(IServiceProvider sp, IConfiguration config,
        ILogger<HealthCheckService> log)
    { _sp = sp; _config = config; _log = log; }

    /// <summary>
    /// Probes run strictly in sequence, so total run time is roughly the sum of each entry's
    /// ElapsedMs.
    /// </summary>
    public async Task<HealthReport> RunAsync(CancellationToken ct = default)
    {
        var report = new HealthReport();

        // ── Core ────────────────────────────────────────────────────────
        await Probe(report, "Panel Database", "Core", async () =>
        {
            var db = _sp.GetRequiredService<AppDbContext>();
            // A false result from CanConnectAsync gives a Fail without reaching the user count; an
            // exception from either call becomes Fail through Probe.
            if (!await db.Database.CanConnectAsync(ct))
                return (HealthStatus.Fail, "Cannot open panel.db");
            var users = await db.Users.CountAsync(ct);
            return (HealthStatus.Ok, $"Connected — {users} user(s)");
        });

        // The missing-file check runs first, so a missing key reports Fail without resolving
        // EncryptionService at all.
        await Probe(report, "Encryption Key", "Core", () =>
        {
            // The fallback path applies only when the configuration key is absent.
            var keyPath = _config["Security:EncryptionKeyPath"] ?? @"C:\selnevex.com\data\encryption.key";
            if (!File.Exists(keyPath))
                return Task.FromResult<(HealthStatus, string)>((HealthStatus.Fail,
                    "encryption.key missing"));
            try
            {
                // Round-trip a disposable string — proves the key is usable.
                var enc = _sp.GetRequiredService<EncryptionService>();
                var probe = Guid.NewGuid().ToString("N");
                // A fresh 32-character hex GUID string is encrypted and decrypted; only an exact
                // match counts as Ok, and any exception in the lambda is reported by type name
                // only.
                if (enc.Decrypt(enc.Encrypt(probe)) != probe)
                    return Task.FromResult<(HealthStatus, string)>((HealthStatus.Fail,
                        "Round-trip mismatch"));
                return Task.FromResult<(HealthStatus, string)>((HealthStatus.Ok,
                    "Present + round-trip OK"));
            }
            catch (Exception ex)
            {
                return Task.FromResult<(HealthStatus, string)>((HealthStatus.Fail,
                    "Round-trip failed: " + ex.GetType().Name));
            }
        });

        // ── Migration state — the "broken installer" detector ───────────
        await Probe(report, "Pending DB Migrations", "Core", async () =>
        {
            var db = _sp.GetRequiredService<AppDbContext>();
            var pending = (await db.Database.GetPendingMigrationsAsync(ct)).ToList();
            // Unapplied migrations are a Warn rather than a Fail; the repair pass applies them.
            return pending.Count == 0
                ? (HealthStatus.Ok, "Schema up to date")
                : (HealthStatus.Warn, $"{pending.Count} unapplied — run Repair");
        });

        await Probe(report, "License", "Core", () =>
        {
            var lic = _sp.GetRequiredService<ILicenseService>();
            // The state is read before validity is checked, so an exception from GetState fails
            // the probe even when the license is valid.
            var state = lic.GetState();
            return Task.FromResult(lic.IsValid()
                ? (HealthStatus.Ok, $"Valid — {state.Plan} ({state.DaysRemaining}d left)")
                : (HealthStatus.Warn, "License invalid / trial expired"));
        });

        // ── Hosting / infra ─────────────────────────────────────────────
        await Probe(report, "IIS (Domains)", "Hosting", () =>
        {
            using var mgr = new ServerManager();
            // Sites whose state read throws still count in the total but not as running; the probe
            // reports Ok whatever the counts are, e.g. "5 site(s), 3 running, 1 state-unknown".
            var sites = mgr.Sites.Count;
            int running = 0, unknown = 0;
            foreach (var s in mgr.Sites)
            {
                try { if (s.State == ObjectState.Started) running++; }
                catch { unknown++; }  // state read can throw on half-configured sites
            }
            var suffix = unknown > 0 ? $", {unknown} state-unknown" : "";
            return Task.FromResult<(HealthStatus, string)>((HealthStatus.Ok,
                $"{sites} site(s), {running} running{suffix}"));
        });

        await Probe(report, "MySQL", "Databases", async () =>
        {
            var inst = _sp.GetRequiredService<IDbInstanceService>();
            var svc = _sp.GetRequiredService<IMySqlService>();
            // Each engine uses the same pattern: its configured instances are tested one by one
            // and ProbeInstances reduces them to a single status and detail line.
            return await ProbeInstances(await inst.GetMySqlInstancesAsync(), inst,
                (cs, ct2) => svc.TestConnectionAsync(cs));
        });
        await Probe(report, "MSSQL", "Databases", async () =>
        {
            var inst = _sp.GetRequiredService<IDbInstanceService>();
            var svc = _sp.GetRequiredService<IMsSqlService>();
            return await ProbeInstances(await inst.GetMsSqlInstancesAsync(), inst,
                (cs, ct2) => svc.TestConnectionAsync(cs));
        });
        await Probe(report, "PostgreSQL", "Databases", async () =>
        {
            var inst = _sp.GetRequiredService<IDbInstanceService>();
            var svc = _sp.GetRequiredService<IPostgreSqlService>();
            return await ProbeInstances(await inst.GetPostgreSqlInstancesAsync(), inst,
                (cs, ct2) => svc.TestConnectionAsync(cs));
        });
        await Probe(report, "MongoDB", "Databases", async () =>
        {
            var inst = _sp.GetRequiredService<IDbInstanceService>();
            var svc = _sp.GetRequiredService<IMongoDbService>();
            return await ProbeInstances(await inst.GetMongoDbInstancesAsync(), inst,
                (cs, ct2) => svc.TestConnectionAsync(cs));
        });

        await Probe(report, "Mail Server", "Email", () =>
        {
            var mail = _sp.GetRequiredService<IMailService>();
            var installed = mail.IsInstalled();
            return Task.FromResult(installed
                ? (HealthStatus.Ok, $"{mail.ProviderName} installed")
                : (HealthStatus.Warn, $"{mail.ProviderName} not detected"));
        });

        await Probe(report, "DNS", "Network", () =>
        {
            // An unset provider counts as None, which gives Skipped.
            var provider = _config["Dns:Provider"] ?? "None";
            if (string.Equals(provider, "None", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult<(HealthStatus, string)>((HealthStatus.Skipped,
                    "Provider = None"));
            if (string.Equals(provider, "WindowsDns", StringComparison.OrdinalIgnoreCase))
            {
                // Any exception from the WMI class or the GetInstances call is turned into a Fail
                // by Probe.
                using var mc = new ManagementClass(@"\\.\root\MicrosoftDNS:MicrosoftDNS_Zone");
                mc.GetInstances();
                return Task.FromResult<(HealthStatus, string)>((HealthStatus.Ok,
                    "Windows DNS role available"));
            }
            // Every provider value other than None or WindowsDns falls through to a zone-directory
            // check; an unset path becomes an empty string, for which Directory.Exists returns
            // false, giving Warn.
            var dir = _config["Dns:ZoneFilePath"] ?? "";
            return Task.FromResult<(HealthStatus, string)>(Directory.Exists(dir)
                ? (HealthStatus.Ok, "File provider — " + dir)
                : (HealthStatus.Warn, "Zone file path missing"));
        });

        await Probe(report, "Firewall", "Security", async () =>
        {
            var fw = _sp.GetRequiredService<IFirewallService>();
            // This count is read outside the local try, so a failure here is reported by Probe
            // with the exception message rather than by the catch below.
            var dbRules = (await fw.GetRulesAsync()).Count;
            try
            {
                // The null-conditional makes the count null when FirewallManager.Instance is null,
                // which is reported as Fail.
                var fwRules = FirewallManager.Instance?.Rules.Count;
                if (fwRules is null)
                    return (HealthStatus.Fail, "Windows Firewall API unavailable");
                return (HealthStatus.Ok, $"{dbRules} tracked in panel, {fwRules} in Windows Firewall");
            }
            catch (Exception ex)
            {
                return (HealthStatus.Fail, $"{dbRules} tracked; Windows Firewall unreachable: {ex.GetType().Name}");
            }
        });

        // ── Jobs & scheduling ───────────────────────────────────────────
        await Probe(report, "Hangfire", "Jobs", () =>
        {
            // A missing storage file is only a Warn; the existing message states it is created on
            // first run.
            var dbPath = _config["Hangfire:StoragePath"] ?? @"C:\selnevex.com\data\hangfire.db";
            if (!File.Exists(dbPath))
                return Task.FromResult<(HealthStatus, string)>((HealthStatus.Warn,
                    "hangfire.db missing (created on first run)"));
            try
            {
                var monitor = JobStorage.Current.GetMonitoringApi();
                var servers = monitor.Servers().Count;
                using var conn = JobStorage.Current.GetConnection();
                var recurring = conn.GetRecurringJobs().Count;
                // Reachable storage with no server heartbeats is still a Fail, because recurring
                // entries exist but nothing will process them.
                if (servers == 0)
                    return Task.FromResult<(HealthStatus, string)>((HealthStatus.Fail,
                        $"No Hangfire server heartbeats — scheduled jobs will not fire (recurring entries: {recurring})"));
                return Task.FromResult<(HealthStatus, string)>((HealthStatus.Ok,
                    $"{servers} server(s), {recurring} recurring job(s)"));
            }
            catch (Exception ex)
            {
                return Task.FromResult<(HealthStatus, string)>((HealthStatus.Fail,
                    "Storage unreachable: " + ex.GetType().Name));
            }
        });

        await Probe(report, "Backup Schedules", "Jobs", async () =>
        {
            var scopeFactory = _sp.GetRequiredService<IServiceScopeFactory>();
            using var scope = scopeFactory.CreateScope();
            // The scope's ICurrentUserService is switched to system context before the
            // AppDbContext from that same scope is resolved and queried.
            scope.ServiceProvider.GetRequiredService<ICurrentUserService>().SetSystemContext();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Only enabled jobs with a non-empty schedule are expected to have a Hangfire entry.
            var enabledIds = await db.BackupJobs
                .Where(j => j.IsEnabled && !string.IsNullOrEmpty(j.Schedule))
                .Select(j => j.Id).ToListAsync(ct);
            // With nothing to compare, the probe is Skipped and Hangfire is not queried.
            if (enabledIds.Count == 0)
                return (HealthStatus.Skipped, "No enabled backup jobs configured");
            try
            {
                HashSet<string> registered;
                using (var conn = JobStorage.Current.GetConnection())
                    registered = conn.GetRecurringJobs()
                        .Select(r => r.Id).Where(id => id.StartsWith("backup-job-", StringComparison.Ordinal)).ToHashSet();
                // Each enabled id is matched by formatting its expected recurring id, e.g. job 7
                // must appear as "backup-job-7"; ids 7 and 9 unmatched give Fail listing "7,9".
                var missing = enabledIds
                    .Where(id => !registered.Contains($"backup-job-{id}")).ToList();
                return missing.Count == 0
                    ? (HealthStatus.Ok, $"{enabledIds.Count} enabled job(s), all scheduled")
                    : (HealthStatus.Fail, $"{missing.Count} enabled job(s) not scheduled in Hangfire (ids: {string.Join(",", missing)}) — run Repair");
            }
            catch (Exception ex)
            {
                return (HealthStatus.Fail, "Cannot query Hangfire: " + ex.GetType().Name);
            }
        });

        await Probe(report, "ACME Account Key", "SSL", () =>
        {
            var path = _config["Acme:AccountKeyPath"] ?? @"C:\selnevex.com\data\acme-account.pem";
            return Task.FromResult(File.Exists(path)
                ? (HealthStatus.Ok, "Present")
                : (HealthStatus.Skipped, "Not yet created (created on first issuance)"));
        });

        // ── Windows services the panel manages ──────────────────────────
        var services = _config.GetSection("ManagedServices").Get<string[]>() ?? Array.Empty<string>();
        // A missing ManagedServices section yields an empty array, so no service probes are added;
        // each listed name gets its own "Service: name" entry.
        foreach (var name in services)
        {
            await Probe(report, "Service: " + name, "Windows Services", () =>
            {
                try
                {
                    using var svc = new ServiceController(name);
                    // Any state other than Running, such as Stopped or StartPending, is a Warn
                    // showing that state name.
                    var status = svc.Status;
                    return Task.FromResult(status == ServiceControllerStatus.Running
                        ? (HealthStatus.Ok, "Running")
                        : (HealthStatus.Warn, status.ToString()));
                }
                catch (InvalidOperationException)
                {
                    return Task.FromResult<(HealthStatus, string)>((HealthStatus.Skipped,
                        "Not installed"));
                }
            });
        }

        return report;
    }

    // ── Repair ──────────────────────────────────────────────────────────

    public async Task<RepairReport> RepairAsync(CancellationToken ct = default)
    {
        // Steps run in a fixed order, migrations first, and each one is recorded whether it
        // succeeds or throws.
        var report = new RepairReport();

        await RepairStep(report, "Apply pending DB migrations", async () =>
        {
            var db = _sp.GetRequiredService<AppDbContext>();
            var pending = (await db.Database.GetPendingMigrationsAsync(ct)).ToList();
            // Returning early skips MigrateAsync when the schema is already current.
            if (pending.Count == 0) return (HealthStatus.Ok, "Schema up to date");
            await db.Database.MigrateAsync(ct);
            return (HealthStatus.Ok, $"Applied {pending.Count} migration(s)");
        });

        var services = _config.GetSection("ManagedServices").Get<string[]>() ?? Array.Empty<string>();
        foreach (var name in services)
        {
            await RepairStep(report, "Start service: " + name, () =>
            {
                try
                {
                    using var svc = new ServiceController(name);
                    // A service that is already running is left untouched and reported Ok.
                    if (svc.Status == ServiceControllerStatus.Running)
                        return Task.FromResult<(HealthStatus, string)>((HealthStatus.Ok, "Already running"));
                    // The inner catch separates a failed start, reported as Fail with the inner
                    // cause when there is one, from the outer catch that treats
                    // InvalidOperationException from the Status read as Not installed.
                    try { svc.Start(); }
                    catch (InvalidOperationException ex)
                    {
                        return Task.FromResult<(HealthStatus, string)>((HealthStatus.Fail,
                            "Start failed: " + (ex.InnerException?.Message ?? ex.Message)));
                    }
                    // If the service is not running within 20 seconds, WaitForStatus throws a
                    // timeout exception that is not caught here; RepairStep then records it as
                    // Fail.
                    svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                    return Task.FromResult<(HealthStatus, string)>((HealthStatus.Ok, "Started"));
                }
                catch (InvalidOperationException)
                {
                    return Task.FromResult<(HealthStatus, string)>((HealthStatus.Skipped, "Not installed"));
                }
            });
        }

        await RepairStep(report, "Re-apply firewall rules", async () =>
        {
            var fw = _sp.GetRequiredService<IFirewallService>();
            // The count reported is whatever ReapplyAllRulesAsync returns.
            var n = await fw.ReapplyAllRulesAsync();
            return (HealthStatus.Ok, $"Re-applied {n} rule(s)");
        });

        await RepairStep(report, "Ensure IIS byte-logging", async () =>
        {
            var domains = _sp.GetRequiredService<IDomainService>();
            // The number of updated sites comes from the domain service.
            var n = await domains.EnsureByteLoggingOnAllSitesAsync();
            return (HealthStatus.Ok, $"Updated {n} site(s)");
        });

        await RepairStep(report, "Re-sync backup schedules", async () =>
        {
            var scopeFactory = _sp.GetRequiredService<IServiceScopeFactory>();
            using var scope = scopeFactory.CreateScope();
            // Uses its own scope with system context set, in the same order as the backup schedule
            // probe, before the backup service is resolved from that scope.
            scope.ServiceProvider.GetRequiredService<ICurrentUserService>().SetSystemContext();
            await scope.ServiceProvider.GetRequiredService<IBackupService>().SyncAllSchedulesAsync();
            return (HealthStatus.Ok, "Re-synced from panel.db");
        });

        return report;
    }

    /// <summary>
    /// Works like Probe without timing: the step's status and detail are copied into a
    /// RepairAction, an exception becomes Fail with a truncated message and a logged warning, and
    /// the action is always appended.
    /// </summary>
    private async Task RepairStep(RepairReport report, string action,
        Func<Task<(HealthStatus, string)>> step)
    {
        var item = new RepairAction { Action = action };
        try
        {
            var (result, detail) = await step();
            item.Result = result;
            item.Detail = detail;
        }
        catch (Exception ex)
        {
            item.Result = HealthStatus.Fail;
            // Messages over 200 characters keep only their first 200, e.g. a 350-character message
            // is cut to 200.
            item.Detail = ex.Message.Length > 200 ? ex.Message[..200] : ex.Message;
            _log.LogWarning(ex, "Repair step failed: {Action}", action);
        }
        report.Actions.Add(item);
    }

    /// <summary>
    /// Awaits the delegate and swallows any exception, returning "?" in its place.
    /// </summary>
    private static async Task<string> Safe(Func<Task<string>> f)
    { try { return await f(); } catch { return "?"; } }

    private static async Task<(HealthStatus, string)> ProbeInstances(
        List<DbInstance> instances, IDbInstanceService inst,
        Func<string, CancellationToken, Task<bool>> test)
    {
        // An empty instance list is Skipped, so an engine with nothing configured never shows as
        // failing.
        if (instances.Count == 0)
            return (HealthStatus.Skipped, "No instances configured");
        int ok = 0;
        var notes = new List<string>();
        foreach (var i in instances)
        {
            try
            {
                // Each instance is tried in its own try, so a bad connection string or test
                // exception marks only that instance with its exception type and the loop
                // continues.
                var cs = inst.BuildConnectionString(i.Id);
                if (await test(cs, CancellationToken.None)) { ok++; notes.Add(i.DisplayName + "✓"); }
                else notes.Add(i.DisplayName + "✗");
            }
            catch (Exception ex) { notes.Add(i.DisplayName + "✗(" + ex.GetType().Name + ")"); }
        }
        // Example: instances A, B, C with B failing give "2/3 up — A✓, B✗, C✓" and Ok; only when
        // every instance fails is the status Fail.
        var detail = $"{ok}/{instances.Count} up — {string.Join(", ", notes)}";
        return (ok > 0 ? HealthStatus.Ok : HealthStatus.Fail, detail);
    }

    private async Task Probe(HealthReport report, string module, string category,
        Func<Task<(HealthStatus status, string detail)>> check)
    {
        // Timing starts before the check so ElapsedMs includes service resolution inside the
        // lambda.
        var sw = Stopwatch.StartNew();
        var result = new ModuleHealth { Module = module, Category = category };
        try
        {
            var (status, detail) = await check();
            result.Status = status;
            result.Detail = detail;
        }
        catch (Exception ex)
        {
            // An unhandled exception from a check becomes Fail with its message truncated to 200
            // characters and a logged warning naming the module.
            result.Status = HealthStatus.Fail;
            result.Detail = ex.Message.Length > 200 ? ex.Message[..200] : ex.Message;
            _log.LogWarning(ex, "Health probe failed: {Module}", module);
        }
        finally
        {
            // The finally block guarantees the entry is timed and added exactly once per probe,
            // whether the check returned or threw.
            sw.Stop();
            result.ElapsedMs = sw.ElapsedMilliseconds;
            report.Modules.Add(result);
        }
    }
}
