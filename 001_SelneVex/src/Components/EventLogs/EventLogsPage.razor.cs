/*
 * Shows event logs in a server-paged MudTable, open only to the Admin and Reseller roles.
 * ServerReload is the table's data callback: it passes the type, source and date filters to the
 * event log service, then looks up the users of the returned rows so ResolveUser can show an email
 * or user name. The user cache lives as long as the component, so each id is fetched once.
 * LoadLogs makes the table run ServerReload again.
 */
using SelneVex.Models;
using SelneVex.Services;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;

namespace SelneVex.Components.EventLogs;

[Authorize(Roles = "Admin,Reseller")]
[Route("/eventlogs")]
public partial class EventLogsPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private UserManager<AppUser> UserManager { get; set; } = default!;
    [Inject] private IEventLogService EventLogService { get; set; } = default!;

    /// <summary>
    /// Maps a user id to display text; filled only by CacheUsersAsync.
    /// </summary>
    private readonly Dictionary<string, string> _userCache = new();

    private string ResolveUser(string userId)
    {
        if (string.IsNullOrEmpty(userId)) return "-";
        if (_userCache.TryGetValue(userId, out var name)) return name;
        // Uncached ids show their first eight characters plus an ellipsis, so "abcdef123456"
        // becomes "abcdef12…".
        return userId[..Math.Min(8, userId.Length)] + "…";
    }

    private async Task CacheUsersAsync(IEnumerable<EventLog> items)
    {
        foreach (var uid in items.Select(i => i.UserId).Where(u => !string.IsNullOrEmpty(u)).Distinct())
        {
            if (!_userCache.ContainsKey(uid))
            {
                var u = await UserManager.FindByIdAsync(uid);
                // Falls back from email to user name to the raw id, so an unknown id is cached too
                // and not queried again.
                _userCache[uid] = u?.Email ?? u?.UserName ?? uid;
            }
        }
    }

    private MudTable<EventLog>? _table;
    private EventType? _filterType;
    private EventSource? _filterSource;
    private DateTime? _filterFrom;
    private DateTime? _filterTo;

    private async Task<TableData<EventLog>> ServerReload(TableState state, CancellationToken ct)
    {
        try
        {
            // The picker gives the To day at midnight; the filter takes in that whole day.
            var (items, total) = await EventLogService.GetPagedAsync(
                _filterType, _filterSource, _filterFrom, _filterTo?.Date.AddDays(1).AddTicks(-1), state.Page + 1, state.PageSize);
            await CacheUsersAsync(items);
            return new TableData<EventLog> { Items = items, TotalItems = total };
        }
        catch (Exception ex)
        {
            // Any failure shows an empty table instead of throwing.
            Snackbar.Add("Error loading logs: " + ex.Message, Severity.Error);
            return new TableData<EventLog> { Items = [], TotalItems = 0 };
        }
    }

    private async Task LoadLogs()
    {
        // Stays null until rendering binds the table reference.
        if (_table != null) await _table.ReloadServerData();
    }

    private Color GetTypeColor(EventType t) => t switch
    {
        EventType.Warning => Color.Warning,
        EventType.Error => Color.Error,
        _ => Color.Default
    };
}
