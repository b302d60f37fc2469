/*
 * Declares PostgreSQL management of databases, users and per-database grants, plus connection and
 * version checks. Most members take an optional connection string and instance id, both defaulting
 * to null. GetGrantedUsersAsync, TestConnectionAsync and GetServerVersionAsync accept only the
 * connection string.
 */
namespace SelneVex.Services;

public interface IPostgreSqlService
{
    Task<List<PostgreSqlDatabase>> GetDatabasesAsync(string? connectionString = null, string? instanceId = null);
    Task CreateDatabaseAsync(string dbName, string? connectionString = null, string? instanceId = null);
    Task DropDatabaseAsync(string dbName, string? connectionString = null, string? instanceId = null);
    Task<List<PostgreSqlUser>> GetUsersAsync(string? connectionString = null, string? instanceId = null);
    Task CreateUserAsync(string username, string password, string? connectionString = null, string? instanceId = null);
    Task DropUserAsync(string username, string? connectionString = null, string? instanceId = null);
    Task GrantAsync(string dbName, string username, string? connectionString = null, string? instanceId = null);
    Task RevokeAsync(string dbName, string username, string? connectionString = null, string? instanceId = null);
    /// <summary>
    /// Returning a HashSet means each user name appears at most once, and callers can test
    /// membership directly.
    /// </summary>
    Task<HashSet<string>> GetGrantedUsersAsync(string dbName, string? connectionString = null);
    Task<bool> TestConnectionAsync(string? connectionString = null);
    Task<string> GetServerVersionAsync(string? connectionString = null);
}
