/*
 * Keeps email forwarders in the database and mirrors them to hMailServer through the COM bridge.
 * Reads merge the domain's database rows with the forwarders hMailServer reports. Creates and
 * deletes call hMailServer first and then change the database whatever the bridge did. Bridge
 * errors become warnings in the event log and never block the database step, so the two stores can
 * drift apart.
 */
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

public class HMailServerForwarderService : IMailForwarderService
{
    private readonly AppDbContext _db;
    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;
    private readonly HMailServerComBridge _com;

    public HMailServerForwarderService(
        AppDbContext db,
        IEventLogService eventLog,
        ICurrentUserService currentUser,
        HMailServerComBridge com)
    {
        _db = db;
        _eventLog = eventLog;
        _currentUser = currentUser;
        _com = com;
    }

    /// <summary>
    /// Returns an empty list for an unknown domain id; otherwise the database rows come first,
    /// followed by forwarders that exist only in hMailServer.
    /// </summary>
    public async Task<List<EmailForwarder>> GetForwardersAsync(int domainId)
    {
        var domain = await _db.Domains.FindAsync(domainId);
        if (domain == null)
        {
            return [];
        }

        var dbFwds = await _db.EmailForwarders.Where(f => f.DomainId == domainId).ToListAsync();

        try
        {
            var hmFwds = await _com.ListForwardersAsync(domain.Name);
            // Source addresses are compared ignoring case, so a hMailServer entry that differs
            // only in letter case is not listed twice.
            var dbAddresses = new HashSet<string>(dbFwds.Select(f => f.SourceAddress), StringComparer.OrdinalIgnoreCase);
            foreach (var (source, destination) in hmFwds)
            {
                if (source.EndsWith("@" + domain.Name, StringComparison.OrdinalIgnoreCase) && !dbAddresses.Contains(source))
                {
                    // These entries go only into the returned list, never into the context, so
                    // nothing is saved for them.
                    dbFwds.Add(new EmailForwarder
                    {
                        DomainId = domainId,
                        OwnerId = "system",
                        SourceAddress = source,
                        DestinationAddress = destination,
                        IsActive = true,
                        CreatedAt = DateTime.UtcNow
                    });
                }
            }
        }
        catch (Exception ex)
        {
            await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
                $"hMailServer forwarder read failed: {ex.Message}. Showing DB records only.");
        }

        return dbFwds;
    }

    public async Task CreateForwarderAsync(EmailForwarder fwd)
    {
        if (string.IsNullOrEmpty(fwd.OwnerId))
        {
            // An OwnerId supplied by the caller is kept; otherwise the current user, or else
            // "system", owns the forwarder.
            fwd.OwnerId = _currentUser.UserId ?? "system";
        }

        var domain = await _db.Domains.FindAsync(fwd.DomainId);
        // Stays false when the domain id is unknown or the bridge throws, which appends the "DB
        // only" note to the log message.
        bool hmSuccess = false;

        if (domain != null)
        {
            try
            {
                await _com.AddForwarderAsync(domain.Name, fwd.SourceAddress, fwd.DestinationAddress);
                hmSuccess = true;
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
                    $"hMailServer forwarder create failed: {ex.Message}. Saving to DB only.");
            }
        }

        _db.EmailForwarders.Add(fwd);
        await _db.SaveChangesAsync();
        await _eventLog.LogAsync(EventSource.Email, EventType.Info,
            $"Email forwarder created: {fwd.SourceAddress} -> {fwd.DestinationAddress}{(hmSuccess ? "" : " (DB only - hMailServer not available)")}",
            _currentUser.UserId);
    }

    public async Task DeleteForwarderAsync(int id)
    {
        // The domain is loaded eagerly because hMailServer needs its name to find the forwarder.
        var fwd = await _db.EmailForwarders.Include(f => f.Domain).FirstOrDefaultAsync(f => f.Id == id);
        if (fwd == null)
        {
            return;
        }

        if (fwd.Domain != null)
        {
            try
            {
                await _com.RemoveForwarderAsync(fwd.Domain.Name, fwd.SourceAddress);
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
                    $"hMailServer forwarder delete failed: {ex.Message}. Removing from DB only.");
            }
        }

        _db.EmailForwarders.Remove(fwd);
        await _db.SaveChangesAsync();
        await _eventLog.LogAsync(EventSource.Email, EventType.Info,
            $"Email forwarder deleted: {fwd.SourceAddress} -> {fwd.DestinationAddress}",
            _currentUser.UserId);
    }
}
