/*
 * Holds a domain's settings and its IIS link. ParentDomainId and ParentDomain point a subdomain at
 * its parent, and Subdomains holds the reverse side of that link. The collections list the FTP
 * accounts, mailboxes, backup jobs, cron jobs and redirects that belong to the domain.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SelneVex.Models;

/// <summary>
/// A hosted domain or subdomain with its IIS site and owned resources.
/// </summary>
public class Domain
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string OwnerId { get; set; } = string.Empty;
    public string? ResellerId { get; set; }
    public string DocumentRoot { get; set; } = string.Empty;
    public AppType AppType { get; set; }
    public string? RuntimeVersion { get; set; }
    public string? PhpVersion { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>IIS site id; 0 when not yet linked to a site.</summary>
    public int IisSiteId { get; set; }
    public string? IisSiteName { get; set; }
    public string? SslCertificateThumbprint { get; set; }
    public int DnsRecordCount { get; set; }

    public bool IsSubdomain { get; set; }
    public int? ParentDomainId { get; set; }
    public Domain? ParentDomain { get; set; }

    /// <summary>
    /// The attribute tells EF Core that Subdomains is the other side of ParentDomain, so both
    /// self-references form one relationship instead of two.
    /// </summary>
    [InverseProperty(nameof(ParentDomain))]
    public ICollection<Domain> Subdomains { get; set; } = new List<Domain>();
    /// <summary>
    /// Each collection starts as an empty list, so a new Domain never has a null collection.
    /// </summary>
    public ICollection<FtpAccount> FtpAccounts { get; set; } = new List<FtpAccount>();
    public ICollection<Mailbox> Mailboxes { get; set; } = new List<Mailbox>();
    public ICollection<BackupJob> BackupJobs { get; set; } = new List<BackupJob>();
    public ICollection<CronJob> CronJobs { get; set; } = new List<CronJob>();
    public ICollection<RedirectRule> RedirectRules { get; set; } = new List<RedirectRule>();
}
