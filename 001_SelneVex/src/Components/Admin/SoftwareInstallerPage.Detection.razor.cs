/*
 * Part of an admin page that lists installable software, detects which versions are present and
 * builds each software card in code with RenderTreeBuilder. On initialization it loads the catalog
 * from Installer and renders it at once. It then runs detection for every entry at the same time
 * and swaps in the refreshed list. Cards read state shared with the rest of the partial class:
 * _installing, _expandedInstall and _installProgress are keyed by "id::label" strings, and
 * _detectingIds by software id. Each version row hands its cells to VersionLabel, VersionStatus,
 * ActionButtons, InstallPanel and VersionProgress.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Admin;

public partial class SoftwareInstallerPage : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;

    // ── State ──────────────────────────────────────────────────────────────────
    private bool _loading       = true;
    /// <summary>
    /// True while DetectAllAsync runs; it blocks a second full run and disables the refresh button
    /// on every card.
    /// </summary>
    private bool _detectingAll  = false;
    /// <summary>When the last full detection finished; shown in the header.</summary>
    private DateTime? _lastDetected;

    private HashSet<string>      _urlOnly         = new(); // keys in "swId::version" format

    // ── Stats ──────────────────────────────────────────────────────────────────
    private int _totalInstalled  => _catalog.Count(s => s.AvailableVersions.Any(v => v.State == InstallState.Installed));
    private int _totalAvailable  => _catalog.Count(s => s.AvailableVersions.Any(v => v.IsAvailable));

    // ── Lifecycle ──────────────────────────────────────────────────────────────
    protected override async Task OnInitializedAsync()
    {
        // Show static catalog immediately
        _catalog = await Installer.GetCatalogAsync();
        // Clearing the flag and requesting a render before detection starts lets the static
        // catalog appear while DetectAllAsync is still awaiting the installer.
        _loading = false;
        StateHasChanged();

        // Detection runs after the first render; it re-renders when done.
        await DetectAllAsync();
    }

    /// <summary>
    /// Remove returns false when the key is absent, so a single call flips membership either way.
    /// The card passes its "id::label" key here.
    /// </summary>
    private void ToggleInstallForm(string id)
    {
        if (!_expandedInstall.Remove(id))
            _expandedInstall.Add(id);
    }

    // ── Actions ────────────────────────────────────────────────────────────────
    private async Task DetectAllAsync()
    {
        // Returns at once if a run is already in progress, so repeated clicks or the initial run
        // cannot start overlapping detections.
        if (_detectingAll) return;
        _detectingAll = true;
        StateHasChanged();

        // All DetectAsync calls start together, and WhenAll returns results in catalog order, so
        // the new list keeps the old ordering.
        var detected = await Task.WhenAll(_catalog.Select(s => Installer.DetectAsync(s.Id)));
        // OfType drops null results. An entry whose detection returned null leaves the list until
        // a later full run returns it again.
        _catalog = detected.OfType<InstallableSoftware>().ToList();
        // Stored as UTC; any local-time display has to convert it.
        _lastDetected = DateTime.UtcNow;
        _detectingAll = false;
        StateHasChanged();
    }

    /// <summary>
    /// Refreshes one entry in place. Adding the id to _detectingIds disables that card's refresh
    /// button until the result is written back.
    /// </summary>
    private async Task RedetectSingleAsync(string id)
    {
        _detectingIds.Add(id);
        StateHasChanged();
        var detected = await Installer.DetectAsync(id);
        // The index is looked up after the await, against whichever list _catalog holds then. If
        // detection returned null or the id is gone, the old entry stays unchanged.
        var index = _catalog.FindIndex(s => s.Id == id);
        if (detected != null && index >= 0) _catalog[index] = detected;
        _detectingIds.Remove(id);
        StateHasChanged();
    }

    // ── Software card ──────────────────────────────────────────────────────────
    private RenderFragment SoftwareCardContent(Models.InstallableSoftware sw) => builder =>
    {
        // Card body order: header, an optional single-instance notice, a divider, a column header
        // row, then one row per available version.
        builder.OpenComponent<MudCardHeader>(0);
        builder.AddAttribute(1, "CardHeaderContent", SoftwareCardHeader(sw));
        builder.CloseComponent();

        if (sw.SingleInstance)
        {
            // Only the first installed version is named. For single-instance software at most one
            // is expected, and the notice is skipped when none is installed.
            var installedVer = sw.AvailableVersions.FirstOrDefault(v => v.State == InstallState.Installed);
            if (installedVer is not null)
            {
                builder.OpenComponent<MudAlert>(2);
                builder.AddAttribute(3, "Severity", Severity.Info);
                builder.AddAttribute(4, "Dense", true);
                builder.AddAttribute(5, "Class", "ma-2");
                builder.AddAttribute(6, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.AddContent(0, sw.DisplayName);
                    alert.AddContent(1, " installs ");
                    alert.AddMarkupContent(2, "<b>one version at a time</b> on Windows — ");
                    alert.OpenElement(3, "b");
                    // Falls back to the catalog label when detection did not report the exact
                    // installed version string.
                    alert.AddContent(4, installedVer.InstalledVersion ?? installedVer.Label);
                    alert.CloseElement();
                    alert.AddMarkupContent(5, " is currently installed. Installing a different version replaces it, and an older version cannot be installed while a newer one is present (the installer reports “a later version is already installed”). To switch, uninstall the current version first.");
                }));
                builder.CloseComponent();
            }
        }

        builder.OpenComponent<MudDivider>(7);
        builder.CloseComponent();

        // Static markup that uses the same three-column grid template as each version row (180px,
        // flexible, at least 160px), so the headings line up with the row cells.
        builder.AddMarkupContent(8, "<div style=\"display:grid;grid-template-columns:180px 1fr minmax(160px,auto);padding:6px 16px;background:var(--mud-palette-background-grey);border-bottom:1px solid var(--mud-palette-divider);font-size:.72rem;color:var(--mud-palette-text-secondary);font-weight:600;\"><span>VERSION</span><span>STATUS &amp; PATH</span><span style=\"text-align:right;\">ACTIONS</span></div>");

        foreach (var ver in sw.AvailableVersions)
        {
            // Composite key, for example Id "git" and Label "2.44" give "git::2.44". The same key
            // is looked up in _installing, _expandedInstall and _installProgress.
            var vKey         = sw.Id + "::" + ver.Label;
            var isInstalling = _installing.Contains(vKey);
            var isExpanded   = _expandedInstall.Contains(vKey);
            // An installing row gets the hover background. Otherwise the value is empty and the
            // style ends with "background:;".
            var rowBg        = isInstalling ? "var(--mud-palette-action-hover)" : "";

            // Sequence numbers are fixed per call site and repeat on each loop pass, which
            // Blazor's diffing expects for code inside loops.
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "style", "border-bottom:1px solid var(--mud-palette-divider);");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "style", "display:grid;grid-template-columns:180px 1fr minmax(160px,auto);align-items:center;padding:10px 16px;background:" + rowBg + ";");

            builder.OpenComponent<MudStack>(13);
            builder.AddAttribute(14, "Row", true);
            builder.AddAttribute(15, "AlignItems", AlignItems.Center);
            builder.AddAttribute(16, "Spacing", 1);
            builder.AddAttribute(17, "ChildContent", VersionLabel(ver));
            builder.CloseComponent();

            builder.OpenComponent<MudStack>(18);
            builder.AddAttribute(19, "Row", true);
            builder.AddAttribute(20, "AlignItems", AlignItems.Center);
            builder.AddAttribute(21, "Spacing", 2);
            builder.AddAttribute(22, "Style", "overflow:hidden;");
            builder.AddAttribute(23, "ChildContent", VersionStatus(sw, ver));
            builder.CloseComponent();

            builder.OpenComponent<MudStack>(24);
            builder.AddAttribute(25, "Row", true);
            builder.AddAttribute(26, "AlignItems", AlignItems.Center);
            builder.AddAttribute(27, "Spacing", 0);
            builder.AddAttribute(28, "Justify", Justify.FlexEnd);
            builder.AddAttribute(29, "ChildContent", ActionButtons(sw, ver, vKey, isExpanded, isInstalling));
            builder.CloseComponent();

            builder.CloseElement();

            // The install panel renders under the row only while its key is in _expandedInstall,
            // as toggled by ToggleInstallForm.
            if (isExpanded)
            {
                builder.OpenComponent<MudPaper>(30);
                builder.AddAttribute(31, "Outlined", true);
                builder.AddAttribute(32, "Style", "margin:0 16px 12px;padding:16px;border-radius:8px;background:var(--mud-palette-background-grey);");
                builder.AddAttribute(33, "ChildContent", InstallPanel(sw, ver, vKey));
                builder.CloseComponent();
            }

            // The compact progress strip shows only for an installing row whose panel is collapsed
            // and which already has an _installProgress entry. Its percent, line and error flag
            // are passed as a tuple.
            if (isInstalling && !isExpanded && _installProgress.TryGetValue(vKey, out var prog))
            {
                builder.OpenComponent<MudStack>(34);
                builder.AddAttribute(35, "Spacing", 0);
                builder.AddAttribute(36, "Style", "padding:4px 16px 8px;");
                builder.AddAttribute(37, "ChildContent", VersionProgress((prog.Pct, prog.Line, prog.IsError)));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }
    };

    /// <summary>
    /// Left side: name, a Required chip when IsRequired, the Multi-version chip, the method chip
    /// from RenderMethodChip and the description. Right side: the installed count and a per-card
    /// refresh button.
    /// </summary>
    private RenderFragment SoftwareCardHeader(Models.InstallableSoftware sw) => header =>
    {
        header.OpenComponent<MudStack>(0);
        header.AddAttribute(1, "Row", true);
        header.AddAttribute(2, "AlignItems", AlignItems.Center);
        header.AddAttribute(3, "Justify", Justify.SpaceBetween);
        header.AddAttribute(4, "Wrap", Wrap.Wrap);
        header.AddAttribute(5, "ChildContent", (RenderFragment)(outer =>
        {
            outer.OpenComponent<MudStack>(0);
            outer.AddAttribute(1, "Spacing", 1);
            outer.AddAttribute(2, "ChildContent", (RenderFragment)(info =>
            {
                info.OpenComponent<MudStack>(0);
                info.AddAttribute(1, "Row", true);
                info.AddAttribute(2, "AlignItems", AlignItems.Center);
                info.AddAttribute(3, "Spacing", 2);
                info.AddAttribute(4, "ChildContent", (RenderFragment)(title =>
                {
                    title.OpenComponent<MudText>(0);
                    title.AddAttribute(1, "Typo", Typo.subtitle1);
                    title.AddAttribute(2, "Style", "font-weight:700;");
                    title.AddAttribute(3, "ChildContent", (RenderFragment)(name => name.AddContent(0, sw.DisplayName)));
                    title.CloseComponent();

                    if (sw.IsRequired)
                    {
                        title.OpenComponent<MudChip<string>>(4);
                        title.AddAttribute(5, "Size", Size.Small);
                        title.AddAttribute(6, "Color", Color.Error);
                        title.AddAttribute(7, "Variant", Variant.Outlined);
                        title.AddAttribute(8, "Style", "height:18px;font-size:.6rem;padding:0 5px;");
                        title.AddAttribute(9, "ChildContent", RequiredChipContent);
                        title.CloseComponent();
                    }

                    // Added unconditionally, unlike the Required chip above, so every card shows
                    // it whatever its version count.
                    title.OpenComponent<MudChip<string>>(10);
                    title.AddAttribute(11, "Size", Size.Small);
                    title.AddAttribute(12, "Color", Color.Info);
                    title.AddAttribute(13, "Variant", Variant.Outlined);
                    title.AddAttribute(14, "Icon", Icons.Material.Filled.Layers);
                    title.AddAttribute(15, "Style", "height:18px;font-size:.6rem;padding:0 5px;");
                    title.AddAttribute(16, "ChildContent", VersionsChipContent);
                    title.CloseComponent();

                    title.AddContent(17, RenderMethodChip(sw));
                }));
                info.CloseComponent();

                info.OpenComponent<MudText>(5);
                info.AddAttribute(6, "Typo", Typo.caption);
                info.AddAttribute(7, "Color", Color.Secondary);
                info.AddAttribute(8, "ChildContent", (RenderFragment)(desc => desc.AddContent(0, sw.Description)));
                info.CloseComponent();
            }));
            outer.CloseComponent();

            outer.OpenComponent<MudStack>(3);
            outer.AddAttribute(4, "Row", true);
            outer.AddAttribute(5, "AlignItems", AlignItems.Center);
            outer.AddAttribute(6, "Spacing", 2);
            outer.AddAttribute(7, "ChildContent", (RenderFragment)(tools =>
            {
                // Counts installed versions of this entry. With two installed the chip reads "2
                // installed", and at zero no chip is rendered.
                var nInst = sw.AvailableVersions.Count(v => v.State == InstallState.Installed);
                if (nInst > 0)
                {
                    tools.OpenComponent<MudChip<string>>(0);
                    tools.AddAttribute(1, "Size", Size.Small);
                    tools.AddAttribute(2, "Color", Color.Success);
                    tools.AddAttribute(3, "Variant", Variant.Filled);
                    tools.AddAttribute(4, "Icon", Icons.Material.Filled.CheckCircle);
                    tools.AddAttribute(5, "ChildContent", (RenderFragment)(chip =>
                    {
                        chip.AddContent(0, nInst);
                        chip.AddContent(1, " installed");
                    }));
                    tools.CloseComponent();
                }

                tools.OpenComponent<MudIconButton>(6);
                tools.AddAttribute(7, "Icon", Icons.Material.Filled.Refresh);
                tools.AddAttribute(8, "Size", Size.Small);
                // Disabled while this entry is being re-detected or any full detection is running,
                // so clicks cannot queue overlapping detections for the same card.
                tools.AddAttribute(9, "Disabled", _detectingIds.Contains(sw.Id) || _detectingAll);
                // The lambda captures this card's id, and the factory ties the callback to this
                // component so the page re-renders after the handler finishes.
                tools.AddAttribute(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RedetectSingleAsync(sw.Id)));
                tools.AddAttribute(11, "Title", "Re-detect all versions");
                tools.CloseComponent();
            }));
            outer.CloseComponent();
        }));
        header.CloseComponent();
    };

    // ── Helpers ────────────────────────────────────────────────────────────────
    private static readonly RenderFragment RequiredChipContent = b => b.AddContent(0, "Required");
    private static readonly RenderFragment VersionsChipContent = b => b.AddContent(0, "Multi-version");

    /// <summary>
    /// String switch matching is exact and case-sensitive, so "microsoft" gives "#0078d4" while
    /// "Microsoft" falls through to the default "#7b8cde".
    /// </summary>
    private static string VendorColor(string vendor) => vendor switch
    {
        "microsoft" => "#0078d4",
        "docker"    => "#0db7ed",
        "google"    => "#4285f4",
        "mozilla"   => "#ff7139",
        "anydesk"   => "#ef443b",
        "cpanel"    => "#ff6c2c",
        _           => "#7b8cde",
    };

    /// <summary>
    /// Upper-cases the first character, so "docker" gives "D". An empty vendor gives "?".
    /// </summary>
    private static string VendorInitial(string vendor) =>
        vendor.Length > 0 ? char.ToUpper(vendor[0]).ToString() : "?";
}
