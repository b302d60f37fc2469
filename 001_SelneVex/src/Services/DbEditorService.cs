/*
 * Gives a database editor one set of operations over MySQL, PostgreSQL and SQL Server: listing
 * tables, procedures, columns, indexes and foreign keys, paging and editing rows, changing schema,
 * running raw SQL, and exporting or importing SQL and CSV. Every public operation method first
 * awaits EnsureDbAccessAsync, then picks the engine from the instance id with IsMySQL and
 * IsPostgres, and treats anything else as SQL Server. Identifiers are spliced into SQL text
 * through the per-engine escape helpers, while row edits pass cell values as parameters.
 * PostgreSQL work opens a connection whose Database entry is rewritten to the target, SQL Server
 * work prefixes USE, and MySQL qualifies names with the database or appends it to the connection
 * string. Raw queries and SQL imports share one statement splitter and the Client-role DDL check.
 */
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace SelneVex.Services;

/// <summary>
/// Keeps no mutable state of its own; each call opens and disposes its own connection through the
/// injected services.
/// </summary>
public class DbEditorService : IDbEditorService
{
    private readonly IDbInstanceService _instances;
    private readonly ICurrentUserService _currentUser;
    private readonly InputValidationService _validation;
    private readonly IEventLogService _eventLog;
    /// <summary>
    /// Ownership check called by EnsureDbAccessAsync with the engine key from EngineOf.
    /// </summary>
    private readonly IHostedDatabaseService _owner;
    /// <summary>
    /// Supplies a connection string for a login scoped to one database; when it returns null, raw
    /// queries and imports fall back to the instance's own connection string.
    /// </summary>
    private readonly IScopedDbLoginService _scoped;
    /// <summary>
    /// Read only for "group_" ids, to find the engine configured for a server group.
    /// </summary>
    private readonly IDbSettingsService _settings;

    public DbEditorService(IDbInstanceService instances, ICurrentUserService currentUser,
        InputValidationService validation, IEventLogService eventLog, IHostedDatabaseService owner,
        IScopedDbLoginService scoped, IDbSettingsService settings)
    {
        _instances = instances; _currentUser = currentUser; _validation = validation;
        _eventLog = eventLog; _owner = owner; _scoped = scoped; _settings = settings;
    }

    /// <summary>
    /// An id counts as MySQL when it starts with "mysql" in any letter case, or when it is a server
    /// group whose engine is "MySQL"; unlike IsPostgres, it never asks the instance service.
    /// </summary>
    private bool IsMySQL(string instanceId) =>
        instanceId.StartsWith("mysql", StringComparison.OrdinalIgnoreCase) ||
        GroupEngine(instanceId) == "MySQL";

    /// <summary>Engine of a database server group id ("group_..."), or null for any other id.</summary>
    private string? GroupEngine(string instanceId) =>
        instanceId.StartsWith("group_", StringComparison.OrdinalIgnoreCase)
            ? _settings.GetServerGroup(instanceId)?.Engine : null;

    /// <summary>
    /// Every branch tests IsMySQL first, so this is reached only for ids that did not resolve to
    /// MySQL.
    /// </summary>
    private bool IsPostgres(string instanceId)
    {
        // The prefix, fixed-name and group checks come first, so an instance lookup happens only
        // for ids that match none of them.
        if (instanceId.StartsWith("pg_", StringComparison.OrdinalIgnoreCase) ||
            instanceId.Equals("postgresql_default", StringComparison.OrdinalIgnoreCase) ||
            GroupEngine(instanceId) == "PostgreSQL")
            return true;
        // An unknown instance gives null and so false, which sends the id to the SQL Server
        // branch.
        var inst = _instances.GetInstance(instanceId);
        return inst?.DbType == "postgresql";
    }

    /// <summary>Engine key ("MySQL"/"MsSql"/"PostgreSQL") for ownership scoping.</summary>
    private string EngineOf(string instanceId) =>
        IsMySQL(instanceId) ? "MySQL" : IsPostgres(instanceId) ? "PostgreSQL" : "MsSql";

    /// <summary>Validates the name and confirms the caller may access the database.</summary>
    private async Task EnsureDbAccessAsync(string instanceId, string dbName)
    {
        // Validation runs before the ownership check, so a malformed name fails with
        // ArgumentException whatever the caller owns.
        if (!_validation.IsValidDatabaseName(dbName))
            throw new ArgumentException($"Invalid database name: {dbName}");
        // The engine key comes from EngineOf, so a group id is checked under its configured engine
        // rather than its prefix.
        await _owner.AssertOwnershipAsync(EngineOf(instanceId), instanceId, dbName);
    }

    /// <summary>
    /// Base connection string for the instance; PostgreSQL paths rewrite its Database entry with
    /// PgCsForDb, SQL Server paths add USE, and MySQL paths qualify names with the database.
    /// </summary>
    private string Cs(string instanceId) =>
        _instances.BuildConnectionString(instanceId);

    // ── Escape helpers ────────────────────────────────────────────────────────

    private static string EscMy(string s) => s.Replace("`", "``");
    /// <summary>
    /// Inside brackets only the closing bracket needs doubling; for example a]b is written as
    /// [a]]b].
    /// </summary>
    private static string EscMs(string s) => s.Replace("]", "]]");   // for [qualified] context
    /// <summary>
    /// Doubling the double quote lets a name such as a"b be written as "a""b" inside PostgreSQL's
    /// quoted identifiers.
    /// </summary>
    private static string EscPg(string s) => s.Replace("\"", "\"\"");

    /// <summary>
    /// Turns flags that arrive in varying types into bool: a string is true only for "1", "YES",
    /// "PRI" or "true" ignoring case, and any other non-string value is converted to Int64 and is
    /// true when non-zero, so a value Convert cannot handle throws.
    /// </summary>
    private static bool ToBool(object? v) => v switch
    {
        null or DBNull => false,
        bool b         => b,
        string s       => s == "1" || s.Equals("YES", StringComparison.OrdinalIgnoreCase) || s.Equals("PRI", StringComparison.OrdinalIgnoreCase) || s.Equals("true", StringComparison.OrdinalIgnoreCase),
        _              => Convert.ToInt64(v) != 0
    };

    /// <summary>Splits "schema.table" and returns [schema].[table]; plain tables become [table].</summary>
    private static string MsObj(string table)
    {
        // Only the first dot splits, so "sales.q1.data" gives [sales].[q1.data], while "orders"
        // gives [orders].
        var dot = table.IndexOf('.');
        return dot >= 0
            ? $"[{EscMs(table[..dot])}].[{EscMs(table[(dot + 1)..])}]"
            : $"[{EscMs(table)}]";
    }

    /// <summary>
    /// Renders a cell for the grid and raw results: a database null stays null so callers can tell
    /// it from empty text, a byte array becomes 0x plus upper-case hex (bytes 1 and 255 give
    /// 0x01FF), and any other value uses its ToString.
    /// </summary>
    private static string? FormatCell(object? v) => v switch
    {
        null or DBNull => null,
        byte[] b       => "0x" + Convert.ToHexString(b),
        _              => v.ToString()
    };

    /// <summary>
    /// Quotes one identifier in backticks for MySQL and in brackets for every other id, PostgreSQL
    /// ids included.
    /// </summary>
    private string EscId(string instanceId, string name) =>
        IsMySQL(instanceId) ? $"`{EscMy(name)}`" : $"[{EscMs(name)}]";

    /// <summary>Accepts a column type such as INT, VARCHAR(255), DECIMAL(10,2), integer[] or ENUM('a','b').</summary>
    private static bool IsValidDataType(string? type)
    {
        // Null, empty or whitespace-only types are refused at once.
        if (string.IsNullOrWhiteSpace(type)) return false;
        // depth counts open parentheses; letters, digits, underscore, space, dot and square
        // brackets are accepted anywhere, so integer[] and NUMERIC (10, 2) pass.
        var depth = 0;
        for (var i = 0; i < type.Length; i++)
        {
            var c = type[i];
            if (char.IsLetterOrDigit(c) || c == '_' || c == ' ' || c == '.' || c == '[' || c == ']') continue;
            if (c == '(') { depth++; continue; }
            // A closing parenthesis with none open drives depth below zero and rejects, as in
            // INT).
            if (c == ')') { if (--depth < 0) return false; continue; }
            // Any other character outside parentheses rejects, so commas and quotes are only
            // accepted inside an argument list.
            if (depth == 0) return false;
            if (c == ',') continue;
            // Within parentheses only a comma or the start of a single-quoted literal remains
            // acceptable.
            if (c != '\'') return false;
            // Quoted literal inside parentheses; '' stands for an embedded quote.
            for (i++; ; i++)
            {
                // An unterminated literal or a backslash anywhere inside one rejects the whole
                // type, so ENUM('a\b') fails.
                if (i >= type.Length || type[i] == '\\') return false;
                if (type[i] != '\'') continue;
                // Two adjacent quotes are one embedded quote and scanning stays inside the
                // literal; ENUM('it''s') is read to its last quote.
                if (i + 1 < type.Length && type[i + 1] == '\'') { i++; continue; }
                // A single quote closes the literal; the outer loop's increment then steps past
                // it.
                break;
            }
        }
        // Parentheses left open at the end, as in VARCHAR(255, reject the type.
        return depth == 0;
    }

