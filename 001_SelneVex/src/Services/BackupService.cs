/*
 * Runs and manages backup jobs: it stores job definitions and their run history through Entity
 * Framework, keeps one Hangfire recurring job per panel job, and on each run writes archives of
 * directories or database exports into a checked local destination. A run reads the job's JSON
 * target list and handles each target in order. FILES targets must resolve inside the owner's
 * domain document roots or configured extra roots, and database targets must match a
 * HostedDatabases row owned by the job owner or their reseller. The file from the last target may
 * then be sent over FTP. Every run leaves a history row marked Running, then Success or Failed.
 */
using System.IO.Compression;
using System.Security;
using System.Text.Json;
using System.Text.RegularExpressions;
using FluentFTP;
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

public class BackupService : IBackupService
{
    private readonly AppDbContext _db;
    private readonly IEventLogService _eventLog;
    private readonly EncryptionService _encryption;
    private readonly InputValidationService _validation;
    private readonly PathTraversalGuard _pathGuard;
    private readonly IConfiguration _config;
    private readonly IDbTransferService _dbTransfer;

    public BackupService(AppDbContext db, IEventLogService eventLog, EncryptionService encryption, InputValidationService validation, PathTraversalGuard pathGuard, IConfiguration config, IDbTransferService dbTransfer)
    {
        _db = db;
        _eventLog = eventLog;
        _encryption = encryption;
        _validation = validation;
        _pathGuard = pathGuard;
        _config = config;
        _dbTransfer = dbTransfer;
    }

    /// <summary>
    /// Throws SecurityException unless a HostedDatabases row matches engine, instance and name
    /// exactly and the job owner is that row's owner or reseller; a blocked attempt is written to
    /// the event log before the throw.
    /// </summary>
    private async Task AssertOwnedDatabaseAsync(BackupJob job, string engine, string instanceId, string dbName)
    {
        var owned = await _db.HostedDatabases.AnyAsync(h =>
            h.Engine == engine && h.InstanceId == instanceId && h.DbName == dbName &&
            (h.OwnerId == job.OwnerId || h.ResellerId == job.OwnerId));
        if (!owned)
        {
            await _eventLog.LogAsync(EventSource.Backup, EventType.Warning,
                $"Blocked {engine} backup of database '{dbName}' not owned by job owner {job.OwnerId} (job '{job.Name}').",
                job.OwnerId);
            throw new SecurityException($"Database '{dbName}' is not one you are allowed to back up.");
        }
    }

    /// <summary>
    /// Returns the full resolved path that the guard produces, never the raw requested path, so
    /// later directory checks and zipping act on the resolved location.
    /// </summary>
    private async Task<string> ResolveAllowedFilesSourceAsync(BackupJob job, string requestedPath)
    {
        if (string.IsNullOrWhiteSpace(requestedPath))
            throw new SecurityException("Backup source path cannot be empty.");

        // The paths a job owner is allowed to back up, regardless of what the job
        // config says: their own web roots plus any configured extra source roots.
        var allowedRoots = new List<string>();
        // Empty document roots are filtered out so that a domain without a root does not add "" to
        // the allowed list.
        var domainRoots = await _db.Domains
            .Where(d => (d.OwnerId == job.OwnerId || d.ResellerId == job.OwnerId) && d.DocumentRoot != "")
            .Select(d => d.DocumentRoot)
            .ToListAsync();
        allowedRoots.AddRange(domainRoots);
        // A missing config section gives an empty array, so in that case only the owner's domain
        // roots are allowed.
        var extra = _config.GetSection("Backup:AllowedSourceRoots").Get<string[]>() ?? Array.Empty<string>();
        allowedRoots.AddRange(extra);

        // A path that falls under none of the roots is logged and then rejected with
        // SecurityException.
        if (_pathGuard.TryResolveWithinAny(allowedRoots, requestedPath, out var resolved))
            return resolved;

        await _eventLog.LogAsync(EventSource.Backup, EventType.Warning,
            $"Blocked FILES backup from disallowed source path '{requestedPath}' (job '{job.Name}', owner {job.OwnerId}).",
            job.OwnerId);
        throw new SecurityException($"Backup source path '{requestedPath}' is not within a location you are allowed to back up.");
    }

    /// <summary>
    /// Returns every job with no owner filter, in the order the database yields them.
    /// </summary>
    public async Task<List<BackupJob>> GetJobsAsync() =>
        await _db.BackupJobs.ToListAsync();

    /// <summary>
    /// Re-registers the Hangfire recurring job for every panel job.
    /// </summary>
    public async Task SyncAllSchedulesAsync()
    {
        // Each job is synced in turn, so a disabled or unscheduled job has its recurring entry
        // removed rather than left behind.
        var jobs = await _db.BackupJobs.ToListAsync();
        foreach (var job in jobs)
            await SyncScheduleAsync(job);
    }

