/*
 * Checks the input rules of InputValidationService with accepted and refused examples, the expiry
 * of idle sessions on a temp database, and the encryption round trip through a machine key made on
 * first use. The validation tests need no container; the session test builds one with TestDb, and
 * the key test builds its services by hand from an in-memory config.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SelneVex.Data;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Tests;

/// <summary>The rules of the core services that the jobs rest on.</summary>
public class CoreServicesTests
{
    /// <summary>
    /// xUnit makes a new class instance per test, so each test gets its own validator.
    /// </summary>
    private readonly InputValidationService _v = new();

    [Fact]
    public void Validation_NamesAndHosts()
    {
        Assert.True(_v.IsValidDatabaseName("shop_db1"));
        // Underscores are allowed in database names, hyphens are not.
        Assert.False(_v.IsValidDatabaseName("shop-db"));
        Assert.True(_v.IsValidUsername("web_user-1"));
        // "ab" is refused for being too short and 33 characters for being too long, while
        // underscore and hyphen pass.
        Assert.False(_v.IsValidUsername("ab"));
        Assert.False(_v.IsValidUsername(new string('a', 33)));
        Assert.True(_v.IsValidDomainName("blog.example.com"));
        // A single label and a bare IP address are both refused as domain names.
        Assert.False(_v.IsValidDomainName("localhost"));
        Assert.False(_v.IsValidDomainName("10.0.0.1"));
        // The "%" wildcard host is allowed; a quote and a semicolon are not.
        Assert.True(_v.IsValidMySqlHost("%"));
        Assert.False(_v.IsValidMySqlHost("host'; DROP"));
        Assert.True(_v.IsValidIpOrCidr("192.0.2.0/24"));
        // An octet of 300 is out of range, so the address is refused.
        Assert.False(_v.IsValidIpOrCidr("300.1.1.1"));
    }

    [Fact]
    public void Validation_UrlsAndCommands()
    {
        Assert.True(_v.IsValidGitUrl("git@github.com:org/repo.git"));
        Assert.False(_v.IsValidGitUrl("file:///etc/passwd"));
        // Git URLs pointing at a loopback address are refused, as is the file scheme.
        Assert.False(_v.IsValidGitUrl("https://127.0.0.1/repo.git"));
        Assert.True(_v.IsValidWebhookUrl("https://hooks.example.com/x"));
        Assert.False(_v.IsValidWebhookUrl("http://hooks.example.com/x"));
        // Webhooks must use https and must not point at a private address.
        Assert.False(_v.IsValidWebhookUrl("https://192.168.1.5/x"));
        Assert.True(_v.IsValidCronCommand("php /var/www/cron.php"));
        // A semicolon that chains a second command is refused.
        Assert.False(_v.IsValidCronCommand("php a.php; rm -rf /"));
    }

    [Fact]
    public async Task SessionExpiry_RemovesOnlyIdleSessions()
    {
        var (sp, _) = await TestDb.CreateAsync(s => s.AddHttpContextAccessor().AddScoped<SessionTrackingService>());
        using var scope = sp.CreateScope();
        var sessions = scope.ServiceProvider.GetRequiredService<SessionTrackingService>();
        await sessions.CreateSessionAsync(new ActiveSession { UserId = "u1", SessionId = "fresh" });
        await sessions.CreateSessionAsync(new ActiveSession { UserId = "u1", SessionId = "idle" });
        // A separate context from the factory writes straight to the table, setting the idle
        // session's last activity 9 hours back without going through the service.
        await using (var db = scope.ServiceProvider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext())
            await db.ActiveSessions.Where(s => s.SessionId == "idle")
                .ExecuteUpdateAsync(u => u.SetProperty(s => s.LastActivityAt, DateTime.UtcNow.AddHours(-9)));

        // One row is removed, so the idle limit lies under 9 hours and the fresh session is still
        // within it.
        Assert.Equal(1, await sessions.ExpireStaleSessionsAsync());
        Assert.Equal("fresh", Assert.Single(await sessions.GetActiveSessionsAsync()).SessionId);
    }

    [Fact]
    public void MachineKey_IsMadeOnFirstUse_AndDecryptsWhatItEncrypted()
    {
        // The key sits in a folder that does not exist yet, so first use must create both folder
        // and file.
        var keyPath = Path.Combine(Path.GetTempPath(), $"selnevex-key-{Guid.NewGuid():N}", "encryption.key");
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Security:EncryptionKeyPath"] = keyPath }).Build();

        var sealedText = new EncryptionService(new WindowsMachineKeyService(config)).Encrypt("s3cret");
        Assert.True(File.Exists(keyPath));
        // The key file holds base64 that decodes to 32 bytes.
        Assert.Equal(32, Convert.FromBase64String(File.ReadAllText(keyPath)).Length);
        Assert.NotEqual("s3cret", sealedText);
        // A second service reads the same key file and decrypts what the first encrypted.
        Assert.Equal("s3cret", new EncryptionService(new WindowsMachineKeyService(config)).Decrypt(sealedText));
    }
}
