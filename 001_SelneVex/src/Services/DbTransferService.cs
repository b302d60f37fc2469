/*
 * Exports a database from a MySQL, PostgreSQL, MongoDB or SQL Server instance to a file, and
 * imports an uploaded file over a named database. ExportAsync and ImportAsync validate the name,
 * build a random file path under WorkDir with the extension ArtifactInfo gives, and dispatch on
 * the engine string to a per-engine method. MySQL and PostgreSQL go through command-line dump and
 * client tools found by ResolveTool and run by the process helpers. MongoDB is read and written
 * through the driver as extended JSON, while for SQL Server the server itself writes and reads the
 * .bak through BACKUP and RESTORE. An export's file is left for the caller, while an import's copy
 * is deleted whether it succeeds or not.
 */
using Microsoft.Data.SqlClient;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Npgsql;
using System.Diagnostics;
using SelneVex.Models;
using MySqlConnector;
using System.Security.Cryptography;

namespace SelneVex.Services;

public class DbTransferService : IDbTransferService
{
    private readonly IConfiguration _config;
    private readonly IDbInstanceService _instances;
    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;
    private readonly InputValidationService _validation;

    public DbTransferService(IConfiguration config, IDbInstanceService instances, IEventLogService eventLog, ICurrentUserService currentUser, InputValidationService validation)
    {
        _config = config; _instances = instances; _eventLog = eventLog; _currentUser = currentUser; _validation = validation;
    }

    /// <summary>
    /// Read on each access, so a configuration change applies to the next call; the literal path is
    /// used only when the key is absent.
    /// </summary>
    private string WorkDir => _config["Database:Tools:WorkDir"] ?? @"C:\selnevex.com\data\db-transfer";

    /// <summary>
    /// Any engine other than MongoDB or MsSql, an unknown one included, maps to .sql; unknown
    /// engines are rejected later by the dispatch switches, not here.
    /// </summary>
    public (string FileExt, string ContentType) ArtifactInfo(string engine) => engine switch
    {
        "MongoDB" => (".json", "application/json"),
        "MsSql" => (".bak", "application/octet-stream"),
        _ => (".sql", "application/sql")
    };

    /// <summary>
    /// The returned result points at the file in WorkDir and names the download dbName plus the
    /// extension, e.g. "shop" with MsSql gives "shop.bak"; that file is not deleted here once the
    /// export succeeds.
    /// </summary>
    public async Task<DbExportResult> ExportAsync(string engine, string instanceId, string dbName, CancellationToken ct = default)
    {
        if (!_validation.IsValidDatabaseName(dbName)) throw new ArgumentException("Invalid database name.");
        Directory.CreateDirectory(WorkDir);
        var (ext, mime) = ArtifactInfo(engine);
        // A fresh GUID in "N" form (32 hex digits, no dashes) keeps concurrent exports from
        // sharing a path.
        var workPath = Path.Combine(WorkDir, $"{Guid.NewGuid():N}{ext}");
        try
        {
            switch (engine)
            {
                case "MySQL": await ExportMySqlAsync(instanceId, dbName, workPath, ct); break;
                case "PostgreSQL": await ExportPostgresAsync(instanceId, dbName, workPath, ct); break;
                case "MongoDB": await ExportMongoAsync(instanceId, dbName, workPath, ct); break;
                case "MsSql": await ExportMsSqlAsync(instanceId, dbName, workPath, ct); break;
                default: throw new NotSupportedException($"Unknown engine '{engine}'.");
            }
            // Logged only after the engine method finishes, so a failed export leaves no Info
            // entry.
            await _eventLog.LogAsync(EventSource.Databases, EventType.Info, $"{engine} database exported: {dbName}", _currentUser.UserId);
            return new DbExportResult(workPath, dbName + ext, mime);
        }
        catch { TryDelete(workPath); throw; }
    }

