namespace SelneVex.Models;

/// <summary>
/// Enumerates all features that can be gated behind a license tier.
/// </summary>
public enum Feature
{
    /// <summary>
    /// Implicit values in declaration order. The group comments are layout only, so only members
    /// appended at the end keep existing numbers.
    /// </summary>
    DomainManagement,
    DatabaseManagement,
    EmailAccounts,
    DnsManager,
    SslCertificates,
    Firewall,
    BackupManager,

    // App types
    PhpHosting,
    DotNetHosting,
    DotNetCoreHosting,
    NodeJsHosting,
    PythonHosting,

    // Modules
    CronJobs,
    UserManagement,
    HostingPlans,
    FtpManager,
    EmailForwarders,
    BandwidthMonitor,
    WebStatistics,
    RedirectsManager,
    GitDeployer,
    SslAutoRenew,
    DbWebAccess,
    Notifications,
    SecurityCenter,
}
