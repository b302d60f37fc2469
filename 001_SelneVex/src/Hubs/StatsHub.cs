/*
 * Pushes server stats to authenticated users who pass the MFA guard: admitted connections join the
 * "stats" group that StatsCollectorJob broadcasts to, and leave it on disconnect.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR;
using SelneVex.Models;

namespace SelneVex.Hubs;

[Authorize]
public class StatsHub : Hub
{
    private readonly UserManager<AppUser> _userManager;

    public StatsHub(UserManager<AppUser> userManager) => _userManager = userManager;

    public override async Task OnConnectedAsync()
    {
        // Aborting before the group join keeps rejected connections out of every stats broadcast.
        if (!await HubMfaGuard.PassesAsync(Context.User, _userManager)) { Context.Abort(); return; }
        await Groups.AddToGroupAsync(Context.ConnectionId, "stats");
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, "stats");
        await base.OnDisconnectedAsync(exception);
    }
}
