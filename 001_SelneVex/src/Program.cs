using Hangfire;
using Hangfire.Storage.SQLite;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Builder;
using System.Net.Http.Headers;
using MudBlazor.Services;
using Serilog;
using SelneVex.Components;
using SelneVex.Data;
using SelneVex.Hubs;
using SelneVex.Jobs;
using SelneVex.Middleware;
using SelneVex.Models;
using SelneVex.Services;

static async Task Run(string[] args)
{
// 3. Logging
Log.Logger = new LoggerConfiguration()
    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .WriteTo.File(
        path: @"C:\selnevex.com\data\logs\panel-.log",
        rollingInterval: RollingInterval.Day,
        fileSizeLimitBytes: 1024L * 1024 * 1024,   // 1 GB per file
        retainedFileCountLimit: 30,                  // 30 days
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
    .Enrich.FromLogContext()
    .CreateLogger();

var builder = WebApplication.CreateBuilder(args);

// Run as a Windows Service when launched by the Service Control Manager.
// This is a no-op when running from a console or debugger.
builder.Host.UseWindowsService();
builder.Host.UseSerilog();
builder.WebHost.UseStaticWebAssets();

// 4. Database — SQLite file-based database in data/ directory
var connectionString = builder.Configuration.GetConnectionString("DefaultConnection")!;
var hangfireDb = builder.Configuration["Hangfire:StoragePath"] ?? @"C:\selnevex.com\data\hangfire.db";
// SQLite creates the files but not their folders, so both folders are made on first start.
foreach (var dbFile in new[] { new SqliteConnectionStringBuilder(connectionString).DataSource, hangfireDb })
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbFile))!);

// Disable connection pooling unless the connection string sets it explicitly.
var sqliteCs = connectionString.Contains("Pooling=", StringComparison.OrdinalIgnoreCase)
    ? connectionString
    : connectionString.TrimEnd(';') + ";Pooling=False";

// Context factory for per-request contexts.
builder.Services.AddDbContextFactory<AppDbContext>(options =>
    options.UseSqlite(sqliteCs), ServiceLifetime.Scoped);

// Also register AppDbContext as a scoped service (Blazor pages inject the DbContext directly).
// Each scope gets its own context from the factory.
builder.Services.AddScoped(sp =>
    sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext());

// 5. Identity
builder.Services.AddIdentity<AppUser, IdentityRole>()
    .AddEntityFrameworkStores<AppDbContext>()
    .AddDefaultTokenProviders();

// Five failed sign-ins lock the account for 15 minutes; AllowedForNewUsers applies the same rule
// to accounts that have just been created.
builder.Services.Configure<IdentityOptions>(opts =>
{
    opts.Lockout.MaxFailedAccessAttempts = 5;
    opts.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(15);
    opts.Lockout.AllowedForNewUsers = true;
    opts.Password.RequiredLength = 12;
    opts.Password.RequireUppercase = true;
    opts.Password.RequireLowercase = true;
    opts.Password.RequireDigit = true;
    opts.Password.RequireNonAlphanumeric = true;
});

builder.Services.ConfigureApplicationCookie(opts =>
{
    opts.Cookie.HttpOnly      = true;
    // SameAsRequest sends the cookie without the Secure flag when the request is plain HTTP.
    opts.Cookie.SecurePolicy  = CookieSecurePolicy.SameAsRequest;
    opts.Cookie.SameSite      = SameSiteMode.Strict;
    opts.Cookie.Name          = "__SelneVex";
    // Together with SlidingExpiration, the 8 hours count from the last activity, and the cookie is
    // reissued once more than half the window has gone by.
    opts.ExpireTimeSpan       = TimeSpan.FromHours(8);
    opts.SlidingExpiration    = true;
    opts.LoginPath            = "/login";
    opts.AccessDeniedPath     = "/access-denied";
});

// ─── CSRF / Antiforgery hardening ─────────────────────────────────────────
// The token is read from the X-CSRF-TOKEN header.
// The cookie is HttpOnly and SameSite=Strict.
builder.Services.AddAntiforgery(opts =>
{
    opts.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
    opts.Cookie.SameSite     = SameSiteMode.Strict;
    opts.Cookie.HttpOnly     = true;
    opts.HeaderName          = "X-CSRF-TOKEN";
});

