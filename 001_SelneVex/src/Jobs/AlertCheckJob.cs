/*
 * Runs the scheduled alert check by switching the current-user service to its system context and
 * then asking the notification service to check and send alerts.
 */
using SelneVex.Services;

namespace SelneVex.Jobs;

public class AlertCheckJob
{
    private readonly INotificationService _notifications;
    private readonly ICurrentUserService  _currentUser;

    public AlertCheckJob(INotificationService notifications, ICurrentUserService currentUser)
    {
        _notifications = notifications;
        _currentUser   = currentUser;
    }

    public async Task ExecuteAsync()
    {
        _currentUser.SetSystemContext();
        await _notifications.CheckAndSendAlertsAsync();
    }
}
