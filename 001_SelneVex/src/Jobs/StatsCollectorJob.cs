/*
 * Takes one stats reading and broadcasts it as "StatsUpdate" to the "stats" group, which StatsHub
 * fills with MFA-checked connections.
 */
using Microsoft.AspNetCore.SignalR;
using SelneVex.Services;
using SelneVex.Hubs;

namespace SelneVex.Jobs;

public class StatsCollectorJob
{
    private readonly IServerStatsService _stats;
    private readonly IHubContext<StatsHub> _hub;

    public StatsCollectorJob(IServerStatsService stats, IHubContext<StatsHub> hub)
    {
        _stats = stats;
        _hub = hub;
    }

    public async Task ExecuteAsync()
    {
        var data = await _stats.GetStatsAsync();
        // The group name must match the one StatsHub joins.
        await _hub.Clients.Group("stats").SendAsync("StatsUpdate", data);
    }
}
