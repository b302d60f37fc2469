/*
 * Administers MongoDB databases, users and collections, and also tests connections and reads the
 * server version. The management methods take optional connectionString and instanceId values that
 * default to null. The connection test and version lookup take only connectionString.
 */
using Microsoft.Data.SqlClient;
using MongoDB.Bson;
using MongoDB.Driver;
using SelneVex.Models;

namespace SelneVex.Services;

public interface IMongoDbService
{
    // ── Databases ─────────────────────────────────────────────────────────────
    Task<List<MongoDatabase>> GetDatabasesAsync(string? connectionString = null, string? instanceId = null);
    /// <summary>
    /// Creation takes only a name, with no options beyond the optional connection targets.
    /// </summary>
    Task CreateDatabaseAsync(string dbName, string? connectionString = null, string? instanceId = null);
    Task DropDatabaseAsync(string dbName, string? connectionString = null, string? instanceId = null);

    // ── Users ─────────────────────────────────────────────────────────────────
    Task<List<MongoDbUser>> GetUsersAsync(string? connectionString = null, string? instanceId = null);
    /// <summary>
    /// The new user is tied to dbName, which is passed along with the username and password.
    /// </summary>
    Task CreateUserAsync(string username, string password, string dbName, string? connectionString = null, string? instanceId = null);
    /// <summary>
    /// Dropping needs dbName as well as the username, matching the dbName given to CreateUserAsync.
    /// </summary>
    Task DropUserAsync(string username, string dbName, string? connectionString = null, string? instanceId = null);

    // ── Management & Metadata ─────────────────────────────────────────────────
    Task<bool> TestConnectionAsync(string? connectionString = null);
    Task<string> GetServerVersionAsync(string? connectionString = null);
    /// <summary>
    /// Collections are always listed, created and dropped within a named dbName.
    /// </summary>
    Task<List<string>> GetCollectionsAsync(string dbName, string? connectionString = null, string? instanceId = null);
    Task CreateCollectionAsync(string dbName, string collectionName, string? connectionString = null, string? instanceId = null);
    Task DropCollectionAsync(string dbName, string collectionName, string? connectionString = null, string? instanceId = null);
}
