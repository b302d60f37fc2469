/*
 * Writes events to the panel's event log and reads them back, either as the most recent entries or
 * as filtered pages.
 */
using SelneVex.Models;
using SelneVex.Data;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Services;

public interface IEventLogService
{
    Task LogAsync(string source, EventType eventType, string message, string? userId = null, string? correlationId = null);
    /// <summary>
    /// This overload takes an EventSource enum value instead of a free-text source string.
    /// </summary>
    Task LogAsync(EventSource source, EventType eventType, string message, string? userId = null, string? correlationId = null);
    Task<List<EventLog>> GetRecentAsync(int count = 50);
    /// <summary>
    /// Every filter is nullable, so any of them can be left out. The total count comes back with
    /// the items for paging.
    /// </summary>
    Task<(List<EventLog> Items, int TotalCount)> GetPagedAsync(
        EventType? filterType, EventSource? filterSource,
        DateTime? from, DateTime? to, int page, int pageSize);
}
