namespace SelneVex.Models;

/// <summary>
/// One signed-in panel session, shown and ended from the Security Center.
/// </summary>
public class ActiveSession
{
    public int Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
    public bool MfaPassed { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastActivityAt { get; set; }
}
