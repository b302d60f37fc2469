using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR;
using SelneVex.Models;

namespace SelneVex.Hubs;

[Authorize]
public class EventLogHub : Hub
{
    private readonly UserManager<AppUser> _userManager;

    public EventLogHub(UserManager<AppUser> userManager) => _userManager = userManager;

    public override async Task OnConnectedAsync()
    {
        // Rejected callers are aborted before joining "eventlog", so they never receive event log
        // messages.
        if (!await HubMfaGuard.PassesAsync(Context.User, _userManager)) { Context.Abort(); return; }
        await Groups.AddToGroupAsync(Context.ConnectionId, "eventlog");
        await base.OnConnectedAsync();
    }
}

/// <summary>MFA hub guard. Lets an authenticated caller through when the <c>MfaPassed</c> claim is set,
/// or when the caller's user record exists and has MFA turned off; every other connection is rejected.</summary>
public static class HubMfaGuard
{
    /// <summary>
    /// A null principal or an unauthenticated identity fails. A missing or empty NameIdentifier
    /// fails, and so does an id with no user record.
    /// </summary>
    public static async Task<bool> PassesAsync(System.Security.Claims.ClaimsPrincipal? user, UserManager<AppUser> userManager)
    {
        if (user?.Identity?.IsAuthenticated != true) return false;
        // The claim must be exactly the string "true"; any other value falls through to the
        // user-record check.
        if (user.FindFirst("MfaPassed")?.Value == "true") return true;
        var id = user.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        if (string.IsNullOrEmpty(id)) return false;
        var appUser = await userManager.FindByIdAsync(id);
        return appUser != null && !appUser.MfaEnabled;
    }
}
