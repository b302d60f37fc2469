namespace SelneVex.Models;

/// <summary>
/// A Windows service shown on the Services page.
/// </summary>
public class ManagedService
{
    public string ServiceName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>ServiceControllerStatus name, or "Not Installed".</summary>
    public string Status { get; set; } = string.Empty;
    public string StartType { get; set; } = string.Empty;
    public bool RestrictedToAdmin { get; set; }
}
