/*
 * Sends alerts to every enabled notification channel, by email through MailKit or as a signed JSON
 * webhook POST, and records each delivery attempt as a notification log row. SendAlertAsync is the
 * single entry point: the health checks and the daily summary all pass through it, so they all
 * share its cooldown-based deduplication. Deduplication reads the same NotificationLogs table that
 * SendToChannelAsync writes. Each public method creates and disposes its own database context from
 * the factory. Channel secrets are stored encrypted and decrypted only at send time.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using MailKit.Net.Smtp;
using MimeKit;
using Microsoft.Extensions.Configuration;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

public class NotificationService : INotificationService
{
    /// <summary>
    /// Contexts come from this factory one per call, so no context outlives a single operation.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbf;
    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;
    private readonly EncryptionService _encryption;
    private readonly InputValidationService _validation;
    private readonly IConfiguration _config;
    private readonly IHttpClientFactory _httpFactory;

    public NotificationService(IDbContextFactory<AppDbContext> dbf, IEventLogService eventLog,
        ICurrentUserService currentUser, EncryptionService encryption,
        InputValidationService validation, IConfiguration config, IHttpClientFactory httpFactory)
    {
        _dbf = dbf;
        _eventLog = eventLog;
        _currentUser = currentUser;
        _encryption = encryption;
        _validation = validation;
        _config = config;
        _httpFactory = httpFactory;
    }

    public async Task SendAlertAsync(string subject, string message)
    {
        await using var _db = _dbf.CreateDbContext();

        // Deduplication: skip if already sent within cooldown window
        var cooldownMinutes = _config.GetValue<int>("Notifications:AlertCooldownMinutes", 60);
        // With the default of 60, only log rows newer than one hour before now can suppress this
        // alert.
        var cutoff = DateTime.UtcNow.AddMinutes(-cooldownMinutes);
        // Log rows are stored as "[subject] message", so a row from an earlier send of the same
        // subject matches, whether it succeeded or failed. Rows are written only per channel
        // attempt, so with no enabled channels nothing is recorded and nothing is ever suppressed.
        var alreadySent = await _db.NotificationLogs
            .OrderByDescending(l => l.SentAt)
            .FirstOrDefaultAsync(l => l.Message != null && l.Message.Contains(subject) && l.SentAt > cutoff);
        if (alreadySent != null) return;

        // Channels are sent to one after another; SendToChannelAsync catches each channel's
        // failure, so later channels still run.
        var channels = await _db.NotificationChannels.Where(c => c.IsEnabled).ToListAsync();
        foreach (var ch in channels)
            await SendToChannelAsync(_db, ch, subject, message);

        // The event log entry is written only when the alert was not suppressed.
        await _eventLog.LogAsync(EventSource.Notifications, EventType.Warning, $"ALERT [{subject}]: {message}",
            _currentUser.UserId, null);
    }

    /// <summary>
    /// Runs four checks in a fixed order: certificates, configured Windows services, IIS app pools,
    /// then disk-usage rules. Every alert goes through SendAlertAsync, so rerunning within the
    /// cooldown does not resend the same subject.
    /// </summary>
    public async Task CheckAndSendAlertsAsync()
    {
        await using var _db = _dbf.CreateDbContext();

        // SSL cert expiry alerts
        var certs = await _db.SslCertificates.ToListAsync();
        foreach (var cert in certs)
        {
            var days = cert.DaysRemaining;
            // Seven or fewer days, including zero and negative values, is critical; 8 to 30 is a
            // warning; above 30 sends nothing. The two subjects differ, so an earlier warning does
            // not suppress a later critical alert.
            if (days <= 7)
                await SendAlertAsync($"SSL Expiry Critical: {cert.CommonName}",
                    $"Certificate for {cert.CommonName} expires in {days} day(s) on {cert.ValidTo:yyyy-MM-dd}. Immediate renewal required.");
            else if (days <= 30)
                await SendAlertAsync($"SSL Expiry Warning: {cert.CommonName}",
                    $"Certificate for {cert.CommonName} expires in {days} day(s) on {cert.ValidTo:yyyy-MM-dd}.");
        }

        // Windows Service health
        var services = _config.GetSection("ManagedServices").Get<string[]>() ?? Array.Empty<string>();
        // A missing ManagedServices section yields an empty list, which skips this check.
        foreach (var name in services)
        {
            // Any exception, such as an unknown service name, is swallowed so the remaining
            // services are still checked.
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(name);
                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                    await SendAlertAsync($"Service Down: {name}", $"Windows service '{name}' ({sc.DisplayName}) is stopped.");
            }
            catch { }
        }

        // IIS app pool health
        try
        {
            using var sm = new Microsoft.Web.Administration.ServerManager();
            foreach (var pool in sm.ApplicationPools)
            {
                // Fires for a pool that is stopped while its rapid-fail protection setting is
                // enabled.
                if (pool.State == Microsoft.Web.Administration.ObjectState.Stopped && pool.Failure.RapidFailProtection)
                {
                    await SendAlertAsync($"App Pool Crash: {pool.Name}",
                        $"IIS Application Pool '{pool.Name}' has entered rapid-fail protection state.");
                    // The alert is sent before the restart attempt. A failed restart is logged as
                    // a warning and not rethrown, so the other pools are still checked.
                    try { pool.Start(); sm.CommitChanges(); }
                    catch (Exception poolEx)
                    {
                        await _eventLog.LogAsync(EventSource.Notifications, EventType.Warning,
                            $"Auto-restart of app pool '{pool.Name}' failed: {poolEx.Message}", null, null);
                    }
                }
            }
        }
        catch { }

        // Disk usage alerts
        var rules = await _db.NotificationRules.Where(r => r.IsEnabled && r.RuleType == NotificationRuleType.DiskUsage)
            .Include(r => r.Domain).ToListAsync();
        foreach (var rule in rules)
        {
            // Rules without a domain, or whose document root does not exist, are skipped.
            if (rule.Domain == null) continue;
            try
            {
                if (!Directory.Exists(rule.Domain.DocumentRoot)) continue;
                // Sums the size of every file under the root recursively; a file whose length
                // cannot be read counts as 0.
                var bytes = Directory.GetFiles(rule.Domain.DocumentRoot, "*", SearchOption.AllDirectories)
                    .Sum(f => { try { return new FileInfo(f).Length; } catch { return 0L; } });
                var mb = bytes / 1024 / 1024;
                // Divides by a fixed 10240 MB. For example, 5368709120 bytes gives 5120 MB, and
                // 5120*100/10240 gives 50%. A rule threshold of 80 fires at 8192 MB; anything
                // under 1 MB gives 0.
                var percent = mb > 0 ? (int)(mb * 100 / Math.Max(1, 10 * 1024)) : 0; // rough estimate
                if (percent >= rule.ThresholdValue)
                    await SendAlertAsync($"Disk Usage High: {rule.Domain.Name}",
                        $"Disk usage for {rule.Domain.Name} is at {percent}% ({mb} MB).");
            }
            catch { }
        }
    }

    /// <summary>
    /// Builds a plain-text report of warnings and errors from the last 24 hours and sends it
    /// through SendAlertAsync.
    /// </summary>
    public async Task SendDailySecuritySummaryAsync()
    {
        await using var _db = _dbf.CreateDbContext();

        var since = DateTime.UtcNow.AddHours(-24);
        // Only the newest 100 matching events are read, so every count in the report is capped at
        // 100.
        var events = await _db.EventLogs
            .Where(e => e.Timestamp >= since && (e.EventType == EventType.Warning || e.EventType == EventType.Error))
            .OrderByDescending(e => e.Timestamp)
            .Take(100)
            .ToListAsync();

        // No events means no summary is sent.
        if (!events.Any()) return;

        // For example, three warnings and two errors from one source become "Source: 5 events (2
        // errors)".
        var summary = events
            .GroupBy(e => e.Source)
            .Select(g => $"{g.Key}: {g.Count()} events ({g.Count(x => x.EventType == EventType.Error)} errors)")
            .ToList();

        var sb = new StringBuilder();
        sb.AppendLine($"SelneVex Daily Security Summary");
        sb.AppendLine($"Period: {since:yyyy-MM-dd HH:mm} UTC — {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC");
        sb.AppendLine();
        sb.AppendLine("== Event Summary by Source ==");
        summary.ForEach(s => sb.AppendLine($"  {s}"));
        sb.AppendLine();
        sb.AppendLine($"Total events: {events.Count} ({events.Count(e => e.EventType == EventType.Error)} errors)");

        // The subject is fixed, so a second summary within the cooldown window is suppressed by
        // deduplication.
        await SendAlertAsync("Daily Security Summary", sb.ToString());
    }

    // --- Management ---
    public async Task<List<NotificationChannel>> GetChannelsAsync()
    {
        await using var _db = _dbf.CreateDbContext();
        return await _db.NotificationChannels.OrderBy(c => c.Name).ToListAsync();
    }

    public async Task<List<NotificationLog>> GetRecentLogsAsync(int count)
    {
        await using var _db = _dbf.CreateDbContext();
        return await _db.NotificationLogs.OrderByDescending(l => l.SentAt).Take(count).ToListAsync();
    }

    /// <summary>
    /// A rejected webhook URL throws before anything is saved. Secrets are encrypted only when not
    /// already encrypted, so a value passed in already encrypted is not encrypted twice.
    /// </summary>
    public async Task CreateChannelAsync(NotificationChannel ch)
    {
        await using var _db = _dbf.CreateDbContext();
        if (ch.Type == "Webhook" && !string.IsNullOrEmpty(ch.WebhookUrl))
        {
            if (!_validation.IsValidWebhookUrl(ch.WebhookUrl))
                throw new ArgumentException("Webhook URL is not allowed (must be HTTPS, no localhost/RFC1918).");
            if (!string.IsNullOrEmpty(ch.WebhookSecretEncrypted) && !_encryption.IsEncrypted(ch.WebhookSecretEncrypted))
                ch.WebhookSecretEncrypted = _encryption.Encrypt(ch.WebhookSecretEncrypted);
        }
        if (ch.Type == "Email" && !string.IsNullOrEmpty(ch.SmtpPasswordEncrypted) && !_encryption.IsEncrypted(ch.SmtpPasswordEncrypted))
            ch.SmtpPasswordEncrypted = _encryption.Encrypt(ch.SmtpPasswordEncrypted);
        // With no current user, the owner is stored as "system".
        ch.OwnerId = _currentUser.UserId ?? "system";
        _db.NotificationChannels.Add(ch);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// An unknown id is a no-op.
    /// </summary>
    public async Task DeleteChannelAsync(int id)
    {
        await using var _db = _dbf.CreateDbContext();
        var ch = await _db.NotificationChannels.FindAsync(id);
        if (ch != null) { _db.NotificationChannels.Remove(ch); await _db.SaveChangesAsync(); }
    }

    /// <summary>
    /// Writes exactly one log row per call and saves it immediately. A channel type other than
    /// Email or Webhook is logged with Success false and a null Error.
    /// </summary>
    private async Task SendToChannelAsync(AppDbContext _db, NotificationChannel ch, string subject, string message)
    {
        string? error = null;
        bool success = false;
        try
        {
            if (ch.Type == "Email")
            {
                await SendEmailAsync(ch, subject, message);
                success = true;
            }
            else if (ch.Type == "Webhook")
            {
                await SendWebhookAsync(ch, subject, message);
                success = true;
            }
        }
        catch (Exception ex)
        {
            // The exception stops here, which lets SendAlertAsync continue with the remaining
            // channels.
            error = ex.Message;
            await _eventLog.LogAsync(EventSource.Notifications, EventType.Error,
                $"Notification channel '{ch.Name}' failed: {ex.Message}", null, null);
        }

        _db.NotificationLogs.Add(new NotificationLog { Message = $"[{subject}] {message}", Success = success, Error = error, SentAt = DateTime.UtcNow });
        await _db.SaveChangesAsync();
    }

    private async Task SendEmailAsync(NotificationChannel ch, string subject, string message)
    {
        // The host falls back from the channel to configuration, then to localhost. The port uses
        // the channel value when it is positive, otherwise the configured default of 587.
        var smtpHost = ch.SmtpHost ?? _config["Notifications:DefaultSmtpHost"] ?? "localhost";
        var smtpPort = ch.SmtpPort > 0 ? ch.SmtpPort : _config.GetValue<int>("Notifications:DefaultSmtpPort", 587);
        var toAddress = ch.EmailAddress ?? throw new InvalidOperationException("No email address configured.");
        var username = ch.SmtpUsername;
        string? password = null;
        if (!string.IsNullOrEmpty(ch.SmtpPasswordEncrypted))
            password = _encryption.Decrypt(ch.SmtpPasswordEncrypted);

        var mimeMsg = new MimeMessage();
        // The SMTP username doubles as the sender address. Parse throws on a malformed address,
        // and the caller records that as a failure.
        mimeMsg.From.Add(MailboxAddress.Parse(username ?? "velap@localhost"));
        mimeMsg.To.Add(MailboxAddress.Parse(toAddress));
        mimeMsg.Subject = $"[SelneVex] {subject}";
        mimeMsg.Body = new TextPart("plain") { Text = message };

        using var smtp = new SmtpClient();
        // SmtpUseSsl selects STARTTLS; otherwise the connection is unencrypted.
        await smtp.ConnectAsync(smtpHost, smtpPort,
            ch.SmtpUseSsl ? MailKit.Security.SecureSocketOptions.StartTls : MailKit.Security.SecureSocketOptions.None);
        // Authentication happens only when both the username and the decrypted password are
        // non-empty.
        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            await smtp.AuthenticateAsync(username, password);
        await smtp.SendAsync(mimeMsg);
        await smtp.DisconnectAsync(true);
    }

    private async Task SendWebhookAsync(NotificationChannel ch, string subject, string message)
    {
        // An empty URL returns without throwing, so the caller logs the attempt as a success.
        if (string.IsNullOrEmpty(ch.WebhookUrl)) return;
        // The URL is checked again at send time, covering channels stored before or outside
        // CreateChannelAsync.
        if (!_validation.IsValidWebhookUrl(ch.WebhookUrl))
            throw new InvalidOperationException("Webhook URL failed SSRF validation.");

        var payload = new { channel = "SelneVex", subject, message, timestamp = DateTime.UtcNow };
        var json = JsonSerializer.Serialize(payload);
        // The same byte array is signed and sent, so the signature covers the exact request body.
        var bytes = Encoding.UTF8.GetBytes(json);

        // HMAC signature if secret configured
        string? hmac = null;
        if (!string.IsNullOrEmpty(ch.WebhookSecretEncrypted))
        {
            var secret = _encryption.Decrypt(ch.WebhookSecretEncrypted);
            var keyBytes = Encoding.UTF8.GetBytes(secret);
            var sigBytes = System.Security.Cryptography.HMACSHA256.HashData(keyBytes, bytes);
            // Lowercase hex of the HMAC-SHA256, prefixed with "sha256=".
            hmac = "sha256=" + Convert.ToHexString(sigBytes).ToLower();
        }

        var client = _httpFactory.CreateClient("webhook");
        using var req = new HttpRequestMessage(HttpMethod.Post, ch.WebhookUrl);
        req.Content = new ByteArrayContent(bytes);
        req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        if (hmac != null) req.Headers.Add("X-Hub-Signature-256", hmac);
        using var resp = await client.SendAsync(req);
        // Any non-2xx status throws, and SendToChannelAsync records it as a failure with the
        // status code.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Webhook returned {(int)resp.StatusCode}.");
    }
}
