using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Contract for Python hosting on a domain: version detection, web.config generation, virtual
/// environments and package installs.
/// </summary>
public interface IPythonManagerService
{
    /// <summary>Detects installed Python versions.</summary>
    Task<List<PythonInstallation>> GetInstalledVersionsAsync();

    /// <summary>Returns the full web.config XML string for the given configuration.</summary>
    string GenerateWebConfig(HostingEngineConfig cfg, string documentRoot);

    /// <summary>Applies the configuration to the given domain.</summary>
    Task ApplyConfigAsync(HostingEngineConfig cfg, Domain domain);

    /// <summary>Returns the default virtual-env path for a given domain.</summary>
    string GetDefaultVirtualEnvPath(Domain domain);

    /// <summary>Creates a Python virtual environment for the domain.</summary>
    Task<string> CreateVirtualEnvAsync(HostingEngineConfig cfg, Domain domain);

    /// <summary>Installs packages into the virtual environment.</summary>
    Task<string> InstallRequirementsAsync(HostingEngineConfig cfg, Domain domain);
}
