/*
 * Event-log sources numbered implicitly, so inserting a member renumbers every later one.
 */
namespace SelneVex.Models;

public enum EventSource
{
    DNS,
    SSL,
    Firewall,
    Backup,
    License,
    Auth,
    Services,
    Domains,
    Databases,
    Email,
    Git,
    Notifications,
    Hosting,
    Security,
    MalwareScan,
    DependencyAudit,
    System,
    Cron,
    FTP,
    SoftwareInstaller,
}
