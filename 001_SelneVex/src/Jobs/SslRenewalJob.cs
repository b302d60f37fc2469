/*
 * Renews expiring certificates through the SSL service, handing it the ACME service to use, then
 * logs completion; if renewal throws, no completion entry is written.
 */
using SelneVex.Services;
using SelneVex.Models;

namespace SelneVex.Jobs;

public class SslRenewalJob
{
    private readonly ISslService _ssl;
    private readonly IAcmeService _acme;
    private readonly IEventLogService _eventLog;

    public SslRenewalJob(ISslService ssl, IAcmeService acme, IEventLogService eventLog)
    {
        _ssl = ssl;
        _acme = acme;
        _eventLog = eventLog;
    }

    public async Task ExecuteAsync()
    {
        await _ssl.RenewExpiringCertsAsync(_acme);
        await _eventLog.LogAsync(EventSource.SSL, EventType.Info, "SSL renewal job completed.");
    }
}
