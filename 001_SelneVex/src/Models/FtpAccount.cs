/*
 * Stores an FTP login tied to a domain by DomainId, with a home directory, read and write flags
 * and an active switch; the password is held only in PasswordEncrypted.
 */
namespace SelneVex.Models;

/// <summary>
/// An FTP login scoped to a domain's directory.
/// </summary>
public class FtpAccount
{
    public int Id { get; set; }
    public int DomainId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string PasswordEncrypted { get; set; } = string.Empty;
    public string HomeDirectory { get; set; } = string.Empty;
    public bool CanRead { get; set; }
    public bool CanWrite { get; set; }
    public bool IsActive { get; set; }
    public string OwnerId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}
