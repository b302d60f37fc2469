/*
 * Declares listing services by name, and starting, stopping or restarting one service by name.
 */
using SelneVex.Models;

namespace SelneVex.Services;

public interface IServicesManagerService
{
    Task<List<ManagedService>> GetServicesAsync(IEnumerable<string> serviceNames);
    Task StartServiceAsync(string name);
    Task StopServiceAsync(string name);
    Task RestartServiceAsync(string name);
}
