/*
 * Runs the daily security routine: expires stale sessions, sends the summary notification, then
 * logs completion. Steps run in turn, so an exception skips the rest, including the completion
 * entry.
 */
using SelneVex.Services;
using SelneVex.Models;

namespace SelneVex.Jobs;

public class SecuritySummaryJob
{
    private readonly INotificationService _notifications;
    private readonly IEventLogService _eventLog;
    private readonly SessionTrackingService _sessions;

    public SecuritySummaryJob(INotificationService notifications, IEventLogService eventLog, SessionTrackingService sessions)
    {
        _notifications = notifications;
        _eventLog = eventLog;
        _sessions = sessions;
    }

    public async Task ExecuteAsync()
    {
        var expired = await _sessions.ExpireStaleSessionsAsync();
        // A count of zero writes no log entry.
        if (expired > 0)
            await _eventLog.LogAsync(EventSource.Security, EventType.Info, $"Expired {expired} stale login session(s).");
        await _notifications.SendDailySecuritySummaryAsync();
        await _eventLog.LogAsync(EventSource.Security, EventType.Info, "Daily security summary job completed.");
    }
}
