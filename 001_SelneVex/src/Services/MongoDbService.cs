/*
 * Manages MongoDB databases, users and collections by sending admin commands through a new
 * MongoClient built for each call, from the caller's connection string or, if none is given, one
 * built by _dbSettings. Each operation is scoped in the ownership service by the engine tag
 * "MongoDB" and an instance id, which falls back to "mongodb_default". Listings fetch everything
 * from the server and then pass it through the ownership filters, so callers see only names that
 * were registered. Create paths validate, then prefix, create on the server, register and log, in
 * that order. Drop paths validate, assert ownership, drop, unregister and log.
 */
using Microsoft.Extensions.Configuration;
using MongoDB.Bson;
using MongoDB.Driver;
using SelneVex.Models;
namespace SelneVex.Services
{
    public class MongoDbService : IMongoDbService
    {
        private readonly IConfiguration _config;
        private readonly IEventLogService _eventLog;
        private readonly ICurrentUserService _currentUser;
        private readonly InputValidationService _validation;
        /// <summary>
        /// Ownership registry that decides which databases and users this instance may see or
        /// touch. It also supplies the name prefix.
        /// </summary>
        private readonly IHostedDatabaseService _owner;
        /// <summary>
        /// Source of the default connection string whenever a caller passes null.
        /// </summary>
        private readonly IDbSettingsService _dbSettings;

        public MongoDbService(IConfiguration config, IEventLogService eventLog,
            ICurrentUserService currentUser, InputValidationService validation,
            IHostedDatabaseService owner, IDbSettingsService dbSettings)
        {
            _config = config; _eventLog = eventLog; _currentUser = currentUser;
            _validation = validation; _owner = owner;
            _dbSettings = dbSettings;
        }

        // Ownership scope used when the caller passes no instance id.
        private const string Inst = "mongodb_default";

        /// <summary>
        /// A null cs means the connection string built from settings is used. Passing a string
        /// overrides it for this one call.
        /// </summary>
        private IMongoClient GetClient(string? cs = null) =>
            new MongoClient(cs ?? _dbSettings.BuildMongoDbConnectionString());

        /// <summary>Returns the username embedded in a MongoDB connection string, or null if
        /// it has none or the string is malformed. Used to detect attempts to delete the
        /// account the panel itself connects as.</summary>
        private static string? TryGetConnectingUser(string? cs)
        {
            if (string.IsNullOrWhiteSpace(cs)) return null;
            // A string without credentials gives a null Username. Any parse exception is swallowed
            // and also gives null, so a malformed string turns the lockout guard off rather than
            // failing the drop.
            try { return MongoUrl.Create(cs).Username; } catch { return null; }
        }

        public async Task<string> GetServerVersionAsync(string? connectionString = null)
        {
            try
            {
                var client = GetClient(connectionString);
                var adminDb = client.GetDatabase("admin");
                // buildInfo is run on admin. Any failure, such as an unreachable server or failed
                // auth, falls to the catch, so this method never throws and returns the fallback
                // text instead.
                var result = await adminDb.RunCommandAsync<BsonDocument>(new BsonDocument("buildInfo", 1));
                var version = result["version"].AsString;
                return $"MongoDB {version}";
            }
            catch { return "MongoDB (not connected)"; }
        }

        public async Task<List<MongoDatabase>> GetDatabasesAsync(string? connectionString = null, string? instanceId = null)
        {
            var result = new List<MongoDatabase>();
            var client = GetClient(connectionString);
            var adminDb = client.GetDatabase("admin");

            // Unlike the per-database stats below, a failure of listDatabases is not caught and
            // reaches the caller.
            var dbList = await adminDb.RunCommandAsync<BsonDocument>(new BsonDocument("listDatabases", 1));
            var dbs = dbList["databases"].AsBsonArray;

            foreach (var db in dbs)
            {
                var name = db["name"].AsString;
                // The server's system databases are skipped, so they are never offered for
                // ownership filtering.
                if (name is "admin" or "local" or "config") continue;

                // sizeOnDisk is in bytes and is divided twice by 1024, then rounded to two
                // decimals. For example, 1,572,864 bytes becomes 1.5.
                var sizeMb = Math.Round(db["sizeOnDisk"].ToDouble() / 1024 / 1024, 2);
                long collections = 0, objects = 0;

                try
                {
                    var targetDb = client.GetDatabase(name);
                    var stats = await targetDb.RunCommandAsync<BsonDocument>(new BsonDocument("dbStats", 1));
                    collections = stats.GetValue("collections", 0).ToInt64();
                    objects = stats.GetValue("objects", 0).ToInt64();
                }
                catch { }

                result.Add(new MongoDatabase(name, sizeMb, collections, objects));
            }
            // Only names registered to this instance survive. Matching is on the database name as
            // the server reports it.
            return await _owner.FilterOwnedAsync<MongoDatabase>("MongoDB", instanceId ?? Inst, result, d => d.Name);
        }

