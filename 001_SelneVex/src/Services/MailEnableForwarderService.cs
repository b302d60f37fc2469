/*
 * Manages email forwarders for a domain, keeping a database table alongside the mail server
 * reached through the bridge object. Reads merge three sources in order: database rows, then
 * per-mailbox redirections, which overwrite the destination and keep-copy of a matching row in
 * memory, then plain forwarders whose source is not already listed. Writes first check whether the
 * source's local part is an existing mailbox, using redirection calls if so and forwarder calls
 * otherwise. A bridge failure is logged as a warning and the database change still goes ahead.
 */
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

public class MailEnableForwarderService : IMailForwarderService
{
    private readonly AppDbContext _db;
    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;
    private readonly MailEnableComBridge _com;

    public MailEnableForwarderService(AppDbContext db, IEventLogService eventLog, ICurrentUserService currentUser,
        MailEnableComBridge com)
    {
        _db = db;
        _eventLog = eventLog;
        _currentUser = currentUser;
        _com = com;
    }

    public async Task<List<EmailForwarder>> GetForwardersAsync(int domainId)
    {
        var domain = await _db.Domains.FindAsync(domainId);
        // An unknown domain id yields an empty list without consulting the bridge.
        if (domain == null) return [];

        var dbFwds = await _db.EmailForwarders.Where(f => f.DomainId == domainId).ToListAsync();
        // Case-insensitive set of sources already listed; the forwarder merge below skips any
        // source in it, and sources of new redirection rows are added so the same address isn't
        // shown twice.
        var dbSrcs = new HashSet<string>(dbFwds.Select(f => f.SourceAddress), StringComparer.OrdinalIgnoreCase);

        // Mailbox-level redirections are stored per mailbox, not in the PostOffice alias tree,
        // so ListForwardersAsync misses them. Surface them as individual rows.
        try
        {
            foreach (var (local, dest, copy) in await _com.ListRedirectionsAsync(domain.Name))
            {
                var src = local + "@" + domain.Name;
                var existing = dbFwds.FirstOrDefault(f => f.SourceAddress.Equals(src, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    // Keep DB routing/keep-copy in sync with MailEnable (OwnerId & id preserved).
                    existing.IsMailboxRedirection = true;
                    existing.KeepCopy = copy;
                    existing.DestinationAddress = dest;
                }
                else
                {
                    // Rows built from the server get owner "system" and are only added to the
                    // returned list, not to the context, so nothing is persisted here.
                    dbFwds.Add(new EmailForwarder
                    {
                        DomainId = domainId, OwnerId = "system",
                        SourceAddress = src, DestinationAddress = dest,
                        IsActive = true, IsMailboxRedirection = true, KeepCopy = copy, CreatedAt = DateTime.UtcNow
                    });
                    dbSrcs.Add(src);
                }
            }
        }
        catch (Exception ex) { await _eventLog.LogAsync(EventSource.Email, EventType.Warning, $"MailEnable redirection read failed: {ex.Message}."); }

        // Merge in MailEnable-only entries.
        try
        {
            var meFwds = await _com.ListForwardersAsync(domain.Name);
            foreach (var (src, dest) in meFwds)
            {
                if (!src.EndsWith("@" + domain.Name, StringComparison.OrdinalIgnoreCase)) continue;
                if (dbSrcs.Contains(src)) continue; // already have a richer DB record for this source

                dbFwds.Add(new EmailForwarder
                {
                    DomainId = domainId, OwnerId = "system",
                    SourceAddress = src, DestinationAddress = dest,
                    IsActive = true, CreatedAt = DateTime.UtcNow
                });
            }
        }
        catch (Exception ex) { await _eventLog.LogAsync(EventSource.Email, EventType.Warning, $"MailEnable forwarder read failed: {ex.Message}. Showing DB records only."); }

        return dbFwds;
    }

    public async Task CreateForwarderAsync(EmailForwarder fwd)
    {
        // Owner falls back to the current user, then to "system", only when none was supplied.
        if (string.IsNullOrEmpty(fwd.OwnerId)) fwd.OwnerId = _currentUser.UserId ?? "system";

        var domain = await _db.Domains.FindAsync(fwd.DomainId);
        // Stays false when the domain is missing or a bridge call throws, which adds the "DB only"
        // note to the log entry.
        var meSuccess = false;
        if (domain != null)
        {
            try
            {
                // Text before the first '@'; a source without '@' uses the whole string.
                var localPart = fwd.SourceAddress.Split('@')[0];
                // If the source is an existing mailbox, the forward is stored as a mailbox
                // redirection (one destination + keep-copy) rather than a PostOffice alias.
                var isMbox = await _com.IsMailboxAsync(domain.Name, localPart);
                if (isMbox)
                {
                    await _com.SetMailboxRedirectionAsync(domain.Name, localPart, fwd.DestinationAddress, fwd.KeepCopy);
                    // Runs right after the redirection is set, matching delete, which calls it
                    // right after clearing one.
                    await _com.EnsureLocalAddressMapAsync(domain.Name, localPart);
                    // Recorded on the entity so reads and the log message treat it as a
                    // redirection.
                    fwd.IsMailboxRedirection = true;
                }
                else
                {
                    await _com.AddForwarderAsync(domain.Name, fwd.SourceAddress, fwd.DestinationAddress);
                }
                meSuccess = true;
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Email, EventType.Warning, $"MailEnable forwarder create failed: {ex.Message}. Saving to DB only.");
            }
        }

        // The row is saved whether or not the server accepted the forwarder.
        _db.EmailForwarders.Add(fwd);
        await _db.SaveChangesAsync();
        await _eventLog.LogAsync(EventSource.Email, EventType.Info,
            $"Email forwarder created: {fwd.SourceAddress} -> {fwd.DestinationAddress}" +
            (fwd.IsMailboxRedirection ? $" (mailbox redirection, keep copy={fwd.KeepCopy})" : "") +
            (meSuccess ? "" : " (DB only - MailEnable not available)"),
            _currentUser.UserId);
    }

    public async Task DeleteForwarderAsync(int id)
    {
        // Domain is loaded with the forwarder because the bridge calls need its name.
        var fwd = await _db.EmailForwarders.Include(f => f.Domain).FirstOrDefaultAsync(f => f.Id == id);
        if (fwd == null) return;

        if (fwd.Domain != null)
        {
            try
            {
                var localPart = fwd.SourceAddress.Split('@')[0];
                // Mailbox-level redirection? Remove it from the mailbox (and clean up the map rows).
                var isMbox = await _com.IsMailboxAsync(fwd.Domain.Name, localPart);
                if (isMbox)
                {
                    await _com.ClearMailboxRedirectionAsync(fwd.Domain.Name, localPart);
                    await _com.EnsureLocalAddressMapAsync(fwd.Domain.Name, localPart);
                }
                else
                {
                    await _com.RemoveForwarderAsync(fwd.Domain.Name, fwd.SourceAddress);
                }
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Email, EventType.Warning, $"MailEnable forwarder delete failed: {ex.Message}. Removing from DB only.");
            }
        }

        // Removal from the database proceeds even when the server call failed.
        _db.EmailForwarders.Remove(fwd);
        await _db.SaveChangesAsync();
        await _eventLog.LogAsync(EventSource.Email, EventType.Info,
            $"Email forwarder deleted: {fwd.SourceAddress} -> {fwd.DestinationAddress}", _currentUser.UserId);
    }
}
