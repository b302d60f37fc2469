/*
 * Checks mailbox and forwarder handling when the mail server cannot be reached: the services are
 * expected to keep working from the database alone, lowercase addresses, encrypt passwords and log
 * the fallback. SetupAsync builds a provider with its own key path, opens one scope and adds a
 * single domain owned by the first seeded user. Each test then resolves its service from that
 * scope and asserts through the same DbContext.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SelneVex.Data;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Tests;

/// <summary>
/// Mail jobs through the default provider (MailEnable) as Program.cs registers it. MailEnable is
/// absent here, so every bridge call fails and the services' database fallback runs.
/// </summary>
public class EmailTests
{
    private static async Task<(IServiceScope sc, AppDbContext db, Domain domain)> SetupAsync()
    {
        // A new key path per setup keeps each test's encryption key apart.
        var keyPath = Path.Combine(Path.GetTempPath(), $"selnevex-test-{Guid.NewGuid():N}.key");
        var (sp, _) = await TestDb.CreateAsync(s =>
        {
            s.AddSingleton<IConfiguration>(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Security:EncryptionKeyPath"] = keyPath })
                .Build());
            s.AddScoped<IMachineKeyService, WindowsMachineKeyService>();
            s.AddScoped<EncryptionService>();
            s.AddScoped<MailEnableComBridge>();
            s.AddScoped<IMailService, MailEnableService>();
            s.AddScoped<IMailForwarderService, MailEnableForwarderService>();
        });
        // One scope for the whole test, so the service under test and the asserting DbContext
        // share scoped instances.
        var sc = sp.CreateScope();
        var db = sc.ServiceProvider.GetRequiredService<AppDbContext>();
        // First() takes whichever seeded user comes first as owner; the tests never read the owner
        // back.
        var domain = new Domain { Name = "example.test", OwnerId = db.Users.First().Id, DocumentRoot = "/tmp/x", IsActive = true };
        db.Domains.Add(domain);
        await db.SaveChangesAsync();
        return (sc, db, domain);
    }

    [Fact]
    public async Task Mailbox_CreateUpdateResetDelete_FallsBackToDatabase()
    {
        var (sc, db, domain) = await SetupAsync();
        var mail = sc.ServiceProvider.GetRequiredService<IMailService>();
        var enc = sc.ServiceProvider.GetRequiredService<EncryptionService>();
        Assert.Equal("MailEnable", mail.ProviderName);
        Assert.False(mail.IsInstalled());

        await mail.CreateMailboxAsync(new Mailbox
            { DomainId = domain.Id, Address = "Info@example.test", PasswordEncrypted = "Plain@Pass123", QuotaMb = 1024, IsActive = true });
        var mb = Assert.Single(await mail.GetMailboxesAsync(domain.Id));
        Assert.Equal("info@example.test", mb.Address);
        Assert.NotEqual("Plain@Pass123", mb.PasswordEncrypted);
        Assert.Equal("Plain@Pass123", enc.Decrypt(mb.PasswordEncrypted));
        // The exact message text is compared, so any change to the fallback log wording breaks
        // this assertion.
        Assert.Contains(db.EventLogs, e => e.Message == "Mailbox created: info@example.test (DB only - MailEnable not available)");

        await mail.UpdateMailboxAsync(mb.Id, 2048, false);
        await mail.ResetPasswordAsync(mb.Id, "New@Pass4567");
        // Clearing the tracker makes the next query load stored values instead of an entity the
        // services may have changed in memory.
        db.ChangeTracker.Clear();
        var row = await db.Mailboxes.SingleAsync();
        // 2048L because QuotaMb is a long and the tuple types must match.
        Assert.Equal((2048L, false), (row.QuotaMb, row.IsActive));
        Assert.Equal("New@Pass4567", enc.Decrypt(row.PasswordEncrypted));

        await mail.DeleteMailboxAsync(mb.Id);
        Assert.Empty(await mail.GetMailboxesAsync(domain.Id));
    }

    [Fact]
    public async Task Mailbox_DuplicateAddressInAnyCase_IsRefused()
    {
        var (sc, db, domain) = await SetupAsync();
        var mail = sc.ServiceProvider.GetRequiredService<IMailService>();
        await mail.CreateMailboxAsync(new Mailbox { DomainId = domain.Id, Address = "a@example.test", PasswordEncrypted = "Plain@Pass123" });

        // The address differs from the first only in case, so uniqueness must be checked
        // case-insensitively; the table keeps one row.
        await Assert.ThrowsAsync<InvalidOperationException>(() => mail.CreateMailboxAsync(
            new Mailbox { DomainId = domain.Id, Address = "A@example.test", PasswordEncrypted = "Plain@Pass123" }));
        Assert.Single(db.Mailboxes);
    }

    [Fact]
    public async Task Forwarder_CreateDelete_FallsBackToDatabase()
    {
        var (sc, db, domain) = await SetupAsync();
        var fwd = sc.ServiceProvider.GetRequiredService<IMailForwarderService>();

        await fwd.CreateForwarderAsync(new EmailForwarder
            { DomainId = domain.Id, SourceAddress = "sales@example.test", DestinationAddress = "x@other.test", IsActive = true });
        var f = Assert.Single(await fwd.GetForwardersAsync(domain.Id));
        // Both addresses read back unchanged from what was created.
        Assert.Equal(("sales@example.test", "x@other.test"), (f.SourceAddress, f.DestinationAddress));

        await fwd.DeleteForwarderAsync(f.Id);
        Assert.Empty(await fwd.GetForwardersAsync(domain.Id));
    }
}
