namespace SelneVex.Models;

/// <summary>
/// One entry of the software installer catalog with its detected state.
/// </summary>
public class InstallableSoftware
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>Same as DisplayName.</summary>
    public string Name => DisplayName;
    public string Description { get; set; } = string.Empty;
    public SoftwareCategory Category { get; set; }
    public string? LogoPath { get; set; }
    public bool IsRequired { get; set; }

    public InstallMode InstallMode { get; set; }
    public bool IsDismFeature { get; set; }
    public string? WinFeatureName { get; set; }
    public string? UninstallCommand { get; set; }

    public DetectionMethod DetectionMethod { get; set; }
    public string? DetectionKey { get; set; }
    /// <summary>Windows service names that belong to this software.</summary>
    public List<string> ServiceNames { get; set; } = new();

    public InstallState State { get; set; }
    public string? InstalledVersion { get; set; }

    public bool MultiVersion { get; set; }
    public bool CanSelectMultipleVersions { get; set; }
    public bool SingleInstance { get; set; }
    public List<SoftwareVersionEntry> AvailableVersions { get; set; } = new();
    /// <summary>Same list as AvailableVersions.</summary>
    public List<SoftwareVersionEntry> Versions => AvailableVersions;

    public string? DirectDownloadUrl { get; set; }
    public string? DownloadPageUrl { get; set; }
    public string DefaultInstallPath { get; set; } = string.Empty;
    public List<InstallParameter> InstallParameters { get; set; } = new();
    /// <summary>Inbound TCP ports opened in the firewall after an install.</summary>
    public List<int> FirewallPorts { get; set; } = new();
    /// <summary>Install command shown before running, passwords masked.</summary>
    public string? CommandPreview { get; set; }

    /// <summary>Install mode per platform, e.g. "windows" -> "vendor".</summary>
    public Dictionary<string, string>? InstallPlatforms { get; set; }
    public string? WindowsWingetId { get; set; }
    public string? WindowsWingetSource { get; set; }
    public bool WinLookupSucceeded { get; set; }
    public bool WinLookupResolved { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
