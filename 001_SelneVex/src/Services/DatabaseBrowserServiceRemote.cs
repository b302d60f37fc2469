/*
 * Records describing table schema (columns, indexes, foreign keys) and the results of paging table
 * data or running a query.
 */
namespace SelneVex.Services;

public record ColumnInfo(string Name, string DataType, bool IsNullable, string? DefaultValue, bool IsPrimaryKey, bool IsAutoIncrement);
public record IndexInfo(string Name, bool IsUnique, List<string> Columns);
public record ForeignKeyInfo(string Name, string Column, string RefTable, string RefColumn, string? OnDelete, string? OnUpdate);
public record TableDataResult(List<ColumnInfo> Columns, List<Dictionary<string,string?>> Rows, int TotalCount);
/// <summary>
/// Error carries a failure message alongside the timing instead of an exception.
/// </summary>
public record QueryResult(List<string> Columns, List<List<string?>> Rows, int RowsAffected, string? Error, long ElapsedMs);
