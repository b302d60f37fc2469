/*
 * Checks the security layer end to end: firewall rules mirrored into the operating-system
 * firewall, per-client rate limiting, manual and automatic IP blocks, event log paging and
 * filtering, and ending sessions. CreateAsync builds the area's services on a temp database with a
 * fresh DDoS state file per call. Most tests resolve services from a scope, while the middleware
 * classes are built directly around a next delegate that counts the requests it lets through.
 * OsRule reads the live Windows firewall by rule name, so the assertions see what actually reached
 * it.
 */
using System.Net;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MudBlazor;
using SelneVex.Components.EventLogs;
using SelneVex.Data;
using SelneVex.Middleware;
using SelneVex.Models;
using SelneVex.Services;
using WindowsFirewallHelper;

namespace SelneVex.Tests;

public class SecurityTests
{
    // The services of this area as Program.cs registers them, on TestDb's migrated temp SQLite file.
    private static Task<(ServiceProvider sp, string dbPath)> CreateAsync() => TestDb.CreateAsync(s =>
    {
        // A new state path per call keeps DDoS state from one test out of the next.
        s.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Security:Ddos:StatePath"] = Path.Combine(Path.GetTempPath(), $"ddos-{Guid.NewGuid():N}.json"),
        }).Build());
        // Singleton, so its in-memory block list is shared by every scope and by any middleware
        // built on it.
        s.AddSingleton<IDdosProtectionService, DdosProtectionService>();
        s.AddHttpContextAccessor();
        s.AddScoped<InputValidationService>();
        s.AddScoped<IFirewallService, FirewallService>();
        s.AddScoped<SecurityAuditService>();
        s.AddScoped<SessionTrackingService>();
    });

    /// <summary>
    /// Scans all OS rules for an exact name match and returns null when there is none.
    /// </summary>
    private static IFirewallRule? OsRule(string name) => FirewallManager.Instance.Rules.FirstOrDefault(r => r.Name == name);

    [Fact]
    public async Task FirewallRule_AddDisableDelete_ReachesTheOsFirewall_AndInvalidIpIsRefused()
    {
        var (sp, _) = await CreateAsync();
        using var sc = sp.CreateScope();
        var fw = sc.ServiceProvider.GetRequiredService<IFirewallService>();
        // A GUID-based name cannot collide with rules already on the machine.
        var name = "t-" + Guid.NewGuid().ToString("N");

        var rule = await fw.AddRuleAsync(new FirewallRule { Name = name, Action = "Block", IpOrCidr = "198.51.100.0/24", Port = 22 });
        var os = Assert.IsAssignableFrom<IFirewallRule>(OsRule(name));
        Assert.Equal(FirewallAction.Block, os.Action);
        Assert.Equal("198.51.100.0-198.51.100.255", Assert.Single(os.RemoteAddresses).ToString());

        // Disabling removes the rule from the OS firewall instead of leaving it there disabled;
        // enabling adds it back.
        await fw.SetRuleEnabledAsync(rule.Id, false);
        Assert.Null(OsRule(name));
        await fw.SetRuleEnabledAsync(rule.Id, true);
        Assert.NotNull(OsRule(name));

        await fw.DeleteRuleAsync(rule.Id);
        Assert.Null(OsRule(name));
        Assert.Empty(await fw.GetRulesAsync());

        // 300 is outside the 0-255 range of an IPv4 octet; the rule is refused before anything
        // reaches the firewall or the database.
        await Assert.ThrowsAsync<ArgumentException>(() => fw.AddRuleAsync(new FirewallRule { Name = name + "x", IpOrCidr = "300.1.1.1" }));
        Assert.Null(OsRule(name + "x"));
        Assert.Empty(await fw.GetRulesAsync());
    }

    [Fact]
    public async Task ClientOverTheWindow_IsThrottledWithConfiguredStatusAndRetryAfter()
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Security:Ddos:StatePath"] = Path.Combine(Path.GetTempPath(), $"ddos-{Guid.NewGuid():N}.json"),
            ["Security:Ddos:RequestsPerWindow"] = "2",
            ["Security:Ddos:WindowSeconds"] = "60",
            ["Security:Ddos:ThrottleStatusCode"] = "503",
            ["Security:Ddos:ThrottleRetryAfterSeconds"] = "7",
        }).Build();
        // Given a scope factory over an empty collection, so its settings can come only from the
        // config above.
        var ddos = new DdosProtectionService(new ServiceCollection().BuildServiceProvider().GetRequiredService<IServiceScopeFactory>(),
            config, NullLogger<DdosProtectionService>.Instance);
        int passed = 0;
        // The next delegate counts the requests that get past the limiter; a throttled request
        // never reaches it.
        var mw = new RequestRateMiddleware(_ => { passed++; return Task.CompletedTask; }, ddos);

        async Task<HttpContext> SendAsync(string ip, string path = "/domains")
        {
            var ctx = new DefaultHttpContext();
            ctx.Connection.RemoteIpAddress = IPAddress.Parse(ip);
            ctx.Request.Path = path;
            await mw.InvokeAsync(ctx);
            return ctx;
        }

        // With RequestsPerWindow at 2, the first two requests keep the default 200 and the third
        // inside the 60-second window is throttled.
        for (int i = 0; i < 2; i++) Assert.Equal(200, (await SendAsync("203.0.113.5")).Response.StatusCode);
        var third = await SendAsync("203.0.113.5");
        Assert.Equal(503, third.Response.StatusCode);
        Assert.Equal("7", third.Response.Headers.RetryAfter.ToString());
        // Another client and the Blazor circuit path are not throttled.
        Assert.Equal(200, (await SendAsync("203.0.113.6")).Response.StatusCode);
        Assert.Equal(200, (await SendAsync("203.0.113.5", "/_blazor/negotiate")).Response.StatusCode);
        // Two allowed requests, the other client and the Blazor path make 4 passes; the throttled
        // third is not counted.
        Assert.Equal(4, passed);
    }

    [Fact]
    public async Task DdosBlock_IsLiftedByUnblock_AndByWhitelisting_InMemoryAndInTheFirewall()
    {
        var (sp, _) = await CreateAsync();
        var ddos = sp.GetRequiredService<IDdosProtectionService>();
        var mw = new RequestRateMiddleware(_ => Task.CompletedTask, ddos);
        async Task<int> SendAsync(string ip)
        {
            var ctx = new DefaultHttpContext();
            ctx.Connection.RemoteIpAddress = IPAddress.Parse(ip);
            ctx.Request.Path = "/domains";
            await mw.InvokeAsync(ctx);
            return ctx.Response.StatusCode;
        }
        foreach (var ip in new[] { "127.0.0.2", "127.0.0.3" })
        {
            await ddos.ManualBlockAsync(ip, "burst", null!);
            Assert.Equal(403, await SendAsync(ip));
            Assert.NotNull(OsRule($"SelneVex-AutoBlock-{ip.Replace('.', '-')}"));
        }

        using (var sc = sp.CreateScope())
        {
            var audit = sc.ServiceProvider.GetRequiredService<SecurityAuditService>();
            // The unblock goes through a separate scoped service, yet it must also clear the
            // singleton's in-memory block, or the next request would still get 403.
            await audit.UnblockIpAsync((await audit.GetBlockedIpsAsync()).Single(b => b.IpAddress == "127.0.0.2").Id);
        }
        Assert.Equal(200, await SendAsync("127.0.0.2"));
        Assert.Null(OsRule("SelneVex-AutoBlock-127-0-0-2"));

        var settings = ddos.GetSettings();
        settings.Whitelist = ["127.0.0.3"];
        await ddos.UpdateSettingsAsync(settings, null!);
        Assert.Null(OsRule("SelneVex-AutoBlock-127-0-0-3"));
        // No panel firewall rule rows remain once both blocks are lifted.
        using (var sc = sp.CreateScope())
            Assert.Empty(await sc.ServiceProvider.GetRequiredService<IFirewallService>().GetRulesAsync());
    }

    [Fact]
    public async Task EventLog_PagesAndFilters()
    {
        var (sp, _) = await CreateAsync();
        using var sc = sp.CreateScope();
        var log = sc.ServiceProvider.GetRequiredService<IEventLogService>();
        // Five firewall warnings, one firewall info entry and one security warning give both
        // filters something to exclude.
        for (int i = 0; i < 5; i++) await log.LogAsync(EventSource.Firewall, EventType.Warning, $"w{i}");
        await log.LogAsync(EventSource.Firewall, EventType.Info, "info");
        await log.LogAsync(EventSource.Security, EventType.Warning, "other source");

        // With page 2 of size 2, newest first, the five warnings split as w4,w3 | w2,w1 | w0; the
        // total still counts all five.
        var (page2, total) = await log.GetPagedAsync(EventType.Warning, EventSource.Firewall, null, null, 2, 2);
        Assert.Equal(5, total);
        Assert.Equal(new[] { "w2", "w1" }, page2.Select(e => e.Message));
        // A window covering the last minute with no type filter counts all six firewall entries.
        Assert.Equal(6, (await log.GetPagedAsync(null, EventSource.Firewall, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow, 1, 100)).TotalCount);
        // A start time one minute in the future excludes every entry.
        Assert.Equal(0, (await log.GetPagedAsync(null, EventSource.Firewall, DateTime.UtcNow.AddMinutes(1), null, 1, 100)).TotalCount);
    }

    [Fact]
    public async Task EventLogsPage_ToDate_TakesInItsWholeDay()
    {
        var (sp, _) = await CreateAsync();
        using var sc = sp.CreateScope();
        var log = sc.ServiceProvider.GetRequiredService<IEventLogService>();
        await log.LogAsync(EventSource.Security, EventType.Info, "today");
        // The Blazor page is created without a renderer; its injected services and private filter
        // fields are set by reflection and ServerReload is invoked directly.
        var page = new EventLogsPage();
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        typeof(EventLogsPage).GetProperty("EventLogService", Private)!.SetValue(page, log);
        typeof(EventLogsPage).GetProperty("UserManager", Private)!.SetValue(page, sc.ServiceProvider.GetRequiredService<UserManager<AppUser>>());

        // As the date pickers set them: From and To are days at midnight.
        async Task<IEnumerable<string>> ListedAsync(DateTime day)
        {
            typeof(EventLogsPage).GetField("_filterFrom", Private)!.SetValue(page, day);
            typeof(EventLogsPage).GetField("_filterTo", Private)!.SetValue(page, day);
            // Page 0 is the first page in the table's numbering.
            var data = await (Task<TableData<EventLog>>)typeof(EventLogsPage).GetMethod("ServerReload", Private)!
                .Invoke(page, [new TableState { Page = 0, PageSize = 50 }, CancellationToken.None])!;
            return data.Items.Select(e => e.Message);
        }
        // From and To both sit at today's midnight, yet the entry logged moments ago must be
        // listed, so To has to be extended to the end of that day.
        Assert.Contains("today", await ListedAsync(DateTime.UtcNow.Date));
        // The same range for yesterday finds nothing.
        Assert.Empty(await ListedAsync(DateTime.UtcNow.Date.AddDays(-1)));
    }

    [Fact]
    public async Task RepeatedFailedLogins_AutoBlockTheIp_InTheFirewallAndTheBlockList()
    {
        var (sp, _) = await CreateAsync();
        const string ip = "192.0.2.77";
        using (var sc = sp.CreateScope())
        {
            // As in a request: TenantScopeMiddleware sets the client IP that the failures are logged with.
            sc.ServiceProvider.GetRequiredService<ICurrentUserService>().SetIpAddress(ip);
            var log = sc.ServiceProvider.GetRequiredService<IEventLogService>();
            var audit = sc.ServiceProvider.GetRequiredService<SecurityAuditService>();
            // After these five failures from one IP, the address is on the block list and in the
            // OS firewall; each round logs the failure before the audit check.
            for (int i = 0; i < 5; i++)
            {
                await log.LogAsync(EventSource.Auth, EventType.Warning, "Failed login attempt");
                await audit.CheckLoginAnomalyAsync(ip, success: false);
            }
            Assert.Single(await audit.GetBlockedIpsAsync());
        }
        Assert.NotNull(OsRule("SelneVex-AutoBlock-192-0-2-77"));

        int passed = 0;
        var mw = new IpBlockMiddleware(_ => { passed++; return Task.CompletedTask; });
        var cfg = sp.GetRequiredService<IConfiguration>();
        var scopes = sp.GetRequiredService<IServiceScopeFactory>();
        var blocked = new DefaultHttpContext();
        blocked.Connection.RemoteIpAddress = IPAddress.Parse("::ffff:" + ip);
        await mw.InvokeAsync(blocked, scopes, cfg);
        Assert.Equal(403, blocked.Response.StatusCode);

        var other = new DefaultHttpContext();
        other.Connection.RemoteIpAddress = IPAddress.Parse("192.0.2.78");
        await mw.InvokeAsync(other, scopes, cfg);
        // Only the neighbouring address got through; the blocked one never reached the next
        // delegate.
        Assert.Equal(1, passed);
    }

    [Fact]
    public async Task KillSession_EndsTheRow_AndKillAll_SparesTheActingAdmin()
    {
        var (sp, _) = await CreateAsync();
        using var sc = sp.CreateScope();
        var sessions = sc.ServiceProvider.GetRequiredService<SessionTrackingService>();
        var users = sc.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
        var admin = (await users.GetUsersInRoleAsync("Admin")).Single();
        // Read before any kill so the final assertion can show KillSessionAsync changed it.
        var stamp = admin.SecurityStamp;

        await sessions.CreateSessionAsync(new ActiveSession { UserId = admin.Id, SessionId = "a1" });
        await sessions.CreateSessionAsync(new ActiveSession { UserId = admin.Id, SessionId = "a2" });
        await sessions.CreateSessionAsync(new ActiveSession { UserId = "someone-else", SessionId = "b1" });

        // Acting as the admin, kill-all ends only the other user's session, so the count is 1.
        Assert.Equal(1, await sessions.KillAllSessionsAsync(admin.Id));
        // Order() sorts the ids so the comparison does not depend on query order.
        Assert.Equal(new[] { "a1", "a2" }, (await sessions.GetActiveSessionsAsync()).Select(s => s.SessionId).Order());

        await sessions.KillSessionAsync("a1");
        Assert.Equal("a2", Assert.Single(await sessions.GetActiveSessionsAsync()).SessionId);
        // The owner's cookies are refused at their next validation.
        Assert.NotEqual(stamp, (await users.FindByIdAsync(admin.Id))!.SecurityStamp);
    }
}