        public async Task CreateDatabaseAsync(string dbName, string? connectionString = null, string? instanceId = null)
        {
            if (!_validation.IsValidDatabaseName(dbName))
                throw new ArgumentException("Invalid database name.");
            // Validation runs on the name as given. The prefixed result is the name that is
            // created, registered and logged.
            dbName = await _owner.ApplyPrefixAsync(dbName);
            var client = GetClient(connectionString);
            var db = client.GetDatabase(dbName);
            // MongoDB creates the DB lazily; create an init collection so it exists
            await db.CreateCollectionAsync("_init");
            // Registration happens only after the server-side create succeeds, so a failed create
            // leaves nothing registered.
            await _owner.RegisterAsync("MongoDB", instanceId ?? Inst, dbName);
            await _eventLog.LogAsync("Databases", EventType.Info, $"MongoDB database '{dbName}' created.", _currentUser.UserId);
        }

        public async Task DropDatabaseAsync(string dbName, string? connectionString = null, string? instanceId = null)
        {
            if (!_validation.IsValidDatabaseName(dbName))
                throw new ArgumentException("Invalid database name.");
            // Ownership is asserted before any server call. No prefix is applied on this path, so
            // dbName is used exactly as given for the check, the drop and the unregister.
            await _owner.AssertOwnershipAsync("MongoDB", instanceId ?? Inst, dbName);
            var client = GetClient(connectionString);
            await client.DropDatabaseAsync(dbName);
            await _owner.UnregisterAsync("MongoDB", instanceId ?? Inst, dbName);
            await _eventLog.LogAsync("Databases", EventType.Warning, $"MongoDB database '{dbName}' dropped.", _currentUser.UserId);
        }

        public async Task<List<MongoDbUser>> GetUsersAsync(string? connectionString = null, string? instanceId = null)
        {
            var result = new List<MongoDbUser>();
            var client = GetClient(connectionString);
            var adminDb = client.GetDatabase("admin");
            try
            {
                // forAllDBs makes usersInfo return users defined in every database, not just
                // admin.
                var usersCmd = new BsonDocument("usersInfo", new BsonDocument("forAllDBs", true));
                var res = await adminDb.RunCommandAsync<BsonDocument>(usersCmd);
                foreach (var u in res["users"].AsBsonArray)
                {
                    var user = u["user"].AsString;
                    var db = u["db"].AsString;
                    // Roles are flattened to "role@db". For example, readWrite on the database
                    // shop becomes "readWrite@shop".
                    var roles = u["roles"].AsBsonArray.Select(r => r["role"].AsString + "@" + r["db"].AsString).ToList();
                    result.Add(new MongoDbUser(user, db, roles));
                }
            }
            catch { }
            // The filter matches on the username only, not on the database the user is defined in.
            return await _owner.FilterOwnedUsersAsync<MongoDbUser>("MongoDB", instanceId ?? Inst, result, u => u.Username);
        }

        public async Task CreateUserAsync(string username, string password, string dbName, string? connectionString = null, string? instanceId = null)
        {
            if (!_validation.IsValidUsername(username)) throw new ArgumentException("Invalid username.");
            if (!_validation.IsValidDatabaseName(dbName)) throw new ArgumentException("Invalid database name.");
            // The caller must own the target database before a user can be added to it. The prefix
            // is applied to the username only after this check and the validation.
            await _owner.AssertOwnershipAsync("MongoDB", instanceId ?? Inst, dbName);
            username = await _owner.ApplyPrefixAsync(username);
            var client = GetClient(connectionString);
            var db = client.GetDatabase(dbName);
            var cmd = new BsonDocument
            {
                { "createUser", username },
                { "pwd", password },
                { "roles", new BsonArray { new BsonDocument { { "role", "readWrite" }, { "db", dbName } } } }
            };
            await db.RunCommandAsync<BsonDocument>(cmd);
            // The user is registered under its prefixed name with an empty string as the second
            // key. DropUserAsync uses the same pair to assert ownership and to unregister.
            await _owner.RegisterUserAsync("MongoDB", instanceId ?? Inst, username, "");
            await _eventLog.LogAsync("Databases", EventType.Info, $"MongoDB user '{username}' created on '{dbName}'.", _currentUser.UserId);
        }

