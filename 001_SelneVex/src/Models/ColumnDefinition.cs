namespace SelneVex.Services;

/// <summary>
/// A column to add to a table; DefaultValue null means no default.
/// </summary>
public record ColumnDefinition(string Name, string DataType, bool IsNullable, string? DefaultValue);
