using System.Text.RegularExpressions;
using MySqlConnector;
using SelneVex.Models;

namespace SelneVex.Services;

public record MySqlDatabase(string Name, double SizeMb, string Charset);
public record MySqlUser(string Username, string Host, List<string> Grants);

/// <summary>
/// Manages schemas, accounts and schema grants on a MySQL server, with the same ownership filtering
/// and checks as the SQL Server service.
/// </summary>
public class MySqlService : IMySqlService
{
    private readonly IConfiguration _config;
    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;
    private readonly InputValidationService _validation;
    private readonly IDbSettingsService _dbSettings;
    private readonly IHostedDatabaseService _owner;

    public MySqlService(IConfiguration config, IEventLogService eventLog, ICurrentUserService currentUser,
        InputValidationService validation, IDbSettingsService dbSettings, IHostedDatabaseService owner)
    {
        _config = config; _eventLog = eventLog; _currentUser = currentUser;
        _validation = validation; _dbSettings = dbSettings; _owner = owner;
    }

    // null cs -> panel's own server/port from DB settings.
    private MySqlConnection Open(string? cs = null) => new(cs ?? _dbSettings.BuildMySqlConnectionString());

    /// <summary>
    /// Any failure yields the fixed "not connected" text rather than an exception.
    /// </summary>
    public async Task<string> GetServerVersionAsync(string? connectionString = null)
    {
        try
        {
            await using var conn = Open(connectionString);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT VERSION()";
            return $"MySQL {await cmd.ExecuteScalarAsync()}";
        }
        catch { return "MySQL (not connected)"; }
    }

