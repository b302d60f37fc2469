/*
 * Administers SQL Server databases, server logins and the database users mapped to them, and also
 * tests connections and reads the server version. Database, login and user methods take instanceId
 * first and an optional connectionString last. The two helpers take only connectionString.
 */
using Microsoft.Data.SqlClient;
using SelneVex.Models;

namespace SelneVex.Services;

public interface IMsSqlService
{
    // ── Databases ─────────────────────────────────────────────────────────────
    Task<List<MsSqlDatabase>> GetDatabasesAsync(string instanceId, string? connectionString = null);
    /// <summary>
    /// The connection string is optional here, as in the other instance methods.
    /// </summary>
    Task CreateDatabaseAsync(string instanceId, string dbName,
                             string? connectionString = null);
    Task DropDatabaseAsync(string instanceId, string dbName,
                           string? connectionString = null);

    // ── Logins ────────────────────────────────────────────────────────────────
    Task<List<MsSqlLogin>> GetLoginsAsync(string instanceId, string? connectionString = null);

    /// <summary>Creates a SQL Server login.</summary>
    Task CreateLoginAsync(string instanceId, string loginName, string password,
                          string? connectionString = null);

    /// <summary>
    /// SQL Server logins are server-level, so this takes no dbName, unlike the database-user
    /// methods below.
    /// </summary>
    Task DropLoginAsync(string instanceId, string loginName,
                        string? connectionString = null);

    // ── Database users ────────────────────────────────────────────────────────
    /// <summary>Creates a database user mapped to an existing login.</summary>
    Task AddDbUserAsync(string instanceId, string dbName, string loginName,
                        string? connectionString = null);

    /// <summary>Removes the database user from the database.</summary>
    Task RemoveDbUserAsync(string instanceId, string dbName, string loginName,
        string? connectionString = null);

    /// <summary>Returns the users of the given database.</summary>
    Task<HashSet<string>> GetDbUsersAsync(string instanceId, string dbName,
        string? connectionString = null);

    // ── Helpers ───────────────────────────────────────────────────────────────
    Task<bool> TestConnectionAsync(string? connectionString = null);
    /// <summary>
    /// Like TestConnectionAsync, this takes no instanceId.
    /// </summary>
    Task<string> GetServerVersionAsync(string? connectionString = null);
}
