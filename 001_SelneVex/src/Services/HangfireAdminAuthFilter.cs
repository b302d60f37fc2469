/*
 * Restricts the Hangfire dashboard to authenticated users in the Admin role, and defines plain
 * data holders for module health checks and repair runs. A HealthReport gathers ModuleHealth
 * entries and derives its per-status counts on each read. RepairReport does the same for its
 * RepairAction results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire.Dashboard;
using Microsoft.AspNetCore.Http;

namespace SelneVex.Services;

/// <summary>
/// Admin-only auth filter for the Hangfire dashboard.
/// </summary>
public class HangfireAdminAuthFilter : IDashboardAuthorizationFilter
{
    public bool Authorize(DashboardContext context)
    {
        var http = context.GetHttpContext();
        // The == true comparison turns a null Identity into false, so anonymous requests are
        // rejected before the role check runs.
        return http.User.Identity?.IsAuthenticated == true && http.User.IsInRole("Admin");
    }
}

/// <summary>One module's pass/fail snapshot.</summary>
public class ModuleHealth
{
    public string Module { get; set; }
    public string Category { get; set; } = "General";
    public HealthStatus Status { get; set; }
    public string Detail { get; set; } = "";
    public long ElapsedMs { get; set; }
}

public class HealthReport
{
    /// <summary>
    /// Defaults to the UTC time at which the report object is constructed.
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
    public string MachineName { get; set; } = Environment.MachineName;
    public List<ModuleHealth> Modules { get; set; } = new();

    /// <summary>
    /// These counts are recomputed from Modules on every access, not cached.
    /// </summary>
    public int OkCount => Modules.Count(m => m.Status == HealthStatus.Ok);
    public int WarnCount => Modules.Count(m => m.Status == HealthStatus.Warn);
    public int FailCount => Modules.Count(m => m.Status == HealthStatus.Fail);
    public int SkippedCount => Modules.Count(m => m.Status == HealthStatus.Skipped);
    /// <summary>
    /// Warn and Skipped modules still count as healthy, and an empty list is healthy; only a Fail
    /// entry makes this false.
    /// </summary>
    public bool Healthy => FailCount == 0;
}

public class RepairAction
{
    public string Action { get; set; }
    public HealthStatus Result { get; set; }
    public string Detail { get; set; } = "";
}

public class RepairReport
{
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
    public List<RepairAction> Actions { get; set; } = new();
    public int FixedCount => Actions.Count(a => a.Result == HealthStatus.Ok);
    /// <summary>
    /// Results other than Ok or Fail fall into neither total.
    /// </summary>
    public int FailedCount => Actions.Count(a => a.Result == HealthStatus.Fail);
}
