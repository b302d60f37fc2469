/*
 * Runs the admin software page: it lists installable software from the database, shows each item
 * as a card, and keeps install state current through detection, Windows feature installs,
 * uninstall commands and a winget package lookup. OnInitializedAsync checks the user's role, loads
 * the list and resolves package references, then renders and starts a full detection in the
 * background. Every action follows the same pattern: mark the software Id in a busy set,
 * re-render, do the work, update the software object, clear the busy mark, persist the whole list
 * with UpdateSoftwareBatchAsync, then re-render. The card render methods read those busy sets and
 * the single expanded Id to choose spinners, progress text, button labels and layout.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Text.Json;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SelneVex.Models;
using SelneVex.Services;
using SelneVex.Lxd;

namespace SelneVex.Components.Admin
{
    [Authorize(Roles = "Admin")]
    [Route("/admin/software")]
    public partial class SoftwareInstallerPage : ComponentBase
    {
        /// <summary>
        /// Stays true until the initial list is loaded; detection that runs afterwards is tracked
        /// by _detectingAll instead.
        /// </summary>
        private bool _isLoading = true;
        private readonly HttpClient _http = new();
        private List<InstallableSoftware> _softwares = new();
        /// <summary>
        /// Ids of software with an install in flight; the Windows feature buttons are disabled
        /// while an Id is here.
        /// </summary>
        private HashSet<string> _installing          = new();
        /// <summary>
        /// Ids of software whose uninstall command is running, set and cleared by
        /// ConfirmUninstallAsync.
        /// </summary>
        private HashSet<string> _uninstalling        = new();
        private HashSet<string> _detectingIds        = new();   // per-software Re-detect spinner
        /// <summary>
        /// Holds a status line per software Id only while an operation runs; the card body shows it
        /// when the card is not expanded.
        /// </summary>
        private Dictionary<string, string> _installProgress = new(); // live output line per software
        /// <summary>
        /// Holds at most one Id, because ToggleSingleExpand clears the set before adding, so only
        /// one card can show its install options at a time.
        /// </summary>
        private HashSet<string> _expandedSingle      = new();
        /// <summary>
        /// True during DetectAllInstalledAsync; it disables every card's Re-detect button so single
        /// and full detection don't overlap from the UI.
        /// </summary>
        private bool _detectingAll;

        /// <summary>
        /// Supplied by an enclosing authentication state provider; when none is present the role
        /// check below is skipped.
        /// </summary>
        [CascadingParameter]
        private Task<AuthenticationState>? AuthenticationState { get; set; }

        protected override async Task OnInitializedAsync()
        {
            // The check runs only when an authentication state was cascaded to the page.
            if (AuthenticationState is not null)
            {
                var authState = await AuthenticationState;
                var user = authState.User;
                // A user who is not signed in, or who has neither the Admin nor the SuperAdmin
                // role, is sent to the login page with a full page reload.
                if (!(user.Identity?.IsAuthenticated ?? false)
                    || !(user.IsInRole("Admin") || user.IsInRole("SuperAdmin")))
                    Nav.NavigateTo("/auth/login", forceLoad: true);
            }
            // Loading finishes before _isLoading is cleared, so the first full render already has
            // the list and any winget ids.
            await LoadSoftwaresAsync();
            _isLoading = false;
            StateHasChanged();
            // Detection is started but not awaited, so initialization ends and the cards show
            // while detection runs; that method re-renders on its own when done.
            _ = DetectAllInstalledAsync();
        }

        /// <summary>
        /// Replaces the cached list with the database rows and then runs the winget lookup for
        /// every row concurrently; rows the lookup skips are left as loaded.
        /// </summary>
        private async Task LoadSoftwaresAsync()
        {
            _softwares = (await DB.ListSoftwareAsync()).ToList();
            await Task.WhenAll(_softwares.Select(ResolveWindowsPackageRefAsync));
        }

        /// <summary>
        /// Re-detects every software's install state and re-resolves its winget id, then writes the
        /// whole list back in one batch.
        /// </summary>
        private async Task DetectAllInstalledAsync()
        {
            _detectingAll = true;
            StateHasChanged();
            // Times the work so the progress indicator stays up for at least 800 ms.
            var sw = Stopwatch.StartNew();

            // Each software is detected and then resolved in order, while different software run
            // concurrently.
            var jobs = _softwares.Select(async s =>
            {
                await DetectInstallStateAsync(s);
                await ResolveWindowsPackageRefAsync(s);
            });
            await Task.WhenAll(jobs);

            sw.Stop();
            // Pads short runs to 800 ms; for example, a detection that took 250 ms waits a further
            // 550 ms, so the spinner does not flash.
            if (sw.ElapsedMilliseconds < 800)
                await Task.Delay(800 - (int)sw.ElapsedMilliseconds);

            _detectingAll = false;
            // Persisted only after every job has finished, so the batch write sees all updated
            // states.
            await DB.UpdateSoftwareBatchAsync(_softwares);
            StateHasChanged();
        }

        /// <summary>
        /// Re-detects one software by Id; an Id not in the loaded list is ignored with no render
        /// and no save.
        /// </summary>
        private async Task RedetectSingleAsync(string id)
        {
            var sw = _softwares.FirstOrDefault(s => s.Id == id);
            if (sw is null) return;
            // Adding the Id shows the card's progress bar and disables its Re-detect button until
            // the Id is removed.
            _detectingIds.Add(id);
            StateHasChanged();

            var timer   = Stopwatch.StartNew();
            await DetectInstallStateAsync(sw);
            await ResolveWindowsPackageRefAsync(sw);
            timer.Stop();

            // Keeps the spinner for at least 500 ms; a 120 ms detection waits 380 ms more.
            if (timer.ElapsedMilliseconds < 500)
                await Task.Delay(500 - (int)timer.ElapsedMilliseconds);

            _detectingIds.Remove(id);
            // The whole list is written, not just this item, since UpdateSoftwareBatchAsync takes
            // the list.
            await DB.UpdateSoftwareBatchAsync(_softwares);
            StateHasChanged();
        }

        // ── Install / Features ────────────────────────────────────────────────

        private async Task StartWindowsFeatureInstallAsync(InstallableSoftware sw)
        {
            // Enables a Windows optional feature; software with no feature name is ignored. The
            // result maps straight to state: success records Installed with the text "Feature
            // enabled", failure records NotInstalled with no version.
            if (string.IsNullOrWhiteSpace(sw.WinFeatureName)) return;

            _installing.Add(sw.Id);
            _installProgress[sw.Id] = "Installing Windows feature…";
            // Renders first so the button disables and the progress line shows before the await.
            StateHasChanged();

            var ok = await WindowsFeatureManager.InstallFeatureAsync(sw.WinFeatureName);

            sw.State            = ok ? InstallState.Installed : InstallState.NotInstalled;
            sw.InstalledVersion = ok ? "Feature enabled" : null;

            _installing.Remove(sw.Id);
            _installProgress.Remove(sw.Id);
            // Saved before the notification, so the stored state matches what the message reports.
            await DB.UpdateSoftwareBatchAsync(_softwares);

            NotificationService.Notify(
                ok ? $"{sw.DisplayName} feature enabled" : $"Failed to enable {sw.DisplayName} feature",
                ok ? NotificationType.Success : NotificationType.Error,
                title: ok ? "Software" : "Error");
            StateHasChanged();
        }

        /// <summary>
        /// Runs the software's uninstall command through the shell; software without an uninstall
        /// command is ignored.
        /// </summary>
        private async Task ConfirmUninstallAsync(InstallableSoftware sw)
        {
            if (string.IsNullOrWhiteSpace(sw.UninstallCommand)) return;

            _uninstalling.Add(sw.Id);
            _installProgress[sw.Id] = $"Removing {sw.DisplayName}…";
            StateHasChanged();

            var ok = await RunShellCommandAsync(sw.UninstallCommand);

            // The state is set to NotInstalled and the version cleared whatever the command
            // returned; only the notification text and type depend on ok.
            sw.State            = InstallState.NotInstalled;
            sw.InstalledVersion = null;

            _uninstalling.Remove(sw.Id);
            _installProgress.Remove(sw.Id);
            await DB.UpdateSoftwareBatchAsync(_softwares);

            NotificationService.Notify(
                ok ? $"{sw.DisplayName} removed successfully" : $"Failed to remove {sw.DisplayName}",
                ok ? NotificationType.Success : NotificationType.Error,
                title: ok ? "Software" : "Error");
            StateHasChanged();
        }

        /// <summary>
        /// Toggles which card is expanded: clicking the expanded card collapses it, clicking
        /// another replaces the current one. For example, with "a" expanded, clicking "b" leaves
        /// only "b", and clicking "b" again leaves none.
        /// </summary>
        private Task ToggleSingleExpand(string id)
        {
            lock (_expandedSingle)
            {
                // When the Id was present it is now removed and the method returns without calling
                // StateHasChanged; the event callback's own re-render shows the collapse.
                if (_expandedSingle.Remove(id)) return Task.CompletedTask;
                _expandedSingle.Clear();
                _expandedSingle.Add(id);
            }
            StateHasChanged();
            return Task.CompletedTask;
        }

        // ── Software card ─────────────────────────────────────────────────────

        private const string UninstallIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zm2.46-7.12l1.41-1.41L12 12.59l2.12-2.12 1.41 1.41L13.41 14l2.12 2.12-1.41 1.41L12 15.41l-2.12 2.12-1.41-1.41L10.59 14l-2.13-2.12zM15.5 4l-1-1h-5l-1 1H5v2h14V4z\"/>";
        /// <summary>
        /// Icon values are inner SVG markup strings handed to the buttons' StartIcon and Icon
        /// parameters.
        /// </summary>
        private const string InstallIcon   = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M20,17H4V5h8V3H4C2.89,3,2,3.89,2,5v12c0,1.1,0.89,2,2,2h4v2h8v-2h4c1.1,0,2-0.9,2-2v-3h-2V17z\"/><polygon points=\"17,14 22,9 20.59,7.59 18,10.17 18,3 16,3 16,10.17 13.41,7.59 12,9\"/></g></g>";
        private const string OpenLinkIcon  = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z\"/>";
        private const string CollapseIcon  = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 8l-6 6 1.41 1.41L12 10.83l4.59 4.58L18 14z\"/>";
        private const string RefreshIcon   = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";

        /// <summary>
        /// Builds one card in a grid cell. The numbers passed to the builder are fixed sequence ids
        /// that Blazor uses to match elements between renders, so each call site keeps its own
        /// constant value.
        /// </summary>
        private RenderFragment RenderSoftwareCard(InstallableSoftware sw) => builder =>
        {
            builder.OpenComponent<MudItem>(198);
            builder.AddComponentParameter(199, "xs", 12);
            // On the 12-column grid a collapsed card takes 6 columns at sm and 4 at md, giving two
            // or three cards per row; an expanded card takes all 12 and sits on its own row.
            builder.AddComponentParameter(200, "sm", _expandedSingle.Contains(sw.Id) ? 12 : 6);
            builder.AddComponentParameter(201, "md", _expandedSingle.Contains(sw.Id) ? 12 : 4);
            builder.AddComponentParameter(202, "id", "swcard-" + sw.Id);
            builder.AddAttribute(203, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudCard>(204);
                item.AddComponentParameter(205, "Elevation", 2);
                // The 100% height is dropped when expanded so the card can grow to fit the options
                // panel below it.
                item.AddComponentParameter(206, "Style", _expandedSingle.Contains(sw.Id)
                    ? "display:flex;flex-direction:column;"
                    : "height:100%;display:flex;flex-direction:column;");
                item.AddAttribute(207, "ChildContent", (RenderFragment)(card => RenderCardBody(card, sw)));
                item.CloseComponent();
            }));
            builder.CloseComponent();
        };

        /// <summary>
        /// Lays out header, description, detection bar, progress text, action buttons and, for an
        /// expanded card, the install options panel.
        /// </summary>
        private void RenderCardBody(RenderTreeBuilder builder, InstallableSoftware sw)
        {
            builder.OpenComponent<MudCardHeader>(208);
            builder.AddAttribute(209, "CardHeaderContent", (RenderFragment)(header => RenderCardHeader(header, sw)));
            builder.CloseComponent();

            builder.OpenComponent<MudCardContent>(236);
            builder.AddComponentParameter(237, "Style", "flex:1;padding-top:0;");
            builder.AddAttribute(238, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudText>(239);
                content.AddComponentParameter(240, "Typo", Typo.caption);
                content.AddComponentParameter(241, "Color", Color.Secondary);
                content.AddAttribute(242, "ChildContent", (RenderFragment)(text => text.AddContent(243, sw.Description)));
                content.CloseComponent();

                // An indeterminate bar appears only while this single card is being re-detected.
                if (_detectingIds.Contains(sw.Id))
                {
                    content.OpenComponent<MudProgressLinear>(244);
                    content.AddComponentParameter(245, "Indeterminate", true);
                    content.AddComponentParameter(246, "Class", "mt-2");
                    content.AddComponentParameter(247, "Color", Color.Primary);
                    content.CloseComponent();
                }

                // Progress text is hidden on expanded cards, and it appears only while an install
                // or uninstall has put an entry in _installProgress.
                if (!_expandedSingle.Contains(sw.Id) && _installProgress.TryGetValue(sw.Id, out var progress))
                {
                    content.OpenComponent<MudStack>(248);
                    content.AddComponentParameter(249, "Spacing", 0);
                    content.AddComponentParameter(250, "Class", "mt-2");
                    content.AddAttribute(251, "ChildContent", (RenderFragment)(progressStack =>
                    {
                        progressStack.OpenComponent<MudText>(252);
                        progressStack.AddComponentParameter(253, "Typo", Typo.caption);
                        progressStack.AddAttribute(254, "ChildContent", (RenderFragment)(text => text.AddContent(255, progress)));
                        progressStack.CloseComponent();
                    }));
                    content.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudCardActions>(262);
            builder.AddComponentParameter(263, "Style", "flex-wrap:wrap;gap:4px;padding:8px 12px 12px;");
            builder.AddAttribute(264, "ChildContent", (RenderFragment)(actions => RenderCardActions(actions, sw)));
            builder.CloseComponent();

            // Windows feature cards never show the options panel, since they install through their
            // own button rather than by expanding.
            if (sw.InstallMode != SoftwareInstallMode.WindowsFeature && _expandedSingle.Contains(sw.Id))
            {
                builder.OpenComponent<MudDivider>(305);
                builder.CloseComponent();

                builder.OpenComponent<MudPaper>(307);
                builder.AddComponentParameter(308, "Outlined", true);
                builder.AddComponentParameter(309, "Style", "margin:0 16px 12px;padding:16px;border-radius:8px;background:var(--mud-palette-background-grey);");
                builder.AddAttribute(310, "ChildContent", (RenderFragment)(paper => BuildInstallOptionsPanel(paper, sw)));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Fills the options panel of the expanded card; as a partial void method it returns
        /// nothing.
        /// </summary>
        partial void BuildInstallOptionsPanel(RenderTreeBuilder builder, InstallableSoftware sw);

        /// <summary>
        /// Renders the display name above a wrapping row of chips: a red Required chip when
        /// IsRequired is set, then the install source chip and the install state chip.
        /// </summary>
        private void RenderCardHeader(RenderTreeBuilder builder, InstallableSoftware sw)
        {
            builder.OpenComponent<MudStack>(210);
            builder.AddComponentParameter(211, "Spacing", 1);
            builder.AddAttribute(212, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(213);
                stack.AddComponentParameter(214, "Typo", Typo.subtitle1);
                stack.AddComponentParameter(215, "Style", "font-weight:600;line-height:1.3;");
                stack.AddAttribute(216, "ChildContent", (RenderFragment)(text => text.AddContent(217, sw.DisplayName)));
                stack.CloseComponent();

                stack.OpenComponent<MudStack>(219);
                stack.AddComponentParameter(220, "Row", true);
                stack.AddComponentParameter(221, "AlignItems", (AlignItems?)AlignItems.Center);
                stack.AddComponentParameter(222, "Spacing", 1);
                stack.AddComponentParameter(223, "Style", "flex-wrap:wrap;gap:4px;");
                stack.AddAttribute(224, "ChildContent", (RenderFragment)(row =>
                {
                    if (sw.IsRequired)
                    {
                        row.OpenComponent<MudChip<string>>(225);
                        row.AddComponentParameter(226, "Size", (Size?)Size.Small);
                        row.AddComponentParameter(227, "Color", (Color?)Color.Error);
                        row.AddComponentParameter(228, "Variant", (Variant?)Variant.Outlined);
                        row.AddComponentParameter(229, "Style", "height:18px;font-size:.6rem;padding:0 5px;");
                        row.AddAttribute(230, "ChildContent", (RenderFragment)(chip => chip.AddMarkupContent(231, "Required")));
                        row.CloseComponent();
                    }
                    row.AddContent(232, InstallSourceChip(sw));
                    row.AddContent(234, InstallStateChip(sw.State, sw.InstalledVersion));
                }));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Picks the buttons by install mode. Windows features get Uninstall when Installed and
        /// Install otherwise; other software get an optional Download button and an expand toggle.
        /// Every card ends with a Re-detect icon button.
        /// </summary>
        private void RenderCardActions(RenderTreeBuilder builder, InstallableSoftware sw)
        {
            if (sw.InstallMode == SoftwareInstallMode.WindowsFeature)
            {
                if (sw.State == InstallState.Installed)
                {
                    builder.OpenComponent<MudButton>(265);
                    builder.AddComponentParameter(266, "Size", Size.Small);
                    builder.AddComponentParameter(267, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(268, "Color", Color.Error);
                    builder.AddComponentParameter(269, "StartIcon", UninstallIcon);
                    builder.AddComponentParameter(270, "Disabled", _installing.Contains(sw.Id));
                    builder.AddComponentParameter(271, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmUninstallAsync(sw)));
                    builder.AddAttribute(272, "ChildContent", (RenderFragment)(label => label.AddContent(273, "Uninstall")));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<MudButton>(274);
                    builder.AddComponentParameter(275, "Size", Size.Small);
                    builder.AddComponentParameter(276, "Variant", Variant.Filled);
                    builder.AddComponentParameter(277, "Color", Color.Primary);
                    builder.AddComponentParameter(278, "StartIcon", InstallIcon);
                    builder.AddComponentParameter(279, "Disabled", _installing.Contains(sw.Id));
                    builder.AddComponentParameter(280, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => StartWindowsFeatureInstallAsync(sw)));
                    builder.AddAttribute(281, "ChildContent", (RenderFragment)(label => label.AddContent(282, "Install")));
                    builder.CloseComponent();
                }
            }
            else
            {
                // The Download button appears only when a download page URL is set.
                if (!string.IsNullOrEmpty(sw.DownloadPageUrl))
                {
                    builder.OpenComponent<MudButton>(283);
                    builder.AddComponentParameter(284, "Size", Size.Small);
                    builder.AddComponentParameter(285, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(286, "Color", Color.Primary);
                    builder.AddComponentParameter(287, "StartIcon", OpenLinkIcon);
                    builder.AddComponentParameter(288, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenUrlAsync(sw.DownloadPageUrl); }));
                    builder.AddAttribute(289, "ChildContent", (RenderFragment)(label => label.AddContent(290, "Download")));
                    builder.CloseComponent();
                }

                builder.OpenComponent<MudButton>(291);
                builder.AddComponentParameter(292, "Size", Size.Small);
                // The expanded card shows a filled secondary button with the collapse icon.
                builder.AddComponentParameter(293, "Variant", _expandedSingle.Contains(sw.Id) ? Variant.Filled : Variant.Outlined);
                builder.AddComponentParameter(294, "Color", _expandedSingle.Contains(sw.Id) ? Color.Secondary : Color.Default);
                builder.AddComponentParameter(295, "StartIcon", _expandedSingle.Contains(sw.Id) ? CollapseIcon : InstallIcon);
                builder.AddComponentParameter(296, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSingleExpand(sw.Id)));
                // The label reads Cancel while expanded, otherwise Reinstall for installed
                // software and Install for the rest.
                builder.AddAttribute(297, "ChildContent", (RenderFragment)(label => label.AddContent(298,
                    _expandedSingle.Contains(sw.Id) ? "Cancel"
                    : sw.State == InstallState.Installed ? "Reinstall" : "Install")));
                builder.CloseComponent();
            }

            builder.OpenComponent<MudIconButton>(299);
            builder.AddComponentParameter(300, "Icon", RefreshIcon);
            builder.AddComponentParameter(301, "Size", Size.Small);
            // Disabled while this card or a full detection is running, so one software is not
            // detected twice at once from this page.
            builder.AddComponentParameter(302, "Disabled", _detectingIds.Contains(sw.Id) || _detectingAll);
            builder.AddComponentParameter(303, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => RedetectSingleAsync(sw.Id)));
            builder.AddComponentParameter(304, "Title", "Re-detect");
            builder.CloseComponent();
        }

        // ── winget resolution (Windows only) ──────────────────────────────────

        private async Task ResolveWindowsPackageRefAsync(InstallableSoftware sw)
        {
            // Looks up a winget package id only on Windows hosts and only for Installer-mode
            // software.
            if (!OperatingSystem.IsWindows()) return;
            if (sw.InstallMode != SoftwareInstallMode.Installer) return;

            // A "windows" entry of "vendor" in InstallPlatforms means the software is installed
            // from its vendor, so no lookup is made; the key match is exact and the value match
            // ignores case.
            var platformMode = sw.InstallPlatforms != null
                && sw.InstallPlatforms.TryGetValue("windows", out var wm) ? wm : null;

            if (string.Equals(platformMode, "vendor", StringComparison.OrdinalIgnoreCase))
                return;

            // When both id and source are already set, the software is marked resolved with no
            // network call and only UpdatedAt changes.
            if (!string.IsNullOrWhiteSpace(sw.WindowsWingetId)
                && !string.IsNullOrWhiteSpace(sw.WindowsWingetSource))
            {
                sw.WinLookupSucceeded = true;
                sw.WinLookupResolved  = true;
                sw.UpdatedAt          = DateTime.UtcNow;
                return;
            }

            try
            {
                using var http = new HttpClient();
                http.DefaultRequestHeaders.UserAgent.ParseAdd("SelneVex-SoftwareDetector/1.0");

                // Searches by the software's own Id and takes at most five results, so a match
                // lower in the results is not found.
                var apiUrl = $"https://api.winget.run/v2/packages?q={Uri.EscapeDataString(sw.Id)}&take=5";
                var response = await http.GetAsync(apiUrl);
                if (!response.IsSuccessStatusCode) return;

                using var doc     = await JsonDocument.ParseAsync(
                    await response.Content.ReadAsStreamAsync());
                var root          = doc.RootElement;

                string? bestWingetId = null;
                string source        = "winget";

                if (root.TryGetProperty("Packages", out var packages)
                    && packages.ValueKind == JsonValueKind.Array)
                {
                    // Takes the first package whose PackageIdentifier or Id equals sw.Id, ignoring
                    // case, and stops looking once one matches.
                    foreach (var pkg in packages.EnumerateArray())
                    {
                        bool match = false;
                        if (pkg.TryGetProperty("PackageIdentifier", out var pid))
                            match = string.Equals(pid.GetString(), sw.Id, StringComparison.OrdinalIgnoreCase);
                        if (pkg.TryGetProperty("Id", out var pidAlt))
                            match = match || string.Equals(pidAlt.GetString(), sw.Id, StringComparison.OrdinalIgnoreCase);

                        if (match)
                        {
                            // PackageIdentifier is preferred when present, with Id as the
                            // fallback; the source defaults to "winget" when the package has none
                            // or it is null.
                            if (pkg.TryGetProperty("PackageIdentifier", out var wid)) bestWingetId = wid.GetString();
                            else if (pkg.TryGetProperty("Id",           out var wid2)) bestWingetId = wid2.GetString();
                            if (pkg.TryGetProperty("Source", out var src)) source = src.GetString() ?? "winget";
                            break;
                        }
                    }
                }

                // No match, a failed response or an array of no packages all return here without
                // changing the lookup flags, so the software stays unresolved.
                if (string.IsNullOrEmpty(bestWingetId)) return;

                // ??= keeps any value already stored; for example, a saved id with no source keeps
                // its id and takes only the source from the result.
                sw.WindowsWingetId     ??= bestWingetId;
                sw.WindowsWingetSource ??= source;
                sw.WinLookupSucceeded    = true;
                sw.WinLookupResolved     = true;
                sw.UpdatedAt             = DateTime.UtcNow;
            }
            catch { /* lookup failed — leave unresolved */ }
        }
    }
}
