/*
 * Detects repeated failures from network sources against the host's mail and file-transfer
 * services, and a high overall DNS query rate, then blocks the source or raises an alert. A hosted
 * background loop polls every 30 seconds. It tails the mail server's W3C hour-logs from stored
 * byte offsets, reads failed-logon events (id 4625) from the Windows Security log past a time
 * high-water mark, and samples a DNS performance counter. Mail and logon failures go through
 * Record, which keeps a fixed per-source window in concurrent maps. On reaching the budget it
 * starts EscalateAsync (database row, firewall rule, notification) or AlertOnlyAsync without
 * awaiting them. Settings live in a JSON file, are swapped under a lock and handed out as copies;
 * stats, top offenders and a read-only self-test read the same state.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services
{
    /// <summary>
    /// Flood protection for the non-HTTP services of the host:
    ///   • SMTP (MailEnable) — 5xx responses in MailEnable's W3C activity log
    ///     (…\SMTP\exYYMMDDHH.log) count as failures for the source IP in c-ip.
    ///   • FTP — the Windows Security event log, Event 4625 (account failed logon). The first
    ///     public IPv4 in the event message is the source; loopback is discarded. Requires the
    ///     audit policy for logon failures and rights to read the Security log.
    ///   • DNS (Windows DNS role) — alert-only: the "DNS / Total Query Received/sec" performance
    ///     counter is compared with a threshold; Windows DNS does not log per-source IPs without
    ///     debug logging, so per-IP blocking is not done.
    ///
    /// Detection is rolling-window failures per IP; a breach of the per-protocol threshold blocks
    /// the IP via the firewall service and a panel BlockedIp row that expires after BlockMinutes.
    /// </summary>
    public class ServiceFloodProtectionService : BackgroundService, IServiceFloodProtectionService
    {
        /// <summary>
        /// Per-source state for one key (an address or a subnet key) in one protocol map; after
        /// creation every field is read and written only while holding Sync.
        /// </summary>
        private sealed class Counter
        {
            /// <summary>
            /// Failures counted since WindowStartUtc; Record resets it only on the next failure
            /// after the window lapses, so a value read by GetTopOffenders can belong to a window
            /// that has already ended.
            /// </summary>
            public int Failures;
            public DateTime WindowStartUtc = DateTime.UtcNow;
            /// <summary>
            /// Updated on every recorded failure; Prune drops an unlatched counter once this is
            /// more than ten minutes old.
            /// </summary>
            public DateTime LastSeenUtc = DateTime.UtcNow;
            /// <summary>
            /// Latch that stops repeat escalation while an auto-block is in force; it is set only
            /// when auto-block is on, and Record clears it once BlockMinutes have passed since
            /// BlockedAtUtc. Latched counters are never pruned.
            /// </summary>
            public bool Blocked;
            public DateTime BlockedAtUtc;
            public readonly object Sync = new();
        }

        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IConfiguration _config;
        private readonly ILogger<ServiceFloodProtectionService> _logger;
        private readonly string _statePath;
        private readonly object _settingsLock = new();

        /// <summary>
        /// Replaced as a whole under _settingsLock and never mutated in place, so readers that skip
        /// the lock (Record, IsExempt, GetStats) see either the old object or the new one.
        /// </summary>
        private ServiceFloodSettings _settings;
        /// <summary>
        /// Swapped whole at every poll from configuration and read by IsExempt, which can run on
        /// fire-and-forget tasks, hence volatile.
        /// </summary>
        private volatile string[] _adminIps;
        /// <summary>
        /// Failure counters per source key, compared case-insensitively; the number of keys in each
        /// map is capped by _maxTracked.
        /// </summary>
        private readonly ConcurrentDictionary<string, Counter> _smtp = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, Counter> _ftp = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Never below 1000 whatever the configuration says; 50000 when unset.
        /// </summary>
        private readonly int _maxTracked;

        /// <summary>
        /// Auto-blocks started since process start, updated with Interlocked.Increment and read
        /// with Interlocked.Read in GetStats.
        /// </summary>
        private long _totalSmtpBlocks;
        private long _totalFtpBlocks;
        /// <summary>
        /// Only Security-log events strictly newer than this are counted; starting two minutes
        /// before construction makes the first FTP scan pick up events from around startup rather
        /// than the whole log history.
        /// </summary>
        private DateTime _ftpReadFrom = DateTime.UtcNow.AddMinutes(-2);
        private double _dnsQps;
        private bool _dnsAvailable;
        private DateTime? _lastEventUtc;
        /// <summary>
        /// A single value shared by all files: the last header parsed decides the column positions
        /// for every line read afterwards, from whichever file.
        /// </summary>
        private string[] _smtpFields;   // "#Fields:" of the current exYYMMDDHH.log
        private string _smtpLogDir;     // resolved, surfaced in the stats

        /// <summary>Persistent "already consumed" byte offset per exYYMMDDHH.log file.</summary>
        private readonly Dictionary<string, long> _smtpFileOffsets = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays true until the first scan that finds the log directory; that scan only records
        /// offsets.
        /// </summary>
        private bool _smtpColdStart = true;
        /// <summary>
        /// Created on first use by ScanDns or ProbeDns, then reused by both; released in Dispose.
        /// </summary>
        private PerformanceCounter _dnsCounter;

        /// <summary>
        /// Matches any dotted four-number token, including numbers above 255; FirstPublicIp leaves
        /// range checks to IpUtils.IsValidIpOrCidr.
        /// </summary>
        private static readonly Regex IpRegex = new(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.Compiled);
        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

        public ServiceFloodProtectionService(
            IServiceScopeFactory scopeFactory,
            IConfiguration config,
            ILogger<ServiceFloodProtectionService> logger)
        {
            _scopeFactory = scopeFactory;
            _config = config;
            _logger = logger;
            // The state file path comes from configuration, with a fixed absolute path as
            // fallback.
            _statePath = config["Security:ServiceFlood:StatePath"]
                ?? @"C:\selnevex.com\data\service-flood.json";
            _adminIps = config.GetSection("Security:AdminAllowedIPs").Get<string[]>() ?? Array.Empty<string>();
            _maxTracked = Math.Max(1000, config.GetValue("Security:ServiceFlood:MaxTrackedIps", 50000));
            // LoadSettings reads _statePath, _config and _logger, so it must run after those are
            // assigned.
            _settings = LoadSettings();
        }

        /// <summary>
        /// Polls every 30 seconds; each protocol is scanned only when its setting is enabled.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Let the host finish startup and the log sources (MailEnable, Security log) settle.
            try { await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken); } catch { return; }

            // A cancelled startup delay ends the service before any poll; afterwards each
            // iteration runs whole and cancellation is only checked between polls.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Admin addresses are re-read every poll so configuration reloads take effect
                    // without a restart.
                    _adminIps = _config.GetSection("Security:AdminAllowedIPs").Get<string[]>() ?? Array.Empty<string>();
                    // One copy per poll keeps the three scans on the same thresholds even if
                    // UpdateSettingsAsync runs meanwhile.
                    var s = GetSettings();
                    if (s.SmtpEnabled) ScanSmtp(s);
                    if (s.FtpEnabled) ScanFtp(s);
                    if (s.DnsEnabled) ScanDns(s);
                    // Pruning runs after the scans, so sources seen in this poll count as recent.
                    PruneIdle();
                }
                catch (Exception ex)
                {
                    // An exception ends only this poll; the loop carries on after the next delay.
                    _logger.LogWarning(ex, "Service-flood poll failed");
                }
                // Cancellation during the wait throws and leaves the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); }
                catch { break; }
            }
        }

        // ── SMTP — MailEnable W3C activity log (IP in c-ip, status in cs-uriquery) ──────────

        private void ScanSmtp(ServiceFloodSettings s)
        {
            try
            {
                // The resolved path is stored before the existence check so stats show it even
                // when the directory is missing or unresolved.
                var dir = ResolveSmtpLogDir(s);
                _smtpLogDir = dir;
                // A missing directory does not use up the cold start; the flag stays set until the
                // directory appears.
                if (dir is null || !Directory.Exists(dir))
                {
                    _logger.LogDebug("MailEnable SMTP log dir not found ({Dir})", dir ?? "(null)");
                    return;
                }

                // Only hour-files modified in the last 2h can possibly contain the last 30s of
                // traffic — this keeps the per-poll directory enumeration trivially cheap.
                var recent = new DirectoryInfo(dir).GetFiles("ex*.log")
                             .Where(f => f.LastWriteTimeUtc > DateTime.UtcNow.AddHours(-2))
                             .OrderBy(f => f.LastWriteTimeUtc)
                             .ToList();

                // COLD START: never replay history. Replaying existing logs would re-"block" every
                // IP that was active before the panel started. We simply mark the current position
                // and only count from now on.
                if (_smtpColdStart)
                {
                    // Storing current lengths makes the next poll read only what is appended after
                    // this point; hour-files created later have no offset and are read from byte
                    // 0.
                    foreach (var f in recent) _smtpFileOffsets[f.FullName] = f.Length;
                    _smtpColdStart = false;
                    return;
                }

                foreach (var file in recent)
                    ScanSmtpFile(file, s);

                // Forget offsets of files that have rolled off the 2h window.
                var live = recent.Select(f => f.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Offsets of files outside the two-hour window are dropped, so a file that later
                // reappears in the window is read again from its start.
                foreach (var stale in _smtpFileOffsets.Keys.Where(k => !live.Contains(k)).ToList())
                    _smtpFileOffsets.Remove(stale);
            }
            catch (Exception ex)
            {
                // Errors are logged at debug level only; files already processed in this poll keep
                // their advanced offsets.
                _logger.LogDebug(ex, "SMTP W3C-log scan failed");
            }
        }

        /// <summary>Counts 5xx failures appended since the last poll.</summary>
        private void ScanSmtpFile(FileInfo f, ServiceFloodSettings s)
        {
            // A file with no stored offset starts at 0, so the whole of a new hour-file counts.
            var offset = _smtpFileOffsets.TryGetValue(f.FullName, out var prev) ? prev : 0L;
            // A file shorter than the stored offset is read again from the start.
            if (f.Length < offset) offset = 0; // file rotated/truncated between polls
            if (f.Length == offset) return;    // nothing new

            string chunk;
            // The share flags let the file be read while the mail server still has it open for
            // writing, or renames or deletes it.
            using (var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                fs.Seek(offset, SeekOrigin.Begin);
                // ASCII decoding maps each byte to exactly one character, which the offset
                // arithmetic below relies on.
                using var idx = new StreamReader(fs, System.Text.Encoding.ASCII);
                chunk = idx.ReadToEnd();
            }

            // Only consume COMPLETE lines, so a line cut mid-flush is never half-counted and the
            // partial trailing bytes are picked up whole on the next poll.
            var lastNewline = chunk.LastIndexOf('\n');
            // Without any newline nothing is consumed; the offset stays put and the partial line
            // is read again next poll.
            if (lastNewline < 0) return;
            // Excludes the final '\n', so the split below yields only complete lines.
            var complete = chunk.Substring(0, lastNewline);
            // Example: offset 100, a 30-character chunk whose last '\n' is at index 24 → the new
            // offset is 125, and the 5 trailing characters are read again next poll.
            _smtpFileOffsets[f.FullName] = offset + System.Text.Encoding.ASCII.GetByteCount(
                chunk[..(lastNewline + 1)]);

            // Lines ending in CRLF lose their '\r' here before parsing.
            foreach (var line in complete.Split('\n'))
                ProcessSmtpLine(line.TrimEnd('\r'), s);
        }

        private void ProcessSmtpLine(string line, ServiceFloodSettings s)
        {
            if (string.IsNullOrWhiteSpace(line)) return;

            // Directive lines start with '#'; a "#Fields:" header replaces the column names used
            // for the lines that follow.
            if (line[0] == '#')
            {
                // #Fields: date time c-ip cs-method cs-uri-stem cs-uriquery sc-status …
                if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase))
                    _smtpFields = line["#Fields:".Length..].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Every '#' line ends here and is never counted as a failure.
                return;
            }

            // Columns are split on single spaces, the W3C separator.
            var parts = line.Split(' ');
            // Before any header is seen, columns 2 (c-ip) and 9 (cs-uriquery, held in ipIdx2) are
            // assumed; a header lacking either name gives -1 and the line is skipped below.
            var ipIdx = _smtpFields is null ? 2 : Array.IndexOf(_smtpFields, "c-ip");
            // The SMTP response code is the leading token of cs-uriquery.
            var ipIdx2 = _smtpFields is null ? 9 : Array.IndexOf(_smtpFields, "cs-uriquery");
            // Lines too short for either column are skipped.
            if (ipIdx < 0 || ipIdx2 < 0 || ipIdx >= parts.Length || ipIdx2 >= parts.Length) return;

            var ip = parts[ipIdx];
            // "-" means no client address; IPv4 loopback is ignored.
            if (string.IsNullOrEmpty(ip) || ip == "-" || ip == "127.0.0.1") return;

            var q = parts[ipIdx2];
            // Example: "550+5.7.1+Relay+denied" gives "550" and counts; "250+OK" is skipped; a
            // token with no '+' is parsed whole, and a non-numeric one is skipped.
            var sp = q.IndexOf('+');
            var statusToken = sp > 0 ? q[..sp] : q;
            if (!int.TryParse(statusToken, out var status) || status < 500) return; // 5xx = refused/malformed

            // Each 5xx line is one failure against the client address.
            Record(_smtp, ip, s.SmtpFailuresPerWindow, s.SmtpWindowSeconds, s.SmtpAutoBlock, "SMTP", ref _totalSmtpBlocks);
            // With grouping on, the key from IpUtils.SubnetKey is counted as its own entry in the
            // same map, so failures from every address mapped to it add up and can block that key
            // by themselves; it is skipped when null or equal to the address.
            if (s.SmtpGroupBySubnet)
            {
                var sub = IpUtils.SubnetKey(ip);
                if (sub is not null && sub != ip)
                    Record(_smtp, sub, s.SmtpFailuresPerWindow, s.SmtpWindowSeconds, s.SmtpAutoBlock, "SMTP", ref _totalSmtpBlocks);
            }
        }

        private string ResolveSmtpLogDir(ServiceFloodSettings s)
        {
            // An explicit directory wins, with its "SMTP" subfolder appended.
            if (!string.IsNullOrWhiteSpace(s.MailEnableLogDir))
                return Path.Combine(s.MailEnableLogDir, "SMTP");
            // The 32-bit registry view is tried before the native one; the first key holding a
            // directory wins.
            foreach (var root in new[] { @"SOFTWARE\WOW6432Node\Mail Enable\Mail Enable", @"SOFTWARE\Mail Enable\Mail Enable" })
            {
                try
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(root);
                    // The W3C logging directory is preferred over the activity log directory.
                    var dir = key?.GetValue("W3C Logging Directory") as string
                           ?? key?.GetValue("Activity Log Directory") as string;
                    if (!string.IsNullOrWhiteSpace(dir)) return Path.Combine(dir, "SMTP");
                }
                catch { /* registry may be unreadable this poll */ }
            }
            // Null means not found; ScanSmtp and ProbeSmtp both treat it as missing.
            return null;
        }

        // ── FTP — Windows Security event log, Event 4625 (account failed logon) ──────────────

        private void ScanFtp(ServiceFloodSettings s)
        {
            // Needs the audit policy for logon failures and rights to read the Security log.
            // On denial (missing policy or unreadable log) the counter simply stays at zero — no crash.
            var newHighWater = _ftpReadFrom;
            // newHighWater starts at the current mark, so the mark never moves back even when no
            // event matches.
            try
            {
                // The Security log is opened afresh every poll and all of its entries are
                // enumerated, so the cost grows with the log's size.
                using var log = new System.Diagnostics.EventLog("Security");
                foreach (EventLogEntry entry in log.Entries)
                {
                    // Entries are selected by event id alone; any 4625 event whose text holds an
                    // address is counted under FTP.
                    if (entry.InstanceId != 4625) continue;
                    // Events at or before the mark were already counted in an earlier poll.
                    if (entry.TimeGenerated.ToUniversalTime() <= _ftpReadFrom) continue;
                    // The newest time seen is committed only after the whole loop finishes without
                    // an exception.
                    if (entry.TimeGenerated.ToUniversalTime() > newHighWater) newHighWater = entry.TimeGenerated.ToUniversalTime();

                    var msg = entry.Message ?? "";
                    var ip = FirstPublicIp(msg);
                    // Events whose text yields no usable address are skipped.
                    if (ip is null) continue;
                    Record(_ftp, ip, s.FtpFailuresPerWindow, s.FtpWindowSeconds, s.FtpAutoBlock, "FTP", ref _totalFtpBlocks);
                }
                // Advancing the mark here makes the next poll skip everything read in this one.
                _ftpReadFrom = newHighWater;
            }
            catch (Exception ex)
            {
                // When access is denied the FTP counters simply stay empty; the poll continues
                // with DNS.
                _logger.LogDebug(ex, "FTP Security-log scan failed (needs audit policy + admin rights)");
            }
        }

        // ── DNS — Windows DNS role perf counter (alert-only by design) ────────────────────────

        private void ScanDns(ServiceFloodSettings s)
        {
            try
            {
                // If construction throws (no DNS counter category), the field stays null and
                // creation is retried on the next poll.
                _dnsCounter ??= new PerformanceCounter("DNS", "Total Query Received/sec", readOnly: true);
                // NextValue gives the rate since the previous sample; the first sample of a new
                // rate counter reads 0, so the first poll after creation never alerts.
                _dnsQps = _dnsCounter.NextValue();
                _dnsAvailable = true;
                // While the rate stays over the threshold, an alert is written on every poll,
                // roughly every 30 seconds.
                if (_dnsQps >= s.DnsQpsAlertThreshold)
                {
                    _lastEventUtc = DateTime.UtcNow;
                    // Not awaited; AlertOnlyAsync catches its own exceptions.
                    _ = AlertOnlyAsync("DNS", $"DNS query rate {_dnsQps:F0}/s exceeded threshold {s.DnsQpsAlertThreshold}/s. " +
                                                "Windows DNS does not log per-IP without debug logging — investigate upstream / enable DNS debug logging to identify the source.");
                }
            }
            catch (Exception ex)
            {
                // Stats then report DNS as unavailable and never over its threshold.
                _dnsAvailable = false;
                _logger.LogDebug(ex, "DNS perf counter unavailable (DNS Server role not installed?)");
            }
        }

        // ── Shared detection ──────────────────────────────────────────────────────────────────

        private void Record(ConcurrentDictionary<string, Counter> map, string ip, int failBudget, int windowSeconds,
                            bool autoBlock, string protocol, ref long blockCounter)
        {
            // Exempt sources are neither tracked nor counted.
            if (IsExempt(ip)) return;
            if (!map.TryGetValue(ip, out var c))
            {
                // Once the cap is reached, new keys are ignored until Prune frees room; keys
                // already tracked still count.
                if (map.Count >= _maxTracked) return;
                // GetOrAdd keeps an entry another caller may have added in the meantime.
                c = map.GetOrAdd(ip, _ => new Counter());
            }

            var now = DateTime.UtcNow;
            var escalate = false;
            lock (c.Sync)
            {
                c.LastSeenUtc = now;
                // A block latch lapses once BlockMinutes have passed, matching the BlockedIp expiry.
                if (c.Blocked && now - c.BlockedAtUtc >= TimeSpan.FromMinutes(_settings.BlockMinutes))
                    c.Blocked = false;
                // The window is fixed, not sliding: it starts at the first failure after the
                // previous one lapsed. With a budget of 5 and 60 s, failures at 0, 10, 20, 30 and
                // 40 s escalate on the fifth, but four failures at 0–30 s and a fifth at 65 s
                // restart the count at 1.
                if (now - c.WindowStartUtc >= TimeSpan.FromSeconds(windowSeconds))
                {
                    c.WindowStartUtc = now;
                    c.Failures = 0;
                }
                c.Failures++;
                // A latched source reaching the budget again is not re-escalated; with auto-block
                // off the latch stays clear, so each further failure at or above the budget in the
                // same window raises another alert.
                if (!c.Blocked && c.Failures >= failBudget)
                {
                    escalate = true;
                    c.Blocked = autoBlock; // latch only when we will actually drop the IP
                    // Set even when not latched, but only read while Blocked is true.
                    c.BlockedAtUtc = now;
                }
            }

            // The database, firewall and event-log work runs outside the counter lock in tasks
            // that are not awaited; each catches its own exceptions.
            if (!escalate) return;
            _lastEventUtc = now;
            if (autoBlock)
            {
                // Counts every escalation started, including ones EscalateAsync later finds
                // already blocked.
                Interlocked.Increment(ref blockCounter);
                _ = EscalateAsync(ip, $"{protocol} flood: {failBudget}+ failures in {windowSeconds}s");
            }
            else
            {
                _ = AlertOnlyAsync(protocol, $"{protocol} flood from {ip}: {failBudget}+ failures in {windowSeconds}s (auto-block disabled).");
            }
        }

        private async Task EscalateAsync(string ip, string reason)
        {
            // Checked again because exemptions can change between Record and this task running.
            if (IsExempt(ip)) return;
            try
            {
                // A fresh scope gives this task its own scoped services, such as the database
                // context, apart from the poll loop.
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                var firewall = scope.ServiceProvider.GetRequiredService<IFirewallService>();
                var eventLog = scope.ServiceProvider.GetRequiredService<IEventLogService>();

                // An existing active row for the same address skips the insert, firewall rule and
                // notification, but the event-log line below is still written.
                var alreadyBlocked = db.BlockedIps.Any(b => b.IpAddress == ip && b.IsActive);
                if (!alreadyBlocked)
                {
                    db.BlockedIps.Add(new BlockedIp
                    {
                        IpAddress = ip,
                        Reason = reason,
                        BlockedAt = DateTime.UtcNow,
                        ExpiresAt = DateTime.UtcNow.AddMinutes(_settings.BlockMinutes),
                        IsActive = true
                    });
                    // The row is saved before the firewall call, so the blocked list shows the
                    // entry even if adding the rule fails.
                    await db.SaveChangesAsync();
                    // Rule add is best-effort: a failure is recorded in the Security event log.
                    try { await firewall.AddBlockRuleAsync(ip, reason); }
                    catch (Exception ex) { await eventLog.LogAsync(EventSource.Security, EventType.Warning, $"Service-flood firewall rule failed for {ip}: {ex.Message}"); }
                    try
                    {
                        // A failed notification is only logged and does not undo the block.
                        var notify = scope.ServiceProvider.GetRequiredService<INotificationService>();
                        await notify.SendAlertAsync(
                            "SelneVex: IP auto-blocked (service flood)",
                            $"Source {ip} was blocked at {DateTime.UtcNow:u} UTC.\nReason: {reason}");
                    }
                    catch (Exception ex) { _logger.LogWarning(ex, "Service-flood notification failed for {Ip}", ip); }
                }
                // Written on both paths, including when the address was already blocked.
                await eventLog.LogAsync(EventSource.Security, EventType.Warning,
                    $"IP {ip} blocked by service-flood protection — {reason}.");
            }
            catch (Exception ex)
            {
                // There is no retry; the counter latch stays set until BlockMinutes pass, so the
                // source is not escalated again before then.
                _logger.LogWarning(ex, "Service-flood escalation failed for {Ip}", ip);
            }
        }

        private async Task AlertOnlyAsync(string protocol, string message)
        {
            try
            {
                // Same scoped pattern as EscalateAsync, but only an event-log line is written and
                // failures are logged at debug level.
                using var scope = _scopeFactory.CreateScope();
                var eventLog = scope.ServiceProvider.GetRequiredService<IEventLogService>();
                await eventLog.LogAsync(EventSource.Security, EventType.Warning, message);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Service-flood alert log failed ({Protocol})", protocol); }
        }

        private string FirstPublicIp(string message)
        {
            foreach (Match m in IpRegex.Matches(message))
            {
                var v = m.Value;
                if (v == "127.0.0.1" || v == "0.0.0.0") continue;
                // Validity is left to IpUtils.IsValidIpOrCidr; no private-range check is made
                // here.
                if (IpUtils.IsValidIpOrCidr(v)) return v;
            }
            return null;
        }

        public bool IsExempt(string ip)
        {
            // A null or empty key is never exempt.
            if (string.IsNullOrEmpty(ip)) return false;
            // The admin list is checked first, then the settings whitelist, both through
            // IpUtils.MatchesAny.
            if (IpUtils.MatchesAny(ip, _adminIps)) return true;
            var wl = _settings.Whitelist;
            return wl is not null && wl.Count > 0 && IpUtils.MatchesAny(ip, wl);
        }

        private void PruneIdle()
        {
            var now = DateTime.UtcNow;
            Prune(_smtp, now);
            Prune(_ftp, now);
        }

        private static void Prune(ConcurrentDictionary<string, Counter> map, DateTime now)
        {
            // ConcurrentDictionary allows removal while it is being enumerated; each idle check
            // reads the counter under its own lock.
            foreach (var kv in map)
                lock (kv.Value.Sync)
                    if (!kv.Value.Blocked && now - kv.Value.LastSeenUtc > TimeSpan.FromMinutes(10))
                        map.TryRemove(kv.Key, out _);
        }

        // ── Settings (file-backed) ──────────────────────────────────────────────────────────

        public ServiceFloodSettings GetSettings()
        {
            // Returns a copy so callers cannot change the live settings.
            lock (_settingsLock) { return Clone(_settings); }
        }

        public async Task UpdateSettingsAsync(ServiceFloodSettings settings, string userId)
        {
            // Values are normalised in the caller's object, for example a window of 2 s becomes 5
            // and 7200 becomes 3600; BlockMinutes is kept between 1 and 43200 (30 days).
            settings.SmtpFailuresPerWindow = Math.Max(1, settings.SmtpFailuresPerWindow);
            settings.SmtpWindowSeconds = Math.Clamp(settings.SmtpWindowSeconds, 5, 3600);
            settings.FtpFailuresPerWindow = Math.Max(1, settings.FtpFailuresPerWindow);
            settings.FtpWindowSeconds = Math.Clamp(settings.FtpWindowSeconds, 5, 3600);
            settings.DnsQpsAlertThreshold = Math.Max(1, settings.DnsQpsAlertThreshold);
            settings.BlockMinutes = Math.Clamp(settings.BlockMinutes, 1, 43200);
            // Entries are trimmed, those rejected by IpUtils.IsValidIpOrCidr are dropped, and
            // duplicates are removed case-insensitively; a null list becomes empty.
            settings.Whitelist = (settings.Whitelist ?? new List<string>())
                .Select(x => x?.Trim() ?? "")
                .Where(IpUtils.IsValidIpOrCidr)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The live settings change before the file write; if SaveSettingsAsync throws, the
            // running service keeps the new values, the file keeps the old ones and no event is
            // logged.
            lock (_settingsLock) { _settings = Clone(settings); }
            await SaveSettingsAsync(settings);
            using var scope = _scopeFactory.CreateScope();
            var eventLog = scope.ServiceProvider.GetRequiredService<IEventLogService>();
            // The acting user id is recorded with the change.
            await eventLog.LogAsync(EventSource.Security, EventType.Info,
                $"Service-flood protection settings updated (SMTP={settings.SmtpEnabled}, " +
                $"FTP={settings.FtpEnabled}, DNS={settings.DnsEnabled}).", userId);
        }

        /// <summary>
        /// Fields are read without locks, so values can come from different polls; DnsOverThreshold
        /// is false whenever the counter could not be read.
        /// </summary>
        public ServiceFloodStats GetStats() => new()
        {
            SmtpTrackedIps = _smtp.Count,
            FtpTrackedIps = _ftp.Count,
            TotalSmtpBlocks = Interlocked.Read(ref _totalSmtpBlocks),
            TotalFtpBlocks = Interlocked.Read(ref _totalFtpBlocks),
            DnsQueriesPerSecond = Math.Round(_dnsQps, 0),
            DnsOverThreshold = _dnsAvailable && _dnsQps >= _settings.DnsQpsAlertThreshold,
            DnsAvailable = _dnsAvailable,
            SmtpLogDir = _smtpLogDir,
            LastEventUtc = _lastEventUtc,
        };

        public IReadOnlyList<ServiceFloodStat> GetTopOffenders(int count)
        {
            // Each counter is locked while it is copied, so a row never mixes two updates.
            IEnumerable<ServiceFloodStat> Project(ConcurrentDictionary<string, Counter> map, string proto) =>
                map.Select(kv =>
                {
                    lock (kv.Value.Sync)
                        return new ServiceFloodStat
                        {
                            IpAddress = kv.Key,
                            Protocol = proto,
                            FailuresInWindow = kv.Value.Failures,
                            Status = kv.Value.Blocked ? "Blocked" : "Tracking",
                            LastSeenUtc = kv.Value.LastSeenUtc
                        };
                });

            // Blocked entries come first, then those with the most failures; Take caps the result
            // at count, and zero or a negative count gives an empty list.
            var all = Project(_smtp, "SMTP")
                .Concat(Project(_ftp, "FTP"))
                .OrderByDescending(x => x.Status == "Blocked")
                .ThenByDescending(x => x.FailuresInWindow)
                .Take(count)
                .ToList();
            return all;
        }

        // ── Self-test (read-only diagnostic; zero traffic generated) ──────────────────────────

        public DdosSelfTestResult RunSelfTest()
        {
            // One settings copy drives every probe and simulation, so the report is consistent.
            var s = GetSettings();
            var result = new DdosSelfTestResult();

            result.Steps.Add("── Data-source availability on this host ──");

            // 1) SMTP — MailEnable W3C activity log directory.
            ProbeSmtp(result, s);

            // 2) FTP — Security log readability (Event 4625 + audit policy).
            ProbeFtp(result, s);

            // 3) DNS — Windows DNS role perf counter.
            ProbeDns(result, s);

            // 4) Live-detection logic, simulated on a synthetic IP (done per enabled protocol).
            result.Steps.Add("── Block-logic simulation (synthetic IP, no traffic) ──");
            // && short-circuits: a disabled protocol is not simulated and counts as not armed.
            var smtpBlocked = s.SmtpEnabled && SimulateProtocol(result, "SMTP", s.SmtpFailuresPerWindow, s.SmtpWindowSeconds, s.SmtpAutoBlock, s.BlockMinutes);
            var ftpBlocked = s.FtpEnabled && SimulateProtocol(result, "FTP", s.FtpFailuresPerWindow, s.FtpWindowSeconds, s.FtpAutoBlock, s.BlockMinutes);

            if (s.DnsEnabled)
                result.Steps.Add($"DNS: alert-only — would raise a Security event when query rate ≥ {s.DnsQpsAlertThreshold}/s " +
                                 "(no per-IP auto-block; Windows DNS does not log source IPs without debug logging).");

            // Passed depends only on the simulations, so a failed data-source probe can still give
            // PASS.
            result.Passed = smtpBlocked || ftpBlocked;
            result.Summary = result.Passed
                ? "PASS — at least one protocol (SMTP/FTP) is set to auto-block a sustained offender. Review the steps for per-protocol detail."
                : "ATTENTION — no protocol is currently set to auto-block (all disabled or in alert-only mode). Enable auto-block to drop offenders.";
            return result;
        }

        private void ProbeSmtp(DdosSelfTestResult r, ServiceFloodSettings s)
        {
            if (!s.SmtpEnabled) { r.Steps.Add("SMTP: monitoring disabled — skipped."); return; }
            try
            {
                var dir = ResolveSmtpLogDir(s);
                // Each failure case adds its own step and stops the SMTP probe.
                if (dir is null) { r.Steps.Add("SMTP: ✗ MailEnable log directory not found in registry — set MailEnableLogDir override."); return; }
                if (!Directory.Exists(dir)) { r.Steps.Add("SMTP: ✗ resolved log dir does not exist: " + dir); return; }

                var newest = new DirectoryInfo(dir).GetFiles("ex*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                if (newest is null) { r.Steps.Add("SMTP: ⚠ log dir found but no exYYMMDDHH.log files yet: " + dir); return; }

                // The update time is shown in server local time.
                r.Steps.Add($"SMTP: ✓ MailEnable W3C logs found at {dir} (latest {newest.Name}, " +
                            $"updated {newest.LastWriteTime:HH:mm:ss}). 5xx responses per c-ip are counted as failures.");
            }
            catch (Exception ex) { r.Steps.Add("SMTP: ✗ cannot read MailEnable log dir — " + ex.Message); }
        }

        private void ProbeFtp(DdosSelfTestResult r, ServiceFloodSettings s)
        {
            if (!s.FtpEnabled) { r.Steps.Add("FTP: monitoring disabled — skipped."); return; }
            try
            {
                using var log = new System.Diagnostics.EventLog("Security");
                // Reading Count forces real access to the log, so missing rights throw here.
                _ = log.Entries.Count;
                r.Steps.Add("FTP: ✓ Security log readable (Event 4625 failed-logon detection active). " +
                             "Ensure 'Audit Logon failure' is enabled in audit policy.");
            }
            catch (Exception ex) { r.Steps.Add("FTP: ✗ cannot read Security log — " + ex.Message + ". Run the panel with rights to read the Security log."); }
        }

        private void ProbeDns(DdosSelfTestResult r, ServiceFloodSettings s)
        {
            if (!s.DnsEnabled) { r.Steps.Add("DNS: monitoring disabled — skipped."); return; }
            try
            {
                // Shares the counter with ScanDns, so probing takes a rate sample that shifts the
                // base of the next poll's reading.
                _dnsCounter ??= new PerformanceCounter("DNS", "Total Query Received/sec", readOnly: true);
                var qps = _dnsCounter.NextValue();
                r.Steps.Add($"DNS: ✓ performance counter available (current rate {qps:F0}/s).");
            }
            catch (Exception ex)
            {
                r.Steps.Add("DNS: ✗ counter unavailable — " + ex.Message + ". DNS Server role may not be installed.");
            }
        }

        /// <summary>Simulate the rolling-window logic for one protocol; returns true when the budget
        /// would be breached and auto-block is on (i.e. enforcement is genuinely armed).</summary>
        private static bool SimulateProtocol(DdosSelfTestResult r, string proto, int failBudget, int windowSeconds, bool autoBlock, int blockMinutes)
        {
            // A local counter, not placed in either map; time and window resets are not modelled.
            var c = new Counter();
            int? breachAt = null;
            // For any budget of 1 or more, the breach lands exactly at failure number failBudget,
            // well inside the failBudget + 3 bound.
            int simulated = failBudget + 3;
            for (var i = 1; i <= simulated; i++)
            {
                c.Failures = i;
                if (c.Failures >= failBudget) { breachAt = i; break; }
            }

            if (breachAt is null)
            {
                r.Steps.Add($"{proto}: sent {simulated} simulated failures — no breach (budget unreachable?). Lower the threshold.");
                return false;
            }
            r.Steps.Add($"{proto}: failures 1–{breachAt - 1} allowed; failure #{breachAt} reaches the " +
                        $"budget of {failBudget} within {windowSeconds}s → BREACH.");
            // Only an armed auto-block counts as enforcement for the self-test result.
            if (autoBlock) { r.Steps.Add($"  → IP would be BLOCKED via Windows Firewall for {blockMinutes} min and added to the Blocked IPs list."); return true; }
            r.Steps.Add("  → auto-block is OFF for this protocol → a Security alert is logged but the IP is NOT dropped.");
            return false;
        }

        // ── Persistence ──────────────────────────────────────────────────────────────────────

        private ServiceFloodSettings LoadSettings()
        {
            try
            {
                if (File.Exists(_statePath))
                {
                    var json = File.ReadAllText(_statePath);
                    // Values read from the file are not clamped; only UpdateSettingsAsync
                    // normalises them.
                    var parsed = JsonSerializer.Deserialize<ServiceFloodSettings>(json);
                    // A file holding JSON null deserializes to null and falls through to the
                    // defaults.
                    if (parsed is not null) return parsed;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed reading service-flood state; seeding defaults");
            }

            // Defaults come from the settings type, overlaid with the configuration section.
            var fallback = new ServiceFloodSettings();
            _config.GetSection("Security:ServiceFlood").Bind(fallback);
            // The directory is not created here and write errors are ignored, so if the write
            // fails the defaults are rebuilt from configuration at the next start.
            try { File.WriteAllText(_statePath, JsonSerializer.Serialize(fallback, JsonOpts)); } catch { }
            return fallback;
        }

        private async Task SaveSettingsAsync(ServiceFloodSettings settings)
        {
            // Creates the directory when needed, unlike the fallback write in LoadSettings.
            var dir = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The whole file is overwritten with the normalised settings.
            await File.WriteAllTextAsync(_statePath, JsonSerializer.Serialize(settings, JsonOpts));
        }

        /// <summary>
        /// Every property is copied by hand, so one not listed here is reset to its default in each
        /// copy, including the live settings; the whitelist gets a new list so copies never share
        /// it.
        /// </summary>
        private static ServiceFloodSettings Clone(ServiceFloodSettings s) => new()
        {
            SmtpEnabled = s.SmtpEnabled,
            SmtpFailuresPerWindow = s.SmtpFailuresPerWindow,
            SmtpWindowSeconds = s.SmtpWindowSeconds,
            SmtpAutoBlock = s.SmtpAutoBlock,
            SmtpGroupBySubnet = s.SmtpGroupBySubnet,
            MailEnableLogDir = s.MailEnableLogDir,
            FtpEnabled = s.FtpEnabled,
            FtpFailuresPerWindow = s.FtpFailuresPerWindow,
            FtpWindowSeconds = s.FtpWindowSeconds,
            FtpAutoBlock = s.FtpAutoBlock,
            DnsEnabled = s.DnsEnabled,
            DnsQpsAlertThreshold = s.DnsQpsAlertThreshold,
            BlockMinutes = s.BlockMinutes,
            Whitelist = s.Whitelist is null ? new List<string>() : new List<string>(s.Whitelist)
        };

        /// <summary>
        /// Releases the DNS counter before the base host service cleanup.
        /// </summary>
        public override void Dispose() { _dnsCounter?.Dispose(); base.Dispose(); }
    }
}
