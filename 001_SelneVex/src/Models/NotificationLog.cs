namespace SelneVex.Models;

/// <summary>
/// One send attempt to a channel; Message is stored as "[subject] message".
/// </summary>
public class NotificationLog
{
    public int Id { get; set; }
    public string? Message { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
    public DateTime SentAt { get; set; }
}
