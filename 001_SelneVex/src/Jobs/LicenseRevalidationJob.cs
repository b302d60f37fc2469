/*
 * Re-checks the license on a schedule and writes an error to the event log when validation fails.
 * Success is not logged.
 */
using SelneVex.Services;
using SelneVex.Models;

namespace SelneVex.Jobs;

public class LicenseRevalidationJob
{
    private readonly ILicenseService   _license;
    private readonly IEventLogService  _eventLog;

    public LicenseRevalidationJob(ILicenseService license, IEventLogService eventLog)
    {
        _license  = license;
        _eventLog = eventLog;
    }

    public async Task ExecuteAsync()
    {
        bool result = await _license.ValidateAsync();
        // A false result is only logged here. Whether the license state changes depends on what
        // ValidateAsync itself does.
        if (!result)
        {
            await _eventLog.LogAsync(
                EventSource.License, EventType.Error,
                "License validation failed during scheduled revalidation.");
        }
    }
}
