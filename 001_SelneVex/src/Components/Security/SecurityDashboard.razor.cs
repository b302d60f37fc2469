/*
 * Renders an admin-only security page. It loads sessions, blocked IPs, security events and user
 * data once at start and again after each admin action. It reads DDoS and service-flood settings
 * and kernel hardening status only at start, on save or after hardening is applied, so unsaved
 * edits to those settings survive the reloads. A timer refreshes only the live counters. Whitelist
 * edits change just the local settings object until the matching save method sends it to its
 * service.
 */
#nullable enable
using System.Threading;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using SelneVex.Data;
using SelneVex.Services;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Identity;
using SelneVex.Models;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using MudBlazor;

namespace SelneVex.Components.Security;

[Authorize(Roles = "Admin")]
[Route("/security")]
public partial class SecurityDashboard : ComponentBase, IDisposable
{
    /// <summary>
    /// Number of users in the Admin role whose MfaEnabled is false; recomputed on each LoadAsync.
    /// </summary>
    private int _mfaNonCompliant;
    /// <summary>
    /// Created in OnInitializedAsync and disposed in Dispose; without disposal it would keep firing
    /// after the component is gone.
    /// </summary>
    private Timer? _timer;

    // ── DDoS status ────────────────────────────────────────────
    private SelneVex.Models.DdosSettings? _ddosSettings;
    private Models.DdosSelfTestResult? _selfTest;

    // ── Service Flood status ───────────────────────────────────
    private Models.ServiceFloodSettings? _sfSettings;
    private Models.DdosSelfTestResult? _sfSelfTest;

