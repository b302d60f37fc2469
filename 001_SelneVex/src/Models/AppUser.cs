using Microsoft.AspNetCore.Identity;

namespace SelneVex.Models;

/// <summary>
/// A panel account (Identity user) with its profile, status, MFA and ownership fields.
/// </summary>
public class AppUser : IdentityUser
{
    public string? FullName { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastLoginAt { get; set; }

    /// <summary>Comma-separated source IPs allowed to sign in; empty allows any.</summary>
    public string? AllowedIPs { get; set; }

    public bool MfaEnabled { get; set; }
    public string? MfaSecretEncrypted { get; set; }
    public string? MfaBackupCodesJson { get; set; }

    public string? ResellerId { get; set; }
    public string? ParentClientId { get; set; }
    public int? HostingPlanId { get; set; }

    /// <summary>Sequential client number used in database name prefixes; 0 means not yet assigned.</summary>
    public int ClientNumber { get; set; }
}
