namespace SelneVex.Models;

/// <summary>
/// Options for a WordPress install on a domain.
/// </summary>
public class WordPressInstallOptions
{
}
