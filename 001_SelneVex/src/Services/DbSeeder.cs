using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

public static class DbSeeder
{
    public static async Task SeedAsync(IServiceProvider services)
    {
        // Scoped services such as the DbContext and the Identity managers have to be resolved from
        // a scope at startup. The scope disposes them when this method returns.
        using var scope = services.CreateScope();
        var context     = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
        var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
        var config      = scope.ServiceProvider.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
        var eventLog    = scope.ServiceProvider.GetRequiredService<IEventLogService>();

        // Apply any pending migrations (handles existing installs and first-time installs).
        await context.Database.MigrateAsync();

        // Enable WAL mode for better concurrent write performance.  WAL allows readers and a
        // single writer simultaneously instead of the default DELETE journal mode.
        try
        {
            // The journal mode is stored in the database file, so this only has to succeed once.
            // Any failure is swallowed so that startup goes on in the default mode.
            await context.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;");
        }
        catch { /* non-fatal — DB may be read-only or unreachable */ }

        // Seed default roles
        string[] roles = { "Admin", "Reseller", "Client", "DomainUser" };
        foreach (var role in roles)
        {
            // Roles are only checked and created, so running this on every startup is idempotent
            // and never duplicates a role.
            if (!await roleManager.RoleExistsAsync(role))
                await roleManager.CreateAsync(new IdentityRole(role));
        }

        // Seed default admin if no admins exist.
        var adminPassword = config["Seeding:AdminPassword"] ?? "Admin@SelneVex1!";
        var adminEmail    = config["Seeding:AdminEmail"]    ?? "admin@localhost";

        var existingAdmins = await userManager.GetUsersInRoleAsync("Admin");
        // A first admin is created only when no user holds the Admin role. Existing installs keep
        // their own admins.
        if (existingAdmins.Count == 0)
        {
            var admin = new AppUser
            {
                UserName       = adminEmail,
                Email          = adminEmail,
                FullName       = "Panel Administrator",
                IsActive       = true,
                CreatedAt      = DateTime.UtcNow,
                EmailConfirmed = true
            };
            // CreateAsync can fail, for example when the password breaks the Identity password
            // policy or the user name already exists. On failure no role is assigned and nothing
            // is logged.
            var result = await userManager.CreateAsync(admin, adminPassword);
            if (result.Succeeded)
            {
                await userManager.AddToRoleAsync(admin, "Admin");
                await eventLog.LogAsync(EventSource.Auth, EventType.Info,
                    $"Default admin account created: {adminEmail}", null, null);
            }
        }

        // Remove a duplicate default-credential admin when a real admin already exists.
        var defaultAdminUser = await userManager.FindByEmailAsync(adminEmail);
        // This runs after the creation step, so an admin created just above is kept, because it is
        // then the only one.
        if (defaultAdminUser != null)
        {
            var allAdmins = await userManager.GetUsersInRoleAsync("Admin");
            var otherAdmins = allAdmins.Where(a => a.Id != defaultAdminUser.Id).ToList();
            // The account with the seeding email is deleted only when another user holds Admin,
            // the account is itself an admin and it still uses the seeding password.
            if (otherAdmins.Count > 0 &&
                allAdmins.Any(a => a.Id == defaultAdminUser.Id) &&
                await userManager.CheckPasswordAsync(defaultAdminUser, adminPassword))
            {
                await userManager.DeleteAsync(defaultAdminUser);
                await eventLog.LogAsync(EventSource.Auth, EventType.Warning,
                    $"Removed duplicate default admin account '{adminEmail}' — real admin account preserved.",
                    null, null);
            }
        }

        // Seed default hosting plan
        if (!context.HostingPlans.Any())
        {
            // Quotas are in MB: 10240 MB is 10 GB of disk and 204800 MB is 200 GB of bandwidth.
            context.HostingPlans.Add(new HostingPlan
            {
                Name               = "Default",
                DiskQuotaMb        = 10240,
                BandwidthQuotaMb   = 204800,
                MaxDomains         = 10,
                MaxDatabases       = 10,
                MaxEmailAccounts   = 20,
                MaxFtpUsers        = 10,
                AllowedAppTypes    = AppType.All,
                IsDefault          = true
            });
            // Only the plan goes through SaveChangesAsync. The Identity managers above persist
            // their own changes.
            await context.SaveChangesAsync();
        }

        // Warn loudly if the well-known default password is still in use —
        // this surfaces a serious misconfiguration in the audit log on every startup until the
        // operator changes it via My Profile or sets Seeding:AdminPassword in the config file.
        var defaultPw = "Admin@SelneVex1!";
        // An unset, empty or default-valued config entry all count as the default. The check reads
        // configuration only, not the stored password hash.
        if (config["Seeding:AdminPassword"] == defaultPw ||
            string.IsNullOrEmpty(config["Seeding:AdminPassword"]))
        {
            await eventLog.LogAsync(EventSource.Auth, EventType.Warning,
                "SECURITY: Default admin password in use — change immediately via My Profile.",
                null, null);
        }
    }

