namespace SelneVex.Services;

/// <summary>
/// Resolves a scoped database connection string for the given engine,
/// instance and database. Returns null when no scoped credential applies.
/// Per-database editor logins: each hosted database gets a dedicated login scoped to exactly one DB
/// (database_principals for MSSQL, schema-level grant for MySQL). Lets a non-root user sign into
/// the integrated SQL editor with some isolation from the rest of the engine.
/// </summary>
public interface IScopedDbLoginService
{
    /// <summary>
    /// Callers should fall back to their default connection when this returns null.
    /// Provisions (idempotently) a scoped login + grants for the current non-Admin user on the named
    /// database and returns its connection string. Returns null for Admins / when scoped logins are
    /// disabled / unsupported engines or when the database does not belong to the user.
    /// </summary>
    Task<string?> TryGetScopedConnectionStringAsync(string engine, string instanceId, string dbName);
}
