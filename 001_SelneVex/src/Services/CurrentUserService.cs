/*
 * Holds the caller's identity for the current scope, filled either from a claims principal or as
 * an admin "system" context; IP address and correlation id are set separately.
 */
using System.Security.Claims;

namespace SelneVex.Services;

public class CurrentUserService : ICurrentUserService
{
    public string UserId { get; private set; } = string.Empty;
    public string Role { get; private set; } = string.Empty;
    public string? ResellerId { get; private set; }
    public string? IpAddress { get; private set; }
    public string? CorrelationId { get; private set; }
    public bool IsAuthenticated { get; private set; }

    public void SetFromClaims(ClaimsPrincipal principal)
    {
        IsAuthenticated = principal.Identity?.IsAuthenticated ?? false;
        UserId = principal.FindFirstValue(ClaimTypes.NameIdentifier) ?? string.Empty;
        ResellerId = principal.FindFirstValue("ResellerId");
        // Admin wins over Reseller; any other principal, including an unauthenticated one, becomes
        // Client.
        if (principal.IsInRole("Admin")) Role = "Admin";
        else if (principal.IsInRole("Reseller")) Role = "Reseller";
        else Role = "Client";
    }

    /// <summary>
    /// IpAddress and CorrelationId keep whatever values they already had.
    /// </summary>
    public void SetSystemContext()
    {
        IsAuthenticated = true;
        UserId = "system";
        Role = "Admin";
        ResellerId = null;
    }

    public void SetIpAddress(string ip) => IpAddress = ip;
    public void SetCorrelationId(string id) => CorrelationId = id;
}
