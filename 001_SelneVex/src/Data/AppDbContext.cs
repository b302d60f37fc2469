using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Data;

/// <summary>
/// Identity tables come from the base context; the sets below cover the hosting records. The
/// current-user service is optional, so this context can be built where no such service is
/// registered, for example by design-time tooling.
/// </summary>
public class AppDbContext : IdentityDbContext<AppUser>
{
    private readonly ICurrentUserService? _currentUser;

    /// <summary>
    /// The current-user service defaults to null when not supplied, so any code that reads it here
    /// must handle its absence.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options, ICurrentUserService? currentUser = null) : base(options) { _currentUser = currentUser; }

    /// <summary>
    /// Each set is an expression-bodied property calling Set&lt;T&gt;(). It returns the context's
    /// set for that entity type rather than storing a field. The entity types must still be part of
    /// the model, either by being listed here or by being configured elsewhere, so that queries
    /// against them work.
    /// </summary>
    public DbSet<ResellerQuota> ResellerQuotas => Set<ResellerQuota>();
    public DbSet<HostingPlan> HostingPlans => Set<HostingPlan>();
    public DbSet<Domain> Domains => Set<Domain>();
    public DbSet<Mailbox> Mailboxes => Set<Mailbox>();
    public DbSet<EmailForwarder> EmailForwarders => Set<EmailForwarder>();
    public DbSet<EmailAlias> EmailAliases => Set<EmailAlias>();
    public DbSet<Autoresponder> Autoresponders => Set<Autoresponder>();
    public DbSet<FtpAccount> FtpAccounts => Set<FtpAccount>();
    public DbSet<SslCertificate> SslCertificates => Set<SslCertificate>();
    public DbSet<DnsZone> DnsZones => Set<DnsZone>();
    public DbSet<DnsRecord> DnsRecords => Set<DnsRecord>();
    public DbSet<DnsTemplate> DnsTemplates => Set<DnsTemplate>();
    public DbSet<DnsTemplateRecord> DnsTemplateRecords => Set<DnsTemplateRecord>();
    public DbSet<FirewallRule> FirewallRules => Set<FirewallRule>();
    public DbSet<BackupJob> BackupJobs => Set<BackupJob>();
    public DbSet<BackupHistory> BackupHistories => Set<BackupHistory>();
    public DbSet<CronJob> CronJobs => Set<CronJob>();
    public DbSet<GitDeployConfig> GitDeployConfigs => Set<GitDeployConfig>();
    public DbSet<DeployLog> DeployLogs => Set<DeployLog>();
    public DbSet<HostingEngineConfig> HostingEngineConfigs => Set<HostingEngineConfig>();
    public DbSet<RedirectRule> RedirectRules => Set<RedirectRule>();
    public DbSet<UsageSnapshot> UsageSnapshots => Set<UsageSnapshot>();
    public DbSet<NotificationRule> NotificationRules => Set<NotificationRule>();
    public DbSet<NotificationChannel> NotificationChannels => Set<NotificationChannel>();
    public DbSet<NotificationLog> NotificationLogs => Set<NotificationLog>();
    public DbSet<EventLog> EventLogs => Set<EventLog>();
    public DbSet<BlockedIp> BlockedIps => Set<BlockedIp>();
    public DbSet<ActiveSession> ActiveSessions => Set<ActiveSession>();
    public DbSet<DomainAccess> DomainAccesses => Set<DomainAccess>();
    public DbSet<HostedDatabase> HostedDatabases => Set<HostedDatabase>();
    public DbSet<HostedDatabaseUser> HostedDatabaseUsers => Set<HostedDatabaseUser>();
    public DbSet<MailSslCert> MailSslCerts => Set<MailSslCert>();
    public DbSet<DomainAlias> DomainAliases => Set<DomainAlias>();

    // Tenant scope read by the query filters below, per query and per context instance. With no
    // current-user service or no user set yet (seeder, tools), with the system context of
    // background jobs, and for Admin, every row is visible.
    private bool ScopeAll => _currentUser?.Role is null or "" or "Admin";
    private string? ScopeUserId => _currentUser?.UserId;

    /// <summary>
    /// Owner filters on the hosting records the services list without an owner condition of their
    /// own (Identity's tables are left unfiltered). Everyone else sees rows they own (OwnerId),
    /// resell (ResellerId) or, for domains, hold a DomainAccess grant on, as
    /// ResourceOwnershipService checks. Cross-tenant checks bypass them (IgnoreQueryFilters, raw SQL).
    /// </summary>
    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        builder.Entity<Domain>().HasQueryFilter(d => ScopeAll || d.OwnerId == ScopeUserId || d.ResellerId == ScopeUserId
            || Set<DomainAccess>().Any(a => a.DomainId == d.Id && a.UserId == ScopeUserId));
        builder.Entity<HostedDatabase>().HasQueryFilter(h => ScopeAll || h.OwnerId == ScopeUserId || h.ResellerId == ScopeUserId);
        builder.Entity<HostedDatabaseUser>().HasQueryFilter(u => ScopeAll || u.OwnerId == ScopeUserId || u.ResellerId == ScopeUserId);
        builder.Entity<BackupJob>().HasQueryFilter(j => ScopeAll || j.OwnerId == ScopeUserId);
    }
}
