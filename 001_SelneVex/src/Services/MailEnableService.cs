using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Mailbox provider that keeps panel database records as the source of truth and mirrors each
/// change to MailEnable. Mail server failures are logged and never stop the database write.
/// Quotas are MB here and in the database, KB at the MailEnable bridge.
/// </summary>
public class MailEnableService : IMailService
{
    private readonly AppDbContext _db;
    private readonly IEventLogService _eventLog;
    private readonly EncryptionService _encryption;
    private readonly ICurrentUserService _currentUser;
    private readonly MailEnableComBridge _com;

    public MailEnableService(
        AppDbContext db,
        IEventLogService eventLog,
        EncryptionService encryption,
        ICurrentUserService currentUser,
        MailEnableComBridge com)
    {
        _db = db;
        _eventLog = eventLog;
        _encryption = encryption;
        _currentUser = currentUser;
        _com = com;
    }

    public string ProviderName => "MailEnable";

    /// <summary>
    /// Returns the domain's mailboxes after two-way reconciliation: database entries missing from
    /// MailEnable are recreated there, and MailEnable users missing from the database are
    /// imported. An unknown domain yields an empty list.
    /// </summary>
    public async Task<List<Mailbox>> GetMailboxesAsync(int domainId)
    {
        var domain = await _db.Domains.FindAsync(domainId);
        if (domain == null)
        {
            return [];
        }

        var dbMailboxes = await _db.Mailboxes.Where(m => m.DomainId == domainId).ToListAsync();

        try
        {
            // Any failure from listing or saving lands in the outer catch, so the caller still
            // gets the database rows loaded above.
            var meUsers = await _com.ListMailboxesAsync(domain.Name);
            var meSet = new HashSet<string>(meUsers, StringComparer.OrdinalIgnoreCase);

            // Only persisted rows (Id above zero) are repaired. Each repair has its own catch, so
            // one bad mailbox does not stop the others.
            foreach (var mb in dbMailboxes.Where(m => m.Id > 0))
            {
                var localPart = mb.Address.Split('@')[0].ToLowerInvariant();
                if (!meSet.Contains(localPart))
                {
                    try
                    {
                        // The stored password is decrypted so MailEnable can be given the same
                        // credential the panel holds.
                        var password = _encryption.Decrypt(mb.PasswordEncrypted);
                        await _com.CreateMailboxAsync(domain.Name, localPart, mb.Address, password, mb.QuotaMb * 1024);
                        await _eventLog.LogAsync(EventSource.Email, EventType.Info,
                            $"Auto-repaired MailEnable mailbox: {mb.Address}");
                    }
                    catch (Exception repairEx)
                    {
                        await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
                            $"Auto-repair failed for {mb.Address}: {repairEx.Message}");
                    }
                }
            }

            // The set is built from the database rows before imports run, so a MailEnable name
            // listed twice would be added twice.
            var dbSet = new HashSet<string>(dbMailboxes.Select(m => m.Address.Split('@')[0].ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
            foreach (var user in meUsers.Where(u => !dbSet.Contains(u.ToLowerInvariant())))
            {
                // The imported mailbox gets a random encrypted password and quota 0 because the
                // real MailEnable password is not read back.
                var newMb = new Mailbox
                {
                    DomainId = domainId,
                    Address = user.ToLowerInvariant() + "@" + domain.Name,
                    PasswordEncrypted = _encryption.Encrypt(Guid.NewGuid().ToString("N")),
                    QuotaMb = 0,
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow,
                    OwnerId = _currentUser.UserId ?? "system"
                };
                _db.Mailboxes.Add(newMb);
                // Adding the new row to the returned list lets the caller see it now. Its Id is
                // only filled once the save below succeeds.
                dbMailboxes.Add(newMb);
                await _eventLog.LogAsync(EventSource.Email, EventType.Info,
                    $"Mailbox imported from MailEnable: {newMb.Address}", _currentUser.UserId);
            }

            // The save is skipped when nothing was imported, so a plain read causes no database
            // write.
            if (_db.ChangeTracker.HasChanges())
            {
                await _db.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
                $"MailEnable mailbox sync failed: {ex.Message}. Showing DB records only.");
        }

        return dbMailboxes;
    }

    /// <summary>
    /// Expects PasswordEncrypted to hold the plain password on entry. It is encrypted here before
    /// saving.
    /// </summary>
    public async Task CreateMailboxAsync(Mailbox mb)
    {
        // Validate the address is not already in use before persisting anything.
        var addressLower = mb.Address.Trim().ToLowerInvariant();
        // The duplicate check is case-insensitive and limited to the same domain.
        var addressExists = await _db.Mailboxes.AnyAsync(m =>
            m.DomainId == mb.DomainId && m.Address.ToLower() == addressLower);

        if (addressExists)
        {
            throw new InvalidOperationException($"A mailbox with address '{mb.Address}' already exists.");
        }

        // Normalize before we save to DB or provision so MailEnable and the panel agree.
        mb.Address = addressLower;
        // The plain value is kept for MailEnable, which needs the unencrypted password.
        var plainPassword = mb.PasswordEncrypted;
        mb.PasswordEncrypted = _encryption.Encrypt(plainPassword);

        if (string.IsNullOrEmpty(mb.OwnerId))
        {
            mb.OwnerId = _currentUser.UserId ?? "system";
        }

        var domain = await _db.Domains.FindAsync(mb.DomainId);
        bool meSuccess = false;

        // With no matching domain, provisioning is skipped and the mailbox is saved to the
        // database only.
        if (domain != null)
        {
            try
            {
                await _com.CreateMailboxAsync(domain.Name, mb.Address.Split('@')[0], mb.Address, plainPassword, mb.QuotaMb * 1024);
                meSuccess = true;
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
                    $"MailEnable mailbox create failed: {ex.Message}. Saving to DB only.");
            }
        }

        // The database row is saved even when MailEnable provisioning failed. The log message
        // marks that case as DB only.
        _db.Mailboxes.Add(mb);
        await _db.SaveChangesAsync();
        await _eventLog.LogAsync(EventSource.Email, EventType.Info,
            $"Mailbox created: {mb.Address}{(meSuccess ? "" : " (DB only - MailEnable not available)")}",
            _currentUser.UserId);
    }