    private async Task ExportMySqlAsync(string instanceId, string dbName, string outPath, CancellationToken ct)
    {
        var csb = new MySqlConnectionStringBuilder(_instances.BuildConnectionString(instanceId));
        // Prefers mysqldump and then mariadb-dump within each searched directory, so either server
        // family's tool is accepted.
        var exe = ResolveTool("MySqlDumpPath", ["mysqldump.exe", "mariadb-dump.exe"], MySqlBinDirs());
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        psi.ArgumentList.Add($"--host={csb.Server}");
        // A port of 0 means none was given in the connection string and becomes 3306.
        psi.ArgumentList.Add($"--port={(csb.Port == 0 ? (uint)3306 : csb.Port)}");
        psi.ArgumentList.Add($"--user={csb.UserID}");
        psi.ArgumentList.Add("--single-transaction");
        psi.ArgumentList.Add("--routines");
        psi.ArgumentList.Add("--triggers");
        psi.ArgumentList.Add("--events");
        // The database is named without --databases, so the dump carries no CREATE DATABASE or
        // USE line and an import lands in the database it is imported into.
        psi.ArgumentList.Add(dbName);
        // The password goes through MYSQL_PWD instead of the argument list; a null password
        // becomes an empty variable.
        psi.Environment["MYSQL_PWD"] = csb.Password ?? "";
        await RunToFileAsync(psi, outPath, ct);
    }

