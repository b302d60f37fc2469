/*
 * Gives a non-admin caller a connection string that uses a login limited to one hosted database
 * instead of the instance's root credentials. It returns null for admins, when
 * Security:ScopedDbEditorLogins is off, for engines other than MySQL and MsSql, and when the
 * caller neither owns nor resells the matching HostedDatabases row. Otherwise it reuses the login
 * stored encrypted on that row or creates one, and passes it to ProvisionAsync, which uses the
 * root connection to bring the server login, password and rights in line. The row is the only
 * place the login is kept between calls.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

public class ScopedDbLoginService : IScopedDbLoginService
{
    private readonly IDbContextFactory<AppDbContext> _dbf;
    private readonly IDbInstanceService              _instances;
    private readonly ICurrentUserService             _currentUser;
    private readonly EncryptionService               _encryption;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly IEventLogService                _eventLog;

    public ScopedDbLoginService(
        IDbContextFactory<AppDbContext> dbf,
        IDbInstanceService instances,
        ICurrentUserService currentUser,
        EncryptionService encryption,
        Microsoft.Extensions.Configuration.IConfiguration config,
        IEventLogService eventLog)
    {
        _dbf         = dbf;
        _instances   = instances;
        _currentUser = currentUser;
        _encryption  = encryption;
        _config      = config;
        _eventLog    = eventLog;
    }

    public async Task<string?> TryGetScopedConnectionStringAsync(string engine, string instanceId, string dbName)
    {
        if (_currentUser.Role == "Admin") return null; // admins use the root instance connection

        // Admin-controlled master switch, read per call (defaults to enabled).
        if (!_config.GetValue<bool>("Security:ScopedDbEditorLogins", defaultValue: true))
            return null;

        // Only these two exact strings are handled; any other value, including a different case
        // such as "mysql", yields null.
        bool isMySql = engine == "MySQL";
        bool isMsSql = engine == "MsSql";
        if (!isMySql && !isMsSql)
            return null;

        string uid        = _currentUser.UserId;
        // The candidate name is "vpe_" plus the absolute hash in at least eight lowercase hex
        // digits, so a hash of -255 gives "vpe_000000ff". It is used only when the row has no
        // stored login; once saved, the stored name wins.
        string loginUser  = $"vpe_{Math.Abs($"{engine}|{instanceId}|{dbName}".GetHashCode()):x8}";

        await using var db = await _dbf.CreateDbContextAsync();

        // The owner-or-reseller test keeps a caller to their own databases; a row belonging to
        // someone else reads as not found.
        var row = await db.HostedDatabases.FirstOrDefaultAsync(h =>
            h.Engine == engine &&
            h.InstanceId == instanceId &&
            h.DbName == dbName &&
            (h.OwnerId == uid || h.ResellerId == uid));
        if (row == null) return null;

        string password;
        if (!string.IsNullOrEmpty(row.EditorLoginUser) && !string.IsNullOrEmpty(row.EditorLoginPasswordEncrypted))
        {
            loginUser = row.EditorLoginUser;
            password  = _encryption.Decrypt(row.EditorLoginPasswordEncrypted);
            // Provisioning runs on every call, so a login that was dropped, had its password
            // changed or lost its grant is restored from the stored values first.
            await ProvisionAsync(engine, instanceId, dbName, loginUser, password);
        }
        else
        {
            password = PasswordGenerator.Generate(24);
            // The login is created before the row is saved; if ProvisionAsync throws, nothing is
            // written and the next call starts over with a new password.
            await ProvisionAsync(engine, instanceId, dbName, loginUser, password);
            row.EditorLoginUser              = loginUser;
            row.EditorLoginPasswordEncrypted = _encryption.Encrypt(password);
            await db.SaveChangesAsync();
            await _eventLog.LogAsync(EventSource.Databases, EventType.Info, $"Provisioned scoped SQL-editor login for {engine} database '{dbName}'.", uid);
        }

        return _instances.BuildScopedConnectionString(instanceId, dbName, loginUser, password);
    }

    private async Task ProvisionAsync(string engine, string instanceId, string dbName, string loginUser, string password)
    {
        string rootConn = _instances.BuildConnectionString(instanceId);

        if (engine == "MySQL")
        {
            await using var conn = new MySqlConnection(rootConn);
            await conn.OpenAsync();

            // Backticks and single quotes are doubled so the values stay inside their quoted
            // identifier or string. In the granted database name, _ and % would be wildcards, so
            // they are escaped as MySqlService escapes them for its grants.
            string escUser = loginUser.Replace("`", "``").Replace("'", "''");
            string escDb   = MySqlService.EscapeGrantPattern(dbName).Replace("`", "``");

            // CREATE USER IF NOT EXISTS leaves an existing account's password alone, so the ALTER
            // USER that follows is what sets the password in both cases. The account is bound to
            // host localhost only.
            await using (var create = new MySqlCommand(
                "CREATE USER IF NOT EXISTS '" + escUser + "'@'localhost' IDENTIFIED BY @pwd", conn))
            {
                create.Parameters.AddWithValue("@pwd", password);
                await create.ExecuteNonQueryAsync();
            }
            await using (var alter = new MySqlCommand(
                "ALTER USER '" + escUser + "'@'localhost' IDENTIFIED BY @pwd", conn))
            {
                alter.Parameters.AddWithValue("@pwd", password);
                await alter.ExecuteNonQueryAsync();
            }
            // Grants everything on every object in this one database and nothing elsewhere.
            await using (var grant = new MySqlCommand(
                $"GRANT ALL PRIVILEGES ON `{escDb}`.* TO '{escUser}'@'localhost'; FLUSH PRIVILEGES", conn))
            {
                await grant.ExecuteNonQueryAsync();
            }
        }
        else // MSSQL
        {
            await using var conn = new SqlConnection(rootConn);
            await conn.OpenAsync();

            // Doubling ] keeps each name inside its bracketed identifier where it is spliced into
            // the statement text.
            string escUser = loginUser.Replace("]", "]]");
            string escDb   = dbName.Replace("]", "]]");

            // sp_addlogin runs only when no server principal has this name, so repeated calls do
            // not fail on an existing login.
            await using (var login = new SqlCommand(
                "IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = @n) EXEC sp_addlogin @n, @p", conn))
            {
                login.Parameters.AddWithValue("@n", loginUser);
                login.Parameters.AddWithValue("@p", password);
                await login.ExecuteNonQueryAsync();
            }
            // ALTER LOGIN takes no variable as its password, so the statement is built on the
            // server from the parameters, each quoted by QUOTENAME.
            await using (var alt = new SqlCommand(
                "DECLARE @sql nvarchar(max) = N'ALTER LOGIN ' + QUOTENAME(@n) + N' WITH PASSWORD = ' + QUOTENAME(@p, '''') + " +
                "N', DEFAULT_DATABASE = ' + QUOTENAME(@d); EXEC (@sql)", conn))
            {
                alt.Parameters.AddWithValue("@n", loginUser);
                alt.Parameters.AddWithValue("@p", password);
                alt.Parameters.AddWithValue("@d", dbName);
                await alt.ExecuteNonQueryAsync();
            }
            // USE moves this batch into the hosted database, where the user is created for the
            // login of the same name and added to db_owner, giving full rights within that
            // database only.
            await using (var user = new SqlCommand(
                $"USE [{escDb}]; " +
                "IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = @n) " +
                $"CREATE USER [{escUser}] FOR LOGIN [{escUser}]; " +
                $"EXEC sp_addrolemember 'db_owner', [{escUser}]", conn))
            {
                user.Parameters.AddWithValue("@n", loginUser);
                await user.ExecuteNonQueryAsync();
            }
        }
    }
}
