/*
 * Reads and controls Windows services through ServiceController, and each operation runs on the
 * thread pool as a Task. The status lookup returns one entry for each requested name. It falls
 * back to placeholder values when a service can't be read, and it flags names listed under the
 * RestrictedServices configuration key, matched without regard to case. Start, stop and restart
 * each open a new controller, send the command, then block until the target state is reached or 30
 * seconds pass.
 */
using System.ServiceProcess;
using SelneVex.Models;

namespace SelneVex.Services
{
    public class ServicesManagerService(IConfiguration config) : IServicesManagerService
    {
        private readonly IConfiguration _config = config;

        public Task<List<ManagedService>> GetServicesAsync(IEnumerable<string> serviceNames)
        {
            return Task.Run(() =>
            {
                // A missing RestrictedServices section binds to null, so the code swaps in an
                // empty array and no service is flagged.
                var restricted = _config.GetSection("RestrictedServices").Get<string[]>()
                              ?? [];

                var result = new List<ManagedService>();
                foreach (var name in serviceNames)
                {
                    var svc = new ManagedService
                    {
                        ServiceName     = name,
                        DisplayName     = name,
                        Status          = "Not Installed",
                        StartType       = "N/A",
                        RestrictedToAdmin = restricted.Contains(name, StringComparer.OrdinalIgnoreCase),
                    };

                    // Reading properties of a controller for a name that isn't installed throws.
                    // The catch then keeps the placeholder values, so every requested name still
                    // gets an entry.
                    try
                    {
                        using var sc = new ServiceController(name);
                        svc.DisplayName = sc.DisplayName;
                        svc.Status      = sc.Status.ToString();
                        svc.StartType   = sc.StartType.ToString();
                    }
                    catch
                    {
                        // keep the "Not Installed" defaults
                    }

                    result.Add(svc);
                }

                return result;
            });
        }

        public Task StartServiceAsync(string name)
        {
            return Task.Run(() =>
            {
                using var sc = new ServiceController(name);
                if (sc.Status == ServiceControllerStatus.Running)
                    throw new InvalidOperationException($"'{name}' is already running.");

                sc.Start();
                // If Running isn't reached within 30 seconds, WaitForStatus throws a timeout
                // exception, which faults the returned task.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            });
        }

        public Task StopServiceAsync(string name)
        {
            return Task.Run(() =>
            {
                using var sc = new ServiceController(name);
                if (sc.Status == ServiceControllerStatus.Stopped)
                    throw new InvalidOperationException($"'{name}' is already stopped.");

                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            });
        }

        public Task RestartServiceAsync(string name)
        {
            return Task.Run(() =>
            {
                using var sc = new ServiceController(name);
                // Any state other than Stopped, pending states included, is stopped first, because
                // calling Start on a service that is already running throws.
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }

                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            });
        }
    }
}
