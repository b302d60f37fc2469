/*
 * Manages the licence state for the panel. One process-wide LicenseState is cached in a static
 * field. It is loaded lazily from a DPAPI-encrypted file, or created as a fresh trial, and it
 * answers feature and validity questions using the static plan tables. ActivateAsync and
 * ValidateAsync post forms to the licence server's slm_activate and slm_check actions, build or
 * update the state, apply the plan's quotas, swap it into the cache under the lock and write it
 * back to disk. DeactivateAsync releases the server slot, deletes the file and clears the cache,
 * so the next GetState call starts a new trial. When validation can't reach the server, a
 * configurable grace period counted from the last successful online check decides validity.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelneVex.Models;

namespace SelneVex.Services;

public class LicenseService : ILicenseService
{
    /// <summary>
    /// Guards creation and replacement of _state; GetState reads the field first without taking it.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Static, so every LicenseService instance shares one cached licence; null means not loaded
    /// yet or just deactivated.
    /// </summary>
    private static LicenseState? _state;

    /// <summary>
    /// Features available per plan. Enterprise gets everything.
    /// </summary>
    private static readonly Dictionary<string, HashSet<Feature>> _planFeatures = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Trial"] = new()
        {
            Feature.DomainManagement, Feature.DatabaseManagement, Feature.EmailAccounts,
            Feature.DnsManager, Feature.SslCertificates, Feature.FtpManager,
            Feature.PhpHosting, Feature.CronJobs,
            Feature.RedirectsManager, Feature.EmailForwarders,
        },
        ["Pro"] = new()
        {
            Feature.DomainManagement, Feature.DatabaseManagement, Feature.EmailAccounts,
            Feature.DnsManager, Feature.SslCertificates, Feature.FtpManager,
            Feature.PhpHosting, Feature.DotNetHosting, Feature.DotNetCoreHosting, Feature.NodeJsHosting,
            Feature.CronJobs, Feature.RedirectsManager, Feature.EmailForwarders,
            Feature.Notifications, Feature.SslAutoRenew, Feature.Firewall,
            Feature.BackupManager, Feature.GitDeployer,
            Feature.BandwidthMonitor, Feature.WebStatistics, Feature.DbWebAccess,
            Feature.SecurityCenter,
        },
        ["Max"] = new()
        {
            Feature.DomainManagement, Feature.DatabaseManagement, Feature.EmailAccounts,
            Feature.DnsManager, Feature.SslCertificates, Feature.FtpManager,
            Feature.PhpHosting, Feature.DotNetHosting, Feature.DotNetCoreHosting, Feature.NodeJsHosting,
            Feature.CronJobs, Feature.RedirectsManager, Feature.EmailForwarders,
            Feature.Notifications, Feature.SslAutoRenew, Feature.Firewall,
            Feature.BackupManager, Feature.GitDeployer,
            Feature.BandwidthMonitor, Feature.WebStatistics, Feature.DbWebAccess,
            Feature.SecurityCenter,
            Feature.UserManagement, Feature.HostingPlans,
        },
        ["Enterprise"] = new(Enum.GetValues<Feature>()),
    };

    /// <summary>
    /// Quota limits per plan. -1 = unlimited.
    /// </summary>
    private static readonly Dictionary<string, PlanQuota> _planQuotas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Trial"]      = new(Domains: 1,   Subdomains: 5,    Databases: 1,   EmailAccounts: 5,   FtpUsers: 5,   Resellers: 0, Machines: 1),
        ["Pro"]        = new(Domains: 10,  Subdomains: 100,  Databases: 10,  EmailAccounts: 50,  FtpUsers: 50,  Resellers: 0, Machines: 1),
        ["Max"]        = new(Domains: 50,  Subdomains: 500,  Databases: 50,  EmailAccounts: 100, FtpUsers: 100, Resellers: 10, Machines: 1),
        ["Enterprise"] = new(Domains: -1,  Subdomains: -1,   Databases: -1,  EmailAccounts: -1,  FtpUsers: -1,  Resellers: -1, Machines: -1),
    };

    /// <summary>
    /// Server URL, secret key, token path, trial length and grace period are read from here each
    /// time they are needed.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly IEventLogService _eventLog;
    private readonly IHttpClientFactory _httpFactory;

    public LicenseService(
        Microsoft.Extensions.Configuration.IConfiguration config,
        IEventLogService eventLog,
        IHttpClientFactory httpFactory)
    {
        _config = config;
        _eventLog = eventLog;
        _httpFactory = httpFactory;
    }

    // ── Public API ────────────────────────────────────────────────────────────

    public bool IsValid()
    {
        // Validity needs both the stored flag and an unexpired ExpiresAt, and a null expiry means
        // none. A trial has ExpiresAt equal to its end date, so it lapses here even before
        // ValidateAsync runs.
        var state = GetState();
        return state.IsValid && (state.ExpiresAt == null || state.ExpiresAt.Value > DateTime.UtcNow);
    }

    public LicenseState GetState()
    {
        // Double-checked lazy load: a fast path without the lock, then a recheck inside it so
        // concurrent first callers read the file only once.
        if (_state is not null)
            return _state;

        lock (_lock)
        {
            if (_state is not null) return _state;
            _state = LoadState();
            return _state;
        }
    }

    public bool HasFeature(Feature feature)
    {
        // Plan lookup ignores case; a plan name absent from the feature table, such as "Starter",
        // gives false for every feature.
        if (!IsValid()) return false;
        return _planFeatures.TryGetValue(GetState().Plan, out var features)
               && features.Contains(feature);
    }

    public void RequireFeature(Feature feature)
    {
        // Checked before HasFeature so the caller gets a distinct message for an invalid licence
        // versus a plan lacking the feature.
        if (!IsValid())
            throw new InvalidOperationException("License is not valid. Please activate at /activate.");
        if (!HasFeature(feature))
            throw new InvalidOperationException(
                $"Feature '{feature}' is not available on the {GetState().Plan} plan. Please upgrade.");
    }

    public async Task<(bool Success, string Message)> ActivateAsync(string licenseKey)
    {
        // Trimming comes before the empty check, so whitespace-only keys are rejected; a null key
        // throws here, outside the try.
        licenseKey = licenseKey.Trim();
        if (string.IsNullOrEmpty(licenseKey))
            return (false, "License key cannot be empty.");

        try
        {
            // The fingerprint is sent as registered_domain, so the server counts this machine as
            // one registration; it is also stored as ActivationToken for deactivation.
            var fingerprint = GetMachineFingerprint();
            var http = _httpFactory.CreateClient("license");

            var activateContent = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["secret_key"]        = SecretKey(),
                ["license_key"]       = licenseKey,
                ["registered_domain"] = fingerprint,
                ["item_reference"]    = "SelneVex",
            });

            // The activate call doesn't give plan or expiry; the slm_check call below reads those.
            var activateResp = await http.PostAsync(SlmUrl("slm_activate"), activateContent);
            var activateBody = await activateResp.Content.ReadAsStringAsync();

            await _eventLog.LogAsync(EventSource.License, EventType.Info,
                $"SLM activate response (HTTP {(int)activateResp.StatusCode}): {activateBody}");

            // Only an HTTP failure stops here; a 2xx body that rejects the key is caught by the
            // check result afterwards.
            if (!activateResp.IsSuccessStatusCode)
                return (false, $"License server returned HTTP {(int)activateResp.StatusCode}. Check Server URL in Panel Settings.");

            var (plan, expiry, maxReg, curReg, checkResult) = await CheckLicenseDetailsAsync(http, licenseKey);

            await _eventLog.LogAsync(EventSource.License, EventType.Info,
                $"SLM check result after activation: result={checkResult} plan={plan} expiry={expiry}");

            // checkResult is "active" only when the server reports success and status active;
            // otherwise it holds the status or the failing result text.
            if (checkResult != "active")
            {
                var errMsg = "License key not found or invalid. Please check the key and try again.";
                try
                {
                    // The activation response's "message" replaces the generic text when the body
                    // parses and the field is non-empty; parse errors keep the generic text.
                    var doc = JsonDocument.Parse(activateBody);
                    var m = GetStr(doc.RootElement, "message");
                    if (!string.IsNullOrEmpty(m)) errMsg = m;
                }
                catch { }

                // Only the last four characters of the key go into this log line.
                await _eventLog.LogAsync(EventSource.License, EventType.Warning,
                    "License activation rejected for key ..." + Last4(licenseKey) + ": " + errMsg);

                return (false, errMsg);
            }

            // A fresh paid state replaces any trial: with IsTrial false and no TrialEndsAt,
            // ValidateAsync takes the online-check branch from now on.
            var state = new LicenseState
            {
                Plan             = plan,
                IsTrial          = false,
                IsValid          = true,
                LicenseKey       = licenseKey,
                ActivationToken  = fingerprint,
                ActivationsCount = curReg,
                ActivationsLimit = maxReg,
                ExpiresAt        = expiry,
                LastValidated    = DateTime.UtcNow,
                LastOnlineCheck  = DateTime.UtcNow
            };

            ApplyQuota(state);

            // The cache is swapped before persisting, so callers see the new plan even if the disk
            // write fails, which PersistStateAsync only logs.
            lock (_lock) { _state = state; }
            await PersistStateAsync(state);

            // The date is written as year-month-day; a null expiry is reported as none.
            var expiryStr = expiry.HasValue ? $"valid until {expiry.Value:yyyy-MM-dd}" : "no expiry date";
            await _eventLog.LogAsync(EventSource.License, EventType.Info,
                $"License activated: Plan={plan} {expiryStr} Activations={curReg}/{maxReg}");
            return (true, $"License activated — {plan} plan, {expiryStr}.");
        }
        catch (HttpRequestException ex)
        {
            // Also reached when slm_check returns a non-2xx status, because
            // CheckLicenseDetailsAsync throws HttpRequestException for that.
            await _eventLog.LogAsync(EventSource.License, EventType.Error,
                "License server unreachable during activation: " + ex.Message);
            return (false, "Cannot reach license server. Check the Server URL in Panel Settings → License Server.");
        }
        catch (Exception ex)
        {
            // Other failures land here, such as a missing ServerUrl or SecretKey or a non-JSON
            // check body, and the exception text goes back to the caller.
            await _eventLog.LogAsync(EventSource.License, EventType.Error,
                "License activation error: " + ex.Message);
            return (false, "Activation error: " + ex.Message);
        }
    }

    public async Task<bool> ValidateAsync()
    {
        var state = GetState();

        // Trials are judged only by TrialEndsAt. This branch doesn't contact the server or persist
        // the new flag.
        if (state.IsTrial)
        {
            state.IsValid = state.TrialEndsAt > DateTime.UtcNow;
            if (!state.IsValid)
                await _eventLog.LogAsync(EventSource.License, EventType.Warning,
                    "Trial period expired.");
            return state.IsValid;
        }

        // A non-trial state with no key can't be checked online, so it is marked invalid and
        // saved.
        if (string.IsNullOrEmpty(state.LicenseKey))
        {
            state.IsValid = false;
            await PersistStateAsync(state);
            return false;
        }

        try
        {
            var http = _httpFactory.CreateClient("license");
            var (plan, expiry, maxReg, curReg, checkResult) = await CheckLicenseDetailsAsync(http, state.LicenseKey);

            // Example: the server reports "active" with an expiry already past, so IsValid is
            // false even though the check succeeded.
            state.IsValid           = checkResult == "active" && (expiry == null || expiry.Value > DateTime.UtcNow);
            // Keeps the old plan when the server gives none, or gives the "Starter" fallback while
            // a plan is known. Example: stored "Pro", key now inactive, check returns "Starter",
            // so Plan stays "Pro" and IsValid becomes false.
            state.Plan              = string.IsNullOrEmpty(plan) || (plan == "Starter" && !string.IsNullOrEmpty(state.Plan))
                                       ? state.Plan : plan;
            state.ExpiresAt         = expiry;
            state.LastValidated     = DateTime.UtcNow;
            state.LastOnlineCheck   = DateTime.UtcNow;
            state.ActivationsCount  = curReg;
            state.ActivationsLimit  = maxReg;

            // Quotas are reapplied because the plan may have changed above.
            ApplyQuota(state);

            lock (_lock) { _state = state; }
            await PersistStateAsync(state);

            if (!state.IsValid)
                await _eventLog.LogAsync(EventSource.License, EventType.Warning,
                    "License is no longer active on the license server.");

            return state.IsValid;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Offline — apply grace period
            var gracePeriodDays = _config.GetValue("License:GracePeriodDays", 30);
            // Example with the default 30 days: a last online check 29.5 days ago gives grace, 31
            // days gives none, and a state never checked online never gets grace. Only
            // HttpRequestException and TaskCanceledException reach here; others propagate.
            var graceOk = state.LastOnlineCheck is not null
                && (DateTime.UtcNow - state.LastOnlineCheck.Value).TotalDays <= gracePeriodDays;

            await _eventLog.LogAsync(EventSource.License, EventType.Warning,
                $"License server unreachable. " +
                (graceOk ? $"Grace period active ({gracePeriodDays}d)." : "Grace period expired — license invalid.") +
                $": {ex.Message}");

            // LastOnlineCheck is left untouched, so the grace window keeps counting from the last
            // real success.
            state.IsValid = graceOk;
            await PersistStateAsync(state);
            return state.IsValid;
        }
    }

    public async Task DeactivateAsync()
    {
        var state = GetState();
        // Must match the path used by LoadState and PersistStateAsync, or the wipe misses the
        // file.
        var tokenPath = _config["License:TokenStoragePath"] ?? @"C:\selnevex.com\data\license.dat";

        // Tell SLM server to free this activation slot
        if (!string.IsNullOrEmpty(state.LicenseKey))
        {
            try
            {
                var http = _httpFactory.CreateClient("license");
                var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["secret_key"]        = SecretKey(),
                    ["license_key"]       = state.LicenseKey,
                    ["registered_domain"] = state.ActivationToken ?? GetMachineFingerprint(),
                });
                // The response isn't inspected; any reply, or any exception below, counts as done.
                await http.PostAsync(SlmUrl("slm_deactivate"), content);
            }
            catch { /* best-effort — don't block local wipe if server unreachable */ }
        }

        // With the file gone, the next GetState finds nothing and creates a new trial with a fresh
        // end date.
        if (File.Exists(tokenPath))
            File.Delete(tokenPath);

        // Clearing under the lock forces the next GetState to reload.
        lock (_lock) { _state = null; }

        await _eventLog.LogAsync(EventSource.License, EventType.Info, "License deactivated.");
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    /// <summary>
    /// Calls SLM slm_check and parses product_ref (plan) + date_expiry.
    /// Returns "Starter" with no activations when the key is inactive or unknown.
    /// </summary>
    private async Task<(string Plan, DateTime? Expiry, int MaxReg, int CurReg, string CheckResult)> CheckLicenseDetailsAsync(
        HttpClient http, string licenseKey)
    {
        // The check needs only the secret and the key, not the machine fingerprint.
        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["secret_key"]  = SecretKey(),
            ["license_key"] = licenseKey,
        });

        var resp = await http.PostAsync(SlmUrl("slm_check"), content);
        var body = await resp.Content.ReadAsStringAsync();

        // Turning a non-2xx status into HttpRequestException makes ValidateAsync treat it as
        // offline and apply the grace period.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"SLM check returned HTTP {(int)resp.StatusCode}: {body}");

        // A non-JSON body throws JsonException, which isn't caught here.
        var doc  = JsonDocument.Parse(body);
        var root = doc.RootElement;

        var result = GetStr(root, "result") ?? "";
        var status = GetStr(root, "status") ?? "";

        // Example: result "success" with status "expired" returns "expired"; result "error"
        // returns "error". The plan is "Starter" with zero counts, but the expiry is still parsed.
        if (result != "success" || status != "active")
            return ("Starter", ParseDate(GetStr(root, "date_expiry")), 0, 0,
                    result == "success" ? status : result);

        var rawPlan = GetStr(root, "product_ref")?.Trim() ?? "";
        // product_ref is kept only if it matches a feature-table key, ignoring case; anything else
        // becomes "Starter".
        var plan    = string.IsNullOrEmpty(rawPlan) || !_planFeatures.ContainsKey(rawPlan) ? "Starter" : rawPlan;
        var expiry  = ParseDate(GetStr(root, "date_expiry"));

        // A missing or non-numeric max_allowed_domains defaults to 1. GetStr gives a JSON number's
        // text, so 3 and "3" both parse.
        var maxReg = int.TryParse(GetStr(root, "max_allowed_domains"), out var mr) ? mr : 1;

        var curReg = 0;
        // The current count is the array length; a missing or non-array field means zero.
        if (root.TryGetProperty("registered_domains", out var regDomains) && regDomains.ValueKind == JsonValueKind.Array)
            curReg = regDomains.GetArrayLength();

        return (plan, expiry, maxReg, curReg, "active");
    }

    /// <summary>
    /// Hashes "cpu:mac:machineName" with SHA-256 and keeps the first 16 lowercase hex characters,
    /// which is 64 bits. If WMI throws, only the machine name is hashed, so the result differs from
    /// the WMI-based value on the same machine.
    /// </summary>
    private static string GetMachineFingerprint()
    {
        try
        {
            // Only the first processor and the first matching physical adapter are used, in
            // whatever order WMI returns them.
            var cpuId  = GetWmiValue("Win32_Processor",      "ProcessorId");
            var macRaw = GetWmiValue("Win32_NetworkAdapter", "MACAddress",
                                     where: "PhysicalAdapter = true AND MACAddress IS NOT NULL");
            var raw    = $"{cpuId}:{macRaw}:{Environment.MachineName}";
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))
                          .ToLowerInvariant()[..16];
        }
        catch
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)))
                          .ToLowerInvariant()[..16];
        }
    }

    private static string GetWmiValue(string wmiClass, string property, string? where = null)
    {
        // The WHERE clause is appended only when given; callers here pass constant strings.
        var query = $"SELECT {property} FROM {wmiClass}" + (where != null ? $" WHERE {where}" : "");
        using var searcher = new ManagementObjectSearcher(query);
        using var results  = searcher.Get();
        // Returns the first object's property as text, or an empty string for a null property or
        // no rows; the using disposes the object before returning.
        foreach (ManagementObject obj in results)
            using (obj) return obj[property]?.ToString() ?? "";
        return "";
    }

    /// <summary>
    /// Trailing slashes are trimmed so the URL gets one slash before the query string. It throws
    /// when unset, which ActivateAsync reports as a generic error.
    /// </summary>
    private string SlmUrl(string action) =>
        (_config["License:ServerUrl"]
            ?? throw new InvalidOperationException("License:ServerUrl not configured."))
            .TrimEnd('/') + "/?slm_action=" + action;

    /// <summary>
    /// Throws when unset, as SlmUrl does, before any request is sent.
    /// </summary>
    private string SecretKey() =>
        _config["License:SecretKey"]
            ?? throw new InvalidOperationException("License:SecretKey not configured.");

    private LicenseState LoadState()
    {
        var tokenPath = _config["License:TokenStoragePath"] ?? @"C:\selnevex.com\data\license.dat";
        // The trial length defaults to 14 days.
        var trialDays = _config.GetValue("License:TrialDays", 14);

        if (File.Exists(tokenPath))
        {
            try
            {
                // The file holds base64 DPAPI output with LocalMachine scope, so it decrypts only
                // on the machine that wrote it; a copied or corrupt file falls through to a new
                // trial.
                var encrypted = File.ReadAllText(tokenPath).Trim();
                var json      = DecryptDpapi(encrypted);
                var loaded    = JsonSerializer.Deserialize<LicenseState>(json);
                // Deserializing JSON null gives null, which also falls through to a new trial.
                if (loaded != null)
                {
                    // Quotas are recomputed from the plan rather than taken from the stored limit
                    // fields.
                    ApplyQuota(loaded);
                    return loaded;
                }
            }
            catch { /* treat as corrupted — reset to trial */ }
        }

        // The trial has no LastOnlineCheck and no key; ExpiresAt equals TrialEndsAt, so both
        // IsValid and ValidateAsync end it at the same moment.
        var trial = new LicenseState
        {
            Plan           = "Trial",
            IsTrial        = true,
            IsValid        = true,
            TrialEndsAt    = DateTime.UtcNow.AddDays(trialDays),
            ExpiresAt      = DateTime.UtcNow.AddDays(trialDays),
            LastValidated  = DateTime.UtcNow
        };

        try
        {
            // Write errors are ignored; the trial is still returned and lives only in memory.
            Directory.CreateDirectory(Path.GetDirectoryName(tokenPath)!);
            File.WriteAllText(tokenPath, EncryptDpapi(JsonSerializer.Serialize(trial)));
        }
        catch { }

        return trial;
    }

    /// <summary>
    /// Errors are logged, not thrown, so callers go on with the in-memory state; a failure while
    /// logging is swallowed too.
    /// </summary>
    private async Task PersistStateAsync(LicenseState state)
    {
        try
        {
            var tokenPath = _config["License:TokenStoragePath"] ?? @"C:\selnevex.com\data\license.dat";
            var json      = JsonSerializer.Serialize(state);
            var encrypted = EncryptDpapi(json);
            Directory.CreateDirectory(Path.GetDirectoryName(tokenPath)!);
            await File.WriteAllTextAsync(tokenPath, encrypted);
        }
        catch (Exception ex)
        {
            try
            {
                await _eventLog.LogAsync(EventSource.License, EventType.Error,
                    "Failed to persist license state: " + ex.GetType().Name + ": " + ex.Message);
            }
            catch { /* last resort — cannot do anything */ }
        }
    }

    /// <summary>
    /// Uses LocalMachine scope with no extra entropy; base64 lets the bytes be stored as text and
    /// trimmed on read.
    /// </summary>
    private static string EncryptDpapi(string data)
    {
        var bytes     = Encoding.UTF8.GetBytes(data);
        var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(encrypted);
    }

    private static string DecryptDpapi(string encrypted)
    {
        var bytes     = Convert.FromBase64String(encrypted);
        var decrypted = ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(decrypted);
    }

    private static void ApplyQuota(LicenseState state)
    {
        // Plans without a quota entry, such as "Starter", get Trial limits.
        if (!_planQuotas.TryGetValue(state.Plan, out var q))
            q = _planQuotas["Trial"];

        state.MaxDomains      = q.Domains;
        state.MaxSubdomains   = q.Subdomains;
        state.MaxDatabases    = q.Databases;
        state.MaxEmailAccounts = q.EmailAccounts;
        state.MaxFtpUsers     = q.FtpUsers;
        state.MaxResellers    = q.Resellers;
        state.MaxMachines     = q.Machines;
    }

    // ── JSON + string helpers ─────────────────────────────────────────────────

    private static string? GetStr(JsonElement el, string key)
    {
        // Non-string values come back as their JSON text, so a number 5 becomes "5"; a missing key
        // gives null.
        if (!el.TryGetProperty(key, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
    }

    private static DateTime? ParseDate(string? raw)
    {
        // An all-zero date string means no expiry. Parsing uses the current culture, and an
        // unspecified time is treated as local before conversion to UTC.
        if (string.IsNullOrEmpty(raw) || raw == "0000-00-00 00:00:00") return null;
        if (!DateTime.TryParse(raw, out var dt)) return null;
        return dt.ToUniversalTime();
    }

    /// <summary>
    /// Keys shorter than four characters are returned whole.
    /// </summary>
    private static string Last4(string key) =>
        key.Length >= 4 ? key[^4..] : key;

    /// <summary>
    /// One limit per resource, copied field by field into the state by ApplyQuota.
    /// </summary>
    private record PlanQuota(
        int Domains, int Subdomains, int Databases, int EmailAccounts,
        int FtpUsers, int Resellers, int Machines);
}
