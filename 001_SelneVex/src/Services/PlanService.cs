/*
 * Lists, adds and deletes hosting plans. Each call opens and disposes its own context from the
 * injected factory, so no tracked state carries over between calls.
 */
using SelneVex.Data;
using SelneVex.Models;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Services;

public class PlanService : IPlanService
{
    private readonly IDbContextFactory<AppDbContext> _dbf;
    public PlanService(IDbContextFactory<AppDbContext> dbf) { _dbf = dbf; }

    public async Task<List<HostingPlan>> GetPlansAsync()
    { await using var _db = _dbf.CreateDbContext(); return await _db.HostingPlans.AsNoTracking().ToListAsync(); }

    public async Task<HostingPlan> CreatePlanAsync(HostingPlan p)
    { await using var _db = _dbf.CreateDbContext(); _db.HostingPlans.Add(p); await _db.SaveChangesAsync(); return p; }

    public async Task DeletePlanAsync(int id)
    { await using var _db = _dbf.CreateDbContext(); var x = await _db.HostingPlans.FindAsync(id); if (x != null) { _db.HostingPlans.Remove(x); await _db.SaveChangesAsync(); } }
}
