/*
 * Manages databases, user accounts and database grants on a MySQL-compatible server, either the
 * panel's own or one given by connection string. Every public method opens its own connection
 * through Open and disposes it with await using. Changing calls validate their inputs and, except
 * for creation, check ownership under the engine tag "MySQL" before touching the server. They
 * register, unregister and log only after the server statement has returned. Names and hosts are
 * spliced into SQL through the escapers at the end, and passwords and lookup values are bound as
 * parameters. Grant names also get their wildcards escaped, so revoke and grant listing look for
 * both the escaped and the plain stored form.
 */
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using SelneVex.Models;

namespace SelneVex.Services;

public partial class MySqlService : IMySqlService
{
    private readonly IConfiguration                      _config;
    private readonly IEventLogService                    _eventLog;
    private readonly ICurrentUserService                 _currentUser;
    private readonly InputValidationService              _validation;
    private readonly IDbSettingsService                  _dbSettings;
    /// <summary>
    /// Ownership registry keyed by the engine tag "MySQL", an instance id and a name. Listings
    /// filter through it and changes check or update it, so the tag must be spelled the same in
    /// every call.
    /// </summary>
    private readonly IHostedDatabaseService              _owner;

    public MySqlService(
        IConfiguration config,
        IEventLogService eventLog,
        ICurrentUserService currentUser,
        InputValidationService validation,
        IDbSettingsService dbSettings,
        IHostedDatabaseService owner)
    {
        _config      = config;
        _eventLog    = eventLog;
        _currentUser = currentUser;
        _validation  = validation;
        _dbSettings  = dbSettings;
        _owner       = owner;
    }

    private MySqlConnection Open(string? cs = null) =>
        new MySqlConnection(cs ?? _dbSettings.BuildMySqlConnectionString());

    /// <summary>
    /// Any failure returns the fixed "not connected" text; a null VERSION() result still yields
    /// "MySQL " with nothing after it.
    /// </summary>
    public async Task<string> GetServerVersionAsync(string? connectionString = null)
    {
        try
        {
            await using var conn = Open(connectionString);
            await conn.OpenAsync();
            await using var cmd  = conn.CreateCommand();
            cmd.CommandText      = "SELECT VERSION()";
            var version          = await cmd.ExecuteScalarAsync();
            return $"MySQL {version}";
        }
        catch { return "MySQL (not connected)"; }
    }

    public async Task<List<MySqlDatabase>> GetDatabasesAsync(string instanceId, string? connectionString = null)
    {
        var list = new List<MySqlDatabase>();
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // The LEFT JOIN keeps schemas that have no tables, and IFNULL turns their missing lengths
        // into 0. Data plus index bytes are divided by 1024 twice, so 3,145,728 bytes show as 3.00
        // MB.
        await using var cmd = new MySqlCommand("""
            SELECT s.schema_name,
                   ROUND(SUM(IFNULL(t.data_length + t.index_length, 0)) / 1024 / 1024, 2) AS size_mb,
                   s.default_character_set_name
            FROM information_schema.schemata s
            LEFT JOIN information_schema.tables t ON t.table_schema = s.schema_name
            WHERE s.schema_name NOT IN ('information_schema','performance_schema','mysql','sys')
            GROUP BY s.schema_name, s.default_character_set_name
            ORDER BY s.schema_name
            """, conn);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new MySqlDatabase(r.GetString(0), r.IsDBNull(1) ? 0 : r.GetDouble(1), r.GetString(2)));

