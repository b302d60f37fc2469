/*
 * Manages backup jobs, keyed by int, and their run history, keyed by Guid. A job can be started
 * immediately, and all schedules can be resynchronized together.
 */
using SelneVex.Data;
using SelneVex.Models;
using Hangfire;

namespace SelneVex.Services;

public interface IBackupService
{
    Task<List<BackupJob>> GetJobsAsync();
    Task<List<BackupHistory>> GetHistoryAsync();
    Task<BackupJob> CreateJobAsync(BackupJob job);
    Task<BackupJob> UpdateJobAsync(BackupJob job);
    Task DeleteJobAsync(int id);
    Task RunNowAsync(int jobId);
    Task DeleteHistoryAsync(Guid id);
    Task SyncAllSchedulesAsync();
}
