using Microsoft.Win32;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Manages Windows kernel-level TCP/IP DDoS-resilience registry values under
/// HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters.
///
/// These are the deep-level equivalent of SelneVex's in-app IP liming: the
/// kernel answers junk traffic floods before it ever touches the panel, so it
/// holds up even when the panel itself is saturated.
/// </summary>
public class DdosKernelHardeningService
{
    /// <summary>
    /// Opened under HKLM, so reading works for any account but writing needs administrator rights;
    /// the path is relative to LocalMachine and carries no hive prefix.
    /// </summary>
    private const string TcpipParams = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";

    /// <summary>(value name, recommended DWORD, purpose)</summary>
    private static readonly (string Name, int Value, string Purpose)[] Recommended =
    {
        ("SynAttackProtect", 1,  "Enable SYN attack protection (legacy; auto-tuned on modern Windows)"),
        ("TcpMaxHalfOpen", 500,                  "Max half-open connections before SYN protection engages"),
        ("TcpMaxHalfOpenRetried", 400,           "Half-open retried threshold for SYN protection"),
        ("EnableICMPRedirect", 0,                "Ignore ICMP redirects (prevents route manipulation)"),
        ("EnableDeadGWDetect", 0,                "Disable dead-gateway detection (prevents forced gateway switch)"),
        ("DisableIPSourceRouting", 2,            "Drop all source-routed packets"),
        ("PerformRouterDiscovery", 0,            "Disable router discovery (prevents rogue-router injection)"),
    };

    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;

    public DdosKernelHardeningService(IEventLogService eventLog, ICurrentUserService currentUser)
    {
        _eventLog = eventLog;
        _currentUser = currentUser;
    }

    /// <summary>Read the current state of the TCP/IP hardening values.</summary>
    public KernelHardeningStatus GetStatus()
    {
        var status = new KernelHardeningStatus();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(TcpipParams, writable: false);
            var applied = true;
            foreach (var (name, expected, _) in Recommended)
            {
                // A missing key or a missing value both come back as null and show as "(not set)",
                // which counts as not hardened.
                var val = key?.GetValue(name);
                status.Values[name] = val?.ToString() ?? "(not set)";
                // Only an int matching exactly counts; a value stored under another registry type
                // fails the check even if its text matches.
                if (val is not int n || n != expected) applied = false;
            }
            // Hardened is true only when every recommended value matches, so one missing value
            // clears it.
            status.Hardened = applied;
        }
        catch (Exception ex)
        {
            // On failure Hardened keeps its default and Values may hold only the names read before
            // the exception.
            status.Error = ex.Message;
        }
        return status;
    }

    /// <summary>Recommended values with descriptions (for UI display).</summary>
    public IReadOnlyList<(string Name, int Value, string Purpose)> GetRecommendations()
        => Recommended.Select(r => (r.Name, r.Value, r.Purpose)).ToList();

    /// <summary>
    /// Write the recommended TCP/IP hardening DWORDs under Services\Tcpip\Parameters.
    /// A reboot is typically required for every value to take full effect. Returns
    /// true on success and logs an audit entry.
    /// </summary>
    public async Task<bool> ApplyHardeningAsync()
    {
        try
        {
            // A null from OpenSubKey means the key could not be opened for writing, turned into an
            // exception so the catch logs it and returns false.
            using var key = Registry.LocalMachine.OpenSubKey(TcpipParams, writable: true)
                ?? throw new InvalidOperationException("Cannot open Tcpip\\Parameters for writing (insufficient privilege?).");

            // Values are written one by one with no rollback, so a failure partway leaves the
            // earlier ones set.
            foreach (var (name, value, _) in Recommended)
                key.SetValue(name, value, RegistryValueKind.DWord);

            // Logged as a Warning because it changes system-wide network behaviour.
            await _eventLog.LogAsync(EventSource.Security, EventType.Warning,
                "Windows TCP/IP DDoS hardening applied (SYN-flood / ICMP / source-routing registry keys). " +
                "A reboot may be required for all values to take effect.",
                _currentUser.UserId);
            return true;
        }
        catch (Exception ex)
        {
            await _eventLog.LogAsync(EventSource.Security, EventType.Error,
                "Failed to apply TCP/IP hardening: " + ex.Message, _currentUser.UserId);
            return false;
        }
    }
}