    [Inject] private SessionTrackingService Sessions { get; set; } = default!;
    [Inject] private SecurityAuditService Audit { get; set; } = default!;
    [Inject] private IEventLogService EventLogSvc { get; set; } = default!;
    [Inject] private IDdosProtectionService Ddos { get; set; } = default!;
    [Inject] private IServiceFloodProtectionService ServiceFlood { get; set; } = default!;
    [Inject] private DdosKernelHardeningService Kernel { get; set; } = default!;
    [Inject] private UserManager<AppUser> UserManager { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    private List<ActiveSession> _activeSessions = new();
    private List<BlockedIp> _blockedIps = new();
    private List<EventLog> _recentSecurityEvents = new();
    /// <summary>
    /// Maps a user id to a display label: email, else user name, else the id itself.
    /// </summary>
    private Dictionary<string, string> _userNames = new();
    private DdosStats _ddosStats = new();
    private IReadOnlyList<DdosLiveStat> _topTalkers = Array.Empty<DdosLiveStat>();
    private KernelHardeningStatus _kernel = new();
    private ServiceFloodStats _sfStats = new();
    private IReadOnlyList<ServiceFloodStat> _sfOffenders = Array.Empty<ServiceFloodStat>();
    private string _newWhitelistIp = string.Empty;
    private string _sfNewWhitelistIp = string.Empty;
    /// <summary>
    /// Empty when the authenticated user has no id claim; this value is passed as the acting user
    /// to session, block and settings calls.
    /// </summary>
    private string _userId = string.Empty;

    protected override async Task OnInitializedAsync()
    {
        _userId = UserManager.GetUserId((await AuthState.GetAuthenticationStateAsync()).User) ?? string.Empty;
        await LoadAsync();
        _ddosSettings = Ddos.GetSettings();
        _sfSettings = ServiceFlood.GetSettings();
        _kernel = Kernel.GetStatus();
        // Live counters refresh every 10 seconds; settings being edited are left alone.
        _timer = new Timer(_ => InvokeAsync(() => { LoadLiveStats(); StateHasChanged(); }), null,
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    private async Task LoadAsync()
    {
        _activeSessions = await Sessions.GetActiveSessionsAsync();
        _blockedIps = await Audit.GetBlockedIpsAsync();
        (_recentSecurityEvents, _) = await EventLogSvc.GetPagedAsync(null, EventSource.Security,
            DateTime.UtcNow.AddHours(-24), null, 1, 100);
        _userNames = await UserManager.Users.ToDictionaryAsync(u => u.Id, u => u.Email ?? u.UserName ?? u.Id);
        _mfaNonCompliant = (await UserManager.GetUsersInRoleAsync("Admin")).Count(u => !u.MfaEnabled);
        // Live counters are reloaded here too, so each action also shows fresh counters.
        LoadLiveStats();
    }

    private void LoadLiveStats()
    {
        _ddosStats = Ddos.GetStats();
        // Only the 20 top entries from each service are shown.
        _topTalkers = Ddos.GetTopTalkers(20);
        _sfStats = ServiceFlood.GetStats();
        _sfOffenders = ServiceFlood.GetTopOffenders(20);
    }

    public void Dispose() => _timer?.Dispose();

    private async Task KillAllSessionsAsync()
    {
        // The admin's own sessions are kept so the admin is not signed out.
        var n = await Sessions.KillAllSessionsAsync(_userId);
        // Reports the count returned by the service.
        Snackbar.Add($"{n} session(s) ended.", Severity.Success);
        await LoadAsync();
    }

    private async Task KillSessionAsync(string sessionId)
    {
        await Sessions.KillSessionAsync(sessionId);
        Snackbar.Add("Session ended.", Severity.Success);
        await LoadAsync();
    }

    private async Task UnblockIpAsync(int id)
    {
        await Audit.UnblockIpAsync(id);
        Snackbar.Add("IP unblocked.", Severity.Success);
        await LoadAsync();
    }

    /// <summary>
    /// Maps Warning and Error to their matching colors; any other event type shows as Info.
    /// </summary>
    private static Color GetTypeColor(EventType type) => type switch
    {
        EventType.Warning => Color.Warning,
        EventType.Error => Color.Error,
        _ => Color.Info
    };

    /// <summary>
    /// Exact, case-sensitive match; any status other than "Blocked" or "Throttled" gets the default
    /// color.
    /// </summary>
    private static Color StatusColor(string status) => status switch
    {
        "Blocked" => Color.Error,
        "Throttled" => Color.Warning,
        _ => Color.Default
    };

    private async Task SaveDdosSettingsAsync()
    {
        try
        {
            await Ddos.UpdateSettingsAsync(_ddosSettings!, _userId);
            // Settings are re-read after the update so the form shows what the service holds; on
            // failure the catch keeps the unsaved edits in place.
            _ddosSettings = Ddos.GetSettings();
            Snackbar.Add("DDoS settings saved.", Severity.Success);
            await LoadAsync();
        }
        catch (Exception ex) { Snackbar.Add("Save failed: " + ex.Message, Severity.Error); }
    }

    private void AddWhitelistIp()
    {
        var ip = _newWhitelistIp.Trim();
        if (!IpUtils.IsValidIpOrCidr(ip)) { Snackbar.Add("Enter a valid IP or CIDR.", Severity.Warning); return; }
        // Duplicates are checked case-insensitively, so an IPv6 entry written in different letter
        // case is added only once.
        if (!_ddosSettings!.Whitelist.Contains(ip, StringComparer.OrdinalIgnoreCase)) _ddosSettings.Whitelist.Add(ip);
        // The box is cleared only after a valid entry; invalid text stays so it can be corrected.
        _newWhitelistIp = string.Empty;
    }

    /// <summary>
    /// Changes only the local settings until SaveDdosSettingsAsync runs.
    /// </summary>
    private void RemoveWhitelistIp(string ip) => _ddosSettings!.Whitelist.Remove(ip);

    private void RunSelfTest() => _selfTest = Ddos.RunSelfTest();

    private async Task ManualBlockAsync(string ip)
    {
        try
        {
            // Every manual block from this page carries the same fixed reason text.
            await Ddos.ManualBlockAsync(ip, "blocked from Security Center", _userId);
            Snackbar.Add($"{ip} blocked.", Severity.Success);
            await LoadAsync();
        }
        catch (Exception ex) { Snackbar.Add("Block failed: " + ex.Message, Severity.Error); }
    }

    private async Task ApplyHardeningAsync()
    {
        var ok = await Kernel.ApplyHardeningAsync();
        Snackbar.Add(ok ? "TCP/IP hardening applied; a reboot may be needed." : "Could not apply hardening (see event log).",
            ok ? Severity.Success : Severity.Error);
        // Status is re-read whether or not the apply succeeded.
        _kernel = Kernel.GetStatus();
    }

    private void AddSfWhitelistIp()
    {
        // Same trimming, validation and case-insensitive duplicate rules as AddWhitelistIp,
        // applied to the service-flood list.
        var ip = _sfNewWhitelistIp.Trim();
        if (!IpUtils.IsValidIpOrCidr(ip)) { Snackbar.Add("Enter a valid IP or CIDR.", Severity.Warning); return; }
        if (!_sfSettings!.Whitelist.Contains(ip, StringComparer.OrdinalIgnoreCase)) _sfSettings.Whitelist.Add(ip);
        _sfNewWhitelistIp = string.Empty;
    }

    private async Task SaveServiceFloodSettingsAsync()
    {
        try
        {
            await ServiceFlood.UpdateSettingsAsync(_sfSettings!, _userId);
            // Unlike the DDoS save, no LoadAsync follows; the service-flood counters update on the
            // next timer tick.
            _sfSettings = ServiceFlood.GetSettings();
            Snackbar.Add("Service-flood settings saved.", Severity.Success);
        }
        catch (Exception ex) { Snackbar.Add("Save failed: " + ex.Message, Severity.Error); }
    }

    /// <summary>
    /// Stores the result for display; it is separate from the DDoS self-test result.
    /// </summary>
    private void RunServiceFloodSelfTest() => _sfSelfTest = ServiceFlood.RunSelfTest();
}
