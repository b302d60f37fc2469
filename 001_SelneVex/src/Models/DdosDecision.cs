namespace SelneVex.Models;

/// <summary>
/// What to do with one request: allow, throttle (with Retry-After seconds) or block.
/// </summary>
public sealed record DdosDecision(DdosAction Action, int RetryAfterSeconds, string Reason)
{
    public static readonly DdosDecision Allow = new(DdosAction.Allow, 0, string.Empty);
}
