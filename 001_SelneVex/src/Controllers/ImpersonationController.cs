/*
 * Lets an Admin or Reseller sign in as another user and later return to their own account by
 * replacing the application cookie with a hand-built claims principal. Impersonate records the
 * caller's id in an "OriginalUserId" claim and adds "IsImpersonation". StopImpersonation reads
 * that claim back to rebuild the original identity, so it only does real work after Impersonate.
 * Both steps write an Auth entry to the event log.
 */
using System.Security.Claims;
using SelneVex.Models;
using SelneVex.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace SelneVex.Controllers;

/// <summary>
/// HTTP GET impersonation — navigated to directly by the browser, not via fetch.
/// Blazor's fetch() to an endpoint that redirects always gets noredirect because
/// fetch() never navigates. These must be plain anchor links.
/// </summary>
[ApiController]
[Authorize]
public class ImpersonationController : ControllerBase
{
    private readonly UserManager<AppUser> _um;
    private readonly IEventLogService     _eventLog;

    public ImpersonationController(UserManager<AppUser> um, IEventLogService eventLog)
    {
        _um       = um;
        _eventLog = eventLog;
    }

    [HttpGet("/api/impersonate/{userId}")]
    [Authorize(Roles = "Admin,Reseller")]
    public async Task<IActionResult> Impersonate(string userId)
    {
        // The caller's id comes from the current cookie. During an impersonation this is the
        // impersonated user, not the original one.
        var callerId   = User.FindFirstValue(ClaimTypes.NameIdentifier)!;

        var target = await _um.FindByIdAsync(userId);
        if (target is null) return BadRequest("User not found.");

        // Suspended targets are refused even for Admins.
        if (!target.IsActive) return BadRequest("Cannot impersonate a suspended user.");

        // Resellers cannot impersonate other resellers, admins, or other resellers' clients.
        if (!User.IsInRole("Admin"))
        {
            // A Reseller may act only on users whose ResellerId equals the reseller's own id, and
            // never on Admin or Reseller accounts. Admins skip both checks.
            if (target.ResellerId != callerId) return Forbid();
            if (await _um.IsInRoleAsync(target, "Admin") || await _um.IsInRoleAsync(target, "Reseller"))
                return Forbid();
        }

        // The target's roles are copied into the new identity, so role-based authorization treats
        // the session exactly as the target.
        var roles  = await _um.GetRolesAsync(target);
        // The identity is built by hand, so the session holds only these claims plus the
        // ResellerId and role claims added below. The display name falls back from FullName to
        // UserName, Email, then Id.
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier,  target.Id),
            new(ClaimTypes.Name,            target.FullName ?? target.UserName ?? target.Email ?? target.Id),
            new(ClaimTypes.Email,           target.Email    ?? string.Empty),
            new("OriginalUserId",           callerId),
            new("IsImpersonation",           "true"),
        };

        if (target.ResellerId is not null)
            claims.Add(new("ResellerId", target.ResellerId));

        foreach (var role in roles)
            claims.Add(new Claim(ClaimTypes.Role, role));

        var identity  = new ClaimsIdentity(claims, IdentityConstants.ApplicationScheme);
        var principal = new ClaimsPrincipal(identity);

        // A non-persistent cookie lasts only for the browser session.
        await HttpContext.SignInAsync(IdentityConstants.ApplicationScheme, principal,
            new AuthenticationProperties { IsPersistent = false });

        await _eventLog.LogAsync(EventSource.Auth, EventType.Warning,
            $"Impersonation started: {callerId} → {target.Email} ({target.Id}).", userId: callerId);

        // /dashboard is for admins only; other accounts land where sign-in sends them.
        return LocalRedirect(roles.Contains("Admin") ? "/dashboard" : "/domains");
    }

    [HttpGet("/api/impersonate/stop")]
    public async Task<IActionResult> StopImpersonation()
    {
        // Without the claim the session is not an impersonation, so the user is just sent to the
        // dashboard.
        var originalId = User.FindFirstValue("OriginalUserId");
        if (string.IsNullOrEmpty(originalId))
            return LocalRedirect("/dashboard");

        var originalUser = await _um.FindByIdAsync(originalId);
        // If the original account no longer exists, the session is fully signed out instead of
        // staying impersonated.
        if (originalUser is null)
        {
            await HttpContext.SignOutAsync(IdentityConstants.ApplicationScheme);
            return LocalRedirect("/login");
        }

        // Roles are read fresh from the store, so the restored session carries the original user's
        // current roles rather than those held when impersonation began.
        var roles  = await _um.GetRolesAsync(originalUser);
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, originalUser.Id),
            new(ClaimTypes.Name,           originalUser.UserName ?? originalUser.Email ?? originalUser.Id),
            new(ClaimTypes.Email,          originalUser.Email   ?? string.Empty),
        };

        if (originalUser.ResellerId is not null)
            claims.Add(new("ResellerId", originalUser.ResellerId));

        foreach (var role in roles)
            claims.Add(new Claim(ClaimTypes.Role, role));

        var identity  = new ClaimsIdentity(claims, IdentityConstants.ApplicationScheme);
        var principal = new ClaimsPrincipal(identity);

        await HttpContext.SignInAsync(IdentityConstants.ApplicationScheme, principal,
            new AuthenticationProperties { IsPersistent = false });

        await _eventLog.LogAsync(EventSource.Auth, EventType.Info,
            $"Impersonation ended — returned to {originalUser.Email}.", userId: originalUser.Id);

        return LocalRedirect("/dashboard");
    }
}
