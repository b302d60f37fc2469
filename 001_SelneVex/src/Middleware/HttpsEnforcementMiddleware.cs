/*
 * Applies two request checks before the rest of the pipeline. First, when HTTPS enforcement is on
 * and the request is not secure, requests to the configured access domain are redirected to HTTPS.
 * Second, when an admin IP list is configured, requests to admin, API, hub or Hangfire paths from
 * any other address get 403. All other requests pass on.
 */
using System.Net;

namespace SelneVex.Middleware;

public class HttpsEnforcementMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IConfiguration _config;

    public HttpsEnforcementMiddleware(RequestDelegate next, IConfiguration config)
    {
        _next = next;
        _config = config;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        bool forceHttps = _config.GetValue<bool>("Security:EnforceHttps", false);
        // A request counts as secure if it arrived over HTTPS, if a proxy set X-Forwarded-Proto to
        // https (case ignored), or if an X-ARR-SSL header is present with any value.
        bool isSecure   = context.Request.IsHttps
                          || string.Equals((string?)context.Request.Headers["X-Forwarded-Proto"], "https", StringComparison.OrdinalIgnoreCase)
                          || context.Request.Headers.ContainsKey("X-ARR-SSL");

        // Only redirect for the configured access domain — never hijack IP/direct access
        if (forceHttps && !isSecure)
        {
            string? accessDomain = _config["Panel:AccessDomain"];
            string  host         = context.Request.Host.Host;
            // Hosts given as localhost or any parseable IP address are never redirected. This lets
            // the panel still be reached directly over HTTP.
            bool    isDirectIp   = host == "localhost" || host == "127.0.0.1" || host == "::1"
                                   || System.Net.IPAddress.TryParse(host, out _);

            // The redirect happens only when the Host matches the configured domain, ignoring
            // case. For example, Panel.Example.com matches panel.example.com, while other host
            // names fall through unchanged.
            if (!string.IsNullOrWhiteSpace(accessDomain) && !isDirectIp
                && host.Equals(accessDomain, StringComparison.OrdinalIgnoreCase))
            {
                // The redirect is temporary (302) and keeps the original path and query string on
                // the configured domain.
                context.Response.Redirect($"https://{accessDomain}{context.Request.Path}{context.Request.QueryString}", permanent: false);
                return;
            }
        }

        // Sensitive paths: only enforce IP whitelist if AdminAllowedIPs is configured
        var allowedIPs = _config.GetSection("Security:AdminAllowedIPs").Get<string[]>() ?? Array.Empty<string>();
        string path = context.Request.Path.Value ?? "";
        // This is a plain prefix test, so any path starting with these strings, such as /apiary,
        // is also treated as sensitive.
        bool isSensitive = path.StartsWith("/admin", StringComparison.OrdinalIgnoreCase) ||
                           path.StartsWith("/api", StringComparison.OrdinalIgnoreCase) ||
                           path.StartsWith("/hubs", StringComparison.OrdinalIgnoreCase) ||
                           path.StartsWith("/hangfire", StringComparison.OrdinalIgnoreCase);

        // An empty or missing list turns this check off entirely.
        if (isSensitive && allowedIPs.Length > 0)
        {
            string remoteIp = context.Connection.RemoteIpAddress?.ToString() ?? "";
            // This is an exact string match on the remote address text, with no range matching. A
            // missing remote address becomes "" and is denied.
            if (!allowedIPs.Contains(remoteIp))
            {
                context.Response.StatusCode = 403;
                await context.Response.WriteAsync("Access denied.");
                return;
            }
        }

        await _next(context);
    }
}