    /// <summary>
    /// Returns only the 50 most recently started runs, newest first.
    /// </summary>
    public async Task<List<BackupHistory>> GetHistoryAsync() =>
        await _db.BackupHistories.OrderByDescending(h => h.StartedAt).Take(50).ToListAsync();

    /// <summary>
    /// Shared by sync and delete so both address the same recurring entry, for example
    /// "backup-job-7" for job 7.
    /// </summary>
    private static string ScheduleId(int jobId) => $"backup-job-{jobId}";

    /// <summary>
    /// Keeps the Hangfire recurring job in sync with the panel job's own
    /// schedule: enabled jobs with a valid cron schedule run at that rate,
    /// everything else is removed. Cron times are evaluated in the server's
    /// local time zone, not UTC — "every day at 2 AM" means the server's
    /// own 2 AM.
    /// </summary>
    private async Task SyncScheduleAsync(BackupJob job)
    {
        var id = ScheduleId(job.Id);

        // Disabled jobs and blank schedules both remove the recurring entry; removing one that
        // does not exist is harmless.
        if (!job.IsEnabled || string.IsNullOrWhiteSpace(job.Schedule))
        {
            Hangfire.RecurringJob.RemoveIfExists(id);
            return;
        }

        try
        {
            // The registered call passes only the job id, so a scheduled run picks up whatever the
            // job row holds at fire time.
            var options = new Hangfire.RecurringJobOptions { TimeZone = TimeZoneInfo.Local };
            Hangfire.RecurringJob.AddOrUpdate<Jobs.BackupRunnerJob>(
                id, r => r.RunScheduledAsync(job.Id), job.Schedule!, options);
        }
        catch (Exception ex)
        {
            // A bad schedule expression must not fail the save itself — the job
            // row is already persisted and RunNowAsync still works on demand.
            Hangfire.RecurringJob.RemoveIfExists(id);
            await _eventLog.LogAsync(EventSource.Backup, EventType.Warning,
                $"Backup job '{job.Name}' has an invalid schedule '{job.Schedule}' — it will not run " +
                $"automatically until fixed: {ex.Message}", job.OwnerId);
        }
    }

    public async Task<BackupJob> CreateJobAsync(BackupJob job)
    {
        // The job is saved before the schedule sync because the schedule id is built from the
        // database-assigned Id.
        _db.BackupJobs.Add(job);
        await _db.SaveChangesAsync();
        await SyncScheduleAsync(job);
        await _eventLog.LogAsync(EventSource.Backup, EventType.Info, "Backup job created: " + job.Name);
        return job;
    }

    public async Task<BackupJob> UpdateJobAsync(BackupJob job)
    {
        // Only the fields assigned below are copied from the incoming object; any other column
        // keeps its stored value.
        var existing = await _db.BackupJobs.FirstOrDefaultAsync(x => x.Id == job.Id)
            ?? throw new InvalidOperationException($"Backup job {job.Id} not found.");

        existing.Name = job.Name;
        existing.DomainId = job.DomainId;
        existing.Schedule = job.Schedule;
        existing.Targets = job.Targets;
        existing.DestinationType = job.DestinationType;
        existing.Destination = job.Destination;
        existing.IsEnabled = job.IsEnabled;

        await _db.SaveChangesAsync();
        // Syncing after the save means a changed schedule or enable flag takes effect for the next
        // scheduled run.
        await SyncScheduleAsync(existing);
        await _eventLog.LogAsync(EventSource.Backup, EventType.Info, "Backup job updated: " + existing.Name);
        return existing;
    }

    public async Task DeleteJobAsync(int id)
    {
        var j = await _db.BackupJobs.FirstOrDefaultAsync(x => x.Id == id);
        // Deleting an unknown id does nothing and logs nothing.
        if (j == null) return;
        _db.BackupJobs.Remove(j);
        await _db.SaveChangesAsync();
        // The recurring entry is removed after the row is gone, so no later scheduled run remains
        // for this id.
        Hangfire.RecurringJob.RemoveIfExists(ScheduleId(id));
        await _eventLog.LogAsync(EventSource.Backup, EventType.Info, "Backup job deleted: " + j.Name);
    }

