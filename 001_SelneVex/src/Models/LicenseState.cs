using System.Text.Json.Serialization;

namespace SelneVex.Models;

/// <summary>
/// Licence state that LicenseService keeps in memory and persists as JSON.
/// </summary>
public class LicenseState
{
    public string Plan { get; set; } = "Trial";
    public bool IsTrial { get; set; }
    public bool IsValid { get; set; }
    public string? LicenseKey { get; set; }
    /// <summary>Machine fingerprint registered with the licence server.</summary>
    public string? ActivationToken { get; set; }
    public int ActivationsCount { get; set; }
    public int ActivationsLimit { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? TrialEndsAt { get; set; }
    public DateTime? LastValidated { get; set; }
    public DateTime? LastOnlineCheck { get; set; }

    // Quotas, recomputed from the plan on every load (-1 = unlimited).
    public int MaxDomains { get; set; }
    public int MaxSubdomains { get; set; }
    public int MaxDatabases { get; set; }
    public int MaxEmailAccounts { get; set; }
    public int MaxFtpUsers { get; set; }
    public int MaxResellers { get; set; }
    public int MaxMachines { get; set; }

    /// <summary>
    /// Whole days until ExpiresAt (or TrialEndsAt), never below 0; -1 when there is no end date.
    /// </summary>
    [JsonIgnore]
    public int DaysRemaining
    {
        get
        {
            var end = ExpiresAt ?? TrialEndsAt;
            if (end is null) return -1;
            return Math.Max(0, (int)Math.Ceiling((end.Value - DateTime.UtcNow).TotalDays));
        }
    }
}
