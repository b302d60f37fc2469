/*
 * Two mutable settings holders for PHP ini values and FastCGI process limits. Their property
 * initializers supply defaults, so a new instance already carries a full set of values. Nothing
 * here reads, validates or applies them.
 */
using System.Net.WebSockets;
using System.Text.Json;
using SelneVex.Services;

namespace SelneVex.Services;

public class PhpIniSettings
{
    /// <summary>
    /// Sizes are kept as strings with a unit suffix such as "256M", not as byte counts.
    /// </summary>
    public string MemoryLimit { get; set; } = "256M";
    public string UploadMaxFilesize { get; set; } = "64M";
    public string PostMaxSize { get; set; } = "64M";
    public int MaxExecutionTime { get; set; } = 60;
    public int MaxInputTime { get; set; } = 60;
    public int MaxFileUploads { get; set; } = 20;
    public bool DisplayErrors { get; set; } = false;
    public string DefaultCharset { get; set; } = "UTF-8";
    public string DefaultTimezone { get; set; } = "UTC";
    public bool LogErrors { get; set; } = true;
    public string ErrorLog { get; set; } = string.Empty;
}

public class PhpFastCgiSettings
{
    public int MaxInstances { get; set; } = 4;
    public int InstanceMaxRequests { get; set; } = 10000;
    public int IdleTimeout { get; set; } = 300;
    public int ActivityTimeout { get; set; } = 30;
    public int RequestTimeout { get; set; } = 90;
}
