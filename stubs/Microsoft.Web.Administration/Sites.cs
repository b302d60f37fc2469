// Stand-in for Microsoft.Web.Administration (IIS configuration API), which this machine lacks: only the members SelneVex calls; state kept in a JSON file.
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Microsoft.Web.Administration;

/// <summary>The IIS sites, looked up by name (case-insensitive); a missing name gives null.</summary>
public sealed class SiteCollection : Collection<Site>
{
    public Site? this[string name] =>
        this.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds a started site with one binding and a root application whose "/" directory is physicalPath.</summary>
    public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
    {
        var site = new Site { Name = name, Id = Count == 0 ? 1 : this.Max(s => s.Id) + 1 };
        site.Bindings.Add(bindingInformation, bindingProtocol);
        var root = new Application { Path = "/" };
        root.VirtualDirectories.Add(new VirtualDirectory { Path = "/", PhysicalPath = physicalPath });
        site.Applications.Add(root);
        site.Link();
        Add(site);
        return site;
    }
}

public sealed class Site
{
    public string Name { get; set; } = "";

    public long Id { get; set; }

    public ObjectState State { get; set; } = ObjectState.Started;

    public BindingCollection Bindings { get; init; } = new();

    public ApplicationCollection Applications { get; init; } = new();

    public ApplicationDefaults ApplicationDefaults { get; init; } = new();

    public SiteLogFile LogFile { get; init; } = new();

    /// <summary>The site's own settings (e.g. ftpServer), kept with the site.</summary>
    [JsonInclude]
    [JsonPropertyName("element")]
    internal ConfigurationElement Element { get; set; } = new();

    public ConfigurationElement GetChildElement(string elementName) => Element.GetChildElement(elementName);

    public void Start() => State = ObjectState.Started;

    public void Stop() => State = ObjectState.Stopped;

    /// <summary>Lets each application fall back to the site's default pool.</summary>
    internal void Link()
    {
        foreach (var app in Applications)
            app.Site = this;
    }
}

public sealed class ApplicationDefaults
{
    public string ApplicationPoolName { get; set; } = "DefaultAppPool";
}

public sealed class SiteLogFile
{
    public LogFormat LogFormat { get; set; } = LogFormat.W3c;

    public LogExtFileFlags LogExtFileFlags { get; set; }
}

public sealed class BindingCollection : Collection<Binding>
{
    public Binding Add(string bindingInformation, string bindingProtocol)
    {
        var binding = new Binding { Protocol = bindingProtocol, BindingInformation = bindingInformation };
        Add(binding);
        return binding;
    }

    /// <summary>Adds an https binding with a certificate from the given store.</summary>
    public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName, SslFlags sslFlags)
    {
        var binding = new Binding
        {
            Protocol = "https",
            BindingInformation = bindingInformation,
            CertificateHash = certificateHash,
            CertificateStoreName = certificateStoreName,
            SslFlags = sslFlags,
        };
        Add(binding);
        return binding;
    }
}

public sealed class Binding
{
    public string Protocol { get; set; } = "http";

    /// <summary>"ip:port:host", e.g. "*:80:example.com".</summary>
    public string BindingInformation { get; set; } = "";

    /// <summary>The host part of BindingInformation ("" when there is none).</summary>
    [JsonIgnore]
    public string Host
    {
        get
        {
            var parts = BindingInformation.Split(':', 3);
            return parts.Length == 3 ? parts[2] : "";
        }
    }

    public byte[]? CertificateHash { get; set; }

    public string? CertificateStoreName { get; set; }

    public SslFlags SslFlags { get; set; }
}

/// <summary>Applications of a site, looked up by path.</summary>
public sealed class ApplicationCollection : Collection<Application>
{
    public Application? this[string path] =>
        this.FirstOrDefault(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase));
}

public sealed class Application
{
    public string Path { get; set; } = "/";

    [JsonInclude]
    [JsonPropertyName("applicationPoolName")]
    internal string? PoolName { get; set; }

    [JsonIgnore]
    internal Site? Site { get; set; }

    /// <summary>The application's own pool, else the site's default pool.</summary>
    [JsonIgnore]
    public string ApplicationPoolName
    {
        get => PoolName ?? Site?.ApplicationDefaults.ApplicationPoolName ?? "DefaultAppPool";
        set => PoolName = value;
    }

    public VirtualDirectoryCollection VirtualDirectories { get; init; } = new();
}

/// <summary>Virtual directories of an application, looked up by path.</summary>
public sealed class VirtualDirectoryCollection : Collection<VirtualDirectory>
{
    public VirtualDirectory Add(string path, string physicalPath)
    {
        var dir = new VirtualDirectory { Path = path, PhysicalPath = physicalPath };
        Add(dir);
        return dir;
    }

    public VirtualDirectory? this[string path] =>
        this.FirstOrDefault(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase));
}

public sealed class VirtualDirectory
{
    public string Path { get; set; } = "/";

    public string PhysicalPath { get; set; } = "";
}
