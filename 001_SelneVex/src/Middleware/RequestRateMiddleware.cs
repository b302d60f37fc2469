using System.Net;
using SelneVex.Services;
using SelneVex.Models;

namespace SelneVex.Middleware;

/// <summary>
/// Passes each request to the DDoS service, which can throttle (the configured status, 429 by
/// default, with Retry-After) or block
/// (403) it. Blazor, hub and framework paths skip this.
/// </summary>
public class RequestRateMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IDdosProtectionService _ddos;

    public RequestRateMiddleware(RequestDelegate next, IDdosProtectionService ddos)
    {
        _next = next;
        _ddos = ddos;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        string path = context.Request.Path.Value ?? "";
        if (IsExempt(path)) { await _next(context); return; }

        IPAddress? ip = context.Connection.RemoteIpAddress;
        // Without a remote address there is no key to rate on, so the request passes through.
        if (ip is null) { await _next(context); return; }

        // Never throttle/block an allow-listed address — e.g. the panel admin while browsing
        // the panel itself, which would otherwise lock them out of their own admin page.
        if (_ddos.IsExempt(IpUtils.Canonical(ip)))
        {
            await _next(context);
            return;
        }

        // The exemption check uses the canonical address, but counting uses RateKey, which may
        // group addresses differently.
        string ipStr = IpUtils.RateKey(ip);
        DdosDecision decision = _ddos.BeginRequest(ipStr, path);

        // EndRequest runs in finally, so each BeginRequest is matched even when the request is
        // throttled, blocked or throws.
        try
        {
            switch (decision.Action)
            {
                case DdosAction.Throttle:
                    context.Response.StatusCode = _ddos.GetSettings().ThrottleStatusCode;
                    context.Response.Headers["Retry-After"] = decision.RetryAfterSeconds.ToString();
                    await context.Response.WriteAsync("Too many requests — you are being rate limited. Please slow down.");
                    return;

                case DdosAction.Block:
                    context.Response.StatusCode = 403;
                    await context.Response.WriteAsync("Your IP address has been blocked due to abusive traffic.");
                    return;

                default:
                    await _next(context);
                    // Only requests that were let through report their status code, and only if
                    // the rest of the pipeline returns without throwing.
                    _ddos.RecordResponse(ipStr, context.Response.StatusCode);
                    return;
            }
        }
        finally
        {
            _ddos.EndRequest(ipStr);
        }
    }

    private static bool IsExempt(string path)
    {
        return path.StartsWith("/_blazor", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/hubs",    StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/_framework", StringComparison.OrdinalIgnoreCase);
    }
}
