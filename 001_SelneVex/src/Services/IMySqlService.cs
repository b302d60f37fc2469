/*
 * Administers MySQL databases, user accounts and database grants, lists the users granted a
 * database, and also tests connections and reads the server version. Instance methods take
 * instanceId first and an optional connectionString last.
 */
using SelneVex.Models;
using Microsoft.Data.SqlClient;

namespace SelneVex.Services;

public interface IMySqlService
{
    // ── Databases ─────────────────────────────────────────────────────────────
    Task<List<MySqlDatabase>> GetDatabasesAsync(string instanceId, string? connectionString = null);
    /// <summary>
    /// When the caller leaves out charset it defaults to utf8mb4, MySQL's four-byte UTF-8 character
    /// set.
    /// </summary>
    Task CreateDatabaseAsync(string instanceId, string dbName,
                             string charset = "utf8mb4",
                             string? connectionString = null);
    Task DropDatabaseAsync(string instanceId, string dbName,
                           string? connectionString = null);

    // ── Users ─────────────────────────────────────────────────────────────────
    Task<List<MySqlUser>> GetUsersAsync(string instanceId,
                                        string? connectionString = null);
    /// <summary>
    /// A MySQL account is identified by user name and host together. Host defaults to localhost
    /// here and in the drop, grant and revoke methods, so an account made for another host must be
    /// given that same host again.
    /// </summary>
    Task CreateUserAsync(string instanceId, string username, string password,
                         string host = "localhost", string? connectionString = null);
    Task DropUserAsync(string instanceId, string username,
                       string host = "localhost", string? connectionString = null);

    // ── GRANT / REVOKE ────────────────────────────────────────────────────────
    Task GrantAsync(string instanceId, string dbName, string username,
                    string host = "localhost", string? connectionString = null);
    /// <summary>
    /// Revoke takes the same dbName, username and host triple as GrantAsync.
    /// </summary>
    Task RevokeAsync(string instanceId, string dbName, string username,
                     string host = "localhost", string? connectionString = null);

    // ── Which users have access ───────────────────────────────────────────────
    /// <summary>Returns the users granted access to the given database.</summary>
    Task<HashSet<string>> GetGrantedUsersAsync(string instanceId, string dbName,
        string? connectionString = null);

    // ── Helpers ───────────────────────────────────────────────────────────────
    Task<bool> TestConnectionAsync(string? connectionString = null);
    Task<string> GetServerVersionAsync(string? connectionString = null);
}
