/*
 * Writes audit events and reads them back, using a fresh database context from the factory for
 * each call and disposing it when the call ends. Before a message is stored, any secret-looking
 * `name=value` pair has its value masked. The user id and correlation id fall back to the
 * current-user service when the caller passes null. Reads return events newest first, either as a
 * fixed-size recent list or as filtered pages with a total count.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

public class EventLogService : IEventLogService
{
    private readonly IDbContextFactory<AppDbContext> _dbf;
    private readonly ICurrentUserService _currentUser;

    public EventLogService(IDbContextFactory<AppDbContext> dbf, ICurrentUserService currentUser)
    {
        _dbf = dbf;
        _currentUser = currentUser;
    }

    // Patterns that may slip through and must be redacted before storage
    private static readonly System.Text.RegularExpressions.Regex _secretPattern =
        new(@"(password|pwd|secret|token|key|apikey)\s*=\s*[^\s&;,""']+",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Enum.TryParse matches names case-insensitively, so "firewall" selects EventSource.Firewall,
    /// and it also accepts numeric strings; a name such as "Foo" is logged under EventSource.System
    /// instead of throwing.
    /// </summary>
    public Task LogAsync(string source, EventType eventType, string message, string? userId = null,
                         string? correlationId = null)
    {
        // Parse the source name; unknown values fall back to System
        if (Enum.TryParse<EventSource>(source, ignoreCase: true, out var parsed))
            return LogAsync(parsed, eventType, message, userId, correlationId);

        return LogAsync(EventSource.System, eventType, message, userId, correlationId);
    }

    public async Task LogAsync(EventSource source, EventType eventType, string message, string? userId = null,
                               string? correlationId = null)
    {
        // Keeps the name and '=' and masks only the value, which runs up to whitespace, &, ;,
        // comma or a quote: "token=abc123&x=1" becomes "token=[REDACTED]&x=1". There is no word
        // boundary, so "monkey=5" also becomes "monkey=[REDACTED]".
        var redacted = _secretPattern.Replace(message, m =>
        {
            var idx = m.Value.IndexOf('=');
            return idx >= 0 ? m.Value[..(idx + 1)] + "[REDACTED]" : m.Value;
        });

        var log = new EventLog
        {
            Source        = source,
            EventType     = eventType,
            Message       = redacted,
            UserId        = userId ?? _currentUser.UserId,
            IpAddress     = _currentUser.IpAddress,
            CorrelationId = correlationId ?? _currentUser.CorrelationId,
            Timestamp     = DateTime.UtcNow
        };

        await using var _db = _dbf.CreateDbContext();
        _db.EventLogs.Add(log);
        await _db.SaveChangesAsync();
    }

    public async Task<List<EventLog>> GetRecentAsync(int count = 50)
    {
        await using var _db = _dbf.CreateDbContext();
        // Newest first; with the default count of 50, at most 50 rows come back.
        return await _db.EventLogs
            .OrderByDescending(e => e.Timestamp)
            .Take(count)
            .ToListAsync();
    }

    public async Task<(List<EventLog> Items, int TotalCount)> GetPagedAsync(
        EventType? filterType, EventSource? filterSource,
        DateTime? from, DateTime? to, int page, int pageSize)
    {
        await using var _db = _dbf.CreateDbContext();
        var q = _db.EventLogs.AsQueryable();
        // Each filter is added only when it has a value, so with all four null every event
        // matches; both timestamp bounds are inclusive.
        if (filterType.HasValue)   q = q.Where(e => e.EventType == filterType.Value);
        if (filterSource.HasValue) q = q.Where(e => e.Source == filterSource.Value);
        if (from.HasValue)         q = q.Where(e => e.Timestamp >= from.Value);
        if (to.HasValue)           q = q.Where(e => e.Timestamp <= to.Value);

        // Counts the filtered rows before paging, so TotalCount is the full match count and not
        // the page length.
        var total = await q.CountAsync();
        // Pages are 1-based: page 3 with pageSize 20 skips 40 rows and takes the next 20.
        var items = await q.OrderByDescending(e => e.Timestamp)
                           .Skip((page - 1) * pageSize).Take(pageSize)
                           .ToListAsync();
        return (items, total);
    }
}
