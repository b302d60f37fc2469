namespace SelneVex.Models;

/// <summary>
/// One tracked IP in the DDoS top-talkers list.
/// </summary>
public class DdosLiveStat
{
    public string IpAddress { get; set; } = string.Empty;
    public int RequestsInWindow { get; set; }
    public int InFlight { get; set; }
    public int Offenses { get; set; }
    /// <summary>"Blocked", "Throttled" or "Normal".</summary>
    public string Status { get; set; } = string.Empty;
    public DateTime LastSeenUtc { get; set; }
}