    private async Task ExportPostgresAsync(string instanceId, string dbName, string outPath, CancellationToken ct)
    {
        var csb = new NpgsqlConnectionStringBuilder(_instances.BuildConnectionString(instanceId));
        // Same fallback as MySQL: a port of 0 becomes 5432.
        var port = csb.Port == 0 ? 5432 : csb.Port;
        var uri = BuildPgUri(csb.Host, port, csb.Username, csb.Password, dbName);
        var exe = ResolveTool("PgDumpPath", ["pg_dump.exe"], PgBinDirs());
        // Stdout is copied to the file and stderr is read only after stdout ends, the same order
        // RunToFileAsync uses; stdin is redirected here so it can be closed at once.
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true, CreateNoWindow = true };
        psi.ArgumentList.Add("--no-password");
        // No --create: the dump then has no CREATE DATABASE or \connect line, so an import lands in
        // the database it is imported into. --clean --if-exists makes it drop each object first, so
        // the import overwrites (as mysqldump's DROP TABLE IF EXISTS does).
        psi.ArgumentList.Add("--clean");
        psi.ArgumentList.Add("--if-exists");
        // With -d, pg_dump takes the whole URI as its connection string, so host, port, user,
        // password and database all come from BuildPgUri.
        psi.ArgumentList.Add("-d");
        psi.ArgumentList.Add(uri);
        // PGPASSWORD repeats the password already in the URI, and --no-password keeps pg_dump from
        // prompting if both are rejected.
        psi.Environment["PGPASSWORD"] = csb.Password ?? "";
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException($"Failed to start {psi.FileName}.");
        // Closing stdin straight away means anything the tool tries to read from it gets
        // end-of-file at once.
        proc.StandardInput.Close();
        await using (var fs = File.Create(outPath)) await proc.StandardOutput.BaseStream.CopyToAsync(fs, ct);
        var err = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        // A nonzero exit throws, and ExportAsync then deletes whatever dump was written.
        if (proc.ExitCode != 0) throw new InvalidOperationException($"{Path.GetFileName(psi.FileName)} failed: {Trunc(err)}");
    }

    private async Task ExportMongoAsync(string instanceId, string dbName, string outPath, CancellationToken ct)
    {
        var client = new MongoClient(_instances.BuildConnectionString(instanceId));
        var db = client.GetDatabase(dbName);
        // Every collection in the database is exported; a database with none gives the JSON object
        // {}.
        var names = await (await db.ListCollectionNamesAsync(cancellationToken: ct)).ToListAsync(ct);
        var root = new BsonDocument();
        foreach (var name in names)
        {
            // Each collection is loaded whole into memory before anything is written.
            var docs = await db.GetCollection<BsonDocument>(name).Find(FilterDefinition<BsonDocument>.Empty).ToListAsync(ct);
            // The root object maps each collection name to its document array, which is the shape
            // the second branch of ImportMongoAsync reads back.
            root[name] = new BsonArray(docs);
        }
        // Canonical extended JSON writes every type, 64-bit integers and ObjectId included, in
        // $-prefixed form, which the import deserializer reads back as the same type.
        var json = root.ToJson(new MongoDB.Bson.IO.JsonWriterSettings { OutputMode = MongoDB.Bson.IO.JsonOutputMode.CanonicalExtendedJson, Indent = true });
        await File.WriteAllTextAsync(outPath, json, ct);
    }

    private async Task ExportMsSqlAsync(string instanceId, string dbName, string outPath, CancellationToken ct)
    {
        // The engine writes the .bak file itself. COMPRESSION is unavailable on Express editions.
        var cs = _instances.BuildConnectionString(instanceId);
        await using var conn = new SqlConnection(cs);
        await conn.OpenAsync(ct);
        // When the edition query returns 4 or 5, the backup is written without COMPRESSION; any
        // other value, or none, keeps it.
        bool noCompression = await ScalarAsync(conn, "SELECT CAST(SERVERPROPERTY('EngineEdition') AS int)", ct) is "4" or "5";
        var opts = noCompression ? "FORMAT, INIT" : "FORMAT, INIT, COMPRESSION";
        // Doubling "]" keeps the name inside its brackets, e.g. a]b becomes [a]]b]; the file path
        // goes in as a parameter instead.
        await using var cmd = new SqlCommand($"BACKUP DATABASE [{dbName.Replace("]", "]]")}] TO DISK = @path WITH {opts}", conn);
        cmd.Parameters.AddWithValue("@path", outPath);
        // A timeout of 0 removes the SqlClient limit, so a long backup is not cut off.
        cmd.CommandTimeout = 0;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// fileName is passed only to the MongoDB import, which names a collection from it when the
    /// file holds a single array or document.
    /// </summary>
    public async Task<DbImportResult> ImportAsync(string engine, string instanceId, string dbName, Stream input, string? fileName = null, CancellationToken ct = default)
    {
        if (!_validation.IsValidDatabaseName(dbName)) throw new ArgumentException("Invalid database name.");
        Directory.CreateDirectory(WorkDir);
        var (ext, _) = ArtifactInfo(engine);
        var workPath = Path.Combine(WorkDir, $"{Guid.NewGuid():N}{ext}");
        try
        {
            // The upload is copied to disk first because each engine reads its input from a path,
            // not from the stream.
            await using (var fs = File.Create(workPath)) await input.CopyToAsync(fs, ct);
            switch (engine)
            {
                case "MySQL": await ImportMySqlAsync(instanceId, dbName, workPath, ct); break;
                case "PostgreSQL": await ImportPostgresAsync(instanceId, dbName, workPath, ct); break;
                case "MongoDB": await ImportMongoAsync(instanceId, dbName, workPath, fileName, ct); break;
                case "MsSql": await ImportMsSqlAsync(instanceId, dbName, workPath, ct); break;
                default: throw new NotSupportedException($"Unknown engine '{engine}'.");
            }
            // Logged as a Warning because the import overwrites the target, and only after it has
            // finished without throwing.
            await _eventLog.LogAsync(EventSource.Databases, EventType.Warning, $"{engine} database imported (overwrite): {dbName}", _currentUser.UserId);
            return new DbImportResult(true, $"Imported into '{dbName}'.");
        }
        finally { TryDelete(workPath); }
    }

    private async Task ImportMySqlAsync(string instanceId, string dbName, string inPath, CancellationToken ct)
    {
        var csb = new MySqlConnectionStringBuilder(_instances.BuildConnectionString(instanceId));
        // Searched the same way as the dump tool: mysql first, then mariadb, in each directory.
        var exe = ResolveTool("MySqlPath", ["mysql.exe", "mariadb.exe"], MySqlBinDirs());
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, CreateNoWindow = true };
        psi.ArgumentList.Add($"--host={csb.Server}");
        psi.ArgumentList.Add($"--port={(csb.Port == 0 ? (uint)3306 : csb.Port)}");
        psi.ArgumentList.Add($"--user={csb.UserID}");
        // Foreign keys aren't checked while loading the dump (rows can be in any order).
        psi.ArgumentList.Add("--init-command=SET FOREIGN_KEY_CHECKS=0");
        // The database given here is the default one, so a dump with no USE line loads its tables
        // into it.
        psi.ArgumentList.Add(dbName);
        psi.Environment["MYSQL_PWD"] = csb.Password ?? "";
        // The dump file is streamed into the client's stdin.
        await RunFromFileAsync(psi, inPath, ct);
    }

    private async Task ImportPostgresAsync(string instanceId, string dbName, string inPath, CancellationToken ct)
    {
        var csb = new NpgsqlConnectionStringBuilder(_instances.BuildConnectionString(instanceId));
        var port = csb.Port == 0 ? 5432 : csb.Port;
        var uri = BuildPgUri(csb.Host, port, csb.Username, csb.Password, dbName);
        var exe = ResolveTool("PsqlPath", ["psql.exe"], PgBinDirs());
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, CreateNoWindow = true };
        psi.ArgumentList.Add("--no-password");
        // Without ON_ERROR_STOP psql goes on past a failed statement and still exits 0.
        psi.ArgumentList.Add("-v");
        psi.ArgumentList.Add("ON_ERROR_STOP=1");
        psi.ArgumentList.Add("-d");
        psi.ArgumentList.Add(uri);
        psi.ArgumentList.Add("-f");
        // psql reads the dump through -f itself, so stdin carries nothing and is closed by the
        // helper.
        psi.ArgumentList.Add(inPath);
        psi.Environment["PGPASSWORD"] = csb.Password ?? "";
        await RunWithClosedStdinAsync(psi, ct);
    }

    private async Task ImportMongoAsync(string instanceId, string dbName, string inPath, string? fileName, CancellationToken ct)
    {
        var client = new MongoClient(_instances.BuildConnectionString(instanceId));
        var db = client.GetDatabase(dbName);
        var json = await File.ReadAllTextAsync(inPath, ct);
        // Deserialize via an envelope so array <-> object detection stays unambiguous.
        var parsed = BsonSerializer.Deserialize<BsonDocument>($"{{\"root\":{json}}}")["root"];
        // A top-level array is one collection, named from the file name.
        if (parsed.IsBsonArray)
            await ReplaceCollectionAsync(db, DeriveCollectionName(fileName), parsed.AsBsonArray, ct);
        else if (parsed.IsBsonDocument && parsed.AsBsonDocument.Elements.Any(e => e.Value.IsBsonArray))
            foreach (var el in parsed.AsBsonDocument.Elements.Where(e => e.Value.IsBsonArray))
                await ReplaceCollectionAsync(db, el.Name, el.Value.AsBsonArray, ct);
        else if (parsed.IsBsonDocument) // a single exported document
            await ReplaceCollectionAsync(db, DeriveCollectionName(fileName), new BsonArray { parsed.AsBsonDocument }, ct);
        else
            throw new InvalidOperationException("Unrecognised MongoDB import file. Expected a JSON array of documents, or an object mapping collection names to document arrays.");
    }

    /// <summary>Drops the collection and re-inserts <paramref name="docs"/> (or empty).</summary>
    private static async Task ReplaceCollectionAsync(IMongoDatabase db, string name, BsonArray docs, CancellationToken ct)
    {
        await db.DropCollectionAsync(name, ct);
        // An empty array still leaves an empty collection of that name behind after the drop.
        if (docs.Count == 0)
        {
            await db.CreateCollectionAsync(name, cancellationToken: ct);
            return;
        }
        // Array elements that are not documents, such as bare numbers or strings, are skipped and
        // not inserted.
        var bson = docs.Where(d => d.IsBsonDocument).Select(d => d.AsBsonDocument).ToList();
        if (bson.Count > 0)
            await db.GetCollection<BsonDocument>(name).InsertManyAsync(bson, cancellationToken: ct);
    }

    private static string DeriveCollectionName(string? fileName)
    {
        // The directory and the last extension are removed first, then every character that is not
        // a letter, digit or underscore is dropped, e.g. "my-users.v2.json" becomes "my-users.v2"
        // and then "myusersv2".
        var raw = Path.GetFileNameWithoutExtension(fileName ?? "");
        var safe = new string(raw.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        // A null, empty or fully filtered name, such as "---.json", gives "imported".
        return string.IsNullOrEmpty(safe) ? "imported" : safe;
    }

    private async Task ImportMsSqlAsync(string instanceId, string dbName, string inPath, CancellationToken ct)
    {
        // SQL Server reads the .bak itself. Data files are relocated to the instance
        // default data path.
        var cs = _instances.BuildConnectionString(instanceId);
        await using var conn = new SqlConnection(cs);
        await conn.OpenAsync(ct);
        // The literal path is used only when the query returns no row.
        var dataDir = await ScalarAsync(conn, "SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(4000))", ct)
                      ?? @"C:\Program Files\Microsoft SQL Server\MSSQL\DATA\";
        // The backup may reference file paths from another server; relocate every file.
        var moves = new List<string>();
        await using (var fl = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @p", conn))
        {
            fl.Parameters.AddWithValue("@p", inPath);
            await using var r = await fl.ExecuteReaderAsync(ct);
            int i = 0;
            // Each file in the backup gets its own MOVE clause, so none is restored to a path
            // taken from the source server.
            while (await r.ReadAsync(ct))
            {
                var logical = r["LogicalName"].ToString()!;
                // Rows typed "L" (log) get .ldf; every other type gets .mdf.
                var ext = r["Type"].ToString() == "L" ? "ldf" : "mdf";
                // Files are numbered by their order in the list, e.g. for dbName "shop" a data row
                // then a log row give shop_0.mdf and shop_1.ldf in the data directory.
                var dest = Path.Combine(dataDir, $"{dbName}_{i}.{ext}");
                // Single quotes are doubled so the logical name and path stay inside their N'...'
                // literals.
                moves.Add($"MOVE N'{logical.Replace("'", "''")}' TO N'{dest.Replace("'", "''")}'");
                i++;
            }
        }
        var safe = dbName.Replace("]", "]]");
        // WITH REPLACE lets the restore overwrite a database that already exists under this name.
        var sql = $"RESTORE DATABASE [{safe}] FROM DISK = @p WITH REPLACE, {string.Join(", ", moves)}";
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 0 };
        cmd.Parameters.AddWithValue("@p", inPath);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // ---- process helpers ---------------------------------------------------

    /// <summary>Runs a tool, streaming its stdout to a file.</summary>
    private async Task RunToFileAsync(ProcessStartInfo psi, string outPath, CancellationToken ct)
    {
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException($"Failed to start {psi.FileName}.");
        // Stdout is copied to the file until the tool closes it, and only then is stderr read.
        await using (var fs = File.Create(outPath)) await proc.StandardOutput.BaseStream.CopyToAsync(fs, ct);
        var err = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        if (proc.ExitCode != 0) throw new InvalidOperationException($"{Path.GetFileName(psi.FileName)} failed: {Trunc(err)}");
    }

    /// <summary>Runs a tool, piping a file into its stdin.</summary>
    private async Task RunFromFileAsync(ProcessStartInfo psi, string inPath, CancellationToken ct)
    {
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException($"Failed to start {psi.FileName}.");
        // Reading stderr begins before stdin is written, so a tool that writes much to stderr
        // while it still reads input is not blocked on a full pipe.
        var stderrTask = proc.StandardError.ReadToEndAsync(ct); // read concurrently to avoid pipe deadlock
        try
        {
            await using var fs = File.OpenRead(inPath);
            await fs.CopyToAsync(proc.StandardInput.BaseStream, ct);
            // Closing stdin marks the end of the input, so the tool can finish and exit.
            proc.StandardInput.Close();
        }
        catch (IOException) { /* tool may exit early on error; its stderr explains */ }
        var err = await stderrTask;
        await proc.WaitForExitAsync(ct);
        if (proc.ExitCode != 0) throw new InvalidOperationException($"{Path.GetFileName(psi.FileName)} failed: {Trunc(err)}");
    }

    private async Task RunAsync(ProcessStartInfo psi, CancellationToken ct)
    {
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException($"Failed to start {psi.FileName}.");
        var err = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        if (proc.ExitCode != 0) throw new InvalidOperationException($"{Path.GetFileName(psi.FileName)} failed: {Trunc(err)}");
    }

    /// <summary>Runs a tool with its stdin closed immediately.</summary>
    private async Task RunWithClosedStdinAsync(ProcessStartInfo psi, CancellationToken ct)
    {
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException($"Failed to start {psi.FileName}.");
        proc.StandardInput.Close();
        var err = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        // Only the exit code decides failure; stderr is used just for the message.
        if (proc.ExitCode != 0) throw new InvalidOperationException($"{Path.GetFileName(psi.FileName)} failed: {Trunc(err)}");
    }

    private static async Task<string?> ScalarAsync(SqlConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(sql, conn);
        var v = await cmd.ExecuteScalarAsync(ct);
        // Returns null when the query yields no row; otherwise the first column of the first row
        // as text.
        return v?.ToString();
    }

    /// <summary>Builds a libpq URI; percent-encodes components so passwords with special chars still parse.</summary>
    private static string BuildPgUri(string? host, int port, string? user, string? password, string dbName)
    {
        // The comparison ignores case, so "LocalHost" is replaced as well; any other host is kept
        // as given.
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) host = "127.0.0.1";
        // Each part is percent-encoded, e.g. a password of p@ss:1 becomes p%40ss%3A1, so "@" and
        // ":" inside it cannot be mistaken for the URI's own separators; a missing user becomes
        // postgres and a missing host 127.0.0.1.
        return $"postgresql://{Uri.EscapeDataString(user ?? "postgres")}:{Uri.EscapeDataString(password ?? "")}@{Uri.EscapeDataString(host ?? "127.0.0.1")}:{port}/{Uri.EscapeDataString(dbName)}";
    }

    private string ResolveTool(string configKey, string[] exeNames, IEnumerable<string> dirPatterns)
    {
        var configured = _config[$"Database:Tools:{configKey}"];
        // A configured path is used only if that file exists; otherwise the search goes on as if
        // it were unset.
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        foreach (var dir in ExpandDirs(dirPatterns))
            foreach (var exe in exeNames)
                try
                {
                    // Every subdirectory is searched, and for each directory the tool names are
                    // tried in array order, so the first directory holding any of them wins.
                    var hit = Directory.EnumerateFiles(dir, exe, SearchOption.AllDirectories).FirstOrDefault();
                    if (hit != null) return hit;
                }
                catch { /* keep looking */ }
        // The bare first name is passed to Process.Start, which resolves it through PATH; if it
        // isn't found there, starting the process fails.
        return exeNames[0]; // fall back to PATH lookup
    }

    private static IEnumerable<string> ExpandDirs(IEnumerable<string> patterns)
    {
        foreach (var p in patterns)
        {
            var leaf = Path.GetFileName(p);
            // Only the last path segment may hold a wildcard, e.g. "C:\Program Files\MariaDB*"
            // yields each folder under Program Files whose name starts with MariaDB.
            if (leaf.Contains('*'))
            {
                var parent = Path.GetDirectoryName(p);
                if (parent != null && Directory.Exists(parent))
                {
                    string[] subs;
                    // A parent that can't be listed is skipped, not reported.
                    try { subs = Directory.GetDirectories(parent, leaf); } catch { continue; }
                    foreach (var sub in subs) yield return sub;
                }
            }
            else if (Directory.Exists(p)) yield return p;
        }
    }

    private static IEnumerable<string> MySqlBinDirs() => new[] {
        @"C:\Program Files\MySQL", @"C:\Program Files\MariaDB*", @"C:\Program Files (x86)\MySQL", @"C:\Program Files (x86)\MariaDB*", @"C:\xampp\mysql" };
    private static IEnumerable<string> PgBinDirs() => new[] { @"C:\Program Files\PostgreSQL", @"C:\Program Files (x86)\PostgreSQL" };
    // Mongo path kept for symmetry; unused (Mongo tools aren't required).
    private static IEnumerable<string> MongoBinDirs() => new[] { @"C:\Program Files\MongoDB" };

    /// <summary>
    /// Errors are ignored, so cleanup never replaces the exception already being thrown.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    /// <summary>
    /// Null or empty output gives "(no output)". Output longer than 500 characters keeps its first
    /// 500 plus an ellipsis, e.g. 800 characters become 500 and "…", while shorter output is only
    /// trimmed.
    /// </summary>
    private static string Trunc(string? s) => string.IsNullOrEmpty(s) ? "(no output)" : (s.Length > 500 ? s[..500] + "…" : s.Trim());

}
