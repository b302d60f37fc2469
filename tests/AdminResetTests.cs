/*
 * Runs the AdminReset command-line tool as a separate dotnet process against a temp database made
 * by TestDb, then checks its exit code, its output and, through the test's own service provider,
 * what it wrote. Each test seeds or alters users in a scope, runs the tool on the same database
 * path and reads back in a new scope. The tests rely on that database starting with the single
 * user admin@localhost.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Tests;

public class AdminResetTests
{
    /// <summary>
    /// Starts AdminReset.dll from the test output folder and returns the exit code with stdout
    /// followed by stderr. Stderr is read asynchronously while stdout is read to the end, so a
    /// child that fills one pipe cannot stall while the other is being waited on.
    /// </summary>
    private static (int code, string output) Run(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AdminReset.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var stderr = p.StandardError.ReadToEndAsync();
        var stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, stdout + stderr.Result);
    }

    [Fact]
    public async Task List_WithRoleAdmin_ShowsOnlyAdmins()
    {
        var (sp, dbPath) = await TestDb.CreateAsync();
        using (var sc = sp.CreateScope())
        {
            var users = sc.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
            var client = new AppUser { UserName = "client@site.example", Email = "client@site.example", IsActive = true };
            Assert.True((await users.CreateAsync(client, "Client@Pass12345!")).Succeeded);
            await users.AddToRoleAsync(client, "Client");
        }

        var (code, output) = Run("list", "--role", "Admin", "--db", dbPath);

        Assert.Equal(0, code);
        Assert.Contains("admin@localhost", output);
        Assert.DoesNotContain("client@site.example", output);
    }

    [Fact]
    public async Task Set_Password_WritesIdentityHash_ClearsLockout_AndChangesStamp()
    {
        var (sp, dbPath) = await TestDb.CreateAsync();
        string oldStamp;
        using (var sc = sp.CreateScope())
        {
            var db = sc.ServiceProvider.GetRequiredService<AppDbContext>();
            var admin = db.Users.Single();
            // Puts the admin into lockout with five failed attempts, so that the tool's reset of
            // both can be seen afterwards.
            admin.LockoutEnd = DateTimeOffset.UtcNow.AddHours(1);
            admin.AccessFailedCount = 5;
            await db.SaveChangesAsync();
            oldStamp = admin.SecurityStamp!;
        }

        var (code, output) = Run("set", "--user", "admin@localhost", "--password", "Reset@Pass12345!", "--db", dbPath);

        Assert.Equal(0, code);
        using var sc2 = sp.CreateScope();
        // AsNoTracking reads the row as the tool wrote it, and a fresh PasswordHasher counts
        // either Success or SuccessRehashNeeded as a match.
        var after = sc2.ServiceProvider.GetRequiredService<AppDbContext>().Users.AsNoTracking().Single();
        Assert.NotEqual(PasswordVerificationResult.Failed,
            new PasswordHasher<AppUser>().VerifyHashedPassword(after, after.PasswordHash!, "Reset@Pass12345!"));
        Assert.Null(after.LockoutEnd);
        Assert.Equal(0, after.AccessFailedCount);
        Assert.NotEqual(oldStamp, after.SecurityStamp);
    }

    [Fact]
    public async Task Set_WithoutUser_ExitsWithCode2()
    {
        var (_, dbPath) = await TestDb.CreateAsync();

        var (code, output) = Run("set", "--password", "Reset@Pass12345!", "--db", dbPath);

        Assert.Equal(2, code);
        Assert.Contains("--user", output);
    }
}
