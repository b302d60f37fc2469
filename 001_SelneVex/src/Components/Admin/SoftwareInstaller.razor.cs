/*
 * Drives an admin page that lists installable software and lets the admin install, uninstall and
 * pick installer files while progress is reported per row. Row state lives in sets and
 * dictionaries keyed by the software id, or by "id::versionLabel" for one version of an entry.
 * Install and uninstall both follow the same order: add the id to _installing, route progress
 * callbacks through SetProgress into _installProgress, then remove the id in a finally block and
 * redetect the entry's state. Static render-fragment helpers build the method and status chips
 * from catalog data, and CountInstalledVersions totals install states across the whole catalog.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Admin;

public partial class SoftwareInstallerPage : ComponentBase
{
    // ── Catalog & page state ──────────────────────────────────────────────
    private List<InstallableSoftware> _catalog = new();
    private bool _initializing = true;
    private HashSet<string> _detectingIds = new();
    /// <summary>
    /// Keys of rows whose install form is open; BrowseLocalFileAsync adds the same key it stores
    /// the chosen path under, so picking a file also opens that form.
    /// </summary>
    private HashSet<string> _expandedInstall = new();
    // Single-version ("global tool") rows only ever expand in place and never
    // have a real version list, so they effectively flip open/closed instead
    // of tracking specific version keys.
    private HashSet<string> _expandedSingle = new();
    /// <summary>
    /// Ids with an install or uninstall in flight; the id is added before the service call and
    /// removed in a finally block, so a thrown error never leaves a row marked busy.
    /// </summary>
    private HashSet<string> _installing = new();
    /// <summary>
    /// Latest progress per key as percent, last output line and an error flag; entries are
    /// overwritten but not removed here, so the last message stays visible after the operation
    /// ends.
    /// </summary>
    private Dictionary<string, (int Pct, string Line, bool IsError)> _installProgress = new();

    // ── Per-install (per-version) form state ──────────────────────────────
    private Dictionary<string, CancellationTokenSource> _installCts = new();
    private Dictionary<string, string> _installUrls = new();        // key = swId or "swId::versionLabel"
    private Dictionary<string, string> _installLocalPaths = new();
    private Dictionary<string, string> _installDestPaths = new();
    private Dictionary<string, string> _customVersionInputs = new();
    /// <summary>
    /// Keys with no entry read as false through GetValueOrDefault.
    /// </summary>
    private Dictionary<string, bool> _silentModes = new();
    private Dictionary<string, string> _extraArgs = new();
    /// <summary>
    /// Named installer parameter values per key, passed to the install service unchanged; a key
    /// with no entry passes null.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> _installParamValues = new();

    // ── Services ──────────────────────────────────────────────────────────
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ISoftwareInstallerService Installer { get; set; } = default!;

    // ── Actions ────────────────────────────────────────────────────────────
    private async Task ConfirmUninstallAsync(InstallableSoftware sw)
    {
        // The "No" button text is null, so only "Uninstall" yields true, while "Cancel" or
        // dismissing yields null or false and the check below returns.
        var confirm = await DialogService.ShowMessageBox(
            "Uninstall " + sw.DisplayName,
            "Disable " + sw.DisplayName + "? This may affect hosted sites.",
            "Uninstall", null, "Cancel");
        if (confirm != true) return;

        // The busy flag and a 0% line are set and rendered before the first await, so the row
        // changes at once.
        _installing.Add(sw.Id);
        SetProgress(sw.Id, 0, "Uninstalling " + sw.DisplayName + "…");
        StateHasChanged();

        try
        {
            // This token source is local and is not stored in _installCts, so nothing else on the
            // page holds a handle to this uninstall's token.
            var cts = new CancellationTokenSource();
            var progress = new Progress<InstallProgress>(p =>
            {
                SetProgress(sw.Id, p.Percent, p.Line, p.IsError);
                // InvokeAsync runs StateHasChanged on the component's dispatcher whatever thread
                // reports progress; the task is not awaited, so reporting does not wait for the
                // render.
                InvokeAsync(StateHasChanged);
            });

            await Installer.UninstallAsync(sw.Id, progress, cts.Token);
            Snackbar.Add(sw.DisplayName + " uninstalled.", Severity.Success);
            // Redetection runs only after success; when the uninstall throws, the entry keeps its
            // previously detected state.
            await RedetectSingleAsync(sw.Id);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Uninstall failed: " + ex.Message, Severity.Error);
        }
        finally
        {
            // Runs on success and failure alike, clearing the busy flag and re-rendering.
            _installing.Remove(sw.Id);
            StateHasChanged();
        }
    }

    /// <summary>
    /// The chosen path goes under "swId::versionLabel" when a version is given, otherwise under the
    /// bare id, the same key scheme as _installUrls; startPath falls back to "C:\\" when a caller
    /// passes null.
    /// </summary>
    private async Task BrowseLocalFileAsync(string swId, string? versionLabel, string startPath)
    {
        var parameters = new DialogParameters<InstallerFilePickerDialog>
        {
            { p => p.StartPath, startPath ?? "C:\\" }
        };
        var dialog = await DialogService.ShowAsync<InstallerFilePickerDialog>(
            "Browse for Installer", parameters,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });

        var result = await dialog.Result;
        // Only a dialog closed with a string result is used; a cancel or any other result type
        // leaves all state untouched.
        if (!result.Canceled && result.Data is string path)
        {
            var key = versionLabel is not null ? swId + "::" + versionLabel : swId;
            _installLocalPaths[key] = path;
            _expandedInstall.Add(key);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Same picker as BrowseLocalFileAsync, but the caller passes the finished key and the install
    /// form is not expanded here.
    /// </summary>
    private async Task BrowseInstallerFilePickerAsync(string vKey, string startPath)
    {
        var parameters = new DialogParameters<InstallerFilePickerDialog>
        {
            { p => p.StartPath, startPath ?? "C:\\" }
        };
        var dialog = await DialogService.ShowAsync<InstallerFilePickerDialog>(
            "Browse for Installer", parameters,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });

        var result = await dialog.Result;
        if (!result.Canceled && result.Data is string path)
        {
            _installLocalPaths[vKey] = path;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Calls a JavaScript function named "openUrl", which must exist in the page's scripts or the
    /// call throws.
    /// </summary>
    private ValueTask OpenUrlAsync(string url) => JS.InvokeVoidAsync("openUrl", url);

    // ── Styling helpers (render-time only) ────────────────────────────────
    private static readonly string[] _binaryExts = {".msi", ".exe", ".zip", ".phar", ".7z"};

    /// <summary>
    /// True when the entry or one of its versions has a direct link to an installer file, so the
    /// panel can fetch it without the admin pasting a URL.
    /// </summary>
    private static bool IsAutoFetch(InstallableSoftware sw) =>
        sw.AvailableVersions.Select(v => v.DirectDownloadUrl).Append(sw.DirectDownloadUrl)
            .Any(u => !string.IsNullOrEmpty(u) && _binaryExts.Any(e => u.EndsWith(e, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A Windows feature (DISM flag or WindowsFeature mode) takes the "Built-in" label ahead of
    /// auto-fetch; otherwise IsAutoFetch picks auto or manual. The color follows only IsAutoFetch,
    /// so a feature entry is green with a binary link and amber without.
    /// </summary>
    internal static RenderFragment RenderMethodChip(InstallableSoftware sw)
    {
        bool feature = sw.IsDismFeature || sw.InstallMode == InstallMode.WindowsFeature;
        bool auto = IsAutoFetch(sw);
        var color = auto ? Color.Success : Color.Warning;
        // Each branch yields icon SVG markup, the chip label and the tooltip text.
        var (icon, label, tip) = feature
            ? ("<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M11 11V3H5c-1.1 0-2 .9-2 2v6h8zm2 0h8V5c0-1.1-.9-2-2-2h-6v8zm-2 2H3v6c0 1.1.9 2 2 2h6v-8zm2 0v8h6c1.1 0 2-.9 2-2v-6h-8z\"/></g></g>", "Built-in", "Installed via Windows Features — no download needed.")
            : auto
                ? ("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM17 13l-5 5-5-5h3V9h4v4h3z\"/>", "Auto-install", "The panel downloads the official installer and installs it for you — just click Install.")
                : ("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm4 18H6V4h7v5h5v11zM8 15.01l1.41 1.41L11 14.84V19h2v-4.16l1.59 1.59L16 15.01 12.01 11z\"/>", "Manual download", "No bundled download link. Paste a direct .msi / .exe / .zip URL, or use 'Browse server filesystem' to pick an installer you downloaded yourself.");

        // The returned fragment captures the values computed above; they are recomputed only when
        // this method is called again.
        return builder =>
        {
            // Sequence numbers are fixed literals because Blazor matches render-tree frames by
            // sequence between renders; they must stay constant and unique within this builder
            // when edited.
            builder.OpenComponent<MudTooltip>(834);
            builder.AddComponentParameter(835, "Text", tip);
            builder.AddAttribute(836, "ChildContent", (RenderFragment)(chip =>
            {
                chip.OpenComponent<MudChip<string>>(837);
                chip.AddComponentParameter(838, "Size", (Size?)Size.Small);
                chip.AddComponentParameter(839, "Color", (Color?)color);
                chip.AddComponentParameter(840, "Variant", (Variant?)Variant.Outlined);
                chip.AddComponentParameter(841, "Icon", icon);
                chip.AddComponentParameter(842, "Style", "height:18px;font-size:.6rem;padding:0 5px;");
                chip.AddAttribute(843, "ChildContent", (RenderFragment)(__ => { __.AddContent(844, label); }));
                chip.CloseComponent();
            }));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Renders one chip per install state; any state not listed falls to the default dash chip,
    /// which also appends a newline.
    /// </summary>
    internal static RenderFragment RenderStatusChip(InstallState st, string ver) => builder =>
    {
        switch (st)
        {
            case InstallState.Installed:
                builder.OpenComponent<MudChip<string>>(845);
                builder.AddComponentParameter(846, "Size", (Size?)Size.Small);
                builder.AddComponentParameter(847, "Color", (Color?)Color.Success);
                builder.AddComponentParameter(848, "Variant", (Variant?)Variant.Filled);
                builder.AddComponentParameter(849, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>");
                // A null or empty version string shows "Installed" instead.
                builder.AddAttribute(850, "ChildContent", (RenderFragment)(__ => { __.AddContent(851, string.IsNullOrEmpty(ver) ? "Installed" : ver); }));
                builder.CloseComponent();
                break;
            case InstallState.NotInstalled:
                builder.OpenComponent<MudChip<string>>(852);
                builder.AddComponentParameter(853, "Size", (Size?)Size.Small);
                builder.AddComponentParameter(854, "Color", (Color?)Color.Default);
                builder.AddComponentParameter(855, "Variant", (Variant?)Variant.Filled);
                builder.AddComponentParameter(856, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 11v2h10v-2H7zm5-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>");
                builder.AddComponentParameter(857, "Style", "background:var(--mud-palette-action-disabled-background);color:var(--mud-palette-text-secondary);");
                builder.AddAttribute(858, "ChildContent", (RenderFragment)(__ => { __.AddMarkupContent(859, "\n                                         Not installed\n                                     "); }));
                builder.CloseComponent();
                break;
            case InstallState.Installing:
                builder.OpenComponent<MudChip<string>>(860);
                builder.AddComponentParameter(861, "Size", (Size?)Size.Small);
                builder.AddComponentParameter(862, "Color", (Color?)Color.Info);
                builder.AddComponentParameter(863, "Variant", (Variant?)Variant.Filled);
                builder.AddComponentParameter(864, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>");
                builder.AddAttribute(865, "ChildContent", (RenderFragment)(__ => { __.AddContent(866, "Installing"); }));
                builder.CloseComponent();
                break;
            case InstallState.Failed:
                builder.OpenComponent<MudChip<string>>(867);
                builder.AddComponentParameter(868, "Size", (Size?)Size.Small);
                builder.AddComponentParameter(869, "Color", (Color?)Color.Error);
                builder.AddComponentParameter(870, "Variant", (Variant?)Variant.Filled);
                builder.AddComponentParameter(871, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>");
                builder.AddAttribute(872, "ChildContent", (RenderFragment)(__ => { __.AddContent(873, "Failed"); }));
                builder.CloseComponent();
                break;
            default:
                builder.OpenComponent<MudChip<string>>(874);
                builder.AddComponentParameter(875, "Size", (Size?)Size.Small);
                builder.AddComponentParameter(876, "Color", (Color?)Color.Default);
                builder.AddComponentParameter(877, "Variant", (Variant?)Variant.Text);
                builder.AddAttribute(878, "ChildContent", (RenderFragment)(__ => { __.AddMarkupContent(879, "—"); }));
                builder.CloseComponent();
                builder.AddMarkupContent(880, "\n");
                break;
        }
    };

    // ── Local helpers ──────────────────────────────────────────────────────
    private static string InstallTooltip(InstallableSoftware sw, SoftwareVersionEntry ver, bool expanded)
        => expanded ? "Cancel install" : "Install " + sw.DisplayName + " " + ver.Label;

    /// <summary>
    /// Form callbacks that overwrite the value stored under the given key.
    /// </summary>
    private void SetInstallUrl(string k, string v) => _installUrls[k] = v;
    private void SetInstallLocalPath(string k, string v) => _installLocalPaths[k] = v;
    private void SetInstallDestPath(string k, string v) => _installDestPaths[k] = v;

    private void OnCustomVersionChanged(InstallableSoftware sw, SoftwareVersionEntry ver, string vKey, string version)
    {
        _customVersionInputs[vKey] = version;
        if (!string.IsNullOrWhiteSpace(ver.DownloadUrlTemplate) && !string.IsNullOrWhiteSpace(version))
        {
            var url = ver.DownloadUrlTemplate.Replace("{version}", version.Trim());
            _installUrls[vKey] = url;
        }
    }

    private async Task ToggleSingleExpand(string id)
    {
        // HashSet.Remove returns false when the id was absent, so one call both closes an open row
        // and tells that a closed row should open.
        if (!_expandedSingle.Remove(id))
        {
            _expandedSingle.Add(id);
            // The render is requested before the JavaScript scroll to the element id "swcard-"
            // plus the software id.
            StateHasChanged();
            await JS.InvokeVoidAsync("solrovexScrollIntoView", "swcard-" + id);
        }
    }

    private async Task StartSingleInstallAsync(InstallableSoftware sw)
    {
        // With no typed URL the entry's own DirectDownloadUrl is used.
        var url = _installUrls.GetValueOrDefault(sw.Id, sw.DirectDownloadUrl);
        var localPath = _installLocalPaths.GetValueOrDefault(sw.Id, "");
        var cts = new CancellationTokenSource();
        _installCts[sw.Id] = cts;
        _installing.Add(sw.Id);
        // The install form collapses as soon as the install starts.
        _expandedSingle.Remove(sw.Id);

        var progress = new Progress<InstallProgress>(p =>
        {
            SetProgress(sw.Id, p.Percent, p.Line, p.IsError);
            InvokeAsync(StateHasChanged);
        });

        try
        {
            // A local installer path wins: when one is set, the download URL is passed as null.
            // Version label and destination are null for single-version entries.
            await Installer.InstallAsync(
                sw.Id,
                progress,
                versionLabel: null,
                userDownloadUrl: string.IsNullOrWhiteSpace(localPath) ? url : null,
                localInstallerPath: string.IsNullOrWhiteSpace(localPath) ? null : localPath,
                installDestPath: null,
                silentMode: _silentModes.GetValueOrDefault(sw.Id, false),
                extraInstallArgs: _extraArgs.GetValueOrDefault(sw.Id),
                installParams: _installParamValues.GetValueOrDefault(sw.Id),
                ct: cts.Token);

            Snackbar.Add(sw.DisplayName + " installed successfully.", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Installation failed: " + ex.Message, Severity.Error);
            // The error is also written into the progress line, so the row keeps showing it after
            // the busy flag clears.
            SetProgress(sw.Id, 0, ex.Message, isError: true);
        }
        finally
        {
            _installing.Remove(sw.Id);
            _installCts.Remove(sw.Id);
            // Redetection runs in finally, so the row's state refreshes after success and failure
            // alike.
            await RedetectSingleAsync(sw.Id);
        }
    }

    private void SetProgress(string key, int pct, string line, bool isError = false)
        => _installProgress[key] = (pct, line, isError);

    /// <summary>
    /// Totals across the catalog; Installing and Failed count as neither installed nor missing, and
    /// Eol is a subset of Installed. Example: one entry with versions Installed+EOL, Installed,
    /// NotInstalled plus one single entry in Failed gives (2, 1, 1).
    /// </summary>
    private (int Installed, int Missing, int Eol) CountInstalledVersions()
    {
        int installed = 0, missing = 0, eol = 0;
        foreach (var sw in _catalog)
        {
            // A multi-version entry with an empty version list is counted once by its own State,
            // like a single-version entry.
            if (sw.MultiVersion && sw.AvailableVersions.Any())
            {
                foreach (var ver in sw.AvailableVersions)
                {
                    if (ver.State == InstallState.Installed)
                    {
                        installed++;
                        if (ver.IsEol) eol++;
                    }
                    else if (ver.State == InstallState.NotInstalled) missing++;
                }
            }
            else
            {
                if (sw.State == InstallState.Installed) installed++;
                else if (sw.State == InstallState.NotInstalled) missing++;
            }
        }
        return (installed, missing, eol);
    }
}
