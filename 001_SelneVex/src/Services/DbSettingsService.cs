/*
 * Keeps database connection settings in one JSON file: a global server entry for each of MySQL,
 * SQL Server, PostgreSQL and MongoDB, credential profiles keyed by instance id, and a list of
 * server groups. Every read goes through Load, which caches the parsed file in a static field
 * shared by all instances. Every write takes the static semaphore, changes that cached object,
 * rewrites the whole file with Persist and, unless it only records a test result or finds no
 * matching group, logs an event with the current user's id. Passwords are kept only as
 * EncryptionService output and are decrypted when a connection string is built.
 */
using MongoDB.Driver;
using MySqlConnector;
using Npgsql;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// CRUD for Database Settings — one global server per engine + per-instance credential profiles.
/// Passwords are encrypted before being written to disk.
/// </summary>
public class DbSettingsService : IDbSettingsService
{
    // ── File paths ────────────────────────────────────────────────────────────
    private string FilePath =>
        _config["Database:SettingsPath"] ?? @"C:\selnevex.com\data\dbsettings.json";

    /// <summary>
    /// Static, so it serialises writers across every instance of the service, not just within one;
    /// readers do not take it.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Supplies the settings file path and the fallback connection strings used while an engine is
    /// not configured.
    /// </summary>
    private readonly IConfiguration _config;
    private readonly EncryptionService _enc;
    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;

    /// <summary>
    /// All four dependencies are injected and only stored here; no file access happens until the
    /// first Load.
    /// </summary>
    public DbSettingsService(
        IConfiguration config,
        EncryptionService enc,
        IEventLogService eventLog,
        ICurrentUserService currentUser)
    {
        _config = config;
        _enc = enc;
        _eventLog = eventLog;
        _currentUser = currentUser;
    }

    // ── Internal helpers ──────────────────────────────────────────────────────

    private static DbSettingsFile? _cached;

    /// <summary>
    /// Returns the same cached object on every call after the first, so later edits to the file on
    /// disk are not seen. A missing file or unreadable JSON yields empty defaults, and those
    /// defaults stay cached, so the next save writes them over the file.
    /// </summary>
    private DbSettingsFile Load()
    {
        // Cache hit: callers share and may mutate this instance, which is why the save methods
        // change it in place.
        if (_cached != null) return _cached;
        // A missing file is not created here; it first appears on disk when a save calls Persist.
        if (!File.Exists(FilePath)) return _cached = new DbSettingsFile();
        try
        {
            var json = File.ReadAllText(FilePath);
            // The JSON literal null deserialises to null, which is replaced by defaults just like
            // a parse failure.
            _cached = System.Text.Json.JsonSerializer.Deserialize<DbSettingsFile>(json) ?? new DbSettingsFile();
        }
        catch { _cached = new DbSettingsFile(); }
        return _cached;
    }

    /// <summary>
    /// Rewrites the entire file each time, so every section is written from the in-memory object,
    /// not only the section that changed.
    /// </summary>
    private void Persist(DbSettingsFile file)
    {
        // The directory is created on demand, so the first save works even when the data folder
        // does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var json = System.Text.Json.JsonSerializer.Serialize(file,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(FilePath, json);
    }

    // ── Global server settings ────────────────────────────────────────────────

    public DbServerSettings GetMySqlSettings() => Load().MySql;
    /// <summary>
    /// These getters hand out the live cached objects; changing one alters what other callers see,
    /// but nothing is written until a save calls Persist.
    /// </summary>
    public DbServerSettings GetMsSqlSettings() => Load().MsSql;
    public DbServerSettings GetPostgreSqlSettings() => Load().PostgreSql;
    public DbServerSettings GetMongoDbSettings() => Load().MongoDb;

    // ── Profiles ──────────────────────────────────────────────────────────────

