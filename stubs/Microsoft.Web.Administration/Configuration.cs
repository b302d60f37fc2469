// Stand-in for Microsoft.Web.Administration (IIS configuration API), which this machine lacks: only the members SelneVex calls; state kept in a JSON file.
using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Web.Administration;

/// <summary>The configuration of one location: "" for server level, else a site name (plus path).</summary>
public sealed class Configuration
{
    private readonly IisState _state;
    private readonly string _location;

    internal Configuration(IisState state, string location)
    {
        _state = state;
        _location = location;
    }

    /// <summary>Returns the section at this location, creating an empty one on first use.</summary>
    public ConfigurationSection GetSection(string sectionPath) => _state.GetSection(_location, sectionPath);

    /// <summary>The section as set for another location (a site name), e.g. from applicationHost.</summary>
    public ConfigurationSection GetSection(string sectionPath, string locationPath) => _state.GetSection(locationPath, sectionPath);
}

public sealed class ConfigurationSection : ConfigurationElement
{
}

/// <summary>
/// A generic element: attributes, named child elements and its own collection of entries.
/// A missing attribute reads as null.
/// </summary>
public class ConfigurationElement
{
    // Attributes the panel reads back as uint (fastCgi application settings).
    private static readonly HashSet<string> UIntAttributes = new(StringComparer.Ordinal)
    {
        "maxInstances", "instanceMaxRequests", "idleTimeout", "activityTimeout", "requestTimeout",
    };

    public string ElementTagName { get; init; } = "";

    [JsonInclude]
    internal Dictionary<string, object?> Attributes { get; set; } = new(StringComparer.Ordinal);

    [JsonInclude]
    internal Dictionary<string, ConfigurationElement> Children { get; set; } = new(StringComparer.Ordinal);

    [JsonInclude]
    internal List<ConfigurationElement> Items { get; set; } = new();

    public object? this[string attributeName]
    {
        get => GetAttributeValue(attributeName);
        set => SetAttributeValue(attributeName, value);
    }

    private object? GetAttributeValue(string attributeName)
    {
        if (!Attributes.TryGetValue(attributeName, out var value)) return null;
        if (value is JsonElement json)
            Attributes[attributeName] = value = FromJson(attributeName, json);
        return value;
    }

    private void SetAttributeValue(string attributeName, object? value)
    {
        if (value is not null && UIntAttributes.Contains(attributeName) && value is IConvertible and not string)
            value = unchecked((uint)Convert.ToInt64(value));
        Attributes[attributeName] = value;
    }

    /// <summary>Returns the named child element, creating it on first use.</summary>
    public ConfigurationElement GetChildElement(string elementName)
    {
        if (!Children.TryGetValue(elementName, out var child))
            Children[elementName] = child = new ConfigurationElement { ElementTagName = elementName };
        return child;
    }

    /// <summary>This element's own collection of entries.</summary>
    public ConfigurationElementCollection GetCollection() => new(this);

    /// <summary>The collection of the named child element.</summary>
    public ConfigurationElementCollection GetCollection(string collectionName) => GetChildElement(collectionName).GetCollection();

    private static object? FromJson(string name, JsonElement json) => json.ValueKind switch
    {
        JsonValueKind.String => json.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number when UIntAttributes.Contains(name) && json.TryGetUInt32(out var u) => u,
        JsonValueKind.Number when json.TryGetInt32(out var i) => i,
        JsonValueKind.Number when json.TryGetInt64(out var l) => l,
        JsonValueKind.Number => json.GetDouble(),
        _ => null,
    };
}

/// <summary>The entries of one element, in order.</summary>
public sealed class ConfigurationElementCollection : IEnumerable<ConfigurationElement>
{
    private readonly ConfigurationElement _owner;

    internal ConfigurationElementCollection(ConfigurationElement owner) => _owner = owner;

    public int Count => _owner.Items.Count;

    public ConfigurationElement this[int index] => _owner.Items[index];

    /// <summary>Makes a new entry; it joins the collection only through Add or AddAt.</summary>
    public ConfigurationElement CreateElement(string elementTagName) => new() { ElementTagName = elementTagName };

    public ConfigurationElement Add(ConfigurationElement element)
    {
        _owner.Items.Add(element);
        return element;
    }

    public ConfigurationElement AddAt(int index, ConfigurationElement element)
    {
        _owner.Items.Insert(index, element);
        return element;
    }

    public void Remove(ConfigurationElement element) => _owner.Items.Remove(element);

    public void Clear() => _owner.Items.Clear();

    public IEnumerator<ConfigurationElement> GetEnumerator() => _owner.Items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
