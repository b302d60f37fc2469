/*
 * Renders an authorized page where a user picks one of their domains and edits how it is hosted:
 * document root and application type, one runtime tab for PHP, ASP.NET, ASP.NET Core, Node.js or
 * Python, and an admin-only tab for the IIS application pool. The render tree is built by hand
 * through small helpers. Each helper opens a MudBlazor component and sets its parameters at fixed
 * offsets from a base sequence, so callers space their bases ten apart. On start-up the page loads
 * the domain list and the detected runtimes. LoadConfigAsync then fills the shared fields
 * (_config, the ini settings, extensions and pool values), which the render methods read and the
 * input callbacks write. Each action handler wraps its service call in a try and reports the
 * result through a snackbar instead of letting it throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Components.Shared;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Hosting;

/// <summary>
/// Requires an authenticated user. Access to a specific domain is checked again against
/// ResourceOwnershipService before loading and before several writes, because both the domainId
/// query value and the select value come from the client.
/// </summary>
[Authorize]
[Route("/hosting")]
public class HostingEnginePage : ComponentBase
{
    /// <summary>
    /// SVG inner markup passed as the Icon and StartIcon parameters of the page header, tab panels
    /// and buttons.
    /// </summary>
    private const string TuneIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17v2h6v-2H3zM3 5v2h10V5H3zm10 16v-2h8v-2h-8v-2h-2v6h2zM7 9v2H3v2h4v2h2V9H7zm14 4v-2H11v2h10zm-6-4h2V7h4V5h-4V3h-2v6z\"/>";
    private const string CodeIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9.4 16.6L4.8 12l4.6-4.6L8 6l-6 6 6 6 1.4-1.4zm5.2 0l4.6-4.6-4.6-4.6L16 6l6 6-6 6-1.4-1.4z\"/>";
    private const string WebIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm-5 14H4v-4h11v4zm0-5H4V9h11v4zm5 5h-4V9h4v9z\"/>";
    private const string CloudIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM19 18H6c-2.21 0-4-1.79-4-4s1.79-4 4-4h.71C7.37 7.69 9.48 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3s-1.34 3-3 3z\"/>";
    private const string TerminalIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,4H4C2.89,4,2,4.9,2,6v12c0,1.1,0.89,2,2,2h16c1.1,0,2-0.9,2-2V6C22,4.9,21.11,4,20,4z M20,18H4V8h16V18z M18,17h-6v-2 h6V17z M7.5,17l-1.41-1.41L8.67,13l-2.59-2.59L7.5,9l4,4L7.5,17z\"/></g>";
    private const string DownloadIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>";
    private const string CreateFolderIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V8c0-1.11-.89-2-2-2zm-1 8h-3v3h-2v-3h-3v-2h3V9h2v3h3v2z\"/>";

    /// <summary>
    /// The framework injects these after construction, so none of them can be used in a constructor
    /// or field initializer. The default! initializer only silences the nullable warning for that
    /// gap.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ResourceOwnershipService Ownership { get; set; } = default!;
    [Inject] private IDomainService DomainService { get; set; } = default!;
    [Inject] private IPythonManagerService PythonManager { get; set; } = default!;
    [Inject] private IPhpManagerService PhpManager { get; set; } = default!;
    [Inject] private IHostingEngineService HostingEngine { get; set; } = default!;

    /// <summary>
    /// A value of 0 means no domain is selected. BuildRenderTree uses this to choose between the
    /// prompt and the spinner.
    /// </summary>
    private int _domainId;
    private List<Domain> _domains = new();
    /// <summary>
    /// Null until LoadConfigAsync finishes for the selected domain. The render methods dereference
    /// it with ! because they only run inside the BuildRenderTree branch that has already checked
    /// it for null.
    /// </summary>
    private HostingEngineConfig? _config;
    /// <summary>
    /// Edited by the Application Type select. It decides which runtime tab RenderTabs shows, even
    /// before SaveSiteAsync stores it on the domain.
    /// </summary>
    private AppType _appType;
    /// <summary>
    /// Edited separately from _config. It is merged into the config's environment-variable JSON
    /// only at save time, and only for ASP.NET Core configs.
    /// </summary>
    private string _aspnetCoreEnv = "Production";
    private List<PhpVersion> _phpVersions = new();
    private List<string> _runtimes = new();
    private List<NodeRuntime> _nodeVersions = new();
    /// <summary>
    /// Global php.ini values for the selected PHP version. _userIni below holds the per-site
    /// .user.ini values. Both are drawn by RenderIniFields but saved by different handlers.
    /// </summary>
    private PhpIniSettings _phpIni = new();
    private List<PhpExtension> _extensions = new();
    private PhpIniSettings _userIni = new();
    /// <summary>
    /// The edited document root. The domain object keeps the saved value until SaveSiteAsync copies
    /// this one across.
    /// </summary>
    private string _docRoot = string.Empty;
    /// <summary>
    /// Gates the Advanced tab. The pool fields below keep these defaults until LoadAppPoolAsync
    /// finds a pool for the domain.
    /// </summary>
    private bool _appPoolLoaded;
    private int _idleTimeout = 20;
    private int _periodicRestart;
    private long _privateMemoryKb;
    private int _maxWorkers = 1;
    private long _queueLength = 1000;
    private string _startMode = "OnDemand";
    /// <summary>
    /// Holds the console output or error message from the last install or venv action. _installing
    /// disables those buttons while it is set.
    /// </summary>
    private string _depOutput = string.Empty;
    private bool _installing;

    /// <summary>
    /// Evaluated on every access rather than cached, so it always follows _domainId. It returns
    /// null for 0 or for an id that is not in the loaded list.
    /// </summary>
    private Domain? SelectedDomain => _domains.FirstOrDefault(d => d.Id == _domainId);

    // ── layout ────────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The header and the domain picker always render. Below them the page shows the editor
        // when a domain is chosen and a config is loaded, a prompt when no domain is chosen, and
        // otherwise a spinner (domain chosen, _config still null).
        builder.OpenComponent<SolrovexPageHeader>(0);
        builder.AddComponentParameter(1, "Title", "Hosting Settings");
        builder.AddComponentParameter(2, "Icon", TuneIcon);
        builder.AddComponentParameter(3, "Subtitle", "PHP, ASP.NET, Node.js, and app pool configuration");
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(4);
        builder.AddComponentParameter(5, "Class", "pa-3 mb-4");
        builder.AddComponentParameter(6, "Elevation", 1);
        // Wrapping the method group as a RenderFragment makes the paper render it as child
        // content, so the method can number its own frames from 0.
        builder.AddComponentParameter(7, "ChildContent", new RenderFragment(RenderDomainSelect));
        builder.CloseComponent();

        if (_domainId > 0 && _config != null)
        {
            builder.OpenComponent<MudPaper>(8);
            builder.AddComponentParameter(9, "Class", "pa-3 mb-4");
            builder.AddComponentParameter(10, "Elevation", 1);
            builder.AddComponentParameter(11, "ChildContent", new RenderFragment(RenderSiteSettings));
            builder.CloseComponent();

            builder.OpenComponent<MudTabs>(12);
            builder.AddComponentParameter(13, "Elevation", 1);
            builder.AddComponentParameter(14, "Rounded", true);
            builder.AddComponentParameter(15, "ApplyEffectsToContainer", true);
            builder.AddComponentParameter(16, "PanelClass", "pa-4");
            // The tab panels come from RenderTabs. Which panels appear depends on _appType and the
            // user's role.
            builder.AddComponentParameter(17, "ChildContent", new RenderFragment(RenderTabs));
            builder.CloseComponent();
        }
        else if (_domainId == 0)
        {
            builder.OpenComponent<MudAlert>(18);
            builder.AddComponentParameter(19, "Severity", Severity.Info);
            builder.AddComponentParameter(20, "ChildContent", Text("Select a domain to configure its hosting settings."));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudProgressCircular>(21);
            builder.AddComponentParameter(22, "Indeterminate", true);
            builder.CloseComponent();
        }
    }

    private void RenderDomainSelect(RenderTreeBuilder b)
    {
        b.OpenComponent<MudSelect<int>>(0);
        b.AddComponentParameter(1, "Label", "Domain");
        b.AddComponentParameter(2, "Value", _domainId);
        // The callback is created with this page as receiver, so the page re-renders once the load
        // finishes. Picking the placeholder sets 0, LoadConfigAsync returns immediately, and
        // BuildRenderTree falls back to the prompt.
        b.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<int>(this, async v => { _domainId = v; await LoadConfigAsync(); }));
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)(items =>
        {
            // The placeholder uses value 0. Real domains are expected to have positive ids, which
            // both OnInitializedAsync and LoadConfigAsync require.
            AddSelectItem(items, 0, 0, "-- Select Domain --");
            foreach (var d in _domains)
            {
                // Every item in the loop reuses sequence 10, the usual Blazor pattern for loops.
                // The diff matches these items by position. Each label shows the domain's stored
                // app type.
                AddSelectItem(items, 10, d.Id, $"{d.Name} ({d.AppType})");
            }
        }));
        b.CloseComponent();
    }

    private void RenderSiteSettings(RenderTreeBuilder b)
    {
        // Editing these fields only changes page state. Nothing reaches the domain until the Save
        // Site button runs SaveSiteAsync.
        AddText(b, 0, Typo.subtitle1, "mb-2", Text("Site"));
        AddGrid(b, 10, grid =>
        {
            AddItem(grid, 0, 12, 8, item => AddTextField(item, "Document Root", _docRoot, v => _docRoot = v,
                helperText: "Must be inside an allowed web root"));
            AddItem(grid, 10, 12, 4, item =>
            {
                item.OpenComponent<MudSelect<AppType>>(0);
                item.AddComponentParameter(1, "Label", "Application Type");
                item.AddComponentParameter(2, "Value", _appType);
                // Changing the type swaps the runtime tab at once. The domain and _config still
                // hold the old type until the site is saved.
                item.AddComponentParameter(3, "ValueChanged", Setter<AppType>(v => _appType = v));
                item.AddComponentParameter(4, "ChildContent", (RenderFragment)(items =>
                {
                    AddSelectItem(items, 0, AppType.PHP, "PHP (FastCGI)");
                    AddSelectItem(items, 10, AppType.AspNet, "ASP.NET Framework");
                    AddSelectItem(items, 20, AppType.AspNetCore, "ASP.NET Core");
                    AddSelectItem(items, 30, AppType.NodeJs, "Node.js");
                    AddSelectItem(items, 40, AppType.Python, "Python");
                }));
                item.CloseComponent();
            });
        });
        // Saves only the document root and app type. Runtime settings in the tabs have their own
        // save buttons.
        AddButton(b, 20, Variant.Filled, SaveSiteAsync, "Save Site", Color.Primary, "mt-3");
    }

    private void RenderTabs(RenderTreeBuilder b)
    {
        // At most one runtime tab is added, the one matching _appType. The Advanced tab that
        // follows is added only for users in the Admin role.
        if (_appType == AppType.PHP)
            AddTabPanel(b, 0, "PHP", CodeIcon, RenderPhpTab);

        if (_appType == AppType.AspNet)
            AddTabPanel(b, 10, "ASP.NET", WebIcon, RenderAspNetTab);

        if (_appType == AppType.AspNetCore)
            AddTabPanel(b, 20, "ASP.NET Core", CloudIcon, RenderAspNetCoreTab);

        if (_appType == AppType.NodeJs)
            AddTabPanel(b, 30, "Node.js", TerminalIcon, RenderNodeTab);

        if (_appType == AppType.Python)
            AddTabPanel(b, 40, "Python", TerminalIcon, RenderPythonTab);

        b.OpenComponent<AuthorizeView>(50);
        b.AddComponentParameter(51, "Roles", "Admin");
        // AuthorizeView passes an authentication state, which is ignored here. The panel is
        // rendered inside the tabs' child content so MudTabs still picks it up as a tab.
        b.AddComponentParameter(52, "Authorized", (RenderFragment<AuthenticationState>)(_ => panel =>
            AddTabPanel(panel, 0, "Advanced", TuneIcon, RenderAdvancedTab)));
        b.CloseComponent();
    }

    private void RenderPhpTab(RenderTreeBuilder b)
    {
        AddGrid(b, 0, grid =>
        {
            AddItem(grid, 0, 12, 8, RenderPhpVersionSelect);
            // Written straight into _config and limited to 1–32 by the numeric field. It is stored
            // along with the rest of the config by SaveAsync.
            AddItem(grid, 10, 12, 4, item => AddNumericField(item, "FastCGI Instances", _config!.FastCgiInstanceCount,
                v => _config!.FastCgiInstanceCount = v, 1, 32));
        });
        if (_phpVersions.Count == 0)
        {
            // Sequences 2–6 sit between the grid (0–1) and the save button (10–18), so this
            // optional alert cannot collide with either.
            b.OpenComponent<MudAlert>(2);
            b.AddComponentParameter(3, "Severity", Severity.Info);
            b.AddComponentParameter(4, "Dense", true);
            b.AddComponentParameter(5, "Class", "mt-2");
            b.AddComponentParameter(6, "ChildContent", Text("No PHP versions detected. Install PHP from the Software page, then register it in PHP Manager."));
            b.CloseComponent();
        }
        AddButton(b, 10, Variant.Filled, SaveAsync, "Save PHP Config", Color.Primary, "mt-3");

        AddDivider(b, 20);
        AddText(b, 30, Typo.subtitle1, "mb-1", Text("PHP Settings (this site)"));
        // AddMarkupContent inserts the string as HTML, so the file name renders inside a code
        // element.
        AddText(b, 40, Typo.caption, "mb-3 mud-text-secondary", t =>
            t.AddMarkupContent(0, "Written to a <code>.user.ini</code> in this site's document root — affects only this site."));
        // RenderIniFields is bound to _userIni here. The admin block below reuses it with _phpIni,
        // so edits go to whichever settings object is passed in.
        AddGrid(b, 50, grid => RenderIniFields(grid, _userIni));
        AddButton(b, 60, Variant.Outlined, SaveUserIniAsync, "Save Site PHP Settings", Color.Primary, "mt-2");

        // php.ini and extension changes affect every site on that PHP version, so that block is
        // wrapped in an Admin-only AuthorizeView.
        b.OpenComponent<AuthorizeView>(70);
        b.AddComponentParameter(71, "Roles", "Admin");
        b.AddComponentParameter(72, "Authorized", (RenderFragment<AuthenticationState>)(_ => new RenderFragment(RenderPhpDefaults)));
        b.CloseComponent();
    }

    private void RenderPhpVersionSelect(RenderTreeBuilder b)
    {
        // Select values are full executable paths from _phpVersions, not version numbers. Changing
        // the value reloads php.ini and the extensions for the new path through
        // OnPhpVersionChangedAsync, before anything is saved.
        AddSelect(b, "PHP Version", _config!.PhpVersion,
            EventCallback.Factory.Create<string>(this, async v => { _config!.PhpVersion = v; await OnPhpVersionChangedAsync(); }),
            items =>
            {
                // The empty value stands for no PHP. RenderPhpDefaults, SavePhpIniAsync and
                // SaveExtensionsAsync all treat an empty PhpVersion as nothing to edit.
                AddSelectItem(items, 0, "", "-- None --");
                // A configured version that isn't present on disk would otherwise leave the select blank — show it explicitly.
                if (!string.IsNullOrEmpty(_config!.PhpVersion) && !_phpVersions.Any(p => string.Equals(p.Path, _config.PhpVersion, StringComparison.OrdinalIgnoreCase)))
                {
                    // The label shows only the folder of the stored path. For
                    // C:\php\8.2\php-cgi.exe that is C:\php\8.2, followed by (current).
                    AddSelectItem(items, 10, _config.PhpVersion, Path.GetDirectoryName(_config.PhpVersion) + " (current)");
                }
                foreach (var version in _phpVersions)
                {
                    // Each detected install shows its version and folder, while the full path is
                    // the value stored in _config.PhpVersion.
                    AddSelectItem(items, 20, version.Path, $"{version.Version} — {Path.GetDirectoryName(version.Path)}");
                }
            },
            _phpVersions.Count > 0
                ? $"{_phpVersions.Count} PHP version(s) detected on this server"
                : "No PHP installations detected — check Php:SearchPaths in settings");
    }

    /// <summary>
    /// Items take half the row on extra-small screens and a quarter from small up. The lambdas
    /// capture ini, so the same layout can edit either the site settings or the global settings.
    /// </summary>
    private void RenderIniFields(RenderTreeBuilder grid, PhpIniSettings ini)
    {
        AddItem(grid, 0, 6, 3, item => AddTextField(item, "memory_limit", ini.MemoryLimit, v => ini.MemoryLimit = v));
        AddItem(grid, 10, 6, 3, item => AddTextField(item, "upload_max_filesize", ini.UploadMaxFilesize, v => ini.UploadMaxFilesize = v));
        AddItem(grid, 20, 6, 3, item => AddNumericField(item, "max_execution_time", ini.MaxExecutionTime, v => ini.MaxExecutionTime = v));
        // The extra class vertically centres the switch against the neighbouring text fields.
        AddItem(grid, 30, 6, 3, item => AddSwitch(item, "display_errors", ini.DisplayErrors, v => ini.DisplayErrors = v, Color.Primary),
            "d-flex align-center");
    }

    private void RenderPhpDefaults(RenderTreeBuilder b)
    {
        // With no PHP version chosen there is no php.ini to edit, so the global section and the
        // extension list are both left out.
        if (string.IsNullOrEmpty(_config!.PhpVersion)) return;

        AddDivider(b, 0);
        AddText(b, 10, Typo.subtitle1, "mb-1", Text("PHP Version Defaults (global)"));
        AddText(b, 20, Typo.caption, "mb-3 mud-text-secondary",
            Text("Edits the shared php.ini for this PHP version (all sites using it). Security-critical directives are locked."));
        AddGrid(b, 30, grid => RenderIniFields(grid, _phpIni));
        AddButton(b, 40, Variant.Outlined, SavePhpIniAsync, "Save php.ini", Color.Primary, "mt-2");

        AddDivider(b, 50);
        b.OpenComponent<MudStack>(60);
        b.AddComponentParameter(61, "Row", true);
        b.AddComponentParameter(62, "AlignItems", (AlignItems?)AlignItems.Center);
        b.AddComponentParameter(63, "Class", "mb-1");
        // A row stack with a spacer pushes the Save Extensions button to the right edge, level
        // with the heading.
        b.AddComponentParameter(64, "ChildContent", (RenderFragment)(stack =>
        {
            AddText(stack, 0, Typo.subtitle1, null, Text("PHP Extensions"));
            stack.OpenComponent<MudSpacer>(10);
            stack.CloseComponent();
            AddButton(stack, 20, Variant.Outlined, SaveExtensionsAsync, "Save Extensions", Color.Primary, size: Size.Small);
        }));
        b.CloseComponent();

        // _extensions is reset to empty whenever the version changes and stays empty if loading
        // fails. This message therefore also appears after a load error.
        if (_extensions.Count == 0)
        {
            AddText(b, 70, Typo.caption, null, Text("No extension entries found in php.ini."));
            return;
        }

        b.OpenElement(80, "div");
        // Caps the list height so a long set of extension entries scrolls inside the card instead
        // of stretching the page.
        b.AddAttribute(81, "style", "max-height:240px;overflow:auto;");
        AddGrid(b, 82, grid =>
        {
            foreach (var ext in _extensions)
            {
                // Each switch closes over its own ext, because foreach creates a fresh variable
                // per iteration. Toggling replaces the list entry, and the next render captures
                // the new one. md: 3 gives four switches per row on medium screens.
                AddItem(grid, 0, 6, 4, item => AddSwitch(item, ext.Name, ext.Enabled, v => ToggleExtension(ext, v), Color.Success), md: 3);
            }
        });
        b.CloseElement();
    }

    private void RenderAspNetTab(RenderTreeBuilder b)
    {
        AddGrid(b, 0, grid =>
        {
            AddItem(grid, 0, 12, 6, item =>
            {
                item.OpenComponent<MudSelect<string>>(0);
                // "none" exists only in the select. An empty stored CLR version is shown as No
                // Managed Code, and choosing that item writes back an empty string. So v4.0 and
                // v2.0 are the only non-empty values this select stores.
                item.AddComponentParameter(1, "Value", string.IsNullOrEmpty(_config!.DotNetClrVersion) ? "none" : _config.DotNetClrVersion);
                item.AddComponentParameter(2, "ValueChanged", Setter<string>(v => _config!.DotNetClrVersion = v == "none" ? "" : v));
                item.AddComponentParameter(3, "Label", ".NET CLR Version");
                item.AddComponentParameter(4, "ChildContent", (RenderFragment)(items =>
                {
                    AddSelectItem(items, 0, "v4.0", "v4.0 (.NET 4.x)");
                    AddSelectItem(items, 10, "v2.0", "v2.0 (.NET 2.0/3.5)");
                    AddSelectItem(items, 20, "none", "No Managed Code");
                }));
                item.CloseComponent();
            });
            // The chosen mode string is stored as is. It is saved only when Save ASP.NET Config
            // runs SaveAsync.
            AddItem(grid, 10, 12, 6, item => AddSelect(item, "Pipeline Mode", _config!.PipelineMode,
                Setter<string>(v => _config!.PipelineMode = v),
                items =>
                {
                    AddSelectItem(items, 0, "Integrated", "Integrated");
                    AddSelectItem(items, 10, "Classic", "Classic");
                }));
            AddItem(grid, 20, 12, 6, item =>
            {
                // Updates Enable32Bit on _config. Nothing is applied until the config is saved.
                item.OpenComponent<MudCheckBox<bool>>(0);
                item.AddComponentParameter(1, "Label", "Enable 32-bit Applications");
                item.AddComponentParameter(2, "Value", _config!.Enable32Bit);
                item.AddComponentParameter(3, "ValueChanged", Setter<bool>(v => _config!.Enable32Bit = v));
                item.CloseComponent();
            });
        });
        // mr-2 spaces the two buttons apart. Recycle acts on the live pool and does not save this
        // form first.
        AddButton(b, 10, Variant.Filled, SaveAsync, "Save ASP.NET Config", Color.Primary, "mr-2 mt-3");
        AddButton(b, 20, Variant.Outlined, RecyclePoolAsync, "Recycle App Pool", cssClass: "mt-3");
    }

    private void RenderAspNetCoreTab(RenderTreeBuilder b)
    {
        AddGrid(b, 0, grid =>
        {
            // The stored value is the literal InProcess or OutOfProcess.
            AddItem(grid, 0, 12, 6, item => AddSelect(item, "Process Model", _config!.ProcessModel,
                Setter<string>(v => _config!.ProcessModel = v),
                items =>
                {
                    AddSelectItem(items, 0, "InProcess", "In-Process (Faster)");
                    AddSelectItem(items, 10, "OutOfProcess", "Out-of-Process");
                }));
            AddItem(grid, 10, 12, 6, item => AddSelect(item, ".NET Runtime", _config!.DotNetCoreRuntime,
                Setter<string>(v => _config!.DotNetCoreRuntime = v),
                items =>
                {
                    // A stored runtime that dotnet no longer lists is kept as a (current) item so
                    // the select does not show blank. This Contains check is case-sensitive.
                    if (!string.IsNullOrEmpty(_config!.DotNetCoreRuntime) && !_runtimes.Contains(_config.DotNetCoreRuntime))
                    {
                        AddSelectItem(items, 0, _config.DotNetCoreRuntime, _config.DotNetCoreRuntime + " (current)");
                    }
                    foreach (var rt in _runtimes)
                    {
                        AddSelectItem(items, 10, rt, rt);
                    }
                },
                _runtimes.Count > 0
                    ? $"{_runtimes.Count} .NET runtime(s) detected via dotnet --list-runtimes"
                    : "No .NET runtimes detected — ensure dotnet is installed and Hosting:AspNetCore:DotnetExePath is correct"));
            // The ASP.NET Core entry point is stored in NodeEntryPoint, the same config field the
            // Node.js tab edits. An sm of 0 leaves out that breakpoint, so the field spans the
            // full row.
            AddItem(grid, 20, 12, 0, item => AddTextField(item, "Entry Point DLL / EXE", _config!.NodeEntryPoint, v => _config!.NodeEntryPoint = v,
                placeholder: "e.g. C:\\inetpub\\vhosts\\mysite.com\\publish\\MyApp.dll",
                helperText: "Path passed as the argument to dotnet — typically the published .dll"));
            // Bound to _aspnetCoreEnv rather than _config. SaveAsync merges it into the
            // environment-variable JSON.
            AddItem(grid, 30, 12, 6, item => AddTextField(item, "ASPNETCORE_ENVIRONMENT", _aspnetCoreEnv, v => _aspnetCoreEnv = v,
                placeholder: "Production",
                helperText: "Written to web.config <environmentVariables>"));
        });
        AddButton(b, 10, Variant.Filled, SaveAsync, "Save Config", Color.Primary, "mr-2 mt-3");
        AddButton(b, 20, Variant.Outlined, RecyclePoolAsync, "Recycle App Pool", cssClass: "mt-3");
    }

    private void RenderNodeTab(RenderTreeBuilder b)
    {
        AddGrid(b, 0, grid =>
        {
            // Values are node executable paths. The empty value is the Default item.
            AddItem(grid, 0, 12, 6, item => AddSelect(item, "Node.js Version", _config!.NodeVersion,
                Setter<string>(v => _config!.NodeVersion = v),
                items =>
                {
                    AddSelectItem(items, 0, "", "-- Default --");
                    // All returns true for an empty list. So when no versions are detected, any
                    // stored path is still offered as (current).
                    if (!string.IsNullOrEmpty(_config!.NodeVersion) && _nodeVersions.All(n => n.ExePath != _config.NodeVersion))
                    {
                        AddSelectItem(items, 10, _config.NodeVersion, _config.NodeVersion + " (current)");
                    }
                    foreach (var n in _nodeVersions)
                    {
                        AddSelectItem(items, 20, n.ExePath, $"{n.Version} — {Path.GetDirectoryName(n.ExePath)}");
                    }
                },
                _nodeVersions.Count > 0
                    ? $"{_nodeVersions.Count} Node.js version(s) detected on this server"
                    : "No Node.js installations detected — check Hosting:NodeJs:SearchPaths in settings"));
            AddItem(grid, 10, 12, 6, item => AddTextField(item, "Entry Point (e.g. server.js)", _config!.NodeEntryPoint, v => _config!.NodeEntryPoint = v));
            AddItem(grid, 20, 12, 6, item => AddSelect(item, "Handler", _config!.NodeHandler,
                Setter<string>(v => _config!.NodeHandler = v),
                items =>
                {
                    AddSelectItem(items, 0, "HttpPlatformHandler", "HttpPlatformHandler");
                    // iisnode is listed only when it is already configured. Existing sites keep a
                    // valid selection, while new choices are limited to HttpPlatformHandler.
                    if (_config!.NodeHandler == "iisnode")
                    {
                        AddSelectItem(items, 10, "iisnode", "iisnode (legacy — switch to HttpPlatformHandler)");
                    }
                },
                "HttpPlatformHandler is recommended for all modern Node.js versions."));
        });
        AddButton(b, 10, Variant.Filled, SaveAsync, "Save Config", Color.Primary, "mr-2 mt-3");
        AddButton(b, 20, Variant.Outlined, RecyclePoolAsync, "Recycle App Pool", cssClass: "mr-2 mt-3");
        // The label and the disabled state both read _installing, which InstallDependenciesAsync
        // sets and clears around its service call.
        AddButton(b, 30, Variant.Outlined, InstallDependenciesAsync, _installing ? "Installing…" : "npm install", Color.Secondary, "mt-3",
            startIcon: DownloadIcon, disabled: _installing);
        // DependencyOutput renders nothing while _depOutput is empty, so the output box appears
        // only after an install or venv action.
        b.AddContent(40, DependencyOutput);
    }

    private void RenderPythonTab(RenderTreeBuilder b)
    {
        AddGrid(b, 0, grid =>
        {
            // The base interpreter path. CreateVenvAsync refuses to run while it is blank.
            AddItem(grid, 0, 12, 6, item => AddTextField(item, "Python Executable Path", _config!.PythonExePath, v => _config!.PythonExePath = v,
                placeholder: "C:\\Python312\\python.exe"));
            AddItem(grid, 10, 12, 6, item => AddTextField(item, "Entry Point", _config!.PythonEntryPoint, v => _config!.PythonEntryPoint = v,
                placeholder: "app.py  (module:callable for Waitress/uvicorn, e.g. app.py → app:app)"));
            AddItem(grid, 20, 12, 6, item => AddSelect(item, "Framework / Server", _config!.PythonFramework,
                Setter<string>(v => _config!.PythonFramework = v),
                items =>
                {
                    AddSelectItem(items, 0, "Flask", "Flask (dev server)");
                    AddSelectItem(items, 10, "Django", "Django (runserver)");
                    AddSelectItem(items, 20, "FastAPI", "FastAPI (uvicorn, ASGI)");
                    AddSelectItem(items, 30, "Waitress", "Waitress (WSGI — recommended on Windows)");
                    AddSelectItem(items, 40, "uvicorn", "uvicorn (ASGI)");
                    AddSelectItem(items, 50, "raw", "Raw (WSGI/ASGI)");
                }));
            // Limited to 1–16. The helper text names how each server uses the number.
            AddItem(grid, 30, 6, 3, item => AddNumericField(item, "Workers", _config!.PythonWorkers, v => _config!.PythonWorkers = v, 1, 16,
                "Waitress threads / uvicorn workers"));
            AddItem(grid, 40, 6, 3, item => AddTextField(item, "Startup Args", _config!.PythonStartupArgs, v => _config!.PythonStartupArgs = v));

            // The placeholder shows VenvHint: the .venv folder under the edited _docRoot, or a
            // generic hint when the root is empty.
            AddItem(grid, 50, 12, 6, item => AddTextField(item, "Virtual environment folder", _config!.PythonVirtualEnvPath, v => _config!.PythonVirtualEnvPath = v,
                placeholder: VenvHint,
                helperText: "When set, the app runs under this venv's python.exe. Blank = base interpreter."));
            // Both venv buttons share the _installing flag with the dependency button and are
            // disabled whenever it is set.
            AddItem(grid, 60, 12, 6, item =>
            {
                AddButton(item, 0, Variant.Outlined, CreateVenvAsync, "Create virtualenv", Color.Primary,
                    startIcon: CreateFolderIcon, disabled: _installing);
                AddButton(item, 10, Variant.Outlined, InstallRequirementsAsync, "Install into venv", Color.Secondary,
                    startIcon: DownloadIcon, disabled: _installing);
            }, "d-flex align-center flex-wrap gap-2");
        });
        AddButton(b, 10, Variant.Filled, SaveAsync, "Save Config", Color.Primary, "mr-2 mt-3");
        AddButton(b, 20, Variant.Outlined, RecyclePoolAsync, "Recycle App Pool", cssClass: "mr-2 mt-3");
        // Same handler as the Node.js npm button. The service call receives only the domain id.
        AddButton(b, 30, Variant.Outlined, InstallDependenciesAsync, _installing ? "Installing…" : "pip install -r requirements.txt", Color.Secondary, "mt-3",
            startIcon: DownloadIcon, disabled: _installing);
        b.AddContent(40, DependencyOutput);
    }

    private void RenderAdvancedTab(RenderTreeBuilder b)
    {
        // The flag is false when the pool lookup returned null or threw, so the form is replaced
        // with a notice.
        if (!_appPoolLoaded)
        {
            b.OpenComponent<MudAlert>(0);
            b.AddComponentParameter(1, "Severity", Severity.Info);
            b.AddComponentParameter(2, "ChildContent", Text("No IIS application pool found for this site."));
            b.CloseComponent();
            return;
        }

        AddText(b, 10, Typo.subtitle1, "mb-1", Text("Application Pool"));
        AddText(b, 20, Typo.caption, "mb-3 mud-text-secondary",
            Text("Controls this site's worker process — recycling, idle shutdown, and resource limits."));
        AddGrid(b, 30, grid =>
        {
            // A minimum of 0 is allowed because 0 has the special meaning given in the helper
            // text.
            AddItem(grid, 0, 12, 4, item => AddNumericField(item, "Idle Timeout (min)", _idleTimeout, v => _idleTimeout = v,
                min: 0, helperText: "0 = never shut down idle worker"));
            AddItem(grid, 10, 12, 4, item => AddNumericField(item, "Recycle Every (min)", _periodicRestart, v => _periodicRestart = v,
                min: 0, helperText: "0 = disabled"));
            AddItem(grid, 20, 12, 4, item => AddNumericField(item, "Private Memory Limit (KB)", _privateMemoryKb, v => _privateMemoryKb = v,
                min: 0L, helperText: "0 = unlimited"));
            AddItem(grid, 30, 12, 4, item => AddSelect(item, "Start Mode", _startMode,
                Setter<string>(v => _startMode = v),
                items =>
                {
                    AddSelectItem(items, 0, "OnDemand", "On Demand");
                    AddSelectItem(items, 10, "AlwaysRunning", "Always Running (preload)");
                }));
            AddItem(grid, 40, 12, 4, item => AddNumericField(item, "Worker Processes", _maxWorkers, v => _maxWorkers = v,
                1, 16, "Web garden (usually 1)"));
            // A long field limited to 10–65535. The bounds are passed as long literals so they
            // match the field's type.
            AddItem(grid, 50, 12, 4, item => AddNumericField(item, "Queue Length", _queueLength, v => _queueLength = v,
                10L, 65535L));
        });
        // Apply sends all six pool values in one call. Recycle only restarts the pool and sends
        // none of them.
        AddButton(b, 40, Variant.Filled, ApplyAppPoolAsync, "Apply App Pool Settings", Color.Primary, "mr-2 mt-3");
        AddButton(b, 50, Variant.Outlined, RecyclePoolAsync, "Recycle App Pool", cssClass: "mt-3");
    }

    // ── layout helpers ────────────────────────────────────────────────────────

    private static RenderFragment Text(string text) => b => b.AddContent(0, text);

    /// <summary>
    /// Binding the callback to this page makes Blazor re-render the page after the setter runs, so
    /// anything that depends on the changed field refreshes.
    /// </summary>
    private EventCallback<T> Setter<T>(Action<T> set) => EventCallback.Factory.Create(this, set);

    /// <summary>
    /// Uses seq and seq+1, so the caller's next sibling needs a sequence at least two higher.
    /// </summary>
    private static void AddGrid(RenderTreeBuilder b, int seq, RenderFragment content)
    {
        b.OpenComponent<MudGrid>(seq);
        b.AddComponentParameter(seq + 1, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// Optional parameters are added only when set, each at its own offset (sm +2, md +3, Class +4,
    /// content +5). The caller's next sibling therefore needs a sequence at least six higher. An sm
    /// or md of 0 leaves that breakpoint to MudBlazor.
    /// </summary>
    private static void AddItem(RenderTreeBuilder b, int seq, int xs, int sm, RenderFragment content, string? cssClass = null, int md = 0)
    {
        b.OpenComponent<MudItem>(seq);
        b.AddComponentParameter(seq + 1, "xs", xs);
        if (sm > 0) b.AddComponentParameter(seq + 2, "sm", sm);
        if (md > 0) b.AddComponentParameter(seq + 3, "md", md);
        if (cssClass != null) b.AddComponentParameter(seq + 4, "Class", cssClass);
        b.AddComponentParameter(seq + 5, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// A null cssClass skips the Class parameter. Offsets run up to +3.
    /// </summary>
    private static void AddText(RenderTreeBuilder b, int seq, Typo typo, string? cssClass, RenderFragment content)
    {
        b.OpenComponent<MudText>(seq);
        b.AddComponentParameter(seq + 1, "Typo", typo);
        if (cssClass != null) b.AddComponentParameter(seq + 2, "Class", cssClass);
        b.AddComponentParameter(seq + 3, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// Every divider gets the same vertical margin.
    /// </summary>
    private static void AddDivider(RenderTreeBuilder b, int seq)
    {
        b.OpenComponent<MudDivider>(seq);
        b.AddComponentParameter(seq + 1, "Class", "my-4");
        b.CloseComponent();
    }

    /// <summary>
    /// Offsets run up to +3. The content fragment becomes the panel body.
    /// </summary>
    private static void AddTabPanel(RenderTreeBuilder b, int seq, string text, string icon, RenderFragment content)
    {
        b.OpenComponent<MudTabPanel>(seq);
        b.AddComponentParameter(seq + 1, "Text", text);
        b.AddComponentParameter(seq + 2, "Icon", icon);
        b.AddComponentParameter(seq + 3, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// Offsets run up to +8, which is why buttons in one builder are placed ten sequences apart.
    /// Optional arguments left null are not passed, so MudBlazor defaults apply. The async click
    /// handler is wrapped in an EventCallback bound to this page, so the page re-renders when it
    /// finishes.
    /// </summary>
    private void AddButton(RenderTreeBuilder b, int seq, Variant variant, Func<Task> onClick, string text,
        Color? color = null, string? cssClass = null, string? startIcon = null, bool? disabled = null, Size? size = null)
    {
        b.OpenComponent<MudButton>(seq);
        b.AddComponentParameter(seq + 1, "Variant", variant);
        if (size.HasValue) b.AddComponentParameter(seq + 2, "Size", size.Value);
        if (color.HasValue) b.AddComponentParameter(seq + 3, "Color", color.Value);
        if (startIcon != null) b.AddComponentParameter(seq + 4, "StartIcon", startIcon);
        b.AddComponentParameter(seq + 5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        if (disabled.HasValue) b.AddComponentParameter(seq + 6, "Disabled", disabled.Value);
        if (cssClass != null) b.AddComponentParameter(seq + 7, "Class", cssClass);
        b.AddComponentParameter(seq + 8, "ChildContent", Text(text));
        b.CloseComponent();
    }

    private void AddTextField(RenderTreeBuilder b, string label, string value, Action<string> set,
        string? placeholder = null, string? helperText = null)
    {
        // Sequences start at 0 because every caller renders the field as the whole content of a
        // grid item, which is its own builder.
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Label", label);
        if (placeholder != null) b.AddComponentParameter(2, "Placeholder", placeholder);
        if (helperText != null) b.AddComponentParameter(3, "HelperText", helperText);
        b.AddComponentParameter(4, "Value", value);
        b.AddComponentParameter(5, "ValueChanged", Setter(set));
        b.CloseComponent();
    }

    /// <summary>
    /// Min and Max are nullable, so an omitted bound leaves MudBlazor's default in place. Both
    /// bounds share T with the value, for example long for the memory and queue fields.
    /// </summary>
    private void AddNumericField<T>(RenderTreeBuilder b, string label, T value, Action<T> set,
        T? min = null, T? max = null, string? helperText = null) where T : struct
    {
        b.OpenComponent<MudNumericField<T>>(0);
        b.AddComponentParameter(1, "Label", label);
        if (min.HasValue) b.AddComponentParameter(2, "Min", min.Value);
        if (max.HasValue) b.AddComponentParameter(3, "Max", max.Value);
        if (helperText != null) b.AddComponentParameter(4, "HelperText", helperText);
        b.AddComponentParameter(5, "Value", value);
        b.AddComponentParameter(6, "ValueChanged", Setter(set));
        b.CloseComponent();
    }

    private void AddSwitch(RenderTreeBuilder b, string label, bool value, Action<bool> set, Color color)
    {
        // Like the text and numeric fields, this is always the sole content of a grid item, hence
        // sequences from 0.
        b.OpenComponent<MudSwitch<bool>>(0);
        b.AddComponentParameter(1, "Value", value);
        b.AddComponentParameter(2, "ValueChanged", Setter(set));
        b.AddComponentParameter(3, "Label", label);
        b.AddComponentParameter(4, "Color", color);
        b.CloseComponent();
    }

    /// <summary>
    /// Takes a ready EventCallback rather than a setter. Callers use Setter for a plain assignment,
    /// or an async callback when a change must trigger a reload, as the PHP version select does.
    /// </summary>
    private static void AddSelect(RenderTreeBuilder b, string label, string value, EventCallback<string> valueChanged,
        RenderFragment items, string? helperText = null)
    {
        b.OpenComponent<MudSelect<string>>(0);
        b.AddComponentParameter(1, "Label", label);
        if (helperText != null) b.AddComponentParameter(2, "HelperText", helperText);
        b.AddComponentParameter(3, "Value", value);
        b.AddComponentParameter(4, "ValueChanged", valueChanged);
        b.AddComponentParameter(5, "ChildContent", items);
        b.CloseComponent();
    }

    private static void AddSelectItem<T>(RenderTreeBuilder b, int seq, T value, string text)
    {
        // T must match the enclosing select's value type (int, AppType or string), or the item
        // won't bind to it.
        b.OpenComponent<MudSelectItem<T>>(seq);
        b.AddComponentParameter(seq + 1, "Value", value);
        b.AddComponentParameter(seq + 2, "ChildContent", Text(text));
        b.CloseComponent();
    }

    // ── behaviour ─────────────────────────────────────────────────────────────

    protected override async Task OnInitializedAsync()
    {
        // Each list loads independently, and a failure leaves that list empty. A missing service
        // therefore still lets the page render, showing its "not detected" helper texts.
        try { _domains = await DomainService.GetDomainsAsync(); } catch { }
        try { _phpVersions = await PhpManager.GetVersionsAsync(); } catch { }
        try { _runtimes = await HostingEngine.GetDotNetCoreRuntimesAsync(); } catch { }
        try { _nodeVersions = await HostingEngine.GetNodeVersionsAsync(); } catch { }

        // A domainId query value preselects a domain only if it parses to a positive id, passes
        // the ownership check and is in the loaded list. A bad value or a denied id is ignored
        // silently. An accessible id that is missing from the list gets an error snackbar.
        var qs = System.Web.HttpUtility.ParseQueryString(new Uri(Navigation.Uri).Query);
        if (int.TryParse(qs["domainId"], out var qid) && qid > 0 && await Ownership.CanAccessDomainAsync(qid))
        {
            if (_domains.Any(d => d.Id == qid))
            {
                _domainId = qid;
                await LoadConfigAsync();
            }
            else
            {
                Snackbar.Add("Domain not found.", Severity.Error);
            }
        }
    }

    private async Task LoadConfigAsync()
    {
        if (_domainId <= 0) return;
        // The access check runs before any service read. On refusal both the selection and the
        // config are cleared, so BuildRenderTree falls back to the prompt.
        if (!await Ownership.CanAccessDomainAsync(_domainId))
        {
            Snackbar.Add("You do not have access to that domain.", Severity.Error);
            _domainId = 0;
            _config = null;
            return;
        }

        try
        {
            var cfg = await HostingEngine.GetConfigAsync(_domainId);
            // When the service has no saved config, a new one is created for this domain. Its Id
            // stays 0, which the seeding step below uses to recognise an unsaved config.
            _config = cfg ?? new HostingEngineConfig { DomainId = _domainId };
            var dom = SelectedDomain;
            if (dom is not null)
            {
                // Site fields are re-read from the domain record, replacing any unsaved edits made
                // while another domain was selected.
                _docRoot = dom.DocumentRoot;
                _appType = dom.AppType;
            }

            // Prefill a fresh config from the domain's selected runtimes so a new site
            // opens with its PHP/.NET/Node.js version already chosen, not blank.
            if (_config.Id == 0 && SelectedDomain is { } seedDomain)
                SeedConfigFromDomain(_config, seedDomain);
            // Order matters: seeding must run before OnPhpVersionChangedAsync so the PHP version
            // it reads is in place. The environment falls back to Production when the key is
            // missing or the stored JSON does not parse.
            _aspnetCoreEnv = GetEnvVar(_config.EnvironmentVarsJsonEncrypted, "ASPNETCORE_ENVIRONMENT") ?? "Production";
            await OnPhpVersionChangedAsync();
            // LoadUserIniAsync reads the domain's saved document root, not the edited _docRoot.
            await LoadUserIniAsync();
            await LoadAppPoolAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task SaveSiteAsync()
    {
        // The domain object in _domains is changed in place, so the select labels and
        // SelectedDomain reflect the new values on the next render.
        var domain = SelectedDomain;
        if (domain is null) return;
        if (!await Ownership.CanAccessDomainAsync(domain.Id))
        {
            Snackbar.Add("You do not have access to that domain.", Severity.Error);
            return;
        }

        try
        {
            domain.DocumentRoot = _docRoot;
            domain.AppType = _appType;
            await DomainService.UpdateDomainAsync(domain);
            // This must stay in step because SaveAsync decides whether to write
            // ASPNETCORE_ENVIRONMENT from _config.AppType, not from _appType.
            if (_config is not null)
                _config.AppType = _appType;
            Snackbar.Add("Site settings saved.", Severity.Success);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task LoadAppPoolAsync()
    {
        // Cleared first, so a failed or empty lookup for a newly selected domain never leaves the
        // previous domain's pool form on screen.
        _appPoolLoaded = false;
        try
        {
            // The pattern both tests for null and binds the result. All six pool fields are copied
            // before the flag is set.
            if (await HostingEngine.GetAppPoolSettingsAsync(_domainId) is { } s)
            {
                _idleTimeout = s.IdleTimeoutMinutes; _periodicRestart = s.PeriodicRestartMinutes;
                _privateMemoryKb = s.PrivateMemoryLimitKb; _maxWorkers = s.MaxWorkerProcesses;
                _queueLength = s.QueueLength; _startMode = s.StartMode; _appPoolLoaded = true;
            }
        }
        catch { /* no site pool — leave hidden */ }
    }

    private async Task ApplyAppPoolAsync()
    {
        if (!await Ownership.CanAccessDomainAsync(_domainId)) { Snackbar.Add("You do not have access to that domain.", Severity.Error); return; }
        try
        {
            // The arguments are positional, so their order must match the AppPoolSettings
            // constructor: idle timeout, periodic restart, memory, start mode, workers, then queue
            // length.
            await HostingEngine.ApplyAppPoolSettingsAsync(_domainId, new AppPoolSettings(
                _idleTimeout, _periodicRestart, _privateMemoryKb, _startMode, _maxWorkers, _queueLength));
            Snackbar.Add("App pool settings applied.", Severity.Success);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>
    /// Fills only empty fields, so values already on the config win. PhpVersion is copied for every
    /// app type. The domain's single RuntimeVersion goes only into the .NET Core, Node.js or CLR
    /// field that matches the domain's app type. For example, a Node.js domain fills NodeVersion
    /// and leaves DotNetCoreRuntime empty.
    /// </summary>
    private static void SeedConfigFromDomain(HostingEngineConfig cfg, Domain d)
    {
        cfg.AppType = d.AppType;
        if (string.IsNullOrEmpty(cfg.PhpVersion)) cfg.PhpVersion = d.PhpVersion ?? string.Empty;
        if (string.IsNullOrEmpty(cfg.DotNetCoreRuntime) && d.AppType == AppType.AspNetCore)
            cfg.DotNetCoreRuntime = d.RuntimeVersion ?? string.Empty;
        if (string.IsNullOrEmpty(cfg.NodeVersion) && d.AppType == AppType.NodeJs)
            cfg.NodeVersion = d.RuntimeVersion ?? string.Empty;
        if (string.IsNullOrEmpty(cfg.DotNetClrVersion) && d.AppType == AppType.AspNet)
            cfg.DotNetClrVersion = d.RuntimeVersion ?? string.Empty;
    }

    private async Task LoadUserIniAsync()
    {
        // Reset to defaults first, so a domain without a document root, or a failed read, shows
        // defaults rather than the previous site's values.
        _userIni = new PhpIniSettings();
        var docRoot = SelectedDomain?.DocumentRoot;
        if (string.IsNullOrWhiteSpace(docRoot)) return;
        try { _userIni = await PhpManager.GetUserIniAsync(docRoot); }
        catch (Exception ex) { Snackbar.Add(".user.ini load failed: " + ex.Message, Severity.Warning); }
    }

    private async Task SaveUserIniAsync()
    {
        var docRoot = SelectedDomain?.DocumentRoot;
        if (string.IsNullOrWhiteSpace(docRoot))
        { Snackbar.Add("This domain has no document root.", Severity.Warning); return; }
        try
        {
            await PhpManager.SaveUserIniAsync(docRoot, _userIni);
            Snackbar.Add("Site PHP settings saved (.user.ini).", Severity.Success);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task OnPhpVersionChangedAsync()
    {
        // Reset first, like the user ini. The render then never mixes settings from the old PHP
        // version with the new one.
        _phpIni = new PhpIniSettings();
        _extensions = new List<PhpExtension>();
        // With no config or no chosen PHP version, the defaults and an empty extension list are
        // kept.
        if (_config is null || string.IsNullOrEmpty(_config.PhpVersion)) return;
        try
        {
            // The ini settings load before the extensions. If the second call throws, _phpIni
            // stays loaded while _extensions remains empty.
            _phpIni = await PhpManager.GetPhpIniSettingsAsync(_config.PhpVersion);
            _extensions = await PhpManager.GetExtensionsAsync(_config.PhpVersion);
        }
        catch (Exception ex) { Snackbar.Add("php.ini load failed: " + ex.Message, Severity.Warning); }
    }

    private void ToggleExtension(PhpExtension ext, bool enabled)
    {
        // IndexOf compares entries with Equals. The with expression makes a copy with only Enabled
        // changed, and that copy is stored back at the found index. If ext is no longer in the
        // list, nothing changes.
        var idx = _extensions.IndexOf(ext);
        if (idx >= 0) _extensions[idx] = ext with { Enabled = enabled };
    }

    private async Task SaveAsync()
    {
        // Needs a loaded config. The access check uses the config's own DomainId.
        if (_config is null) return;
        if (!await Ownership.CanAccessDomainAsync(_config.DomainId))
        {
            Snackbar.Add("You do not have access to that domain.", Severity.Error);
            return;
        }

        try
        {
            // Only ASP.NET Core configs get the variable merged in; other types save the JSON as
            // loaded. SetEnvVar keeps any other keys already present.
            if (_config.AppType == AppType.AspNetCore)
                _config.EnvironmentVarsJsonEncrypted = SetEnvVar(_config.EnvironmentVarsJsonEncrypted, "ASPNETCORE_ENVIRONMENT", _aspnetCoreEnv);
            await HostingEngine.SaveConfigAsync(_config);
            Snackbar.Add("Configuration saved.", Severity.Success);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task SavePhpIniAsync()
    {
        // Without a chosen version there is no php.ini path to write to, so the save is skipped
        // without a message.
        if (_config is null || string.IsNullOrEmpty(_config.PhpVersion)) return;
        try
        {
            await PhpManager.SavePhpIniSettingsAsync(_config.PhpVersion, _phpIni);
            Snackbar.Add("php.ini saved.", Severity.Success);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task SaveExtensionsAsync()
    {
        if (_config is null || string.IsNullOrEmpty(_config.PhpVersion)) return;
        try
        {
            // Only enabled entries are sent, as their Raw php.ini lines. Disabled entries are left
            // out of the sequence passed to the manager.
            var lines = _extensions.Where(e => e.Enabled).Select(e => e.Raw);
            await PhpManager.SaveExtensionsAsync(_config.PhpVersion, lines);
            Snackbar.Add("PHP extensions saved.", Severity.Success);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task RecyclePoolAsync()
    {
        if (!await Ownership.CanAccessDomainAsync(_domainId))
        {
            Snackbar.Add("You do not have access to that domain.", Severity.Error);
            return;
        }

        // The domain is looked up directly. A missing domain, or one without an IisSiteName, gets
        // a warning instead of a service call.
        var domain = _domains.FirstOrDefault(d => d.Id == _domainId);
        if (domain?.IisSiteName is null)
        {
            Snackbar.Add("No IIS site name set for this domain.", Severity.Warning);
            return;
        }
        try
        {
            await HostingEngine.RecycleAppPoolAsync(domain.IisSiteName);
            Snackbar.Add("App pool recycled.", Severity.Success);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private RenderFragment DependencyOutput => builder =>
    {
        // A fresh fragment is built on each read. MudPaper's parameters are set with AddAttribute.
        // The pre element keeps the tool's line breaks and scrolls once the output exceeds 320px.
        if (string.IsNullOrEmpty(_depOutput)) return;
        builder.OpenComponent<MudPaper>(0);
        builder.AddAttribute(1, "Class", "pa-3 mt-3");
        builder.AddAttribute(2, "Elevation", 0);
        builder.AddAttribute(3, "Outlined", true);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(0, "pre");
            b.AddAttribute(1, "style", "white-space:pre-wrap;margin:0;font-size:0.8rem;max-height:320px;overflow:auto;");
            b.AddContent(2, _depOutput);
            b.CloseElement();
        }));
        builder.CloseComponent();
    };

    private async Task InstallDependenciesAsync()
    {
        if (!await Ownership.CanAccessDomainAsync(_domainId))
        {
            Snackbar.Add("You do not have access to that domain.", Severity.Error);
            return;
        }

        // The output is cleared before the call so earlier logs are not mixed with this run's. The
        // finally block clears _installing whether the install succeeded or threw.
        _installing = true;
        _depOutput = string.Empty;
        try
        {
            _depOutput = await HostingEngine.InstallDependenciesAsync(_domainId);
            Snackbar.Add("Dependencies installed.", Severity.Success);
        }
        catch (Exception ex)
        {
            // On failure the exception message takes the output's place, so it shows in the same
            // box.
            _depOutput = ex.Message;
            Snackbar.Add("Dependency install failed — see output below.", Severity.Error);
        }
        finally { _installing = false; }
    }

    // Where the venv will live if left blank (relative path resolves under the doc root).
    private string VenvHint => string.IsNullOrEmpty(_docRoot)
        ? "<document root>\\.venv"
        : Path.Combine(_docRoot, ".venv");

    private async Task CreateVenvAsync()
    {
        // Checks, in order: a loaded config, access to the domain, and a base interpreter path.
        // Only then is _installing set.
        if (_config is null) return;
        if (!await Ownership.CanAccessDomainAsync(_config.DomainId))
        {
            Snackbar.Add("You do not have access to that domain.", Severity.Error);
            return;
        }
        if (string.IsNullOrWhiteSpace(_config.PythonExePath))
        {
            Snackbar.Add("Set the base Python executable path first.", Severity.Warning);
            return;
        }
        var domain = SelectedDomain;
        if (domain is null) return;

        _installing = true;
        _depOutput = string.Empty;
        try
        {
            // The config is saved only if venv creation did not throw. On failure nothing is saved
            // and the error goes to the output box.
            _depOutput = await PythonManager.CreateVirtualEnvAsync(_config, domain);
            await HostingEngine.SaveConfigAsync(_config); // persist resolved venv path + creation status
            Snackbar.Add("Virtualenv created at " + _config.PythonVirtualEnvPath + ".", Severity.Success);
        }
        catch (Exception ex)
        {
            _depOutput = ex.Message;
            Snackbar.Add("Virtualenv creation failed — see output below.", Severity.Error);
        }
        finally { _installing = false; }
    }

    private async Task InstallRequirementsAsync()
    {
        if (_config is null) return;
        if (!await Ownership.CanAccessDomainAsync(_config.DomainId))
        {
            Snackbar.Add("You do not have access to that domain.", Severity.Error);
            return;
        }
        var domain = SelectedDomain;
        if (domain is null) return;

        _installing = true;
        _depOutput = string.Empty;
        try
        {
            // Unlike CreateVenvAsync, this neither checks PythonExePath nor saves the config
            // afterwards. The manager receives the current, possibly unsaved, config.
            _depOutput = await PythonManager.InstallRequirementsAsync(_config, domain);
            Snackbar.Add("Requirements installed into virtualenv.", Severity.Success);
        }
        catch (Exception ex)
        {
            _depOutput = ex.Message;
            Snackbar.Add("Install failed — see output below.", Severity.Error);
        }
        finally { _installing = false; }
    }

    // ── env var helpers ───────────────────────────────────────────────────────

    private static string? GetEnvVar(string json, string key)
    {
        // The text is parsed as a JSON object of string pairs. Blank text, invalid JSON, a null
        // result or a missing key all give null. For example, {"ASPNETCORE_ENVIRONMENT":"Staging"}
        // returns Staging.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            return dict?.GetValueOrDefault(key);
        }
        catch { return null; }
    }

    private static string SetEnvVar(string json, string key, string value)
    {
        // Starts from the existing pairs so other variables survive. Blank or unparseable input is
        // replaced by an object holding only this key. For example, {"PORT":"5000"} with Staging
        // set gives an object holding both PORT and ASPNETCORE_ENVIRONMENT.
        var dict = new Dictionary<string, string>();
        if (!string.IsNullOrWhiteSpace(json))
        {
            try { dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new(); }
            catch { dict = new(); }
        }
        // The indexer overwrites an existing value instead of throwing on a duplicate key.
        dict[key] = value;
        return System.Text.Json.JsonSerializer.Serialize(dict);
    }
}
