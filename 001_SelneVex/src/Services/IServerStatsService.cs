/*
 * Exposes one asynchronous call that returns ServerStats.
 */
namespace SelneVex.Services;

public interface IServerStatsService
{
    Task<ServerStats> GetStatsAsync();
}
