using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SelneVex.Data;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Tests;

/// <summary>
/// A temp SQLite file migrated and seeded by the panel's own DbSeeder, with AppDbContext, Identity,
/// ICurrentUserService and IEventLogService registered as Program.cs registers them.
/// <paramref name="configure"/> adds further services (or configuration via IConfiguration).
/// </summary>
public static class TestDb
{
    public static async Task<(ServiceProvider sp, string dbPath)> CreateAsync(
        Action<IServiceCollection>? configure = null, bool seed = true)
    {
        // A new file per call keeps tests from sharing data.
        var dbPath = Path.Combine(Path.GetTempPath(), $"selnevex-test-{Guid.NewGuid():N}.db");
        var services = BuildServices(dbPath);
        // Runs after the base registrations and before the provider is built, so it can add to or
        // override them.
        configure?.Invoke(services);
        var sp = services.BuildServiceProvider();
        // DbSeeder also migrates, so without seeding no schema exists.
        if (seed) await DbSeeder.SeedAsync(sp);
        return (sp, dbPath);
    }

    public static IServiceCollection BuildServices(string dbPath)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        // Pooling is off so no pooled connection keeps the SQLite file open after contexts are
        // disposed, which lets the caller delete the temp file.
        services.AddDbContextFactory<AppDbContext>(o => o.UseSqlite($"Data Source={dbPath};Pooling=False"),
            ServiceLifetime.Scoped);
        // Each scope gets one context from the factory, shared by the Identity stores and every
        // scoped service taking AppDbContext.
        services.AddScoped(sp => sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext());
        services.AddIdentity<AppUser, IdentityRole>()
            .AddEntityFrameworkStores<AppDbContext>()
            .AddDefaultTokenProviders();
        services.Configure<IdentityOptions>(o =>
        {
            o.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(15);
            o.Password.RequiredLength = 12;
            o.Password.RequireNonAlphanumeric = true;
        });
        services.AddScoped<ICurrentUserService, CurrentUserService>();
        services.AddScoped<IEventLogService, EventLogService>();
        return services;
    }

    /// <summary>What DomainService needs besides ownership and DNS, registered as Program.cs does.</summary>
    public static void AddDomainServices(IServiceCollection s)
    {
        s.AddScoped<IMachineKeyService, WindowsMachineKeyService>();
        s.AddScoped<EncryptionService>();
        s.AddScoped<PathTraversalGuard>();
        s.AddScoped<InputValidationService>();
        s.AddScoped<IDomainService, DomainService>();
        s.AddScoped<IFtpService, FtpService>();
        s.AddScoped<MailEnableComBridge>();
        s.AddScoped<IMailService, MailEnableService>();
        s.AddScoped<IDbSettingsService, DbSettingsService>();
        s.AddScoped<IHostedDatabaseService, HostedDatabaseService>();
        s.AddScoped<IMySqlService, MySqlService>();
        s.AddScoped<IMsSqlService, MsSqlService>();
    }
}
