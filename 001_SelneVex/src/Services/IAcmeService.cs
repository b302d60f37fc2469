using SelneVex.Data;
using SelneVex.Models;
using SelneVex.Services;
using Certes;
using Certes.Acme;
using Certes.Acme.Resource;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Services;

/// <summary>
/// Issues SSL certificates through the ACME protocol.
/// </summary>
public interface IAcmeService
{
    /// <summary>Issues SSL for a primary domain. Uses HTTP-01 or DNS-01 based on challengeType param.</summary>
    Task<AcmeResult> IssueAsync(int domainId, string challengeType);
    /// <summary>Issues SSL for a domain alias.</summary>
    Task<AcmeResult> IssueForAliasAsync(int aliasId, string challengeType);
    /// <summary>Issues SSL for the panel domain.</summary>
    Task<AcmeResult> IssueForPanelAsync();
    /// <summary>Resets the ACME account.</summary>
    Task<bool> ResetAccountAsync();
    /// <summary>Issues SSL for the mail services.</summary>
    Task<bool> IssueForMailAsync(int mailSslCertId);
}
