namespace SelneVex.Models;

/// <summary>
/// One installable version of a catalog entry with its detected state.
/// </summary>
public class SoftwareVersionEntry
{
    public string Label { get; set; } = string.Empty;
    /// <summary>Same as Label.</summary>
    public string Version => Label;
    public string? ReleaseDate { get; set; }
    public bool IsLatest { get; set; }
    public bool IsLts { get; set; }
    public bool IsEol { get; set; }
    public bool IsAvailable { get; set; }
    /// <summary>Version typed by the admin; its URL comes from DownloadUrlTemplate.</summary>
    public bool IsCustomVersion { get; set; }

    public InstallState State { get; set; }
    public string? InstalledVersion { get; set; }
    public string? InstalledPath { get; set; }

    public DetectionMethod DetectionMethod { get; set; }
    public string? DetectionKey { get; set; }

    public string? DirectDownloadUrl { get; set; }
    /// <summary>URL with a "{version}" placeholder.</summary>
    public string? DownloadUrlTemplate { get; set; }
    public string? DownloadPageUrl { get; set; }
    public string DefaultInstallPath { get; set; } = string.Empty;
}
