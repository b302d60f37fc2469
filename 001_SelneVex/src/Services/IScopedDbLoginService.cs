namespace SelneVex.Services;

/// <summary>
/// Resolves a scoped database connection string for the given engine,
/// instance and database. Returns null when no scoped credential applies.
/// </summary>
public interface IScopedDbLoginService
{
    /// <summary>
    /// Callers should fall back to their default connection when this returns null.
    /// </summary>
    Task<string?> TryGetScopedConnectionStringAsync(string engine, string instanceId, string dbName);
}
