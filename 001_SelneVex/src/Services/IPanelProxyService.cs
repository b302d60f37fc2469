/*
 * Reads, creates or updates, and removes the panel proxy.
 */
namespace SelneVex.Services;

public interface IPanelProxyService
{
    ProxyStatus GetStatus();
    Task CreateOrUpdateAsync(string domain, int panelPort, string? sslThumbprint = null);
    Task RemoveAsync();
}
