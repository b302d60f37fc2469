/*
 * Implements a routed, authorized Blazor page for browsing and editing one MongoDB database, with
 * the markup built by hand in BuildRenderTree instead of Razor. On initialization it reads the
 * instance id and database name from the query string, opens a MongoClient through the instance
 * service and loads the collection names. Selecting a collection, running a query or paging all
 * flow into LoadDocumentsAsync, which fills the shared document, column and count fields that
 * RenderMain and RenderDocumentTable then draw. Insert, edit, delete, create-collection and
 * drop-collection actions each confirm or collect input through a dialog, write to the database
 * and then reload the documents or the collection list so the view matches the server.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MongoDB.Bson;
using MongoDB.Driver;
using MudBlazor;
using SelneVex.Components.Shared;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Databases;

[Authorize]
[Route("/databases/mongo-editor")]
public class MongoDbEditorPage : ComponentBase
{
    /// <summary>
    /// Injected services; each is set by the framework before OnInitializedAsync runs.
    /// </summary>
    [Inject] private ILicenseService LicenseService { get; set; } = null!;
    [Inject] private IDialogService DialogSvc { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IDbInstanceService InstanceSvc { get; set; } = null!;

    /// <summary>
    /// Both values come from the "instance" and "db" query parameters; if either is empty the page
    /// redirects to the databases list in OnInitializedAsync.
    /// </summary>
    private string _instanceId = "";
    private string _dbName = "";
    /// <summary>
    /// Stays null when the service has no matching instance, in which case the sidebar shows the
    /// raw instance id instead of a display name.
    /// </summary>
    private SelneVex.Services.DbInstance? _instanceObj;

    private List<string> _collections = new();
    /// <summary>
    /// Starts true so the first render, which happens before OnInitializedAsync finishes, shows the
    /// sidebar progress bar.
    /// </summary>
    private bool _loadingCollections = true;
    private string _selectedCollection = "";
    private List<BsonDocument> _documents = new();
    /// <summary>
    /// Union of field names across the documents on the current page, with "_id" first; the table
    /// shows at most six of the non-"_id" names.
    /// </summary>
    private List<string> _docColumns = new();
    /// <summary>
    /// One-based page index; LoadDocumentsAsync turns it into a skip count of (_page - 1) *
    /// _limitVal.
    /// </summary>
    private int _page = 1;
    private bool _loadingDocs = false;
    /// <summary>
    /// Count of documents matching the current filter across all pages, not just the page shown; it
    /// drives the header chip and the Next button.
    /// </summary>
    private long _totalDocs;

    /// <summary>
    /// Filter and sort text exactly as typed; it is only parsed when a load runs, and text that
    /// fails to parse is treated as "{}".
    /// </summary>
    private string _filterJson = "{}";
    private string _sortJson = "{}";
    /// <summary>
    /// Page size; the numeric field bounds it to 1..500 and both the default and ResetQueryAsync
    /// use 50.
    /// </summary>
    private int _limitVal = 50;
    /// <summary>
    /// Holds the message from the last failed load; a non-empty value makes RenderQueryBar show an
    /// error alert.
    /// </summary>
    private string _queryError = "";

    /// <summary>
    /// Keys are the string form of each document's "_id"; a document's JSON detail row is shown
    /// while its key is in this set.
    /// </summary>
    private HashSet<string> _expandedIds = new();
    /// <summary>
    /// String form of the edited document's "_id", passed to the editor dialog; null means the
    /// dialog is inserting a new document.
    /// </summary>
    private string? _editDocId;
    /// <summary>
    /// The original "_id" value of the edited document, kept with its BSON type.
    /// </summary>
    private BsonValue _editDocIdValue = BsonNull.Value;
    /// <summary>
    /// Initial JSON handed to the editor dialog; the dialog's result, not this field, is what gets
    /// saved.
    /// </summary>
    private string _docJson = "{}";

    /// <summary>
    /// Null until OnInitializedAsync connects; every action method returns early while it is null.
    /// </summary>
    private IMongoDatabase? _mongoDb;
    private MongoClient? _client;

    /// <summary>
    /// Wraps the whole page in LicenseGate with the DbWebAccess feature, then lays out a two-column
    /// grid: sidebar (md=3) and main area (md=9), which add up to MudBlazor's 12-column width.
    /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LicenseGate>(0);
        builder.AddComponentParameter(1, "Feature", Feature.DbWebAccess);
        builder.AddComponentParameter(2, "FeatureName", "MongoDB Editor");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<PageTitle>(4);
            content.AddAttribute(5, "ChildContent", (RenderFragment)(title =>
            {
                title.AddMarkupContent(6, "MongoDB Editor — ");
                // The title text is built from the database name, so it updates once
                // OnInitializedAsync has set _dbName.
                title.AddContent(7, _dbName);
            }));
            content.CloseComponent();

            content.AddMarkupContent(9, "<style>\n    /* Desktop: keep the two columns side-by-side (never wrap/overlap) and\n       let the sidebar stick while the documents scroll with the page. */\n    .db-editor-grid { flex-wrap: nowrap; }\n    .db-editor-side {\n        position: sticky; top: 0; align-self: flex-start;\n        max-height: calc(100vh - 80px); overflow-y: auto;\n        background: var(--mud-palette-surface); flex-shrink: 0;\n    }\n    /* Below MudBlazor's md breakpoint the columns stack vertically. */\n    @media (max-width: 959.98px) {\n        .db-editor-grid { flex-wrap: wrap; }\n        .db-editor-side { position: static; max-height: none; flex-shrink: 1; }\n    }\n</style>\n\n");

            content.OpenComponent<MudGrid>(10);
            content.AddComponentParameter(11, "Spacing", 0);
            // The "db-editor-grid" and "db-editor-side" classes set here are the ones styled by
            // the style block above, which keeps the columns side by side on wide screens.
            content.AddComponentParameter(12, "Class", "db-editor-grid");
            content.AddComponentParameter(13, "Style", "min-height:calc(100vh - 80px);");
            content.AddAttribute(14, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(15);
                grid.AddComponentParameter(16, "xs", 12);
                grid.AddComponentParameter(17, "md", 3);
                grid.AddComponentParameter(18, "Class", "db-editor-side");
                grid.AddComponentParameter(19, "Style", "border-right:1px solid var(--mud-palette-divider);padding:0;min-width:280px;");
                // Method groups are passed as RenderFragments, so each column is redrawn from the
                // current fields on every render.
                grid.AddAttribute(20, "ChildContent", (RenderFragment)RenderSidebar);
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(86);
                grid.AddComponentParameter(87, "xs", 12);
                grid.AddComponentParameter(88, "md", 9);
                grid.AddComponentParameter(89, "Style", "padding:12px;min-width:0;");
                grid.AddAttribute(90, "ChildContent", (RenderFragment)RenderMain);
                grid.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the back button, instance and database names, a loading bar while collections load, a
    /// header with the collection count and a "New Collection" button, and one nav link per
    /// collection.
    /// </summary>
    private void RenderSidebar(RenderTreeBuilder side)
    {
        side.OpenElement(21, "div");
        side.AddAttribute(22, "class", "pa-3");

        side.OpenComponent<MudButton>(23);
        side.AddComponentParameter(24, "Variant", Variant.Text);
        side.AddComponentParameter(25, "StartIcon", Icons.Material.Filled.ArrowBack);
        side.AddComponentParameter(26, "Size", Size.Small);
        side.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/databases")));
        side.AddComponentParameter(28, "Class", "mb-2");
        side.AddAttribute(29, "ChildContent", (RenderFragment)(label => label.AddContent(30, "Databases")));
        side.CloseComponent();

        side.OpenComponent<MudText>(32);
        side.AddComponentParameter(33, "Typo", Typo.subtitle2);
        side.AddComponentParameter(34, "Color", Color.Secondary);
        side.AddComponentParameter(35, "Class", "mb-1");
        side.AddAttribute(36, "ChildContent", (RenderFragment)(text => text.AddContent(37, _instanceObj?.DisplayName ?? _instanceId)));
        side.CloseComponent();

        side.OpenComponent<MudText>(39);
        side.AddComponentParameter(40, "Typo", Typo.h6);
        side.AddComponentParameter(41, "Class", "mb-1");
        side.AddAttribute(42, "ChildContent", (RenderFragment)(text => text.AddContent(43, _dbName)));
        side.CloseComponent();

        side.OpenComponent<MudDivider>(45);
        side.AddComponentParameter(46, "Class", "mb-2");
        side.CloseComponent();

        // Only the bar depends on this flag; the collection list below is still drawn, and it is
        // empty until the first load completes.
        if (_loadingCollections)
        {
            side.OpenComponent<MudProgressLinear>(47);
            side.AddComponentParameter(48, "Indeterminate", true);
            side.AddComponentParameter(49, "Class", "mb-2");
            side.CloseComponent();
        }

        side.OpenComponent<MudStack>(50);
        side.AddComponentParameter(51, "Row", true);
        side.AddComponentParameter(52, "AlignItems", AlignItems.Center);
        side.AddComponentParameter(53, "Justify", Justify.SpaceBetween);
        side.AddComponentParameter(54, "Class", "mb-1");
        side.AddAttribute(55, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(56);
            header.AddComponentParameter(57, "Typo", Typo.overline);
            header.AddComponentParameter(58, "Color", Color.Secondary);
            header.AddAttribute(59, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(60, "Collections (");
                // Count reflects the list from the last successful LoadCollectionsAsync; a failed
                // reload leaves the previous list and count in place.
                text.AddContent(61, _collections.Count);
                text.AddContent(62, ")");
            }));
            header.CloseComponent();

            header.OpenComponent<MudTooltip>(64);
            header.AddComponentParameter(65, "Text", "New Collection");
            header.AddAttribute(66, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudIconButton>(67);
                tip.AddComponentParameter(68, "Icon", Icons.Material.Filled.Add);
                tip.AddComponentParameter(69, "Size", Size.Small);
                tip.AddComponentParameter(70, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateCollectionAsync));
                tip.CloseComponent();
            }));
            header.CloseComponent();
        }));
        side.CloseComponent();

        side.OpenComponent<MudNavMenu>(72);
        side.AddAttribute(73, "ChildContent", (RenderFragment)(menu =>
        {
            // Each iteration's lambda captures its own collectionName, so every link selects its
            // own collection; loops reuse the same sequence numbers, which the diff handles per
            // iteration.
            foreach (var collectionName in _collections)
            {
                menu.OpenComponent<MudTooltip>(74);
                menu.AddComponentParameter(75, "Text", collectionName);
                menu.AddComponentParameter(76, "Placement", Placement.Right);
                menu.AddComponentParameter(77, "Arrow", true);
                menu.AddAttribute(78, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudNavLink>(79);
                    tip.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCollection(collectionName)));
                    tip.AddComponentParameter(81, "Icon", Icons.Material.Filled.Storage);
                    // The selected collection gets the hover background as a highlight; the
                    // word-break rules let long names wrap inside the fixed-width sidebar.
                    tip.AddComponentParameter(82, "Style", (_selectedCollection == collectionName ? "background:var(--mud-palette-action-hover);" : "") + "overflow-wrap:break-word;word-break:break-word;font-size:0.8rem;");
                    tip.AddAttribute(83, "ChildContent", (RenderFragment)(link => link.AddContent(84, collectionName)));
                    tip.CloseComponent();
                }));
                menu.CloseComponent();
            }
        }));
        side.CloseComponent();

        side.CloseElement();
    }

    /// <summary>
    /// Draws, in order, the collection header with actions, the query bar, then one of: a progress
    /// bar, an empty-result alert, or the document table with a pager. Each early return stops
    /// everything below it.
    /// </summary>
    private void RenderMain(RenderTreeBuilder main)
    {
        // With no collection selected (initial state, or after a drop) only a hint is shown and
        // the query bar is skipped.
        if (string.IsNullOrEmpty(_selectedCollection))
        {
            main.OpenComponent<MudAlert>(91);
            main.AddComponentParameter(92, "Severity", Severity.Info);
            main.AddAttribute(93, "ChildContent", (RenderFragment)(alert => alert.AddContent(94, "Select a collection from the sidebar to browse documents.")));
            main.CloseComponent();
            return;
        }

        main.OpenComponent<MudStack>(95);
        main.AddComponentParameter(96, "Row", true);
        main.AddComponentParameter(97, "AlignItems", AlignItems.Center);
        main.AddComponentParameter(98, "Justify", Justify.SpaceBetween);
        main.AddComponentParameter(99, "Class", "mb-3");
        main.AddAttribute(100, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(101);
            header.AddComponentParameter(102, "Typo", Typo.h6);
            header.AddAttribute(103, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(104, _selectedCollection);
                text.OpenComponent<MudChip<string>>(106);
                text.AddComponentParameter(107, "Size", Size.Small);
                text.AddComponentParameter(108, "Color", Color.Default);
                text.AddAttribute(109, "ChildContent", (RenderFragment)(chip =>
                {
                    // Shows the total matching count, not the number on this page; e.g. a filter
                    // matching 120 documents shows "120 docs" even when only 50 rows are listed.
                    chip.AddContent(110, _totalDocs);
                    chip.AddContent(111, " docs");
                }));
                text.CloseComponent();
            }));
            header.CloseComponent();

            header.OpenComponent<MudStack>(113);
            header.AddComponentParameter(114, "Row", true);
            header.AddComponentParameter(115, "Spacing", 1);
            header.AddAttribute(116, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(117);
                actions.AddComponentParameter(118, "Variant", Variant.Filled);
                actions.AddComponentParameter(119, "Color", Color.Primary);
                actions.AddComponentParameter(120, "Size", Size.Small);
                actions.AddComponentParameter(121, "StartIcon", Icons.Material.Filled.Add);
                actions.AddComponentParameter(122, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenInsertDialogAsync));
                actions.AddAttribute(123, "ChildContent", (RenderFragment)(label => label.AddContent(124, "Insert Document")));
                actions.CloseComponent();

                actions.OpenComponent<MudTooltip>(126);
                actions.AddComponentParameter(127, "Text", "Drop Collection");
                actions.AddAttribute(128, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudIconButton>(129);
                    tip.AddComponentParameter(130, "Icon", Icons.Material.Filled.DeleteForever);
                    tip.AddComponentParameter(131, "Color", Color.Error);
                    tip.AddComponentParameter(132, "Size", Size.Small);
                    tip.AddComponentParameter(133, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DropCollectionAsync));
                    tip.CloseComponent();
                }));
                actions.CloseComponent();
            }));
            header.CloseComponent();
        }));
        main.CloseComponent();

        main.OpenComponent<MudPaper>(134);
        main.AddComponentParameter(135, "Class", "pa-3 mb-3");
        main.AddComponentParameter(136, "Elevation", 0);
        main.AddComponentParameter(137, "Outlined", true);
        main.AddAttribute(138, "ChildContent", (RenderFragment)RenderQueryBar);
        main.CloseComponent();

        // While loading, the query bar above stays visible and only the table area is replaced by
        // the progress bar.
        if (_loadingDocs)
        {
            main.OpenComponent<MudProgressLinear>(195);
            main.AddComponentParameter(196, "Indeterminate", true);
            main.CloseComponent();
            return;
        }

        // A failed query also lands here, because LoadDocumentsAsync clears _documents on error;
        // the error itself is shown by RenderQueryBar above.
        if (_documents.Count == 0)
        {
            main.OpenComponent<MudAlert>(197);
            main.AddComponentParameter(198, "Severity", Severity.Info);
            main.AddAttribute(199, "ChildContent", (RenderFragment)(alert => alert.AddContent(200, "No documents match the current filter.")));
            main.CloseComponent();
            return;
        }

        main.OpenElement(201, "div");
        // The scroll container lets wide tables scroll horizontally while the sticky Actions
        // column stays visible at the right edge.
        main.AddAttribute(202, "style", "overflow-x:auto;max-height:calc(100vh - 360px);");
        RenderDocumentTable(main);
        main.CloseElement();

        main.OpenComponent<MudStack>(259);
        main.AddComponentParameter(260, "Row", true);
        main.AddComponentParameter(261, "AlignItems", AlignItems.Center);
        main.AddComponentParameter(262, "Class", "mt-2");
        main.AddComponentParameter(263, "Justify", Justify.SpaceBetween);
        main.AddAttribute(264, "ChildContent", (RenderFragment)(footer =>
        {
            footer.OpenComponent<MudText>(265);
            footer.AddComponentParameter(266, "Typo", Typo.caption);
            footer.AddComponentParameter(267, "Color", Color.Secondary);
            footer.AddAttribute(268, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(269, "Showing ");
                text.AddContent(270, _documents.Count);
                text.AddContent(271, " of ");
                text.AddContent(272, _totalDocs);
                text.AddContent(273, " documents");
            }));
            footer.CloseComponent();

            footer.OpenComponent<MudStack>(275);
            footer.AddComponentParameter(276, "Row", true);
            footer.AddComponentParameter(277, "Spacing", 1);
            footer.AddAttribute(278, "ChildContent", (RenderFragment)(pager =>
            {
                pager.OpenComponent<MudButton>(279);
                pager.AddComponentParameter(280, "Size", Size.Small);
                pager.AddComponentParameter(281, "Variant", Variant.Outlined);
                // Prev is disabled on page 1; PrevPageAsync checks the same condition again.
                pager.AddComponentParameter(282, "Disabled", _page <= 1);
                pager.AddComponentParameter(283, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPageAsync));
                pager.AddAttribute(284, "ChildContent", (RenderFragment)(label => label.AddContent(285, "Prev")));
                pager.CloseComponent();

                pager.OpenComponent<MudText>(287);
                pager.AddComponentParameter(288, "Typo", Typo.body2);
                pager.AddComponentParameter(289, "Class", "align-self-center");
                pager.AddAttribute(290, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(291, "Page ");
                    text.AddContent(292, _page);
                }));
                pager.CloseComponent();

                pager.OpenComponent<MudButton>(294);
                pager.AddComponentParameter(295, "Size", Size.Small);
                pager.AddComponentParameter(296, "Variant", Variant.Outlined);
                // Next is disabled once the current page reaches the end of the filtered set, e.g.
                // with a limit of 50 and 120 matches, page 2 gives 100 < 120 (enabled) and page 3
                // gives 150 >= 120 (disabled).
                pager.AddComponentParameter(297, "Disabled", _page * _limitVal >= _totalDocs);
                pager.AddComponentParameter(298, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPageAsync));
                pager.AddAttribute(299, "ChildContent", (RenderFragment)(label => label.AddContent(300, "Next")));
                pager.CloseComponent();
            }));
            footer.CloseComponent();
        }));
        main.CloseComponent();
    }

    /// <summary>
    /// Draws the filter, sort and limit inputs plus Query and Reset buttons; typing only updates
    /// the fields, and nothing reaches the database until Query or Reset is clicked.
    /// </summary>
    private void RenderQueryBar(RenderTreeBuilder paper)
    {
        paper.OpenComponent<MudStack>(139);
        paper.AddComponentParameter(140, "Row", true);
        paper.AddComponentParameter(141, "AlignItems", AlignItems.Center);
        paper.AddComponentParameter(142, "Spacing", 2);
        paper.AddAttribute(143, "ChildContent", (RenderFragment)(bar =>
        {
            bar.OpenComponent<MudTextField<string>>(144);
            bar.AddComponentParameter(145, "Label", "Filter (JSON)");
            bar.AddComponentParameter(146, "Variant", Variant.Outlined);
            bar.AddAttribute(147, "Dense", "true");
            bar.AddComponentParameter(148, "Placeholder", "{}");
            bar.AddComponentParameter(149, "Style", "flex:1;");
            bar.AddComponentParameter(150, "HelperText", "e.g. {\"status\":\"active\"} or {\"age\":{\"$gt\":25}}");
            bar.AddComponentParameter(151, "Value", _filterJson);
            // Each ValueChanged just stores the text; a later Query or page change picks it up
            // through LoadDocumentsAsync.
            bar.AddComponentParameter(152, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _filterJson = value));
            bar.CloseComponent();

            bar.OpenComponent<MudTextField<string>>(154);
            bar.AddComponentParameter(155, "Label", "Sort (JSON)");
            bar.AddComponentParameter(156, "Variant", Variant.Outlined);
            bar.AddAttribute(157, "Dense", "true");
            bar.AddComponentParameter(158, "Placeholder", "{}");
            bar.AddComponentParameter(159, "Style", "width:200px;");
            bar.AddComponentParameter(160, "HelperText", "e.g. {\"name\":1}");
            bar.AddComponentParameter(161, "Value", _sortJson);
            bar.AddComponentParameter(162, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _sortJson = value));
            bar.CloseComponent();

            bar.OpenComponent<MudNumericField<int>>(164);
            bar.AddComponentParameter(165, "Label", "Limit");
            bar.AddComponentParameter(166, "Variant", Variant.Outlined);
            bar.AddAttribute(167, "Dense", "true");
            bar.AddComponentParameter(168, "Min", 1);
            bar.AddComponentParameter(169, "Max", 500);
            bar.AddComponentParameter(170, "Style", "width:100px;");
            bar.AddComponentParameter(171, "Value", _limitVal);
            // Changing the limit alone does not reset the page; RunQueryAsync sets the page back
            // to 1 when Query is clicked.
            bar.AddComponentParameter(172, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _limitVal = value));
            bar.CloseComponent();

            bar.OpenComponent<MudButton>(174);
            bar.AddComponentParameter(175, "Variant", Variant.Filled);
            bar.AddComponentParameter(176, "Color", Color.Primary);
            bar.AddComponentParameter(177, "Size", Size.Small);
            bar.AddComponentParameter(178, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunQueryAsync));
            bar.AddComponentParameter(179, "StartIcon", Icons.Material.Filled.Search);
            bar.AddAttribute(180, "ChildContent", (RenderFragment)(label => label.AddContent(181, "Query")));
            bar.CloseComponent();

            bar.OpenComponent<MudButton>(183);
            bar.AddComponentParameter(184, "Variant", Variant.Text);
            bar.AddComponentParameter(185, "Size", Size.Small);
            bar.AddComponentParameter(186, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetQueryAsync));
            bar.AddAttribute(187, "ChildContent", (RenderFragment)(label => label.AddContent(188, "Reset")));
            bar.CloseComponent();
        }));
        paper.CloseComponent();

        // Shown under the inputs whenever the last load failed; LoadDocumentsAsync clears it at
        // the start of each load.
        if (!string.IsNullOrEmpty(_queryError))
        {
            paper.OpenComponent<MudAlert>(189);
            paper.AddComponentParameter(190, "Severity", Severity.Error);
            paper.AddComponentParameter(191, "Dense", true);
            paper.AddComponentParameter(192, "Class", "mt-2");
            paper.AddAttribute(193, "ChildContent", (RenderFragment)(alert => alert.AddContent(194, _queryError)));
            paper.CloseComponent();
        }
    }

    /// <summary>
    /// Builds a MudTable over the current page: an expand column, the "_id" column, up to six
    /// further fields, and a sticky Actions column, plus an optional detail row per document. The
    /// header and the rows use the same filter over _docColumns so their cell counts match.
    /// </summary>
    private void RenderDocumentTable(RenderTreeBuilder container)
    {
        container.OpenComponent<MudTable<BsonDocument>>(203);
        container.AddComponentParameter(204, "Items", _documents);
        container.AddComponentParameter(205, "Dense", true);
        container.AddComponentParameter(206, "Hover", true);
        container.AddComponentParameter(207, "Striped", true);
        container.AddComponentParameter(208, "HeaderContent", (RenderFragment)(head =>
        {
            head.OpenComponent<MudTh>(209);
            head.AddComponentParameter(210, "Style", "width:36px;");
            head.CloseComponent();

            head.OpenComponent<MudTh>(212);
            head.AddAttribute(213, "ChildContent", (RenderFragment)(th => th.AddContent(214, "_id")));
            head.CloseComponent();

            // Take(6) limits the table width; fields beyond the first six are still visible in the
            // expanded JSON view.
            foreach (var col in _docColumns.Where(c => c != "_id").Take(6))
            {
                head.OpenComponent<MudTh>(215);
                head.AddAttribute(216, "ChildContent", (RenderFragment)(th => th.AddContent(217, col)));
                head.CloseComponent();
            }

            head.OpenComponent<MudTh>(218);
            // Sticky right positioning with a solid background keeps the Actions header over the
            // scrolled data cells; its z-index is above the row cells' z-index of 1.
            head.AddComponentParameter(219, "Style", "width:96px;position:sticky;right:0;z-index:3;background:var(--mud-palette-surface);");
            head.AddAttribute(220, "ChildContent", (RenderFragment)(th => th.AddContent(221, "Actions")));
            head.CloseComponent();
        }));
        container.AddComponentParameter(222, "RowTemplate", (RenderFragment<BsonDocument>)(doc => row =>
        {
            row.OpenComponent<MudTd>(223);
            row.AddAttribute(224, "ChildContent", (RenderFragment)(td =>
            {
                td.OpenComponent<MudIconButton>(225);
                td.AddComponentParameter(226, "Icon", Icons.Material.Filled.ExpandMore);
                td.AddComponentParameter(227, "Size", Size.Small);
                // Toggles by the string form of "_id", the same key that ChildRowContent checks
                // below.
                td.AddComponentParameter(228, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpand(doc["_id"]?.ToString() ?? "")));
                td.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(230);
            row.AddComponentParameter(231, "Style", "font-family:monospace;font-size:12px;max-width:160px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;");
            row.AddAttribute(232, "ChildContent", (RenderFragment)(td => td.AddContent(233, doc["_id"]?.ToString())));
            row.CloseComponent();

            foreach (var col in _docColumns.Where(c => c != "_id").Take(6))
            {
                row.OpenComponent<MudTd>(234);
                row.AddComponentParameter(235, "Style", "max-width:200px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;");
                // GetDocValue shows "(null)" for fields this document lacks, since columns come
                // from all documents on the page.
                row.AddAttribute(236, "ChildContent", (RenderFragment)(td => td.AddContent(237, GetDocValue(doc, col))));
                row.CloseComponent();
            }

            row.OpenComponent<MudTd>(238);
            row.AddComponentParameter(239, "Style", "position:sticky;right:0;z-index:1;background:var(--mud-palette-surface);box-shadow:-6px 0 8px -6px rgba(0,0,0,0.25);white-space:nowrap;");
            row.AddAttribute(240, "ChildContent", (RenderFragment)(td =>
            {
                td.OpenComponent<MudIconButton>(241);
                td.AddComponentParameter(242, "Icon", Icons.Material.Filled.Edit);
                td.AddComponentParameter(243, "Size", Size.Small);
                td.AddComponentParameter(244, "Color", Color.Primary);
                // Both handlers capture the row's own BsonDocument, so edit and delete work on the
                // exact "_id" value of that row.
                td.AddComponentParameter(245, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditDialogAsync(doc)));
                td.CloseComponent();

                td.OpenComponent<MudIconButton>(247);
                td.AddComponentParameter(248, "Icon", Icons.Material.Filled.Delete);
                td.AddComponentParameter(249, "Size", Size.Small);
                td.AddComponentParameter(250, "Color", Color.Error);
                td.AddComponentParameter(251, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteDocumentAsync(doc)));
                td.CloseComponent();
            }));
            row.CloseComponent();
        }));
        container.AddComponentParameter(252, "ChildRowContent", (RenderFragment<BsonDocument>)(doc => row =>
        {
            // The detail row is emitted only for expanded ids; otherwise ChildRowContent renders
            // nothing for the document.
            if (_expandedIds.Contains(doc["_id"]?.ToString() ?? ""))
            {
                row.OpenComponent<MudTd>(253);
                // The colspan of 20 exceeds the most cells a row can have (expand, _id, six
                // fields, actions = 9), so the detail cell spans the full width.
                row.AddAttribute(254, "colspan", "20");
                row.AddAttribute(255, "ChildContent", (RenderFragment)(td =>
                {
                    td.OpenElement(256, "pre");
                    td.AddAttribute(257, "style", "background:var(--mud-palette-background-grey);padding:12px;border-radius:4px;overflow-x:auto;font-size:12px;white-space:pre-wrap;");
                    // Indented JSON from the BSON driver shows the full document, including fields
                    // hidden by the six-column limit.
                    td.AddContent(258, doc.ToJson(new MongoDB.Bson.IO.JsonWriterSettings { Indent = true }));
                    td.CloseElement();
                }));
                row.CloseComponent();
            }
        }));
        container.CloseComponent();
    }

    /// <summary>
    /// Parses the query string, connects and loads collections. Connection or listing errors
    /// surface as a snackbar and leave _mongoDb null or the collection list empty.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var uri = new Uri(Nav.Uri);
        // HttpUtility.ParseQueryString decodes the values, so an encoded database name such as
        // "my%20db" becomes "my db".
        var q = System.Web.HttpUtility.ParseQueryString(uri.Query);
        _instanceId = q["instance"] ?? "";
        _dbName     = q["db"] ?? "";

        if (string.IsNullOrEmpty(_instanceId) || string.IsNullOrEmpty(_dbName))
        {
            // Returns right after navigating so no connection is attempted with a missing instance
            // or database.
            Nav.NavigateTo("/databases");
            return;
        }

        _instanceObj = InstanceSvc.GetInstance(_instanceId);
        try
        {
            // Any exception from building the connection string, creating the client or listing
            // collections is caught below.
            var connStr = InstanceSvc.BuildConnectionString(_instanceId);
            _client    = new MongoClient(connStr);
            _mongoDb   = _client.GetDatabase(_dbName);
            await LoadCollectionsAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Connection failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Needed because if the client or connection string step throws, LoadCollectionsAsync
            // never runs its own finally, and the flag would otherwise stay at its initial true.
            _loadingCollections = false;
        }
    }

    /// <summary>
    /// Replaces _collections with the server's names sorted case-insensitively; on failure it
    /// reports a snackbar and keeps the old list.
    /// </summary>
    private async Task LoadCollectionsAsync()
    {
        if (_mongoDb is null) return;
        _loadingCollections = true;
        try
        {
            var names = await _mongoDb.ListCollectionNamesAsync();
            _collections = await names.ToListAsync();
            // OrdinalIgnoreCase puts "Users" and "users" next to each other regardless of case.
            _collections.Sort(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) { Snackbar.Add($"Failed to load collections: {ex.Message}", Severity.Error); }
        finally { _loadingCollections = false; }
    }

    /// <summary>
    /// Switching collections resets paging, filter, sort, error and expanded rows, but keeps the
    /// current limit, then loads the first page.
    /// </summary>
    private async Task SelectCollection(string name)
    {
        _selectedCollection = name;
        _page = 1;
        _filterJson = "{}";
        _sortJson   = "{}";
        _queryError = "";
        _expandedIds.Clear();
        await LoadDocumentsAsync();
    }

    /// <summary>
    /// Counts the matches, reads one page with skip and limit, and derives the column list. All
    /// rendering of the main area depends on the fields set here.
    /// </summary>
    private async Task LoadDocumentsAsync()
    {
        if (_mongoDb is null || string.IsNullOrEmpty(_selectedCollection)) return;
        _loadingDocs = true;
        _queryError  = "";
        try
        {
            var collection = _mongoDb.GetCollection<BsonDocument>(_selectedCollection);
            // Filter or sort text that is blank or fails to parse becomes "{}", so a typo matches
            // everything rather than raising a query error; _queryError is only set by driver or
            // server failures.
            var filter = ParseBsonOrDefault(_filterJson, "{}");
            var sort   = ParseBsonOrDefault(_sortJson,   "{}");

            // The count uses the same filter as the find, so paging limits match the filtered set,
            // not the whole collection.
            _totalDocs = await collection.CountDocumentsAsync(filter);

            // E.g. page 3 with a limit of 50 skips 100 documents and returns documents 101..150.
            int skip = (_page - 1) * _limitVal;

            var opts = new FindOptions<BsonDocument>
            {
                Limit = _limitVal,
                Skip  = skip,
            };
            // An empty sort document is left off, so results come back in the server's natural
            // order.
            if (sort.ElementCount > 0)
                opts.Sort = new BsonDocumentSortDefinition<BsonDocument>(sort);

            var cursor = await collection.FindAsync(filter, opts);
            _documents  = await cursor.ToListAsync();

            // Distinct keeps each name once; mapping "_id" to the empty string sorts it before
            // every other name, and the rest sort alphabetically.
            _docColumns = _documents
                .SelectMany(d => d.Names)
                .Distinct()
                .OrderBy(n => n == "_id" ? "" : n) // _id first
                .ToList();
        }
        catch (Exception ex)
        {
            _queryError = ex.Message;
            // Clearing the page makes RenderMain show the "no documents" alert next to the error;
            // _totalDocs keeps its last value.
            _documents  = new();
        }
        finally { _loadingDocs = false; }
    }

    /// <summary>
    /// Applies the current filter, sort and limit from the first page.
    /// </summary>
    private async Task RunQueryAsync()
    {
        _page = 1;
        await LoadDocumentsAsync();
    }

    /// <summary>
    /// Restores all query inputs to their initial values and reloads; unlike SelectCollection it
    /// does not clear _expandedIds.
    /// </summary>
    private async Task ResetQueryAsync()
    {
        _filterJson = "{}";
        _sortJson   = "{}";
        _limitVal   = 50;
        _page       = 1;
        await LoadDocumentsAsync();
    }

    private async Task PrevPageAsync() { if (_page > 1) { _page--; await LoadDocumentsAsync(); } }
    /// <summary>
    /// Only the Next button's Disabled condition in RenderMain keeps this from moving past the last
    /// page.
    /// </summary>
    private async Task NextPageAsync() { _page++; await LoadDocumentsAsync(); }

    /// <summary>
    /// HashSet.Remove returns false when the id was absent, so one call toggles: present ids are
    /// removed, absent ones added.
    /// </summary>
    private void ToggleExpand(string id)
    {
        if (!_expandedIds.Remove(id)) _expandedIds.Add(id);
    }

    /// <summary>
    /// Gives a display string for one cell: missing or BSON-null fields become "(null)", and
    /// strings over 80 characters are cut to 77 plus an ellipsis, so a 100-character value shows as
    /// 78 characters.
    /// </summary>
    private static string GetDocValue(BsonDocument doc, string field)
    {
        if (!doc.TryGetValue(field, out var val) || val.IsBsonNull) return "(null)";
        var s = val.ToString() ?? "";
        return s.Length > 80 ? s[..77] + "…" : s;
    }

    /// <summary>
    /// Parses user JSON into a BsonDocument, using the fallback for blank text or when parsing
    /// throws; the fallback itself must be valid JSON.
    /// </summary>
    private static BsonDocument ParseBsonOrDefault(string json, string fallback)
    {
        try { return BsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? fallback : json); }
        catch { return BsonDocument.Parse(fallback); }
    }

    /// <summary>
    /// Opens the editor with a blank object and no id; a confirmed dialog whose result is a string
    /// is saved as a new document.
    /// </summary>
    private async Task OpenInsertDialogAsync()
    {
        _editDocId = null;
        // The dialog receives this as its starting text; the null EditDocId tells it and
        // SaveDocumentAsync that this is an insert.
        _docJson = "{\n  \n}";
        var parameters = new DialogParameters<MongoDocEditorDialog>
        {
            { x => x.DocJson, _docJson },
            { x => x.EditDocId, null }
        };
        var dialog = await DialogSvc.ShowAsync<MongoDocEditorDialog>("Insert Document",
            parameters,
            new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true });
        var result = await dialog.Result;
        // A cancelled dialog, or a result that is not a string, saves nothing.
        if (!result.Canceled && result.Data is string json)
            await SaveDocumentAsync(json, null);
    }

    /// <summary>
    /// Opens the editor with the document's indented JSON; both id fields are set before the dialog
    /// opens because SaveDocumentAsync reads _editDocIdValue from the field, not from its argument.
    /// </summary>
    private async Task OpenEditDialogAsync(BsonDocument doc)
    {
        _editDocId = doc["_id"]?.ToString();
        // Keeps the BsonValue itself so an ObjectId "_id" stays an ObjectId in the update filter
        // instead of becoming its string form.
        _editDocIdValue = doc["_id"];
        _docJson = doc.ToJson(new MongoDB.Bson.IO.JsonWriterSettings { Indent = true });
        var parameters = new DialogParameters<MongoDocEditorDialog>
        {
            { x => x.DocJson, _docJson },
            { x => x.EditDocId, _editDocId }
        };
        var dialog = await DialogSvc.ShowAsync<MongoDocEditorDialog>("Edit Document",
            parameters,
            new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true });
        var result = await dialog.Result;
        if (!result.Canceled && result.Data is string json)
            await SaveDocumentAsync(json, _editDocId);
    }

    /// <summary>
    /// Parses the dialog JSON and inserts it when editDocId is null, otherwise replaces the
    /// document matched by _editDocIdValue; then reloads the current page. Parse and write errors
    /// both end in a snackbar.
    /// </summary>
    private async Task SaveDocumentAsync(string json, string? editDocId)
    {
        if (_mongoDb is null) return;
        try
        {
            // A parse failure here throws into the catch below, so malformed JSON from the dialog
            // writes nothing.
            var newDoc    = BsonDocument.Parse(json);
            var collection = _mongoDb.GetCollection<BsonDocument>(_selectedCollection);

            if (editDocId is null)
            {
                newDoc.Remove("_id"); // auto-generate on insert
                await collection.InsertOneAsync(newDoc);
                Snackbar.Add("Document inserted.", Severity.Success);
            }
            else
            {
                // The filter uses the original "_id" value taken when the dialog opened, with its
                // BSON type kept. The same value is written into the replacement so the
                // document keeps its id whatever the edited JSON says.
                var filter = Builders<BsonDocument>.Filter.Eq("_id", _editDocIdValue);
                newDoc["_id"] = _editDocIdValue;
                // With IsUpsert false, a document deleted in the meantime is not recreated; the
                // replace then matches nothing.
                await collection.ReplaceOneAsync(filter, newDoc, new ReplaceOptions { IsUpsert = false });
                Snackbar.Add("Document updated.", Severity.Success);
            }
            // Reload keeps the current page, filter and sort, so the edited or inserted document
            // appears only if it matches them.
            await LoadDocumentsAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>
    /// Asks for confirmation, then deletes the single document whose "_id" equals this row's value,
    /// keeping its BSON type in the filter.
    /// </summary>
    private async Task DeleteDocumentAsync(BsonDocument doc)
    {
        if (_mongoDb is null) return;
        // The string form is used only for the confirmation message.
        var idStr = doc["_id"]?.ToString() ?? "";
        var dialog = await DialogSvc.ShowAsync<MudBlazor.MudMessageBox>("Confirm Delete", new DialogParameters<MudBlazor.MudMessageBox>
        {
            { x => x.Message, $"Delete document {idStr}?" },
            { x => x.YesText, "Delete" },
            { x => x.CancelText, "Cancel" }
        });
        var confirmed = await dialog.Result;
        // The pattern returns when the dialog result is null or cancelled; only an explicit,
        // non-cancelled result goes on to delete.
        if (confirmed is not { Canceled: false }) return;
        try
        {
            var collection = _mongoDb.GetCollection<BsonDocument>(_selectedCollection);
            var filter = Builders<BsonDocument>.Filter.Eq("_id", doc["_id"]);
            await collection.DeleteOneAsync(filter);
            Snackbar.Add("Document deleted.", Severity.Success);
            await LoadDocumentsAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>
    /// Collects a name through the shared database-creation dialog (with IsMySQL false), creates
    /// the collection and reloads the sidebar list; the new collection is not selected
    /// automatically.
    /// </summary>
    private async Task CreateCollectionAsync()
    {
        if (_mongoDb is null) return;
        var dialog = await DialogSvc.ShowAsync<CreateDbDialog>("New Collection",
            new DialogParameters<CreateDbDialog> { { x => x.IsMySQL, false } });
        var result = await dialog.Result;
        if (result.Canceled) return;
        // A null or blank result is treated as no input and nothing is created.
        var name = result.Data?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            await _mongoDb.CreateCollectionAsync(name);
            Snackbar.Add($"Collection '{name}' created.", Severity.Success);
            await LoadCollectionsAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>
    /// After confirmation, drops the selected collection, clears the selection and page so
    /// RenderMain shows its hint again, and reloads the collection list.
    /// </summary>
    private async Task DropCollectionAsync()
    {
        if (_mongoDb is null) return;
        var dialog = await DialogSvc.ShowAsync<MudBlazor.MudMessageBox>("Confirm Drop", new DialogParameters<MudBlazor.MudMessageBox>
        {
            { x => x.Message, $"Drop collection '{_selectedCollection}'? All documents will be permanently deleted." },
            { x => x.YesText, "Drop" },
            { x => x.CancelText, "Cancel" }
        });
        var confirmed = await dialog.Result;
        if (confirmed is not { Canceled: false }) return;
        try
        {
            await _mongoDb.DropCollectionAsync(_selectedCollection);
            // The message is built before _selectedCollection is cleared, so it still names the
            // dropped collection.
            Snackbar.Add($"Collection '{_selectedCollection}' dropped.", Severity.Success);
            _selectedCollection = "";
            _documents = new();
            await LoadCollectionsAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }
}
