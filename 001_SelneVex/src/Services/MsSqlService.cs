/*
 * Manages databases, logins and per-database users on a SQL Server instance: the panel's own
 * server, or one reached through a connection string the caller passes. Each public method opens a
 * fresh connection through Open, runs its commands and disposes the connection with await using.
 * Changing calls first validate names and, except for creation, check ownership through the
 * hosted-database service before any SQL is sent. They register or unregister the object and write
 * an event-log entry only after the server command has returned. Identifiers are spliced into SQL
 * inside square brackets after EscapeIdentifier, while the login password travels as a parameter.
 */
using Microsoft.Data.SqlClient;
using SelneVex.Models;

namespace SelneVex.Services;

public class MsSqlService : IMsSqlService
{
    private readonly IConfiguration _config;
    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;
    private readonly InputValidationService _validation;
    private readonly IDbSettingsService _dbSettings;
    /// <summary>
    /// Ownership registry keyed by the engine tag "MsSql", an instance id and a name. Listings
    /// filter through it and changes check or update it, so the tag must be spelled the same in
    /// every call.
    /// </summary>
    private readonly IHostedDatabaseService _owner;

    public MsSqlService(IConfiguration config, IEventLogService eventLog, ICurrentUserService currentUser,
        InputValidationService validation, IDbSettingsService dbSettings, IHostedDatabaseService owner)
    {
        _config = config; _eventLog = eventLog; _currentUser = currentUser;
        _validation = validation; _dbSettings = dbSettings; _owner = owner;
    }

    // null = panel's own DB from the DB settings.
    private SqlConnection Open(string? cs = null) => new(cs ?? _dbSettings.BuildMsSqlConnectionString());

    public async Task<string> GetServerVersionAsync(string? connectionString = null)
    {
        try
        {
            await using var conn = Open(connectionString);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT @@VERSION";
            var raw    = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
            var first  = raw.Split('\n')[0].Trim();
            return first.Length > 55 ? first[..55] + "…" : first;
        }
        catch { return "SQL Server (not connected)"; }
    }

