namespace SelneVex.Models;

/// <summary>
/// One progress report of an install or uninstall.
/// </summary>
public class InstallProgress
{
    /// <summary>0–100.</summary>
    public int Percent { get; set; }
    public string Line { get; set; } = string.Empty;
    public bool IsError { get; set; }
}
