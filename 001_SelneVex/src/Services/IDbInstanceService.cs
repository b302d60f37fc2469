/*
 * Looks up the configured database server instances for MySQL, SQL Server, PostgreSQL and MongoDB,
 * one engine at a time or all together. It also fetches one instance by id, builds connection
 * strings for an instance, and reads its server version.
 */
namespace SelneVex.Services;

public interface IDbInstanceService
{
    Task<List<DbInstance>> GetMySqlInstancesAsync();
    Task<List<DbInstance>> GetMsSqlInstancesAsync();
    Task<List<DbInstance>> GetPostgreSqlInstancesAsync();
    Task<List<DbInstance>> GetMongoDbInstancesAsync();
    Task<List<DbInstance>> GetAllInstancesAsync();
    /// <summary>
    /// Synchronous, and the nullable return means callers must check for null before use.
    /// </summary>
    DbInstance? GetInstance(string id);
    string BuildConnectionString(string instanceId);
    /// <summary>
    /// Unlike BuildConnectionString, this also takes a database name and a user and password, to
    /// build a string scoped to them.
    /// </summary>
    string BuildScopedConnectionString(string instanceId, string dbName, string user, string password);
    Task<string?> GetVersionAsync(string instanceId);
}