    /// <summary>Returns the per-instance profile, or a default built from the global server settings.</summary>
    public DbInstanceProfile GetProfileOrDefault(string instanceId)
    {
        // An explicit profile saved by SaveInstanceProfileAsync always wins over the global
        // fallbacks below.
        var file = Load();
        if (file.InstanceProfiles.TryGetValue(instanceId, out var profile))
            return profile;

        // Fall back to global settings
        if (instanceId.StartsWith("pg_", StringComparison.OrdinalIgnoreCase))
        {
            var g = file.PostgreSql;
            return new DbInstanceProfile
            {
                Username = g.Username ?? "postgres",
                PasswordEncrypted = g.PasswordEncrypted,
            };
        }
        // Prefixes are checked in order, and anything matching none of them falls through to the
        // SQL Server settings; for example "mongo_logs" maps to MongoDB, "mysql8" to MySQL, and
        // "db1" to SQL Server.
        if (instanceId.StartsWith("mongo_", StringComparison.OrdinalIgnoreCase))
        {
            var g = file.MongoDb;
            return new DbInstanceProfile
            {
                Username = g.Username,
                PasswordEncrypted = g.PasswordEncrypted,
            };
        }
        // Unlike the other two prefixes this one has no underscore, so any id starting with
        // "mysql" matches.
        if (instanceId.StartsWith("mysql", StringComparison.OrdinalIgnoreCase))
        {
            var g = file.MySql;
            return new DbInstanceProfile
            {
                Username = g.Username,
                PasswordEncrypted = g.PasswordEncrypted,
            };
        }
        // Only the SQL Server fallback carries the Windows-auth flag; the other engines' profiles
        // keep its default.
        var mssql = file.MsSql;
        return new DbInstanceProfile
        {
            Username = mssql.Username,
            PasswordEncrypted = mssql.PasswordEncrypted,
            UseWindowsAuth = mssql.UseWindowsAuth,
        };
    }

    /// <summary>
    /// Returns null when decryption throws, whereas TryDecrypt returns an empty string and also
    /// skips decryption for null or empty input.
    /// </summary>
    public string? DecryptPassword(string? encrypted)
    {
        try { return _enc.Decrypt(encrypted); }
        catch { return null; }
    }

    // ── Connection string builders ────────────────────────────────────────────

    public string BuildMySqlConnectionString()
    {
        // Until the MySQL settings have been saved once, IsConfigured is false and the connection
        // string comes from configuration or the hard-coded local fallback.
        var s = GetMySqlSettings();
        if (!s.IsConfigured)
            return _config["Database:MySqlConnectionString"] ?? "server=localhost;user=root;password=;";

        // An empty or undecryptable stored password becomes an empty password, not an error.
        var pass = TryDecrypt(s.PasswordEncrypted);
        var host = s.Host ?? "localhost";
        // A port of zero or below means "not set": for example Port 0 gives 3306, Port 3307 stays
        // 3307.
        var port = s.Port > 0 ? s.Port : 3306;

        var builder = new MySqlConnectionStringBuilder
        {
            Server = host,
            Port = (uint)port,
            UserID = s.Username ?? "root",
            Password = pass,
        };
        return builder.ConnectionString;
    }

