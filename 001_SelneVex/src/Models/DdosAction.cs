namespace SelneVex.Models;

/// <summary>
/// Determines the action to take when a DDOS threat level is triggered.
/// </summary>
public enum DdosAction
{
    /// <summary>
    /// Explicit numbers keep each value fixed if members are reordered.
    /// </summary>
    Allow    = 0,
    Throttle = 1,
    Block    = 2,
}
