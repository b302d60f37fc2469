/*
 * Exposes the current caller's user id, role, reseller id, IP address and correlation id. The
 * properties are read-only, so they are filled only through the Set methods, either from a claims
 * principal or as a system context.
 */
using System.Security.Claims;
using SelneVex.Models;

namespace SelneVex.Services;

public interface ICurrentUserService
{
    string? UserId { get; }
    string? Role { get; }
    string? ResellerId { get; }
    string? IpAddress { get; }
    string? CorrelationId { get; }
    bool IsAuthenticated { get; }
    void SetFromClaims(ClaimsPrincipal principal);
    void SetSystemContext();
    void SetIpAddress(string ip);
    void SetCorrelationId(string id);
}
