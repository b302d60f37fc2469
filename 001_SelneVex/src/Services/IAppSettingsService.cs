using SelneVex.Data;
using SelneVex.Models;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Services;

/// <summary>
/// Reads are synchronous, writes asynchronous; SetArrayAsync takes several values for one key.
/// </summary>
public interface IAppSettingsService
{
    string GetValue(string key);
    Task SetValueAsync(string key, string value);
    Task SetArrayAsync(string key, IEnumerable<string> values);
    /// <summary>Returns true when the admin password is still the hardcoded bootstrap default.</summary>
    bool IsDefaultAdminPassword();
    /// <summary>Returns true when the ACME account email is the placeholder bootstrap value.</summary>
    bool IsDefaultAcmeEmail();
}
