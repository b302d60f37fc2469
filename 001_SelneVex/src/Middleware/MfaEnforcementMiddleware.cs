/*
 * Forces users with MFA enabled to complete the MFA challenge. An authenticated request to a
 * non-excluded path is redirected to /mfa-challenge unless the principal carries a MfaPassed claim
 * equal to "true". The user is loaded from the database on each such request.
 */
using Microsoft.AspNetCore.Identity;
using SelneVex.Models;

namespace SelneVex.Middleware;

public class MfaEnforcementMiddleware
{
    private readonly RequestDelegate _next;

    /// <summary>
    /// These entries are matched as prefixes, ignoring case, so the MFA pages, login, logout and
    /// assets stay reachable before MFA is passed.
    /// </summary>
    private static readonly string[] _excluded =
    [
        "/login", "/mfa-challenge", "/mfa-setup", "/activate",
        "/_blazor", "/hubs", "/css", "/js", "/_framework", "/favicon",
        "/api/auth/mfa-verify", "/api/auth/logout"
    ];

    public MfaEnforcementMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, UserManager<AppUser> userManager)
    {
        string path = context.Request.Path.Value ?? "";

        bool isExcluded = _excluded.Any(e => path.StartsWith(e, StringComparison.OrdinalIgnoreCase));

        if (!isExcluded && (context.User.Identity?.IsAuthenticated ?? false))
        {
            // Only the exact value "true" counts as passed. A missing claim or any other value
            // means the MFA check has not been passed.
            bool mfaPassed = context.User.FindFirst("MfaPassed")?.Value == "true";

            string? userId = context.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
            if (!string.IsNullOrEmpty(userId))
            {
                var user = await userManager.FindByIdAsync(userId);
                // The redirect is skipped once the response has started, because its status and
                // headers can no longer change. Users without MFA enabled, or users not found,
                // pass through.
                if (user?.MfaEnabled == true && !mfaPassed && !context.Response.HasStarted)
                {
                    context.Response.Redirect("/mfa-challenge");
                    return;
                }
            }
        }

        await _next(context);
    }
}
