/*
 * Opens the SQLite file named by --db (or a fixed default) in read-write mode and either prints
 * accounts with their roles or rewrites one account's row. ParseArgs turns the arguments into a
 * command word and a case-insensitive option map. The top-level switch sends the one shared
 * connection to ListUsers, SetUser or PrintUsage. SetUser resolves exactly one account, then
 * builds a single UPDATE from whichever options were given, turning any new password into a base64
 * PBKDF2 blob via HashPasswordV3. SetUser's input errors end the process with exit codes 2 to 5.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

// Sets up the native SQLite provider for Microsoft.Data.Sqlite; this has to run before any
// SqliteConnection is opened.
SQLitePCL.Batteries_V2.Init();

// ---------------------------------------------------------------------------
// SelneVex admin recovery tool.
//
// Reads/updates the panel's SQLite database *directly* (file on disk), so it
// works even when the account is locked out and nobody can log into the panel.
//
// * `list`  shows usernames/emails/roles (passwords are one-way hashed and can
//   NEVER be displayed — ASP.NET Identity offers no way to recover them).
// * `set`   resets username (optional), email (optional) and/or password (optional),
//   clears lockout, re-activates the account and invalidates existing sessions.
//
// Usage examples:
//   AdminReset list
//   AdminReset list --role Admin
//   AdminReset set --user admin --password "NewAdmin@Pass1!"
//   AdminReset set --user admin@localhost --username admin --email admin@localhost --password "NewAdmin@Pass1!"
// ---------------------------------------------------------------------------

var options = ParseArgs(args, out var cmd);
// A --db option overrides the built-in path.
var dbPath = options.GetValueOrDefault("db") ?? @"C:\selnevex.example\data\panel.db";

// ReadWrite mode opens an existing file only and does not create one, so a mistyped path fails at
// Open instead of producing a new, empty database.
var csb = new SqliteConnectionStringBuilder
{
    DataSource = dbPath,
    Mode = SqliteOpenMode.ReadWrite
};

using var connection = new SqliteConnection(csb.ToString());
connection.Open();

// Any unrecognised command word prints usage. A missing word has already become "list" in
// ParseArgs.
switch (cmd)
{
    case "list":
        ListUsers(connection, options.GetValueOrDefault("role"));
        break;
    case "set":
        SetUser(connection, options);
        break;
    default:
        PrintUsage();
        break;
}

// Returns the option map and sets cmd from the first argument, lower-cased, when it does not start
// with "--"; otherwise cmd is "list". For example, set --user admin --password X gives cmd "set"
// with user=admin and password=X. A flag followed by nothing, or by another flag, is stored as
// "true". A repeated key keeps its last value.
static Dictionary<string, string> ParseArgs(string[] args, out string cmd)
{
    cmd = args.Length > 0 && !args[0].StartsWith("--") ? args[0].ToLowerInvariant() : "list";
    var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    for (int i = 0; i < args.Length; i++)
    {
        if (!args[i].StartsWith("--")) continue;
        var key = args[i][2..];
        // The pre-increment consumes the value, so the loop does not read it again as a possible
        // key.
        var val = (i + 1 < args.Length && !args[i + 1].StartsWith("--")) ? args[++i] : "true";
        d[key] = val;
    }
    return d;
}

static void ListUsers(SqliteConnection db, string? roleFilter)
{
    // GROUP BY u.Id gives one row per user. GROUP_CONCAT joins that user's role names with commas,
    // and IFNULL turns the NULL produced for a user with no roles into an empty string.
    const string sql = @"
        SELECT u.Id, u.UserName, u.Email, u.FullName, u.IsActive,
               u.EmailConfirmed, u.LockoutEnd, u.AccessFailedCount,
               IFNULL(GROUP_CONCAT(r.Name, ','), '') AS Roles
        FROM AspNetUsers u
        LEFT JOIN AspNetUserRoles ur ON ur.UserId = u.Id
        LEFT JOIN AspNetRoles     r  ON r.Id = ur.RoleId
        GROUP BY u.Id
        ORDER BY u.UserName;";

    using var cmd = db.CreateCommand();
    cmd.CommandText = sql;
    using var r = cmd.ExecuteReader();

    Console.WriteLine();
    Console.WriteLine("SelneVex accounts");
    Console.WriteLine(new string('-', 100));
    int shown = 0;
    while (r.Read())
    {
        var roles = r["Roles"]?.ToString() ?? "";
        // The role filter runs client-side after the query. It needs an exact, case-insensitive
        // match on one comma-separated name: "admin" matches "Admin,Editor", but "Adm" does not.
        if (!string.IsNullOrEmpty(roleFilter) &&
            !roles.Split(',').Any(x => x.Equals(roleFilter, StringComparison.OrdinalIgnoreCase)))
            continue;
        shown++;
        Console.WriteLine($"UserName : {r["UserName"]}");
        Console.WriteLine($"Email    : {r["Email"]}");
        Console.WriteLine($"FullName : {r["FullName"]}");
        Console.WriteLine($"Roles    : {roles}");
        Console.WriteLine($"Id       : {r["Id"]}");
        Console.WriteLine($"Active   : {r["IsActive"]}   EmailConfirmed: {r["EmailConfirmed"]}   " +
                          $"LockoutEnd: {(r["LockoutEnd"] == DBNull.Value ? "-" : r["LockoutEnd"])}   " +
                          $"FailedLogins: {r["AccessFailedCount"]}");
        Console.WriteLine(new string('-', 100));
    }
    // The shown counter covers both an empty table and a filter that rejected every row.
    if (shown == 0) Console.WriteLine("(no matching users)");
    Console.WriteLine();
    Console.WriteLine("Note: passwords are stored one-way hashed and CANNOT be retrieved — only reset with 'set'.");
}

static void SetUser(SqliteConnection db, Dictionary<string, string> opts)
{
    if (!opts.TryGetValue("user", out var key) || string.IsNullOrWhiteSpace(key))
    {
        Console.Error.WriteLine("ERROR: --user <Id | UserName | Email> is required for 'set'.");
        Environment.Exit(2); return;
    }

    // Resolve the target account first so we can show exactly what changed.
    string id, currentUserName, currentEmail;
    using (var find = db.CreateCommand())
    {
        // LIMIT 2 is enough to tell "exactly one match" from "ambiguous" without reading every
        // matching row. Id is compared exactly, while user name and email ignore case.
        find.CommandText = @"
            SELECT Id, UserName, Email FROM AspNetUsers
            WHERE Id = $s
               OR UserName = $s COLLATE NOCASE
               OR Email    = $s COLLATE NOCASE
            LIMIT 2;";
        find.Parameters.AddWithValue("$s", key);
        using var r = find.ExecuteReader();
        if (!r.Read())
        {
            Console.Error.WriteLine($"ERROR: no user matched '{key}'. Run 'list' to see accounts.");
            Environment.Exit(3); return;
        }
        id = r["Id"].ToString()!;
        currentUserName = r["UserName"].ToString()!;
        currentEmail = r["Email"].ToString()!;
        // A second row means the key matched different accounts through different columns, so the
        // update is refused rather than picking one.
        if (r.Read())
        {
            Console.Error.WriteLine($"ERROR: '{key}' matched more than one user. Use the exact Id.");
            Environment.Exit(4); return;
        }
    }

    // The SET clauses and their parameters are collected together so that only the options
    // actually supplied, and not blank, end up in the statement.
    var sets = new List<string>();
    using var cmd = db.CreateCommand();
    if (opts.TryGetValue("username", out var newUserName) && !string.IsNullOrWhiteSpace(newUserName))
    {
        sets.Add("UserName = $un");
        sets.Add("NormalizedUserName = $nun");
        cmd.Parameters.AddWithValue("$un", newUserName);
        // The normalized column gets the upper-invariant form, for example "admin" becomes
        // "ADMIN", so it stays in step with the new user name.
        cmd.Parameters.AddWithValue("$nun", newUserName.ToUpperInvariant());
    }
    if (opts.TryGetValue("email", out var newEmail) && !string.IsNullOrWhiteSpace(newEmail))
    {
        sets.Add("Email = $em");
        sets.Add("NormalizedEmail = $nem");
        sets.Add("EmailConfirmed = 1");   // avoid being unable to log in after changing email
        cmd.Parameters.AddWithValue("$em", newEmail);
        cmd.Parameters.AddWithValue("$nem", newEmail.ToUpperInvariant());
    }
    if (opts.TryGetValue("password", out var newPassword) && !string.IsNullOrWhiteSpace(newPassword))
    {
        sets.Add("PasswordHash = $ph");
        cmd.Parameters.AddWithValue("$ph", HashPasswordV3(newPassword));
    }

    // This check runs before the unlock clauses are added, so an otherwise empty set command makes
    // no change at all.
    if (sets.Count == 0)
    {
        Console.Error.WriteLine("ERROR: nothing to change. Provide at least one of --username, --email, --password.");
        Environment.Exit(5); return;
    }

    // Always unlock and re-activate so the user can log back in, and invalidate
    // existing sessions because credentials changed.
    sets.Add("LockoutEnd = NULL");
    sets.Add("AccessFailedCount = 0");
    sets.Add("IsActive = 1");
    sets.Add("SecurityStamp = $ss");
    sets.Add("ConcurrencyStamp = $cs");
    cmd.Parameters.AddWithValue("$ss", Guid.NewGuid().ToString());
    cmd.Parameters.AddWithValue("$cs", Guid.NewGuid().ToString());

    // The statement is built only from fixed clause text. Every user-supplied value goes in
    // through a parameter, and the update targets the Id resolved above.
    cmd.CommandText = "UPDATE AspNetUsers SET " + string.Join(", ", sets) + " WHERE Id = $id;";
    cmd.Parameters.AddWithValue("$id", id);
    var n = cmd.ExecuteNonQuery();

    Console.WriteLine();
    // Because the update filters on a single resolved Id, one affected row is the expected
    // outcome.
    Console.WriteLine(n == 1 ? "SUCCESS — account updated." : $"WARNING — {n} rows affected.");
    Console.WriteLine($"  Id            : {id}");
    Console.WriteLine($"  UserName      : {(opts.ContainsKey("username") ? opts["username"] + "  (was " + currentUserName + ")" : currentUserName)}");
    Console.WriteLine($"  Email         : {(opts.ContainsKey("email") ? opts["email"] + "  (was " + currentEmail + ")" : currentEmail)}");
    if (opts.ContainsKey("password"))
        Console.WriteLine("  Password      : reset");
    Console.WriteLine("  Lockout       : cleared, account activated, existing sessions invalidated.");
    Console.WriteLine();
    Console.WriteLine("Log in with the UserName (or Email) above. Change the password again from My Profile after login.");
}

// ASP.NET Identity v3 password hash (version 3): PBKDF2-HMAC-SHA256, 100k iters,
// 16-byte salt, 32-byte subkey. Format is identical to .NET's
// PasswordHasher<IdentityUser>.HashPassword(string).
static string HashPasswordV3(string password)
{
    // The 100000 iterations, 16-byte salt and 32-byte subkey are also written into the header
    // below, so anything that reads the blob gets its parameters from there.
    const int iterCount = 100000;
    const int saltSize = 128 / 8;       // 16 bytes
    const int subkeyLength = 256 / 8;   // 32 bytes

    byte[] salt = RandomNumberGenerator.GetBytes(saltSize);
    byte[] subkey = Rfc2898DeriveBytes.Pbkdf2(
        System.Text.Encoding.UTF8.GetBytes(password), salt, iterCount,
        HashAlgorithmName.SHA256, subkeyLength);

    // Layout of the 61 bytes: byte 0 is the format marker, bytes 1 to 4 are the PRF id, 5 to 8 the
    // iteration count, 9 to 12 the salt size, 13 to 28 the salt and 29 to 60 the subkey. Base64
    // turns the 61 bytes into 84 characters.
    var buf = new byte[13 + saltSize + subkeyLength];
    buf[0] = 0x01; // version 3
    WriteUInt32BE(buf, 1, 1u);            // PRF: HMACSHA256
    WriteUInt32BE(buf, 5, (uint)iterCount);
    WriteUInt32BE(buf, 9, (uint)saltSize);
    Buffer.BlockCopy(salt, 0, buf, 13, saltSize);
    Buffer.BlockCopy(subkey, 0, buf, 13 + saltSize, subkeyLength);
    return Convert.ToBase64String(buf);
}

// Writes value most significant byte first into four bytes starting at offset. For example, 100000
// (0x000186A0) is stored as 00 01 86 A0.
static void WriteUInt32BE(byte[] buf, int offset, uint value)
{
    buf[offset] = (byte)(value >> 24);
    buf[offset + 1] = (byte)(value >> 16);
    buf[offset + 2] = (byte)(value >> 8);
    buf[offset + 3] = (byte)value;
}

// Inside this verbatim string, a doubled quote prints as one quote character.
static void PrintUsage() => Console.WriteLine(@"
SelneVex admin recovery tool

  list  [--role Admin]                       Show accounts (username, email, roles). Password cannot be shown.
  --db <path>                                The panel's SQLite file (default C:\selnevex.example\data\panel.db).
  set   --user <Id|UserName|Email> [options] Reset credentials for one account:
          --username <newUserName>
          --email    <newEmail>
          --password <newPassword>           (min 12 chars, upper+lower+digit+symbol)

Examples:
  AdminReset list --role Admin
  AdminReset set --user admin@localhost --password ""NewAdmin@Pass1!""
  AdminReset set --user admin@localhost --username newadmin@site.example --email newadmin@site.example --password ""NewAdmin@Pass1!""
");
