/*
 * Lets an admin or reseller act as another user. While the session holds an impersonated user id,
 * the request principal is replaced with one built from that user's claims and roles. On every
 * request it checks again that the real user is active and holds Admin or Reseller, and that the
 * target user exists and is active. Otherwise it clears the session key and redirects.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Middleware;

public class ImpersonationMiddleware
{
    private readonly RequestDelegate _next;

    public ImpersonationMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, UserManager<AppUser> userManager, IEventLogService eventLog)
    {
        string? impersonatedId = context.Session.GetString("ImpersonatedUserId");

        if (!string.IsNullOrEmpty(impersonatedId))
        {
            // If the request is not authenticated, the session key is left in place and the
            // request continues unchanged.
            if (context.User.Identity?.IsAuthenticated ?? false)
            {
                string? originalUserId = context.User.FindFirstValue(ClaimTypes.NameIdentifier);
                // A missing name-identifier claim is looked up as "", which finds no user, and the
                // request goes to the login redirect.
                var originalUser = await userManager.FindByIdAsync(originalUserId ?? "");

                if (originalUser is null || !originalUser.IsActive)
                {
                    context.Session.Remove("ImpersonatedUserId");
                    context.Response.Redirect("/login");
                    return;
                }

                var originalRoles = await userManager.GetRolesAsync(originalUser);
                // Roles are read for the real user on every request, so removing Admin or Reseller
                // ends impersonation on that user's next request.
                if (!originalRoles.Contains("Admin") && !originalRoles.Contains("Reseller"))
                {
                    context.Session.Remove("ImpersonatedUserId");
                    await eventLog.LogAsync(EventSource.Security, EventType.Warning,
                        $"Blocked impersonation attempt by non-admin/reseller user {originalUser.Email}",
                        originalUserId);
                    context.Response.Redirect("/dashboard");
                    return;
                }

                var impersonatedUser = await userManager.FindByIdAsync(impersonatedId);
                if (impersonatedUser is null || !impersonatedUser.IsActive)
                {
                    context.Session.Remove("ImpersonatedUserId");
                    context.Response.Redirect("/login");
                    return;
                }

                var impersonatedRoles = await userManager.GetRolesAsync(impersonatedUser);
                // IsImpersonation and OriginalUserId are carried so later code can tell who is
                // really acting. Null user name, email or full name become empty strings.
                var claims = new List<Claim>
                {
                    new(ClaimTypes.NameIdentifier, impersonatedUser.Id),
                    new(ClaimTypes.Name, impersonatedUser.UserName ?? ""),
                    new(ClaimTypes.Email, impersonatedUser.Email ?? ""),
                    new("FullName", impersonatedUser.FullName ?? ""),
                    new("IsImpersonation", "true"),
                    new("OriginalUserId", originalUserId ?? "")
                };
                // The principal carries the impersonated user's roles only, not the real user's.
                // ResellerId is added only when the impersonated user has one.
                claims.AddRange(impersonatedRoles.Select(r => new Claim(ClaimTypes.Role, r)));
                if (!string.IsNullOrEmpty(impersonatedUser.ResellerId))
                    claims.Add(new Claim("ResellerId", impersonatedUser.ResellerId));

                // A non-empty authentication type makes the new identity count as authenticated.
                // The new principal has none of the original claims, such as MfaPassed.
                var impersonatedIdentity =
                    new ClaimsIdentity(claims, "Impersonation");
                context.User = new ClaimsPrincipal(impersonatedIdentity);
            }
        }

        await _next(context);
    }
}