    /// <summary>
    /// Checks whether the __EFMigrationsHistory table already contains the InitialCreate record.
    /// Returns false when the database file or the history table does not exist.
    /// </summary>
    private static async Task<bool> HistoryRecordExistsAsync(AppDbContext context)
    {
        // For a SQLite connection, DataSource is the database file path.
        var sqliteFolder = context.Database.GetDbConnection().DataSource;
        if (string.IsNullOrEmpty(sqliteFolder) || !File.Exists(sqliteFolder))
            return false;

        // Pooling=False makes disposal close the file handle rather than keep it in the pool.
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(
            $"Data Source={sqliteFolder};Pooling=False");
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();

        // Confirm the table exists first, then look for our specific migration record.
        cmd.CommandText = """
            SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='__EFMigrationsHistory'
            """;
        // COUNT(*) comes back as a 64-bit integer, hence Convert rather than a cast.
        bool tableExists = Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
        if (!tableExists) return false;

        // The same command object is reused. Only its text changes between the two queries.
        cmd.CommandText = """
            SELECT COUNT(*) FROM "__EFMigrationsHistory"
            WHERE "MigrationId" = '20260606084216_InitialCreate'
            """;
        return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
    }

    /// <summary>
    /// Deletes just the InitialCreate record from __EFMigrationsHistory via direct SQL.
    /// </summary>
    private static async Task DeleteHistoryRecordDirectAsync(AppDbContext context)
    {
        var sqliteFolder = context.Database.GetDbConnection().DataSource;
        if (string.IsNullOrEmpty(sqliteFolder) || !File.Exists(sqliteFolder)) return;

        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(
            $"Data Source={sqliteFolder};Pooling=False");
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();

        cmd.CommandText = """
            DELETE FROM "__EFMigrationsHistory"
            WHERE "MigrationId" = '20260606084216_InitialCreate'
            """;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Quick sqlite_master check for AspNetUsers so we know whether the app DB already has tables.
    /// </summary>
    private static async Task<bool> AppTablesExistAsync(AppDbContext context)
    {
        var sqliteFolder = context.Database.GetDbConnection().DataSource;
        if (string.IsNullOrEmpty(sqliteFolder) || !File.Exists(sqliteFolder)) return false;

        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(
            $"Data Source={sqliteFolder};Pooling=False");
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();

        cmd.CommandText = """
            SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='AspNetUsers'
            """;
        int count = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        return count > 0;
    }

    /// <summary>
    /// Creates __EFMigrationsHistory (if needed) and inserts the InitialCreate record directly
    /// via ADO.NET SQLite.
    /// </summary>
    private static async Task EnsureHistoryRecordDirectAsync(AppDbContext context)
    {
        // Unlike the other helpers, this one does not check that the file exists. Opening a SQLite
        // path in the default mode creates the file.
        var sqliteFolder = context.Database.GetDbConnection().DataSource;

        // Use the EF Core assembly version, falling back to 8.0.0 when it is unavailable.
        var efVer = typeof(Microsoft.EntityFrameworkCore.DbContext).Assembly
                       .GetName().Version?.ToString(3) ?? "8.0.0";

        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(
            $"Data Source={sqliteFolder};Pooling=False");
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();

        cmd.CommandText = $"""
            CREATE TABLE IF NOT EXISTS "__EFMigrationsHistory" (
                "MigrationId"    TEXT NOT NULL CONSTRAINT "PK___EFMigrationsHistory" PRIMARY KEY,
                "ProductVersion" TEXT NOT NULL
            );
            INSERT OR IGNORE INTO "__EFMigrationsHistory" ("MigrationId", "ProductVersion")
            VALUES ('20260606084216_InitialCreate', '{efVer}');
            """;
        await cmd.ExecuteNonQueryAsync();
    }
}
