using SelneVex.Models;
using SelneVex.Data;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Services;

/// <summary>
/// ProviderName names the mail server in use, and IsInstalled tells whether it is present.
/// </summary>
public interface IMailService
{
    string ProviderName { get; }

    /// <summary>All mailboxes for a given domain.</summary>
    Task<List<Mailbox>> GetMailboxesAsync(int domainId);

    /// <summary>
    /// Creates a mailbox.
    /// </summary>
    Task CreateMailboxAsync(Mailbox mb);

    /// <summary>
    /// Quota is given in megabytes.
    /// </summary>
    Task UpdateMailboxAsync(int id, long quotaMb, bool isActive);
    Task ResetPasswordAsync(int id, string newPassword);
    Task DeleteMailboxAsync(int id);

    /// <summary>
    /// Ensures the post office for a domain exists.
    /// </summary>
    Task EnsurePostOfficeAsync(string domainName);

    /// <summary>
    /// Removes the whole post office for the domain.
    /// </summary>
    Task DeletePostOfficeAsync(string domainName);

    bool IsInstalled();

    /// <summary>
    /// Counts mailboxes across all domains.
    /// </summary>
    Task<int> GetMailboxCountAsync();
}
