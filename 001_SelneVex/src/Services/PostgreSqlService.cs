/*
 * Manages PostgreSQL databases and login roles through Npgsql, with each public method opening its
 * own connection through Open and then running catalog queries or DDL. Names are validated first.
 * Creates pass the name through the ownership service's prefix step and register the result only
 * after the SQL succeeds. Drops, grants and revokes assert ownership before touching the server,
 * and drops unregister only once the SQL has run. Listings read pg_catalog and hand rows to the
 * ownership service with an instance key that defaults to Inst. Version and connection probes
 * swallow errors and return a fallback value.
 */
using Npgsql;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// SizeMb is bytes divided by 1024 twice and rounded to two decimals, or 0 when the size column is
/// null.
/// </summary>
public record PostgreSqlDatabase(string Name, double SizeMb, string Owner, string Encoding);

public record PostgreSqlUser(string Username, bool IsSuperuser, bool CanCreateDb);

public class PostgreSqlService : IPostgreSqlService
{
    private readonly IConfiguration _config;
    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;
    private readonly InputValidationService _validation;
    /// <summary>
    /// Every call through this field is keyed by the engine string "PostgreSQL" plus an instance
    /// id.
    /// </summary>
    private readonly IHostedDatabaseService _owner;
    private readonly IDbSettingsService _dbSettings;
    /// <summary>
    /// Instance key for ownership calls when the caller passes no instance id.
    /// </summary>
    private const string Inst = "postgresql_default";

    public PostgreSqlService(IConfiguration config, IEventLogService eventLog, ICurrentUserService currentUser, InputValidationService validation, IHostedDatabaseService owner, IDbSettingsService dbSettings)
    {
        _config = config; _eventLog = eventLog; _currentUser = currentUser; _validation = validation; _owner = owner; _dbSettings = dbSettings;
    }

    /// <summary>
    /// The connection is only constructed here, so each caller must call OpenAsync. A null argument
    /// falls back to the string built from the stored settings.
    /// </summary>
    private NpgsqlConnection Open(string? cs = null) => new(cs ?? _dbSettings.BuildPostgreSqlConnectionString());

    public async Task<string> GetServerVersionAsync(string? connectionString = null)
    {
        try
        {
            await using var conn = Open(connectionString);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT version()";
            var full = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
            var parts = full.Split(' ');
            // Keeps the first two space-separated words and trims a trailing comma from the
            // second, so "X Y, Z" becomes "X Y". A result with fewer than two words is returned
            // whole, and an empty result gives "".
            return parts.Length >= 2 ? parts[0] + " " + parts[1].TrimEnd(',') : full;
        }
        catch { return "PostgreSQL (not connected)"; }
    }