        // Callers receive only the list the ownership service returns, matched on Name.
        return await _owner.FilterOwnedAsync("MySQL", instanceId, list, d => d.Name);
    }

    /// <summary>
    /// Only these character sets are accepted, compared case-insensitively; this check is what
    /// allows charset to be written unquoted into the CREATE statement.
    /// </summary>
    private static readonly HashSet<string> AllowedCharsets = new(StringComparer.OrdinalIgnoreCase)
        { "utf8mb4", "utf8", "latin1", "ascii", "utf16", "utf32" };

    public async Task CreateDatabaseAsync(string instanceId, string dbName, string charset = "utf8mb4", string? connectionString = null)
    {
        if (!_validation.IsValidDatabaseName(dbName))
            throw new ArgumentException("Invalid database name.");
        if (!AllowedCharsets.Contains(charset))
            throw new ArgumentException("Unsupported character set.");
        // The prefix is added only after both checks pass on the name as given, so the created,
        // registered and logged name is the prefixed one.
        dbName = await _owner.ApplyPrefixAsync(dbName);

        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // Each accepted charset maps to a fixed collation. The value is lower-cased first because
        // the allow-list ignores case, so "UTF8MB4" still selects utf8mb4_unicode_ci.
        var collation = charset.ToLowerInvariant() switch
        {
            "utf8mb4" => "utf8mb4_unicode_ci",
            "utf8"    => "utf8_unicode_ci",
            "latin1"  => "latin1_swedish_ci",
            "ascii"   => "ascii_general_ci",
            "utf16"   => "utf16_general_ci",
            "utf32"   => "utf32_general_ci",
            _         => charset + "_general_ci"
        };
        // Backticks quote the name with any backtick doubled, so a`b becomes `a``b`.
        await using var cmd = new MySqlCommand(
            $"CREATE DATABASE `{EscapeIdentifier(dbName)}` CHARACTER SET {charset} COLLATE {collation}", conn);
        await cmd.ExecuteNonQueryAsync();
        await _owner.RegisterAsync("MySQL", instanceId, dbName);
        await _eventLog.LogAsync(EventSource.Databases, EventType.Info, $"MySQL database created: {dbName}", _currentUser.UserId);
    }

    public async Task DropDatabaseAsync(string instanceId, string dbName, string? connectionString = null)
    {
        if (!_validation.IsValidDatabaseName(dbName))
            throw new ArgumentException("Invalid database name.");
        await _owner.AssertOwnershipAsync("MySQL", instanceId, dbName);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // IF EXISTS lets the statement succeed when the schema is already gone, so the registry
        // entry is still removed afterwards.
        await using var cmd = new MySqlCommand($"DROP DATABASE IF EXISTS `{EscapeIdentifier(dbName)}`", conn);
        await cmd.ExecuteNonQueryAsync();
        await _owner.UnregisterAsync("MySQL", instanceId, dbName);
        await _eventLog.LogAsync(EventSource.Databases, EventType.Warning, $"MySQL database dropped: {dbName}", _currentUser.UserId);
    }

    public async Task<List<MySqlUser>> GetUsersAsync(string instanceId, string? connectionString = null)
    {
        var list = new List<MySqlUser>();
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // If reading mysql.user raises a server error, the accounts are read from
        // mysql.global_priv instead, on the same open connection and with a shorter list of
        // excluded system accounts.
        try
        {
            // Only name and host are read; each account gets a new empty list as its third value.
            await using var cmd = new MySqlCommand(
                "SELECT User, Host FROM mysql.user WHERE User NOT IN " +
                "('root','mysql.sys','mysql.infoschema','mysql.session','mariadb.sys','PUBLIC','') ORDER BY User", conn);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(new(r.GetString(0), r.GetString(1), new List<string>()));
        }
        catch (MySqlConnector.MySqlException)
        {
            await using var cmd = new MySqlCommand(
                "SELECT User, Host FROM mysql.global_priv WHERE User NOT IN " +
                "('root','mariadb.sys','PUBLIC','') ORDER BY User", conn);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(new(r.GetString(0), r.GetString(1), new List<string>()));
        }
        // Matched on both username and host, because a MySQL account is a user@host pair and one
        // name can exist under several hosts.
        return await _owner.FilterOwnedUsersAsync("MySQL", instanceId, list, u => u.Username, u => u.Host);
    }

    public async Task CreateUserAsync(string instanceId, string username, string password, string host = "localhost", string? connectionString = null)
    {
        if (!_validation.IsValidUsername(username))
            throw new ArgumentException("Invalid username.");
        if (!_validation.IsValidMySqlHost(host))
            throw new ArgumentException("Invalid host.");
        username = await _owner.ApplyPrefixAsync(username);

        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // The account name and host are single-quoted literals escaped by EscapeString, while the
        // password is bound as @pwd.
        await using var cmd = new MySqlCommand(
            $"CREATE USER '{EscapeString(username)}'@'{EscapeString(host)}' IDENTIFIED BY @pwd", conn);
        cmd.Parameters.AddWithValue("@pwd", password);
        await cmd.ExecuteNonQueryAsync();
        await _owner.RegisterUserAsync("MySQL", instanceId, username, host);
        await _eventLog.LogAsync(EventSource.Databases, EventType.Info, $"MySQL user created: {username}@{host}", _currentUser.UserId);
    }

    public async Task DropUserAsync(string instanceId, string username, string host = "localhost", string? connectionString = null)
    {
        if (!_validation.IsValidUsername(username))
            throw new ArgumentException("Invalid username.");
        if (!_validation.IsValidMySqlHost(host))
            throw new ArgumentException("Invalid host.");
        // No prefix is added here, so the full stored account name is expected.
        await _owner.AssertUserOwnershipAsync("MySQL", instanceId, username, host);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            $"DROP USER IF EXISTS '{EscapeString(username)}'@'{EscapeString(host)}'", conn);
        await cmd.ExecuteNonQueryAsync();
        await _owner.UnregisterUserAsync("MySQL", instanceId, username, host);
        await _eventLog.LogAsync(EventSource.Databases, EventType.Warning, $"MySQL user dropped: {username}@{host}", _currentUser.UserId);
    }

    public async Task GrantAsync(string instanceId, string dbName, string username, string host = "localhost", string? connectionString = null)
    {
        if (!_validation.IsValidDatabaseName(dbName))
            throw new ArgumentException("Invalid DB name.");
        if (!_validation.IsValidUsername(username))
            throw new ArgumentException("Invalid username.");
        if (!_validation.IsValidMySqlHost(host))
            throw new ArgumentException("Invalid host.");
        await _owner.AssertOwnershipAsync("MySQL", instanceId, dbName);
        await _owner.AssertUserOwnershipAsync("MySQL", instanceId, username, host);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // The name is first wildcard-escaped so the grant covers only this database, and then its
        // backticks are doubled: shop_1 is granted as `shop\_1`.*. FLUSH PRIVILEGES runs in the
        // same batch.
        await using var cmd = new MySqlCommand(
            $"GRANT ALL PRIVILEGES ON `{EscapeIdentifier(EscapeGrantPattern(dbName))}`.* TO '{EscapeString(username)}'@'{EscapeString(host)}'; FLUSH PRIVILEGES",
            conn);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task RevokeAsync(string instanceId, string dbName, string username, string host = "localhost", string? connectionString = null)
    {
        if (!_validation.IsValidDatabaseName(dbName))
            throw new ArgumentException("Invalid DB name.");
        if (!_validation.IsValidUsername(username))
            throw new ArgumentException("Invalid username.");
        if (!_validation.IsValidMySqlHost(host))
            throw new ArgumentException("Invalid host.");
        await _owner.AssertOwnershipAsync("MySQL", instanceId, dbName);
        await _owner.AssertUserOwnershipAsync("MySQL", instanceId, username, host);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // A grant made before names were escaped is stored under the plain name; that form is
        // revoked when it is the one on record.
        await using var find = new MySqlCommand(
            "SELECT COUNT(*) FROM mysql.db WHERE Db = @db AND User = @user AND Host = @host", conn);
        find.Parameters.AddWithValue("@db", dbName);
        find.Parameters.AddWithValue("@user", username);
        find.Parameters.AddWithValue("@host", host);
        // For shop_1, a mysql.db row under the plain name makes the revoke target `shop_1`. With
        // no such row the escaped `shop\_1` is used, which is the form GrantAsync writes.
        var grantName = Convert.ToInt64(await find.ExecuteScalarAsync()) > 0 ? dbName : EscapeGrantPattern(dbName);
        await using var cmd = new MySqlCommand(
            $"REVOKE ALL PRIVILEGES ON `{EscapeIdentifier(grantName)}`.* FROM '{EscapeString(username)}'@'{EscapeString(host)}'; FLUSH PRIVILEGES",
            conn);
        await cmd.ExecuteNonQueryAsync();
    }

    // Returns the set of "user@host" grantees that currently have access to a
    // given database, by querying mysql.db.
    public async Task<HashSet<string>> GetGrantedUsersAsync(string instanceId, string dbName, string? connectionString = null)
    {
        if (!_validation.IsValidDatabaseName(dbName))
            throw new ArgumentException("Invalid DB name.");
        await _owner.AssertOwnershipAsync("MySQL", instanceId, dbName);

        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        // Both the plain and the wildcard-escaped name are matched, so grants written either way
        // are found. A user granted under both forms appears once, because the set drops
        // duplicates.
        await using var cmd = new MySqlCommand(
            "SELECT User, Host FROM mysql.db WHERE Db = @db OR Db = @dbp", conn);
        cmd.Parameters.AddWithValue("@db", dbName);
        cmd.Parameters.AddWithValue("@dbp", EscapeGrantPattern(dbName));
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            result.Add($"{r.GetString(0)}@{r.GetString(1)}");
        return result;
    }

    /// <summary>
    /// Any exception becomes false instead of propagating, and the connection is disposed on both
    /// paths.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string? connectionString = null)
    {
        try { await using var conn = Open(connectionString); await conn.OpenAsync(); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Doubles backticks so the text can sit inside a backtick-quoted identifier.
    /// </summary>
    static string EscapeIdentifier(string s) => s.Replace("`", "``");
    /// <summary>
    /// In a grant's database name, _ and % are wildcards unless preceded by a backslash.
    /// </summary>
    internal static string EscapeGrantPattern(string s) => s.Replace("_", "\\_").Replace("%", "\\%");
    /// <summary>
    /// Backslashes are doubled before quotes are escaped, because in the other order the backslash
    /// added before a quote would itself be doubled. So o'k becomes o\'k, and a\b becomes a\\b.
    /// </summary>
    static string EscapeString(string s)     => s.Replace("\\", "\\\\").Replace("'", "\\'");
}
