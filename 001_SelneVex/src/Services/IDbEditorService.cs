/*
 * Declares a database editor that works on one database, named by dbName, on a server instance
 * picked by instanceId. It covers reading schema, paging and filtering rows, editing rows and
 * structure, running raw SQL, and exporting or importing SQL and CSV. Every method takes the
 * instanceId and dbName pair first, so the target is named again on each call.
 */
namespace SelneVex.Services;

public interface IDbEditorService
{
    // ── Schema ────────────────────────────────────────────────────────────────
    Task<List<string>> GetTablesAsync(string instanceId, string dbName);
    /// <summary>
    /// Stored procedures are listed apart from tables, so a table list never has to be filtered to
    /// find them.
    /// </summary>
    Task<List<string>> GetStoredProceduresAsync(string instanceId, string dbName);
    /// <summary>
    /// Columns, indexes and foreign keys are each read per table, so describing a whole database
    /// takes one call per table after GetTablesAsync.
    /// </summary>
    Task<List<ColumnInfo>> GetColumnsAsync(string instanceId, string dbName, string table);
    Task<List<IndexInfo>>  GetIndexesAsync(string instanceId, string dbName, string table);
    Task<List<ForeignKeyInfo>> GetForeignKeysAsync(string instanceId, string dbName, string table);

    // ── Data ──────────────────────────────────────────────────────────────────
    Task<TableDataResult> GetRowsAsync(string instanceId, string dbName, string table,
        int page, int pageSize, string? sortCol, bool sortDesc,
        string? filterCol, string? filterVal);
    /// <summary>
    /// Values arrive as strings keyed by column name. Because the dictionary allows null values, a
    /// key mapped to null is distinct from a column left out of the dictionary.
    /// </summary>
    Task InsertRowAsync(string instanceId, string dbName, string table,
        Dictionary<string, string?> values);
    /// <summary>
    /// The row to change and the values to write come in two separate column-keyed maps, pkValues
    /// and newValues.
    /// </summary>
    Task UpdateRowAsync(string instanceId, string dbName, string table,
        Dictionary<string, string?> pkValues, Dictionary<string, string?> newValues);
    /// <summary>
    /// Only the pkValues map is passed, so the row to delete is picked by those column values
    /// alone.
    /// </summary>
    Task DeleteRowAsync(string instanceId, string dbName, string table,
        Dictionary<string, string?> pkValues);

    // ── Structure ─────────────────────────────────────────────────────────────
    Task AddColumnAsync(string instanceId, string dbName, string table, ColumnDefinition def);
    Task DropColumnAsync(string instanceId, string dbName, string table, string column);
    /// <summary>
    /// The columns list keeps its order, and the unique flag picks between a unique and a
    /// non-unique index.
    /// </summary>
    Task AddIndexAsync(string instanceId, string dbName, string table, string indexName, List<string> columns, bool unique);
    Task DropIndexAsync(string instanceId, string dbName, string table, string indexName);

    // ── Maintenance ───────────────────────────────────────────────────────────
    Task DropTablesAsync(string instanceId, string dbName, List<string> tables);

    // ── SQL Runner ────────────────────────────────────────────────────────────
    Task<QueryResult> ExecuteQueryAsync(string instanceId, string dbName, string sql);

    // ── Export / Import ───────────────────────────────────────────────────────
    Task<string> ExportSqlAsync(string instanceId, string dbName, string? table = null);
    /// <summary>
    /// Unlike ExportSqlAsync, which makes the table optional, CSV export always needs one table.
    /// </summary>
    Task<string> ExportCsvAsync(string instanceId, string dbName, string table);
    /// <summary>
    /// SQL import takes the whole script as one string and returns an int.
    /// </summary>
    Task<int>    ImportSqlAsync(string instanceId, string dbName, string sql);
    /// <summary>
    /// CSV import targets one table and takes the CSV text as a single string.
    /// </summary>
    Task<int>    ImportCsvAsync(string instanceId, string dbName, string table, string csv);
}
