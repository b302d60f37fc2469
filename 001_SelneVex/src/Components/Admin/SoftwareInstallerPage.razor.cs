/*
 * Renders the admin-only software and runtime manager page by building its render tree in C#
 * instead of markup. The page has a gradient header with a show/hide-installed toggle and a rescan
 * button, a category chip filter, summary counts, a progress bar during a scan, one card per
 * filtered catalog entry and an install dialog. View state lives in private fields
 * (_showInstalled, _category, _showLogDialog, _installingItem, plus _catalog and _detectingAll
 * read here). Event callbacks created with this as receiver change those fields, and ComponentBase
 * then re-renders, so each BuildRenderTree pass reads fresh values. FilteredSoftware combines the
 * two filter fields with the catalog, and GetStatusChip maps a version entry's install state to a
 * styled chip fragment.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;
using System.Linq;
using System.Threading;

namespace SelneVex.Components.Admin;

[Microsoft.AspNetCore.Authorization.Authorize(Roles = "Admin")]
[Microsoft.AspNetCore.Components.Route("/admin/software")]
public partial class SoftwareInstallerPage : ComponentBase
{
    [Inject] private ILogger<SoftwareInstallerPage> Logger { get; set; } = default!;

    // ----- install log dialog state (fields) -----
    private bool _showLogDialog = false;
    /// <summary>
    /// Paired with _showLogDialog: the install dialog is built only while the flag is true and this
    /// is non-null, and its title line and caption read this item's Name and CommandPreview.
    /// </summary>
    private SelneVex.Models.InstallableSoftware? _installingItem = null;
    private string _installLog = string.Empty;

    // ----- filter state -----
    private bool _showInstalled = true;
    /// <summary>
    /// Starts at All, so the first render shows every category, and the All chip starts out
    /// selected in the chip set.
    /// </summary>
    private SoftwareCategory _category = SoftwareCategory.All;

    /// <summary>
    /// Invoked through an EventCallback bound to this component, so ComponentBase re-renders after
    /// it and FilteredSoftware is re-evaluated with the new flag; no explicit StateHasChanged is
    /// needed.
    /// </summary>
    private void ToggleShowInstalled() => _showInstalled = !_showInstalled;

    /// <summary>
    /// The catalog narrowed to the selected category (All keeps every entry); installed entries
    /// are left out while "Show Installed" is off.
    /// </summary>
    private IEnumerable<InstallableSoftware> FilteredSoftware => _catalog.Where(s =>
        (_category == SoftwareCategory.All || s.Category == _category)
        && (_showInstalled || s.State != InstallState.Installed));

    // ── Render helpers ────────────────────────────────────────────────────
    internal static RenderFragment GetStatusChip(SoftwareVersionEntry v) => v.State switch {
        InstallState.Installed    => StatusChip(Color.Success, Variant.Filled,
                                         "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>",
                                         "height:22px;font-size:.7rem;", v.InstalledVersion ?? "Installed"),
        InstallState.NotInstalled => StatusChip(Color.Default, Variant.Filled,
                                         "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 11v2h10v-2H7zm5-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>",
                                         "height:22px;font-size:.7rem;background:var(--mud-palette-action-disabled-background);color:var(--mud-palette-text-secondary);",
                                         "Not installed"),
        InstallState.Installing   => StatusChip(Color.Info, Variant.Filled, null,
                                         "height:22px;font-size:.7rem;", "Installing"),
        InstallState.Failed       => StatusChip(Color.Error, Variant.Filled, null,
                                         "height:22px;font-size:.7rem;", "Failed"),
        _                         => StatusChip(Color.Default, Variant.Text, null,
                                         "height:22px;font-size:.7rem;color:var(--mud-palette-text-disabled);", "—"),
    };

    /// <summary>
    /// Returns a fragment whose lambda captures the arguments, so any builder can render it later.
    /// Icon is added only when non-null, so the states for which GetStatusChip passes null
    /// (Installing, Failed and the fallback) get no Icon parameter at all and MudChip keeps its
    /// default. Skipping sequence 4 in that case is allowed because sequence numbers only need to
    /// increase within a builder. The Installed case shows v.InstalledVersion, or the word
    /// Installed when that is null.
    /// </summary>
    private static RenderFragment StatusChip(Color color, Variant variant, string? icon, string style, string text) => chip =>
    {
        chip.OpenComponent<MudChip<string>>(0);
        chip.AddComponentParameter(1, "Size", Size.Small);
        chip.AddComponentParameter(2, "Color", color);
        chip.AddComponentParameter(3, "Variant", variant);
        if (icon != null)
        {
            chip.AddComponentParameter(4, "Icon", icon);
        }
        chip.AddComponentParameter(5, "Style", style);
        // The chip's label is passed as a ChildContent fragment, not as a plain parameter, so the
        // text is written into its own nested builder, where sequence numbering starts afresh.
        chip.AddComponentParameter(6, "ChildContent", (RenderFragment)(content => content.AddContent(7, text)));
        chip.CloseComponent();
    };

    /// <summary>
    /// Adds one selectable chip whose Value is the category. The enclosing MudChipSet matches the
    /// clicked chip's Value to report SelectedValue, so each category must appear once. Calling it
    /// repeatedly with the same sequence numbers is fine because each call emits a complete, closed
    /// component frame in order.
    /// </summary>
    private static void AddCategoryChip(RenderTreeBuilder chips, SoftwareCategory category, string icon, string label)
    {
        chips.OpenComponent<MudChip<SoftwareCategory>>(0);
        chips.AddComponentParameter(1, "Value", category);
        chips.AddComponentParameter(2, "Icon", icon);
        chips.AddComponentParameter(3, "Size", Size.Small);
        chips.AddComponentParameter(4, "ChildContent", (RenderFragment)(content => content.AddContent(5, label)));
        chips.CloseComponent();
    }

    /// <summary>
    /// Builds the whole page in visual order: title, header, filters, summary, optional scan
    /// progress, cards, then the optional dialog. Each call site uses a fixed literal sequence
    /// number so Blazor's diff can line up frames between renders. The conditional blocks use their
    /// own ranges (120–130 and 370–390) so that adding or removing them does not shift other
    /// frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser document title for this route, which is separate from the
        // visible heading built further down.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Software & Runtime Manager — SelneVex")));
        builder.CloseComponent();

        // Header banner: white text on a primary-to-info gradient. Each nested ChildContent lambda
        // receives its own builder, which is why the names change (paper, bar, intro, heading,
        // actions, buttons) at every nesting level.
        builder.OpenComponent<MudPaper>(3);
        builder.AddComponentParameter(4, "Class", "pa-6 mb-6");
        builder.AddComponentParameter(5, "Elevation", 0);
        builder.AddComponentParameter(6, "Style", "background: linear-gradient(135deg, var(--mud-palette-primary) 0%, var(--mud-palette-info) 100%); border-radius: 16px; color: white;");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(8);
            paper.AddComponentParameter(9, "Row", true);
            paper.AddComponentParameter(10, "AlignItems", AlignItems.Center);
            paper.AddComponentParameter(11, "Justify", Justify.SpaceBetween);
            paper.AddComponentParameter(12, "Wrap", Wrap.Wrap);
            paper.AddComponentParameter(13, "ChildContent", (RenderFragment)(bar =>
            {
                bar.OpenComponent<MudStack>(14);
                bar.AddComponentParameter(15, "Spacing", 1);
                bar.AddComponentParameter(16, "ChildContent", (RenderFragment)(intro =>
                {
                    intro.OpenComponent<MudStack>(17);
                    intro.AddComponentParameter(18, "Row", true);
                    intro.AddComponentParameter(19, "AlignItems", AlignItems.Center);
                    intro.AddComponentParameter(20, "Spacing", 2);
                    intro.AddComponentParameter(21, "ChildContent", (RenderFragment)(heading =>
                    {
                        heading.OpenComponent<MudIcon>(22);
                        heading.AddComponentParameter(23, "Icon", "<path d=\"M22 9V7h-2V5c0-1.1-.9-2-2-2H4c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2v-2h2v-2h-2v-2h2v-2h-2V9h2zm-4 10H4V5h14v14zM6 13h5v4H6zm6-6h4v3h-4zM6 7h5v5H6zm6 4h4v6h-4z\"/><path d=\"M0 0h24v24H0zm0 0h24v24H0z\" fill=\"none\"/>");
                        heading.AddComponentParameter(24, "Style", "color:white;font-size:2rem;");
                        heading.CloseComponent();
                        heading.OpenComponent<MudText>(25);
                        heading.AddComponentParameter(26, "Typo", Typo.h5);
                        heading.AddComponentParameter(27, "Style", "color:white;font-weight:700;");
                        heading.AddComponentParameter(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, "Software & Runtime Manager")));
                        heading.CloseComponent();
                    }));
                    intro.CloseComponent();
                    intro.OpenComponent<MudText>(30);
                    intro.AddComponentParameter(31, "Typo", Typo.body2);
                    intro.AddComponentParameter(32, "Style", "color:rgba(255,255,255,.75);");
                    intro.AddComponentParameter(33, "ChildContent", (RenderFragment)(text => text.AddContent(34, "Manage server software, runtimes, and databases. Multiple versions install side-by-side.")));
                    intro.CloseComponent();
                }));
                bar.CloseComponent();

                bar.OpenComponent<MudStack>(35);
                bar.AddComponentParameter(36, "Row", true);
                bar.AddComponentParameter(37, "AlignItems", AlignItems.Center);
                bar.AddComponentParameter(38, "Spacing", 2);
                bar.AddComponentParameter(39, "ChildContent", (RenderFragment)(actions =>
                {
                    actions.OpenComponent<MudButtonGroup>(40);
                    actions.AddComponentParameter(41, "Size", Size.Small);
                    actions.AddComponentParameter(42, "Variant", Variant.Outlined);
                    actions.AddComponentParameter(43, "ChildContent", (RenderFragment)(buttons =>
                    {
                        buttons.OpenComponent<MudButton>(44);
                        // Clicking flips _showInstalled. The button is highlighted Primary while
                        // installed entries are shown, and its label names the action a click
                        // would take next, not the current state.
                        buttons.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => ToggleShowInstalled()));
                        buttons.AddComponentParameter(46, "Color", _showInstalled ? Color.Primary : Color.Default);
                        buttons.AddComponentParameter(47, "ChildContent", (RenderFragment)(text => text.AddContent(48, _showInstalled ? "Hide Installed" : "Show Installed")));
                        buttons.CloseComponent();
                        buttons.OpenComponent<MudButton>(49);
                        // Disabled while _detectingAll is true, so a second scan cannot be started
                        // from this button during one already running.
                        buttons.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DetectAllAsync));
                        buttons.AddComponentParameter(51, "Disabled", _detectingAll);
                        buttons.AddComponentParameter(52, "StartIcon", Icons.Material.Filled.Refresh);
                        // Because _detectingAll is read during rendering, both the label and
                        // Disabled only update when the component re-renders while the scan runs.
                        buttons.AddComponentParameter(53, "ChildContent", (RenderFragment)(text => text.AddContent(54, _detectingAll ? "Scanning…" : "Rescan Status")));
                        buttons.CloseComponent();
                    }));
                    actions.CloseComponent();
                }));
                bar.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();

        // ── Filters ───────────────────────────────────────────────────────
        builder.OpenComponent<MudPaper>(60);
        builder.AddComponentParameter(61, "Class", "pa-4 mb-6");
        builder.AddComponentParameter(62, "Elevation", 0);
        builder.AddComponentParameter(63, "Style", "border:1px solid var(--mud-palette-lines-default);border-radius:12px;");
        builder.AddComponentParameter(64, "ChildContent", (RenderFragment)(filters =>
        {
            filters.OpenComponent<MudStack>(65);
            filters.AddComponentParameter(66, "Row", true);
            filters.AddComponentParameter(67, "AlignItems", AlignItems.Center);
            filters.AddComponentParameter(68, "Justify", Justify.SpaceBetween);
            filters.AddComponentParameter(69, "Wrap", Wrap.Wrap);
            filters.AddComponentParameter(70, "ChildContent", (RenderFragment)(filterRow =>
            {
                filterRow.OpenComponent<MudStack>(71);
                filterRow.AddComponentParameter(72, "Spacing", 1);
                filterRow.AddComponentParameter(73, "ChildContent", (RenderFragment)(filterStack =>
                {
                    // Single-selection chip set bound to _category: SelectedValue pushes the
                    // current value in, and SelectedValueChanged writes the user's choice back.
                    filterStack.OpenComponent<MudChipSet<SoftwareCategory>>(74);
                    filterStack.AddComponentParameter(75, "SelectionMode", SelectionMode.SingleSelection);
                    filterStack.AddComponentParameter(76, "SelectedValue", _category);
                    // Assigning _category through an EventCallback on this component triggers a
                    // re-render, so the card list below is refiltered immediately.
                    filterStack.AddComponentParameter(77, "SelectedValueChanged", EventCallback.Factory.Create<SoftwareCategory>(this, value => _category = value));
                    // Mandatory keeps one chip selected, so clicking the already selected chip
                    // does not clear the choice and _category always holds a listed value.
                    filterStack.AddComponentParameter(78, "Mandatory", true);
                    filterStack.AddComponentParameter(79, "ChildContent", (RenderFragment)(chips =>
                    {
                        // The All chip carries SoftwareCategory.All, which FilteredSoftware treats
                        // as no category restriction, not as a category entries belong to.
                        AddCategoryChip(chips, SoftwareCategory.All,              Icons.Material.Filled.Apps,     "All");
                        AddCategoryChip(chips, SoftwareCategory.WebServer,        Icons.Material.Filled.Router,   "Web Server");
                        AddCategoryChip(chips, SoftwareCategory.Runtime,          Icons.Material.Filled.Code,     "Language Runtimes");
                        AddCategoryChip(chips, SoftwareCategory.Database,         Icons.Material.Filled.Storage,  "Databases");
                        AddCategoryChip(chips, SoftwareCategory.Mail,             Icons.Material.Filled.Email,    "Mail");
                        AddCategoryChip(chips, SoftwareCategory.Ftp,              Icons.Material.Filled.Folder,   "FTP");
                        AddCategoryChip(chips, SoftwareCategory.Dns,              Icons.Material.Filled.Dns,      "DNS");
                        AddCategoryChip(chips, SoftwareCategory.Tools,            Icons.Material.Filled.Build,    "Tools");
                    }));
                    filterStack.CloseComponent();
                }));
                filterRow.CloseComponent();
            }));
            filters.CloseComponent();
        }));
        builder.CloseComponent();

        // summary counters
        (int installed, int total, int installing) _summary = (
            _catalog.Count(s => s.State == InstallState.Installed),
            _catalog.Count(),
            _catalog.Count(s => s.State == InstallState.Installing)
        );

        // Summary chips
        builder.OpenComponent<MudStack>(90);
        // The counts are recomputed from _catalog on every render, so they follow state
        // changes without separate bookkeeping. They cover _catalog as a whole, not the
        // filtered card list below.
        builder.AddComponentParameter(91, "Row", true);
        builder.AddComponentParameter(92, "Spacing", 3);
        builder.AddComponentParameter(93, "Class", "mb-4");
        builder.AddComponentParameter(94, "ChildContent", (RenderFragment)(summaryRow =>
        {
            summaryRow.OpenComponent<MudChip<string>>(95);
            summaryRow.AddComponentParameter(96, "Color", Color.Success);
            summaryRow.AddComponentParameter(97, "Size", Size.Small);
            summaryRow.AddComponentParameter(98, "Icon", Icons.Material.Filled.CheckCircle);
            summaryRow.AddComponentParameter(99, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(100, _summary.installed);
                text.AddContent(101, " installed");
            }));
            summaryRow.CloseComponent();
            summaryRow.OpenComponent<MudChip<string>>(102);
            summaryRow.AddComponentParameter(103, "Color", Color.Default);
            summaryRow.AddComponentParameter(104, "Size", Size.Small);
            summaryRow.AddComponentParameter(105, "ChildContent", (RenderFragment)(text =>
            {
                // Not installed is derived, not counted: total minus installed minus installing.
                // For example, 10 entries with 4 Installed and 1 Installing show 5 not installed,
                // and that figure includes any Failed entries, because only those two states are
                // subtracted.
                text.AddContent(106, _summary.total - _summary.installed - _summary.installing);
                text.AddContent(107, " not installed");
            }));
            summaryRow.CloseComponent();
            summaryRow.OpenComponent<MudChip<string>>(108);
            summaryRow.AddComponentParameter(109, "Color", Color.Info);
            summaryRow.AddComponentParameter(110, "Size", Size.Small);
            summaryRow.AddComponentParameter(111, "Icon", Icons.Material.Filled.HourglassEmpty);
            summaryRow.AddComponentParameter(112, "ChildContent", (RenderFragment)(text =>
            {
                // In progress counts entries whose State is Installing anywhere in the catalog,
                // regardless of the category filter or the Show Installed toggle.
                text.AddContent(113, _summary.installing);
                text.AddContent(114, " in progress");
            }));
            summaryRow.CloseComponent();
        }));
        builder.CloseComponent();

        // The progress bar and caption exist in the tree only while _detectingAll is true. When the
        // flag clears they are removed on the next render rather than hidden.
        if (_detectingAll)
        {
            // Indeterminate because the page has no fraction of scan progress to show, only
            // whether a scan is running.
            builder.OpenComponent<MudProgressLinear>(120);
            builder.AddComponentParameter(121, "Indeterminate", true);
            builder.AddComponentParameter(122, "Color", Color.Primary);
            builder.AddComponentParameter(123, "Class", "mb-4");
            builder.AddComponentParameter(124, "Rounded", true);
            builder.CloseComponent();
            builder.OpenComponent<MudText>(125);
            builder.AddComponentParameter(126, "Typo", Typo.caption);
            builder.AddComponentParameter(127, "Color", Color.Secondary);
            builder.AddComponentParameter(128, "Class", "mb-4");
            builder.AddComponentParameter(129, "ChildContent", (RenderFragment)(text => text.AddContent(130, "Checking installed versions…")));
            builder.CloseComponent();
        }

        // ── Software cards ────────────────────────────────────────────────
        builder.OpenComponent<MudStack>(140);
        builder.AddComponentParameter(141, "Spacing", 4);
        builder.AddComponentParameter(142, "ChildContent", (RenderFragment)(cards =>
        {
            // FilteredSoftware is a lazy LINQ query, so it is enumerated here each time this
            // fragment runs and reflects _category, _showInstalled and each entry's State at that
            // moment.
            foreach (SelneVex.Models.InstallableSoftware sw in FilteredSoftware)
            {
                // Every card reuses sequence 143 with no key, so Blazor matches cards by position.
                // Reordering or filtering the list can therefore reuse component instances across
                // different items. AutoCard picks the versioned or the single-version card.
                cards.AddContent(143, AutoCard(sw));
            }
        }));
        builder.CloseComponent();

        // ── Install log dialog ────────────────────────────────────────────
        if (_showLogDialog && _installingItem != null)
        {
            // Open is always true here because whether the dialog exists is decided by the
            // surrounding if; clearing _showLogDialog removes it from the tree on the next render.
            builder.OpenComponent<MudDialog>(370);
            builder.AddComponentParameter(371, "Open", true);
            // Toggling acts as a close: this dialog is built only while _showLogDialog is true, so
            // flipping it sets it false and the re-render drops the dialog.
            builder.AddComponentParameter(372, "OnCancel", EventCallback.Factory.Create<MouseEventArgs>(this, _ => _showLogDialog = !_showLogDialog));
            builder.AddComponentParameter(373, "Title", "Installing…");
            builder.AddComponentParameter(374, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudText>(375);
                content.AddComponentParameter(376, "Typo", Typo.h6);
                content.AddComponentParameter(377, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(378, "Installing ");
                    // The null-conditional still matters despite the check above, because this
                    // lambda runs when MudDialog renders its content and reads the field's value
                    // at that time. AddContent with a null string renders no text.
                    text.AddContent(379, _installingItem?.Name);
                }));
                content.CloseComponent();
                content.OpenComponent<MudText>(380);
                content.AddComponentParameter(381, "Typo", Typo.caption);
                content.AddComponentParameter(382, "Color", Color.Secondary);
                content.AddComponentParameter(383, "ChildContent", (RenderFragment)(text => text.AddContent(384, _installingItem?.CommandPreview)));
                content.CloseComponent();
            }));
            builder.AddComponentParameter(385, "DialogActions", (RenderFragment)(dialogActions =>
            {
                dialogActions.OpenComponent<MudButton>(386);
                // Closes the dialog the same way OnCancel does. In this component it only flips
                // _showLogDialog and does not touch _installingItem or the catalog.
                dialogActions.AddComponentParameter(387, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => _showLogDialog = !_showLogDialog));
                dialogActions.AddComponentParameter(388, "Color", Color.Error);
                dialogActions.AddComponentParameter(389, "ChildContent", (RenderFragment)(text => text.AddContent(390, "Cancel")));
                dialogActions.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
