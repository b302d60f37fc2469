/*
 * Checks whether a MongoDB server at a given host and port enforces authentication, and turns
 * enforcement on for an instance that runs as a Windows service. Status comes from an
 * unauthenticated listDatabases command: success means auth is off, an auth error means it is on,
 * and any other failure means the server is unreachable. EnableAuthAsync first validates the input
 * and finds the config file from the service's registry ImagePath. It then probes the status and
 * either creates or updates a root user over an open connection, or checks the given credentials
 * if auth is already on. Finally it edits the config, restarts the service, probes again and logs
 * in before saving the credentials to the instance profile.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Microsoft.Win32;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Manages MongoDB authentication for Windows-service instances: reports whether auth is enforced,
/// and—when it is not—provisions a root admin user, enables <c>security.authorization</c> in
/// mongod.cfg and restarts the service.
/// </summary>
public class MongoSecurityService : IMongoSecurityService
{
    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;
    private readonly InputValidationService _validation;
    private readonly IDbSettingsService _settings;

    public MongoSecurityService(IEventLogService eventLog, ICurrentUserService currentUser,
                                InputValidationService validation, IDbSettingsService settings)
    {
        _eventLog = eventLog; _currentUser = currentUser; _validation = validation; _settings = settings;
    }

    /// <summary>
    /// The config path is looked up before connecting and returned even when null, so a missing
    /// path never stops status reporting. Any exception other than the two auth cases, including
    /// timeouts from BuildClient's six-second limits, yields a status with both flags false.
    /// </summary>
    public async Task<MongoAuthStatus> GetStatusAsync(string serviceName, string host, int port)
    {
        var cfgPath = FindConfigPath(serviceName);
        try
        {
            var client = BuildClient($"mongodb://{host}:{port}");
            // listDatabases succeeds without auth, and throws once authorization is enforced.
            await client.GetDatabase("admin").RunCommandAsync<BsonDocument>(new BsonDocument("listDatabases", 1));
            return new MongoAuthStatus(true, false, cfgPath,
                "Authentication is DISABLED. Any process that can reach this server has full read/write access to every database.");
        }
        catch (MongoCommandException ex) when (IsAuthError(ex))
        {
            // The IsAuthError filter lets other command failures fall through to the generic
            // catch, where they are reported as unreachable.
            return new MongoAuthStatus(true, true, cfgPath, "Authentication is enabled. Unauthenticated connections are rejected.");
        }
        catch (MongoAuthenticationException)
        {
            return new MongoAuthStatus(true, true, cfgPath, "Authentication is enabled. Unauthenticated connections are rejected.");
        }
        catch (Exception ex)
        {
            return new MongoAuthStatus(false, false, cfgPath, $"Could not reach MongoDB at {host}:{port} — {ex.Message}");
        }
    }

    /// <summary>
    /// The user is provisioned before the config is changed, because once the restarted server
    /// enforces auth, an unauthenticated connection can no longer create it. Failures come back as
    /// results rather than exceptions, and anything thrown inside the try is logged as an Error
    /// event.
    /// </summary>
    public async Task<MongoAuthResult> EnableAuthAsync(string instanceId, string serviceName, string host, int port,
                                                       string adminUser, string adminPassword)
    {
        if (!_validation.IsValidUsername(adminUser))
            return new MongoAuthResult(false, "Admin username must be 3–32 characters (letters, digits, '_' or '-').");
        // Only presence and length are checked. For example, "abc" fails on length, and eight
        // spaces fail through IsNullOrWhiteSpace.
        if (string.IsNullOrWhiteSpace(adminPassword) || adminPassword.Length < 8)
            return new MongoAuthResult(false, "Admin password must be at least 8 characters.");

        var cfgPath = FindConfigPath(serviceName);
        // This returns before any network call or file change when the service name is blank, the
        // registry lookup fails, or the path does not exist.
        if (cfgPath == null || !File.Exists(cfgPath))
            return new MongoAuthResult(false, "Could not locate mongod.cfg from the Windows service definition. Enable authentication manually.");

        try
        {
            var status = await GetStatusAsync(serviceName, host, port);
            if (!status.Reachable) return new MongoAuthResult(false, "MongoDB is not reachable: " + status.Detail);

            if (status.AuthEnforced)
            {
                // Already enforcing auth — just make sure these credentials work so the panel can use them.
                if (!await VerifyCredentialsAsync(host, port, adminUser, adminPassword))
                    return new MongoAuthResult(false, "Authentication is already enabled, but the credentials provided do not work. Enter the existing admin credentials.");
            }
            else
            {
                // Without auth enforced, the user can be created on an unauthenticated connection.
                await CreateOrUpdateRootUserAsync(host, port, adminUser, adminPassword);
            }

            // If the config already has authorization enabled, nothing is written, but the service
            // is still restarted.
            EnsureAuthorizationEnabled(cfgPath);
            RestartService(serviceName);

            // Re-probing confirms the edited config took effect. An unreachable server after the
            // restart also lands here, since that status carries false for AuthEnforced.
            var after = await GetStatusAsync(serviceName, host, port);
            if (!after.AuthEnforced)
                return new MongoAuthResult(false, "The service restarted but authentication is still not enforced. Check mongod.cfg manually.");

            if (!await VerifyCredentialsAsync(host, port, adminUser, adminPassword))
                return new MongoAuthResult(false, "Authentication is now enforced but the admin login failed. Verify the credentials in mongod.log.");

            await _settings.SaveInstanceProfileAsync(instanceId, adminUser, adminPassword, false);
            await _eventLog.LogAsync("Databases", EventType.Info,
                $"MongoDB authentication enabled on service '{serviceName}' ({host}:{port}); admin user '{adminUser}' provisioned.",
                _currentUser.UserId);
            return new MongoAuthResult(true, "Authentication enabled. No-auth connections are now rejected and the panel is using the admin credentials.");
        }
        catch (Exception ex)
        {
            await _eventLog.LogAsync("Databases", EventType.Error, $"Failed to enable MongoDB authentication on '{serviceName}': {ex.Message}", _currentUser.UserId);
            return new MongoAuthResult(false, "Failed to enable authentication: " + ex.Message);
        }
    }

    // ---------- internals ----------

    private static MongoClient BuildClient(string cs)
    {
        var settings = MongoClientSettings.FromConnectionString(cs);
        // Short server-selection and connect timeouts bound each probe, so an unreachable host
        // makes the first command throw after roughly six seconds.
        settings.ServerSelectionTimeout = TimeSpan.FromSeconds(6);
        settings.ConnectTimeout = TimeSpan.FromSeconds(6);
        return new MongoClient(settings);
    }

    /// <summary>
    /// An auth failure is recognised by its numeric code, its code name, or case-insensitive
    /// message text, so a server reporting it in any of these forms counts as enforcing auth.
    /// </summary>
    private static bool IsAuthError(MongoCommandException ex)
        => ex.Code == 13 || ex.CodeName == "Unauthorized" || ex.Message.Contains("requires authentication", StringComparison.OrdinalIgnoreCase)
           || ex.Message.Contains("not authorized", StringComparison.OrdinalIgnoreCase);

    /// <summary>createUser / updateUser on an unauthenticated connection (no auth yet).</summary>
    private static async Task CreateOrUpdateRootUserAsync(string host, int port, string user, string pwd)
    {
        var admin = BuildClient($"mongodb://{host}:{port}").GetDatabase("admin");
        // usersInfo returns a users array for this name in the admin database. If it is non-empty,
        // updateUser resets the password and sets the roles to root on admin, rather than calling
        // createUser on a name that already exists.
        var info = await admin.RunCommandAsync<BsonDocument>(new BsonDocument("usersInfo", new BsonDocument { { "user", user }, { "db", "admin" } }));
        var roles = new BsonArray { new BsonDocument { { "role", "root" }, { "db", "admin" } } };
        if (info.TryGetValue("users", out var users) && users.AsBsonArray.Count > 0)
        {
            await admin.RunCommandAsync<BsonDocument>(new BsonDocument
            { { "updateUser", user }, { "pwd", pwd }, { "roles", roles } });
        }
        else
        {
            await admin.RunCommandAsync<BsonDocument>(new BsonDocument
            { { "createUser", user }, { "pwd", pwd }, { "roles", roles } });
        }
    }

    private static async Task<bool> VerifyCredentialsAsync(string host, int port, string user, string pwd)
    {
        try
        {
            // The user and password are percent-escaped so characters such as '@', ':' or '/' do
            // not break the URI; for example, "p@ss" becomes "p%40ss". authSource=admin matches
            // the database the user was created in.
            var cs = $"mongodb://{Uri.EscapeDataString(user)}:{Uri.EscapeDataString(pwd)}@{host}:{port}/?authSource=admin";
            // Any exception yields false, whether from a wrong password, a timeout or an
            // unreachable server, so callers cannot tell bad credentials from a down server.
            await BuildClient(cs).GetDatabase("admin").RunCommandAsync<BsonDocument>(new BsonDocument("listDatabases", 1));
            return true;
        }
        catch { return false; }
    }

    /// <summary>Reads the mongod config path out of the Windows service's ImagePath.</summary>
    private static string? FindConfigPath(string? serviceName)
    {
        // Blank names give null, and registry errors such as denied access also give null through
        // the catch.
        if (string.IsNullOrWhiteSpace(serviceName)) return null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName);
            var imagePath = key?.GetValue("ImagePath")?.ToString();
            if (string.IsNullOrWhiteSpace(imagePath)) return null;
            // Captures the optionally quoted path after --config or -f, ending in .cfg, .conf,
            // .yaml or .yml, case-insensitively. Example: "C:\m\mongod.exe" --config
            // "C:\m\mongod.cfg" --service yields C:\m\mongod.cfg.
            var m = System.Text.RegularExpressions.Regex.Match(imagePath, @"(?:--config|-f)\s+""?([^""]+?\.(?:cfg|conf|yaml|yml))""?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>Adds <c>security: authorization: enabled</c> to mongod.cfg, preserving all other content.</summary>
    private static void EnsureAuthorizationEnabled(string cfgPath)
    {
        var text = File.ReadAllText(cfgPath);
        // Line endings are folded to \n so the (?m) anchors behave the same on every line. The
        // file is written back with \r\n, so a file that used bare \n is converted.
        var normalized = text.Replace("\r\n", "\n");

        // Three cases are handled: an existing security key, a commented-out security line, or
        // neither. When security exists, any authorization line in the file gets its value
        // replaced with enabled, keeping its indentation; otherwise a line indented two spaces
        // deeper than security: is inserted right after it.
        if (System.Text.RegularExpressions.Regex.IsMatch(normalized, @"(?m)^\s*security\s*:"))
        {
            // A security section exists — set/replace its authorization key.
            if (System.Text.RegularExpressions.Regex.IsMatch(normalized, @"(?m)^\s*authorization\s*:"))
                normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"(?m)^(\s*authorization\s*:).*$", "$1 enabled");
            else
                normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"(?m)^(\s*)security\s*:[^\n]*$",
                    m => m.Value + "\n" + m.Groups[1].Value + "  authorization: enabled");
        }
        else if (System.Text.RegularExpressions.Regex.IsMatch(normalized, @"(?m)^\s*#\s*security\s*:"))
        {
            // A "# security:" line becomes an uncommented section at column 0, and any commented
            // child lines below it are left unchanged.
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"(?m)^\s*#\s*security\s*:[^\n]*$",
                "security:\n  authorization: enabled");
        }
        else
        {
            // A trailing newline is ensured first so the appended section never joins the last
            // existing line.
            if (!normalized.EndsWith("\n")) normalized += "\n";
            normalized += "security:\n  authorization: enabled\n";
        }

        // The comparison uses the normalised original, so a difference only in line endings counts
        // as unchanged, and no backup or write happens.
        if (normalized == text.Replace("\r\n", "\n")) return; // already enabled
        // The backup name carries a local timestamp to the second. With overwrite false, an
        // existing file of that name makes File.Copy throw before the config is written.
        File.Copy(cfgPath, cfgPath + $".bak-{DateTime.Now:yyyyMMddHHmmss}", overwrite: false);
        File.WriteAllText(cfgPath, normalized.Replace("\n", "\r\n"));
    }

    private static void RestartService(string serviceName)
    {
        using var svc = new System.ServiceProcess.ServiceController(serviceName);
        var timeout = TimeSpan.FromSeconds(45);
        // The stop is skipped when the service is already Stopped or StopPending, and Start is
        // called directly.
        if (svc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped
            && svc.Status != System.ServiceProcess.ServiceControllerStatus.StopPending)
        {
            svc.Stop();
            svc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
        }
        svc.Start();
        // Each WaitForStatus throws System.ServiceProcess.TimeoutException after 45 seconds, which
        // EnableAuthAsync's catch turns into a failed result.
        svc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, timeout);
    }
}
