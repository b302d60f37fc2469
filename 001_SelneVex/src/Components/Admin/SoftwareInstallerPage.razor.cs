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
    /// The item whose install the log dialog describes. The dialog renders only while this is
    /// non-null and _showLogDialog is true.
    /// </summary>
    private SelneVex.Models.InstallableSoftware? _installingItem = null;
    private string _installLog = string.Empty;
    /// <summary>
    /// The cancellation source for a running install. Nothing on this page cancels or disposes it.
    /// </summary>
    private CancellationTokenSource? _installCts = null;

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
    /// Returns a deferred fragment. The chip is built only when the fragment is rendered, using the
    /// captured arguments. The Icon parameter is added only when icon is non-null, so its sequence
    /// number 4 is skipped for stateless chips.
    /// </summary>
    private static RenderFragment StatusChip(Color color, Variant variant, string? icon, string style, string text) => chip =>
    {
        chip.OpenComponent<MudChip<string>>(0);
        chip.AddComponentParameter(1, "Size", Size.Small);
        chip.AddComponentParameter(2, "Color", color);
        chip.AddComponentParameter(3, "Variant", variant);
        // Leaving Icon out entirely keeps MudChip's own default instead of passing an explicit
        // null.
        if (icon != null)
        {
            chip.AddComponentParameter(4, "Icon", icon);
        }
        chip.AddComponentParameter(5, "Style", style);
        // The text is wrapped as ChildContent because MudChip renders its label from that
        // fragment. Numbering restarts at 7 inside the nested fragment's own builder.
        chip.AddComponentParameter(6, "ChildContent", (RenderFragment)(content => content.AddContent(7, text)));
        chip.CloseComponent();
    };

    /// <summary>
    /// Adds one selectable chip to the enclosing MudChipSet. Value must be a distinct
    /// SoftwareCategory per chip so that single selection can tell them apart.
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
    /// The sequence numbers passed to the builder are fixed per source position, not counters.
    /// Blazor diffs frames by these numbers, so inserting a frame needs a fresh number, not a
    /// renumbering of everything after it. Calls inside loops or branches reuse the same numbers on
    /// every pass, and that is expected.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Software & Runtime Manager — SelneVex")));
        builder.CloseComponent();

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
                        // The label and the Primary colour both read _showInstalled on each
                        // render. The button therefore reflects the current toggle only after the
                        // re-render that follows the callback.
                        buttons.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => ToggleShowInstalled()));
                        buttons.AddComponentParameter(46, "Color", _showInstalled ? Color.Primary : Color.Default);
                        buttons.AddComponentParameter(47, "ChildContent", (RenderFragment)(text => text.AddContent(48, _showInstalled ? "Hide Installed" : "Show Installed")));
                        buttons.CloseComponent();
                        buttons.OpenComponent<MudButton>(49);
                        // Disabled while _scanning is true, so a second scan cannot be started
                        // from this button during one already running.
                        buttons.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshStatus));
                        buttons.AddComponentParameter(51, "Disabled", _scanning);
                        buttons.AddComponentParameter(52, "StartIcon", Icons.Material.Filled.Refresh);
                        buttons.AddComponentParameter(53, "ChildContent", (RenderFragment)(text => text.AddContent(54, _scanning ? "Scanning…" : "Rescan Status")));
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
                    filterStack.OpenComponent<MudChipSet<SoftwareCategory>>(74);
                    // With single selection and Mandatory set, the chip set never lets the current
                    // chip be deselected. _category therefore always holds one of the listed
                    // values, and All acts as the unfiltered choice.
                    filterStack.AddComponentParameter(75, "SelectionMode", SelectionMode.SingleSelection);
                    filterStack.AddComponentParameter(76, "SelectedValue", _category);
                    // The callback assigns _category directly. EventCallback then triggers a
                    // re-render, and FilteredSoftware is re-evaluated with the new category.
                    filterStack.AddComponentParameter(77, "SelectedValueChanged", EventCallback.Factory.Create<SoftwareCategory>(this, value => _category = value));
                    filterStack.AddComponentParameter(78, "Mandatory", true);
                    filterStack.AddComponentParameter(79, "ChildContent", (RenderFragment)(chips =>
                    {
                        AddCategoryChip(chips, SoftwareCategory.All,              Icons.Material.Filled.Apps,     "All");
                        AddCategoryChip(chips, SoftwareCategory.LanguageRuntime,  Icons.Material.Filled.Code,     "Language Runtimes");
                        AddCategoryChip(chips, SoftwareCategory.WebServerProxy,   Icons.Material.Filled.Router,   "Web & Proxy");
                        AddCategoryChip(chips, SoftwareCategory.ProcessManager,   Icons.Material.Filled.Settings, "Process Mgr");
                        AddCategoryChip(chips, SoftwareCategory.DockerContainers, Icons.Material.Filled.Storage,  "Docker");
                        AddCategoryChip(chips, SoftwareCategory.CacheStore,       Icons.Material.Filled.Memory,   "Cache/Store");
                        AddCategoryChip(chips, SoftwareCategory.Security,         Icons.Material.Filled.Security, "Security");
                        AddCategoryChip(chips, SoftwareCategory.VersionControl,   Icons.Material.Filled.Code,     "Version Ctrl");
                        AddCategoryChip(chips, SoftwareCategory.Database,         Icons.Material.Filled.Storage,  "Databases");
                        AddCategoryChip(chips, SoftwareCategory.Mail,             Icons.Material.Filled.Email,    "Mail");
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
            _installable.Count(s => s.State == InstallState.Installed),
            _installable.Count(),
            _installable.Count(s => s.State == InstallState.Installing)
        );

        // Summary chips
        builder.OpenComponent<MudStack>(90);
        // The counts are recomputed from _installable on every render, so they follow state
        // changes without separate bookkeeping. They cover _installable as a whole, not the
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
                // _summary is a tuple captured by the fragment when it is created, and it holds
                // the counts from this render pass.
                text.AddContent(100, _summary.installed);
                text.AddContent(101, " installed");
            }));
            summaryRow.CloseComponent();
            summaryRow.OpenComponent<MudChip<string>>(102);
            summaryRow.AddComponentParameter(103, "Color", Color.Default);
            summaryRow.AddComponentParameter(104, "Size", Size.Small);
            summaryRow.AddComponentParameter(105, "ChildContent", (RenderFragment)(text =>
            {
                // "Not installed" is derived as total minus installed minus installing, so Failed
                // and any other state land in this bucket. Example: with 10 items, 4 Installed, 1
                // Installing and 1 Failed, the chip shows 5 not installed.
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
                text.AddContent(113, _summary.installing);
                text.AddContent(114, " in progress");
            }));
            summaryRow.CloseComponent();
        }));
        builder.CloseComponent();

        // The progress bar and caption exist in the tree only while _scanning is true. When the
        // flag clears they are removed on the next render rather than hidden.
        if (_scanning)
        {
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
            // Each iteration gets its own sw variable, so the lambdas built below capture the item
            // for that card and not the last one in the sequence.
            foreach (SelneVex.Models.InstallableSoftware sw in FilteredSoftware)
            {
                // Every card reuses sequence 143 with no key, so Blazor matches cards by position.
                // Reordering or filtering the list can therefore reuse component instances across
                // different items.
                cards.OpenComponent<MudPaper>(143);
                cards.AddComponentParameter(144, "Elevation", 0);
                cards.AddComponentParameter(145, "Style", "border:1px solid var(--mud-palette-lines-default);border-radius:12px;");
                cards.AddComponentParameter(146, "ChildContent", (RenderFragment)(card =>
                {
                    // ── Card header ──────────────────────────────────────
                    card.OpenComponent<MudStack>(147);
                    card.AddComponentParameter(148, "Row", true);
                    card.AddComponentParameter(149, "Justify", Justify.SpaceBetween);
                    card.AddComponentParameter(150, "AlignItems", AlignItems.Center);
                    card.AddComponentParameter(151, "Style", "padding:16px 20px;border-bottom:1px solid var(--mud-palette-lines-default);background:var(--mud-palette-background-secondary);");
                    card.AddComponentParameter(152, "ChildContent", (RenderFragment)(cardHeader =>
                    {
                        cardHeader.OpenComponent<MudStack>(153);
                        cardHeader.AddComponentParameter(154, "Row", true);
                        cardHeader.AddComponentParameter(155, "Spacing", 3);
                        cardHeader.AddComponentParameter(156, "AlignItems", AlignItems.Center);
                        cardHeader.AddComponentParameter(157, "ChildContent", (RenderFragment)(identity =>
                        {
                            identity.OpenComponent<MudIcon>(158);
                            // LogoPath is passed straight to MudIcon as the Icon value, so it must
                            // be in the form MudIcon accepts, such as SVG path markup.
                            identity.AddComponentParameter(159, "Icon", sw.LogoPath);
                            identity.AddComponentParameter(160, "Style", "font-size:2rem;color:var(--mud-palette-primary);");
                            identity.CloseComponent();
                            identity.OpenComponent<MudStack>(161);
                            identity.AddComponentParameter(162, "Spacing", 0);
                            identity.AddComponentParameter(163, "ChildContent", (RenderFragment)(details =>
                            {
                                details.OpenComponent<MudStack>(164);
                                details.AddComponentParameter(165, "Row", true);
                                details.AddComponentParameter(166, "Spacing", 2);
                                details.AddComponentParameter(167, "AlignItems", AlignItems.Center);
                                details.AddComponentParameter(168, "ChildContent", (RenderFragment)(nameRow =>
                                {
                                    nameRow.OpenComponent<MudText>(169);
                                    nameRow.AddComponentParameter(170, "Typo", Typo.subtitle1);
                                    nameRow.AddComponentParameter(171, "Style", "font-weight:700;");
                                    nameRow.AddComponentParameter(172, "ChildContent", (RenderFragment)(text => text.AddContent(173, sw.Name)));
                                    nameRow.CloseComponent();
                                    // The Required chip is rendered only when IsRequired is true.
                                    // Nothing on this page blocks Uninstall for such items.
                                    if (sw.IsRequired)
                                    {
                                        nameRow.OpenComponent<MudChip<string>>(174);
                                        nameRow.AddComponentParameter(175, "Size", Size.Small);
                                        nameRow.AddComponentParameter(176, "Color", Color.Error);
                                        nameRow.AddComponentParameter(177, "Variant", Variant.Filled);
                                        nameRow.AddComponentParameter(178, "Icon", Icons.Material.Filled.Lock);
                                        nameRow.AddComponentParameter(179, "Style", "height:20px;font-size:.65rem;");
                                        nameRow.AddComponentParameter(180, "ChildContent", (RenderFragment)(text => text.AddContent(181, "Required")));
                                        nameRow.CloseComponent();
                                    }
                                    // The same flag also controls whether the custom version entry
                                    // block further down is rendered.
                                    if (sw.CanSelectMultipleVersions)
                                    {
                                        nameRow.OpenComponent<MudChip<string>>(182);
                                        nameRow.AddComponentParameter(183, "Size", Size.Small);
                                        nameRow.AddComponentParameter(184, "Color", Color.Warning);
                                        nameRow.AddComponentParameter(185, "Variant", Variant.Outlined);
                                        nameRow.AddComponentParameter(186, "Icon", Icons.Material.Filled.RestoreFromTrash);
                                        nameRow.AddComponentParameter(187, "Style", "height:20px;font-size:.65rem;");
                                        nameRow.AddComponentParameter(188, "ChildContent", (RenderFragment)(text => text.AddContent(189, "Multi-version")));
                                        nameRow.CloseComponent();
                                    }
                                }));
                                details.CloseComponent();
                                details.OpenComponent<MudText>(190);
                                details.AddComponentParameter(191, "Typo", Typo.caption);
                                details.AddComponentParameter(192, "Color", Color.Secondary);
                                details.AddComponentParameter(193, "ChildContent", (RenderFragment)(text => text.AddContent(194, sw.Description)));
                                details.CloseComponent();
                            }));
                            identity.CloseComponent();
                        }));
                        cardHeader.CloseComponent();
                        cardHeader.OpenComponent<MudText>(195);
                        cardHeader.AddComponentParameter(196, "Typo", Typo.caption);
                        cardHeader.AddComponentParameter(197, "Color", Color.Surface);
                        cardHeader.AddComponentParameter(198, "Style", "font-size:.68rem;background:var(--mud-palette-tertiary-darken);color:var(--mud-palette-tertiary);border-radius:6px;padding:3px 8px;");
                        // Category is an enum and is rendered through AddContent, which shows its
                        // name as text (for example WebServerProxy), not the friendly chip label.
                        cardHeader.AddComponentParameter(199, "ChildContent", (RenderFragment)(text => text.AddContent(200, sw.Category)));
                        cardHeader.CloseComponent();
                    }));
                    card.CloseComponent();

                    // Each version row reuses sequences 210 to 279 per iteration. As with the
                    // cards, matching between renders is by position inside the card.
                    foreach (SoftwareVersionEntry v in sw.Versions)
                    {
                        // ── Version row ──────────────────────────────────
                        card.OpenElement(210, "div");
                        card.AddAttribute(211, "style", "padding:14px 20px;border-bottom:1px solid var(--mud-palette-lines-default);transition:background .15s;");
                        // These are plain HTML attribute strings run by the browser, not Blazor
                        // events. The hover colour changes without a server round trip, and
                        // onmouseout resets the background to empty.
                        card.AddAttribute(212, "onmouseover", "this.style.background='var(--mud-palette-action-hover)'");
                        card.AddAttribute(213, "onmouseout", "this.style.background=''");

                        // Header row: name + status + actions
                        card.OpenComponent<MudStack>(214);
                        card.AddComponentParameter(215, "Row", true);
                        card.AddComponentParameter(216, "Justify", Justify.SpaceBetween);
                        card.AddComponentParameter(217, "AlignItems", AlignItems.Center);
                        card.AddComponentParameter(218, "Spacing", 2);
                        card.AddComponentParameter(219, "ChildContent", (RenderFragment)(versionRow =>
                        {
                            versionRow.OpenComponent<MudStack>(220);
                            versionRow.AddComponentParameter(221, "Row", true);
                            versionRow.AddComponentParameter(222, "Spacing", 2);
                            versionRow.AddComponentParameter(223, "AlignItems", AlignItems.Center);
                            versionRow.AddComponentParameter(224, "ChildContent", (RenderFragment)(versionInfo =>
                            {
                                versionInfo.OpenComponent<MudText>(225);
                                versionInfo.AddComponentParameter(226, "Typo", Typo.body2);
                                versionInfo.AddComponentParameter(227, "Style", "font-weight:700;");
                                versionInfo.AddComponentParameter(228, "ChildContent", (RenderFragment)(text => text.AddContent(229, v.Version)));
                                versionInfo.CloseComponent();
                                versionInfo.OpenComponent<MudText>(230);
                                versionInfo.AddComponentParameter(231, "Typo", Typo.caption);
                                versionInfo.AddComponentParameter(232, "Color", Color.Secondary);
                                versionInfo.AddComponentParameter(233, "ChildContent", (RenderFragment)(text =>
                                {
                                    text.AddContent(234, "(");
                                    // ReleaseDate is rendered as given between the parentheses. An
                                    // empty value still produces "()".
                                    text.AddContent(235, v.ReleaseDate);
                                    text.AddContent(236, ")");
                                }));
                                versionInfo.CloseComponent();
                                if (v.IsLatest)
                                {
                                    versionInfo.OpenComponent<MudText>(237);
                                    versionInfo.AddComponentParameter(238, "Typo", Typo.caption);
                                    versionInfo.AddComponentParameter(239, "Style", "font-size:.68rem;background:rgba(37,99,235,.12);color:var(--mud-palette-primary);padding:2px 8px;border-radius:6px;");
                                    versionInfo.AddComponentParameter(240, "ChildContent", (RenderFragment)(text => text.AddContent(241, "★ Latest")));
                                    versionInfo.CloseComponent();
                                }
                                if (v.IsLts)
                                {
                                    versionInfo.OpenComponent<MudText>(242);
                                    versionInfo.AddComponentParameter(243, "Typo", Typo.caption);
                                    versionInfo.AddComponentParameter(244, "Style", "font-size:.68rem;background:rgba(34,197,94,.12);color:#16a34a;padding:2px 8px;border-radius:6px;");
                                    versionInfo.AddComponentParameter(245, "ChildContent", (RenderFragment)(text => text.AddContent(246, "LTS")));
                                    versionInfo.CloseComponent();
                                }
                                if (v.IsEol)
                                {
                                    versionInfo.OpenComponent<MudText>(247);
                                    versionInfo.AddComponentParameter(248, "Typo", Typo.caption);
                                    versionInfo.AddComponentParameter(249, "Style", "font-size:.68rem;background:rgba(239,68,68,.1);color:var(--mud-palette-error);padding:2px 8px;border-radius:6px;");
                                    versionInfo.AddComponentParameter(250, "ChildContent", (RenderFragment)(text => text.AddContent(251, "EOL")));
                                    versionInfo.CloseComponent();
                                }
                            }));
                            versionRow.CloseComponent();

                            versionRow.OpenComponent<MudStack>(252);
                            versionRow.AddComponentParameter(253, "Row", true);
                            versionRow.AddComponentParameter(254, "Spacing", 2);
                            versionRow.AddComponentParameter(255, "AlignItems", AlignItems.Center);
                            versionRow.AddComponentParameter(256, "ChildContent", (RenderFragment)(versionActions =>
                            {
                                // GetStatusChip returns a fragment, and AddContent renders it in
                                // place, so the chip becomes part of this row's tree.
                                versionActions.AddContent(257, GetStatusChip(v));
                                versionActions.OpenComponent<MudButtonGroup>(258);
                                versionActions.AddComponentParameter(259, "Size", Size.Small);
                                versionActions.AddComponentParameter(260, "Variant", Variant.Outlined);
                                versionActions.AddComponentParameter(261, "ChildContent", (RenderFragment)(versionButtons =>
                                {
                                    // The buttons depend on State. NotInstalled offers Install and
                                    // Download Page. Any other state shows Uninstall only when
                                    // InstalledVersion is non-null, so Installing or Failed rows
                                    // without an installed version get no action buttons.
                                    if (v.State == InstallState.NotInstalled)
                                    {
                                        versionButtons.OpenComponent<MudButton>(262);
                                        // sw and v are captured per iteration, so each Install
                                        // button targets its own software and version pair.
                                        versionButtons.AddComponentParameter(263, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => Install(sw, v)));
                                        versionButtons.AddComponentParameter(264, "Color", Color.Primary);
                                        versionButtons.AddComponentParameter(265, "StartIcon", Icons.Material.Filled.CloudDownload);
                                        versionButtons.AddComponentParameter(266, "ChildContent", (RenderFragment)(text => text.AddContent(267, "Install")));
                                        versionButtons.CloseComponent();
                                        versionButtons.OpenComponent<MudButton>(268);
                                        versionButtons.AddComponentParameter(269, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => Download(v)));
                                        versionButtons.AddComponentParameter(270, "Color", Color.Default);
                                        versionButtons.AddComponentParameter(271, "StartIcon", Icons.Material.Filled.OpenInNew);
                                        versionButtons.AddComponentParameter(272, "ChildContent", (RenderFragment)(text => text.AddContent(273, "Download Page")));
                                        versionButtons.CloseComponent();
                                    }
                                    else if (v.InstalledVersion != null)
                                    {
                                        versionButtons.OpenComponent<MudButton>(274);
                                        versionButtons.AddComponentParameter(275, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => Uninstall(sw, v)));
                                        versionButtons.AddComponentParameter(276, "Color", Color.Error);
                                        versionButtons.AddComponentParameter(277, "StartIcon", Icons.Material.Filled.Delete);
                                        versionButtons.AddComponentParameter(278, "ChildContent", (RenderFragment)(text => text.AddContent(279, "Uninstall")));
                                        versionButtons.CloseComponent();
                                    }
                                }));
                                versionActions.CloseComponent();
                            }));
                            versionRow.CloseComponent();
                        }));
                        card.CloseComponent();
                        // CloseElement pairs with the OpenElement for the row div, after the
                        // MudStack inside it is closed. The open and close calls must stay
                        // balanced in this order.
                        card.CloseElement();
                    }

                    // ── Custom version entry ─────────────────────────────
                    if (sw.CanSelectMultipleVersions)
                    {
                        card.OpenElement(290, "div");
                        card.AddAttribute(291, "style", "padding:10px 20px;border-bottom:1px solid var(--mud-palette-lines-default);background:var(--mud-palette-background-secondary);");
                        card.OpenComponent<MudText>(292);
                        card.AddComponentParameter(293, "Typo", Typo.caption);
                        card.AddComponentParameter(294, "Color", Color.Secondary);
                        card.AddComponentParameter(295, "Style", "display:block;margin-bottom:6px;");
                        card.AddComponentParameter(296, "ChildContent", (RenderFragment)(text => text.AddContent(297, "Custom / newer")));
                        card.CloseComponent();
                        card.OpenComponent<MudStack>(298);
                        card.AddComponentParameter(299, "Row", true);
                        card.AddComponentParameter(300, "Spacing", 2);
                        card.AddComponentParameter(301, "AlignItems", AlignItems.Center);
                        card.AddComponentParameter(302, "ChildContent", (RenderFragment)(customRow =>
                        {
                            customRow.OpenComponent<MudTextField<string>>(303);
                            // The text field reads and writes _customVersion under the key built
                            // from sw.Id as a string. Each software card keeps its own pending
                            // input.
                            customRow.AddComponentParameter(304, "Value", _customVersion[$@"{sw.Id}"]);
                            // The callback stores the value on every change. With Immediate set,
                            // that happens per keystroke rather than on blur.
                            customRow.AddComponentParameter(305, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _customVersion[$@"{sw.Id}"] = value));
                            customRow.AddComponentParameter(306, "Placeholder", "e.g. 30.0.0, 22.14.0, 2025-09.0-final, 1.28.0-p1");
                            customRow.AddComponentParameter(307, "Immediate", true);
                            customRow.AddComponentParameter(308, "Variant", Variant.Outlined);
                            customRow.AddComponentParameter(309, "Style", "flex:1;");
                            customRow.CloseComponent();
                            customRow.OpenComponent<MudButton>(310);
                            // InstallCustomVersion receives only sw. The version to install must
                            // be read from _customVersion under the same key.
                            customRow.AddComponentParameter(311, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => InstallCustomVersion(sw)));
                            customRow.AddComponentParameter(312, "Color", Color.Info);
                            customRow.AddComponentParameter(313, "StartIcon", Icons.Material.Filled.CloudDownload);
                            customRow.AddComponentParameter(314, "Size", Size.Small);
                            customRow.AddComponentParameter(315, "ChildContent", (RenderFragment)(text => text.AddContent(316, "Install")));
                            customRow.CloseComponent();
                        }));
                        card.CloseComponent();
                        card.OpenComponent<MudText>(317);
                        card.AddComponentParameter(318, "Typo", Typo.caption);
                        card.AddComponentParameter(319, "Color", Color.Secondary);
                        card.AddComponentParameter(320, "Style", "font-size:.7rem;margin-top:4px;");
                        card.AddComponentParameter(321, "ChildContent", (RenderFragment)(text =>
                            text.AddMarkupContent(322, "Enter any version number (e.g. <strong>30.0.0</strong>) — the download URL is built automatically from the official release server.")));
                        card.CloseComponent();
                        card.CloseElement();
                    }

                    // ── Install options ──────────────────────────────────
                    card.OpenComponent<MudStack>(330);
                    card.AddComponentParameter(331, "Spacing", 2);
                    card.AddComponentParameter(332, "Style", "padding:12px 20px;");
                    card.AddComponentParameter(333, "ChildContent", (RenderFragment)(options =>
                    {
                        options.OpenComponent<MudStack>(334);
                        options.AddComponentParameter(335, "Row", true);
                        options.AddComponentParameter(336, "Spacing", 2);
                        options.AddComponentParameter(337, "AlignItems", AlignItems.Center);
                        options.AddComponentParameter(338, "ChildContent", (RenderFragment)(optionsHeader =>
                        {
                            optionsHeader.OpenComponent<MudIcon>(339);
                            optionsHeader.AddComponentParameter(340, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17v2h6v-2H3zM3 5v2h10V5H3zm10 16v-2h8v-2h-8v-2h-2v6h2zM7 9v2H3v2h4v2h2V9H7zm14 4v-2H11v2h10zm-6-4h2V7h4V5h-4V3h-2v6z\"/>");
                            optionsHeader.AddComponentParameter(341, "Size", Size.Small);
                            optionsHeader.AddComponentParameter(342, "Color", Color.Primary);
                            optionsHeader.CloseComponent();
                            optionsHeader.OpenComponent<MudText>(343);
                            optionsHeader.AddComponentParameter(344, "Typo", Typo.subtitle2);
                            optionsHeader.AddComponentParameter(345, "Color", Color.Primary);
                            optionsHeader.AddComponentParameter(346, "ChildContent", (RenderFragment)(text => text.AddContent(347, "Install options")));
                            optionsHeader.CloseComponent();
                            optionsHeader.OpenComponent<MudChip<string>>(348);
                            optionsHeader.AddComponentParameter(349, "Size", Size.Small);
                            optionsHeader.AddComponentParameter(350, "Color", Color.Info);
                            optionsHeader.AddComponentParameter(351, "Variant", Variant.Outlined);
                            optionsHeader.AddComponentParameter(352, "Style", "height:17px;font-size:.58rem;padding:0 5px;");
                            optionsHeader.AddComponentParameter(353, "ChildContent", (RenderFragment)(text => text.AddContent(354, "silent install")));
                            optionsHeader.CloseComponent();
                        }));
                        options.CloseComponent();
                        options.OpenComponent<MudText>(355);
                        options.AddComponentParameter(356, "Typo", Typo.caption);
                        options.AddComponentParameter(357, "Color", Color.Secondary);
                        options.AddComponentParameter(358, "Style", "font-family:monospace;font-size:.7rem;");
                        // Only this caption is rendered under the options header. No command text
                        // is added in this block.
                        options.AddComponentParameter(359, "ChildContent", (RenderFragment)(text => text.AddContent(360, "Command preview — review before installing (passwords masked):")));
                        options.CloseComponent();
                    }));
                    card.CloseComponent();
                }));
                cards.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // ── Install log dialog ────────────────────────────────────────────
        if (_showLogDialog && _installingItem != null)
        {
            builder.OpenComponent<MudDialog>(370);
            builder.AddComponentParameter(371, "Open", true);
            // Cancel and the action button both flip _showLogDialog. Because the dialog exists
            // only while the flag is true, each flip closes it. _installingItem is left as it is.
            builder.AddComponentParameter(372, "OnCancel", EventCallback.Factory.Create<MouseEventArgs>(this, _ => _showLogDialog = !_showLogDialog));
            builder.AddComponentParameter(373, "Title", "Installing…");
            builder.AddComponentParameter(374, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudText>(375);
                content.AddComponentParameter(376, "Typo", Typo.h6);
                content.AddComponentParameter(377, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(378, "Installing ");
                    // The null-conditional operator is kept here because this fragment runs later,
                    // at render time of the dialog content.
                    text.AddContent(379, _installingItem?.Name);
                }));
                content.CloseComponent();
                content.OpenComponent<MudText>(380);
                content.AddComponentParameter(381, "Typo", Typo.caption);
                content.AddComponentParameter(382, "Color", Color.Secondary);
                // CommandPreview is shown as plain text, so any markup in it is escaped rather
                // than rendered.
                content.AddComponentParameter(383, "ChildContent", (RenderFragment)(text => text.AddContent(384, _installingItem?.CommandPreview)));
                content.CloseComponent();
            }));
            builder.AddComponentParameter(385, "DialogActions", (RenderFragment)(dialogActions =>
            {
                dialogActions.OpenComponent<MudButton>(386);
                // This only hides the dialog. It does not touch _installCts, so any running work
                // is not cancelled from here.
                dialogActions.AddComponentParameter(387, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => _showLogDialog = !_showLogDialog));
                dialogActions.AddComponentParameter(388, "Color", Color.Error);
                dialogActions.AddComponentParameter(389, "ChildContent", (RenderFragment)(text => text.AddContent(390, "Cancel")));
                dialogActions.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
