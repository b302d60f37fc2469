/*
 * Reads the MongoDB authentication status for a service and host, and enables authentication with
 * an admin user.
 */
using SelneVex.Models;

namespace SelneVex.Services;

public interface IMongoSecurityService
{
    Task<MongoAuthStatus> GetStatusAsync(string serviceName, string host, int port);
    Task<MongoAuthResult> EnableAuthAsync(string instanceId, string serviceName, string host, int port, string adminUser, string adminPassword);
}
