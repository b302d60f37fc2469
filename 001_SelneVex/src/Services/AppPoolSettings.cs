using Microsoft.Web.Administration;
using WindowsFirewallHelper;
using SelneVex.Services;

namespace SelneVex.Services;

/// <summary>Mutable settings passed from the page to patch onto an IIS application pool.</summary>
public record AppPoolSettings(int IdleTimeoutMinutes, int PeriodicRestartMinutes, long PrivateMemoryLimitKb,
    string StartMode, int MaxWorkerProcesses, long QueueLength);
