using SelneVex.Data;
using SelneVex.Models;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Services;

/// <summary>
/// Single source of truth for which databases and users belong to the panel.
/// </summary>
public interface IHostedDatabaseService
{
    /// <summary>
    /// Ownership is keyed by engine, instance and database name together.
    /// </summary>
    Task RegisterAsync(string engine, string instanceId, string dbName, int? domainId = null);
    /// <summary>
    /// Removes only the panel's record; nothing here shows the database itself being dropped.
    /// </summary>
    Task UnregisterAsync(string engine, string instanceId, string dbName);

    /// <summary>
    /// Returns false for databases the panel has no record of.
    /// </summary>
    Task<bool> OwnsAsync(string engine, string instanceId, string dbName);

    /// <summary>
    /// Guards destructive database actions against databases the panel has no record of.
    /// </summary>
    Task AssertOwnershipAsync(string engine, string instanceId, string dbName);

    /// <summary>Keeps only the server rows (by name) that the panel owns.</summary>
    Task<List<T>> FilterOwnedAsync<T>(
        string engine, string instanceId, IEnumerable<T> serverItems, Func<T, string> nameOf);

    // ---- user ownership ----

    Task RegisterUserAsync(string engine, string instanceId, string username, string host = "");
    /// <summary>
    /// host defaults to empty, and each user is matched on username and host together.
    /// </summary>
    Task UnregisterUserAsync(string engine, string instanceId, string username, string host = "");
    /// <summary>
    /// A username registered under one host does not count as owned under another.
    /// </summary>
    Task<bool> OwnsUserAsync(string engine, string instanceId, string username, string host = "");
    /// <summary>
    /// Treats a user the same way AssertOwnershipAsync treats a database.
    /// </summary>
    Task AssertUserOwnershipAsync(string engine, string instanceId, string username, string host = "");
    /// <summary>
    /// hostOf is optional, and without it the host is taken as empty.
    /// </summary>
    Task<List<T>> FilterOwnedUsersAsync<T>(
        string engine, string instanceId, IEnumerable<T> serverItems,
        Func<T, string> nameOf, Func<T, string>? hostOf = null);

    // ---- name prefix ----

    Task<string> GetPrefixAsync();
    /// <summary>
    /// Puts the configured prefix in front of the name and returns the result.
    /// </summary>
    Task<string> ApplyPrefixAsync(string name);

    // ---- owner-scoped registration ----

    Task RegisterForOwnerAsync(
        string engine, string instanceId, string dbName, string ownerId, int? domainId = null);

    /// <summary>
    /// Records who owns the user, unlike RegisterUserAsync, which takes no owner.
    /// </summary>
    Task RegisterUserForOwnerAsync(
        string engine, string instanceId, string username, string host, string ownerId);
}
