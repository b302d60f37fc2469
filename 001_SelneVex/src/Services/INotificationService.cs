/*
 * Sends alerts and a daily security summary, manages notification channels, and reads recent
 * notification logs.
 */
using SelneVex.Models;
using SelneVex.Data;
using Microsoft.EntityFrameworkCore;


namespace SelneVex.Services;

public interface INotificationService
{
    Task SendAlertAsync(string subject, string message);
    Task CheckAndSendAlertsAsync();
    Task SendDailySecuritySummaryAsync();

    Task<List<NotificationChannel>> GetChannelsAsync();
    Task<List<NotificationLog>> GetRecentLogsAsync(int count);
    Task CreateChannelAsync(NotificationChannel channel);
    Task DeleteChannelAsync(int id);
}
