/*
 * Health endpoints. The class requires the Admin role, but Live opts out with AllowAnonymous and
 * checks only the database connection. Modules and Repair hand off to IHealthCheckService and
 * return its report.
 */
using SelneVex.Data;
using SelneVex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Controllers;

/// <summary>
/// Health-check endpoints for verifying that each module is running.
/// </summary>
[ApiController]
[Route("api/health")]
[Authorize(Roles = "Admin")]
public class HealthController : ControllerBase
{
    private readonly IHealthCheckService _health;

    public HealthController(IHealthCheckService health) => _health = health;

    // Returns a minimal liveness signal.
    [AllowAnonymous]
    [HttpGet("live")]
    public async Task<IActionResult> Live([FromServices] AppDbContext db, CancellationToken ct)
    {
        bool dbOk = false;
        // Any exception from the connection check is swallowed and counts as unreachable, so Live
        // answers 503 instead of failing.
        try { dbOk = await db.Database.CanConnectAsync(ct); } catch { }
        return dbOk ? Ok(new { status = "up", database = "ok" })
                    : StatusCode(503, new { status = "degraded", database = "unreachable" });
    }

    // ── Per-module health checks ─────────────────────────────────────────────

    [HttpGet("modules")]
    public async Task<IActionResult> Modules(CancellationToken ct)
    {
        var report = await _health.RunAsync(ct);
        // An unhealthy report is still returned in full, just with status 503.
        return report.Healthy ? Ok(report) : StatusCode(503, report);
    }

    [HttpPost("repair")]
    public async Task<IActionResult> Repair(CancellationToken ct)
    {
        // Repair always answers 200 with its report. Callers must read the report's contents to
        // see what failed.
        var report = await _health.RepairAsync(ct);
        return Ok(report);
    }
}
