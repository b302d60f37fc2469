// Stand-in for Microsoft.Web.Administration (IIS configuration API), which this machine lacks: only the members SelneVex calls; state kept in a JSON file.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Web.Administration;

/// <summary>
/// Entry point to the IIS configuration. Each instance loads the state file; CommitChanges writes it back.
/// </summary>
public sealed class ServerManager : IDisposable
{
    private readonly IisState _state = IisState.Load();

    public SiteCollection Sites => _state.Sites;

    public ApplicationPoolCollection ApplicationPools => _state.ApplicationPools;

    /// <summary>Server-level configuration (location "").</summary>
    public Configuration GetApplicationHostConfiguration() => new(_state, "");

    /// <summary>Configuration of a site's root.</summary>
    public Configuration GetWebConfiguration(string siteName) => GetWebConfiguration(siteName, "/");

    /// <summary>Configuration of a path inside a site.</summary>
    public Configuration GetWebConfiguration(string siteName, string virtualPath) =>
        new(_state, string.IsNullOrEmpty(virtualPath) || virtualPath == "/" ? siteName : siteName + virtualPath);

    public void CommitChanges() => _state.Save();

    public void Dispose() { }
}

/// <summary>
/// The whole stand-in state: sites, pools and config sections, kept in one JSON file.
/// The path is the SELNEVEX_IIS_STATE environment variable, else data/iis-state.json under the current directory.
/// </summary>
internal sealed class IisState
{
    private static readonly object FileLock = new();

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public SiteCollection Sites { get; init; } = new();

    public ApplicationPoolCollection ApplicationPools { get; init; } = new();

    /// <summary>Config sections keyed by "location|sectionPath"; location is "" for server level.</summary>
    public Dictionary<string, ConfigurationSection> Sections { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    internal static string FilePath
    {
        get
        {
            var path = Environment.GetEnvironmentVariable("SELNEVEX_IIS_STATE");
            return string.IsNullOrWhiteSpace(path)
                ? Path.Combine(Directory.GetCurrentDirectory(), "data", "iis-state.json")
                : path;
        }
    }

    internal static IisState Load()
    {
        IisState? state = null;
        lock (FileLock)
        {
            var path = FilePath;
            if (File.Exists(path))
                state = JsonSerializer.Deserialize<IisState>(File.ReadAllText(path), Options);
        }
        state ??= new IisState();
        foreach (var site in state.Sites)
            site.Link();
        return state;
    }

    internal void Save()
    {
        lock (FileLock)
        {
            var path = Path.GetFullPath(FilePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
            File.Move(tmp, path, overwrite: true);
        }
    }

    internal ConfigurationSection GetSection(string location, string sectionPath)
    {
        var key = location + "|" + sectionPath;
        if (!Sections.TryGetValue(key, out var section))
            Sections[key] = section = new ConfigurationSection { ElementTagName = sectionPath.Split('/')[^1] };
        return section;
    }
}