    /// <summary>
    /// Same flow as the MySQL builder, but SQL Server can use Windows authentication instead of a
    /// user name and password.
    /// </summary>
    public string BuildMsSqlConnectionString()
    {
        var s = GetMsSqlSettings();
        if (!s.IsConfigured)
            return _config["Database:MsSqlConnectionString"]
                ?? "Server=localhost;Integrated Security=true;TrustServerCertificate=true;";

        // SQL Server takes the port inside the data source after a comma, so Host "db01" with Port
        // 1433 becomes "db01,1433"; with Port 0 only the host is used and the client's default
        // applies.
        var server = s.Port > 0 ? $"{s.Host},{s.Port}" : s.Host ?? "localhost";
        var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
        {
            DataSource = server,
            TrustServerCertificate = true,
        };
        if (s.UseWindowsAuth)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            // Only consulted for SQL authentication; the stored user name falls back to "sa" when
            // null.
            builder.UserID = s.Username ?? "sa";
            // NEVER log this value
            builder.Password = TryDecrypt(s.PasswordEncrypted);
        }
        return builder.ConnectionString;
    }

    /// <summary>
    /// Unlike the other builders this one also picks a database, defaulting to "postgres" when none
    /// is stored.
    /// </summary>
    public string BuildPostgreSqlConnectionString()
    {
        var s = GetPostgreSqlSettings();
        if (!s.IsConfigured)
            return _config["Database:PostgreSqlConnectionString"]
                ?? "Host=localhost;Port=5432;Database=postgres;Username=postgres;Password=";

        var pass = TryDecrypt(s.PasswordEncrypted);
        var host = s.Host ?? "localhost";
        var port = s.Port > 0 ? s.Port : 5432;
        var database = string.IsNullOrWhiteSpace(s.Database) ? "postgres" : s.Database!;

        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = host,
            Port = port,
            Database = database,
            Username = s.Username ?? "postgres",
            Password = pass, // NEVER log this value.
        };
        return builder.ConnectionString;
    }

    /// <summary>
    /// Builds a MongoDB URI by hand rather than through a builder, so escaping is done explicitly
    /// below.
    /// </summary>
    public string BuildMongoDbConnectionString()
    {
        var s = GetMongoDbSettings();
        if (!s.IsConfigured)
            return _config["Database:MongoDbConnectionString"]
                ?? "mongodb://localhost:27017";

        var host = s.Host ?? "localhost";
        var port = s.Port > 0 ? s.Port : 27017;

        if (string.IsNullOrWhiteSpace(s.Username))
            return $"mongodb://{host}:{port}";

        var pass = TryDecrypt(s.PasswordEncrypted);
        // Escaping keeps reserved characters from breaking the URI, so a user "ops@site" is
        // written as "ops%40site".
        var encodedUser = Uri.EscapeDataString(s.Username);
        var encodedPass = Uri.EscapeDataString(pass); // NEVER log this value.
        // The Database field holds the authentication database for MongoDB, defaulting to "admin".
        var authSource = string.IsNullOrWhiteSpace(s.Database)
            ? "admin"
            : s.Database;
        return $"mongodb://{encodedUser}:{encodedPass}@{host}:{port}/?authSource={authSource}";
    }

    // ── Save — global server settings ─────────────────────────────────────────

    public async Task SaveMySqlSettingsAsync(string host, int port, string username, string? password)
    {
        // Load and Persist run inside the lock so two concurrent saves cannot interleave their
        // read-modify-write of the shared cache.
        await _lock.WaitAsync();
        try
        {
            var file = Load();
            // The whole section is replaced, so saving with an empty password clears any stored
            // one rather than keeping it.
            file.MySql = new DbServerSettings
            {
                Host = host.Trim(),
                Port = port > 0 ? port : 3306,
                Username = username.Trim(),
                PasswordEncrypted = string.IsNullOrEmpty(password) ? null : _enc.Encrypt(password),
                IsConfigured = true,
            };
            // The cache is pointed at the object just written so later reads match the file.
            Persist(file); _cached = file;
            // The log records the untrimmed arguments and the port as passed in, not the defaulted
            // value that was stored.
            await _eventLog.LogAsync(EventSource.Databases, EventType.Info,
                $"MySQL settings updated: {username}@{host}:{port}", _currentUser.UserId);
        }
        finally { _lock.Release(); }
    }

    public async Task SaveMsSqlSettingsAsync(
        string server, int port, bool windowsAuth, string? username, string? password)
    {
        await _lock.WaitAsync();
        try
        {
            var file = Load();
            // Unlike the other engines, the port is stored as given with no default; zero later
            // means host-only in the connection string.
            file.MsSql = new DbServerSettings
            {
                Host = server.Trim(),
                Port = port,
                UseWindowsAuth = windowsAuth,
                Username = windowsAuth ? null : username!.Trim(),
                PasswordEncrypted = windowsAuth || string.IsNullOrEmpty(password)
                                           ? null : _enc.Encrypt(password),
                IsConfigured = true,
            };
            Persist(file); _cached = file;
            await _eventLog.LogAsync(EventSource.Databases, EventType.Info,
                $"MSSQL settings updated: {server}:{port} winAuth={windowsAuth}", _currentUser.UserId);
        }
        finally { _lock.Release(); }
    }

    public async Task SavePostgreSqlSettingsAsync(
        string host, int port, string username, string? password, string? database)
    {
        await _lock.WaitAsync();
        try
        {
            var file = Load();
            // The database defaults to "postgres" at save time as well as in the connection string
            // builder.
            file.PostgreSql = new DbServerSettings
            {
                Host = host.Trim(),
                Port = port > 0 ? port : 5432,
                Username = username.Trim(),
                Database = string.IsNullOrWhiteSpace(database) ? "postgres" : database.Trim(),
                PasswordEncrypted = string.IsNullOrEmpty(password) ? null : _enc.Encrypt(password),
                IsConfigured = true,
            };
            Persist(file); _cached = file;
            await _eventLog.LogAsync(EventSource.Databases, EventType.Info,
                $"PostgreSQL settings updated: {username}@{host}:{port}", _currentUser.UserId);
        }
        finally { _lock.Release(); }
    }

    public async Task SaveMongoDbSettingsAsync(
        string host, int port, string? username, string? password, string? authDatabase)
    {
        await _lock.WaitAsync();
        try
        {
            var file = Load();
            // The user name may be blank here, which leaves the stored value null and makes the
            // builder produce a URI without credentials.
            file.MongoDb = new DbServerSettings
            {
                Host = host.Trim(),
                Port = port > 0 ? port : 27017,
                Username = string.IsNullOrWhiteSpace(username) ? null : username.Trim(),
                Database = string.IsNullOrWhiteSpace(authDatabase) ? "admin" : authDatabase.Trim(),
                PasswordEncrypted = string.IsNullOrEmpty(password) ? null : _enc.Encrypt(password),
                IsConfigured = true,
            };
            Persist(file);
            _cached = file;
            await _eventLog.LogAsync(EventSource.Databases, EventType.Info,
                $"MongoDB settings updated: {host}:{port}", _currentUser.UserId);
        }
        finally { _lock.Release(); }
    }

    // ── Save — per-instance profile ───────────────────────────────────────────

    public async Task SaveInstanceProfileAsync(
        string instanceId, string? username, string? password, bool windowsAuth)
    {
        await _lock.WaitAsync();
        try
        {
            var file = Load();
            // Inserts or overwrites the profile for this id; an empty password or Windows
            // authentication leaves no stored password.
            file.InstanceProfiles[instanceId] = new DbInstanceProfile
            {
                Username = windowsAuth ? null : username!.Trim(),
                PasswordEncrypted = windowsAuth || string.IsNullOrEmpty(password)
                                           ? null : _enc.Encrypt(password),
                UseWindowsAuth = windowsAuth,
            };
            Persist(file); _cached = file;
            await _eventLog.LogAsync(EventSource.Databases, EventType.Info,
                $"Instance profile updated: {instanceId}", _currentUser.UserId);
        }
        finally { _lock.Release(); }
    }

    // ── Server Groups ─────────────────────────────────────────────────────────

    public List<DbServerGroup> GetServerGroups()
        => Load().ServerGroups;

    /// <summary>
    /// Ids are compared exactly with ==, so lookup is case-sensitive; null is returned when nothing
    /// matches.
    /// </summary>
    public DbServerGroup? GetServerGroup(string id)
        => Load().ServerGroups.FirstOrDefault(g => g.Id == id);

    /// <summary>
    /// Returns the Id of the group it added. The port is stored as given, and the engine string
    /// must match one of the cases in BuildGroupConnectionString to be usable later.
    /// </summary>
    public async Task<string> AddServerGroupAsync(
        string engine, string label, string host, int port,
        bool windowsAuth, string? username, string? password, string? database)
    {
        await _lock.WaitAsync();
        try
        {
            var file = Load();
            var group = new DbServerGroup
            {
                Engine = engine,
                Label = label.Trim(),
                Host = host.Trim(),
                Port = port,
                UseWindowsAuth = windowsAuth,
                Username = windowsAuth ? null : username?.Trim(),
                PasswordEncrypted = !windowsAuth && !string.IsNullOrEmpty(password)
                                            ? _enc.Encrypt(password) : null,
                Database = string.IsNullOrWhiteSpace(database) ? null : database.Trim(),
                IsEnabled = true,
                CreatedAt = DateTime.UtcNow,
            };
            file.ServerGroups.Add(group);
            Persist(file);
            _cached = file;
            await _eventLog.LogAsync(EventSource.Databases, EventType.Info,
                $"DB server group added: [{engine}] {label} → {host}:{port}", _currentUser.UserId);
            return group.Id;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// The engine is not among the updatable fields, so a group keeps the engine it was created
    /// with.
    /// </summary>
    public async Task UpdateServerGroupAsync(
        string id, string label, string host, int port,
        bool windowsAuth, string? username, string? newPassword,
        string? database, bool enabled)
    {
        await _lock.WaitAsync();
        try
        {
            var file = Load();
            // An unknown id throws before anything is changed, so the file stays untouched.
            var group = file.ServerGroups.FirstOrDefault(g => g.Id == id)
                        ?? throw new InvalidOperationException($"Server group '{id}' not found.");

            group.Label = label.Trim();
            group.Host = host.Trim();
            group.Port = port;
            group.UseWindowsAuth = windowsAuth;
            group.Username = windowsAuth ? null : username?.Trim();
            group.IsEnabled = enabled;
            group.Database = string.IsNullOrWhiteSpace(database) ? null : database.Trim();

            // Only update password if a new one is provided (blank = keep existing)
            if (!string.IsNullOrEmpty(newPassword))
                group.PasswordEncrypted = _enc.Encrypt(newPassword);
            else if (windowsAuth)
                group.PasswordEncrypted = null;

            Persist(file);
            _cached = file;
            await _eventLog.LogAsync(EventSource.Databases, EventType.Info,
                $"DB server group updated: {id} ({label}) → {host}:{port}", _currentUser.UserId);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Deleting an id that does not exist returns without writing or logging, so repeated deletes
    /// are harmless.
    /// </summary>
    public async Task DeleteServerGroupAsync(string id)
    {
        await _lock.WaitAsync();
        try
        {
            var file = Load();
            var group = file.ServerGroups.FirstOrDefault(g => g.Id == id);
            if (group == null) return;
            file.ServerGroups.Remove(group);
            Persist(file);
            _cached = file;
            // Deletions are logged as warnings, while additions and updates are logged as info.
            await _eventLog.LogAsync(EventSource.Databases, EventType.Warning,
                $"DB server group deleted: {id} ({group.Label})", _currentUser.UserId);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Stamps the latest connection test outcome and its UTC time; this write, unlike the others,
    /// adds no event-log entry.
    /// </summary>
    public async Task RecordGroupTestResultAsync(string id, bool ok)
    {
        await _lock.WaitAsync();
        try
        {
            var file = Load();
            var group = file.ServerGroups.FirstOrDefault(g => g.Id == id);
            if (group == null) return;
            group.LastTestOk = ok;
            group.LastTestedAt = DateTime.UtcNow;
            Persist(file);
            _cached = file;
        }
        finally { _lock.Release(); }
    }

    // ── Connection string builder for a group ─────────────────────────────────

    public string BuildGroupConnectionString(DbServerGroup group)
    {
        var pass = TryDecrypt(group.PasswordEncrypted);
        // Engine names are matched exactly and case-sensitively; any other value throws
        // NotSupportedException.
        switch (group.Engine)
        {
            case "MySQL":
                // The port is used as stored with no default, unlike the PostgreSQL case below.
                return new MySqlConnectionStringBuilder
                {
                    Server = group.Host,
                    Port = (uint)group.Port,
                    UserID = string.IsNullOrWhiteSpace(group.Username)
                                 ? "root" : group.Username,
                    Password = pass,
                }.ConnectionString;

            case "MsSql":
            {
                // Same comma form as the global SQL Server builder, for example "db01,1433".
                var server = group.Port > 0 ? $"{group.Host},{group.Port}" : group.Host;
                var b = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
                {
                    DataSource = server,
                    TrustServerCertificate = true,
                };
                if (group.UseWindowsAuth)
                    b.IntegratedSecurity = true;
                else
                {
                    b.UserID = string.IsNullOrWhiteSpace(group.Username) ? "sa" : group.Username;
                    b.Password = pass; // NEVER log
                }
                return b.ConnectionString;
            }

            case "PostgreSQL":
                return new NpgsqlConnectionStringBuilder
                {
                    Host = group.Host,
                    Port = group.Port > 0 ? group.Port : 5432,
                    Database = string.IsNullOrWhiteSpace(group.Database)
                                   ? "postgres" : group.Database,
                    Username = string.IsNullOrWhiteSpace(group.Username)
                                   ? "postgres" : group.Username,
                    Password = pass,
                }.ConnectionString;

            case "MongoDB":
                // The stored port is used directly, and credentials and authSource are added only
                // when a user name is present, with both parts escaped.
                return string.IsNullOrWhiteSpace(group.Username)
                           ? $"mongodb://{group.Host}:{group.Port}"
                           : $"mongodb://{Uri.EscapeDataString(group.Username)}:" +
                                          $"{Uri.EscapeDataString(pass)}@" +
                                          $"{group.Host}:{group.Port}/" +
                                          $"?authSource={(string.IsNullOrWhiteSpace(group.Database) ? "admin" : group.Database)}";

            default:
                throw new NotSupportedException($"Unknown engine: {group.Engine}");
        }
    }

    /// <summary>
    /// Null or empty input returns an empty string without calling the decryptor; a decryption
    /// exception also yields an empty string, so builders never throw on a bad secret.
    /// </summary>
    private string TryDecrypt(string? encrypted)
    {
        if (string.IsNullOrEmpty(encrypted)) return string.Empty;
        try { return _enc.Decrypt(encrypted); }
        catch { return string.Empty; }
    }
}

/// <summary>
/// Positional records: each parameter becomes an init-only property and instances compare by value.
/// </summary>
public record DbExportResult(string FilePath, string FileName, string ContentType);
public record DbImportResult(bool Success, string? Message);
