namespace SelneVex.Models;

/// <summary>
/// HTTP DDoS protection thresholds, stored as JSON by DdosProtectionService.
/// </summary>
public class DdosSettings
{
    public bool Enabled { get; set; } = true;
    public int RequestsPerWindow { get; set; } = 300;
    public int WindowSeconds { get; set; } = 10;
    public int ConcurrentConnLimit { get; set; } = 100;
    /// <summary>Share of 4xx responses (0.1–1.0) above which a window counts as a breach.</summary>
    public double Error4xxRatioThreshold { get; set; } = 0.8;
    public int ThrottleStatusCode { get; set; } = 429;
    public int ThrottleRetryAfterSeconds { get; set; } = 30;
    /// <summary>Block on the first breach instead of throttling first.</summary>
    public bool BlockImmediately { get; set; }
    public int FirewallBlockAfterOffenses { get; set; } = 3;
    public int BlockMinutes { get; set; } = 60;
    /// <summary>IPs or CIDR ranges never throttled or blocked.</summary>
    public List<string> Whitelist { get; set; } = new();
}
