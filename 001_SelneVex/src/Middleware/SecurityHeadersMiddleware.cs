namespace SelneVex.Middleware;

/// <summary>
/// Adds security headers to every response and removes server identification headers.
/// </summary>
public class SecurityHeadersMiddleware
{
    private readonly RequestDelegate _next;

    public SecurityHeadersMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context)
    {
        // Headers are set in OnStarting, just before the response is sent, so later middleware
        // cannot undo them and the final sign-in state is used.
        context.Response.OnStarting(() =>
        {
            SetHeaders(context);
            return Task.CompletedTask;
        });

        await _next(context);
    }

    private static void SetHeaders(HttpContext context)
    {
        var headers = context.Response.Headers;

        // Content Security Policy

        // Blazor Server interactive pages open a persistent circuit over WebSocket (wss://<host>).
        // The connect-src directive must allow it, or interactive components cannot start a circuit.
        headers["Content-Security-Policy"] =
            "default-src 'self'; " +
            "script-src 'self' 'unsafe-inline'; " +
            "style-src 'self' 'unsafe-inline' https://fonts.googleapis.com; " +
            "img-src 'self' data:; " +
            "font-src 'self' https://fonts.gstatic.com; " +
            "connect-src 'self' wss: ws:; " +
            "frame-ancestors 'none'; " +
            "base-uri 'self'; " +
            "form-action 'self'";

        // Clickjacking protection
        headers["X-Frame-Options"] = "DENY";

        // MIME sniffing protection
        headers["X-Content-Type-Options"] = "nosniff";

        // Referrer policy
        headers["Referrer-Policy"] = "strict-origin-when-cross-origin";

        // Permissions policy
        headers["Permissions-Policy"] = "camera=(), microphone=(), geolocation=()";

        // Cross-domain policy
        headers["X-Permitted-Cross-Domain-Policies"] = "none";

        // HSTS
        headers["Strict-Transport-Security"] = "max-age=31536000; includeSubDomains";

        // Remove server fingerprinting
        headers.Remove("Server");
        headers.Remove("X-Powered-By");
        headers.Remove("X-AspNet-Version");
        headers.Remove("X-AspNetMvc-Version");

        // No caching for authenticated pages
        if (context.User.Identity?.IsAuthenticated ?? false)
        {
            headers["Cache-Control"] = "no-store, no-cache, must-revalidate";
            headers["Pragma"]        = "no-cache";
        }
    }
}
