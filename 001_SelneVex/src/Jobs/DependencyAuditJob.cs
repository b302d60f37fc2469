/*
 * Audits NuGet packages for known vulnerabilities by running `dotnet list package --vulnerable
 * --include-transitive` on the panel's project file. If the command fails, it logs an error and
 * sends an alert. If the output mentions Critical or High, it logs an error and sends the full
 * output as an alert. Otherwise it logs an info entry. Any exception is only logged as a warning.
 */
using System.Diagnostics;
using SelneVex.Services;
using SelneVex.Models;

namespace SelneVex.Jobs;

public class DependencyAuditJob
{
    private readonly IEventLogService      _eventLog;
    private readonly INotificationService  _notifications;

    public DependencyAuditJob(IEventLogService eventLog, INotificationService notifications)
    {
        _eventLog     = eventLog;
        _notifications = notifications;
    }

    public async Task ExecuteAsync()
    {
        try
        {
            // ArgumentList passes each argument separately, so the path is not split on spaces.
            // Redirecting both streams without shell execution lets the job capture the text.
            var psi = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { "list", "C:\\selnevex.com\\SelneVex\\SelneVex.csproj", "package", "--vulnerable", "--include-transitive" },
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false
            };

            using var proc = Process.Start(psi)!;
            // Both streams are read at the same time, before waiting for exit. If the child filled
            // one pipe buffer while nobody read it, it could block and never exit.
            var stdOutTask = proc.StandardOutput.ReadToEndAsync();
            var stdErrTask = proc.StandardError.ReadToEndAsync();
            await Task.WhenAll(stdOutTask, stdErrTask);
            await proc.WaitForExitAsync();

            // A non-zero exit code means the audit did not run. The error goes to both the event
            // log and an alert, and the method returns before any vulnerability check.
            if (proc.ExitCode != 0)
            {
                string error = stdErrTask.Result;
                await _eventLog.LogAsync(
                    EventSource.DependencyAudit, EventType.Error,
                    $"Dependency audit failed (exit code {proc.ExitCode}):\n" + error,
                    null);

                await _notifications.SendAlertAsync(
                    "SelneVex Dependency Audit",
                    $"Dependency audit failed (exit code {proc.ExitCode}):\n" + error);
                return;
            }

            string output = stdOutTask.Result;

            // A plain substring test: any occurrence of "Critical" or "High" in the output counts.
            bool hasCriticalOrHigh = output.Contains("Critical") || output.Contains("High");

            if (hasCriticalOrHigh)
            {
                await _eventLog.LogAsync(
                    EventSource.DependencyAudit, EventType.Error,
                    "CRITICAL/HIGH vulnerabilities found:\n" + output,
                    null);

                await _notifications.SendAlertAsync(
                    "SelneVex Dependency Audit",
                    "Critical or High vulnerabilities detected:\n" + output);
            }
            else
            {
                await _eventLog.LogAsync(
                    EventSource.DependencyAudit, EventType.Info,
                    "Dependency audit completed — no Critical/High vulnerabilities.");
            }
        }
        catch (Exception ex)
        {
            await _eventLog.LogAsync(
                EventSource.DependencyAudit, EventType.Warning,
                $"Dependency audit failed: {ex.Message}");
        }
    }
}
