/*
 * Reads settings through IConfiguration, checks whether the seeded admin password and ACME account
 * email are still defaults, and writes values back to appsettings.json in the content root. Writes
 * open the file, walk the colon-separated key through nested JSON objects (creating them as
 * needed), replace the leaf, and save the whole document indented. A static semaphore makes each
 * read-modify-write run alone across all instances.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace SelneVex.Services;

public class AppSettingsService : IAppSettingsService
{
    private readonly IConfiguration _config;
    private readonly string _settingsPath;
    /// <summary>
    /// Static, so every instance shares one lock and concurrent writes cannot overwrite each
    /// other's changes.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);

    public AppSettingsService(IConfiguration config, IWebHostEnvironment env)
    {
        _config       = config;
        _settingsPath = Path.Combine(env.ContentRootPath, "appsettings.json");
    }

    public string? GetValue(string key)
        => _config[key];

    // Default-password detection
    private static readonly HashSet<string> _defaultPasswords = new(StringComparer.Ordinal)
    {
        "CHANGE-THIS-NOW-Admin1!",
        "Admin@SelneVex1!",
    };

    public bool IsDefaultAdminPassword()
    {
        var pw = _config["Seeding:AdminPassword"] ?? "";
        // A missing or blank password also counts as a default.
        return _defaultPasswords.Contains(pw) || string.IsNullOrWhiteSpace(pw);
    }

    public bool IsDefaultAcmeEmail()
    {
        var email = _config["Acme:AccountEmail"] ?? "";
        return string.IsNullOrWhiteSpace(email)
            || email.Equals("admin@example.com", StringComparison.OrdinalIgnoreCase)
            || email.Equals("admin@localhost",   StringComparison.OrdinalIgnoreCase);
    }

    public Task SetValueAsync(string key, string? value)
        => WriteAsync(key, JsonValue.Create(value));

    public Task SetArrayAsync(string key, IEnumerable<string> values)
    {
        var arr = new JsonArray();
        foreach (var v in values)
            arr.Add(JsonValue.Create(v));
        return WriteAsync(key, arr);
    }

    private async Task WriteAsync(string key, JsonNode? value)
    {
        await _lock.WaitAsync();
        try
        {
            var json = await File.ReadAllTextAsync(_settingsPath);
            // If the file holds the JSON literal null, writing starts from an empty object
            // instead.
            var root = JsonNode.Parse(json, new JsonNodeOptions { PropertyNameCaseInsensitive = false }) ?? new JsonObject();

            // For "Acme:AccountEmail" the loop steps into (or creates) "Acme", then the leaf
            // "AccountEmail" is set; any non-object value along the path is replaced by an empty
            // object.
            var parts = key.Split(':');
            var node  = root;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (node[parts[i]] is not JsonObject)
                    node[parts[i]] = new JsonObject();
                node = node[parts[i]]!;
            }
            node[parts[^1]] = value;

            var opts = new JsonSerializerOptions { WriteIndented = true };
            await File.WriteAllTextAsync(_settingsPath, root.ToJsonString(opts));
        }
        finally
        {
            // Released in finally so a failed read, parse or write does not leave the lock held.
            _lock.Release();
        }
    }
}
