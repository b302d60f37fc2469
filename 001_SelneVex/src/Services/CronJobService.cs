/*
 * Keeps cron job rows in the database in step with one Windows Task Scheduler task per job. Each
 * task lives in the SelneVex folder under the name SelneVex_CronJob_{Id}, so the database Id is
 * the only link between the two and every method rebuilds the task path from it. Creation saves
 * the row first to obtain that Id, then registers the task, turning the five-field cron expression
 * into a single trigger and splitting the command into executable and arguments. Listing,
 * deleting, running and enabling all find the task by that path, and each method opens and
 * disposes its own database context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32.TaskScheduler;
using SelneVex.Data;
using SelneVex.Models;
using Task = System.Threading.Tasks.Task;

namespace SelneVex.Services
{
    public class CronJobService : ICronJobService
    {
        /// <summary>
        /// The trailing backslash lets a task name be appended directly, giving
        /// \SelneVex\SelneVex_CronJob_{id}; deletion trims it to match the folder's own path.
        /// </summary>
        private const string TaskFolder = @"\SelneVex\";

        /// <summary>
        /// A fresh context is created and disposed inside each method, so no tracked state carries
        /// over between calls.
        /// </summary>
        private readonly IDbContextFactory<AppDbContext> _dbf;
        private readonly InputValidationService _validation;
        private readonly IEventLogService _eventLog;
        private readonly ICurrentUserService _currentUser;

        public CronJobService(IDbContextFactory<AppDbContext> dbf, InputValidationService validation,
            IEventLogService eventLog, ICurrentUserService currentUser)
        {
            _dbf = dbf;
            _validation = validation;
            _eventLog = eventLog;
            _currentUser = currentUser;
        }

        public async Task<List<CronJob>> GetJobsAsync()
        {
            await using var _db = _dbf.CreateDbContext();

            // The rows are untracked, so the NextRunAt values filled in below are only returned to
            // the caller and never saved.
            var jobs = await _db.CronJobs.AsNoTracking().ToListAsync();

            // Refresh NextRunAt from Task Scheduler
            foreach (var job in jobs)
            {
                // Each job is looked up on its own, and any failure is ignored, so one broken or
                // missing task leaves that job with its stored NextRunAt without stopping the
                // list.
                try
                {
                    using var ts = new TaskService();
                    var taskPath = TaskFolder + $"SelneVex_CronJob_{job.Id}";
                    var task = ts.GetTask(taskPath);
                    if (task != null)
                    {
                        // Task Scheduler reports DateTime.MinValue when no run is scheduled, which
                        // is shown as null.
                        job.NextRunAt = task.NextRunTime == DateTime.MinValue ? null : task.NextRunTime;
                    }
                }
                catch { }
            }

            return jobs;
        }

        public async Task<CronJob> CreateJobAsync(CronJob job)
        {
            // Validate command to prevent shell injection
            if (!_validation.IsValidCronCommand(job.Command))
            {
                throw new ArgumentException("Command contains invalid characters. Shell metacharacters (; | ` $ () > < &) are not allowed.");
            }

            await using var _db = _dbf.CreateDbContext();

            // A job created with no signed-in user is owned by "system".
            job.OwnerId = _currentUser.UserId ?? "system";
            job.CreatedAt = DateTime.UtcNow;

            _db.CronJobs.Add(job);
            // The row is saved before the task is registered because the task name needs the Id
            // the database assigns.
            await _db.SaveChangesAsync();

            // Register Windows Task Scheduler task
            try
            {
                RegisterWindowsTask(job);
                job.TaskSchedulerPath = TaskFolder + $"SelneVex_CronJob_{job.Id}";
                await _db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // On failure the row stays saved but without a TaskSchedulerPath; the error is
                // logged and the exception is rethrown to the caller.
                await _eventLog.LogAsync(EventSource.Hosting, EventType.Error,
                    $"Failed to create Task Scheduler task for cron job '{job.Name}': {ex.Message}",
                    _currentUser.UserId);
                throw;
            }

            await _eventLog.LogAsync(EventSource.Hosting, EventType.Info,
                $"Cron job created: {job.Name} [{job.CronExpression}]",
                _currentUser.UserId);
            return job;
        }

        public async Task DeleteJobAsync(int id)
        {
            await using var _db = _dbf.CreateDbContext();

            var job = await _db.CronJobs.FirstOrDefaultAsync(x => x.Id == id);
            if (job != null)
            {
                // Remove from Windows Task Scheduler
                try
                {
                    using var ts = new TaskService();
                    // The comparison is against "\SelneVex", the folder path without the trailing
                    // backslash.
                    var folder = ts.RootFolder.SubFolders.FirstOrDefault(
                        f => f.Path.Equals(TaskFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
                    // Passing false means a missing task raises nothing; any other failure is
                    // ignored as well, so the row is removed either way.
                    folder?.DeleteTask($"SelneVex_CronJob_{id}", false);
                }
                catch { }

                _db.CronJobs.Remove(job);
                await _db.SaveChangesAsync();
                await _eventLog.LogAsync(EventSource.Hosting, EventType.Info,
                    "Cron job deleted: " + job.Name,
                    _currentUser.UserId);
            }
        }

        public async Task RunJobAsync(int id)
        {
            await using var _db = _dbf.CreateDbContext();

            var job = await _db.CronJobs.FirstOrDefaultAsync(x => x.Id == id);
            if (job == null) throw new InvalidOperationException($"Cron job {id} not found.");

            var taskPath = TaskFolder + $"SelneVex_CronJob_{id}";

            try
            {
                using var ts = new TaskService();
                // This not-found exception is caught by the handler below, so it is also written
                // to LastStatus and logged before being rethrown.
                var task = ts.GetTask(taskPath)
                    ?? throw new InvalidOperationException($"Windows Task '{taskPath}' not found. Re-create the cron job.");
                task.Run();
                job.LastRunAt = DateTime.UtcNow;
                // "Running" only records that the task was started; this method neither waits for
                // the run nor reads its result.
                job.LastStatus = "Running";
                await _db.SaveChangesAsync();
                await _eventLog.LogAsync(EventSource.Hosting, EventType.Info,
                    "Cron job manually triggered: " + job.Name,
                    _currentUser.UserId);
            }
            catch (Exception ex)
            {
                job.LastStatus = "Error: " + ex.Message;
                await _db.SaveChangesAsync();
                await _eventLog.LogAsync(EventSource.Hosting, EventType.Error,
                    $"Failed to run cron job '{job.Name}': {ex.Message}",
                    _currentUser.UserId);
                throw;
            }
        }

        public async Task SetEnabledAsync(int id, bool enabled)
        {
            await using var _db = _dbf.CreateDbContext();

            var job = await _db.CronJobs.FirstOrDefaultAsync(x => x.Id == id)
                ?? throw new InvalidOperationException($"Cron job {id} not found.");
            job.IsEnabled = enabled;
            await _db.SaveChangesAsync();

            // The row changes even when the task cannot be reached; the failure is only logged.
            try
            {
                using var ts = new TaskService();
                var task = ts.GetTask(TaskFolder + $"SelneVex_CronJob_{id}");
                // A missing task is skipped without a warning; only exceptions are logged.
                if (task != null) task.Enabled = enabled;
            }
            catch (Exception ex)
            {
                await _eventLog.LogAsync(EventSource.Hosting, EventType.Warning,
                    $"Could not update Task Scheduler task for cron job '{job.Name}': {ex.Message}",
                    _currentUser.UserId);
            }

            await _eventLog.LogAsync(EventSource.Hosting, EventType.Info,
                $"Cron job {(enabled ? "enabled" : "disabled")}: {job.Name}",
                _currentUser.UserId);
        }

        private void RegisterWindowsTask(CronJob job)
        {
            using var ts = new TaskService();

            // Get or create SelneVex folder
            Microsoft.Win32.TaskScheduler.TaskFolder? solrovexFolder = null;
            try
            {
                // The indexer throws when the folder does not exist, and that exception is the
                // signal to create it.
                solrovexFolder = ts.RootFolder.SubFolders["SelneVex"];
            }
            catch
            {
                solrovexFolder = ts.RootFolder.CreateFolder("SelneVex");
            }

            var taskDef = ts.NewTask();
            taskDef.RegistrationInfo.Description = "SelneVex cron job: " + job.Name;
            // The task starts out enabled or disabled to match the job; SetEnabledAsync changes
            // both later.
            taskDef.Settings.Enabled = job.IsEnabled;
            taskDef.Settings.Hidden = true;
            taskDef.Settings.RunOnlyIfNetworkAvailable = false;

            // Parse cron expression and create appropriate trigger
            var trigger = BuildTrigger(job.CronExpression);
            taskDef.Triggers.Add(trigger);

            // Parse the command string into executable + arguments
            ParseCommand(job.Command, out var exe, out var args);
            taskDef.Actions.Add(new ExecAction(exe, args));

            // CreateOrUpdate replaces any task already registered under the same name; the task
            // uses the S4U logon type and is given no user name or password.
            solrovexFolder.RegisterTaskDefinition(
                $"SelneVex_CronJob_{job.Id}",
                taskDef,
                TaskCreation.CreateOrUpdate,
                null,
                null,
                TaskLogonType.S4U);
        }

        private static Trigger BuildTrigger(string cronExpression)
        {
            var parts = cronExpression.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // With fewer than five fields the task runs daily at 01:00; fields after the fifth are
            // ignored.
            if (parts.Length < 5)
            {
                return new DailyTrigger(1) { StartBoundary = DateTime.Now.Date.AddHours(1) };
            }

            var minute = parts[0];
            var hour = parts[1];
            var dayOfMonth = parts[2];
            var month = parts[3];
            var dayOfWeek = parts[4];

            // Every minute
            if (minute == "*" && hour == "*" && dayOfMonth == "*" && month == "*" && dayOfWeek == "*")
            {
                // A zero repetition duration makes the one-minute repetition continue with no end.
                return new TimeTrigger
                {
                    StartBoundary = DateTime.Now.Date,
                    Repetition = new RepetitionPattern(TimeSpan.FromMinutes(1), TimeSpan.Zero, false)
                };
            }

            // Daily at specific time: MM HH * * *
            if (dayOfMonth == "*" && month == "*" && dayOfWeek == "*" &&
                int.TryParse(hour, out int h) && int.TryParse(minute, out int m))
            {
                // For example, "30 2 * * *" gives h = 2 and m = 30, so the task starts today at
                // 02:30 and repeats every day.
                return new DailyTrigger(1)
                {
                    StartBoundary = DateTime.Now.Date.AddHours(h).AddMinutes(m)
                };
            }

            // Weekly: MM HH * * DOW
            if (dayOfMonth == "*" && month == "*" && dayOfWeek != "*" &&
                int.TryParse(hour, out int wh) && int.TryParse(minute, out int wm))
            {
                var days = DaysOfTheWeek.AllDays;
                // A single number from 0 to 7 selects one day, with both 0 and 7 meaning Sunday,
                // and any other number selects every day; lists and ranges go to ParseDaysOfWeek.
                if (int.TryParse(dayOfWeek, out int dow))
                {
                    days = dow switch
                    {
                        0 => DaysOfTheWeek.Sunday,
                        1 => DaysOfTheWeek.Monday,
                        2 => DaysOfTheWeek.Tuesday,
                        3 => DaysOfTheWeek.Wednesday,
                        4 => DaysOfTheWeek.Thursday,
                        5 => DaysOfTheWeek.Friday,
                        6 => DaysOfTheWeek.Saturday,
                        7 => DaysOfTheWeek.Sunday,
                        _ => DaysOfTheWeek.AllDays,
                    };
                }
                else
                {
                    // For example, "30 2 * * 1-5" reaches this line and runs at 02:30 on Monday
                    // through Friday.
                    days = ParseDaysOfWeek(dayOfWeek);
                }
                return new WeeklyTrigger(days, 1)
                {
                    StartBoundary = DateTime.Now.Date.AddHours(wh).AddMinutes(wm)
                };
            }

            // Hourly: MM * * * *
            if (hour == "*" && dayOfMonth == "*" && month == "*" && dayOfWeek == "*" &&
                int.TryParse(minute, out int hm))
            {
                // This is reached only when the hour is "*", because a numeric hour is already
                // matched by the daily case. For example, "15 * * * *" starts today at 00:15 and
                // then repeats every hour.
                return new TimeTrigger
                {
                    StartBoundary = DateTime.Now.Date.AddMinutes(hm),
                    Repetition = new RepetitionPattern(TimeSpan.FromHours(1), TimeSpan.Zero, false)
                };
            }

            // Monthly: MM HH DOM MON *
            if (dayOfWeek == "*" && int.TryParse(dayOfMonth, out int dom) && dom >= 1 && dom <= 31 &&
                int.TryParse(hour, out int mh) && int.TryParse(minute, out int mm) &&
                (month == "*" || (int.TryParse(month, out int mon) && mon >= 1 && mon <= 12)))
            {
                // Month flags are one bit each, starting with January at bit 0, so month 6 becomes
                // 1 << 5, which is June; "*" selects all twelve months.
                var months = month == "*" ? MonthsOfTheYear.AllMonths : (MonthsOfTheYear)(1 << (int.Parse(month) - 1));
                return new MonthlyTrigger(dom, months)
                {
                    StartBoundary = DateTime.Now.Date.AddHours(mh).AddMinutes(mm)
                };
            }

            // Fallback: daily at midnight
            return new DailyTrigger(1) { StartBoundary = DateTime.Now.Date };
        }

        /// <summary>
        /// Takes a comma-separated list of days or ranges, for example "1-3,5", which gives Monday,
        /// Tuesday, Wednesday and Friday. Any part that is not a number returns every day, as does
        /// a value below 0 or above 7.
        /// </summary>
        private static DaysOfTheWeek ParseDaysOfWeek(string field)
        {
            DaysOfTheWeek days = 0;
            foreach (var item in field.Split(','))
            {
                var range = item.Split('-');
                if (!int.TryParse(range[0], out int from)) return DaysOfTheWeek.AllDays;
                int to = from;
                if (range.Length > 1 && !int.TryParse(range[1], out to)) return DaysOfTheWeek.AllDays;
                if (from < 0 || to > 7) return DaysOfTheWeek.AllDays;
                for (int d = from; d <= to; d++)
                {
                    // The day flags are one bit each, starting with Sunday at bit 0; d % 7 maps 7
                    // onto Sunday's bit.
                    days |= (DaysOfTheWeek)(1 << (d % 7));
                }
            }
            // An empty result, for example from a reversed range such as "5-1", is widened to
            // every day.
            return days == 0 ? DaysOfTheWeek.AllDays : days;
        }

        /// <summary>
        /// A leading double quote marks an executable path that may contain spaces, for example
        /// "C:\Program Files\x.exe" -a, which gives that path and the argument -a. Otherwise the
        /// command is split at the first space. Empty arguments always come back as null.
        /// </summary>
        private static void ParseCommand(string command, out string exe, out string args)
        {
            command = command.Trim();
            if (command.StartsWith('"'))
            {
                var closeQuote = command.IndexOf('"', 1);
                // If the opening quote is never closed, the command falls through to the space
                // split with the quote character still part of the executable.
                if (closeQuote > 0)
                {
                    exe = command[1..closeQuote];
                    args = command[(closeQuote + 1)..].Trim();
                    if (string.IsNullOrEmpty(args)) args = null;
                    return;
                }
            }

            // A command with no space becomes the executable alone.
            var space = command.IndexOf(' ');
            if (space < 0)
            {
                exe = command;
                args = null;
            }
            else
            {
                exe = command[..space];
                args = command[(space + 1)..].Trim();
                if (string.IsNullOrEmpty(args)) args = null;
            }
        }
    }
}
