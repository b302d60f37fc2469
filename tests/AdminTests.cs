/*
 * Checks user management, login, impersonation, settings storage, password change and page
 * authorization against the panel's services on a temp database. CreateAsync registers the
 * services, and SeedAsync builds an admin, a reseller and a client under that reseller. As opens a
 * fresh scope per simulated request and wires the principal, session, HTTP context accessor and
 * current-user service together. Tests that span several requests pass one ISession to each As
 * call, so state a controller stores in the session is seen by later requests, as with
 * ImpersonationMiddleware.
 */
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SelneVex.Components.Admin;
using SelneVex.Controllers;
using SelneVex.Middleware;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Tests;

public class AdminTests
{
    private const string Pw = "Str0ng!Passw0rd";

    // Users, plans and the login/impersonation controller as Program.cs registers them, on TestDb's temp file.
    private static Task<(ServiceProvider sp, string dbPath)> CreateAsync() => TestDb.CreateAsync(s =>
    {
        // The captcha setting is off, and the encryption key and DDoS state files get a fresh name
        // in the temp folder on each call, so tests do not share those files.
        s.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Panel:CaptchaEnabled"] = "false",
            ["Security:EncryptionKeyPath"] = Path.Combine(Path.GetTempPath(), $"sv-admin-{Guid.NewGuid():N}.key"),
            ["Security:Ddos:StatePath"] = Path.Combine(Path.GetTempPath(), $"sv-ddos-{Guid.NewGuid():N}.json"),
        }).Build());
        s.AddHttpContextAccessor();
        s.AddScoped<IUserManagementService, UserManagementService>();
        s.AddScoped<IPlanService, PlanService>();
        s.AddScoped<IMachineKeyService, WindowsMachineKeyService>();
        s.AddScoped<EncryptionService>();
        s.AddScoped<MfaService>();
        s.AddScoped<SessionTrackingService>();
        s.AddScoped<InputValidationService>();
        s.AddScoped<IFirewallService, FirewallService>();
        s.AddSingleton<IDdosProtectionService, DdosProtectionService>();
        s.AddScoped<SecurityAuditService>();
    });

    /// <summary>
    /// The non-null authentication type "test" makes the identity authenticated; a ClaimsIdentity
    /// built with no type, as the login tests use, is anonymous.
    /// </summary>
    private static ClaimsPrincipal Principal(string id, string role) =>
        new(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, id), new Claim(ClaimTypes.Role, role)], "test"));

    /// <summary>A scope acting as this principal: CurrentUserService filled as TenantScopeMiddleware does, and an HTTP request with a session.</summary>
    private static (IServiceProvider sp, HttpContext http) As(ServiceProvider root, ClaimsPrincipal user, ISession? session = null)
    {
        // A new scope per call gives each simulated request its own scoped services, as separate
        // HTTP requests would get.
        var sp = root.CreateScope().ServiceProvider;
        var http = new DefaultHttpContext { RequestServices = sp, User = user };
        http.Features.Set<ISessionFeature>(new SessionFeature { Session = session ?? NewSession() });
        // Both are filled here so that services resolved later in this scope see this request and
        // this principal.
        sp.GetRequiredService<IHttpContextAccessor>().HttpContext = http;
        sp.GetRequiredService<ICurrentUserService>().SetFromClaims(user);
        return (sp, http);
    }

    /// <summary>
    /// Each session gets its own in-memory cache, so its data lives only in that cache; requests
    /// share session state by being given the same ISession object.
    /// </summary>
    private static ISession NewSession() => new DistributedSession(new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions())),
        Guid.NewGuid().ToString(), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(1), () => true, NullLoggerFactory.Instance, true);

    private static AuthController Controller(IServiceProvider sp, HttpContext http)
    {
        // ActivatorUtilities fills the controller's constructor from the scope, and the
        // ControllerContext makes its HttpContext, User and session those of the simulated
        // request.
        var c = ActivatorUtilities.CreateInstance<AuthController>(sp);
        c.ControllerContext = new ControllerContext { HttpContext = http };
        return c;
    }

    private static async Task<(string adminId, string resellerId, string clientId)> SeedAsync(ServiceProvider root)
    {
        // The admin is made directly through UserManager; the reseller and client are then made
        // through IUserManagementService acting as that admin. Looking ids up with Single relies
        // on this database holding exactly one reseller with one client under it.
        var um = root.CreateScope().ServiceProvider.GetRequiredService<UserManager<AppUser>>();
        var admin = new AppUser { UserName = "boss@test.local", Email = "boss@test.local", IsActive = true };
        Assert.True((await um.CreateAsync(admin, Pw)).Succeeded);
        await um.AddToRoleAsync(admin, "Admin");
        var (sp, _) = As(root, Principal(admin.Id, "Admin"));
        var users = sp.GetRequiredService<IUserManagementService>();
        Assert.True((await users.CreateResellerAsync("Res", "res@test.local", Pw, new ResellerQuota { MaxDomains = 5 })).Succeeded);
        var resellerId = (await users.GetResellersAsync()).Single().User.Id;
        Assert.True((await users.CreateClientAsync("Cli", "cli@test.local", Pw, resellerId, null)).Succeeded);
        return (admin.Id, resellerId, (await users.GetClientsAsync(resellerId)).Single().User.Id);
    }

    [Fact]
    public async Task ClientCreatedUnderReseller_IsListedForAdminAndReseller()
    {
        var (root, _) = await CreateAsync();
        var (adminId, resellerId, clientId) = await SeedAsync(root);

        // A reseller sees only its own client among users and is refused the reseller list.
        var asReseller = As(root, Principal(resellerId, "Reseller")).sp.GetRequiredService<IUserManagementService>();
        var mine = Assert.Single(await asReseller.GetUsersWithRolesAsync());
        Assert.Equal((clientId, "Client"), (mine.User.Id, mine.Role));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => asReseller.GetResellersAsync());

        var asAdmin = As(root, Principal(adminId, "Admin")).sp.GetRequiredService<IUserManagementService>();
        // The admin sees the reseller with a client count of one, and sees the client among all
        // users.
        Assert.Equal(1, Assert.Single(await asAdmin.GetResellersAsync()).ClientCount);
        Assert.Contains(await asAdmin.GetUsersWithRolesAsync(), u => u.User.Id == clientId && u.Role == "Client");
    }

    [Fact]
    public async Task SuspendedUser_IsRefusedAtLogin()
    {
        var (root, _) = await CreateAsync();
        var (adminId, _, clientId) = await SeedAsync(root);
        var login = new LoginRequest { Email = "cli@test.local", Password = Pw };

        // The same credentials log in before the suspension and are refused with 401 after it,
        // each time on a fresh anonymous request.
        var (sp, http) = As(root, new ClaimsPrincipal(new ClaimsIdentity()));
        Assert.IsType<OkObjectResult>(await Controller(sp, http).Login(login));

        await As(root, Principal(adminId, "Admin")).sp.GetRequiredService<IUserManagementService>().SuspendUserAsync(clientId);
        (sp, http) = As(root, new ClaimsPrincipal(new ClaimsIdentity()));
        Assert.IsType<UnauthorizedObjectResult>(await Controller(sp, http).Login(login));
    }

    [Fact]
    public async Task Impersonation_SwitchesIdentityThroughMiddleware_RefusesNesting_AndStopReturns()
    {
        var (root, _) = await CreateAsync();
        var (adminId, _, clientId) = await SeedAsync(root);
        // The client's FullName is cleared, so impersonation runs against a user with no full
        // name.
        var um = root.CreateScope().ServiceProvider.GetRequiredService<UserManager<AppUser>>();
        var client = await um.FindByIdAsync(clientId);
        client!.FullName = null;
        await um.UpdateAsync(client);

        var session = NewSession();
        var admin = Principal(adminId, "Admin");
        var (sp, http) = As(root, admin, session);
        Assert.IsType<OkObjectResult>(await Controller(sp, http).Impersonate(clientId));

        // Simulates a later request by the admin on the shared session: the middleware, given a
        // no-op next step, may swap the principal, and the user it leaves on the context is
        // returned.
        async Task<ClaimsPrincipal> RequestAs()
        {
            var (rsp, rhttp) = As(root, admin, session);
            await new ImpersonationMiddleware(_ => Task.CompletedTask)
                .InvokeAsync(rhttp, rsp.GetRequiredService<UserManager<AppUser>>(), rsp.GetRequiredService<IEventLogService>());
            return rhttp.User;
        }

        var acting = await RequestAs();
        Assert.Equal(clientId, acting.FindFirstValue(ClaimTypes.NameIdentifier));
        Assert.True(acting.IsInRole("Client") && !acting.IsInRole("Admin"));
        (sp, http) = As(root, acting, session);
        // While impersonating, a second Impersonate is refused with 403, and StopImpersonation
        // then lets the next request act as the admin again.
        Assert.Equal(403, Assert.IsType<ObjectResult>(await Controller(sp, http).Impersonate(clientId)).StatusCode);

        Assert.IsType<OkObjectResult>(await Controller(sp, http).StopImpersonation());
        Assert.Equal(adminId, (await RequestAs()).FindFirstValue(ClaimTypes.NameIdentifier));
    }

    [Fact]
    public async Task SettingsSave_WritesAppsettingsJson_AndReadsBack()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(dir, "appsettings.json");
        await File.WriteAllTextAsync(file, """{ "Panel": { "Name": "Old", "Keep": "1" } }""");
        var env = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = dir }).Environment;
        // The service gets an empty configuration and the temp folder as content root, so it
        // writes to the appsettings.json made above.
        var svc = new AppSettingsService(new ConfigurationBuilder().Build(), env);

        await svc.SetValueAsync("Panel:Name", "New Panel");
        await svc.SetArrayAsync("Security:AdminAllowedIPs", ["10.0.0.1", "10.0.0.2"]);

        // Reading the file back through a fresh configuration checks what reached disk: Panel:Name
        // changed, its sibling Keep kept, and the new array section written in order.
        var read = new ConfigurationBuilder().AddJsonFile(file).Build();
        Assert.Equal(("New Panel", "1"), (read["Panel:Name"], read["Panel:Keep"]));
        Assert.Equal(new[] { "10.0.0.1", "10.0.0.2" }, read.GetSection("Security:AdminAllowedIPs").Get<string[]>());
    }

    [Fact]
    public async Task ProfilePasswordChange_NeedsTheCurrentPassword()
    {
        var (root, _) = await CreateAsync();
        var (_, _, clientId) = await SeedAsync(root);
        var um = root.CreateScope().ServiceProvider.GetRequiredService<UserManager<AppUser>>();
        var user = await um.FindByIdAsync(clientId);

        // A wrong current password fails the change; the right one succeeds, and the new password
        // then checks.
        Assert.False((await um.ChangePasswordAsync(user!, "Wrong!Passw0rd1", "N3w!Password99")).Succeeded);
        Assert.True((await um.ChangePasswordAsync(user!, Pw, "N3w!Password99")).Succeeded);
        Assert.True(await um.CheckPasswordAsync(user!, "N3w!Password99"));
    }

    [Fact]
    public async Task AdminPages_RefuseClients()
    {
        // Only logging and authorization are registered, since the check reads just the Authorize
        // attributes on each type.
        var sp = new ServiceCollection().AddLogging().AddAuthorization().BuildServiceProvider();
        var auth = sp.GetRequiredService<IAuthorizationService>();
        // Combines the type's Authorize attributes into one policy through the default policy
        // provider and evaluates it for a principal holding only the given role.
        async Task<bool> Allowed(Type page, string role) => (await auth.AuthorizeAsync(Principal("u", role),
            (await AuthorizationPolicy.CombineAsync(sp.GetRequiredService<IAuthorizationPolicyProvider>(), page.GetCustomAttributes<AuthorizeAttribute>()))!)).Succeeded;

        foreach (var page in new[] { typeof(PanelSettingsPage), typeof(UserManagementPage), typeof(HealthController) })
            Assert.True(await Allowed(page, "Admin") && !await Allowed(page, "Client"), page.Name);
        // Resellers may open user management but not panel settings.
        Assert.True(await Allowed(typeof(UserManagementPage), "Reseller"));
        Assert.False(await Allowed(typeof(PanelSettingsPage), "Reseller"));
    }
}
