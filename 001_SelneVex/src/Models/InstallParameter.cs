namespace SelneVex.Models;

/// <summary>
/// A value the admin enters before installing (port, password, path, ...).
/// </summary>
public class InstallParameter
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public InstallParamType Type { get; set; }
    public bool Required { get; set; }
    public string? HelperText { get; set; }
}
