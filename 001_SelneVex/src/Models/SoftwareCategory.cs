namespace SelneVex.Models;

/// <summary>
/// All is a filter value with number 7; adding a category before it shifts it.
/// </summary>
public enum SoftwareCategory
{
    WebServer,
    Runtime,
    Database,
    Mail,
    Ftp,
    Dns,
    Tools,
    /// <summary>Filter value of the installer page: every category.</summary>
    All
}
