/*
 * A Blazor page, built by hand with RenderTreeBuilder, lets a signed-in user work on one database
 * of one instance. It reads the instance id and database name from the query string, loads the
 * table and stored-procedure names, and shows them in a sidebar beside a main work area. All page
 * content is handed to LicenseGate for the DbWebAccess feature. Picking a table sets
 * _selectedTable, which switches the main area from a query-only view to four tabs that receive
 * instance, database and table. A select mode lets the user tick tables and drop them after a
 * confirmation dialog, and the lists are then reloaded.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Components.Shared;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Databases;

/// <summary>
/// Needs an authenticated user. The route takes no parameters, so the instance and database come
/// only from the query string read in OnInitializedAsync.
/// </summary>
[Authorize]
[Route("/databases/editor")]
public class DbEditorPage : ComponentBase
{


    [Inject]
    private ILicenseService LicenseService { get; set; } = null!;



    [Inject]
    private IDialogService DialogSvc   { get; set; } = null!;
    [Inject]
    private ISnackbar      Snackbar    { get; set; } = null!;
    [Inject]
    private NavigationManager Nav      { get; set; } = null!;
    [Inject]
    private IDbInstanceService InstanceSvc { get; set; } = null!;
    [Inject]
    private IDbEditorService   Editor      { get; set; } = null!;

    /// <summary>
    /// Both values are filled from the query string. If either is empty, initialization navigates
    /// away before anything loads.
    /// </summary>
    private string _instanceId  = "";
    private string _dbName      = "";
    /// <summary>
    /// Nullable. The sidebar shows DisplayName when this is set and falls back to the raw
    /// _instanceId when it is null.
    /// </summary>
    private DbInstance? _instanceObj;
    /// <summary>
    /// An empty string hides the version caption in the sidebar.
    /// </summary>
    private string _version     = "";

    /// <summary>
    /// LoadTablesAsync replaces these lists with new ones on each load instead of changing them in
    /// place.
    /// </summary>
    private List<string> _tables        = [];
    private List<string> _procs         = [];
    /// <summary>
    /// Starts true so the first render, which can happen before the awaits in OnInitializedAsync
    /// finish, shows the progress bar.
    /// </summary>
    private bool  _tablesLoading        = true;
    /// <summary>
    /// Empty means no table is chosen. RenderMain uses this to pick between the start view and the
    /// tabbed view.
    /// </summary>
    private string _selectedTable       = "";
    /// <summary>
    /// Index of the open MudTabs panel. The tabs report changes back into it, and SelectTable
    /// resets it to 0.
    /// </summary>
    private int   _activeTab            = 0;

    // ── Drop Tables multi-select ──────────────
    private bool _selectMode;
    /// <summary>
    /// Names ticked in select mode. Because it is a set, ticking the same name twice removes it. It
    /// is emptied whenever select mode is switched and after a successful drop.
    /// </summary>
    private readonly HashSet<string> _selected = [];

    /// <summary>
    /// False for an empty table list, so "All" is not shown checked when there is nothing to
    /// select. With 3 tables and 3 ticked names it is true; with 2 ticked it is false.
    /// </summary>
    private bool AllSelected => _tables.Count > 0 && _selected.Count == _tables.Count;

    /// <summary>
    /// Emitted as raw markup on every render. The two classes are applied to the grid and the
    /// sidebar item in RenderPage.
    /// </summary>
    private const string PageStyles =
        "<style>\r\n    /* Desktop: keep the two columns side-by-side (never wrap/overlap) and\r\n       let the sidebar stick while the table scrolls with the page. */\r\n    .db-editor-grid { flex-wrap: nowrap; }\r\n    .db-editor-side {\r\n        position: sticky; top: 0; align-self: flex-start;\r\n        max-height: calc(100vh - 80px); overflow-y: auto;\r\n        background: var(--mud-palette-surface); flex-shrink: 0;\r\n    }\r\n    /* Below MudBlazor's md breakpoint the columns stack vertically. */\r\n    @media (max-width: 959.98px) {\r\n        .db-editor-grid { flex-wrap: wrap; }\r\n        .db-editor-side { position: static; max-height: none; flex-shrink: 1; }\r\n    }\r\n</style>";

    /// <summary>
    /// The icon constants are SVG inner markup, passed as Icon or StartIcon parameters to MudBlazor
    /// components.
    /// </summary>
    private const string IconBack =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string IconClose =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
    private const string IconChecklist =
        "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M22,7h-9v2h9V7z M22,15h-9v2h9V15z M5.54,11L2,7.46l1.41-1.41l2.12,2.12l4.24-4.24l1.41,1.41L5.54,11z M5.54,19L2,15.46 l1.41-1.41l2.12,2.12l4.24-4.24l1.41,1.41L5.54,19z\"/>";
    private const string IconDelete =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";
    private const string IconTable =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M10 10.02h5V21h-5zM17 21h3c1.1 0 2-.9 2-2v-9h-5v11zm3-18H5c-1.1 0-2 .9-2 2v3h19V5c0-1.1-.9-2-2-2zM3 19c0 1.1.9 2 2 2h3V10H3v9z\"/>";
    private const string IconCode =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9.4 16.6L4.8 12l4.6-4.6L8 6l-6 6 6 6 1.4-1.4zm5.2 0l4.6-4.6-4.6-4.6L16 6l6 6-6 6-1.4-1.4z\"/>";
    private const string IconRows =
        "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M21,8H3V4h18V8z M21,10H3v4h18V10z M21,16H3v4h18V16z\"/>";
    private const string IconStructure =
        "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M14,9v2h-3V9H8.5V7H11V1H4v6h2.5v2H4v6h2.5v2H4v6h7v-6H8.5v-2H11v-2h3v2h7V9H14z\"/>";
    private const string IconTerminal =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,4H4C2.89,4,2,4.9,2,6v12c0,1.1,0.89,2,2,2h16c1.1,0,2-0.9,2-2V6C22,4.9,21.11,4,20,4z M20,18H4V8h16V18z M18,17h-6v-2 h6V17z M7.5,17l-1.41-1.41L8.67,13l-2.59-2.59L7.5,9l4,4L7.5,17z\"/></g>";
    private const string IconImportExport =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 3L5 6.99h3V14h2V6.99h3L9 3zm7 14.01V10h-2v7.01h-3L15 21l4-3.99h-3z\"/>";

    /// <summary>
    /// Wraps the whole page in LicenseGate and passes RenderPage as its ChildContent, so whether
    /// the page body appears is decided by LicenseGate.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LicenseGate>(0);
        builder.AddComponentParameter(1, "Feature", Feature.DbWebAccess);
        builder.AddComponentParameter(2, "FeatureName", "Database Editor");
        // The cast turns the method group into a RenderFragment so it can be passed as a component
        // attribute.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderPage);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each nested RenderFragment has its own builder and its own sequence space, which is why
    /// numbering restarts at 0 inside every lambda.
    /// </summary>
    private void RenderPage(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        // The browser title follows _dbName and updates whenever the page re-renders.
        b.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(0, "DB Editor — ");
            title.AddContent(1, _dbName);
        }));
        b.CloseComponent();

        b.AddMarkupContent(2, PageStyles);

        // A two-column grid: the sidebar takes 3 of 12 columns and the main area 9 from the md
        // breakpoint up. Below that, both take the full width.
        b.OpenComponent<MudGrid>(3);
        b.AddComponentParameter(4, "Spacing", 0);
        b.AddComponentParameter(5, "Class", "db-editor-grid");
        b.AddComponentParameter(6, "Style", "min-height:calc(100vh - 80px);");
        b.AddAttribute(7, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(0);
            grid.AddComponentParameter(1, "xs", 12);
            grid.AddComponentParameter(2, "md", 3);
            grid.AddComponentParameter(3, "Class", "db-editor-side");
            // The 280px minimum keeps table names readable in the sidebar. Zero padding lets the
            // inner div set the spacing.
            grid.AddComponentParameter(4, "Style", "border-right:1px solid var(--mud-palette-divider);padding:0;min-width:280px;");
            grid.AddAttribute(5, "ChildContent", (RenderFragment)RenderSidebar);
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(6);
            grid.AddComponentParameter(7, "xs", 12);
            grid.AddComponentParameter(8, "md", 9);
            // min-width:0 lets this flex item shrink below its content width, so a wide child such
            // as a table browser does not push the row wider than the page.
            grid.AddComponentParameter(9, "Style", "padding:12px;min-width:0;");
            grid.AddAttribute(10, "ChildContent", (RenderFragment)RenderMain);
            grid.CloseComponent();
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// Sidebar from top to bottom: back button, instance name, database name, optional version, a
    /// divider, an optional progress bar, the tables header, then either checkbox rows or links,
    /// and the procedures panel when there are procedures.
    /// </summary>
    private void RenderSidebar(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pa-3");

        b.OpenComponent<MudButton>(2);
        b.AddComponentParameter(3, "Variant", Variant.Text);
        b.AddComponentParameter(4, "StartIcon", IconBack);
        b.AddComponentParameter(5, "Size", Size.Small);
        // The callback is created with this as receiver, so the component re-renders after the
        // handler runs. The same holds for every callback on this page.
        b.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/databases")));
        b.AddComponentParameter(7, "Class", "mb-2");
        b.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Databases")));
        b.CloseComponent();

        b.OpenComponent<MudText>(9);
        b.AddComponentParameter(10, "Typo", Typo.subtitle2);
        b.AddComponentParameter(11, "Color", Color.Secondary);
        b.AddComponentParameter(12, "Class", "mb-1");
        b.AddAttribute(13, "ChildContent", (RenderFragment)(text => text.AddContent(0, _instanceObj?.DisplayName ?? _instanceId)));
        b.CloseComponent();

        b.OpenComponent<MudText>(14);
        b.AddComponentParameter(15, "Typo", Typo.h6);
        b.AddComponentParameter(16, "Class", "mb-1");
        b.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(0, _dbName)));
        b.CloseComponent();

        if (!string.IsNullOrEmpty(_version))
        {
            b.OpenComponent<MudText>(18);
            b.AddComponentParameter(19, "Typo", Typo.caption);
            b.AddComponentParameter(20, "Color", Color.Secondary);
            b.AddComponentParameter(21, "Class", "mb-3");
            b.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(0, _version)));
            b.CloseComponent();
        }

        b.OpenComponent<MudDivider>(23);
        b.AddComponentParameter(24, "Class", "mb-2");
        b.CloseComponent();

        // The table list below is still rendered while loading. On the first load it is empty, so
        // only the bar and "Tables (0)" show.
        if (_tablesLoading)
        {
            b.OpenComponent<MudProgressLinear>(25);
            b.AddComponentParameter(26, "Indeterminate", true);
            b.AddComponentParameter(27, "Class", "mb-2");
            b.CloseComponent();
        }

        b.OpenComponent<MudStack>(28);
        b.AddComponentParameter(29, "Row", true);
        b.AddComponentParameter(30, "AlignItems", (AlignItems?)AlignItems.Center);
        b.AddComponentParameter(31, "Justify", (Justify?)Justify.SpaceBetween);
        b.AddAttribute(32, "ChildContent", (RenderFragment)RenderTablesHeader);
        b.CloseComponent();

        // Select mode replaces the navigation links with checkbox rows. Clicking a table name then
        // toggles its selection instead of opening it.
        if (_selectMode)
        {
            b.OpenComponent<MudStack>(33);
            b.AddComponentParameter(34, "Row", true);
            b.AddComponentParameter(35, "AlignItems", (AlignItems?)AlignItems.Center);
            b.AddComponentParameter(36, "Justify", (Justify?)Justify.SpaceBetween);
            b.AddComponentParameter(37, "Class", "mb-1");
            b.AddAttribute(38, "ChildContent", (RenderFragment)RenderSelectionToolbar);
            b.CloseComponent();

            b.OpenComponent<MudList<string>>(39);
            b.AddComponentParameter(40, "Dense", true);
            b.AddAttribute(41, "ChildContent", (RenderFragment)RenderSelectableTables);
            b.CloseComponent();
        }
        else
        {
            b.OpenComponent<MudNavMenu>(42);
            b.AddAttribute(43, "ChildContent", (RenderFragment)RenderTableLinks);
            b.CloseComponent();
        }

        // The procedures panel and its divider are left out entirely when no procedure names were
        // loaded.
        if (_procs.Count > 0)
        {
            b.OpenComponent<MudDivider>(44);
            b.AddComponentParameter(45, "Class", "my-2");
            b.CloseComponent();

            b.OpenComponent<MudExpansionPanels>(46);
            b.AddComponentParameter(47, "Dense", true);
            b.AddComponentParameter(48, "Outlined", false);
            b.AddAttribute(49, "ChildContent", (RenderFragment)RenderProcedures);
            b.CloseComponent();
        }

        b.CloseElement();
    }

    /// <summary>
    /// The count comes from _tables. The toggle button only appears when at least one table exists,
    /// so select mode cannot be entered on an empty list.
    /// </summary>
    private void RenderTablesHeader(RenderTreeBuilder b)
    {
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.overline);
        b.AddComponentParameter(2, "Color", Color.Secondary);
        b.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, $"Tables ({_tables.Count})")));
        b.CloseComponent();

        if (_tables.Count > 0)
        {
            b.OpenComponent<MudTooltip>(4);
            // The tooltip, icon and colour all flip on _selectMode, so the same button both enters
            // and cancels select mode.
            b.AddComponentParameter(5, "Text", _selectMode ? "Cancel selection" : "Select tables");
            b.AddAttribute(6, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudIconButton>(0);
                tip.AddComponentParameter(1, "Size", Size.Small);
                tip.AddComponentParameter(2, "Icon", _selectMode ? IconClose : IconChecklist);
                tip.AddComponentParameter(3, "Color", _selectMode ? Color.Default : Color.Primary);
                tip.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSelectMode));
                tip.CloseComponent();
            }));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// The "All" checkbox reflects AllSelected. The delete button shows how many names are ticked.
    /// </summary>
    private void RenderSelectionToolbar(RenderTreeBuilder b)
    {
        b.OpenComponent<MudCheckBox<bool>>(0);
        b.AddComponentParameter(1, "Value", AllSelected);
        // ToggleSelectAll ignores the value the checkbox reports and decides from AllSelected, so
        // the box and the set cannot drift apart.
        b.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, ToggleSelectAll));
        b.AddComponentParameter(3, "Dense", true);
        b.AddComponentParameter(4, "Label", "All");
        b.AddComponentParameter(5, "Size", Size.Small);
        b.CloseComponent();

        b.OpenComponent<MudButton>(6);
        b.AddComponentParameter(7, "Size", Size.Small);
        b.AddComponentParameter(8, "Variant", Variant.Filled);
        b.AddComponentParameter(9, "Color", Color.Error);
        b.AddComponentParameter(10, "StartIcon", IconDelete);
        // Disabled with nothing ticked. ConfirmDropAsync repeats the same check.
        b.AddComponentParameter(11, "Disabled", _selected.Count == 0);
        b.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDropAsync));
        b.AddAttribute(13, "ChildContent", (RenderFragment)(text => text.AddContent(0, $"Delete ({_selected.Count})")));
        b.CloseComponent();
    }

    /// <summary>
    /// One list item per table. Its checkbox reads membership in _selected, and both the item click
    /// and the checkbox change route to ToggleTable.
    /// </summary>
    private void RenderSelectableTables(RenderTreeBuilder b)
    {
        foreach (var table in _tables)
        {
            var name = table;
            // Every iteration reuses sequence 0 and no key is set, so the diff matches rows by
            // position in _tables.
            b.OpenComponent<MudListItem<string>>(0);
            b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleTable(name)));
            b.AddComponentParameter(2, "Dense", (bool?)true);
            b.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudCheckBox<bool>>(0);
                item.AddComponentParameter(1, "Value", _selected.Contains(name));
                item.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool _) => ToggleTable(name)));
                item.AddComponentParameter(3, "Dense", true);
                item.AddComponentParameter(4, "Size", Size.Small);
                item.AddComponentParameter(5, "Label", name);
                item.CloseComponent();
            }));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// One nav link per table, wrapped in a tooltip with the full name because long names are
    /// wrapped in the narrow sidebar.
    /// </summary>
    private void RenderTableLinks(RenderTreeBuilder b)
    {
        foreach (var table in _tables)
        {
            var name = table;
            b.OpenComponent<MudTooltip>(0);
            b.AddComponentParameter(1, "Text", name);
            b.AddComponentParameter(2, "Placement", Placement.Right);
            b.AddComponentParameter(3, "Arrow", true);
            b.AddAttribute(4, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudNavLink>(0);
                tip.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTable(name)));
                tip.AddComponentParameter(2, "Icon", IconTable);
                // Only the link whose name equals _selectedTable gets the hover background,
                // marking the open table. The wrapping and font-size rules apply to every link.
                tip.AddComponentParameter(3, "Style",
                    (_selectedTable == name ? "background:var(--mud-palette-action-hover);" : "")
                    + "overflow-wrap:break-word;word-break:break-word;font-size:0.8rem;");
                tip.AddAttribute(4, "ChildContent", (RenderFragment)(link => link.AddContent(0, name)));
                tip.CloseComponent();
            }));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// A single collapsible panel that lists every stored-procedure name from _procs as a nav link
    /// with the code icon.
    /// </summary>
    private void RenderProcedures(RenderTreeBuilder b)
    {
        b.OpenComponent<MudExpansionPanel>(0);
        b.AddComponentParameter(1, "Text", "Stored Procedures");
        b.AddComponentParameter(2, "Dense", true);
        b.AddAttribute(3, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<MudNavMenu>(0);
            panel.AddAttribute(1, "ChildContent", (RenderFragment)(menu =>
            {
                foreach (var proc in _procs)
                {
                    var name = proc;
                    menu.OpenComponent<MudNavLink>(0);
                    menu.AddComponentParameter(1, "Icon", IconCode);
                    menu.AddAttribute(2, "ChildContent", (RenderFragment)(link => link.AddContent(0, name)));
                    menu.CloseComponent();
                }
            }));
            panel.CloseComponent();
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// With no table chosen, the page shows a hint and a standalone query tab for the database,
    /// then returns early. Otherwise it renders four tabs bound to _activeTab.
    /// </summary>
    private void RenderMain(RenderTreeBuilder b)
    {
        if (string.IsNullOrEmpty(_selectedTable))
        {
            b.OpenComponent<MudAlert>(0);
            b.AddComponentParameter(1, "Severity", Severity.Info);
            b.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Select a table from the sidebar to get started.")));
            b.CloseComponent();

            b.OpenComponent<MudDivider>(3);
            b.AddComponentParameter(4, "Class", "my-4");
            b.CloseComponent();

            b.OpenComponent<DbEditorQueryTab>(5);
            b.AddComponentParameter(6, "InstanceId", _instanceId);
            b.AddComponentParameter(7, "DbName", _dbName);
            b.CloseComponent();
            return;
        }

        b.OpenComponent<MudTabs>(8);
        b.AddComponentParameter(9, "Elevation", 0);
        b.AddComponentParameter(10, "PanelClass", "pt-3");
        b.AddComponentParameter(11, "ActivePanelIndex", _activeTab);
        // Storing the reported index keeps the chosen tab open across re-renders, because
        // ActivePanelIndex is passed from _activeTab on each render.
        b.AddComponentParameter(12, "ActivePanelIndexChanged", EventCallback.Factory.Create<int>(this, (int index) => { _activeTab = index; }));
        b.AddAttribute(13, "ChildContent", (RenderFragment)(tabs =>
        {
            // The tab panels start at sequences 0, 10, 20 and 30. Each AddTabPanel call uses four
            // numbers, for example 10 through 13 for "Structure", so the ranges never overlap.
            AddTabPanel(tabs, 0, "Browse / Edit", IconRows, content =>
            {
                content.OpenComponent<DbEditorTableBrowser>(0);
                content.AddComponentParameter(1, "InstanceId", _instanceId);
                content.AddComponentParameter(2, "DbName", _dbName);
                content.AddComponentParameter(3, "TableName", _selectedTable);
                content.CloseComponent();
            });
            AddTabPanel(tabs, 10, "Structure", IconStructure, content =>
            {
                content.OpenComponent<DbEditorSchemaView>(0);
                content.AddComponentParameter(1, "InstanceId", _instanceId);
                content.AddComponentParameter(2, "DbName", _dbName);
                content.AddComponentParameter(3, "TableName", _selectedTable);
                content.CloseComponent();
            });
            // The query tab gets only the instance and database, not the table, matching the start
            // view where no table is chosen.
            AddTabPanel(tabs, 20, "SQL Query", IconTerminal, content =>
            {
                content.OpenComponent<DbEditorQueryTab>(0);
                content.AddComponentParameter(1, "InstanceId", _instanceId);
                content.AddComponentParameter(2, "DbName", _dbName);
                content.CloseComponent();
            });
            AddTabPanel(tabs, 30, "Import / Export", IconImportExport, content =>
            {
                content.OpenComponent<DbEditorImportExport>(0);
                content.AddComponentParameter(1, "InstanceId", _instanceId);
                content.AddComponentParameter(2, "DbName", _dbName);
                content.AddComponentParameter(3, "TableName", _selectedTable);
                content.CloseComponent();
            });
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// Writes one MudTabPanel using the sequence numbers seq through seq+3. Callers must space
    /// their seq values at least 4 apart within the same builder.
    /// </summary>
    private static void AddTabPanel(RenderTreeBuilder b, int seq, string text, string icon, RenderFragment content)
    {
        b.OpenComponent<MudTabPanel>(seq);
        b.AddComponentParameter(seq + 1, "Text", text);
        b.AddComponentParameter(seq + 2, "Icon", icon);
        b.AddAttribute(seq + 3, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// For "/databases/editor?instance=a&amp;db=b" this sets _instanceId to "a" and _dbName to "b".
    /// If either key is missing or empty, it sends the user back to the database list without
    /// loading anything, and _tablesLoading stays true.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // NavigationManager.Uri is absolute, so it can be parsed directly into a Uri to reach its
        // query part.
        var uri   = new Uri(Nav.Uri);
        // ParseQueryString decodes percent-escapes and returns null for absent keys, which the ??
        // turns into empty strings.
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        _instanceId = query["instance"] ?? "";
        _dbName     = query["db"]       ?? "";

        if (string.IsNullOrEmpty(_instanceId) || string.IsNullOrEmpty(_dbName))
        {
            Nav.NavigateTo("/databases");
            return;
        }

        // The instance lookup and version read happen in order before the tables load, so the
        // sidebar header is filled before the list.
        _instanceObj = InstanceSvc.GetInstance(_instanceId);
        _version = await InstanceSvc.GetVersionAsync(_instanceId);

        await LoadTablesAsync();
    }

    /// <summary>
    /// Loads table names, then procedure names, one after the other. If the table call throws, both
    /// lists keep their previous contents. If only the procedure call throws, the new tables are
    /// kept with the old procedures. Either failure shows a snackbar and never escapes.
    /// </summary>
    private async Task LoadTablesAsync()
    {
        _tablesLoading = true;
        try
        {
            _tables = await Editor.GetTablesAsync(_instanceId, _dbName);
            _procs  = await Editor.GetStoredProceduresAsync(_instanceId, _dbName);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Failed to load tables: " + ex.Message, Severity.Error);
        }
        finally
        {
            // Runs on success and failure alike, so the progress bar never stays visible after an
            // attempt.
            _tablesLoading = false;
        }
    }

    /// <summary>
    /// Opening a table always starts on the Browse / Edit tab, even if another tab was open for the
    /// previous table.
    /// </summary>
    private void SelectTable(string table)
    {
        _selectedTable = table;
        _activeTab = 0;
    }

    /// <summary>
    /// Switching in either direction empties the selection, so entering select mode always starts
    /// with nothing ticked.
    /// </summary>
    private void ToggleSelectMode()
    {
        _selectMode = !_selectMode;
        _selected.Clear();
    }

    /// <summary>
    /// Remove returns false when the name was absent, and only then is it added. The result is a
    /// single toggle.
    /// </summary>
    private void ToggleTable(string table)
    {
        if (!_selected.Remove(table))
            _selected.Add(table);
    }

    /// <summary>
    /// The bool is ignored. When everything is ticked it clears the set; otherwise it rebuilds the
    /// set from _tables, so ticking "All" with 2 of 5 ticked gives 5.
    /// </summary>
    private void ToggleSelectAll(bool _)
    {
        if (AllSelected) _selected.Clear();
        else { _selected.Clear(); foreach (var t in _tables) _selected.Add(t); }
    }

    /// <summary>
    /// Sorts the ticked names and previews at most 10 in the dialog. With 13 names, the first 10
    /// are listed, followed by " … (+3 more)".
    /// </summary>
    private async Task ConfirmDropAsync()
    {
        if (_selected.Count == 0) return;
        var list = _selected.OrderBy(t => t).ToList();
        var preview = string.Join(", ", list.Take(10)) + (list.Count > 10 ? $" … (+{list.Count - 10} more)" : "");

        var parameters = new DialogParameters<MudMessageBox>
        {
            { x => x.Message, $"Permanently DROP {list.Count} table(s)? This cannot be undone.\n\n{preview}" },
            { x => x.YesText, "Drop" },
            { x => x.CancelText, "Cancel" }
        };
        var dialog = await DialogSvc.ShowAsync<MudMessageBox>("Drop Tables", parameters);
        var result = await dialog.Result;
        // Closing or cancelling the dialog returns without dropping anything and keeps the
        // selection.
        if (result!.Canceled) return;

        try
        {
            // The whole sorted list is passed in one call. A failure leaves select mode and the
            // ticked names as they were, and the lists are not reloaded.
            await Editor.DropTablesAsync(_instanceId, _dbName, list);
            Snackbar.Add($"Dropped {list.Count} table(s).", Severity.Success);
            // This must run before _selected is cleared. It empties _selectedTable when the open
            // table was among those dropped, which sends the main area back to the start view.
            if (_selected.Contains(_selectedTable)) _selectedTable = "";
            _selectMode = false;
            _selected.Clear();
            // Reloading replaces the lists, so dropped names leave the sidebar only after the
            // service returns them without those tables.
            await LoadTablesAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add("Drop failed: " + ex.Message, Severity.Error);
        }
    }
}
