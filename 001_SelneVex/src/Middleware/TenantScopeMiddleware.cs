/*
 * Copies the request's claims principal and remote IP into the scoped current-user service before
 * the rest of the pipeline runs.
 */
using SelneVex.Services;

namespace SelneVex.Middleware;

public class TenantScopeMiddleware
{
    private readonly RequestDelegate _next;
    public TenantScopeMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext ctx, ICurrentUserService userSvc)
    {
        userSvc.SetFromClaims(ctx.User);
        // A missing remote address is stored as "".
        userSvc.SetIpAddress(ctx.Connection.RemoteIpAddress?.ToString() ?? "");
        await _next(ctx);
    }
}