    public async Task<List<PostgreSqlDatabase>> GetDatabasesAsync(string? connectionString = null, string? instanceId = null)
    {
        var list = new List<PostgreSqlDatabase>();
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(@"
            SELECT d.datname,
                   pg_catalog.pg_database_size(d.datname) / 1024.0 / 1024.0 AS size_mb,
                   r.rolname AS owner,
                   pg_catalog.pg_encoding_to_char(d.encoding) AS encoding
            FROM pg_catalog.pg_database d
            JOIN pg_catalog.pg_roles r ON r.oid = d.datdba
            WHERE d.datname NOT IN ('postgres','template0','template1')
            ORDER BY d.datname", conn);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new PostgreSqlDatabase(r.GetString(0), r.IsDBNull(1) ? 0 : Math.Round(r.GetDouble(1), 2), r.GetString(2), r.GetString(3)));
        // The returned list is whatever FilterOwnedAsync yields from these rows, matched on
        // database name.
        return await _owner.FilterOwnedAsync("PostgreSQL", instanceId ?? Inst, list, d => d.Name);
    }

    public async Task CreateDatabaseAsync(string dbName, string? connectionString = null, string? instanceId = null)
    {
        if (!_validation.IsValidDatabaseName(dbName)) throw new ArgumentException("Invalid database name.");
        // Validation runs on the name as the caller gave it; the prefixed name is the one created,
        // registered and logged.
        dbName = await _owner.ApplyPrefixAsync(dbName);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand($"CREATE DATABASE \"{dbName}\" ENCODING 'UTF8'", conn);
        await cmd.ExecuteNonQueryAsync();
        // Registration follows the CREATE, so a failed CREATE throws before any ownership record
        // is written.
        await _owner.RegisterAsync("PostgreSQL", instanceId ?? Inst, dbName);
        await _eventLog.LogAsync("Databases", EventType.Info, $"PostgreSQL database '{dbName}' created.", _currentUser.UserId);
    }

    public async Task DropDatabaseAsync(string dbName, string? connectionString = null, string? instanceId = null)
    {
        // Unlike creation, no prefix is applied here, so the caller passes the name as it exists
        // on the server.
        if (!_validation.IsValidDatabaseName(dbName)) throw new ArgumentException("Invalid database name.");
        await _owner.AssertOwnershipAsync("PostgreSQL", instanceId ?? Inst, dbName);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // PostgreSQL refuses DROP DATABASE while other sessions are connected to it. This ends
        // every other backend on that database, excluding this connection's own backend.
        await using var killCmd = new NpgsqlCommand($"SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = @db AND pid <> pg_backend_pid()", conn);
        killCmd.Parameters.AddWithValue("@db", dbName);
        await killCmd.ExecuteNonQueryAsync();
        await using var dropCmd = new NpgsqlCommand($"DROP DATABASE \"{dbName}\"", conn);
        await dropCmd.ExecuteNonQueryAsync();
        // Runs only if the DROP succeeded; a thrown DROP leaves the registration in place.
        await _owner.UnregisterAsync("PostgreSQL", instanceId ?? Inst, dbName);
        await _eventLog.LogAsync("Databases", EventType.Warning, $"PostgreSQL database '{dbName}' dropped.", _currentUser.UserId);
    }

    public async Task<List<PostgreSqlUser>> GetUsersAsync(string? connectionString = null, string? instanceId = null)
    {
        var list = new List<PostgreSqlUser>();
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(@"
            SELECT rolname, rolsuper, rolcreatedb
            FROM pg_catalog.pg_roles
            WHERE rolcanlogin = true
            ORDER BY rolname", conn);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new PostgreSqlUser(r.GetString(0), r.GetBoolean(1), r.GetBoolean(2)));
        return await _owner.FilterOwnedUsersAsync("PostgreSQL", instanceId ?? Inst, list, u => u.Username);
    }

    public async Task CreateUserAsync(string username, string password, string? connectionString = null, string? instanceId = null)
    {
        if (!_validation.IsValidUsername(username)) throw new ArgumentException("Invalid username.");
        username = await _owner.ApplyPrefixAsync(username);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // Each single quote is doubled so the password sits inside the SQL string literal below,
        // which has to be inlined because CREATE ROLE takes no bind parameters.
        var safePw = password.Replace("'", "''");
        await using var cmd = new NpgsqlCommand($"CREATE ROLE \"{username}\" WITH LOGIN PASSWORD '{safePw}'", conn);
        await cmd.ExecuteNonQueryAsync();
        await _owner.RegisterUserAsync("PostgreSQL", instanceId ?? Inst, username);
        await _eventLog.LogAsync("Databases", EventType.Info, $"PostgreSQL user '{username}' created.", _currentUser.UserId);
    }

    public async Task DropUserAsync(string username, string? connectionString = null, string? instanceId = null)
    {
        if (!_validation.IsValidUsername(username)) throw new ArgumentException("Invalid username.");
        await _owner.AssertUserOwnershipAsync("PostgreSQL", instanceId ?? Inst, username);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // DROP ROLE fails while the role owns objects or holds privileges. Ownership is first
        // moved to postgres, then the remaining grants are removed. Both statements act only on
        // the database this connection is attached to.
        await using var reassignCmd = new NpgsqlCommand($"REASSIGN OWNED BY \"{username}\" TO postgres; DROP OWNED BY \"{username}\"", conn);
        await reassignCmd.ExecuteNonQueryAsync();
        // IF EXISTS keeps this step from failing when the role is already gone before
        // unregistering.
        await using var cmd = new NpgsqlCommand($"DROP ROLE IF EXISTS \"{username}\"", conn);
        await cmd.ExecuteNonQueryAsync();
        await _owner.UnregisterUserAsync("PostgreSQL", instanceId ?? Inst, username);
        await _eventLog.LogAsync("Databases", EventType.Warning, $"PostgreSQL user '{username}' dropped.", _currentUser.UserId);
    }

    public async Task GrantAsync(string dbName, string username, string? connectionString = null, string? instanceId = null)
    {
        if (!_validation.IsValidDatabaseName(dbName) || !_validation.IsValidUsername(username))
            throw new ArgumentException("Invalid database or username.");
        await _owner.AssertOwnershipAsync("PostgreSQL", instanceId ?? Inst, dbName);
        await _owner.AssertUserOwnershipAsync("PostgreSQL", instanceId ?? Inst, username);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // ALL PRIVILEGES on a database covers CONNECT, CREATE and TEMPORARY. That includes the
        // CONNECT privilege GetGrantedUsersAsync reports.
        await using var cmd = new NpgsqlCommand($"GRANT ALL PRIVILEGES ON DATABASE \"{dbName}\" TO \"{username}\"", conn);
        await cmd.ExecuteNonQueryAsync();
        await _eventLog.LogAsync("Databases", EventType.Info, $"PostgreSQL user '{username}' granted on database '{dbName}'.", _currentUser.UserId);
    }

    public async Task RevokeAsync(string dbName, string username, string? connectionString = null, string? instanceId = null)
    {
        if (!_validation.IsValidDatabaseName(dbName) || !_validation.IsValidUsername(username))
            throw new ArgumentException("Invalid database or username.");
        await _owner.AssertOwnershipAsync("PostgreSQL", instanceId ?? Inst, dbName);
        await _owner.AssertUserOwnershipAsync("PostgreSQL", instanceId ?? Inst, username);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // Removing CONNECT from PUBLIC as well means only roles with an explicit CONNECT grant can
        // still connect afterwards. This is also the set GetGrantedUsersAsync returns.
        await using var cmd = new NpgsqlCommand($"REVOKE ALL PRIVILEGES ON DATABASE \"{dbName}\" FROM \"{username}\"; " +
            $"REVOKE CONNECT ON DATABASE \"{dbName}\" FROM PUBLIC", conn);
        await cmd.ExecuteNonQueryAsync();
        await _eventLog.LogAsync("Databases", EventType.Warning, $"PostgreSQL user '{username}' revoked from database '{dbName}'.", _currentUser.UserId);
    }

    public async Task<HashSet<string>> GetGrantedUsersAsync(string dbName, string? connectionString = null)
    {
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // datacl is an aclitem[] of (grantee, privilege_type) pairs — aclexplode expands them.
        // Only principals holding CONNECT on the database count as "granted".
        await using var cmd = new NpgsqlCommand(
            @"SELECT r.rolname
              FROM pg_database d,
                   aclexplode(COALESCE(d.datacl, acldefault('d', d.datdba))) AS acl
              JOIN pg_roles r ON r.oid = acl.grantee
              WHERE d.datname = @db
                AND acl.privilege_type = 'CONNECT'
                AND acl.grantee <> 0
                AND r.rolname NOT LIKE 'pg_%'
                AND r.rolname <> 'postgres'
              ORDER BY r.rolname", conn);
        cmd.Parameters.AddWithValue("@db", dbName);
        // Comparison ignores case, so callers checking membership by username get a match
        // regardless of letter case.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(reader.GetString(0));
        return result;
    }

    /// <summary>
    /// Any failure, whether building the connection, opening it or running the probe query, is
    /// reported as false instead of thrown.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string? connectionString = null)
    {
        try
        {
            await using var conn = Open(connectionString);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand("SELECT 1", conn);
            await cmd.ExecuteScalarAsync();
            return true;
        }
        catch { return false; }
    }
}
