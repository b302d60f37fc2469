namespace SelneVex.Models;

/// <summary>
/// Per-domain runtime settings (PHP, ASP.NET, ASP.NET Core, Node.js, Python) for the IIS site.
/// </summary>
public class HostingEngineConfig
{
    public int Id { get; set; }
    public int DomainId { get; set; }
    public AppType AppType { get; set; }

    // PHP
    public string PhpVersion { get; set; } = string.Empty;
    public int FastCgiInstanceCount { get; set; }

    // ASP.NET (.NET Framework)
    public string DotNetClrVersion { get; set; } = string.Empty;
    public string PipelineMode { get; set; } = "Integrated";
    public bool Enable32Bit { get; set; }

    // ASP.NET Core
    public string ProcessModel { get; set; } = "InProcess";
    public string DotNetCoreRuntime { get; set; } = string.Empty;
    /// <summary>JSON object of environment variables written to web.config.</summary>
    public string EnvironmentVarsJsonEncrypted { get; set; } = string.Empty;

    // Node.js (NodeEntryPoint is also the ASP.NET Core entry DLL/EXE)
    public string NodeVersion { get; set; } = string.Empty;
    public string NodeEntryPoint { get; set; } = string.Empty;
    public string NodeHandler { get; set; } = "HttpPlatformHandler";

    // Python (the nullable columns match Migrations/AddPythonHostingFields)
    public string? PythonFramework { get; set; }
    public string? PythonEntryPoint { get; set; }
    public int PythonWorkers { get; set; } = 2;
    public string? PythonStartupArgs { get; set; }
    public string? PythonExePath { get; set; }
    public string? PythonVirtualEnvPath { get; set; }
}
