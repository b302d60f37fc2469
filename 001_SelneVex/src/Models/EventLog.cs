namespace SelneVex.Models;

/// <summary>
/// One panel event; secrets in Message are redacted before it is stored. Timestamps are UTC.
/// </summary>
public class EventLog
{
    public int Id { get; set; }
    public DateTime Timestamp { get; set; }
    public EventSource Source { get; set; }
    public EventType EventType { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public string? IpAddress { get; set; }
    public string? CorrelationId { get; set; }
}
