/*
 * Manages per-domain FTP accounts and the shared FTP site they depend on.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.Administration;
using SelneVex.Models;
using SelneVex.Data;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Services;

public interface IFtpService
{
    Task<List<FtpAccount>> GetAccountsAsync(int domainId);
    /// <summary>
    /// The plain-text password is passed apart from the FtpAccount object.
    /// </summary>
    Task CreateAccountAsync(FtpAccount account, string plainPassword);
    Task DeleteAccountAsync(int id);
    /// <summary>
    /// Takes no password from the caller and returns a string.
    /// </summary>
    Task<string> ResetPasswordAsync(int id);
    Task EnsureFtpSiteAsync();

    /// <summary>
    /// Re-applies NTFS access for an existing FTP account.
    /// </summary>
    Task RepairAccountPermissionsAsync(int accountId);
}
