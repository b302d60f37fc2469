/*
 * Admin-only hub; each connection joins its own group, "install_" plus its connection id, so
 * progress reaches only that caller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace SelneVex.Hubs;

[Authorize(Roles = "Admin")]
public class InstallProgressHub : Hub
{
    public override async Task OnConnectedAsync()
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, "install_" + Context.ConnectionId);
        await base.OnConnectedAsync();
    }
}
