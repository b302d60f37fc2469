/*
 * Each test builds its own service provider and scope through ScopeAsync, adds a server group for
 * the local engine with AddGroupAsync, and turns the returned group id into a connection string
 * with IDbInstanceService.BuildConnectionString. It then drives the engine services, the editor or
 * the transfer service with names from NewName, and drops what it created at the end or in a
 * finally block. A scope runs either in the system context with plain names, or as a newly created
 * Client whose database and user names carry the prefix from IHostedDatabaseService. Settings, key
 * and transfer work folder all sit under one temp folder.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Npgsql;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Tests;

/// <summary>
/// Database jobs against the real MariaDB and PostgreSQL on 127.0.0.1 (bash .ci/databases), reached
/// through database server groups as on /databases/server-groups, with the services wired as
/// Program.cs wires them. Customer-side jobs run as a Client, so ownership records are exercised.
/// </summary>
public class DatabaseTests
{
    /// <summary>
    /// The password of the engines' admin logins that AddGroupAsync stores in each group, reused as
    /// the password of the users and roles the tests create.
    /// </summary>
    private const string Password = "SelneVexTest1!";
    /// <summary>
    /// The same path for every test, so the settings file, the key file and the dump work folder of
    /// every scope point into one folder.
    /// </summary>
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "selnevex-dbtests");

    /// <summary>
    /// Returns a scope the caller must dispose; the provider comes from TestDb.CreateAsync with
    /// this file's registrations added, and only its first item is kept. With asClient false the
    /// scope runs in the system context. Otherwise a Client is created through UserManager, the
    /// creation is asserted to succeed, and a claims principal carrying that user's id and the
    /// Client role is set as the current user.
    /// </summary>
    private static async Task<IServiceScope> ScopeAsync(bool asClient)
    {
        var (sp, _) = await TestDb.CreateAsync(s =>
        {
            // The configuration places the settings file, the encryption key and the transfer work
            // folder under Dir, and names the command-line dump and client tools that the transfer
            // service runs.
            s.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Database:SettingsPath"] = Path.Combine(Dir, "dbsettings.json"),
                ["Security:EncryptionKeyPath"] = Path.Combine(Dir, "encryption.key"),
                ["Database:Tools:WorkDir"] = Path.Combine(Dir, "db-transfer"),
                ["Database:Tools:MySqlDumpPath"] = "/usr/bin/mysqldump",
                ["Database:Tools:MySqlPath"] = "/usr/bin/mysql",
                ["Database:Tools:PgDumpPath"] = "/usr/bin/pg_dump",
                ["Database:Tools:PsqlPath"] = "/usr/bin/psql",
            }).Build());
            // Every service is registered as scoped, so the one scope a test uses shares a single
            // instance of each.
            s.AddScoped<IMachineKeyService, WindowsMachineKeyService>();
            s.AddScoped<EncryptionService>();
            s.AddScoped<InputValidationService>();
            s.AddScoped<IDbSettingsService, DbSettingsService>();
            s.AddScoped<IDbInstanceService, DbInstanceService>();
            s.AddScoped<IHostedDatabaseService, HostedDatabaseService>();
            s.AddScoped<IDbTransferService, DbTransferService>();
            s.AddScoped<IDbEditorService, DbEditorService>();
            s.AddScoped<IScopedDbLoginService, ScopedDbLoginService>();
            s.AddScoped<IMySqlService, MySqlService>();
            s.AddScoped<IPostgreSqlService, PostgreSqlService>();
        });
        var scope = sp.CreateScope();
        var user = scope.ServiceProvider.GetRequiredService<ICurrentUserService>();
        // The system context serves the admin-side tests; the scope returns here without any user
        // being created.
        if (!asClient) { user.SetSystemContext(); return scope; }
        // The user is created in the identity store before the claims are built, and its Id is
        // what goes into the NameIdentifier claim.
        var client = new AppUser { UserName = "client@localhost", Email = "client@localhost", IsActive = true };
        Assert.True((await scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>().CreateAsync(client, "Client@SelneVex1!")).Succeeded);
        // The non-empty authentication type "test" makes the ClaimsIdentity count as
        // authenticated.
        user.SetFromClaims(new ClaimsPrincipal(new ClaimsIdentity(
            new[] { new Claim(ClaimTypes.NameIdentifier, client.Id), new Claim(ClaimTypes.Role, "Client") }, "test")));
        return scope;
    }

    /// <summary>Adds a server group for the local server of that engine, as DbServerGroupFormDialog does.</summary>
    private static Task<string> AddGroupAsync(IServiceScope scope, string engine) =>
        scope.ServiceProvider.GetRequiredService<IDbSettingsService>().AddServerGroupAsync(engine, "local " + engine,
            "127.0.0.1", engine == "MySQL" ? 3306 : 5432, false, engine == "MySQL" ? "selnevex" : "postgres", Password, null);

    /// <summary>Creates a database through the engine's service, as the MySQL and PostgreSQL tabs do.</summary>
    private static Task CreateDbAsync(IServiceScope scope, string engine, string inst, string cs, string db) => engine == "MySQL"
        ? scope.ServiceProvider.GetRequiredService<IMySqlService>().CreateDatabaseAsync(inst, db, "utf8mb4", cs)
        : scope.ServiceProvider.GetRequiredService<IPostgreSqlService>().CreateDatabaseAsync(db, cs, inst);

    /// <summary>
    /// The mirror of CreateDbAsync; the argument order differs per engine: the MySQL service takes
    /// the instance first, the PostgreSQL service takes it last.
    /// </summary>
    private static Task DropDbAsync(IServiceScope scope, string engine, string inst, string cs, string db) => engine == "MySQL"
        ? scope.ServiceProvider.GetRequiredService<IMySqlService>().DropDatabaseAsync(inst, db, cs)
        : scope.ServiceProvider.GetRequiredService<IPostgreSqlService>().DropDatabaseAsync(db, cs, inst);

    /// <summary>
    /// "svt" plus the first 8 hex digits of a new GUID, such as "svt3f9a0c1b": 11 characters of
    /// lowercase letters and digits, different on each call.
    /// </summary>
    private static string NewName() => "svt" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Adds a PostgreSQL group, checks that it is listed, that its connection string opens, and
    /// that its version text begins with "PostgreSQL". It then stores the password "wrong" and
    /// checks that the connection fails and that a DbInstanceService built directly over the same
    /// settings no longer lists the group. Finally the group is deleted and can no longer be read.
    /// </summary>
    [Fact]
    public async Task ServerGroup_AddTestDisableDelete()
    {
        using var scope = await ScopeAsync(asClient: false);
        var settings = scope.ServiceProvider.GetRequiredService<IDbSettingsService>();
        var id = await AddGroupAsync(scope, "PostgreSQL");

        var instances = scope.ServiceProvider.GetRequiredService<IDbInstanceService>();
        Assert.Contains(await instances.GetPostgreSqlInstancesAsync(), i => i.Id == id);
        Assert.True(await scope.ServiceProvider.GetRequiredService<IPostgreSqlService>()
            .TestConnectionAsync(instances.BuildConnectionString(id)));
        Assert.StartsWith("PostgreSQL", await instances.GetVersionAsync(id));

        var g = settings.GetServerGroup(id)!;
        // Label, host, port and username are kept from the stored group, so the password is the
        // only value that changes.
        await settings.UpdateServerGroupAsync(id, g.Label, g.Host, g.Port, false, g.Username, "wrong", null, false);
        Assert.False(await scope.ServiceProvider.GetRequiredService<IPostgreSqlService>()
            .TestConnectionAsync(instances.BuildConnectionString(id)));
        Assert.DoesNotContain(await new DbInstanceService(settings).GetPostgreSqlInstancesAsync(), i => i.Id == id);

        await settings.DeleteServerGroupAsync(id);
        Assert.Null(settings.GetServerGroup(id));
    }

    /// <summary>
    /// ';' and '=' separate the keys and values of a connection string, so the built string signs
    /// in only if the password is carried as one value and not cut into parts.
    /// </summary>
    [Fact]
    public async Task InstanceProfile_WithASemicolonAndEqualsInThePassword_SignsIn()
    {
        using var scope = await ScopeAsync(asClient: false);
        var instances = scope.ServiceProvider.GetRequiredService<IDbInstanceService>();
        var my = scope.ServiceProvider.GetRequiredService<IMySqlService>();
        var cs = instances.BuildConnectionString(await AddGroupAsync(scope, "MySQL"));
        var user = NewName();
        // The user is created through the group's connection string; the profile saved next holds
        // its name and password, and BuildConnectionString("mysql_profile") must open a connection
        // with them.
        await my.CreateUserAsync("mysql_default", user, "Pa;ss=1!x", "localhost", cs);
        try
        {
            await scope.ServiceProvider.GetRequiredService<IDbSettingsService>().SaveInstanceProfileAsync("mysql_profile", user, "Pa;ss=1!x", false);
            await using var conn = new MySqlConnection(instances.BuildConnectionString("mysql_profile"));
            await conn.OpenAsync();
        }
        finally { await my.DropUserAsync("mysql_default", user, "localhost", cs); }
    }

    /// <summary>
    /// Runs as a Client, so the database and user names begin with the hosted prefix. The last
    /// check passes only if GetUsersAsync lists just the logins this client created, because the
    /// server also holds the group's own login.
    /// </summary>
    [Fact]
    public async Task MariaDb_CreateDatabaseAndUser_GrantRevokeDrop()
    {
        using var scope = await ScopeAsync(asClient: true);
        var inst = await AddGroupAsync(scope, "MySQL");
        var cs = scope.ServiceProvider.GetRequiredService<IDbInstanceService>().BuildConnectionString(inst);
        var my = scope.ServiceProvider.GetRequiredService<IMySqlService>();
        var prefix = await scope.ServiceProvider.GetRequiredService<IHostedDatabaseService>().GetPrefixAsync();
        var db = prefix + NewName();
        var user = prefix + NewName();

        await my.CreateDatabaseAsync(inst, db, "utf8mb4", cs);
        await my.CreateUserAsync(inst, user, Password, "localhost", cs);
        Assert.Contains(await my.GetDatabasesAsync(inst, cs), d => d.Name == db);
        Assert.Contains(await my.GetUsersAsync(inst, cs), u => u.Username == user);

        await my.GrantAsync(inst, db, user, "localhost", cs);
        // MySQL reports each grant as user@host, here with the host "localhost" given to
        // CreateUserAsync and GrantAsync.
        Assert.Contains($"{user}@localhost", await my.GetGrantedUsersAsync(inst, db, cs));
        await my.RevokeAsync(inst, db, user, "localhost", cs);
        Assert.Empty(await my.GetGrantedUsersAsync(inst, db, cs));

        await my.DropUserAsync(inst, user, "localhost", cs);
        await my.DropDatabaseAsync(inst, db, cs);
        Assert.DoesNotContain(await my.GetDatabasesAsync(inst, cs), d => d.Name == db);
        Assert.Empty(await my.GetUsersAsync(inst, cs));
    }

    /// <summary>
    /// A Client's editor query runs under a separate scoped login, not the group's admin login.
    /// CURRENT_USER() returns that login, and reading the server's user table is refused by the
    /// server itself.
    /// </summary>
    [Fact]
    public async Task ClientSqlInTheEditor_OnAMariaDbGroup_RunsAsTheScopedLogin()
    {
        using var scope = await ScopeAsync(asClient: true);
        var inst = await AddGroupAsync(scope, "MySQL");
        var cs = scope.ServiceProvider.GetRequiredService<IDbInstanceService>().BuildConnectionString(inst);
        var my = scope.ServiceProvider.GetRequiredService<IMySqlService>();
        var editor = scope.ServiceProvider.GetRequiredService<IDbEditorService>();
        var db = await scope.ServiceProvider.GetRequiredService<IHostedDatabaseService>().GetPrefixAsync() + NewName();
        await my.CreateDatabaseAsync(inst, db, "utf8mb4", cs);
        try
        {
            // The query yields one row, and its first column is the account the statement actually
            // ran as.
            Assert.StartsWith("vpe_", Assert.Single((await editor.ExecuteQueryAsync(inst, db, "SELECT CURRENT_USER()")).Rows)[0]);
            // The server's permission error comes back in Error instead of being thrown.
            Assert.Contains("denied", (await editor.ExecuteQueryAsync(inst, db, "SELECT COUNT(*) FROM mysql.user")).Error);
            // DDL is blocked in every statement of a batch, after a leading comment too; a ';' in a string is no statement.
            Assert.Contains("blocked", (await editor.ExecuteQueryAsync(inst, db, "SELECT 1; CREATE TABLE x (id INT)")).Error);
            Assert.Contains("blocked", (await editor.ExecuteQueryAsync(inst, db, "/* note */ CREATE TABLE x (id INT)")).Error);
            // ImportSqlAsync throws on blocked DDL, while ExecuteQueryAsync reports it through
            // Error.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => editor.ImportSqlAsync(inst, db, "-- note\nCREATE TABLE x (id INT);"));
            Assert.Null((await editor.ExecuteQueryAsync(inst, db, "SELECT 'a; drop it'")).Error);
        }
        finally { await my.DropDatabaseAsync(inst, db, cs); }
    }

    /// <summary>
    /// The PostgreSQL service takes the instance id last, and the ownership record is kept under
    /// the group's id, which OwnsAsync must find. As in the MariaDB test, the empty user list at
    /// the end depends on the listing holding only this client's roles.
    /// </summary>
    [Fact]
    public async Task PostgreSql_CreateDatabaseAndRole_GrantRevokeDrop_OwnedUnderTheGroupInstance()
    {
        using var scope = await ScopeAsync(asClient: true);
        var inst = await AddGroupAsync(scope, "PostgreSQL");
        var cs = scope.ServiceProvider.GetRequiredService<IDbInstanceService>().BuildConnectionString(inst);
        var pg = scope.ServiceProvider.GetRequiredService<IPostgreSqlService>();
        var owner = scope.ServiceProvider.GetRequiredService<IHostedDatabaseService>();
        var prefix = await owner.GetPrefixAsync();
        var db = prefix + NewName();
        var user = prefix + NewName();

        await pg.CreateDatabaseAsync(db, cs, inst);
        await pg.CreateUserAsync(user, Password, cs, inst);
        Assert.Contains(await pg.GetDatabasesAsync(cs, inst), d => d.Name == db);
        Assert.Contains(await pg.GetUsersAsync(cs, inst), u => u.Username == user);
        // The editor and api/dbtransfer check ownership under the instance the tab passed.
        Assert.True(await owner.OwnsAsync("PostgreSQL", inst, db));

        await pg.GrantAsync(db, user, cs, inst);
        // GetGrantedUsersAsync takes no instance here and yields plain role names with no host
        // part.
        Assert.Contains(user, await pg.GetGrantedUsersAsync(db, cs));
        await pg.RevokeAsync(db, user, cs, inst);
        Assert.DoesNotContain(user, await pg.GetGrantedUsersAsync(db, cs));

        await pg.DropUserAsync(user, cs, inst);
        await pg.DropDatabaseAsync(db, cs, inst);
        Assert.DoesNotContain(await pg.GetDatabasesAsync(cs, inst), d => d.Name == db);
        Assert.Empty(await pg.GetUsersAsync(cs, inst));
    }

    /// <summary>
    /// Runs in the system context with an unprefixed name, once for each engine. The row is
    /// inserted as "new" and updated to "kept" before export, and the table is dropped before
    /// import, so reading back "kept" shows that the file held the table and its updated data.
    /// Importing a second row with id 1 then collides with the primary key.
    /// </summary>
    [Theory]
    [InlineData("MySQL")]
    [InlineData("PostgreSQL")]
    public async Task Export_ThenImport_RestoresTheDatabase(string engine)
    {
        using var scope = await ScopeAsync(asClient: false);
        var inst = await AddGroupAsync(scope, engine);
        var cs = scope.ServiceProvider.GetRequiredService<IDbInstanceService>().BuildConnectionString(inst);
        var editor = scope.ServiceProvider.GetRequiredService<IDbEditorService>();
        var transfer = scope.ServiceProvider.GetRequiredService<IDbTransferService>();
        var db = NewName();
        await CreateDbAsync(scope, engine, inst, cs, db);
        try
        {
            // Through the editor as its Browse and SQL tabs call it.
            Assert.Null((await editor.ExecuteQueryAsync(inst, db, "CREATE TABLE t (id INT PRIMARY KEY, name VARCHAR(20))")).Error);
            // Column values go in as strings, here "1" for the INT column.
            await editor.InsertRowAsync(inst, db, "t", new() { ["id"] = "1", ["name"] = "new" });
            // The SQL tab's result: an UPDATE's rows affected, a bad statement's server error.
            Assert.Equal(1, (await editor.ExecuteQueryAsync(inst, db, "UPDATE t SET name = 'kept' WHERE id = 1")).RowsAffected);
            // The error text carries the server's message, which names the unknown column.
            Assert.Contains("nope", (await editor.ExecuteQueryAsync(inst, db, "SELECT nope FROM t")).Error);

            var export = await transfer.ExportAsync(engine, inst, db);
            Assert.Null((await editor.ExecuteQueryAsync(inst, db, "DROP TABLE t")).Error);
            // The export stream is disposed before the file is deleted.
            await using (var file = File.OpenRead(export.FilePath))
                Assert.True((await transfer.ImportAsync(engine, inst, db, file, export.FileName)).Success);
            File.Delete(export.FilePath);

            var rows = await editor.GetRowsAsync(inst, db, "t", 1, 50, null, false, null, null);
            Assert.Equal("kept", Assert.Single(rows.Rows)["name"]);
            // A file whose statement fails is a failed import, not a success.
            await Assert.ThrowsAsync<InvalidOperationException>(() => transfer.ImportAsync(engine, inst, db, new MemoryStream("INSERT INTO t VALUES (1, 'twice');"u8.ToArray()), "again.sql"));
        }
        finally
        {
            await DropDbAsync(scope, engine, inst, cs, db);
        }
    }

    /// <summary>
    /// The target database is created empty, and the file exported from the source is imported into
    /// it; the single row read from the target must be the one inserted into the source.
    /// </summary>
    [Theory]
    [InlineData("MySQL")]
    [InlineData("PostgreSQL")]
    public async Task Export_ThenImportIntoAnotherDatabase_LandsThereNotInTheSource(string engine)
    {
        using var scope = await ScopeAsync(asClient: false);
        var inst = await AddGroupAsync(scope, engine);
        var cs = scope.ServiceProvider.GetRequiredService<IDbInstanceService>().BuildConnectionString(inst);
        var editor = scope.ServiceProvider.GetRequiredService<IDbEditorService>();
        var transfer = scope.ServiceProvider.GetRequiredService<IDbTransferService>();
        var (src, dst) = (NewName(), NewName());
        foreach (var db in new[] { src, dst })
            await CreateDbAsync(scope, engine, inst, cs, db);
        try
        {
            Assert.Null((await editor.ExecuteQueryAsync(inst, src, "CREATE TABLE t (id INT PRIMARY KEY, name VARCHAR(20))")).Error);
            await editor.InsertRowAsync(inst, src, "t", new() { ["id"] = "1", ["name"] = "copied" });
            var export = await transfer.ExportAsync(engine, inst, src);
            await using (var file = File.OpenRead(export.FilePath))
                Assert.True((await transfer.ImportAsync(engine, inst, dst, file, export.FileName)).Success);
            File.Delete(export.FilePath);
            Assert.Equal("copied", Assert.Single((await editor.GetRowsAsync(inst, dst, "t", 1, 50, null, false, null, null)).Rows)["name"]);
        }
        finally
        {
            foreach (var db in new[] { src, dst })
                await DropDbAsync(scope, engine, inst, cs, db);
        }
    }

    /// <summary>
    /// Checks that the editor's CSV and SQL exports and imports keep values that need escaping. In
    /// MySQL the C# text 'a;b\\\\c' becomes the SQL literal 'a;b\\c', which stores a;b\c. In
    /// PostgreSQL 'a;b\\c' becomes 'a;b\c', which stores the same a;b\c, because a backslash is an
    /// ordinary character in standard strings. The binary column holds the two bytes 00 and FF,
    /// written as X'00FF' in MySQL and '\x00FF' in PostgreSQL. Ids 2 to 600 come from the MariaDB
    /// sequence table or generate_series, so the table has 600 rows.
    /// </summary>
    [Theory]
    [InlineData("MySQL")]
    [InlineData("PostgreSQL")]
    public async Task EditorExport_ThenImport_KeepsEveryRowAndValue(string engine)
    {
        using var scope = await ScopeAsync(asClient: false);
        var inst = await AddGroupAsync(scope, engine);
        var cs = scope.ServiceProvider.GetRequiredService<IDbInstanceService>().BuildConnectionString(inst);
        var editor = scope.ServiceProvider.GetRequiredService<IDbEditorService>();
        var db = NewName();
        var my = engine == "MySQL";
        await CreateDbAsync(scope, engine, inst, cs, db);
        try
        {
            Assert.Null((await editor.ExecuteQueryAsync(inst, db, $"CREATE TABLE t (id INT PRIMARY KEY, name VARCHAR(20), data {(my ? "BLOB" : "BYTEA")}, at {(my ? "DATETIME" : "TIMESTAMP")}, ok BOOLEAN)")).Error);
            Assert.Null((await editor.ExecuteQueryAsync(inst, db, my
                ? "INSERT INTO t (id, name, data, at, ok) VALUES (1, 'a;b\\\\c', X'00FF', '2026-12-17 10:11:12', TRUE)"
                : "INSERT INTO t (id, name, data, at, ok) VALUES (1, 'a;b\\c', '\\x00FF', '2026-12-17 10:11:12', TRUE)")).Error);
            Assert.Null((await editor.ExecuteQueryAsync(inst, db, my
                ? "INSERT INTO t (id) SELECT seq FROM seq_2_to_600"
                : "INSERT INTO t (id) SELECT generate_series(2, 600)")).Error);

            // 601 non-empty lines: a header line plus one line for each of the 600 rows.
            Assert.Equal(601, (await editor.ExportCsvAsync(inst, db, "t")).Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
            var sql = await editor.ExportSqlAsync(inst, db);
            Assert.Null((await editor.ExecuteQueryAsync(inst, db, "DROP TABLE t")).Error);
            await editor.ImportSqlAsync(inst, db, sql);
            // Sorted by "id" with one row requested, so the single row returned is id 1.
            // TotalCount 600 shows every row came back through ExportSqlAsync and ImportSqlAsync.
            var first = await editor.GetRowsAsync(inst, db, "t", 1, 1, "id", false, null, null);
            Assert.Equal(600, first.TotalCount);
            var row = Assert.Single(first.Rows);
            // The binary value reads back as "0x00FF", and the time is parsed with the invariant
            // culture so the check does not depend on the machine's culture.
            Assert.Equal(("a;b\\c", "0x00FF", new DateTime(2026, 12, 17, 10, 11, 12)), (row["name"], row["data"], DateTime.Parse(row["at"]!, System.Globalization.CultureInfo.InvariantCulture)));

            // A header that names only id and name, with CRLF line ends; 9001 is beyond the
            // existing ids, and the returned 1 is the number of rows imported.
            Assert.Equal(1, await editor.ImportCsvAsync(inst, db, "t", "id,name\r\n9001,crlf\r\n"));
            // A filter on name equal to "crlf" finds the row only if the trailing \r was not kept
            // in the value.
            Assert.Equal("crlf", Assert.Single((await editor.GetRowsAsync(inst, db, "t", 1, 50, null, false, "name", "crlf")).Rows)["name"]);
        }
        finally
        {
            await DropDbAsync(scope, engine, inst, cs, db);
        }
    }

    /// <summary>
    /// The backtick, semicolon and comment marker in the first name would end the quoted identifier
    /// and start a new statement. "--all-databases" is an option of the dump tool, so as a database
    /// name it would change what the dump covers. Both calls must throw ArgumentException.
    /// </summary>
    [Fact]
    public async Task InvalidDatabaseName_IsRefusedBeforeReachingTheServer()
    {
        using var scope = await ScopeAsync(asClient: false);
        var inst = await AddGroupAsync(scope, "MySQL");
        var cs = scope.ServiceProvider.GetRequiredService<IDbInstanceService>().BuildConnectionString(inst);

        await Assert.ThrowsAsync<ArgumentException>(() =>
            scope.ServiceProvider.GetRequiredService<IMySqlService>().CreateDatabaseAsync(inst, "x`; DROP DATABASE mysql; --", "utf8mb4", cs));
        await Assert.ThrowsAsync<ArgumentException>(() =>
            scope.ServiceProvider.GetRequiredService<IDbTransferService>().ExportAsync("MySQL", inst, "--all-databases"));
    }
}
