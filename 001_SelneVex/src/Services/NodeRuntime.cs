using Microsoft.Win32;

namespace SelneVex.Services;

/// <summary>Installed Node runtime — <see cref="Version"/> is the on-disk version directory name.</summary>
public record NodeRuntime(string Version, string ExePath);