        public async Task DropUserAsync(string username, string dbName, string? connectionString = null, string? instanceId = null)
        {
            if (!_validation.IsValidUsername(username)) throw new ArgumentException("Invalid username.");
            // Lockout guard — dropping the user the panel itself connects as would break
            // every subsequent panel → Mongo call. Block it early.
            var effectiveCs = connectionString ?? _dbSettings.BuildMongoDbConnectionString();
            var connectingUser = TryGetConnectingUser(effectiveCs);
            // The comparison is ordinal and therefore case-sensitive. If the connection string has
            // no username, the guard is skipped entirely.
            if (!string.IsNullOrEmpty(connectingUser) &&
                string.Equals(connectingUser, username, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "This is the account the panel uses to connect to MongoDB. Deleting it would lock the panel out. Create a different admin user, update the panel credentials via Server → DB Connections, then remove this one.");
            // Ownership is checked after the lockout guard, so the lockout message takes
            // precedence for the panel's own account.
            await _owner.AssertUserOwnershipAsync("MongoDB", instanceId ?? Inst, username, "");
            // effectiveCs is reused here so that the guard and the actual drop see the same
            // connection string.
            var client = GetClient(effectiveCs);
            var db = client.GetDatabase(dbName);
            // dropUser is run against dbName, so the user is looked up in that database.
            await db.RunCommandAsync<BsonDocument>(new BsonDocument("dropUser", username));
            await _owner.UnregisterUserAsync("MongoDB", instanceId ?? Inst, username, "");
            await _eventLog.LogAsync("Databases", EventType.Warning, $"MongoDB user '{username}' dropped from '{dbName}'.", _currentUser.UserId);
        }

        public async Task<bool> TestConnectionAsync(string? connectionString = null)
        {
            try
            {
                var client = GetClient(connectionString);
                var adminDb = client.GetDatabase("admin");
                // listDatabases serves as the probe. Any exception, whether from connecting, auth
                // or the command, yields false.
                await adminDb.RunCommandAsync<BsonDocument>(new BsonDocument("listDatabases", 1));
                return true;
            }
            catch { return false; }
        }

        // ── Collection Manager ────────────────────────────────────────────

        public async Task<List<string>> GetCollectionsAsync(string dbName, string? connectionString = null, string? instanceId = null)
        {
            if (!_validation.IsValidDatabaseName(dbName)) throw new ArgumentException("Invalid database name.");
            // Listing collections requires ownership of the database. This read path writes no
            // event log entry.
            await _owner.AssertOwnershipAsync("MongoDB", instanceId ?? Inst, dbName);
            var client = GetClient(connectionString);
            var db     = client.GetDatabase(dbName);
            var cursor = await db.ListCollectionNamesAsync();
            return await cursor.ToListAsync();
        }

        public async Task CreateCollectionAsync(string dbName, string collectionName, string? connectionString = null, string? instanceId = null)
        {
            if (!_validation.IsValidDatabaseName(dbName)) throw new ArgumentException("Invalid database name.");
            // Collection names are checked by the same rule as database names.
            if (!_validation.IsValidDatabaseName(collectionName)) throw new ArgumentException("Invalid collection name.");
            await _owner.AssertOwnershipAsync("MongoDB", instanceId ?? Inst, dbName);
            var client = GetClient(connectionString);
            var db     = client.GetDatabase(dbName);
            await db.CreateCollectionAsync(collectionName);
            await _eventLog.LogAsync("Databases", EventType.Info, $"MongoDB collection '{collectionName}' created in '{dbName}'.", _currentUser.UserId);
        }

        public async Task DropCollectionAsync(string dbName, string collectionName, string? connectionString = null, string? instanceId = null)
        {
            if (!_validation.IsValidDatabaseName(dbName)) throw new ArgumentException("Invalid database name.");
            if (!_validation.IsValidDatabaseName(collectionName)) throw new ArgumentException("Invalid collection name.");
            // Ownership is checked on the database only, not per collection.
            await _owner.AssertOwnershipAsync("MongoDB", instanceId ?? Inst, dbName);
            var client = GetClient(connectionString);
            var db     = client.GetDatabase(dbName);
            await db.DropCollectionAsync(collectionName);
            await _eventLog.LogAsync("Databases", EventType.Warning, $"MongoDB collection '{collectionName}' dropped from '{dbName}'.", _currentUser.UserId);
        }
    }
}
