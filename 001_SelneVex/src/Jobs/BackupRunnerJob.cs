/*
 * Runs one backup job on a schedule: it switches to the system context, looks the job up by id,
 * and runs it only when it exists and is enabled.
 */
using SelneVex.Services;

namespace SelneVex.Jobs;

public class BackupRunnerJob
{
    private readonly IBackupService _backup;
    private readonly ICurrentUserService _currentUser;

    public BackupRunnerJob(IBackupService backup, ICurrentUserService currentUser)
    {
        _backup = backup;
        _currentUser = currentUser;
    }

    public async Task RunScheduledAsync(int backupJobId)
    {
        _currentUser.SetSystemContext();
        var jobs = await _backup.GetJobsAsync();
        var job  = jobs.FirstOrDefault(j => j.Id == backupJobId);
        // If the id is not in the list, or the job is disabled, the method returns without running
        // anything. For example, a call with id 7 when no job 7 exists does nothing.
        if (job == null || !job.IsEnabled) return;
        await _backup.RunNowAsync(backupJobId);
    }
}
