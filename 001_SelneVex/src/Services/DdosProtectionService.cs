/*
 * Tracks request rates per client IP and answers each request with allow, throttle or block,
 * escalating persistent offenders to a database block record, a firewall rule and an alert.
 * Callers are expected to bracket every request with BeginRequest and EndRequest and to report its
 * status through RecordResponse, since in-flight counts and 4xx counts feed the breach check.
 * Per-IP counters live in IpState objects inside a concurrent dictionary, each guarded by its own
 * Sync lock, while the settings object is swapped as a whole and persisted to a JSON file. A
 * 60-second timer prunes idle entries and caps the dictionary size.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Per-IP sliding-window abuse detection and graduated auto-response for a panel
/// serving huge numbers of IPs. State for every active IP lives in a lock-free
/// ConcurrentDictionary so gigantic simultaneous traffic isn't lost behind locks.
///
/// Response ladder (unless BlockImmediately is set):
///   clean window                      → allow
///   breach                            → throttle (HTTP 429, Retry-After)
///   offense count reaches threshold   → hard block (403 + firewall drop rule)
///
/// Exempt: admin-whitelisted IPs (Security:AdminAllowedIPs) and user whitelist.
/// </summary>
public class DdosProtectionService : IDdosProtectionService, IDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _config;
    private readonly ILogger<DdosProtectionService> _logger;

    private readonly ConcurrentDictionary<string, IpState> _ips = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the IPs whose escalation task is running, so that a burst of blocked requests from one
    /// IP starts at most one background escalation at a time.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _escalating = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _settingsLock = new();
    /// <summary>
    /// Replaced as a whole by UpdateSettingsAsync and never edited in place, so readers that copy
    /// the reference once see a consistent set of values.
    /// </summary>
    private DdosSettings _settings;
    /// <summary>
    /// Volatile because the prune timer thread replaces the array every minute while request
    /// threads read it.
    /// </summary>
    private volatile string[] _adminIps;

    private readonly string _statePath;
    private readonly int _maxTracked;
    /// <summary>
    /// Both totals are changed only through Interlocked, because many request threads update them
    /// at once.
    /// </summary>
    private long _totalThrottled;
    private long _totalBlocks;
    private DateTime? _lastEventUtc;
    private readonly Timer _pruneTimer;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public DdosProtectionService(IServiceScopeFactory scopeFactory,
        IConfiguration config, ILogger<DdosProtectionService> logger)
    {
        _scopeFactory = scopeFactory;
        _config = config;
        _logger = logger;
        _statePath = config["Security:Ddos:StatePath"] ?? @"C:\selnevex.com\data\ddos.json";
        _adminIps = config.GetSection("Security:AdminAllowedIPs").Get<string[]>() ?? Array.Empty<string>();
        // The floor of 1000 holds even when configuration asks for less, and 50000 is used when
        // the key is absent.
        _maxTracked = Math.Max(1000, config.GetValue("Security:Ddos:MaxTrackedIps", 50000));

        _settings = LoadSettings();
        // The first prune runs 60 seconds after construction and then once every 60 seconds.
        _pruneTimer = new Timer(_ => Prune(), null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
    }

    // ═══════════════ hot path ═══════════════

    public DdosDecision BeginRequest(string ip, string path)
    {
        // The settings reference is read once, so one request is judged against a single settings
        // object even if an update lands midway.
        var s = _settings;
        if (!s.Enabled || string.IsNullOrEmpty(ip)) return DdosDecision.Allow;
        if (IsExempt(ip)) return DdosDecision.Allow;

        // A known IP is always tracked, but a new IP is only added while the dictionary is under
        // _maxTracked. Prune trims the dictionary back if it grows past that limit.
        var state = _ips.TryGetValue(ip, out var existing) ? existing
            : (_ips.Count < _maxTracked
                ? _ips.GetOrAdd(ip, _ => new IpState { WindowStartUtc = DateTime.UtcNow })
                : null);
        if (state == null) return DdosDecision.Allow; // at capacity — fail open

        var now = DateTime.UtcNow;
        lock (state.Sync)
        {
            state.LastSeenUtc = now;
            // InFlight rises even when this call returns Throttle or Block, so EndRequest must
            // still run for those requests.
            state.InFlight++;

            // Expired blocks are lifted lazily on the IP's next request, and offenses reset so the
            // throttle-then-block ladder starts over.
            if (state.Blocked && now >= state.BlockedUntilUtc)
            {
                state.Blocked = false;
                state.Offenses = 0;
            }
            if (state.Blocked)
                return new DdosDecision(DdosAction.Block, 0, "IP blocked (DDoS escalation)");

            // The counters restart once WindowSeconds have passed since the window began. With a
            // 10-second window, requests at t=0 and t=9 share a window and a request at t=10 opens
            // a new one.
            if (now - state.WindowStartUtc >= TimeSpan.FromSeconds(s.WindowSeconds))
            {
                state.WindowStartUtc = now;
                state.RequestCount = 0;
                state.Error4xxCount = 0;
            }
            // The request is counted before the throttle check, so requests rejected while
            // throttled still use up the window's budget.
            state.RequestCount++;

            // While throttled, the breach check is skipped, so continued traffic during the
            // Retry-After period adds no further offenses.
            if (now < state.ThrottledUntilUtc)
            {
                Interlocked.Increment(ref _totalThrottled);
                return new DdosDecision(DdosAction.Throttle, s.ThrottleRetryAfterSeconds,
                    "rate throttled");
            }

            var breach = DetectBreach(state, s);
            if (breach == null) return DdosDecision.Allow;

            state.Offenses++;
            _lastEventUtc = now;

            // With FirewallBlockAfterOffenses = 3, the first and second breaches throttle and the
            // third blocks, unless BlockImmediately turns the first breach into a block.
            if (s.BlockImmediately || state.Offenses >= s.FirewallBlockAfterOffenses)
            {
                state.Blocked = true;
                state.BlockedUntilUtc = now.AddMinutes(s.BlockMinutes);
                // Escalation runs on a background task, so database, firewall and notification
                // work never holds this IP's lock or delays the response.
                QueueEscalation(ip, $"DDoS auto-block: {breach} (offense #{state.Offenses})");
                return new DdosDecision(DdosAction.Block, 0, breach);
            }

            state.ThrottledUntilUtc = now.AddSeconds(s.ThrottleRetryAfterSeconds);
            Interlocked.Increment(ref _totalThrottled);
            return new DdosDecision(DdosAction.Throttle, s.ThrottleRetryAfterSeconds, breach);
        }
    }

    private static string? DetectBreach(IpState st, DdosSettings s)
        => DdosRules.DetectBreach(st.RequestCount, st.Error4xxCount, st.InFlight, s);

    public void RecordResponse(string ip, int statusCode)
    {
        // Only 4xx statuses count, and only for IPs already tracked. The count is cleared whenever
        // BeginRequest restarts the window.
        if (statusCode < 400 || statusCode >= 500) return;
        if (!_ips.TryGetValue(ip, out var state)) return;
        lock (state.Sync) state.Error4xxCount++;
    }

    public void EndRequest(string ip)
    {
        // The greater-than-zero guard keeps InFlight from going negative when EndRequest runs for
        // a request that never incremented it, such as an exempt one.
        if (_ips.TryGetValue(ip, out var state))
            lock (state.Sync)
                if (state.InFlight > 0) state.InFlight--;
    }

    public bool IsExempt(string ip)
    {
        if (string.IsNullOrEmpty(ip)) return false;
        // Configured admin IPs are checked first, then the user whitelist. A null or empty IP is
        // never exempt.
        if (IpUtils.MatchesAny(ip, _adminIps)) return true;
        var wl = _settings.Whitelist;
        return wl != null && wl.Count > 0 && IpUtils.MatchesAny(ip, wl);
    }

    // ═══════════════ settings ═══════════════

    public DdosSettings GetSettings()
    {
        // A copy is returned, so callers cannot edit the live settings.
        lock (_settingsLock) return Clone(_settings);
    }

    public async Task UpdateSettingsAsync(DdosSettings settings, string userId)
    {
        // The clamps bound every stored value. For example, a ratio of 0.05 becomes 0.1 and
        // BlockMinutes is capped at 43200, which is 30 days.
        settings.WindowSeconds = Math.Clamp(settings.WindowSeconds, 1, 300);
        settings.RequestsPerWindow = Math.Max(1, settings.RequestsPerWindow);
        settings.ConcurrentConnLimit = Math.Max(1, settings.ConcurrentConnLimit);
        settings.Error4xxRatioThreshold = Math.Clamp(settings.Error4xxRatioThreshold, 0.1, 1.0);
        settings.ThrottleRetryAfterSeconds = Math.Clamp(settings.ThrottleRetryAfterSeconds, 1, 3600);
        settings.FirewallBlockAfterOffenses = Math.Max(1, settings.FirewallBlockAfterOffenses);
        settings.BlockMinutes = Math.Clamp(settings.BlockMinutes, 1, 60 * 24 * 30);
        // The whitelist entries are trimmed, invalid IPs or CIDRs are dropped, and duplicates are
        // removed case-insensitively.
        settings.Whitelist = (settings.Whitelist ?? new List<string>())
            .Select(x => (x ?? "").Trim())
            .Where(IpUtils.IsValidIpOrCidr)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A clone is stored so later edits to the caller's object cannot reach the live settings.
        // The swap happens before the file write, so a failed write leaves memory already updated.
        lock (_settingsLock) _settings = Clone(settings);
        await SaveSettingsAsync(settings);

        using var scope = _scopeFactory.CreateScope();
        var eventLog = scope.ServiceProvider.GetRequiredService<IEventLogService>();

        // A whitelisted IP must never be blocked — if it already is (e.g. someone
        // pasted their own address), lift the block automatically.
        if (settings.Whitelist.Count > 0)
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // All active blocks are loaded and matched in memory with IpUtils.MatchesAny, so each
            // whitelist entry is tested against every active row.
            var activeBlocks = await db.BlockedIps.Where(b => b.IsActive).ToListAsync();
            var released = activeBlocks.Where(b => IpUtils.MatchesAny(b.IpAddress, settings.Whitelist)).ToList();
            foreach (var b in released) b.IsActive = false;

            if (released.Count > 0)
            {
                // The database release is saved before the firewall rules are removed.
                await db.SaveChangesAsync();
                var firewall = scope.ServiceProvider.GetRequiredService<IFirewallService>();
                foreach (var b in released)
                {
                    // Also dropped from memory and from the firewall so neither the in-process
                    // Blocked flag nor the block rule outlives the database release.
                    ReleaseBlock(b.IpAddress);
                    await firewall.RemoveBlockRuleAsync(b.IpAddress);
                    await eventLog.LogAsync(EventSource.Security, EventType.Info,
                        $"Active block for {b.IpAddress} lifted — now whitelisted.", userId);
                }
            }
        }

        await eventLog.LogAsync(EventSource.Security, EventType.Info,
            $"DDoS protection settings updated (enabled={settings.Enabled}, {settings.RequestsPerWindow}req/{settings.WindowSeconds}s, " +
            $"blockAfter={settings.FirewallBlockAfterOffenses}).", userId);
    }

    // ═══════════════ stats / top talkers ═══════════════

    public DdosStats GetStats()
    {
        var now = DateTime.UtcNow;
        int throttled = 0;
        // This is an unlocked snapshot that counts an IP as throttled while it is throttled or
        // blocked.
        foreach (var st in _ips.Values)
            if (now < st.ThrottledUntilUtc || st.Blocked) throttled++;

        return new DdosStats
        {
            Enabled = _settings.Enabled,
            TrackedIps = _ips.Count,
            CurrentlyThrottled = throttled,
            TotalThrottledRequests = Interlocked.Read(ref _totalThrottled),
            TotalBlocks = Interlocked.Read(ref _totalBlocks),
            LastEventUtc = _lastEventUtc
        };
    }

    /// <summary>Top requesters in the current window (or blocked IPs if higher). Snapshot only.</summary>
    public IReadOnlyList<DdosLiveStat> GetTopTalkers(int count)
    {
        var now = DateTime.UtcNow;
        // Each state is locked only while its fields are copied. Results are sorted with blocked
        // IPs first and then by requests in the current window.
        return _ips.Select(kv =>
        {
            var st = kv.Value;
            lock (st.Sync)
            {
                return new DdosLiveStat
                {
                    IpAddress = kv.Key,
                    RequestsInWindow = st.RequestCount,
                    InFlight = st.InFlight,
                    Offenses = st.Offenses,
                    Status = st.Blocked ? "Blocked"
                           : now < st.ThrottledUntilUtc ? "Throttled" : "Normal",
                    LastSeenUtc = st.LastSeenUtc
                };
            }
        }).OrderByDescending(x => x.Status == "Blocked").ThenByDescending(x => x.RequestsInWindow)
          .Take(count).ToList();
    }

    // ═══════════════ admin actions ═══════════════

    public async Task ManualBlockAsync(string ip, string reason, string userId)
    {
        if (string.IsNullOrWhiteSpace(ip)) return;
        if (IsExempt(ip)) return;

        // A manual block is added even when the dictionary is at capacity, and it uses the current
        // BlockMinutes.
        var state = _ips.GetOrAdd(ip, _ => new IpState { WindowStartUtc = DateTime.UtcNow });
        lock (state.Sync)
        {
            state.Blocked = true;
            state.BlockedUntilUtc = DateTime.UtcNow.AddMinutes(_settings.BlockMinutes);
        }
        // EscalateAsync is awaited directly, bypassing the _escalating dedup, so the admin's user
        // id is recorded and any failure reaches the caller.
        await EscalateAsync(ip, "Manual DDoS block: " + reason, userId);
    }

    // ═══════════════ self-test ═══════════════

    public DdosSelfTestResult RunSelfTest()
    {
        var settings = GetSettings();
        var result = new DdosSelfTestResult();
        if (!settings.Enabled)
        {
            result.Summary = "Protection is DISABLED — all traffic would pass. Enable it, save, then re-test.";
            return result;
        }

        result.Steps.Add($"Current settings: {settings.RequestsPerWindow} requests / {settings.WindowSeconds}s · " +
            $"concurrency limit {settings.ConcurrentConnLimit} · " +
            $"posture {(settings.BlockImmediately ? "block-immediately" : "throttle-first")} · " +
            $"block after {settings.FirewallBlockAfterOffenses} offense(s) for {settings.BlockMinutes} min.");

        // The simulation uses a detached IpState and never touches _ips. InFlight and 4xx stay at
        // zero, so only the request count drives DetectBreach.
        var sim = new IpState();
        int offenses = 0;
        bool blocked = false;
        // At most FirewallBlockAfterOffenses + 1 windows are simulated. With 3 offenses allowed
        // and a breach each window, windows 1 and 2 throttle and window 3 blocks.
        for (int window = 1; window <= settings.FirewallBlockAfterOffenses + 1 && !blocked; window++)
        {
            sim.Error4xxCount = 0;
            int breachAt = -1;
            // Sending five requests beyond RequestsPerWindow gives a budget-based breach room to
            // appear. If none appears, every later window behaves the same and the result is
            // inconclusive.
            int sent = settings.RequestsPerWindow + 5;
            for (int r = 1; r <= sent; r++)
            {
                sim.RequestCount = r;
                if (DetectBreach(sim, settings) != null)
                {
                    breachAt = r;
                    break;
                }
            }
            if (breachAt < 0)
            {
                result.Steps.Add($"Window {window}: sent {sent} requests — no breach detected. Lower the threshold and re-test.");
                continue;
            }
            offenses++;
            result.Steps.Add($"Window {window}: requests 1–{breachAt - 1} allowed (200); " +
                $"request #{breachAt} exceeds the budget → BREACH (offense #{offenses}).");
            if (settings.BlockImmediately || offenses >= settings.FirewallBlockAfterOffenses)
            {
                blocked = true;
                result.Steps.Add($"  → IP would be BLOCKED (403) and a Windows Firewall drop rule added for {settings.BlockMinutes} min.");
                break;
            }
            result.Steps.Add($"  → IP would be THROTTLED (429, Retry-After {settings.ThrottleRetryAfterSeconds}s). " +
                "Sustained flooding escalates next window.");
        }

        result.Passed = blocked;
        result.Summary = result.Passed
            ? $"PASS — a source sustaining this rate is throttled, then blocked after {(settings.BlockImmediately ? 1 : settings.FirewallBlockAfterOffenses)} offense(s)."
            : "INCONCLUSIVE — no block reached in the simulated windows. Review the thresholds.";
        return result;
    }

    // ═══════════════ escalation ═══════════════

    public void ReleaseBlock(string ip) => _ips.TryRemove(ip, out _);

    private void QueueEscalation(string ip, string reason)
    {
        // The entry is removed in finally, so a later block of the same IP can escalate again
        // after this task ends.
        if (!_escalating.TryAdd(ip, 0)) return; // already escalating this IP
        _ = Task.Run(async () =>
        {
            try { await EscalateAsync(ip, reason, null); }
            catch (Exception ex) { _logger.LogWarning(ex, "DDoS escalation failed for {Ip}", ip); }
            finally { _escalating.TryRemove(ip, out _); }
        });
    }

    private async Task EscalateAsync(string ip, string reason, string? userId)
    {
        // Exemption is checked again because the whitelist may have changed between queueing and
        // running. A fresh scope supplies the database context and services for this call.
        if (IsExempt(ip)) return;
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var firewall = scope.ServiceProvider.GetRequiredService<IFirewallService>();
        var eventLog = scope.ServiceProvider.GetRequiredService<IEventLogService>();

        // If an active row already exists, the insert, firewall rule and alert are skipped, but
        // the counter and the audit entry below still happen.
        var already = await db.BlockedIps.AnyAsync(b => b.IpAddress == ip && b.IsActive);
        if (!already)
        {
            db.BlockedIps.Add(new BlockedIp
            {
                IpAddress = ip,
                Reason = reason,
                BlockedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddMinutes(_settings.BlockMinutes),
                IsActive = true
            });
            await db.SaveChangesAsync();

            // A firewall failure is logged rather than thrown, so the saved database block stays
            // in place.
            try { await firewall.AddBlockRuleAsync(ip, reason); }
            catch (Exception ex)
            {
                await eventLog.LogAsync(EventSource.Security, EventType.Warning,
                    $"DDoS firewall block rule failed for {ip}: {ex.Message}", userId);
            }

            try
            {
                var notif = scope.ServiceProvider.GetRequiredService<INotificationService>();
                await notif.SendAlertAsync("SelneVex: IP auto-blocked (DDoS)",
                    $"Source {ip} was blocked by DDoS protection at {DateTime.UtcNow:u} UTC.\nReason: {reason}");
            }
            catch (Exception ex) { _logger.LogWarning(ex, "DDoS block notification failed for {Ip}", ip); }
        }

        // This counts every escalation that passed the exemption check, including those that found
        // an existing active row.
        Interlocked.Increment(ref _totalBlocks);
        _lastEventUtc = DateTime.UtcNow;
        await eventLog.LogAsync(EventSource.Security, EventType.Warning,
            $"IP {ip} blocked by DDoS protection — {reason}.", userId);
    }

    // ═══════════════ housekeeping ═══════════════

    private void Prune()
    {
        try
        {
            // Refresh the admin whitelist in case appsettings changed.
            _adminIps = _config.GetSection("Security:AdminAllowedIPs").Get<string[]>() ?? Array.Empty<string>();

            var now = DateTime.UtcNow;
            // Idle means unseen for at least 300 seconds or four windows, whichever is longer. A
            // 10-second window gives 300 seconds and a 120-second window gives 480.
            var idleCutoff = TimeSpan.FromSeconds(Math.Max(300, _settings.WindowSeconds * 4));
            foreach (var kv in _ips)
            {
                var st = kv.Value;
                lock (st.Sync)
                {
                    bool idle = now - st.LastSeenUtc > idleCutoff;
                    bool blockExpired = st.Blocked && now >= st.BlockedUntilUtc;
                    // Entries with requests in flight or an unexpired block are kept, so an active
                    // block is never lost before it expires.
                    if (idle && st.InFlight == 0 && (!st.Blocked || blockExpired))
                        _ips.TryRemove(kv.Key, out _);
                }
            }

            if (_ips.Count > _maxTracked)
            {
                // If the dictionary is still over capacity, the least recently seen entries that
                // are not blocked are evicted until it is back at _maxTracked.
                var oldest = _ips.Where(kv => !kv.Value.Blocked)
                    .OrderBy(kv => kv.Value.LastSeenUtc)
                    .Take(_ips.Count - _maxTracked)
                    .Select(kv => kv.Key).ToList();
                foreach (var k in oldest) _ips.TryRemove(k, out _);
            }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "DDoS prune failed"); }
    }

    // ═══════════════ settings persistence ═══════════════

    private DdosSettings LoadSettings()
    {
        try
        {
            // A readable state file wins over configuration. Values loaded here go through none of
            // the clamping done in UpdateSettingsAsync.
            if (File.Exists(_statePath))
            {
                var s = JsonSerializer.Deserialize<DdosSettings>(File.ReadAllText(_statePath));
                if (s != null) return s;
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed reading DDoS state file; seeding defaults"); }

        // When there is no usable file, defaults come from the Security:Ddos section and are
        // written back on a best-effort basis, with write errors ignored.
        var defaults = new DdosSettings();
        _config.GetSection("Security:Ddos").Bind(defaults);
        try { File.WriteAllText(_statePath, JsonSerializer.Serialize(defaults, JsonOpts)); } catch { }
        return defaults;
    }

    private async Task SaveSettingsAsync(DdosSettings settings)
    {
        var dir = Path.GetDirectoryName(_statePath);
        // The directory is created first so the first save succeeds on a fresh install path.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(_statePath, JsonSerializer.Serialize(settings, JsonOpts));
    }

    /// <summary>
    /// Only the properties listed here survive GetSettings and UpdateSettingsAsync, so a new
    /// DdosSettings property must be added here too. The whitelist is copied into a new list.
    /// </summary>
    private static DdosSettings Clone(DdosSettings s) => new()
    {
        Enabled = s.Enabled,
        RequestsPerWindow = s.RequestsPerWindow,
        WindowSeconds = s.WindowSeconds,
        ConcurrentConnLimit = s.ConcurrentConnLimit,
        Error4xxRatioThreshold = s.Error4xxRatioThreshold,
        ThrottleStatusCode = s.ThrottleStatusCode,
        ThrottleRetryAfterSeconds = s.ThrottleRetryAfterSeconds,
        BlockImmediately = s.BlockImmediately,
        FirewallBlockAfterOffenses = s.FirewallBlockAfterOffenses,
        BlockMinutes = s.BlockMinutes,
        Whitelist = s.Whitelist == null ? new List<string>() : new List<string>(s.Whitelist)
    };

    /// <summary>
    /// Disposing stops the prune timer, after which idle entries are no longer evicted.
    /// </summary>
    public void Dispose() => _pruneTimer.Dispose();

    /// <summary>
    /// Every field is read and written under Sync, except the unlocked reads done by GetStats and
    /// Prune's capacity trim.
    /// </summary>
    private sealed class IpState
    {
        public readonly object Sync = new();
        public DateTime WindowStartUtc;
        public int RequestCount;
        public int Error4xxCount;
        public int InFlight;
        public int Offenses;
        public DateTime ThrottledUntilUtc;
        public bool Blocked;
        public DateTime BlockedUntilUtc;
        public DateTime LastSeenUtc;
    }
}