    public async Task DeleteHistoryAsync(Guid id)
    {
        var h = await _db.BackupHistories.FirstOrDefaultAsync(x => x.Id == id);
        if (h == null) return;

        // Remove the local archive too, so it is not left orphaned on disk
        // once its history row is gone.
        if (!string.IsNullOrEmpty(h.FilePath) && File.Exists(h.FilePath))
        {
            // A failure to delete the file is only logged, and the history row is still removed
            // below.
            try { File.Delete(h.FilePath); }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Backup, EventType.Warning,
                    $"Could not delete backup file '{h.FilePath}' for history {id}: {ex.Message}");
            }
        }

        _db.BackupHistories.Remove(h);
        await _db.SaveChangesAsync();
        await _eventLog.LogAsync(EventSource.Backup, EventType.Info,
            $"Backup history entry deleted (job {h.BackupJobId}, started {h.StartedAt:u}).");
    }

    /// <summary>
    /// Runs synchronously for the caller; on failure the history row is marked Failed and the
    /// original exception is rethrown to the caller.
    /// </summary>
    public async Task RunNowAsync(int jobId)
    {
        var job = await _db.BackupJobs.FirstOrDefaultAsync(x => x.Id == jobId)
            ?? throw new InvalidOperationException($"Backup job {jobId} not found.");

        var history = new BackupHistory
        {
            BackupJobId = jobId,
            StartedAt = DateTime.UtcNow,
            Status = "Running"
        };
        _db.BackupHistories.Add(history);
        // The Running row is saved before any work starts, so a run that is still in progress
        // appears in the history.
        await _db.SaveChangesAsync();

        try
        {
            // Destination directory — must lie inside one of the configured backup
            // roots. Both the FILES-archive and the DB-dump branches below write into
            // this directory, so enforcing here covers both.
            var allowedDestinationRoots = _config.GetSection("Backup:AllowedDestinationRoots").Get<string[]>()
                ?? new[] { @"C:\selnevex.com\data\backups" };
            string destDir;
            if (job.DestinationType.Equals("Ftp", StringComparison.OrdinalIgnoreCase))
            {
                // For FTP destinations the local archive is staged in the first backup root.
                destDir = Path.GetFullPath(allowedDestinationRoots.FirstOrDefault() ?? @"C:\selnevex.com\data\backups");
            }
            else
            {
                var destFull = Path.GetFullPath(job.Destination);
                var allowed = allowedDestinationRoots.Any(root =>
                {
                    try
                    {
                        // Trimming trailing separators lets a root configured as "C:\backups\"
                        // match just as "C:\backups" does.
                        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        // Requiring a separator after the root blocks sibling names: with root
                        // C:\backups, C:\backups\daily passes but C:\backups-old fails.
                        return destFull.Equals(rootFull, StringComparison.OrdinalIgnoreCase)
                            || destFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                    }
                    catch { return false; }
                });
                if (!allowed)
                    throw new SecurityException($"Destination '{job.Destination}' is not in the allowed backup roots.");
                destDir = destFull;
            }

            // A JSON literal null yields an empty list, so the run completes as Success with size
            // 0 and no file.
            var targets = JsonSerializer.Deserialize<List<BackupTarget>>(job.Targets) ?? new List<BackupTarget>();
            string? lastFile = null;
            long totalSize = 0;
            var targetIndex = 0;

            foreach (var target in targets)
            {
                // The timestamp has one-second resolution and is recomputed per target, so the
                // target's position in the list is appended to keep each file name distinct.
                var ts = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + targetIndex++;
                // Each character that is not a word character or hyphen becomes an underscore, so
                // "Daily Site!" gives "Daily_Site_".
                var safeName = Regex.Replace(job.Name, @"[^\w\-]", "_");

                switch (target.Type.ToUpperInvariant())
                {
                    case "FILES":
                        // Resolution runs per target, so one disallowed path fails the whole run
                        // even after earlier targets have written their files.
                        var sourcePath = await ResolveAllowedFilesSourceAsync(job, target.Path);
                        if (!Directory.Exists(sourcePath))
                            throw new DirectoryNotFoundException($"Backup source directory not found: {target.Path}");

                        var archiveName = $"{safeName}_{ts}.zip";
                        Directory.CreateDirectory(destDir);
                        var archivePath = Path.Combine(destDir, archiveName);

                        // With includeBaseDirectory false, the archive holds the directory's
                        // contents without a wrapping folder.
                        ZipFile.CreateFromDirectory(sourcePath, archivePath, CompressionLevel.Optimal, false);
                        lastFile = archivePath;
                        totalSize += new FileInfo(archivePath).Length;
                        break;

                    case "MYSQL":
                    case "MSSQL":
                    case "POSTGRESQL":
                    case "MONGODB":
                        if (target.DatabaseName == null)
                            throw new InvalidOperationException($"DatabaseName required for {target.Type} backup.");
                        // Validate the database name before it reaches the exporter.
                        var dbName = target.DatabaseName;
                        if (!_validation.IsValidDatabaseName(dbName))
                            throw new ArgumentException($"Invalid database name: {dbName}");

                        // The engine strings here must match the Engine values stored in
                        // HostedDatabases, or the ownership check below never passes.
                        var (engine, defaultInstance, extension) = target.Type.ToUpperInvariant() switch
                        {
                            "MYSQL" => ("MySQL", "mysql_default", ".sql"),
                            "MSSQL" => ("MsSql", "mssql_default", ".bak"),
                            "POSTGRESQL" => ("PostgreSQL", "postgresql_default", ".sql"),
                            "MONGODB" => ("MongoDB", "mongodb_default", ".json"),
                            _ => throw new NotSupportedException($"Unknown backup target type: {target.Type}")
                        };
                        // A blank InstanceId falls back to the engine's default instance, and that
                        // same id is then used for both the ownership check and the export.
                        var instanceId = !string.IsNullOrWhiteSpace(target.InstanceId)
                            ? target.InstanceId! : defaultInstance;

                        // Scope the backup to a database the job owner actually owns in
                        // HostedDatabases — not just any name that passes validation, so a
                        // job owner can't export another hosting account's database.
                        await AssertOwnedDatabaseAsync(job, engine, instanceId, dbName);

                        Directory.CreateDirectory(destDir);
                        // The export writes to a file of its own choosing, which is then moved
                        // into the destination under the job's naming scheme.
                        var exportResult = await _dbTransfer.ExportAsync(engine, instanceId, dbName);
                        try
                        {
                            var dbArchiveName = $"{safeName}_{ts}{extension}";
                            // The guard resolves the final name inside destDir instead of a plain
                            // Combine.
                            var dbArchivePath = _pathGuard.SafeResolvePath(destDir, dbArchiveName);
                            // overwrite: true replaces an existing file of the same name instead
                            // of failing the run.
                            File.Move(exportResult.FilePath, dbArchivePath, overwrite: true);
                            lastFile = dbArchivePath;
                            totalSize += new FileInfo(dbArchivePath).Length;
                        }
                        finally
                        {
                            // After a successful move the source no longer exists; if the move
                            // failed, the exported file is removed here.
                            if (File.Exists(exportResult.FilePath))
                            {
                                try { File.Delete(exportResult.FilePath); } catch { /* best effort */ }
                            }
                        }
                        break;

                    default:
                        throw new NotSupportedException($"Unknown backup target type: {target.Type}");
                }
            }

            // lastFile holds the file from the most recently processed target, and that single
            // file is what gets uploaded to the remote root.
            if (job.DestinationType.Equals("Ftp", StringComparison.OrdinalIgnoreCase)
                && lastFile != null && !string.IsNullOrEmpty(job.FtpHost))
            {
                // With no stored password, an empty string is sent.
                var ftpPassword = _encryption.DecryptNullable(job.FtpPasswordEncrypted) ?? string.Empty;
                // An explicit FtpPort always wins; otherwise 990 with SSL and 21 without. With an
                // explicit port the encryption mode is Explicit, which negotiates TLS on the control
                // connection after connect; the default 990 uses Implicit TLS.
                var ftpPort = job.FtpPort ?? (job.FtpUseSsl ? 990 : 21);
                // Without a username the client logs in as "anonymous".
                var ftp = new AsyncFtpClient(job.FtpHost, job.FtpUsername ?? "anonymous", ftpPassword, ftpPort);
                if (job.FtpUseSsl)
                    ftp.Config.EncryptionMode = job.FtpPort == null ? FtpEncryptionMode.Implicit : FtpEncryptionMode.Explicit;
                await ftp.Connect();
                try
                {
                    // The upload goes to the server's root directory under the local file name,
                    // replacing any remote file with the same name.
                    await ftp.UploadFile(lastFile, "/" + Path.GetFileName(lastFile), FtpRemoteExists.Overwrite, createRemoteDir: false);
                }
                finally
                {
                    // The connection is closed either way; an upload failure still
                    // marks the history row Failed below.
                    await ftp.Disconnect();
                }
            }

            // FilePath records the local path of the last file, which DeleteHistoryAsync later
            // removes from disk.
            history.CompletedAt = DateTime.UtcNow;
            history.SizeBytes = totalSize;
            history.Status = "Success";
            history.FilePath = lastFile;
            await _db.SaveChangesAsync();

            // Integer division rounds down to whole megabytes: 5,000,000 bytes gives 4,882 KB and
            // then 4 MB.
            await _eventLog.LogAsync(EventSource.Backup, EventType.Info,
                $"Backup job '{job.Name}' completed successfully. Size: {totalSize / 1024 / 1024} MB");
        }
        catch (Exception ex)
        {
            // This handler also catches exceptions from the success path's own save, so the row is
            // then marked Failed.
            history.CompletedAt = DateTime.UtcNow;
            history.Status = "Failed";
            history.ErrorMessage = ex.Message;
            await _db.SaveChangesAsync();

            await _eventLog.LogAsync(EventSource.Backup, EventType.Error,
                $"Backup job '{job.Name}' failed: {ex.Message}");
            // Rethrowing after recording the failure lets a caller such as the Hangfire runner see
            // the error as well.
            throw;
        }
    }
}
