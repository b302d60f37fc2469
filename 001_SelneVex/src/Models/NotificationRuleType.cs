/*
 * Notification rule kinds numbered from 1, so the default zero matches no member.
 */
namespace SelneVex.Models;

public enum NotificationRuleType
{
    SslExpiry       = 1,
    DiskUsage       = 2,
    BandwidthUsage  = 3,
    ServiceDown     = 4,
    BackupFailure   = 5,
    AppPoolCrash    = 6
}
