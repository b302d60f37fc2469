namespace SelneVex.Models;

/// <summary>
/// Well-known database engine identifiers.
/// </summary>
public static class DbEngines
{
    /// <summary>
    /// Const strings are compiled into calling assemblies, so changing a value requires rebuilding
    /// them.
    /// </summary>
    public const string MySql      = "MySQL";
    public const string MsSql      = "MsSql";
    public const string PostgreSql = "PostgreSQL";
    public const string MongoDb    = "MongoDB";

    // Well-known names of auto-managed instances
    public const string PostgreSqlDefaultInstance = "postgresql_default";
    public const string MongoDbDefaultInstance    = "mongodb_default";
}
