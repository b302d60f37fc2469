/*
 * Lists, creates and deletes hosting plans, deleting each by integer id.
 */
using Microsoft.Web.Administration;
using SelneVex.Models;
using SelneVex.Data;
using System.IO.Compression;

namespace SelneVex.Services;

public interface IPlanService
{
    Task<List<SelneVex.Models.HostingPlan>> GetPlansAsync();
    Task<SelneVex.Models.HostingPlan> CreatePlanAsync(SelneVex.Models.HostingPlan plan);
    Task DeletePlanAsync(int id);
}
