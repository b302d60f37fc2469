using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SelneVex.Data;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Tests;

/// <summary>
/// AppDbContext's tenant query filters, seen through the context and IHostedDatabaseService as
/// Program.cs wires them: two clients under one reseller, a domain user and the seeded admin.
/// </summary>
public class TenantScopeTests
{
    private const string Engine = "MySQL", Instance = "mysql_default";

    private static async Task<(ServiceProvider root, Dictionary<string, string> ids)> SetupAsync()
    {
        var (root, _) = await TestDb.CreateAsync(s => s.AddScoped<IHostedDatabaseService, HostedDatabaseService>());
        using var scope = root.CreateScope();
        scope.ServiceProvider.GetRequiredService<ICurrentUserService>().SetSystemContext();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var ids = new Dictionary<string, string> { ["admin"] = db.Users.Single().Id };
        foreach (var name in new[] { "reseller", "a", "b", "du" })
        {
            var u = new AppUser { UserName = name, Email = name + "@t", ResellerId = name is "a" or "b" ? ids["reseller"] : null };
            db.Users.Add(u);
            ids[name] = u.Id;
        }
        foreach (var c in new[] { "a", "b" })
            db.Domains.Add(new Domain { Name = c + ".test", OwnerId = ids[c], ResellerId = ids["reseller"] });
        db.Domains.Add(new Domain { Name = "admin.test", OwnerId = ids["admin"] });
        await db.SaveChangesAsync();
        db.DomainAccesses.Add(new DomainAccess { UserId = ids["du"], DomainId = db.Domains.Single(d => d.Name == "a.test").Id });
        await db.SaveChangesAsync();
        var hosted = scope.ServiceProvider.GetRequiredService<IHostedDatabaseService>();
        foreach (var c in new[] { "a", "b", "admin" })
            await hosted.RegisterForOwnerAsync(Engine, Instance, c + "_db", ids[c]);
        return (root, ids);
    }

    private static IServiceScope As(ServiceProvider root, string userId, string role)
    {
        var scope = root.CreateScope();
        scope.ServiceProvider.GetRequiredService<ICurrentUserService>().SetFromClaims(new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, userId), new Claim(ClaimTypes.Role, role)], "test")));
        return scope;
    }

    [Fact]
    public async Task EachRole_ListsItsOwnDomainsAndDatabases()
    {
        var (root, ids) = await SetupAsync();
        string[] all = ["a_db", "admin_db", "b_db"];
        foreach (var (who, role, domains, dbs) in new[]
        {
            ("a", "Client", "a.test", "a_db"), ("b", "Client", "b.test", "b_db"),
            ("reseller", "Reseller", "a.test,b.test", "a_db,b_db"),
            ("du", "DomainUser", "a.test", ""),
            ("admin", "Admin", "a.test,admin.test,b.test", "a_db,admin_db,b_db"),
        })
        {
            using var scope = As(root, ids[who], role);
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            Assert.Equal(domains, string.Join(",", await db.Domains.OrderBy(d => d.Name).Select(d => d.Name).ToListAsync()));
            var listed = await scope.ServiceProvider.GetRequiredService<IHostedDatabaseService>().FilterOwnedAsync(Engine, Instance, all, n => n);
            Assert.Equal(dbs, string.Join(",", listed));
        }
    }

    [Fact]
    public async Task Client_DoesNotOwnOrTakeOverAnotherClientsDatabase()
    {
        var (root, ids) = await SetupAsync();
        using (var scope = As(root, ids["a"], "Client"))
        {
            var hosted = scope.ServiceProvider.GetRequiredService<IHostedDatabaseService>();
            Assert.True(await hosted.OwnsAsync(Engine, Instance, "a_db"));
            Assert.False(await hosted.OwnsAsync(Engine, Instance, "b_db"));
            // Registering or dropping the other client's name leaves its row with client b.
            await hosted.RegisterAsync(Engine, Instance, "b_db");
            await hosted.UnregisterAsync(Engine, Instance, "b_db");
            Assert.False(await hosted.OwnsAsync(Engine, Instance, "b_db"));
        }
        using var asB = As(root, ids["b"], "Client");
        Assert.True(await asB.ServiceProvider.GetRequiredService<IHostedDatabaseService>().OwnsAsync(Engine, Instance, "b_db"));
    }
}
