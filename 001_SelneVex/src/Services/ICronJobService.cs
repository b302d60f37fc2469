/*
 * Declares the operations on scheduled jobs: listing, creating, deleting, enabling or disabling,
 * and running one on demand, each addressed by integer id.
 */
using SelneVex.Models;
using SelneVex.Data;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Services;

public interface ICronJobService
{
    Task<List<CronJob>> GetJobsAsync();
    Task<CronJob> CreateJobAsync(CronJob job);
    Task DeleteJobAsync(int id);
    Task RunJobAsync(int id);
    Task SetEnabledAsync(int id, bool enabled);
}