    /// <summary>
    /// The LEFT JOIN keeps schemas with no tables; their size sums to NULL and IFNULL turns it into
    /// 0. Bytes divide by 1048576, so 5242880 bytes of data and index give 5.00 MB.
    /// </summary>
    public async Task<List<MySqlDatabase>> GetDatabasesAsync(string instanceId, string? connectionString = null)
    {
        var list = new List<MySqlDatabase>();
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(@"
            SELECT s.SCHEMA_NAME,
                   IFNULL(ROUND(SUM(t.DATA_LENGTH+t.INDEX_LENGTH)/1048576,2),0) AS size_mb,
                   s.DEFAULT_CHARACTER_SET_NAME
            FROM information_schema.SCHEMATA s
            LEFT JOIN information_schema.TABLES t ON t.TABLE_SCHEMA=s.SCHEMA_NAME
            WHERE s.SCHEMA_NAME NOT IN ('information_schema','mysql','performance_schema','sys')
            GROUP BY s.SCHEMA_NAME, s.DEFAULT_CHARACTER_SET_NAME
            ORDER BY s.SCHEMA_NAME", conn);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new MySqlDatabase(r.GetString(0), Convert.ToDouble(r.GetDecimal(1)), r.GetString(2)));
        return await _owner.FilterOwnedAsync("MySql", instanceId, list, d => d.Name);
    }

    /// <summary>
    /// Validation runs on the unprefixed name; backticks are quoted by doubling.
    /// </summary>
    public async Task CreateDatabaseAsync(string instanceId, string dbName, string? connectionString = null)
    {
        if (!_validation.IsValidDatabaseName(dbName))
            throw new ArgumentException("Invalid database name.");
        dbName = await _owner.ApplyPrefixAsync(dbName);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand($"CREATE DATABASE `{EscapeIdentifier(dbName)}`", conn);
        await cmd.ExecuteNonQueryAsync();
        // Registration follows the CREATE, so a failed CREATE leaves no record.
        await _owner.RegisterAsync("MySql", instanceId, dbName);
        await _eventLog.LogAsync(EventSource.Databases, EventType.Info,
            $"MySQL database created: {dbName}", _currentUser.UserId);
    }

    public async Task DropDatabaseAsync(string instanceId, string dbName, string? connectionString = null)
    {
        if (!_validation.IsValidDatabaseName(dbName))
            throw new ArgumentException("Invalid database name.");
        await _owner.AssertOwnershipAsync("MySql", instanceId, dbName);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // Unlike the SQL Server path, no sessions are forced off first; the drop runs directly.
        await using var cmd = new MySqlCommand($"DROP DATABASE `{EscapeIdentifier(dbName)}`", conn);
        await cmd.ExecuteNonQueryAsync();
        await _owner.UnregisterAsync("MySql", instanceId, dbName);
        await _eventLog.LogAsync(EventSource.Databases, EventType.Warning,
            $"MySQL database dropped: {dbName}", _currentUser.UserId);
    }

    /// <summary>
    /// Grants are not read here, so every user carries an empty list. Ownership is matched on both
    /// name and host.
    /// </summary>
    public async Task<List<MySqlUser>> GetUsersAsync(string instanceId, string? connectionString = null)
    {
        var list = new List<MySqlUser>();
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            @"SELECT User, Host FROM mysql.user
              WHERE User NOT IN ('mysql.sys','mysql.session','mysql.infoschema','debian-sys-maint')
              ORDER BY User", conn);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new MySqlUser(r.GetString(0), r.GetString(1), []));
        // The same user name with two hosts is two accounts, so both fields form the key.
        return await _owner.FilterOwnedUsersAsync("MySql", instanceId, list, u => u.Username, u => u.Host);
    }

    /// <summary>
    /// Host defaults to "%", which MySQL treats as any host; the same host must be passed later to
    /// drop or grant on this account.
    /// </summary>
    public async Task CreateUserAsync(string instanceId, string username, string password, string host = "%", string? connectionString = null)
    {
        if (!_validation.IsValidUsername(username))
            throw new ArgumentException("Invalid MySQL username.");
        username = await _owner.ApplyPrefixAsync(username);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // The account is created first and the password set by a separate ALTER, with name, host
        // and password all bound as parameters in the user@host form.
        await using var cmd = new MySqlCommand(
            $"CREATE USER @user@@host IMPLICIT; ALTER USER @user@@host IDENTIFIED BY @pass", conn);
        cmd.Parameters.AddWithValue("@user", username);
        cmd.Parameters.AddWithValue("@host", host);
        cmd.Parameters.AddWithValue("@pass", password);
        await cmd.ExecuteNonQueryAsync();
        await _owner.RegisterUserAsync("MySql", instanceId, username, host);
        await _eventLog.LogAsync(EventSource.Databases, EventType.Info,
            $"MySQL user created: {username}", _currentUser.UserId);
    }

    public async Task DropUserAsync(string instanceId, string username, string host = "%", string? connectionString = null)
    {
        if (!_validation.IsValidUsername(username))
            throw new ArgumentException("Invalid MySQL username.");
        await _owner.AssertUserOwnershipAsync("MySql", instanceId, username, host);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // IF EXISTS makes dropping an absent account a no-op; registration is removed only after
        // the statement succeeds.
        await using var cmd = new MySqlCommand("DROP USER IF EXISTS @user@@host", conn);
        cmd.Parameters.AddWithValue("@user", username);
        cmd.Parameters.AddWithValue("@host", host);
        await cmd.ExecuteNonQueryAsync();
        await _owner.UnregisterUserAsync("MySql", instanceId, username, host);
        await _eventLog.LogAsync(EventSource.Databases, EventType.Warning,
            $"MySQL user dropped: {username}", _currentUser.UserId);
    }

    /// <summary>
    /// The privilege list is spliced into the statement text, so it is limited to letters, spaces
    /// and commas; a null list is treated as empty and rejected.
    /// </summary>
    public async Task GrantPrivilegesAsync(string instanceId, string username, string dbName, string host = "%", string privileges = "ALL", string? connectionString = null)
    {
        if (!_validation.IsValidUsername(username) || !_validation.IsValidDatabaseName(dbName))
            throw new ArgumentException("Invalid username or database name.");
        if (!Regex.IsMatch(privileges ?? "", @"^[A-Za-z ,]+$"))
            throw new ArgumentException("Invalid privileges.");
        await _owner.AssertOwnershipAsync("MySql", instanceId, dbName);
        await _owner.AssertUserOwnershipAsync("MySql", instanceId, username, host);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // The grant covers every table of the one schema; FLUSH PRIVILEGES runs in the same batch.
        await using var cmd = new MySqlCommand(
            $"GRANT {privileges} ON `{EscapeIdentifier(dbName)}`.* TO @user@@host; FLUSH PRIVILEGES", conn);
        cmd.Parameters.AddWithValue("@user", username);
        cmd.Parameters.AddWithValue("@host", host);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Revokes everything on the schema for that user and host, leaving the account itself in
    /// place.
    /// </summary>
    public async Task RevokePrivilegesAsync(string instanceId, string username, string dbName, string host = "%", string? connectionString = null)
    {
        if (!_validation.IsValidUsername(username) || !_validation.IsValidDatabaseName(dbName))
            throw new ArgumentException("Invalid username or database name.");
        await _owner.AssertOwnershipAsync("MySql", instanceId, dbName);
        await _owner.AssertUserOwnershipAsync("MySql", instanceId, username, host);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            $"REVOKE ALL PRIVILEGES ON `{EscapeIdentifier(dbName)}`.* FROM @user@@host; FLUSH PRIVILEGES", conn);
        cmd.Parameters.AddWithValue("@user", username);
        cmd.Parameters.AddWithValue("@host", host);
        await cmd.ExecuteNonQueryAsync();
    }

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
    /// Doubling a backtick is how a quoted MySQL identifier carries a literal one, for example a`b
    /// becomes `a``b`.
    /// </summary>
    private static string EscapeIdentifier(string s) => s.Replace("`", "``");
}
