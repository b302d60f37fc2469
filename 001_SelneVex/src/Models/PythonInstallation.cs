namespace SelneVex.Models;

/// <summary>
/// A Python installation found on the server.
/// </summary>
public class PythonInstallation
{
    /// <summary>Version as reported by <c>python --version</c>, e.g. "3.12.4".</summary>
    public string Version { get; set; } = string.Empty;
    public string ExePath { get; set; } = string.Empty;
}