    private NpgsqlConnection PgConn(string cs) => new NpgsqlConnection(cs);

    /// <summary>
    /// A cell value sent untyped, so PostgreSQL casts the text to the column's type (as it does for
    /// a quoted literal); a text-typed parameter would be refused by integer, date or bool columns.
    /// </summary>
    private static NpgsqlParameter PgValue(string name, string? value) =>
        new(name, NpgsqlTypes.NpgsqlDbType.Unknown) { Value = (object?)value ?? DBNull.Value };

    /// <summary>DDL keywords blocked for Client-role callers in every query path.</summary>
    private static readonly HashSet<string> DdlKeywords = new(StringComparer.OrdinalIgnoreCase)
        { "CREATE", "DROP", "ALTER", "TRUNCATE", "RENAME", "REPLACE" };

    // ── Table & schema discovery ──────────────────────────────────────────────

    public async Task<List<string>> GetTablesAsync(string instanceId, string dbName)
    {
        // Access is checked before any connection is opened, so a refused caller never reaches the
        // server.
        await EnsureDbAccessAsync(instanceId, dbName);
        var tables = new List<string>();
        var cs = Cs(instanceId);

        if (IsMySQL(instanceId))
        {
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // SHOW TABLES takes the database as an identifier, not a value, so the name is escaped
            // into backticks instead of bound as a parameter.
            cmd.CommandText = $"SHOW TABLES FROM `{EscMy(dbName)}`";
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) tables.Add(r.GetString(0));
        }
        else if (IsPostgres(instanceId))
        {
            // PG has no USE; connection must target the database directly
            var pgCs = PgCsForDb(cs, dbName);
            await using var conn = PgConn(pgCs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // Only the public schema is listed for PostgreSQL, and the database is fixed by the
            // rewritten connection string.
            cmd.CommandText = "SELECT tablename FROM pg_tables WHERE schemaname='public' ORDER BY tablename";
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) tables.Add(r.GetString(0));
        }
        else
        {
            // SQL Server reaches the chosen database through the USE at the start of the batch
            // below.
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // All user tables across every schema. Default-schema (dbo) tables stay
            // displayed without the "dbo." prefix; other schemas are shown as schema.table.
            cmd.CommandText = $"""
                USE [{EscMs(dbName)}]; SELECT CASE WHEN TABLE_SCHEMA='dbo'
                    THEN TABLE_NAME ELSE TABLE_SCHEMA + '.' + TABLE_NAME END
                FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE'
                ORDER BY TABLE_SCHEMA, TABLE_NAME
                """;
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) tables.Add(r.GetString(0));
        }
        // The list is in the order each engine's query returns it.
        return tables;
    }

    /// <summary>
    /// Rebuilds the connection string with Database set to dbName: "Host=h; Database=postgres; "
    /// splits into Host=h, Database=postgres and an empty piece, the empty piece is dropped, the
    /// Database entry removed, and the result is "Host=h;Database=mydb".
    /// </summary>
    private static string PgCsForDb(string cs, string dbName)
    {
        // Replace Database= in the base connection string
        var parts = cs.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        // Entries are matched by prefix in any letter case, so only keys written as Database= are
        // replaced.
        parts.RemoveAll(p => p.StartsWith("Database=", StringComparison.OrdinalIgnoreCase) ||
                               p.StartsWith("database=", StringComparison.OrdinalIgnoreCase));
        // Appending last leaves the new Database entry as the only one in the string.
        parts.Add($"Database={dbName}");
        return string.Join(";", parts);
    }

    public async Task<List<string>> GetStoredProceduresAsync(string instanceId, string dbName)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        var procs = new List<string>();
        var cs = Cs(instanceId);

        if (IsMySQL(instanceId))
        {
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // Here the database name is compared as a value, so it is bound as the @db parameter.
            cmd.CommandText = "SELECT ROUTINE_NAME FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA=@db AND ROUTINE_TYPE='PROCEDURE' ORDER BY ROUTINE_NAME";
            cmd.Parameters.AddWithValue("@db", dbName);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) procs.Add(r.GetString(0));
        }
        else if (IsPostgres(instanceId))
        {
            var pgCs = PgCsForDb(cs, dbName);
            await using var conn = PgConn(pgCs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // For PostgreSQL the list holds routines of type FUNCTION in the public schema.
            cmd.CommandText = "SELECT routine_name FROM information_schema.routines WHERE routine_schema='public' AND routine_type='FUNCTION' ORDER BY routine_name";
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) procs.Add(r.GetString(0));
        }
        else
        {
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // sys.procedures is read after USE, so it lists the chosen database's procedures.
            cmd.CommandText = $"USE [{EscMs(dbName)}]; SELECT name FROM sys.procedures ORDER BY name";
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) procs.Add(r.GetString(0));
        }
        return procs;
    }

    public async Task<List<ColumnInfo>> GetColumnsAsync(string instanceId, string dbName, string table)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        var columns = new List<ColumnInfo>();
        var cs = Cs(instanceId);

        if (IsMySQL(instanceId))
        {
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // Each engine's query returns name, type, nullable flag, default, primary-key flag and
            // auto-increment flag, the order ColumnInfo is built from below.
            cmd.CommandText = """
                SELECT COLUMN_NAME, DATA_TYPE, IS_NULLABLE, COLUMN_DEFAULT,
                    COLUMN_KEY = 'PRI', EXTRA LIKE '%auto_increment%'
                FROM information_schema.COLUMNS
                WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @tbl ORDER BY ORDINAL_POSITION
                """;
            cmd.Parameters.AddWithValue("@db", dbName);
            cmd.Parameters.AddWithValue("@tbl", table);
            await using var r = await cmd.ExecuteReaderAsync();
            // The two comparison columns come back from MySQL as numbers rather than booleans,
            // which is why ToBool converts them.
            while (await r.ReadAsync())
                columns.Add(new ColumnInfo(r.GetString(0), r.GetString(1), r.GetString(2) == "YES",
                    r.IsDBNull(3) ? null : r.GetString(3), ToBool(r.GetValue(4)), ToBool(r.GetValue(5))));
        }
        else if (IsPostgres(instanceId))
        {
            var pgCs = PgCsForDb(cs, dbName);
            await using var conn = PgConn(pgCs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // A column is flagged primary key when it belongs to the table's PRIMARY KEY
            // constraint in the public schema, and auto-increment when its default begins with
            // nextval, the form serial columns take.
            cmd.CommandText = """
                SELECT c.column_name, c.data_type, c.is_nullable, c.column_default,
                    CASE WHEN pk.column_name IS NOT NULL THEN TRUE ELSE FALSE END,
                    CASE WHEN c.column_default LIKE 'nextval%' THEN TRUE ELSE FALSE END
                FROM information_schema.columns c
                LEFT JOIN (
                    SELECT kcu.column_name FROM information_schema.table_constraints tc
                    JOIN information_schema.key_column_usage kcu
                        ON tc.constraint_name = kcu.constraint_name AND tc.table_schema = kcu.table_schema
                    WHERE tc.constraint_type='PRIMARY KEY' AND tc.table_schema='public' AND tc.table_name=@tbl
                ) pk ON pk.column_name = c.column_name
                WHERE c.table_schema='public' AND c.table_name=@tbl
                ORDER BY c.ordinal_position
                """;
            // The one @tbl parameter serves both the key subquery and the outer filter; the
            // database comes from the connection, not the query.
            cmd.Parameters.AddWithValue("@tbl", table);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                columns.Add(new ColumnInfo(r.GetString(0), r.GetString(1), r.GetString(2) == "YES",
                    r.IsDBNull(3) ? null : r.GetString(3), r.GetBoolean(4), r.GetBoolean(5)));
        }
        else
        {
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // The type text restores lengths: nvarchar and nchar store max_length in bytes, so it
            // is halved (100 bytes gives nvarchar(50)), -1 shows as max, and decimal and numeric
            // get precision and scale, as in decimal(10,2).
            cmd.CommandText = $"""
                USE [{EscMs(dbName)}];
                SELECT c.name, tp.name + CASE
                        WHEN tp.name IN ('varchar', 'char', 'varbinary', 'binary') THEN '(' + IIF(c.max_length = -1, 'max', CAST(c.max_length AS varchar(5))) + ')'
                        WHEN tp.name IN ('nvarchar', 'nchar') THEN '(' + IIF(c.max_length = -1, 'max', CAST(c.max_length / 2 AS varchar(5))) + ')'
                        WHEN tp.name IN ('decimal', 'numeric') THEN '(' + CAST(c.precision AS varchar(3)) + ',' + CAST(c.scale AS varchar(3)) + ')'
                        ELSE '' END,
                    c.is_nullable, dc.definition,
                    CAST(CASE WHEN pk.column_id IS NOT NULL THEN 1 ELSE 0 END AS BIT),
                    c.is_identity
                FROM sys.columns c
                JOIN sys.types tp ON tp.user_type_id = c.user_type_id
                LEFT JOIN sys.default_constraints dc ON dc.parent_column_id = c.column_id AND dc.parent_object_id = c.object_id
                LEFT JOIN (
                    SELECT ic.object_id, ic.column_id FROM sys.index_columns ic
                    JOIN sys.indexes i ON i.object_id = ic.object_id AND i.index_id = ic.index_id AND i.is_primary_key = 1
                ) pk ON pk.object_id = c.object_id AND pk.column_id = c.column_id
                WHERE c.object_id = OBJECT_ID(@tbl)
                ORDER BY c.column_id
                """;
            // OBJECT_ID resolves the name after USE, so a schema.table name from GetTablesAsync
            // works, and a bare name resolves through the login's default schema.
            cmd.Parameters.AddWithValue("@tbl", table);
            await using var r = await cmd.ExecuteReaderAsync();
            // is_nullable, the cast primary-key flag and is_identity are all bit columns, so
            // GetBoolean reads them directly.
            while (await r.ReadAsync())
                columns.Add(new ColumnInfo(r.GetString(0), r.GetString(1), r.GetBoolean(2),
                    r.IsDBNull(3) ? null : r.GetString(3), r.GetBoolean(4), r.GetBoolean(5)));
        }
        return columns;
    }

    public async Task<List<IndexInfo>> GetIndexesAsync(string instanceId, string dbName, string table)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        // Rows arrive one per indexed column; keying by index name groups them so each IndexInfo
        // collects all its columns.
        var result = new Dictionary<string, IndexInfo>();
        var cs = Cs(instanceId);

        if (IsMySQL(instanceId))
        {
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // SHOW INDEX returns Non_unique in column 1, Key_name in column 2 and Column_name in
            // column 4, the ordinals read below.
            cmd.CommandText = $"SHOW INDEX FROM `{EscMy(dbName)}`.`{EscMy(table)}`";
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var name = r.GetString(2);
                // Non_unique is 0 for a unique index, so the test inverts it.
                var unique = r.GetInt32(1) == 0;
                var col = r.GetString(4);
                // The first row for a name creates the entry with that row's uniqueness; later
                // rows for the same name only add columns.
                if (!result.TryGetValue(name, out var info))
                    info = result[name] = new IndexInfo(name, unique, new List<string>());
                info.Columns.Add(col);
            }
        }
        else if (IsPostgres(instanceId))
        {
            var pgCs = PgCsForDb(cs, dbName);
            await using var conn = PgConn(pgCs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // pg_index.indkey holds the indexed column numbers, and matching attnum against it
            // with ANY yields one row per indexed column, ordered by index name and then column
            // number.
            cmd.CommandText = """
                SELECT i.relname, ix.indisunique, a.attname
                FROM pg_class t JOIN pg_index ix ON t.oid=ix.indrelid
                JOIN pg_class i ON i.oid=ix.indexrelid
                JOIN pg_attribute a ON a.attrelid=t.oid AND a.attnum=ANY(ix.indkey)
                WHERE t.relkind='r' AND t.relname=@tbl
                ORDER BY i.relname, a.attnum
                """;
            cmd.Parameters.AddWithValue("@tbl", table);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var name = r.GetString(0);
                var unique = r.GetBoolean(1);
                var col = r.GetString(2);
                if (!result.TryGetValue(name, out var info))
                    info = result[name] = new IndexInfo(name, unique, new List<string>());
                info.Columns.Add(col);
            }
        }
        else
        {
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // A heap has an index row with no name, which the IS NOT NULL test drops; key_ordinal
            // keeps the columns in key order.
            cmd.CommandText = $"""
                USE [{EscMs(dbName)}];
                SELECT i.name, i.is_unique, c.name
                FROM sys.indexes i
                JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id
                JOIN sys.columns c ON c.object_id=i.object_id AND c.column_id=ic.column_id
                WHERE i.object_id=OBJECT_ID(@tbl) AND i.name IS NOT NULL
                ORDER BY i.name, ic.key_ordinal
                """;
            cmd.Parameters.AddWithValue("@tbl", table);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var name = r.GetString(0);
                var unique = r.GetBoolean(1);
                var col = r.GetString(2);
                if (!result.TryGetValue(name, out var info))
                    info = result[name] = new IndexInfo(name, unique, new List<string>());
                info.Columns.Add(col);
            }
        }

        return result.Values.ToList();
    }

    public async Task<List<ForeignKeyInfo>> GetForeignKeysAsync(string instanceId, string dbName, string table)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        var fks = new List<ForeignKeyInfo>();
        var cs = Cs(instanceId);

        if (IsMySQL(instanceId))
        {
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // KEY_COLUMN_USAGE holds no delete or update rules, so both are filled with the
            // literal RESTRICT; the REFERENCED_TABLE_NAME test keeps only foreign-key columns.
            cmd.CommandText = """
                SELECT CONSTRAINT_NAME, COLUMN_NAME, REFERENCED_TABLE_NAME,
                    REFERENCED_COLUMN_NAME, 'RESTRICT', 'RESTRICT'
                FROM information_schema.KEY_COLUMN_USAGE
                WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@tbl AND REFERENCED_TABLE_NAME IS NOT NULL
                """;
            cmd.Parameters.AddWithValue("@db", dbName);
            cmd.Parameters.AddWithValue("@tbl", table);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                fks.Add(new ForeignKeyInfo(r.GetString(0), r.GetString(1), r.GetString(2),
                    r.GetString(3), r.GetString(4), r.GetString(5)));
        }
        else if (IsPostgres(instanceId))
        {
            var pgCs = PgCsForDb(cs, dbName);
            await using var conn = PgConn(pgCs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // Referencing columns come from key_column_usage and referenced ones from
            // constraint_column_usage of the unique constraint the foreign key points at.
            cmd.CommandText = """
                SELECT rc.constraint_name, kcu.column_name,
                    ccu.table_name, ccu.column_name,
                    rc.delete_rule, rc.update_rule
                FROM information_schema.referential_constraints rc
                JOIN information_schema.key_column_usage kcu
                    ON kcu.constraint_name=rc.constraint_name AND kcu.constraint_schema=rc.constraint_schema
                JOIN information_schema.constraint_column_usage ccu
                    ON ccu.constraint_name=rc.unique_constraint_name AND ccu.constraint_schema=rc.unique_constraint_schema
                WHERE rc.constraint_schema='public' AND kcu.table_name=@tbl
                """;
            cmd.Parameters.AddWithValue("@tbl", table);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                fks.Add(new ForeignKeyInfo(r.GetString(0), r.GetString(1), r.GetString(2),
                    r.GetString(3), r.GetString(4), r.GetString(5)));
        }
        else
        {
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // One row is produced per column pair, so a multi-column key appears once per column
            // under the same name; the rule columns hold SQL Server's descriptions such as
            // NO_ACTION or CASCADE.
            cmd.CommandText = $"""
                USE [{EscMs(dbName)}];
                SELECT fk.name, pc.name, rt.name, rc.name,
                    fk.delete_referential_action_desc, fk.update_referential_action_desc
                FROM sys.foreign_keys fk
                JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id=fk.object_id
                JOIN sys.columns pc ON pc.object_id=fk.parent_object_id AND pc.column_id=fkc.parent_column_id
                JOIN sys.tables rt ON rt.object_id=fk.referenced_object_id
                JOIN sys.columns rc ON rc.object_id=fk.referenced_object_id AND rc.column_id=fkc.referenced_column_id
                WHERE fk.parent_object_id=OBJECT_ID(@tbl)
                """;
            cmd.Parameters.AddWithValue("@tbl", table);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                fks.Add(new ForeignKeyInfo(r.GetString(0), r.GetString(1), r.GetString(2),
                    r.GetString(3), r.GetString(4), r.GetString(5)));
        }

        return fks;
    }

    // ── Data grid ─────────────────────────────────────────────────────────────

    public async Task<TableDataResult> GetRowsAsync(string instanceId, string dbName, string table,
        int page, int pageSize, string? sortCol, bool sortDesc, string? filterCol, string? filterVal)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        // Page numbers below 1 become 1 and pageSize is held to 1..500, so page 3 with size 50
        // reads from offset 100.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 500);
        var offset = (page - 1) * pageSize;
        // The column list is also returned alongside the rows, and it is fetched before this
        // method opens its own connection.
        var columns = await GetColumnsAsync(instanceId, dbName, table);
        var cs = Cs(instanceId);
        // Sort and filter column names are spliced into the SQL text, so only
        // columns that actually exist on this table are accepted.
        var knownCols = columns.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An unknown column is dropped rather than rejected, so the query silently falls back to
        // no sort or no filter.
        if (!string.IsNullOrEmpty(sortCol) && !knownCols.Contains(sortCol)) sortCol = null;
        if (!string.IsNullOrEmpty(filterCol) && !knownCols.Contains(filterCol)) filterCol = null;

        var rows = new List<Dictionary<string, string?>>();
        var total = 0;

        string whereClause = "", orderClause = "";

        if (IsMySQL(instanceId))
        {
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            var countSql = $"SELECT COUNT(*) FROM `{EscMy(dbName)}`.`{EscMy(table)}`";
            var dataSql = $"SELECT * FROM `{EscMy(dbName)}`.`{EscMy(table)}`";
            // Filtering needs both a column and a value; an empty value means no WHERE clause at
            // all.
            if (!string.IsNullOrEmpty(filterCol) && !string.IsNullOrEmpty(filterVal))
            {
                whereClause = $" WHERE `{EscMy(filterCol)}` LIKE @fv";
                // The same WHERE goes on the count, so TotalCount matches the filtered rows the
                // pages are drawn from.
                countSql += whereClause; dataSql += whereClause;
            }
            if (!string.IsNullOrEmpty(sortCol))
                orderClause = $" ORDER BY `{EscMy(sortCol)}` {(sortDesc ? "DESC" : "ASC")}";
            dataSql += orderClause + " LIMIT @ps OFFSET @off";

            await using var countCmd = new MySqlCommand(countSql, conn);
            // The value is wrapped as %value%, a contains match; wildcards the user types, such as
            // _ or %, keep their LIKE meaning.
            if (!string.IsNullOrEmpty(filterVal)) countCmd.Parameters.AddWithValue("@fv", $"%{filterVal}%");
            // Convert.ToInt32 accepts whatever integer type the engine returns for COUNT(*).
            total = Convert.ToInt32(await countCmd.ExecuteScalarAsync());

            await using var dataCmd = new MySqlCommand(dataSql, conn);
            if (!string.IsNullOrEmpty(filterVal)) dataCmd.Parameters.AddWithValue("@fv", $"%{filterVal}%");
            dataCmd.Parameters.AddWithValue("@ps", pageSize);
            dataCmd.Parameters.AddWithValue("@off", offset);
            await using var r = await dataCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var row = new Dictionary<string, string?>();
                // Each row maps column name to formatted text; when a name repeats, the later
                // column's value replaces the earlier one.
                for (var i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = FormatCell(r.GetValue(i));
                rows.Add(row);
            }
        }
        else if (IsPostgres(instanceId))
        {
            var pgCs = PgCsForDb(cs, dbName);
            await using var conn = PgConn(pgCs);
            await conn.OpenAsync();
            // ILIKE makes the PostgreSQL filter case-insensitive, unlike the LIKE used for the
            // other engines.
            whereClause = !string.IsNullOrEmpty(filterCol) && !string.IsNullOrEmpty(filterVal) ? $" WHERE \"{EscPg(filterCol)}\" ILIKE @fv" : "";
            orderClause = !string.IsNullOrEmpty(sortCol) ? $" ORDER BY \"{EscPg(sortCol)}\" {(sortDesc ? "DESC" : "ASC")}" : "";

            // The table is quoted without a schema, so it resolves through the connection's search
            // path.
            var countSql = $"SELECT COUNT(*) FROM \"{EscPg(table)}\"{whereClause}";
            var dataSql = $"SELECT * FROM \"{EscPg(table)}\"{whereClause}{orderClause} LIMIT @ps OFFSET @off";

            await using var countCmd = new NpgsqlCommand(countSql, conn);
            if (!string.IsNullOrEmpty(filterVal)) countCmd.Parameters.AddWithValue("@fv", $"%{filterVal}%");
            total = Convert.ToInt32(await countCmd.ExecuteScalarAsync());

            await using var dataCmd = new NpgsqlCommand(dataSql, conn);
            if (!string.IsNullOrEmpty(filterVal)) dataCmd.Parameters.AddWithValue("@fv", $"%{filterVal}%");
            dataCmd.Parameters.AddWithValue("@ps", pageSize);
            dataCmd.Parameters.AddWithValue("@off", offset);
            await using var r = await dataCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var row = new Dictionary<string, string?>();
                for (var i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = FormatCell(r.GetValue(i));
                rows.Add(row);
            }
        }
        else
        {
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            whereClause = !string.IsNullOrEmpty(filterCol) && !string.IsNullOrEmpty(filterVal) ? $" WHERE [{EscMs(filterCol)}] LIKE @fv" : "";
            // T-SQL requires ORDER BY for OFFSET..FETCH — fall back to ORDER BY (SELECT NULL) when no sort specified
            orderClause = !string.IsNullOrEmpty(sortCol) ? $" ORDER BY [{EscMs(sortCol)}] {(sortDesc ? "DESC" : "ASC")}" : " ORDER BY (SELECT NULL)";

            // MsObj splits a schema.table name, so a table listed as sales.orders is addressed as
            // [sales].[orders].
            var countSql = $"USE [{EscMs(dbName)}]; SELECT COUNT(*) FROM {MsObj(table)}{whereClause}";
            var dataSql = $"""
                USE [{EscMs(dbName)}];
                SELECT * FROM {MsObj(table)}{whereClause}
                {orderClause}
                OFFSET @off ROWS FETCH NEXT @ps ROWS ONLY
                """;

            await using var countCmd = new SqlCommand(countSql, conn);
            if (!string.IsNullOrEmpty(filterVal)) countCmd.Parameters.AddWithValue("@fv", $"%{filterVal}%");
            total = Convert.ToInt32(await countCmd.ExecuteScalarAsync());

            await using var dataCmd = new SqlCommand(dataSql, conn);
            if (!string.IsNullOrEmpty(filterVal)) dataCmd.Parameters.AddWithValue("@fv", $"%{filterVal}%");
            dataCmd.Parameters.AddWithValue("@off", offset);
            dataCmd.Parameters.AddWithValue("@ps", pageSize);
            await using var r = await dataCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var row = new Dictionary<string, string?>();
                for (var i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = FormatCell(r.GetValue(i));
                rows.Add(row);
            }
        }

        return new TableDataResult(columns, rows, total);
    }

    public async Task InsertRowAsync(string instanceId, string dbName, string table,
        Dictionary<string, string?> values)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        // The insert is logged before it runs, so a failing insert still leaves an entry.
        await _eventLog.LogAsync(Models.EventSource.Databases, Models.EventType.Info, $"Insert row into {dbName}.{table}", _currentUser.UserId, null);
        var cs = Cs(instanceId);

        string sql;
        if (IsMySQL(instanceId))
        {
            // Column names and placeholders come from the same Keys enumeration, so @p{i} lines up
            // with the i-th column: for a=1 and b=null the SQL ends (`a`,`b`) VALUES (@p0,@p1)
            // with @p1 bound to DBNull.
            var cols = values.Keys.Select(k => $"`{EscMy(k)}`");
            var ps = values.Keys.Select((_, i) => $"@p{i}");
            sql = $"INSERT INTO `{EscMy(dbName)}`.`{EscMy(table)}` ({string.Join(",", cols)}) VALUES ({string.Join(",", ps)})";
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand(sql, conn);
            // A null value is bound as DBNull so the column receives SQL NULL.
            var i = 0; foreach (var kv in values) { if (kv.Value == null) cmd.Parameters.AddWithValue($"@p{i}", DBNull.Value); else cmd.Parameters.AddWithValue($"@p{i}", kv.Value); i++; }
            await cmd.ExecuteNonQueryAsync();
        }
        else if (IsPostgres(instanceId))
        {
            var cols = values.Keys.Select(k => $"\"{EscPg(k)}\"");
            var ps = values.Keys.Select((_, i) => $"@p{i}");
            sql = $"INSERT INTO \"{EscPg(table)}\" ({string.Join(",", cols)}) VALUES ({string.Join(",", ps)})";
            var pgCs = PgCsForDb(cs, dbName);
            await using var conn = PgConn(pgCs);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand(sql, conn);
            // PgValue binds each value untyped, so PostgreSQL converts the text to each column's
            // own type.
            var i = 0; foreach (var kv in values) { cmd.Parameters.Add(PgValue($"@p{i}", kv.Value)); i++; }
            await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            var cols = values.Keys.Select(k => $"[{EscMs(k)}]");
            var ps = values.Keys.Select((_, i) => $"@p{i}");
            // The USE prefix puts the insert in dbName, and MsObj keeps any schema part of the
            // table name.
            sql = $"USE [{EscMs(dbName)}]; INSERT INTO {MsObj(table)} ({string.Join(",", cols)}) VALUES ({string.Join(",", ps)})";
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn);
            var i = 0; foreach (var kv in values) { cmd.Parameters.AddWithValue($"@p{i}", (object?)kv.Value ?? DBNull.Value); i++; }
            await cmd.ExecuteNonQueryAsync();
        }
    }

    public async Task UpdateRowAsync(string instanceId, string dbName, string table,
        Dictionary<string, string?> pkValues, Dictionary<string, string?> newValues)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        // Like inserts, updates are logged before the statement runs.
        await _eventLog.LogAsync(Models.EventSource.Databases, Models.EventType.Info, $"Update row in {dbName}.{table}", _currentUser.UserId, null);
        var cs = Cs(instanceId);

        // One counter numbers the SET placeholders first and the WHERE placeholders after them,
        // and the binding loops below follow the same order: with newValues name and pkValues id,
        // the SQL is SET name=@p0 WHERE id=@p1.
        int paramIdx = 0;
        string sql;

        if (IsMySQL(instanceId))
        {
            // ToList runs each Select at once, in SET-then-WHERE order, so the numbering does not
            // depend on when the strings are later joined.
            var sets = newValues.Keys.Select(k => $"`{EscMy(k)}`=@p{paramIdx++}").ToList();
            var wheres = pkValues.Keys.Select(k => $"`{EscMy(k)}`=@p{paramIdx++}").ToList();
            sql = $"UPDATE `{EscMy(dbName)}`.`{EscMy(table)}` SET {string.Join(",", sets)} WHERE {string.Join(" AND ", wheres)}";
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand(sql, conn);
            var p = 0;
            // Null becomes DBNull, which SET stores as NULL; in the WHERE part a null key gives
            // col = NULL, which matches no row.
            foreach (var kv in newValues) cmd.Parameters.AddWithValue($"@p{p++}", (object?)kv.Value ?? DBNull.Value);
            foreach (var kv in pkValues) cmd.Parameters.AddWithValue($"@p{p++}", (object?)kv.Value ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
        else if (IsPostgres(instanceId))
        {
            var sets = newValues.Keys.Select(k => $"\"{EscPg(k)}\"=@p{paramIdx++}").ToList();
            var wheres = pkValues.Keys.Select(k => $"\"{EscPg(k)}\"=@p{paramIdx++}").ToList();
            sql = $"UPDATE \"{EscPg(table)}\" SET {string.Join(",", sets)} WHERE {string.Join(" AND ", wheres)}";
            var pgCs = PgCsForDb(cs, dbName);
            await using var conn = PgConn(pgCs);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand(sql, conn);
            var p = 0;
            // Both groups go through PgValue, so key values are also converted to their columns'
            // types by the server.
            foreach (var kv in newValues) cmd.Parameters.Add(PgValue($"@p{p++}", kv.Value));
            foreach (var kv in pkValues) cmd.Parameters.Add(PgValue($"@p{p++}", kv.Value));
            await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            var sets = newValues.Keys.Select(k => $"[{EscMs(k)}]=@p{paramIdx++}").ToList();
            var wheres = pkValues.Keys.Select(k => $"[{EscMs(k)}]=@p{paramIdx++}").ToList();
            // USE runs first in the same batch, so the update targets dbName.
            sql = $"USE [{EscMs(dbName)}]; UPDATE {MsObj(table)} SET {string.Join(",", sets)} WHERE {string.Join(" AND ", wheres)}";
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn);
            var p = 0;
            foreach (var kv in newValues) cmd.Parameters.AddWithValue($"@p{p++}", (object?)kv.Value ?? DBNull.Value);
            foreach (var kv in pkValues) cmd.Parameters.AddWithValue($"@p{p++}", (object?)kv.Value ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    public async Task DeleteRowAsync(string instanceId, string dbName, string table,
        Dictionary<string, string?> pkValues)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        // Deletes are logged as warnings, still before the statement runs.
        await _eventLog.LogAsync(Models.EventSource.Databases, Models.EventType.Warning, $"Delete row from {dbName}.{table}", _currentUser.UserId, null);
        var cs = Cs(instanceId);

        string sql;
        if (IsMySQL(instanceId))
        {
            // The Select index numbers placeholders @p0, @p1 in key order, matching the binding
            // loop; an empty pkValues leaves nothing after WHERE and the statement fails.
            var wheres = pkValues.Keys.Select((k, idx) => $"`{EscMy(k)}`=@p{idx}");
            sql = $"DELETE FROM `{EscMy(dbName)}`.`{EscMy(table)}` WHERE {string.Join(" AND ", wheres)}";
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand(sql, conn);
            int i = 0; foreach (var kv in pkValues) cmd.Parameters.AddWithValue($"@p{i++}", (object?)kv.Value ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
        else if (IsPostgres(instanceId))
        {
            var wheres = pkValues.Keys.Select((k, idx) => $"\"{EscPg(k)}\"=@p{idx}");
            sql = $"DELETE FROM \"{EscPg(table)}\" WHERE {string.Join(" AND ", wheres)}";
            var pgCs = PgCsForDb(cs, dbName);
            await using var conn = PgConn(pgCs);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand(sql, conn);
            // Key values are bound untyped so PostgreSQL converts them to the key columns' types.
            int i = 0; foreach (var kv in pkValues) cmd.Parameters.Add(PgValue($"@p{i++}", kv.Value));
            await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            var wheres = pkValues.Keys.Select((k, idx) => $"[{EscMs(k)}]=@p{idx}");
            sql = $"USE [{EscMs(dbName)}]; DELETE FROM {MsObj(table)} WHERE {string.Join(" AND ", wheres)}";
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn);
            int i = 0; foreach (var kv in pkValues) cmd.Parameters.AddWithValue($"@p{i++}", (object?)kv.Value ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    // ── Schema operations ─────────────────────────────────────────────────────

    public async Task AddColumnAsync(string instanceId, string dbName, string table, ColumnDefinition def)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        // The data type is spliced into the DDL unquoted, which is why it must pass
        // IsValidDataType first.
        if (!IsValidDataType(def.DataType))
            throw new ArgumentException($"Invalid data type: {def.DataType}");
        var cs = Cs(instanceId);

        string sql;
        if (IsMySQL(instanceId))
        {
            var nullable = def.IsNullable ? "NULL" : "NOT NULL";
            // MySQL defaults double backslashes first and then escape quotes as \', so O'Brien
            // becomes 'O\'Brien' and the inserted backslash is not doubled again.
            var defVal = def.DefaultValue != null ? $" DEFAULT '{def.DefaultValue.Replace("\\", "\\\\").Replace("'", "\\'")}'" : "";
            sql = $"ALTER TABLE `{EscMy(dbName)}`.`{EscMy(table)}` ADD COLUMN `{EscMy(def.Name)}` {def.DataType} {nullable}{defVal}";
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }
        else if (IsPostgres(instanceId))
        {
            var nullable = def.IsNullable ? "NULL" : "NOT NULL";
            // PostgreSQL and SQL Server double the quote instead, giving 'O''Brien'; the default
            // is always written as a quoted literal for the server to convert.
            var defVal = def.DefaultValue != null ? $" DEFAULT '{def.DefaultValue.Replace("'", "''")}'" : "";
            // The PostgreSQL statement names no database; the rewritten connection string selects
            // it.
            sql = $"ALTER TABLE \"{EscPg(table)}\" ADD COLUMN \"{EscPg(def.Name)}\" {def.DataType} {nullable}{defVal}";
            var pgCs = PgCsForDb(cs, dbName);
            await using var conn = PgConn(pgCs);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            var nullable = def.IsNullable ? "NULL" : "NOT NULL";
            var defVal = def.DefaultValue != null ? $" DEFAULT '{def.DefaultValue.Replace("'", "''")}'" : "";
            // SQL Server's ALTER TABLE ... ADD takes no COLUMN keyword.
            sql = $"USE [{EscMs(dbName)}]; ALTER TABLE {MsObj(table)} ADD [{EscMs(def.Name)}] {def.DataType} {nullable}{defVal}";
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }
        // The log entry is written only after success; a failed ALTER throws before this line.
        await _eventLog.LogAsync(Models.EventSource.Databases, Models.EventType.Info, $"Column {def.Name} added to {dbName}.{table}", _currentUser.UserId, null);
    }

    public async Task DropColumnAsync(string instanceId, string dbName, string table, string column)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        var cs = Cs(instanceId);

        string sql;
        if (IsMySQL(instanceId))
        {
            // Column removal has no role check of its own beyond EnsureDbAccessAsync.
            sql = $"ALTER TABLE `{EscMy(dbName)}`.`{EscMy(table)}` DROP COLUMN `{EscMy(column)}`";
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }
        else if (IsPostgres(instanceId))
        {
            sql = $"ALTER TABLE \"{EscPg(table)}\" DROP COLUMN \"{EscPg(column)}\"";
            var pgCs = PgCsForDb(cs, dbName);
            await using var conn = PgConn(pgCs);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            sql = $"USE [{EscMs(dbName)}]; ALTER TABLE {MsObj(table)} DROP COLUMN [{EscMs(column)}]";
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }
        // Logged as a warning, and only after the drop succeeded.
        await _eventLog.LogAsync(Models.EventSource.Databases, Models.EventType.Warning, $"Column {column} dropped from {dbName}.{table}", _currentUser.UserId, null);
    }

    public async Task AddIndexAsync(string instanceId, string dbName, string table, string indexName,
        List<string> columns, bool unique)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        var cs = Cs(instanceId);
        // The prefix carries its own trailing space, so the non-unique form reads CREATE INDEX.
        var uniqueStr = unique ? "UNIQUE " : "";

        string sql;
        if (IsMySQL(instanceId))
        {
            // The order of columns in the list becomes the key order of the index.
            var cols = string.Join(",", columns.Select(c => $"`{EscMy(c)}`"));
            sql = $"CREATE {uniqueStr}INDEX `{EscMy(indexName)}` ON `{EscMy(dbName)}`.`{EscMy(table)}` ({cols})";
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }
        else if (IsPostgres(instanceId))
        {
            var cols = string.Join(",", columns.Select(c => $"\"{EscPg(c)}\""));
            sql = $"CREATE {uniqueStr}INDEX \"{EscPg(indexName)}\" ON \"{EscPg(table)}\" ({cols})";
            var pgCs = PgCsForDb(cs, dbName);
            await using var conn = PgConn(pgCs);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            var cols = string.Join(",", columns.Select(c => $"[{EscMs(c)}]"));
            sql = $"USE [{EscMs(dbName)}]; CREATE {uniqueStr}INDEX [{EscMs(indexName)}] ON {MsObj(table)} ({cols})";
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    public async Task DropIndexAsync(string instanceId, string dbName, string table, string indexName)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        var cs = Cs(instanceId);

        string sql;
        if (IsMySQL(instanceId))
        {
            // MySQL's DROP INDEX needs the table named with ON.
            sql = $"DROP INDEX `{EscMy(indexName)}` ON `{EscMy(dbName)}`.`{EscMy(table)}`";
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }
        else if (IsPostgres(instanceId))
        {
            // PostgreSQL index names belong to the schema, so DROP INDEX needs only the name and
            // the table argument is not used.
            sql = $"DROP INDEX \"{EscPg(indexName)}\"";
            var pgCs = PgCsForDb(cs, dbName);
            await using var conn = PgConn(pgCs);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            // SQL Server's DROP INDEX ... ON needs the table, qualified through MsObj.
            sql = $"USE [{EscMs(dbName)}]; DROP INDEX [{EscMs(indexName)}] ON {MsObj(table)}";
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    // ── Bulk drop ─────────────────────────────────────────────────────────────

    public async Task DropTablesAsync(string instanceId, string dbName, List<string> tables)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        // Client callers are refused after the access check and before the empty-list check, so
        // even an empty request from a Client throws.
        if (_currentUser.Role == "Client")
            throw new UnauthorizedAccessException("Dropping tables is blocked for Client accounts. Contact your administrator.");
        // A null or empty list does nothing and writes no log entry.
        if (tables == null || tables.Count == 0) return;
        var cs = Cs(instanceId);

        if (IsMySQL(instanceId))
        {
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            // Tables are dropped one statement at a time on one connection; a failure throws,
            // leaves the earlier tables dropped and skips the log entry.
            foreach (var t in tables)
            {
                await using var cmd = new MySqlCommand($"DROP TABLE `{EscMy(dbName)}`.`{EscMy(t)}`", conn);
                await cmd.ExecuteNonQueryAsync();
            }
        }
        else if (IsPostgres(instanceId))
        {
            var pgCs = PgCsForDb(cs, dbName);
            await using var conn = PgConn(pgCs);
            await conn.OpenAsync();
            foreach (var t in tables)
            {
                // CASCADE also removes objects that depend on the table, such as foreign keys and
                // views that reference it.
                await using var cmd = new NpgsqlCommand($"DROP TABLE \"{EscPg(t)}\" CASCADE", conn);
                await cmd.ExecuteNonQueryAsync();
            }
        }
        else
        {
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            foreach (var t in tables)
            {
                // Each command carries its own USE so it runs in dbName.
                await using var cmd = new SqlCommand($"USE [{EscMs(dbName)}]; DROP TABLE {MsObj(t)}", conn);
                await cmd.ExecuteNonQueryAsync();
            }
        }
        await _eventLog.LogAsync(Models.EventSource.Databases, Models.EventType.Warning, $"Dropped {tables.Count} table(s) from {dbName}: {string.Join(", ", tables)}", _currentUser.UserId, null);
    }

    // ── Raw SQL ───────────────────────────────────────────────────────────────

    public async Task<QueryResult> ExecuteQueryAsync(string instanceId, string dbName, string sql)
    {
        // The access check sits outside the try, so a refused caller gets an exception while every
        // later failure comes back as QueryResult.Error.
        await EnsureDbAccessAsync(instanceId, dbName);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // The text is split only to read each statement's first keyword; the whole original
            // text is what runs.
            BlockDdlForClient(SplitStatements(instanceId, sql));
            // A login scoped to this database, when one exists, replaces the instance connection
            // for every engine.
            var scopedCs = await _scoped.TryGetScopedConnectionStringAsync(EngineOf(instanceId), instanceId, dbName);
            var cs = Cs(instanceId);

            if (IsMySQL(instanceId))
            {
                // Without a scoped string, database=dbName is appended so unqualified names
                // resolve there: "Server=s;" becomes "Server=s;database=mydb;".
                await using var conn = new MySqlConnection(scopedCs ?? $"{cs.TrimEnd(';')};database={dbName};");
                await conn.OpenAsync();
                // Each raw command, and its non-query retry, has a 30-second timeout.
                await using var cmd = new MySqlCommand(sql, conn) { CommandTimeout = 30 };
                try
                {
                    await using var r = await cmd.ExecuteReaderAsync();
                    // Column names and rows are taken from the first result set only.
                    var cols = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToList();
                    var rows = new List<List<string?>>();
                    while (await r.ReadAsync())
                    {
                        var row = new List<string?>();
                        for (var i = 0; i < r.FieldCount; i++) row.Add(FormatCell(r.GetValue(i)));
                        rows.Add(row);
                        // Reading stops at 500 rows, so the rows returned never exceed 500 even
                        // when the result set is larger.
                        if (rows.Count >= 500) break;
                    }
                    sw.Stop();
                    // With columns, the count reported is rows read; with no columns, the reader's
                    // RecordsAffected is reported.
                    return new QueryResult(cols, rows, cols.Count > 0 ? rows.Count : r.RecordsAffected, null, sw.ElapsedMilliseconds);
                }
                catch { } // the reader failed: run it once as a non-query, whose failure reaches Error
                {
                    // The non-query path reports only the affected count, with no columns and no
                    // rows.
                    await using var cmd2 = new MySqlCommand(sql, conn) { CommandTimeout = 30 };
                    var affected = await cmd2.ExecuteNonQueryAsync();
                    sw.Stop();
                    return new QueryResult(new List<string>(), new(), affected, null, sw.ElapsedMilliseconds);
                }
            }
            else if (IsPostgres(instanceId))
            {
                // A scoped string is used as given; otherwise the base string is rewritten to
                // dbName.
                var pgCs = scopedCs ?? PgCsForDb(cs, dbName);
                await using var conn = PgConn(pgCs);
                await conn.OpenAsync();
                await using var cmd = new NpgsqlCommand(sql, conn) { CommandTimeout = 30 };
                try
                {
                    await using var r = await cmd.ExecuteReaderAsync();
                    var cols = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToList();
                    var rows = new List<List<string?>>();
                    while (await r.ReadAsync())
                    {
                        var row = new List<string?>();
                        for (var i = 0; i < r.FieldCount; i++) row.Add(FormatCell(r.GetValue(i)));
                        rows.Add(row);
                        if (rows.Count >= 500) break;
                    }
                    sw.Stop();
                    return new QueryResult(cols, rows, cols.Count > 0 ? rows.Count : r.RecordsAffected, null, sw.ElapsedMilliseconds);
                }
                catch { }
                {
                    await using var cmd2 = new NpgsqlCommand(sql, conn) { CommandTimeout = 30 };
                    var affected = await cmd2.ExecuteNonQueryAsync();
                    sw.Stop();
                    return new QueryResult(new List<string>(), new(), affected, null, sw.ElapsedMilliseconds);
                }
            }
            else
            {
                await using var conn = new SqlConnection(scopedCs ?? cs);
                await conn.OpenAsync();
                // Scoped login is bound to dbName — USE <other db> would fail on contained logins.
                var finalSql = scopedCs != null ? sql : $"USE [{EscMs(dbName)}]; {sql}";
                await using var cmd = new SqlCommand(finalSql, conn) { CommandTimeout = 30 };
                try
                {
                    await using var r = await cmd.ExecuteReaderAsync();
                    var cols = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToList();
                    var rows = new List<List<string?>>();
                    while (await r.ReadAsync())
                    {
                        var row = new List<string?>();
                        for (var i = 0; i < r.FieldCount; i++) row.Add(FormatCell(r.GetValue(i)));
                        rows.Add(row);
                        if (rows.Count >= 500) break;
                    }
                    sw.Stop();
                    return new QueryResult(cols, rows, cols.Count > 0 ? rows.Count : r.RecordsAffected, null, sw.ElapsedMilliseconds);
                }
                catch { }
                {
                    // finalSql is reused, so the retry runs in the same database context as the
                    // first attempt.
                    await using var cmd2 = new SqlCommand(finalSql, conn) { CommandTimeout = 30 };
                    var affected = await cmd2.ExecuteNonQueryAsync();
                    sw.Stop();
                    return new QueryResult(new List<string>(), new(), affected, null, sw.ElapsedMilliseconds);
                }
            }
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Error carries the exception message, with zero rows affected and the time spent up
            // to the failure.
            return new QueryResult(new List<string>(), new(), 0, ex.Message, sw.ElapsedMilliseconds);
        }
    }

    // ── Export ────────────────────────────────────────────────────────────────

    public async Task<string> ExportSqlAsync(string instanceId, string dbName, string? table = null)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        // Without a table, every table GetTablesAsync lists is exported, in that order.
        var tables = table != null ? new List<string> { table } : await GetTablesAsync(instanceId, dbName);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"-- SelneVex SQL Export: {dbName}");
        // The header time is UTC.
        sb.AppendLine($"-- Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
        sb.AppendLine();

        foreach (var tbl in tables)
        {
            await ExportTableSqlAsync(instanceId, dbName, tbl, sb);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Appends one table's DROP, CREATE and one multi-row INSERT to sb; it makes no access check of
    /// its own and is reached from ExportSqlAsync after that check.
    /// </summary>
    private async Task ExportTableSqlAsync(string instanceId, string dbName, string table, System.Text.StringBuilder sb)
    {
        var cs = Cs(instanceId);
        if (IsMySQL(instanceId))
        {
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            {
                // MySQL returns the full CREATE statement in column 1 of SHOW CREATE TABLE.
                await using var cmd = new MySqlCommand($"SHOW CREATE TABLE `{EscMy(dbName)}`.`{EscMy(table)}`", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    // The DROP and INSERT use the bare table name, so the script applies to
                    // whichever database it is run in.
                    sb.AppendLine($"DROP TABLE IF EXISTS `{EscMy(table)}`;");
                    sb.AppendLine(r.GetString(1) + ";");
                    sb.AppendLine();
                }
            }
            await using var dataCmd = new MySqlCommand($"SELECT * FROM `{EscMy(dbName)}`.`{EscMy(table)}`", conn);
            await using var dr = await dataCmd.ExecuteReaderAsync();
            var valsRows = new List<string>();
            while (await dr.ReadAsync())
            {
                // MySQL strings take backslash escapes, so backslashes are doubled; binary goes as hex,
                // dates in ISO form and booleans as 1/0.
                var vals = Enumerable.Range(0, dr.FieldCount).Select(i => dr.IsDBNull(i) ? "NULL" : dr.GetValue(i) switch
                {
                    byte[] b   => $"X'{Convert.ToHexString(b)}'",
                    DateTime d => $"'{d.ToString("yyyy-MM-dd HH:mm:ss.ffffff", System.Globalization.CultureInfo.InvariantCulture)}'",
                    bool b     => b ? "1" : "0",
                    var v      => "'" + v.ToString()!.Replace("\\", "\\\\").Replace("'", "''") + "'"
                });
                // Numbers are quoted like text, so a row 1, O'Brien, null becomes
                // ('1','O''Brien',NULL).
                valsRows.Add("(" + string.Join(",", vals) + ")");
            }
            dr.Close();
            // A table with no rows gets no INSERT statement.
            if (valsRows.Count > 0)
            {
                sb.AppendLine($"INSERT INTO `{EscMy(table)}` VALUES");
                // All rows go into one INSERT, joined by a comma and a newline.
                sb.AppendLine(string.Join(",\n", valsRows) + ";");
            }
        }
        else if (IsPostgres(instanceId))
        {
            // The PostgreSQL CREATE TABLE is rebuilt from GetColumnsAsync, so it holds columns and
            // the primary key, not indexes or foreign keys.
            var columns = await GetColumnsAsync(instanceId, dbName, table);
            var cols = columns.Select(c =>
            {
                var nullable = c.IsNullable ? "NULL" : "NOT NULL";
                // An auto-increment column is written as SERIAL and drops its nextval default,
                // which SERIAL creates again.
                var type = c.IsAutoIncrement ? "SERIAL" : c.DataType;
                // Other defaults are copied as the raw expression text, without quoting.
                var defVal = !c.IsAutoIncrement && c.DefaultValue != null ? $" DEFAULT {c.DefaultValue}" : "";
                return $"  \"{EscPg(c.Name)}\" {type} {nullable}{defVal}";
            });
            // Primary-key columns are gathered into one PRIMARY KEY clause in column order.
            var pks = columns.Where(c => c.IsPrimaryKey).Select(c => $"\"{EscPg(c.Name)}\"");

            sb.AppendLine($"DROP TABLE IF EXISTS \"{EscPg(table)}\" CASCADE;");
            sb.AppendLine($"CREATE TABLE \"{EscPg(table)}\" (");
            var colList = cols.ToList();
            if (pks.Any()) colList.Add($"  PRIMARY KEY ({string.Join(", ", pks)})");
            sb.AppendLine(string.Join(",\n", colList));
            sb.AppendLine(");");
            sb.AppendLine();

            var pgCs = PgCsForDb(cs, dbName);
            await using var conn = PgConn(pgCs);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand($"SELECT * FROM \"{EscPg(table)}\"", conn);
            await using var dr = await cmd.ExecuteReaderAsync();
            var valsRows = new List<string>();
            while (await dr.ReadAsync())
            {
                // Binary goes as '\x' plus hex, the bytea hex input form; every other value,
                // numbers included, is quoted text with quotes doubled.
                var vals = Enumerable.Range(0, dr.FieldCount).Select(i => dr.IsDBNull(i) ? "NULL"
                    : dr.GetValue(i) is byte[] b ? $"'\\x{Convert.ToHexString(b)}'" : "'" + dr.GetValue(i).ToString()!.Replace("'", "''") + "'");
                valsRows.Add("(" + string.Join(",", vals) + ")");
            }
            dr.Close();
            if (valsRows.Count > 0)
            {
                sb.AppendLine($"INSERT INTO \"{EscPg(table)}\" VALUES");
                sb.AppendLine(string.Join(",\n", valsRows) + ";");
            }
        }
        else
        {
            var columns = await GetColumnsAsync(instanceId, dbName, table);
            var cols = columns.Select(c =>
            {
                var nullable = c.IsNullable ? "NULL" : "NOT NULL";
                // Identity columns are always written with seed 1 and increment 1.
                var identity = c.IsAutoIncrement ? " IDENTITY(1,1)" : "";
                var defVal = c.DefaultValue != null ? $" DEFAULT {c.DefaultValue}" : "";
                return $"  [{EscMs(c.Name)}] {c.DataType}{identity} {nullable}{defVal}";
            });
            // The same MsObj text names the table in both the drop and the create, so
            // schema-qualified names keep their schema.
            sb.AppendLine($"IF OBJECT_ID(N'{MsObj(table)}') IS NOT NULL DROP TABLE {MsObj(table)};");
            sb.AppendLine($"CREATE TABLE {MsObj(table)} (");
            sb.AppendLine(string.Join(",\n", cols));
            sb.AppendLine(");");
            sb.AppendLine();

            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand($"USE [{EscMs(dbName)}]; SELECT * FROM {MsObj(table)}", conn);
            await using var dr = await cmd.ExecuteReaderAsync();
            var valsRows = new List<string>();
            while (await dr.ReadAsync())
            {
                // Binary becomes an unquoted 0x literal; other values become N'...' Unicode
                // literals with quotes doubled.
                var vals = Enumerable.Range(0, dr.FieldCount).Select(i => dr.IsDBNull(i) ? "NULL"
                    : dr.GetValue(i) is byte[] b ? "0x" + Convert.ToHexString(b) : "N'" + dr.GetValue(i).ToString()!.Replace("'", "''") + "'");
                valsRows.Add("(" + string.Join(",", vals) + ")");
            }
            dr.Close();
            if (valsRows.Count > 0)
            {
                sb.AppendLine($"INSERT INTO {MsObj(table)} VALUES");
                sb.AppendLine(string.Join(",\n", valsRows) + ";");
            }
        }
        sb.AppendLine();
    }

    public async Task<string> ExportCsvAsync(string instanceId, string dbName, string table)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        // GetRowsAsync serves at most 500 rows a page, so the pages are read until the table's count.
        var data = await GetRowsAsync(instanceId, dbName, table, 1, 500, null, false, null, null);
        // Pages are read until the rows reach the count: with TotalCount 1200, pages 2 and 3 add
        // 500 and 200 rows and the loop ends at 1200.
        for (var page = 2; data.Rows.Count < data.TotalCount; page++)
        {
            var more = await GetRowsAsync(instanceId, dbName, table, page, 500, null, false, null, null);
            // An empty page ends the loop even when the count is not reached, as when rows are
            // deleted between reads.
            if (more.Rows.Count == 0) break;
            data.Rows.AddRange(more.Rows);
        }
        var sb = new System.Text.StringBuilder();
        // The header row holds the column names from the first page's column list.
        sb.AppendLine(string.Join(",", data.Columns.Select(c => CsvQuote(c.Name))));
        foreach (var row in data.Rows)
        {
            // Values are looked up by column name, so a missing key becomes an empty field.
            var vals = data.Columns.Select(c => CsvQuote(row.TryGetValue(c.Name, out var v) ? v : null));
            sb.AppendLine(string.Join(",", vals));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Quotes a field containing a comma, quote or newline and doubles inner quotes, so He said
    /// "hi", ok becomes "He said ""hi"", ok"; null becomes an empty field, the same as empty text.
    /// </summary>
    private static string CsvQuote(string? v)
    {
        if (v == null) return "";
        if (v.Contains(',') || v.Contains('"') || v.Contains('\n'))
            return $"\"{v.Replace("\"", "\"\"")}\"";
        return v;
    }

    // ── Import ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Rejects a batch in which any statement starts, after its leading comments, with a DDL
    /// keyword when the caller has the Client role.
    /// </summary>
    private void BlockDdlForClient(IEnumerable<string> statements)
    {
        // Callers with any role other than Client skip the check.
        if (_currentUser.Role != "Client") return;
        foreach (var stmt in statements)
        {
            var first = LeadingComments.Replace(stmt, "").Split([' ', '\t', '\r', '\n'], 2)[0];
            if (DdlKeywords.Contains(first))
                throw new UnauthorizedAccessException("DDL statements are blocked for Client accounts. Contact your administrator.");
        }
    }

    private static readonly System.Text.RegularExpressions.Regex LeadingComments =
        new(@"^(\s|--[^\n]*|#[^\n]*|/\*.*?\*/)*", System.Text.RegularExpressions.RegexOptions.Singleline);

    /// <summary>
    /// \G anchors the match at the index passed to Match, so a tag such as $$ or $body$ is
    /// recognised only where the $ was found.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DollarTag = new(@"\G\$\w*\$");

    /// <summary>
    /// Splits a script at the semicolons that end statements, not at those inside quotes, comments
    /// or PostgreSQL's dollar-quoted bodies. MySQL strings also take backslash escapes.
    /// </summary>
    private List<string> SplitStatements(string instanceId, string sql)
    {
        // The engine is resolved once for the whole scan.
        var (my, pg) = (IsMySQL(instanceId), IsPostgres(instanceId));
        var result = new List<string>();
        var start = 0;
        // The index i jumps over quoted, commented and dollar-quoted spans, so only a semicolon
        // outside them ends a statement.
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            if (c is '\'' or '"' or '`')
            {
                // A doubled quote closes the literal and opens it again on the next turn.
                for (i++; i < sql.Length && sql[i] != c; i++)
                    if (my && sql[i] == '\\') i++;
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-' || my && c == '#')
                i = sql.IndexOf('\n', i) is var nl and >= 0 ? nl : sql.Length;
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                i = sql.IndexOf("*/", i + 2, StringComparison.Ordinal) is var end and >= 0 ? end + 1 : sql.Length;
            else if (pg && c == '$' && DollarTag.Match(sql, i) is { Success: true } tag)
                i = sql.IndexOf(tag.Value, i + tag.Length, StringComparison.Ordinal) is var close and >= 0 ? close + tag.Length - 1 : sql.Length;
            else if (c == ';')
            {
                // For "a; b;" this adds "a" and then "b", and the final add below sees an empty
                // remainder.
                result.Add(sql[start..i].Trim());
                start = i + 1;
            }
        }
        // Text after the last semicolon is kept as the final statement, even without a terminator.
        result.Add(sql[Math.Min(start, sql.Length)..].Trim());
        // Empty pieces, from ;; or a trailing semicolon, are dropped.
        return result.Where(s => s.Length > 0).ToList();
    }

    public async Task<int> ImportSqlAsync(string instanceId, string dbName, string sql)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        // Unlike ExecuteQueryAsync, the split pieces are what run here, one command each.
        var statements = SplitStatements(instanceId, sql);
        // The DDL check covers every statement before any runs, so one blocked statement rejects
        // the whole script.
        BlockDdlForClient(statements);
        var scopedCs = await _scoped.TryGetScopedConnectionStringAsync(EngineOf(instanceId), instanceId, dbName);
        var cs = Cs(instanceId);
        var count = 0;

        if (IsMySQL(instanceId))
        {
            await using var conn = new MySqlConnection(scopedCs ?? $"{cs.TrimEnd(';')};database={dbName};");
            await conn.OpenAsync();
            // Statements run in order on one connection with no transaction; a failure throws
            // after the earlier statements took effect, and no log entry is written.
            foreach (var stmt in statements)
            {
                await using var cmd = new MySqlCommand(stmt, conn);
                await cmd.ExecuteNonQueryAsync();
                count++;
            }
        }
        else if (IsPostgres(instanceId))
        {
            await using var conn = PgConn(scopedCs ?? PgCsForDb(cs, dbName));
            await conn.OpenAsync();
            foreach (var stmt in statements)
            {
                await using var cmd = new NpgsqlCommand(stmt, conn);
                await cmd.ExecuteNonQueryAsync();
                count++;
            }
        }
        else
        {
            // Without a scoped login each statement is prefixed with USE [dbName]; with one,
            // statements run as given.
            var scopedPrefix = scopedCs != null ? null : $"USE [{EscMs(dbName)}]; ";
            await using var conn = new SqlConnection(scopedCs ?? cs);
            await conn.OpenAsync();
            foreach (var stmt in statements)
            {
                var sqlToRun = scopedCs != null ? stmt : $"{scopedPrefix}{stmt}";
                await using var cmd = new SqlCommand(sqlToRun, conn);
                await cmd.ExecuteNonQueryAsync();
                count++;
            }
        }

        await _eventLog.LogAsync(Models.EventSource.Databases, Models.EventType.Info, $"SQL import: {count} statements into {dbName}", _currentUser.UserId, null);
        // The count is the number of statements executed, not rows affected.
        return count;
    }

    public async Task<int> ImportCsvAsync(string instanceId, string dbName, string table, string csv)
    {
        await EnsureDbAccessAsync(instanceId, dbName);
        // Each physical line is one record; blank lines are dropped.
        var lines = csv.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
        // Empty text or a header line alone imports nothing and writes no log entry.
        if (lines.Length < 2) return 0;
        var headers = ParseCsvLine(lines[0]);
        var count = 0;
        foreach (var line in lines.Skip(1))
        {
            var vals = ParseCsvLine(line);
            // Rows whose field count differs from the header's are skipped without error.
            if (vals.Count != headers.Count) continue;
            // Header names become column names and every value is passed as a string, so an empty
            // field is sent as empty text, not null; a repeated header name makes ToDictionary
            // throw.
            var dict = headers.Zip(vals).ToDictionary(kv => kv.First, kv => (string?)kv.Second);
            // Each row goes through InsertRowAsync, which repeats the access check, writes its own
            // log entry and opens a new connection per row.
            await InsertRowAsync(instanceId, dbName, table, dict);
            count++;
        }
        await _eventLog.LogAsync(Models.EventSource.Databases, Models.EventType.Info, $"CSV import: {count} rows into {dbName}.{table}", _currentUser.UserId, null);
        return count;
    }

    /// <summary>
    /// Splits one line on commas outside quotes, with "" inside quotes giving one quote:
    /// a,"b,c","d""e" yields a, b,c and d"e. Quote characters are not kept, and an unclosed quote
    /// runs to the line end.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var result = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool inQuote = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (inQuote && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else inQuote = !inQuote;
            }
            else if (c == ',' && !inQuote) { result.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        // The last field is added after the loop, so a trailing comma gives an empty final field.
        result.Add(sb.ToString());
        return result;
    }
}
