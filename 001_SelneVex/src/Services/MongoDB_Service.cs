/*
 * Two immutable records: a MongoDB database with its size in megabytes, collection and object
 * counts, and a database user with roles.
 */
using System.Text.Json;
using MongoDB.Driver;
using MongoDB.Bson;

namespace SelneVex.Services
{
    public record MongoDatabase(
        string Name,
        double SizeMb,
        long Collections,
        long Objects
    );

    public record MongoDbUser(
        string Username,
        string Database,
        List<string> Roles
    );
}