// Persist data-protection keys to disk so tokens stay valid across restarts.
builder.Services.AddDataProtection()
    .PersistKeysToFileSystem(new DirectoryInfo(@"C:\selnevex.com\data\keys\"))
    .SetApplicationName("SelneVex");

// ─── Kestrel: strip the "Server: Kestrel" header ───────────────────────────
builder.WebHost.ConfigureKestrel(opts =>
{
    opts.AddServerHeader = false;  // Do not disclose server software/version
    opts.ConfigureHttpsDefaults(https =>
    {
        // Only TLS 1.2 and TLS 1.3
        https.SslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                             System.Security.Authentication.SslProtocols.Tls13;
    });
    // Enforce maximum request body size at Kestrel level (prevents memory exhaustion)
    opts.Limits.MaxRequestBodySize = builder.Configuration
        .GetValue<long?>("Security:MaxUploadSizeBytes") ?? 2_147_483_648L; // 2 GB
});

// Align form limits with Kestrel
builder.Services.Configure<FormOptions>(opts =>
{
    opts.MultipartBodyLengthLimit = builder.Configuration
        .GetValue<long?>("Security:MaxUploadSizeBytes") ?? 2_147_483_648L;
});

// ─── Rate limiting ─────────────────────────────────────────────────────────
builder.Services.AddRateLimiter(opts =>
{
    opts.AddFixedWindowLimiter("login", o =>
    {
        o.PermitLimit = 5;         // 5 attempts
        o.Window = TimeSpan.FromMinutes(1);
        // A QueueLimit of 0 rejects excess requests at once with 429 instead of holding them.
        o.QueueLimit = 0;
    });
    opts.AddFixedWindowLimiter("api", o =>
    {
        o.PermitLimit = 120;
        o.Window = TimeSpan.FromMinutes(1);
        o.QueueLimit = 0;
    });
    opts.AddFixedWindowLimiter("upload", o =>
    {
        o.PermitLimit = 10;
        o.Window = TimeSpan.FromMinutes(1);
        o.QueueLimit = 0;
    });
    opts.OnRejected = async (ctx, token) =>
    {
        ctx.HttpContext.Response.StatusCode = 429;
        await ctx.HttpContext.Response.WriteAsync("Too many requests — please try again later.", token);
    };
});

// 6. Blazor + MudBlazor
builder.Services.AddMudServices();
builder.Services.AddSignalR();

// HttpClient configurations
builder.Services.AddHttpClient("wordpress", c =>
{
    c.Timeout = TimeSpan.FromMinutes(3); // High timeout for WordPress downloads
    c.DefaultRequestHeaders.UserAgent.ParseAdd("SelneVex/1.0");
});
builder.Services.AddHttpClient("license", c =>
{
    c.Timeout = TimeSpan.FromSeconds(30);
    c.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    c.DefaultRequestHeaders.UserAgent.ParseAdd("SelneVex/1.0");
});
builder.Services.AddHttpClient("panel-update", c =>
{
    c.Timeout = TimeSpan.FromMinutes(30);
    c.DefaultRequestHeaders.UserAgent.ParseAdd("SelneVex/1.0");
});

// 7. Hangfire — check the job store for corruption before it is opened.
// Graceful shutdown:
//   - BackgroundJobServerOptions.ShutdownTimeout = 8s: running Hangfire
//     jobs get 8s to finish when the service is stopped.
//   - The Host's ShutdownTimeout is raised to 20s so the Hangfire 8s
//     budget always fits inside.
RunStartupHangfireRecovery(hangfireDb);

builder.Services.AddHangfire(c => c
    .UseRecommendedSerializerSettings()
    .UseSQLiteStorage(hangfireDb));

// Must stay below the host ShutdownTimeout set below, or the host stops before jobs finish their
// grace period.
builder.Services.AddHangfireServer(o => o.ShutdownTimeout = TimeSpan.FromSeconds(8));

builder.Services.Configure<Microsoft.Extensions.Hosting.HostOptions>(o =>
    o.ShutdownTimeout = TimeSpan.FromSeconds(20));

// In-memory session store with an 8h idle timeout.
builder.Services.AddDistributedMemoryCache();
// Session data lives in process memory, so it is lost whenever the service restarts.
builder.Services.AddSession(opts =>
{
    opts.Cookie.HttpOnly   = true;
    opts.Cookie.IsEssential = true;
    opts.IdleTimeout        = TimeSpan.FromHours(8);
});

// 12. Razor / App Hosting
builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();
builder.Services.AddControllersWithViews();
builder.Services.AddHttpContextAccessor();
builder.Services.AddHttpClient();

// 8. DI — Services
builder.Services.AddScoped<IMachineKeyService, WindowsMachineKeyService>();
builder.Services.AddScoped<EncryptionService>();
builder.Services.AddScoped<ICurrentUserService, CurrentUserService>();
builder.Services.AddScoped<ResourceOwnershipService>();
builder.Services.AddScoped<PathTraversalGuard>();
builder.Services.AddScoped<InputValidationService>();
builder.Services.AddScoped<MfaService>();
builder.Services.AddScoped<SessionTrackingService>();
builder.Services.AddScoped<SecurityAuditService>();
builder.Services.AddScoped<PatchStatusService>();
builder.Services.AddScoped<FileUploadSecurityService>();
builder.Services.AddScoped<MalwareScanService>();
builder.Services.AddSingleton<IDdosProtectionService, DdosProtectionService>();
builder.Services.AddScoped<DdosKernelHardeningService>();
builder.Services.AddSingleton<ServiceFloodProtectionService>();
// The flood-protection service is registered as one singleton and exposed through its interface
// and as a hosted service, so all three resolve to the same instance.
builder.Services.AddSingleton<IServiceFloodProtectionService>(sp => sp.GetRequiredService<ServiceFloodProtectionService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<ServiceFloodProtectionService>());

// Forwarded-header processing. X-Forwarded-For/Proto are only honoured when the
// request comes from a known proxy:
//   - loopback (127.0.0.1, ::1)
//   - anything in Security:KnownProxies (additional configured proxy hops)
// Headers from anyone else are ignored, so a client can't spoof X-Forwarded-For.
builder.Services.Configure<ForwardedHeadersOptions>(o =>
{
    o.ForwardedHeaders     = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
    // With a value of 2, at most two X-Forwarded-For entries are processed, which matches one
    // configured proxy sitting in front of a loopback hop.
    o.ForwardLimit         = 2;
    // The framework's default known proxies and networks are removed, so only the entries added
    // here are trusted.
    o.KnownProxies.Clear();
    o.KnownNetworks.Clear();
    o.KnownProxies.Add(System.Net.IPAddress.Loopback);
    o.KnownProxies.Add(System.Net.IPAddress.IPv6Loopback);

    // Operator-extensible proxy list
    var configured = builder.Configuration.GetSection("Security:KnownProxies").Get<string[]>() ?? [];
    foreach (var raw in configured)
    {
        // Entries that do not parse as IP addresses are skipped without warning.
        if (System.Net.IPAddress.TryParse(raw, out var ip)) o.KnownProxies.Add(ip);
    }
});

builder.Services.AddScoped<IAppSettingsService, AppSettingsService>();
builder.Services.AddScoped<IPanelProxyService, PanelProxyService>();
builder.Services.AddScoped<ILicenseService, LicenseService>();
builder.Services.AddScoped<IEventLogService, EventLogService>();
builder.Services.AddScoped<IServerStatsService, ServerStatsService>();
builder.Services.AddScoped<IDomainService, DomainService>();
builder.Services.AddScoped<IFileManagerService, FileManagerService>();
builder.Services.AddScoped<IDbSettingsService, DbSettingsService>();
builder.Services.AddScoped<IDbInstanceService, DbInstanceService>();
builder.Services.AddScoped<IHostedDatabaseService, HostedDatabaseService>();
builder.Services.AddScoped<IDbTransferService, DbTransferService>();
builder.Services.AddScoped<IDbEditorService, DbEditorService>();
builder.Services.AddScoped<IScopedDbLoginService, ScopedDbLoginService>();
builder.Services.AddScoped<IMySqlService, MySqlService>();
builder.Services.AddScoped<IMsSqlService, MsSqlService>();
builder.Services.AddScoped<IPostgreSqlService, PostgreSqlService>();
builder.Services.AddScoped<IMongoDbService, MongoDbService>();
builder.Services.AddScoped<IMongoSecurityService, MongoSecurityService>();
builder.Services.AddScoped<IWordPressService, WordPressService>();
// Mail server provider — MailEnable by default, or hMailServer
if (string.Equals(builder.Configuration["MailServer:Provider"], "hMailServer", StringComparison.OrdinalIgnoreCase))
{
    builder.Services.AddScoped<HMailServerComBridge>();
    builder.Services.AddScoped<IMailService, HMailServerService>();
    builder.Services.AddScoped<IMailForwarderService, HMailServerForwarderService>();
}
else
{
    builder.Services.AddScoped<MailEnableComBridge>();
    builder.Services.AddScoped<IMailService, MailEnableService>();
    builder.Services.AddScoped<IMailForwarderService, MailEnableForwarderService>();
}
builder.Services.AddScoped<IMailSslService, MailSslService>();
builder.Services.AddScoped<IDnsService, DnsService>();
builder.Services.AddScoped<IDnsTemplateService, DnsTemplateService>();
builder.Services.AddScoped<ISslService, SslService>();
builder.Services.AddScoped<IFirewallService, FirewallService>();
builder.Services.AddScoped<IHealthCheckService, HealthCheckService>();
builder.Services.AddScoped<IServicesManagerService, ServicesManagerService>();
builder.Services.AddScoped<IBackupService, BackupService>();
builder.Services.AddScoped<IPhpManagerService, PhpManagerService>();
builder.Services.AddScoped<IPythonManagerService, PythonManagerService>();
builder.Services.AddScoped<ICronJobService, CronJobService>();
builder.Services.AddScoped<IHostingEngineService, HostingEngineService>();
builder.Services.AddScoped<IUserManagementService, UserManagementService>();
builder.Services.AddScoped<IDomainUserService, DomainUserService>();
builder.Services.AddScoped<IPlanService, PlanService>();
builder.Services.AddScoped<IFtpService, FtpService>();
builder.Services.AddScoped<IUsageService, UsageService>();
builder.Services.AddScoped<ILogParserService, LogParserService>();
builder.Services.AddScoped<IRedirectService, RedirectService>();
builder.Services.AddScoped<IGitDeployService, GitDeployService>();
builder.Services.AddScoped<IAcmeService, AcmeService>();
builder.Services.AddScoped<INotificationService, NotificationService>();
builder.Services.AddTransient<ISoftwareInstallerService, SoftwareInstallerService>();
builder.Services.AddScoped<IPanelUpdateService, PanelUpdateService>();
builder.Services.AddHttpClient();
builder.Services.AddTransient<LicenseRevalidationJob>();
builder.Services.AddTransient<SslRenewalJob>();
builder.Services.AddTransient<UsageSnapshotJob>();
builder.Services.AddTransient<AlertCheckJob>();
builder.Services.AddTransient<SecuritySummaryJob>();
builder.Services.AddTransient<DependencyAuditJob>();
builder.Services.AddTransient<EventLogRetentionJob>();
builder.Services.AddTransient<StatsCollectorJob>();
builder.Services.AddTransient<MailSslRenewalJob>();

var app = builder.Build();

// SECURITY: Warn if critical secrets are found in appsettings
if (!app.Environment.IsDevelopment())
{
    var config = app.Configuration;
    string?[] sensitiveSettings = [
        config["Database:MySqlConnectionString"],
        config["Database:MsSqlConnectionString"],
        config["Notifications:DefaultSmtpPassword"]
    ];
    if (sensitiveSettings.Any(s => !string.IsNullOrEmpty(s)))
        app.Logger.LogWarning("SECURITY WARNING: Secrets detected in appsettings.json. Move connection strings and passwords to environment variables.");
}

// Correlation ID: reuse the incoming header or create one, echo it back and
// attach it to every log entry of the request.
app.Use(async (ctx, next) =>
{
    // A client-supplied value is reused as is; otherwise the first 12 hex characters of a new GUID
    // are used.
    var cid = ctx.Request.Headers["X-Correlation-ID"].FirstOrDefault()
              ?? Guid.NewGuid().ToString("N")[..12];
    // Headers cannot be set once the response has started sending.
    if (!ctx.Response.HasStarted)
        ctx.Response.Headers["X-Correlation-ID"] = cid;

    // Every log entry written further down the pipeline carries CorrelationId, through
    // Enrich.FromLogContext.
    using (Serilog.Context.LogContext.PushProperty("CorrelationId", cid))
        await next();
});

// Runs before the IP block and rate-limit middleware, so they see the forwarded client address and
// not the proxy's.
app.UseForwardedHeaders();
app.UseMiddleware<SecurityHeadersMiddleware>();
app.UseMiddleware<HttpsEnforcementMiddleware>();

if (app.Environment.IsProduction())
    app.UseHsts();

app.UseMiddleware<IpBlockMiddleware>();
app.UseMiddleware<RequestRateMiddleware>();

app.UseStaticFiles();

// The named limiters only take effect on endpoints that opt in with a policy name; endpoints
// without one are not limited here.
app.UseRateLimiter();
app.UseSession();
app.UseMiddleware<LicenseMiddleware>();

// Authentication must come before the MFA, impersonation and tenant middleware, which need the
// signed-in user.
app.UseAuthentication();
app.UseMiddleware<MfaEnforcementMiddleware>();
app.UseMiddleware<ImpersonationMiddleware>();
app.UseMiddleware<TenantScopeMiddleware>();
app.UseAuthorization();
app.UseAntiforgery();

app.MapGet("/", () => Results.Redirect("/login", permanent: false, preserveMethod: false));
app.MapControllers();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode();
app.MapHub<StatsHub>("/hubs/stats").RequireAuthorization();
app.MapHub<EventLogHub>("/hubs/eventlog").RequireAuthorization();
app.MapHub<InstallProgressHub>("/hubs/installprogress").RequireAuthorization();

app.MapHangfireDashboard("/hangfire", new DashboardOptions
{
    Authorization = [new HangfireAdminAuthFilter()]
});

// Seed admin
await DbSeeder.SeedAsync(app.Services);

// Backfill byte logging on boot for sites created before it existed.
// Failure here must NOT prevent the panel from coming up.
try
{
    // Startup runs outside any request, so a scope is created to resolve the scoped services.
    using var byteLogScope = app.Services.CreateScope();
    var domainSvc = byteLogScope.ServiceProvider.GetRequiredService<IDomainService>();
    await domainSvc.EnsureByteLoggingOnAllSitesAsync();
}
catch (Exception byteLogEx)
{
    app.Logger.LogWarning(byteLogEx, "Byte-logging backfill on startup failed — bandwidth monitor may report 0.");
}

// ─── Re-apply file permissions on all domains ──────────────────────────────
// Fire-and-forget so a large server doesn't delay startup.
_ = Task.Run(async () =>
{
    try
    {
        using var repairScope = app.Services.CreateScope();
        // Switches to system context first; otherwise user-scoped checks in the domain service
        // would have no current user.
        repairScope.ServiceProvider.GetRequiredService<ICurrentUserService>().SetSystemContext();

        var domainSvc = repairScope.ServiceProvider.GetRequiredService<IDomainService>();
        var (ok, bad) = await domainSvc.RepairAllPermissionsAsync();
        // Nothing is logged when there are no domains.
        if (ok > 0 || bad > 0)
            app.Logger.LogInformation("Permission self-heal: repaired {Ok} domain(s), {Bad} failed.", ok, bad);
    }
    catch (Exception repairEx)
    {
        app.Logger.LogWarning(repairEx, "Permission self-heal on startup failed — some sites may 500 or FTP writes may deny.");
    }
});

// ─── Register Hangfire recurring jobs ──────────────────────────────────────
// AddOrUpdate overwrites the same recurring id, so restarts of the panel
// don't duplicate jobs.
try
{
    // Runs at midnight on days 1, 8, 15, 22 and 29 of each month, with an extra short gap at the
    // month's end; this is not a strict 7-day interval.
    RecurringJob.AddOrUpdate<LicenseRevalidationJob>(
        "license-check", j => j.ExecuteAsync(), "0 0 */7 * *");
    RecurringJob.AddOrUpdate<SslRenewalJob>(
        "ssl-renewal", j => j.ExecuteAsync(), Cron.Daily);
    RecurringJob.AddOrUpdate<UsageSnapshotJob>(
        "usage-snapshot", j => j.ExecuteAsync(), Cron.Daily);
    RecurringJob.AddOrUpdate<AlertCheckJob>(
        "alert-check", j => j.ExecuteAsync(), Cron.Hourly);
    // Daily security summary
    RecurringJob.AddOrUpdate<SecuritySummaryJob>(
        "security-summary", j => j.ExecuteAsync(), Cron.Daily);
    // Weekly dependency audit
    RecurringJob.AddOrUpdate<DependencyAuditJob>(
        "dependency-audit", j => j.ExecuteAsync(), Cron.Weekly);
    // Event log retention, daily
    RecurringJob.AddOrUpdate<EventLogRetentionJob>(
        "eventlog-retention", j => j.ExecuteAsync(), Cron.Daily);
    // Mail SSL renewal, daily
    RecurringJob.AddOrUpdate<MailSslRenewalJob>(
        "mail-ssl-renewal", j => j.ExecuteAsync(), Cron.Daily);
    // Stats collector: server resource usage every minute
    RecurringJob.AddOrUpdate<StatsCollectorJob>(
        "stats-collector", j => j.ExecuteAsync(), Cron.Minutely);
}
catch (Exception hangEx)
{
    Log.Error(hangEx, "Failed to register Hangfire recurring jobs at startup. The panel will run without scheduled background jobs until the next healthy restart.");
}

// Re-arm persisted backup schedules in the Windows Task Scheduler, so a
// schedule shown as active always has a task that runs it. A failure here
// must never block the app from starting.
try
{
    using var backupSyncScope = app.Services.CreateScope();
    var backupSync = backupSyncScope.ServiceProvider;
    // Background-only code path — run in system context.
    backupSync.GetRequiredService<ICurrentUserService>().SetSystemContext();
    // Runs after the Hangfire registration and before app.Run, so schedules are re-armed before
    // requests are served.
    await backupSync.GetRequiredService<IBackupService>().SyncAllSchedulesAsync();
}
catch (Exception backupSyncEx)
{
    app.Logger.LogWarning(backupSyncEx, "Backup schedule sync on startup failed — scheduled backups may not run.");
}

app.Run();

}

/// <summary>
/// Checks the Hangfire SQLite store before the host is built and removes it
/// when the integrity check fails or the store cannot be read, so it can be
/// recreated cleanly.
/// </summary>
static void RunStartupHangfireRecovery(string hangfireDb)
{
    // Nothing to repair on first run; the store is created when Hangfire storage is first used.
    if (!System.IO.File.Exists(hangfireDb)) return;

    var dbCorrupt = false;
    try
    {
        // Mode=ReadOnly makes the check itself never create or write the file, and Pooling=False
        // lets the handle close on dispose so the files can be deleted afterwards.
        using var conn = new SqliteConnection($"Data Source={hangfireDb};Pooling=False;Mode=ReadOnly");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check;";
        var integrity = cmd.ExecuteScalar() as string;
        // integrity_check returns the single row "ok" when healthy; any other text, or a null from
        // an empty result, counts as corrupt.
        dbCorrupt = !string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase);
    }
    catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
    {
        // A file that cannot be opened or read as SQLite is handled as corrupt, not allowed to
        // crash startup.
        dbCorrupt = true;
    }

    if (!dbCorrupt) return;

    // Releases any pooled handles still open in this process so the delete below is not blocked by
    // our own connections.
    SqliteConnection.ClearAllPools();
    Log.Warning(
        "Hangfire job store at {Path} is corrupt (integrity check failed). Removing it so it can be recreated cleanly on startup.",
        hangfireDb);

    // The main file and its WAL, shared-memory and rollback journal side files are removed
    // together; a leftover journal could be replayed into the new store.
    foreach (var suffix in new[] { string.Empty, "-wal", "-shm", "-journal" })
        TryDeleteStartupHangfireFile(hangfireDb + suffix);
}

