/*
 * Redirects every request to /activate while the license service reports an invalid license.
 * Activation, login, auth API, liveness, Blazor and static-asset paths pass through regardless, so
 * the activation page and its resources still load.
 */
using SelneVex.Services;

namespace SelneVex.Middleware;

public class LicenseMiddleware
{
    private readonly RequestDelegate _next;
    public LicenseMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, ILicenseService licenseService)
    {
        string path = context.Request.Path.Value ?? "";

        // These are prefix tests. For example, /api/auth/anything is exempt, but /api/other is
        // checked.
        if (path.StartsWith("/activate", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("/_blazor", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("/css", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("/js", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("/_framework", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("/favicon", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("/login", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("/api/auth", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("/api/health/live", StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        // IsValid is called synchronously on every request that is not exempt.
        if (!licenseService.IsValid())
        {
            context.Response.Redirect("/activate");
            return;
        }

        await _next(context);
    }
}
