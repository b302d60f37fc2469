/*
 * Builds a list of database servers for MySQL/MariaDB, SQL Server, PostgreSQL and MongoDB, and
 * turns a chosen instance id into a connection string or a version label. Each engine's
 * Get…InstancesAsync finds local Windows services (through WMI or the registry), adds a fallback
 * entry when it finds none, and appends enabled saved server groups from the settings service. It
 * then stores the list in that engine's cache field. GetInstance reads only those caches, so the
 * connection builders see a discovered host and port only after discovery for that engine has run;
 * otherwise they fall back to localhost and a default port. Instance ids carry prefixes such as
 * mysql_, mssql_, pg_, mongo_, group_ or *_default, and BuildConnectionString,
 * BuildScopedConnectionString and GetEngineForInstance all branch on them.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace SelneVex.Services;

public class DbInstanceService : IDbInstanceService
{
    private readonly IDbSettingsService _settings;
    /// <summary>
    /// A null cache means discovery has not run yet for that engine. Nothing in this class clears
    /// these fields, so services started later or groups saved later appear only in a new instance
    /// of the service.
    /// </summary>
    private List<DbInstance>? _mysqlCache;
    private List<DbInstance>? _mssqlCache;
    private List<DbInstance>? _pgCache;
    private List<DbInstance>? _mongoCache;

    public DbInstanceService(IDbSettingsService settings) => _settings = settings;

    // ── Discovery ─────────────────────────────────────────────────────────

    public async Task<List<DbInstance>> GetMySqlInstancesAsync()
    {
        // Returns the cached list object itself, not a copy, so a caller that changes it changes
        // what later calls and GetInstance see.
        if (_mysqlCache != null) return _mysqlCache;
        var list = new List<DbInstance>();

        try
        {
            // The WQL LIKE patterns match service names beginning with MySQL or MariaDB. The empty
            // catch below turns any WMI failure into an empty list, so the fallback entry takes
            // over.
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name, State FROM Win32_Service WHERE Name LIKE 'MySQL%' OR Name LIKE 'MariaDB%'");
            using var results = searcher.Get();
            foreach (System.Management.ManagementObject svc in results)
            {
                // Each ManagementObject is disposed once its two properties have been read.
                using var s = svc;
                var svcName = s["Name"]?.ToString() ?? "";
                var state = s["State"]?.ToString() ?? "";
                bool running = state.Equals("Running", StringComparison.OrdinalIgnoreCase);
                // The port comes from the service's registry Parameters key, defaulting to 3306.
                int port = ReadMySqlPort(svcName);
                // For example, a running service "MariaDB10" with no Port value becomes id
                // "mysql_MariaDB10" with label "MariaDB — MariaDB10 (:3306)".
                var engine = svcName.StartsWith("MariaDB", StringComparison.OrdinalIgnoreCase) ? "MariaDB" : "MySQL";
                list.Add(new DbInstance($"mysql_{svcName}", "mysql",
                    $"{engine} — {svcName} (:{port})", svcName, "localhost", port, running));
            }
        }
        catch { }

        // The placeholder is marked not running. It keeps the list non-empty even when no groups
        // exist, and BuildConnectionString can still resolve "mysql_default".
        if (list.Count == 0)
            list.Add(new DbInstance("mysql_default", "mysql", "MySQL (localhost:3306)", "MySQL", "localhost", 3306, false));

        // Add connection groups
        foreach (var g in _settings.GetServerGroups().Where(g => g.Engine == "MySQL" && g.IsEnabled))
        {
            // A group whose Id exactly equals an already listed id is skipped, so the list holds
            // no duplicate ids.
            if (!list.Any(i => i.Id == g.Id))
                list.Add(new DbInstance(g.Id, "mysql", g.Label, "", g.Host, g.Port, g.LastTestOk ?? false));
        }

        _mysqlCache = list;
        // All the work above is synchronous; Task.FromResult only wraps the finished list, so the
        // await completes at once.
        return await Task.FromResult(list);
    }

    public async Task<List<DbInstance>> GetMsSqlInstancesAsync()
    {
        if (_mssqlCache != null) return _mssqlCache;
        var list = new List<DbInstance>();

        try
        {
            // The value names under this key are the installed instance names, and "MSSQLSERVER"
            // is the default instance.
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            if (key != null)
            {
                foreach (var name in key.GetValueNames())
                {
                    // A named instance such as "SQLEXPRESS" gives service "MSSQL$SQLEXPRESS",
                    // address "localhost\SQLEXPRESS" and id "mssql_SQLEXPRESS". Every entry
                    // records port 1433, but only the address goes into SQL Server connection
                    // strings later.
                    var svcName = name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                        ? "MSSQLSERVER" : $"MSSQL${name}";
                    var addr = name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                        ? "localhost" : $@"localhost\{name}";
                    var label = name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                        ? $"SQL Server (default) — {addr}"
                        : $"SQL Server — {addr}";
                    // Each instance name costs one extra WMI query to read its service state.
                    bool running = IsServiceRunning(svcName);
                    list.Add(new DbInstance($"mssql_{name}", "mssql", label, svcName, addr, 1433, running));
                }
            }
        }
        catch { }

        if (list.Count == 0)
            list.Add(new DbInstance("mssql_default", "mssql", "SQL Server (localhost)", "MSSQLSERVER", "localhost", 1433, false));

        foreach (var g in _settings.GetServerGroups().Where(g => g.Engine == "MsSql" && g.IsEnabled))
        {
            if (!list.Any(i => i.Id == g.Id))
                list.Add(new DbInstance(g.Id, "mssql", g.Label, "", g.Host, g.Port, g.LastTestOk ?? false));
        }

        _mssqlCache = list;
        return await Task.FromResult(list);
    }

    public async Task<List<DbInstance>> GetPostgreSqlInstancesAsync()
    {
        if (_pgCache != null) return _pgCache;
        var list = new List<DbInstance>();

        // Discover local PostgreSQL Windows services
        try
        {
            // The PostgreSQL port is not read from any configuration; every discovered service is
            // listed at 5432.
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name, State FROM Win32_Service WHERE Name LIKE 'postgresql%'");
            using var results = searcher.Get();
            foreach (System.Management.ManagementObject svc in results)
            {
                using var s = svc;
                var svcName = s["Name"]?.ToString() ?? "";
                var state   = s["State"]?.ToString() ?? "";
                bool running = state.Equals("Running", StringComparison.OrdinalIgnoreCase);
                list.Add(new DbInstance($"pg_{svcName}", "postgresql",
                    $"PostgreSQL — {svcName} (:5432)", svcName, "localhost", 5432, running));
            }
        }
        catch { }

        // Fall back to global settings if nothing found
        if (list.Count == 0)
        {
            // The globally configured server is used only when no local service was found. A port
            // of zero or less becomes 5432, and a null host becomes localhost in the address but
            // is left empty in the label.
            var s2 = _settings.GetPostgreSqlSettings();
            if (s2.IsConfigured)
                list.Add(new DbInstance("postgresql_default", "postgresql",
                    $"PostgreSQL — {s2.Host}:{(s2.Port > 0 ? s2.Port : 5432)}", "", s2.Host ?? "localhost",
                    s2.Port > 0 ? s2.Port : 5432, false));
        }

        // Add saved connection groups
        foreach (var g in _settings.GetServerGroups().Where(g => g.Engine == "PostgreSQL" && g.IsEnabled))
        {
            if (!list.Any(i => i.Id == g.Id))
                list.Add(new DbInstance(g.Id, "postgresql", g.Label, "", g.Host, g.Port, g.LastTestOk ?? false));
        }

        // Always show at least one generic instance
        if (list.Count == 0)
            list.Add(new DbInstance("postgresql_default", "postgresql",
                "PostgreSQL (localhost:5432)", "", "localhost", 5432, false));

        _pgCache = list;
        return await Task.FromResult(list);
    }

    public async Task<List<DbInstance>> GetMongoDbInstancesAsync()
    {
        if (_mongoCache != null) return _mongoCache;
        var list = new List<DbInstance>();

        // Discover local MongoDB Windows services
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name, State FROM Win32_Service WHERE Name LIKE 'MongoDB%'");
            using var results = searcher.Get();
            foreach (System.Management.ManagementObject svc in results)
            {
                using var s = svc;
                var svcName = s["Name"]?.ToString() ?? "";
                var state   = s["State"]?.ToString() ?? "";
                bool running = state.Equals("Running", StringComparison.OrdinalIgnoreCase);
                list.Add(new DbInstance($"mongo_{svcName}", "mongodb",
                    $"MongoDB — {svcName} (:27017)", svcName, "localhost", 27017, running));
            }
        }
        catch { }

        // Fall back to global settings if nothing found
        if (list.Count == 0)
        {
            // The MongoDB fallback follows the same rules as PostgreSQL's, with 27017 replacing a
            // port of zero or less.
            var s2 = _settings.GetMongoDbSettings();
            if (s2.IsConfigured)
                list.Add(new DbInstance("mongodb_default", "mongodb",
                    $"MongoDB — {s2.Host}:{(s2.Port > 0 ? s2.Port : 27017)}", "", s2.Host ?? "localhost",
                    s2.Port > 0 ? s2.Port : 27017, false));
        }

        // Add saved connection groups
        foreach (var g in _settings.GetServerGroups().Where(g => g.Engine == "MongoDB" && g.IsEnabled))
        {
            if (!list.Any(i => i.Id == g.Id))
                list.Add(new DbInstance(g.Id, "mongodb", g.Label, "", g.Host, g.Port, g.LastTestOk ?? false));
        }

        // Always show at least one generic instance
        if (list.Count == 0)
            list.Add(new DbInstance("mongodb_default", "mongodb",
                "MongoDB (localhost:27017)", "", "localhost", 27017, false));

        _mongoCache = list;
        return await Task.FromResult(list);
    }

    /// <summary>
    /// The four discoveries run one after another, and this also fills every cache that GetInstance
    /// depends on. The result is a new list, so changing it leaves the caches untouched.
    /// </summary>
    public async Task<List<DbInstance>> GetAllInstancesAsync()
    {
        var mysql = await GetMySqlInstancesAsync();
        var mssql = await GetMsSqlInstancesAsync();
        var pg    = await GetPostgreSqlInstancesAsync();
        var mongo = await GetMongoDbInstancesAsync();
        return [.. mysql, .. mssql, .. pg, .. mongo];
    }

    public DbInstance? GetInstance(string id)
    {
        // Only cached lists are searched: an id from an engine that has not been discovered yet
        // returns null. When ids repeat across engines, the first match in MySQL, SQL Server,
        // PostgreSQL, MongoDB order wins.
        var all = (_mysqlCache ?? [])
            .Concat(_mssqlCache ?? [])
            .Concat(_pgCache ?? [])
            .Concat(_mongoCache ?? []);
        return all.FirstOrDefault(i => i.Id == id);
    }

    // ── Connection String ─────────────────────────────────────────────────

    public string BuildConnectionString(string instanceId)
    {
        // Saved connection group overrides instance profiles
        if (instanceId.StartsWith("group_", StringComparison.OrdinalIgnoreCase))
        {
            // If no group exists for a "group_" id, execution falls through to the prefix checks
            // below instead of returning here.
            var grp = _settings.GetServerGroup(instanceId);
            if (grp != null) return _settings.BuildGroupConnectionString(grp);
        }

        // PostgreSQL instance format: "pg_{serviceName}"
        if (instanceId.StartsWith("pg_", StringComparison.OrdinalIgnoreCase))
        {
            // Credentials come from the per-instance profile, and host and port from the cached
            // instance. The user defaults to "postgres", and the connection always targets the
            // "postgres" database.
            var pgProfile = _settings.GetProfileOrDefault(instanceId);
            var pgInst    = GetInstance(instanceId);
            var pgHost    = pgInst?.ServerAddress ?? "localhost";
            var pgPort    = pgInst?.Port ?? 5432;
            var pgPwd     = TryDecrypt(pgProfile.PasswordEncrypted);
            var pgUser    = string.IsNullOrEmpty(pgProfile.Username) ? "postgres" : pgProfile.Username;
            return new NpgsqlConnectionStringBuilder { Host = pgHost, Port = pgPort, Database = "postgres", Username = pgUser, Password = pgPwd }.ConnectionString;
        }

        // MongoDB instance format: "mongo_{serviceName}"
        if (instanceId.StartsWith("mongo_", StringComparison.OrdinalIgnoreCase))
        {
            var mongoProfile = _settings.GetProfileOrDefault(instanceId);
            var mongoInst    = GetInstance(instanceId);
            var mongoHost    = mongoInst?.ServerAddress ?? "localhost";
            var mongoPort    = mongoInst?.Port ?? 27017;

            // With no stored user name the URI carries no credentials or authSource.
            if (string.IsNullOrEmpty(mongoProfile.Username))
                return $"mongodb://{mongoHost}:{mongoPort}";

            var mongoPwd = TryDecrypt(mongoProfile.PasswordEncrypted);
            // Escaping keeps characters such as ':', '@' or '/' in the user name or password from
            // being read as URI delimiters, and authSource=admin makes the driver authenticate
            // against the admin database.
            return $"mongodb://{Uri.EscapeDataString(mongoProfile.Username)}:{Uri.EscapeDataString(mongoPwd)}@{mongoHost}:{mongoPort}/?authSource=admin";
        }

        // Default global instances
        if (instanceId == "postgresql_default")
            return _settings.BuildPostgreSqlConnectionString();
        if (instanceId == "mongodb_default")
            return _settings.BuildMongoDbConnectionString();

        // Only MySQL and SQL Server ids, and ids no earlier branch matched, reach this point.
        // Without a cached instance the port is 3306 for ids beginning with "mysql" and 1433 for
        // anything else.
        var profile  = _settings.GetProfileOrDefault(instanceId);
        var instance = GetInstance(instanceId);
        var host     = instance?.ServerAddress ?? "localhost";
        var port     = instance?.Port ?? (instanceId.StartsWith("mysql", StringComparison.OrdinalIgnoreCase) ? 3306 : 1433);

        if (instanceId.StartsWith("mssql", StringComparison.OrdinalIgnoreCase))
        {
            // Windows authentication ignores the stored user and password. The port is not written
            // for SQL Server, so a named instance is reached through its "localhost\NAME" address.
            if (profile.UseWindowsAuth)
                return $"Server={host};Integrated Security=true;TrustServerCertificate=true;";
            var pwd = TryDecrypt(profile.PasswordEncrypted);
            // An empty profile user name falls back to "sa".
            var usr = string.IsNullOrEmpty(profile.Username) ? "sa" : profile.Username;
            // The builders quote the values, so a ';' or '=' in a user name or password stays in it.
            return new SqlConnectionStringBuilder { DataSource = host, UserID = usr, Password = pwd, TrustServerCertificate = true }.ConnectionString;
        }
        else
        {
            var pwd = TryDecrypt(profile.PasswordEncrypted);
            // An empty profile user name falls back to "root".
            var usr = string.IsNullOrEmpty(profile.Username) ? "root" : profile.Username;
            // The int port is cast to uint because the MySQL builder's Port property is unsigned.
            return new MySqlConnectionStringBuilder { Server = host, Port = (uint)port, UserID = usr, Password = pwd }.ConnectionString;
        }
    }

    /// <summary>
    /// Builds a login for one database with caller-supplied credentials instead of stored ones.
    /// Only SQL Server and MySQL are handled; every other engine gets null.
    /// </summary>
    public string? BuildScopedConnectionString(string instanceId, string dbName, string user, string password)
    {
        var instance = GetInstance(instanceId);
        // A server group's login goes to the group's own host and port.
        var group = instanceId.StartsWith("group_", StringComparison.OrdinalIgnoreCase) ? _settings.GetServerGroup(instanceId) : null;
        // Host precedence is the group's host, then the discovered address, then localhost.
        var host = group?.Host ?? instance?.ServerAddress ?? "localhost";
        // An unknown "group_" id resolves to MySQL here, because GetEngineForInstance defaults to
        // it.
        var engine = GetEngineForInstance(instanceId);

        if (engine == "MsSql")
        {
            var csb = new SqlConnectionStringBuilder
            {
                DataSource = group?.Port > 0 ? $"{host},{group.Port}" : host,
                UserID = user,
                Password = password,
                InitialCatalog = dbName,
                TrustServerCertificate = true
            };
            return csb.ConnectionString;
        }
        else if (engine == "MySQL")
        {
            var csb = new MySqlConnectionStringBuilder
            {
                Server = host,
                Port = (uint)(group?.Port > 0 ? group.Port : instance?.Port ?? 3306),
                UserID = user,
                Password = password,
                Database = dbName
            };
            return csb.ConnectionString;
        }

        return null;
    }

    // ── Version ───────────────────────────────────────────────────────────

    public async Task<string> GetVersionAsync(string instanceId)
    {
        // This call sits outside the try, so a decryption failure from TryDecrypt reaches the
        // caller as an exception instead of becoming a "not connected" label.
        var connStr = BuildConnectionString(instanceId);
        // Engines other than MySQL, PostgreSQL and MongoDB go down the SqlConnection path.
        var engine  = GetEngineForInstance(instanceId);

        try
        {
            if (engine == "MySQL")
            {
                await using var conn = new MySqlConnection(connStr);
                await conn.OpenAsync();
                await using var cmd  = conn.CreateCommand();
                cmd.CommandText = "SELECT VERSION()";
                var ver = await cmd.ExecuteScalarAsync();
                return $"MySQL {ver}";
            }
            else if (engine == "PostgreSQL")
            {
                await using var conn = new NpgsqlConnection(connStr);
                await conn.OpenAsync();
                await using var cmd  = conn.CreateCommand();
                cmd.CommandText = "SHOW server_version";
                var ver = await cmd.ExecuteScalarAsync();
                return $"PostgreSQL {ver}";
            }
            else if (engine == "MongoDB")
            {
                // A new MongoClient is created for each call, and buildInfo is run against the
                // admin database to read the version field.
                var info = await new MongoDB.Driver.MongoClient(connStr).GetDatabase("admin")
                    .RunCommandAsync<MongoDB.Bson.BsonDocument>(new MongoDB.Bson.BsonDocument("buildInfo", 1));
                return $"MongoDB {info["version"]}";
            }
            else
            {
                await using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                await using var cmd  = conn.CreateCommand();
                cmd.CommandText = "SELECT @@VERSION";

                var ver = await cmd.ExecuteScalarAsync();
                var raw = ver?.ToString() ?? "";
                // @@VERSION spans several lines; only the first is kept, trimmed and cut to 55
                // characters plus an ellipsis.
                var first = raw.Split('\n')[0].Trim();
                return first.Length > 55 ? first[..55] + "…" : first;
            }
        }
        catch
        {
            // Any connection or query failure becomes a label, and "MsSql" is shown as "SQL
            // Server".
            return engine == "MsSql" ? "SQL Server (not connected)" : $"{engine} (not connected)";
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private string GetEngineForInstance(string instanceId)
    {
        // A "group_" id takes its engine from the saved group, defaulting to "MySQL" when the
        // group is missing. The checks run in order, so an id matching no prefix is treated as
        // MySQL.
        if (instanceId.StartsWith("group_"))
            return _settings.GetServerGroup(instanceId)?.Engine ?? "MySQL";
        if (instanceId.StartsWith("mssql", StringComparison.OrdinalIgnoreCase))     return "MsSql";
        if (instanceId == "postgresql_default" || instanceId.StartsWith("postgresql") || instanceId.StartsWith("pg_")) return "PostgreSQL";
        if (instanceId == "mongodb_default"    || instanceId.StartsWith("mongodb") || instanceId.StartsWith("mongo_"))   return "MongoDB";
        return "MySQL";
    }

    /// <summary>
    /// An empty or null ciphertext yields an empty password instead of an error.
    /// </summary>
    private string TryDecrypt(string? encrypted)
    {
        if (string.IsNullOrEmpty(encrypted)) return string.Empty;
        try
        {
            var plain = _settings.DecryptPassword(encrypted);
            // A null result from the settings service is treated the same as a cryptographic
            // failure and raises the message the user sees.
            if (plain == null)
                throw new InvalidOperationException(
                    "Stored database credentials could not be decrypted (the panel's encryption key " +
                    "changed since they were saved). Re-enter the password via the instance's " +
                    "\"Edit credentials\" dialog on the Databases page.");
            return plain;
        }
        catch (InvalidOperationException) { throw; }
        catch (System.Security.Cryptography.CryptographicException)
        {
            throw new InvalidOperationException(
                "Stored database credentials could not be decrypted (the panel's encryption key " +
                "changed since they were saved). Re-enter the password via the instance's " +
                "\"Edit credentials\" dialog on the Databases page.");
        }
    }

    /// <summary>
    /// Only a positive integer (DWORD) Port value is accepted; a missing key, a string value or any
    /// registry error gives 3306.
    /// </summary>
    private static int ReadMySqlPort(string serviceName)
    {
        // Read port from registry: HKLM\SYSTEM\CurrentControlSet\Services\{name}\Parameters\Port
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}\Parameters");
            var port = key?.GetValue("Port");
            if (port is int p && p > 0) return p;
        }
        catch { }
        return 3306;
    }

    private static bool IsServiceRunning(string serviceName)
    {
        try
        {
            // Backslashes and single quotes are escaped so the name stays inside the WQL string
            // literal; for example, "MSSQL$SQLEXPRESS" needs no escaping.
            var escapedName = (serviceName ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            using var searcher = new System.Management.ManagementObjectSearcher(
                $"SELECT State FROM Win32_Service WHERE Name = '{escapedName}'");
            using var results = searcher.Get();
            // The state of the first matching service decides the result. No match or any WMI
            // error returns false.
            foreach (System.Management.ManagementObject svc in results)
            {
                using var sv = svc;
                return (sv["State"]?.ToString() ?? "").Equals("Running", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch { }
        return false;
    }
}
