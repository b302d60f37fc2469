/*
 * Renews expiring mail certificates by handing the ACME service to the mail SSL service, then logs
 * that the job finished.
 */
using SelneVex.Services;
using SelneVex.Models;

namespace SelneVex.Jobs;

public class MailSslRenewalJob
{
    private readonly IMailSslService _mailSsl;
    private readonly IAcmeService    _acme;
    private readonly IEventLogService _eventLog;

    public MailSslRenewalJob(IMailSslService mailSsl, IAcmeService acme, IEventLogService eventLog)
    {
        _mailSsl  = mailSsl;
        _acme     = acme;
        _eventLog = eventLog;
    }

    public async Task ExecuteAsync()
    {
        await _mailSsl.RenewExpiringMailCertsAsync(_acme);
        // This entry is written only after the renewal call returns. If that call throws, no
        // completion entry is logged.
        await _eventLog.LogAsync(EventSource.SSL, EventType.Info, "Mail SSL renewal job completed.");
    }
}