    public async Task<List<MsSqlDatabase>> GetDatabasesAsync(string instanceId, string? connectionString = null)
    {
        var list = new List<MsSqlDatabase>();
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // sys.master_files gives size in 8 KB pages, so multiplying by 8.0 gives KB and dividing
        // by 1024 gives MB: 1280 pages become 10240 KB, shown as 10.00. Rows are grouped per
        // database because one database can have several files, and the four system databases are
        // left out.
        await using var cmd = new SqlCommand(@"
            SELECT d.name,
                   ROUND(SUM(mf.size) * 8.0 / 1024, 2) AS size_mb,
                   d.state_desc
            FROM sys.databases d
            JOIN sys.master_files mf ON mf.database_id = d.database_id
            WHERE d.name NOT IN ('master','tempdb','model','msdb')
            GROUP BY d.name, d.state_desc
            ORDER BY d.name", conn);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new MsSqlDatabase(r.GetString(0),
                r.IsDBNull(1) ? 0 : (double)r.GetDecimal(1), r.GetString(2)));
        // Only what the ownership service returns for this instance reaches the caller; the
        // selector tells it to match on Name.
        return await _owner.FilterOwnedAsync("MsSql", instanceId, list, d => d.Name);
    }

    public async Task CreateDatabaseAsync(string instanceId, string dbName, string? connectionString = null)
    {
        if (!_validation.IsValidDatabaseName(dbName))
            throw new ArgumentException("Invalid database name.");
        // Validation runs on the name as given and the prefix is added afterwards, so the created,
        // registered and logged name is the prefixed one.
        dbName = await _owner.ApplyPrefixAsync(dbName);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // CREATE DATABASE cannot take the name as a parameter, so it is bracketed with any ]
        // doubled: a name a]b becomes [a]]b].
        await using var cmd = new SqlCommand(
            $"CREATE DATABASE [{EscapeIdentifier(dbName)}]", conn);
        await cmd.ExecuteNonQueryAsync();
        // Registration comes after the CREATE, so a server error throws before anything is
        // registered or logged.
        await _owner.RegisterAsync("MsSql", instanceId, dbName);
        await _eventLog.LogAsync(EventSource.Databases, EventType.Info,
            $"MSSQL database created: {dbName}", _currentUser.UserId);
    }

    public async Task DropDatabaseAsync(string instanceId, string dbName, string? connectionString = null)
    {
        if (!_validation.IsValidDatabaseName(dbName))
            throw new ArgumentException("Invalid database name.");
        // No prefix is added here, so the name must be the full stored one, as GetDatabasesAsync
        // lists it.
        await _owner.AssertOwnershipAsync("MsSql", instanceId, dbName);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back and disconnects other sessions, so the
        // DROP that follows on the same connection is not blocked by open connections.
        await using var cmdSingle = new SqlCommand(
            $"ALTER DATABASE [{EscapeIdentifier(dbName)}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", conn);
        await cmdSingle.ExecuteNonQueryAsync();
        await using var cmdDrop = new SqlCommand(
            $"DROP DATABASE [{EscapeIdentifier(dbName)}]", conn);
        await cmdDrop.ExecuteNonQueryAsync();
        await _owner.UnregisterAsync("MsSql", instanceId, dbName);
        await _eventLog.LogAsync(EventSource.Databases, EventType.Warning,
            $"MSSQL database dropped: {dbName}", _currentUser.UserId);
    }

    public async Task<List<MsSqlLogin>> GetLoginsAsync(string instanceId, string? connectionString = null)
    {
        var list = new List<MsSqlLogin>(); await using var conn = Open(connectionString); await conn.OpenAsync();
        // Types S and U are SQL and Windows logins. Names starting with ## are internal
        // certificate logins, and these, like the listed built-in accounts, are hidden.
        await using var cmd = new SqlCommand(
            @"SELECT name, type_desc FROM sys.server_principals
              WHERE type IN ('S','U') AND name NOT LIKE '##%'
              AND name NOT IN ('sa','NT AUTHORITY\SYSTEM','NT SERVICE\MSSQLSERVER','NT SERVICE\SQLSERVERAGENT')
              ORDER BY name", conn);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(new MsSqlLogin(r.GetString(0), r.GetString(1)));
        return await _owner.FilterOwnedUsersAsync("MsSql", instanceId, list, l => l.Name);
    }

    public async Task CreateLoginAsync(string instanceId, string loginName, string password, string? connectionString = null)
    {
        if (!_validation.IsValidUsername(loginName)) throw new ArgumentException("Invalid login name.");
        loginName = await _owner.ApplyPrefixAsync(loginName);
        await using var conn = Open(connectionString); await conn.OpenAsync();
        // The login name and password reach sp_addlogin as parameters, not as spliced text.
        await using var cmd = new SqlCommand("EXEC sp_addlogin @loginame, @passwd", conn);
        cmd.Parameters.AddWithValue("@loginame", loginName); cmd.Parameters.AddWithValue("@passwd", password);
        await cmd.ExecuteNonQueryAsync();
        // MSSQL logins are recorded with an empty host, and that same empty host is what the drop
        // and user-mapping checks pass.
        await _owner.RegisterUserAsync("MsSql", instanceId, loginName, "");
        await _eventLog.LogAsync(EventSource.Databases, EventType.Info, $"MSSQL login created: {loginName}", _currentUser.UserId);
    }

    public async Task DropLoginAsync(string instanceId, string loginName, string? connectionString = null)
    {
        if (!_validation.IsValidUsername(loginName)) throw new ArgumentException("Invalid login name.");
        await _owner.AssertUserOwnershipAsync("MsSql", instanceId, loginName, "");
        await using var conn = Open(connectionString); await conn.OpenAsync();
        await using var cmd = new SqlCommand($"DROP LOGIN [{EscapeIdentifier(loginName)}]", conn);
        await cmd.ExecuteNonQueryAsync();
        await _owner.UnregisterUserAsync("MsSql", instanceId, loginName, "");
        await _eventLog.LogAsync(EventSource.Databases, EventType.Warning, $"MSSQL login dropped: {loginName}", _currentUser.UserId);
    }

    public async Task AddDbUserAsync(string instanceId, string dbName, string loginName, string? connectionString = null)
    {
        if (!_validation.IsValidDatabaseName(dbName)) throw new ArgumentException("Invalid DB name.");
        if (!_validation.IsValidUsername(loginName)) throw new ArgumentException("Invalid login name.");
        await _owner.AssertOwnershipAsync("MsSql", instanceId, dbName);
        await _owner.AssertUserOwnershipAsync("MsSql", instanceId, loginName, "");
        await using var conn = Open(connectionString); await conn.OpenAsync();
        // USE switches the batch to the target database so CREATE USER maps the login inside it,
        // and sp_addrolemember then adds that user to db_owner. The two ownership checks above run
        // before the connection opens, so both the database and the login must belong to the
        // instance.
        await using var cmd = new SqlCommand(
            $"USE [{EscapeIdentifier(dbName)}]; CREATE USER [{EscapeIdentifier(loginName)}] FOR LOGIN [{EscapeIdentifier(loginName)}]; EXEC sp_addrolemember 'db_owner', [{EscapeIdentifier(loginName)}]", conn);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task RemoveDbUserAsync(string instanceId, string dbName, string loginName, string? connectionString = null)
    {
        await _owner.AssertOwnershipAsync("MsSql", instanceId, dbName);
        await _owner.AssertUserOwnershipAsync("MsSql", instanceId, loginName, "");
        await using var conn = Open(connectionString); await conn.OpenAsync();
        // DROP USER IF EXISTS makes this a no-op when the login was never mapped into the
        // database.
        await using var cmd = new SqlCommand($"USE [{EscapeIdentifier(dbName)}]; DROP USER IF EXISTS [{EscapeIdentifier(loginName)}]", conn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Database users of one MSSQL database.</summary>
    public async Task<HashSet<string>> GetDbUsersAsync(string instanceId, string dbName, string? connectionString = null)
    {
        if (!_validation.IsValidDatabaseName(dbName)) throw new ArgumentException("Invalid DB name.");
        await _owner.AssertOwnershipAsync("MsSql", instanceId, dbName);
        // Built case-insensitively, so membership tests against the returned set ignore letter
        // case.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var conn = Open(connectionString); await conn.OpenAsync();
        // S, U and G are SQL users, Windows users and Windows groups. Requiring a sid and
        // excluding dbo, guest, sys and INFORMATION_SCHEMA leaves out the built-in principals.
        await using var cmd = new SqlCommand(
            $"USE [{EscapeIdentifier(dbName)}]; SELECT name FROM sys.database_principals WHERE type IN ('S','U','G') AND sid IS NOT NULL AND name NOT IN ('dbo','guest','sys','INFORMATION_SCHEMA')", conn);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) set.Add(r.GetString(0));
        return set;
    }

    /// <summary>
    /// Any exception becomes false instead of propagating, and the connection is disposed on both
    /// paths.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string? connectionString = null)
    {
        try
        {
            await using var conn = Open(connectionString);
            await conn.OpenAsync();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Doubling ] is how T-SQL escapes a closing bracket inside a [ ] identifier; no other
    /// character needs changing there.
    /// </summary>
    private static string EscapeIdentifier(string s) => s.Replace("]", "]]");
}
