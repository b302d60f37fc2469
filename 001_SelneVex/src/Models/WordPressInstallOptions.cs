namespace SelneVex.Models;

/// <summary>
/// Options for a WordPress install on a domain.
/// </summary>
public class WordPressInstallOptions
{
    // Database settings written to wp-config.php
    public string DbHost { get; set; } = "localhost";
    public string DbName { get; set; } = string.Empty;
    public string DbUser { get; set; } = string.Empty;
    public string DbPassword { get; set; } = string.Empty;
    public string TablePrefix { get; set; } = "wp_";
}
