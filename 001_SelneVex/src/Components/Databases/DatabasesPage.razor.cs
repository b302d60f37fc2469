/*
 * Shows a database management page inside a LicenseGate that checks the DatabaseManagement
 * feature. On initialization it asks the instance service for MySQL, MSSQL, PostgreSQL and MongoDB
 * instances at the same time. It then sets one flag per engine, true when at least one instance of
 * that engine is running. Rendering depends on those flags and _loaded. A progress bar shows until
 * loading finishes, then either one tab per engine with a running instance, or an info alert when
 * there are none.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using SelneVex.Components.Shared;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Databases;

[Authorize]
[Route("/databases")]
public class DatabasesPage : ComponentBase
{
    [Inject] private IDbInstanceService Instances { get; set; } = default!;
    [Inject] private ILicenseService    LicenseService { get; set; } = default!;

    /// <summary>
    /// Inline SVG markup passed as the MongoDB tab icon; the other tabs use a built-in Material
    /// icon string in the same parameter.
    /// </summary>
    private const string MongoIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M8.4,18.2C8.78,18.7,9,19.32,9,20c0,1.66-1.34,3-3,3s-3-1.34-3-3s1.34-3,3-3c0.44,0,0.85,0.09,1.23,0.26l1.41-1.77 c-0.92-1.03-1.29-2.39-1.09-3.69l-2.03-0.68C4.98,11.950,4.06,12.5,3,12.5c-1.66,0-3-1.34-3-3s1.34-3,3-3s3,1.34,3,3 c0,0.07,0,0.14-0.01,0.21l2.03,0.68c0.64-1.21,1.82-2.09,3.22-2.32l0-2.16C9.96,5.57,9,4.4,9,3c0-1.66,1.34-3,3-3s3,1.34,3,3 c0,1.4-0.96,2.57-2.25,2.91v2.16c1.4,0.23,2.58,1.11,3.22,2.32l2.030-0.68C18,9.64,18,9.57,18,9.5c0-1.66,1.34-3,3-3s3,1.34,3,3 s-1.34,3-3,3c-1.06,0-1.98-0.55-2.52-1.37l-2.03,0.68c0.2,1.29-0.16,2.65-1.09,3.69l1.41,1.77C17.15,17.09,17.56,17,18,17 c1.66,0,3,1.34,3,3s-1.34,3-3,3s-3-1.34-3-3c0-0.68,0.22-1.3,0.6-1.8l-1.41-1.77c-1.35,0.75-3.01,0.76-4.37,0L8.4,18.2z\"/>";

    /// <summary>
    /// Stays false until all four instance lookups have completed, which keeps the page on the
    /// progress bar instead of briefly showing the "no servers" alert.
    /// </summary>
    private bool _loaded;
    private bool _showMysql;
    private bool _showMssql;
    private bool _showPg;
    private bool _showMongo;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LicenseGate>(0);
        builder.AddComponentParameter(1, "Feature", Feature.DatabaseManagement);
        builder.AddComponentParameter(2, "FeatureName", "Databases");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SolrovexPageHeader>(4);
            content.AddComponentParameter(5, "Title", "Databases");
            content.AddComponentParameter(6, "Icon", Icons.Material.Filled.Storage);
            content.AddComponentParameter(7, "Subtitle", "Create and manage MySQL, MSSQL, PostgreSQL, and MongoDB databases");
            content.CloseComponent();

            // Checked first so that a loaded page with no running instances of any engine shows
            // the alert rather than an empty tab strip.
            if (_loaded && !_showMysql && !_showMssql && !_showPg && !_showMongo)
            {
                content.OpenComponent<MudAlert>(8);
                content.AddComponentParameter(9, "Severity", Severity.Info);
                content.AddComponentParameter(10, "Icon", Icons.Material.Filled.Storage);
                content.AddAttribute(11, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.AddMarkupContent(12, "\n        No database servers are currently connected.\n        Configure server connections via ");
                    alert.AddMarkupContent(13, "<b>Server &gt; DB Connections</b> in the sidebar,\n        then test the connection to make it appear here.\n    ");
                }));
                content.CloseComponent();
            }
            else if (_loaded)
            {
                content.OpenComponent<MudTabs>(14);
                content.AddComponentParameter(15, "Elevation", 2);
                content.AddComponentParameter(16, "Rounded", true);
                content.AddComponentParameter(17, "ApplyEffectsToContainer", true);
                content.AddComponentParameter(18, "PanelClass", "pa-4");
                content.AddAttribute(19, "ChildContent", (RenderFragment)(tabs =>
                {
                    // Tabs appear in a fixed order and each is added only if its flag is set. For
                    // example, with only PostgreSQL and MongoDB running, two tabs render.
                    if (_showMysql)
                        AddTab<MySqlTab>(tabs, 20, "MySQL / MariaDB", Icons.Material.Filled.Storage);
                    if (_showMssql)
                        AddTab<MsSqlTab>(tabs, 25, "MSSQL", Icons.Material.Filled.Storage);
                    if (_showPg)
                        AddTab<PostgreSqlTab>(tabs, 30, "PostgreSQL", Icons.Material.Filled.Storage);
                    if (_showMongo)
                        AddTab<MongoDbTab>(tabs, 35, "MongoDB", MongoIcon);
                }));
                content.CloseComponent();
            }
            else
            {
                content.OpenComponent<MudProgressLinear>(40);
                content.AddComponentParameter(41, "Indeterminate", true);
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a parameterless TTab component in a MudTabPanel; TTab is created with no parameters,
    /// so each tab component must load its own data.
    /// </summary>
    private static void AddTab<TTab>(RenderTreeBuilder builder, int sequence, string text, string icon) where TTab : IComponent
    {
        builder.OpenComponent<MudTabPanel>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", text);
        builder.AddComponentParameter(sequence + 2, "Icon", icon);
        builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<TTab>(0);
            panel.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // All four requests start before any is awaited, so they run concurrently.
        var mysqlTask = Instances.GetMySqlInstancesAsync();
        var mssqlTask = Instances.GetMsSqlInstancesAsync();
        var pgTask    = Instances.GetPostgreSqlInstancesAsync();
        var mongoTask = Instances.GetMongoDbInstancesAsync();

        // Awaiting the tasks again afterward only reads their completed results.
        await Task.WhenAll(mysqlTask, mssqlTask, pgTask, mongoTask);

        // Any on an empty list is false, so an engine with no instances, or only stopped ones,
        // gets no tab.
        _showMysql = (await mysqlTask).Any(i => i.IsRunning);
        _showMssql = (await mssqlTask).Any(i => i.IsRunning);
        _showPg    = (await pgTask).Any(i => i.IsRunning);
        _showMongo = (await mongoTask).Any(i => i.IsRunning);
        // Set last, after every flag, so the render that follows sees a complete set of flags.
        _loaded    = true;
    }
}