// Deletes one store file, falling back to a rename; it never throws, so startup carries on even
// when the file stays in place.
static void TryDeleteStartupHangfireFile(string file)
{
    if (!System.IO.File.Exists(file)) return;

    // Five tries 200 ms apart, about 0.8 s of waiting in all, covering handles that are released a
    // moment late.
    for (var attempt = 0; attempt < 5; attempt++)
    {
        try
        {
            System.IO.File.Delete(file);
            return;
        }
        catch (System.IO.IOException) { if (attempt < 4) System.Threading.Thread.Sleep(200); }
        catch (UnauthorizedAccessException) { if (attempt < 4) System.Threading.Thread.Sleep(200); }
    }

    // Still locked — rename it instead, which Windows allows even while the
    // file is open, so the next startup opens a clean store. Only when even
    // the rename is blocked do we fail loudly.
    try
    {
        // UTC timestamp to the second, so repeated quarantines on different boots keep distinct
        // names.
        var quarantine = $"{file}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}";
        System.IO.File.Move(file, quarantine);
        Log.Warning(
            "Could not delete corrupt Hangfire file {File}; moved it to {Quarantine} so a clean store can be created.",
            file, quarantine);
    }
    catch (Exception ex)
    {
        Log.Error(ex,
            "Corrupt Hangfire file {File} is locked and could not be removed or renamed. " +
            "A stale SelneVex.exe is likely holding it — reboot the server, then start the service.",
            file);
    }
}

// Async entry point so startup can await the database seeder before serving requests.
await Run(args);
