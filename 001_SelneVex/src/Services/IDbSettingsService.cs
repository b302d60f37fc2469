/*
 * Reads, saves and turns into connection strings the server settings for each of the four engines,
 * along with per-instance credential profiles. It also keeps a global list of named external
 * server groups, each with its own connection string and stored test result.
 */
using SelneVex.Models;
using SelneVex.Data;

namespace SelneVex.Services;

public interface IDbSettingsService
{
    DbServerSettings GetMySqlSettings();
    DbServerSettings GetMsSqlSettings();
    DbServerSettings GetPostgreSqlSettings();
    DbServerSettings GetMongoDbSettings();

    /// <summary>
    /// The Build methods take no arguments, so each one draws only on what its engine's settings
    /// hold.
    /// </summary>
    string BuildMySqlConnectionString();
    string BuildMsSqlConnectionString();
    string BuildPostgreSqlConnectionString();
    string BuildMongoDbConnectionString();

    Task SaveMySqlSettingsAsync(string host, int port, string username, string password);
    /// <summary>
    /// Among the four save methods, only SQL Server takes a windowsAuth flag next to the username
    /// and password.
    /// </summary>
    Task SaveMsSqlSettingsAsync(string server, int port, bool windowsAuth, string username, string password);
    /// <summary>
    /// PostgreSQL also saves a database name, and MongoDB, in the next method, saves an
    /// authDatabase.
    /// </summary>
    Task SavePostgreSqlSettingsAsync(string host, int port, string username, string password, string database);
    Task SaveMongoDbSettingsAsync(string host, int port, string username, string password, string authDatabase);

    /// <summary>Per-instance profile. Falls back to the global row if none.</summary>
    DbInstanceProfile GetProfileOrDefault(string instanceId);
    /// <summary>
    /// Saves credentials for one instance; GetProfileOrDefault returns these in preference to the
    /// global row.
    /// </summary>
    Task SaveInstanceProfileAsync(string instanceId, string username, string password, bool windowsAuth);
    string DecryptPassword(string encrypted);

    // ── External database servers (named + grouped) — global, not scoped to an
    // instance.
    List<DbServerGroup> GetServerGroups();
    DbServerGroup? GetServerGroup(string id);
    /// <summary>
    /// Returns a string, and the other group methods address a group by a string id.
    /// </summary>
    Task<string> AddServerGroupAsync(string engine, string label, string host, int port, bool windowsAuth, string? username, string? password, string? database);
    /// <summary>
    /// Takes newPassword rather than password, and adds an enabled flag that AddServerGroupAsync
    /// does not have.
    /// </summary>
    Task UpdateServerGroupAsync(string id, string label, string host, int port, bool windowsAuth, string? username, string? newPassword, string? database, bool enabled);
    Task DeleteServerGroupAsync(string id);
    /// <summary>
    /// The result is recorded as a single bool for the group id.
    /// </summary>
    Task RecordGroupTestResultAsync(string id, bool ok);
    /// <summary>
    /// Takes the group object rather than an id, so it can build from a group already fetched with
    /// GetServerGroup.
    /// </summary>
    string BuildGroupConnectionString(DbServerGroup group);
}