    /// <summary>
    /// Throws when the id is unknown. The database values are set before the MailEnable call, so
    /// they are saved whether or not that call succeeds.
    /// </summary>
    public async Task UpdateMailboxAsync(int id, long quotaMb, bool isActive)
    {
        var mb = await _db.Mailboxes.Include(m => m.Domain).FirstOrDefaultAsync(m => m.Id == id);
        if (mb == null)
        {
            throw new InvalidOperationException("Mailbox not found.");
        }

        mb.QuotaMb = quotaMb;
        mb.IsActive = isActive;

        if (mb.Domain != null)
        {
            try
            {
                await _com.UpdateMailboxAsync(mb.Domain.Name, mb.Address.Split('@')[0], mb.Address, quotaMb * 1024, isActive);
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
                    $"MailEnable mailbox update failed: {ex.Message}. Updated DB only.");
            }
        }

        await _db.SaveChangesAsync();
        await _eventLog.LogAsync(EventSource.Email, EventType.Info, $"Mailbox updated: {mb.Address} quota={quotaMb}MB active={isActive}", _currentUser.UserId);
    }

    public async Task ResetPasswordAsync(int id, string newPassword)
    {
        var mb = await _db.Mailboxes.Include(m => m.Domain).FirstOrDefaultAsync(m => m.Id == id);
        if (mb == null)
        {
            throw new InvalidOperationException("Mailbox not found.");
        }

        // The new password is encrypted into the database even if MailEnable rejects it, so the
        // two can disagree after a failed reset.
        mb.PasswordEncrypted = _encryption.Encrypt(newPassword);

        if (mb.Domain != null)
        {
            try
            {
                await _com.ResetLoginPasswordAsync(mb.Domain.Name, mb.Address, newPassword);
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
                    $"MailEnable password reset failed for {mb.Address}: {ex.Message}");
            }
        }

        await _db.SaveChangesAsync();
        await _eventLog.LogAsync(EventSource.Email, EventType.Info, $"Mailbox password reset: {mb.Address}", _currentUser.UserId);
    }

    /// <summary>
    /// An unknown id is ignored. The database row is removed even when MailEnable deletion fails.
    /// </summary>
    public async Task DeleteMailboxAsync(int id)
    {
        var mb = await _db.Mailboxes.Include(m => m.Domain).FirstOrDefaultAsync(m => m.Id == id);
        if (mb == null)
        {
            return;
        }

        if (mb.Domain != null)
        {
            try
            {
                await _com.DeleteMailboxAsync(mb.Domain.Name, mb.Address.Split('@')[0], mb.Address);
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
                    $"MailEnable mailbox delete failed: {ex.Message}. Removing from DB only.");
            }
        }

        _db.Mailboxes.Remove(mb);
        await _db.SaveChangesAsync();
        await _eventLog.LogAsync(EventSource.Email, EventType.Info, $"Mailbox deleted: {mb.Address}", _currentUser.UserId);
    }

    public async Task<int> GetMailboxCountAsync()
    {
        var count = await _db.Mailboxes.CountAsync();
        return count;
    }

    /// <summary>
    /// Failures are only logged, so the caller cannot tell whether the MailEnable post office now
    /// exists.
    /// </summary>
    public async Task EnsurePostOfficeAsync(string domainName)
    {
        try
        {
            await _com.EnsurePostOfficeAsync(domainName);
        }
        catch (Exception ex)
        {
            await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
                $"MailEnable post office setup failed for {domainName}: {ex.Message}");
        }
    }

    public async Task DeletePostOfficeAsync(string domainName)
    {
        try
        {
            await _com.DeletePostOfficeAsync(domainName);
            await _eventLog.LogAsync(EventSource.Email, EventType.Info, $"MailEnable post office deleted for {domainName}.");
        }
        catch (Exception ex)
        {
            await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
                $"MailEnable post office deletion failed for {domainName}: {ex.Message}");
        }
    }

    public bool IsInstalled() => _com.IsAvailable();
}
