/*
 * Builds a fresh SQLite test database and checks that migrations apply and seeding runs, that
 * seeding a second time changes no user, role or plan, and that the migrated schema has a column
 * with matching nullability for every property of the EF model.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SelneVex.Data;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Tests;

public class DataLayerTests
{
    [Fact]
    public async Task FreshDatabase_MigratesAndSeeds_AndSecondSeedChangesNothing()
    {
        var (sp, _) = await TestDb.CreateAsync();
        using var sc = sp.CreateScope();
        var db = sc.ServiceProvider.GetRequiredService<AppDbContext>();
        var users = sc.ServiceProvider.GetRequiredService<UserManager<AppUser>>();

        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        // Exactly three migrations are applied to a fresh database.
        Assert.Equal(3, (await db.Database.GetAppliedMigrationsAsync()).Count());
        var admin = Assert.Single(await users.GetUsersInRoleAsync("Admin"));
        Assert.Equal("admin@localhost", admin.Email);
        var plan = Assert.Single(db.HostingPlans.ToList());
        Assert.True(plan.IsDefault);

        await DbSeeder.SeedAsync(sp);

        // Clearing the tracker makes the next reads come from the database rather than tracked
        // entities.
        db.ChangeTracker.Clear();
        var after = Assert.Single(db.Users.ToList());
        // Same Id and SecurityStamp show the second seed neither recreated nor updated the admin.
        Assert.Equal((admin.Id, admin.SecurityStamp), (after.Id, after.SecurityStamp));
        Assert.Equal(4, db.Roles.Count());
        Assert.Single(db.HostingPlans.ToList());

        // The seeded admin is kept once its password changed, even with another admin beside it.
        await users.ChangePasswordAsync(after, "Admin@SelneVex1!", "Changed@Pass123!");
        var other = new AppUser { UserName = "second@localhost", Email = "second@localhost", IsActive = true };
        await users.CreateAsync(other, "Second@Pass123!");
        await users.AddToRoleAsync(other, "Admin");
        await DbSeeder.SeedAsync(sp);
        db.ChangeTracker.Clear();
        // After the password change and a second admin, a further seed keeps both users and adds
        // none.
        Assert.Equal(2, db.Users.Count());
    }

    [Fact]
    public async Task MigratedSchema_HasEveryTableAndColumnOfTheModel()
    {
        var (sp, dbPath) = await TestDb.CreateAsync(seed: false);
        using var sc = sp.CreateScope();
        var db = sc.ServiceProvider.GetRequiredService<AppDbContext>();
        await db.Database.MigrateAsync();

        // Pooling=False lets the file be released when this connection closes.
        using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False");
        conn.Open();
        var missing = new List<string>();
        foreach (var et in db.Model.GetEntityTypes())
        {
            var table = et.GetTableName()!;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT name, \"notnull\" FROM pragma_table_info($t)";
            cmd.Parameters.AddWithValue("$t", table);
            var cols = new Dictionary<string, bool>();
            using (var r = cmd.ExecuteReader())
                while (r.Read()) cols[r.GetString(0)] = r.GetInt64(1) == 1;
            foreach (var p in et.GetProperties())
            {
                var col = p.GetColumnName();
                // A column is flagged when absent or when nullability disagrees: a NOT NULL column
                // (notNull true) on a nullable property (true) makes the two equal and is
                // reported.
                if (!cols.TryGetValue(col, out var notNull) || notNull == p.IsColumnNullable())
                    missing.Add($"{table}.{col}");
            }
        }
        Assert.Empty(missing);
    }
}
