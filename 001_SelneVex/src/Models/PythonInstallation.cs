namespace SelneVex.Models;

/// <summary>
/// A Python installation found on the server.
/// </summary>
public class PythonInstallation
{
}
