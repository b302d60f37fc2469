/*
 * Renders an admin tab with two tables: database services found on this machine, and server
 * connections registered by hand and kept by the settings service. On startup the local list is
 * fetched first, then the saved groups are read, and then each running local MongoDB service is
 * probed for its authentication state. The probe results go into a per-instance map that the rows
 * read when they draw security chips. Row buttons open MudBlazor dialogs for credentials,
 * security, adding and editing, or run a live test by opening a real connection with the driver
 * that matches the engine. Two in-flight sets disable test buttons while a test runs, and every
 * group change ends by re-reading the group list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Data.SqlClient;
using MongoDB.Bson;
using MongoDB.Driver;
using MySqlConnector;
using Npgsql;
using MudBlazor;
using SelneVex.Services;

namespace SelneVex.Components.Databases;

[Authorize(Roles = "Admin")]
public class DbServerGroupsTab : ComponentBase
{
    [Inject] private ISnackbar        Snackbar    { get; set; } = default!;
    [Inject] private IDialogService   DialogSvc   { get; set; } = default!;
    [Inject] private IMongoSecurityService MongoSec { get; set; } = default!;
    [Inject] private IDbInstanceService     Instances { get; set; } = default!;
    [Inject] private IDbSettingsService  DbSettings { get; set; } = default!;

    /// <summary>
    /// Services returned by the instance service after ReloadLocalAsync filters them. This list
    /// backs the first table and decides which instances receive a MongoDB auth probe.
    /// </summary>
    private List<DbInstance>      _localInstances = new();
    /// <summary>
    /// Snapshot of the settings service's server groups. Reload replaces the whole list after each
    /// add, edit, test, toggle or delete instead of patching rows in place.
    /// </summary>
    private List<DbServerGroup>   _groups         = new();
    /// <summary>
    /// Ids of groups whose connection test is running. A group's test button is disabled while its
    /// Id is in this set, so the same group cannot be tested twice at once from this tab.
    /// </summary>
    private HashSet<string>       _testing        = new();
    /// <summary>
    /// Same role as _testing, but keyed by local instance Id for TestLocalAsync.
    /// </summary>
    private HashSet<string>       _testingLocal   = new();
    /// <summary>
    /// Starts true so the first render shows the progress bar, not the "No local database services"
    /// alert, before the fetch has returned.
    /// </summary>
    private bool                  _loadingLocal   = true;
    /// <summary>
    /// Three states per instance Id: true means auth is enforced, false means unauthenticated
    /// access works, and null means unreachable or the probe threw. A missing key means no probe
    /// has finished, so neither chip is drawn.
    /// </summary>
    private Dictionary<string, bool?> _mongoAuth  = new();

    protected override async Task OnInitializedAsync()
    {
        // Must finish before the MongoDB probe, because that probe iterates _localInstances and
        // would find nothing if it ran first.
        await ReloadLocalAsync();
        Reload();
        // Not awaited, so initialization completes and the tables render while the probes are
        // still running. Each result repaints as it arrives.
        LoadMongoAuthStatusAsync();
    }

    private async Task ReloadLocalAsync()
    {
        _loadingLocal   = true;

        var instances = await Instances.GetAllInstancesAsync();

        // Keeps only entries that have a service name and whose Id does not start with "group_".
        // Any other entries from the instance service stay out of the local table.
        _localInstances = instances
            .Where(i => !string.IsNullOrEmpty(i.ServiceName) && !i.Id.StartsWith("group_"))
            .ToList();
        _loadingLocal = false;
    }

    private async Task LoadMongoAuthStatusAsync()
    {
        // Only running MongoDB instances are probed. Stopped ones keep whatever entry they already
        // had, or none at all.
        foreach (var inst in _localInstances.Where(i => i.DbType == "mongodb" && i.IsRunning))
        {
            try
            {
                // A reachable server stores its AuthEnforced flag. An unreachable server, or any
                // exception from the call, stores null, which shows no chip and leaves the shield
                // button in its success color.
                var st = await MongoSec.GetStatusAsync(inst.ServiceName, inst.ServerAddress, inst.Port);
                _mongoAuth[inst.Id] = st.Reachable ? st.AuthEnforced : null;
            }
            catch { _mongoAuth[inst.Id] = null; }
            // Repaints after each instance rather than once at the end. InvokeAsync runs
            // StateHasChanged on the component's dispatcher, which matters because this loop can
            // still be running after initialization has returned.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Opens the MongoDB security dialog for a local instance.
    /// </summary>
    private async Task OpenMongoAuthAsync(DbInstance inst)
    {
        var dlgParams = new DialogParameters<MongoAuthDialog>();
        dlgParams.Add(x => x.Instance, inst);
        var dlg = await DialogSvc.ShowAsync<MongoAuthDialog>(
            $"MongoDB Security — {inst.ServiceName}",
            dlgParams,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        // Waits for the dialog to close, whatever the outcome, and then probes every running
        // MongoDB instance again, not just the one that was edited.
        await dlg.Result;
        await LoadMongoAuthStatusAsync(); // refresh chip after dialog closes
    }

    // ── Group server management ────────────────────────────────────────────

    private void Reload() => _groups = DbSettings.GetServerGroups();

    /// <summary>Opens an edit dialog for a locally-discovered instance.</summary>
    private async Task OpenLocalCredAsync(DbInstance inst)
    {
        var dlgParams = new DialogParameters<DbLocalCredDialog>();
        dlgParams.Add(x => x.Instance, inst);
        // The dialog result is not awaited. The credential cell calls GetProfileOrDefault on every
        // render, so saved values appear the next time the table renders.
        await DialogSvc.ShowAsync<DbLocalCredDialog>(
            $"Credentials — {inst.DisplayName}",
            dlgParams,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
    }

    private async Task TestLocalAsync(DbInstance inst)
    {
        _testingLocal.Add(inst.Id);
        // Renders now so the test button shows as disabled before the connection attempt begins.
        StateHasChanged();
        bool ok = false; string error = "";
        try
        {
            // Any failure, whether building the string or connecting, lands in the catch block.
            // The exception message becomes the error text.
            var connStr = Instances.BuildConnectionString(inst.Id);
            // DbType keys are lowercase here. An unmatched type hits no case, so ok stays false
            // and error stays empty, and the snackbar reports a failure with no message after the
            // dash.
            switch (inst.DbType)
            {
                case "mysql":
                    // Success means OpenAsync returned. The await using block disposes the
                    // connection right away, because only reachability and credentials are being
                    // checked.
                    await using (var conn = new MySqlConnection(connStr))
                        await conn.OpenAsync();
                    ok = true;
                    break;
                case "mssql":
                    await using (var conn = new SqlConnection(connStr))
                        await conn.OpenAsync();
                    ok = true;
                    break;
                case "postgresql":
                    await using (var conn = new NpgsqlConnection(connStr))
                        await conn.OpenAsync();
                    ok = true;
                    break;
                case "mongodb":
                    // Building a MongoClient does not contact the server. Running listDatabases on
                    // the admin database forces a round trip, so authentication and permission
                    // errors come up here.
                    var mongoClient = new MongoClient(connStr);
                    await mongoClient.GetDatabase("admin")
                        .RunCommandAsync((Command<BsonDocument>)new BsonDocument("listDatabases", 1));
                    ok = true;
                    break;
            }
        }
        catch (Exception ex) { error = ex.Message; }

        Snackbar.Add(ok ? $"{inst.ServiceName}: connection OK." : $"{inst.ServiceName}: FAILED — {error}",
                     ok ? Severity.Success : Severity.Error);
        // The Id is removed on both paths because the catch has already absorbed any exception.
        _testingLocal.Remove(inst.Id);
        StateHasChanged();
    }

    private async Task OpenAddAsync()
    {
        var dlg = await DialogSvc.ShowAsync<DbServerGroupFormDialog>(
            "Add Database Server", new DialogParameters<DbServerGroupFormDialog>(),
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        var result = await dlg.Result;
        // The list is reloaded only if the dialog was not cancelled, so a cancelled add leaves the
        // table as it was.
        if (!result!.Canceled) Reload();
    }

    private async Task OpenEditAsync(DbServerGroup g)
    {
        var dlgParams = new DialogParameters<DbServerGroupFormDialog>();
        dlgParams.Add(x => x.ExistingGroup, g);
        var dlg = await DialogSvc.ShowAsync<DbServerGroupFormDialog>(
            $"Edit — {g.Label}", dlgParams,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        var result = await dlg.Result;
        // Same rule as adding: a cancelled edit does not reload.
        if (!result!.Canceled) Reload();
    }

    private async Task TestGroupAsync(DbServerGroup g)
    {
        _testing.Add(g.Id);
        StateHasChanged();

        bool ok = false;
        try
        {
            // The group's connection string comes from the settings service, not from the instance
            // service that local tests use.
            var connStr = DbSettings.BuildGroupConnectionString(g);
            // Engine keys use different casing from local DbType values, for example "MsSql"
            // against "mssql". A group with any other engine matches no case and is recorded as a
            // failed test with no snackbar shown.
            switch (g.Engine)
            {
                case "MySQL":
                    await using (var conn = new MySqlConnection(connStr))
                        await conn.OpenAsync();
                    ok = true;
                    break;
                case "MsSql":
                    await using (var conn = new SqlConnection(connStr))
                        await conn.OpenAsync();
                    ok = true;
                    break;
                case "PostgreSQL":
                    await using (var conn = new NpgsqlConnection(connStr))
                        await conn.OpenAsync();
                    ok = true;
                    break;
                case "MongoDB":
                    var mongoClient = new MongoClient(connStr);
                    await mongoClient.GetDatabase("admin")
                        .RunCommandAsync((Command<BsonDocument>)new BsonDocument("listDatabases", 1));
                    ok = true;
                    break;
            }
        }
        catch (Exception ex)
        {
            // Failures are reported here with the exception message. The success snackbar below
            // only appears when ok is true, so each test produces one message at most.
            Snackbar.Add($"{g.Label}: {ex.Message}", Severity.Error);
        }

        // The outcome is saved whether the test passed or failed, which is what fills the Status
        // and Last Tested columns after Reload.
        await DbSettings.RecordGroupTestResultAsync(g.Id, ok);
        if (ok) Snackbar.Add($"{g.Label}: connection OK.", Severity.Success);
        _testing.Remove(g.Id);
        // No StateHasChanged is needed here. The handler was wired through EventCallback with this
        // component as receiver, so Blazor re-renders once the task completes.
        Reload();
    }

    private async Task ToggleEnabledAsync(DbServerGroup g, bool value)
    {
        try
        {
            // Every argument except the null and the new enabled value is taken from the row
            // object as it is displayed.
            await DbSettings.UpdateServerGroupAsync(g.Id, g.Label, g.Host, g.Port,
                g.UseWindowsAuth, g.Username, null, g.Database, value);
            Snackbar.Add($"{g.Label} {(value ? "enabled" : "disabled")}.", Severity.Info);
            Reload();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task ConfirmDeleteAsync(DbServerGroup g)
    {
        // MudMessageBox shown through the dialog service. Deletion only runs if the result is not
        // cancelled, and the message states that no databases are dropped.
        var dlg = await DialogSvc.ShowAsync<MudMessageBox>("Confirm Delete",
            new DialogParameters<MudMessageBox>
            {
                { x => x.Message,    $"Delete connection '{g.Label}' ({g.Host}:{g.Port})? This does not drop any databases." },
                { x => x.YesText,    "Delete" },
                { x => x.CancelText, "Cancel" }
            });
        var result = await dlg.Result;
        if (!result!.Canceled)
        {
            try
            {
                await DbSettings.DeleteServerGroupAsync(g.Id);
                Snackbar.Add($"Connection '{g.Label}' deleted.", Severity.Success);
                Reload();
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }
    }

    /// <summary>
    /// Maps a local instance's lowercase DbType to a display name. Unknown types are shown as they
    /// are.
    /// </summary>
    private static string DbTypeLabel(string dbType) => dbType switch
    {
        "mysql"      => "MySQL",
        "mssql"      => "MSSQL",
        "postgresql" => "PostgreSQL",
        "mongodb"    => "MongoDB",
        _            => dbType
    };

    /// <summary>
    /// Uses the same color for each engine as EngineColor, so an engine looks alike in both tables.
    /// </summary>
    private static Color DbTypeColor(string dbType) => dbType switch
    {
        "mysql"      => Color.Info,
        "mssql"      => Color.Warning,
        "postgresql" => Color.Primary,
        "mongodb"    => Color.Success,
        _            => Color.Default
    };

    /// <summary>
    /// Same labels as DbTypeLabel, but keyed by the group Engine spelling. For example "MsSql"
    /// becomes "MSSQL", and unknown engines pass through unchanged.
    /// </summary>
    private static string EngineLabel(string engine) => engine switch
    {
        "MySQL"      => "MySQL",
        "MsSql"      => "MSSQL",
        "PostgreSQL" => "PostgreSQL",
        "MongoDB"    => "MongoDB",
        _            => engine
    };

    /// <summary>
    /// Group-side counterpart of DbTypeColor, using the same colors for each engine.
    /// </summary>
    private static Color EngineColor(string engine) => engine switch
    {
        "MySQL"      => Color.Info,
        "MsSql"      => Color.Warning,
        "PostgreSQL" => Color.Primary,
        "MongoDB"    => Color.Success,
        _            => Color.Default
    };

    // ── Layout ─────────────────────────────────────────────────────────────

    private const string StorageIcon        = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>";
    /// <summary>
    /// The icon constants are raw SVG inner markup. They are passed unchanged as the Icon parameter
    /// of chips and buttons.
    /// </summary>
    private const string ShieldIcon         = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4z\"/>";
    private const string ShieldOffIcon      = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><path d=\"M12,2L4,5v6.09c0,5.05,3.41,9.76,8,10.91c4.59-1.15,8-5.86,8-10.91V5L12,2z M15.5,14.09l-1.41,1.41L12,13.42L9.91,15.5 L8.5,14.09L10.59,12L8.5,9.91L9.91,8.5L12,10.59l2.09-2.09l1.41,1.41L13.42,12L15.5,14.09z\"/></g>";
    private const string VerifiedIcon       = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm-2 16l-4-4 1.41-1.41L10 14.17l6.59-6.59L18 9l-8 8z\"/>";
    private const string CheckCircleIcon    = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    private const string StopIcon           = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 6h12v12H6z\"/>";
    private const string NetworkCheckIcon   = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.9 5c-.17 0-.32.09-.41.23l-.07.15-5.18 11.65c-.16.29-.26.61-.26.96 0 1.11.9 2.01 2.01 2.01.96 0 1.77-.68 1.96-1.59l.01-.03L16.4 5.5c0-.28-.22-.5-.5-.5zM1 9l2 2c2.88-2.88 6.79-4.08 10.53-3.62l1.19-2.68C9.89 3.84 4.74 5.27 1 9zm20 2l2-2c-1.64-1.64-3.55-2.82-5.59-3.57l-.53 2.82c1.5.62 2.9 1.53 4.12 2.75zm-4 4l2-2c-.8-.8-1.7-1.42-2.66-1.89l-.55 2.92c.42.27.83.59 1.21.97zM5 13l2 2c1.13-1.13 2.56-1.79 4.03-2l1.28-2.88c-2.63-.08-5.3.87-7.31 2.88z\"/>";
    private const string ManageAccountsIcon = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><circle cx=\"10\" cy=\"8\" r=\"4\"/><path d=\"M10.67,13.02C10.45,13.01,10.23,13,10,13c-2.42,0-4.68,0.67-6.61,1.82C2.51,15.34,2,16.32,2,17.35V20h9.26 C10.47,18.87,10,17.49,10,16C10,14.93,10.25,13.93,10.67,13.02z\"/><path d=\"M20.75,16c0-0.22-0.03-0.42-0.06-0.63l1.14-1.01l-1-1.73l-1.45,0.49c-0.32-0.27-0.68-0.48-1.08-0.63L18,11h-2l-0.3,1.49 c-0.4,0.15-0.76,0.36-1.08,0.63l-1.45-0.49l-1,1.73l1.14,1.01c-0.03,0.21-0.06,0.41-0.06,0.63s0.03,0.42,0.06,0.63l-1.14,1.01 l1,1.73l1.45-0.49c0.32,0.27,0.68,0.48,1.08,0.63L16,21h2l0.3-1.49c0.4-0.15,0.76-0.36,1.08-0.63l1.45,0.49l1-1.73l-1.14-1.01 C20.72,16.42,20.75,16.22,20.75,16z M17,18c-1.1,0-2-0.9-2-2s0.9-2,2-2s2,0.9,2,2S18.1,18,17,18z\"/></g></g>";
    private const string SecurityIcon       = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm0 10.99h7c-.53 4.12-3.28 7.79-7 8.94V12H5V6.3l7-3.11v8.8z\"/>";
    private const string AddIcon            = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
    private const string EditIcon           = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
    private const string DeleteIcon         = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";
    private const string ErrorIcon          = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>";

    /// <summary>
    /// Builds the markup by hand. Sequence numbers stay fixed for each call site, and each
    /// conditional branch uses its own numbers so Blazor's diff can match elements between renders.
    /// Nested lambdas start their own numbering from 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Locally installed services
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 0);
        builder.AddComponentParameter(2, "Class", "mb-2");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(0, Text(Typo.h6, null, "Installed on this server"));
            b.AddContent(1, Text(Typo.caption, Color.Secondary,
                "Database services detected via Windows Service Manager. Set credentials so the panel can connect."));
        }));
        builder.CloseComponent();

        // Three exclusive states: still loading, loaded with nothing found, or the table.
        if (_loadingLocal)
        {
            builder.OpenComponent<MudProgressLinear>(4);
            builder.AddComponentParameter(5, "Indeterminate", true);
            builder.AddComponentParameter(6, "Class", "mb-4");
            builder.CloseComponent();
        }
        else if (_localInstances.Count == 0)
        {
            builder.OpenComponent<MudAlert>(7);
            builder.AddComponentParameter(8, "Severity", Severity.Info);
            builder.AddComponentParameter(9, "Class", "mb-4");
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(b =>
                b.AddContent(0, "No local database services detected. Install MySQL, MSSQL, PostgreSQL, or MongoDB on this server and they will appear here automatically.")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudTable<DbInstance>>(11);
            builder.AddComponentParameter(12, "Items", _localInstances);
            builder.AddComponentParameter(13, "Hover", true);
            builder.AddComponentParameter(14, "Dense", true);
            builder.AddComponentParameter(15, "Breakpoint", Breakpoint.Sm);
            builder.AddComponentParameter(16, "Class", "mb-6");
            builder.AddComponentParameter(17, "HeaderContent",
                Headers("Engine", "Service / Instance", "Address", "Auth / User", "Status", "Actions"));
            // LocalRow is a method group converted to RenderFragment<DbInstance>, which MudTable
            // calls once per item.
            builder.AddComponentParameter(18, "RowTemplate", (RenderFragment<DbInstance>)LocalRow);
            builder.CloseComponent();
        }

        builder.OpenComponent<MudDivider>(19);
        builder.AddComponentParameter(20, "Class", "mb-5");
        builder.CloseComponent();

        // Remote / manual connections
        builder.OpenComponent<MudStack>(21);
        builder.AddComponentParameter(22, "Row", true);
        builder.AddComponentParameter(23, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(24, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(25, "Class", "mb-3");
        builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudStack>(0);
            b.AddComponentParameter(1, "Spacing", 0);
            b.AddComponentParameter(2, "ChildContent", (RenderFragment)(s =>
            {
                s.AddContent(0, Text(Typo.h6, null, "Remote / Manual Connections"));
                s.AddContent(1, Text(Typo.caption, Color.Secondary,
                    "Add connections to local or remote servers across all engines. Only servers with a successful test appear as active tabs in the Databases page."));
            }));
            b.CloseComponent();

            b.OpenComponent<MudButton>(3);
            b.AddComponentParameter(4, "Variant", Variant.Filled);
            b.AddComponentParameter(5, "Color", Color.Primary);
            b.AddComponentParameter(6, "StartIcon", AddIcon);
            // Creating the callback with this as receiver makes the component re-render after
            // OpenAddAsync completes.
            b.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddAsync));
            b.AddComponentParameter(8, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Add Server")));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        // With no groups the alert is drawn and rendering stops, so the groups table below is
        // skipped.
        if (_groups.Count == 0)
        {
            builder.OpenComponent<MudAlert>(27);
            builder.AddComponentParameter(28, "Severity", Severity.Info);
            builder.AddComponentParameter(29, "ChildContent", (RenderFragment)(b =>
                b.AddMarkupContent(0, "No remote connections configured. Click <strong>Add Server</strong> to register a MySQL, MSSQL, PostgreSQL, or MongoDB server (local or remote).")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudTable<DbServerGroup>>(30);
        builder.AddComponentParameter(31, "Items", _groups);
        builder.AddComponentParameter(32, "Hover", true);
        builder.AddComponentParameter(33, "Dense", true);
        builder.AddComponentParameter(34, "Breakpoint", Breakpoint.Sm);
        builder.AddComponentParameter(35, "HeaderContent",
            Headers("Engine", "Label", "Host : Port", "Auth", "Status", "Last Tested", "Enabled", "Actions"));
        builder.AddComponentParameter(36, "RowTemplate", (RenderFragment<DbServerGroup>)GroupRow);
        builder.CloseComponent();
    }

    private RenderFragment LocalRow(DbInstance inst) => b =>
    {
        // The engine chip color and label both come from the lowercase DbType.
        b.AddContent(0, Cell(Chip(DbTypeColor(inst.DbType), StorageIcon, DbTypeLabel(inst.DbType))));
        b.AddContent(1, Cell(Bold(inst.ServiceName)));
        b.AddContent(2, Cell(Address(inst.ServerAddress, inst.Port)));
        b.AddContent(3, Cell(c =>
        {
            // The profile is looked up on every render, so this cell shows the latest saved
            // credentials without a separate reload.
            var prof = DbSettings.GetProfileOrDefault(inst.Id);
            // Windows Auth only counts for MSSQL. For any other engine the code falls through to
            // the username, or "Not configured" in warning color.
            if (inst.DbType == "mssql" && prof.UseWindowsAuth)
                c.AddContent(0, Chip(Color.Default, ShieldIcon, "Windows Auth"));
            else if (!string.IsNullOrEmpty(prof.Username))
                c.AddContent(1, Text(Typo.body2, null, prof.Username));
            else
                c.AddContent(2, Text(Typo.caption, Color.Warning, "Not configured"));

            // A MongoDB chip is added only when the probe produced a definite true or false. A
            // null or missing entry adds nothing after the credential text.
            if (inst.DbType == "mongodb" && _mongoAuth.TryGetValue(inst.Id, out var enforced))
            {
                if (enforced == false)
                    c.AddContent(3, Tooltip("MongoDB accepts unauthenticated connections — click the shield to enable authentication.",
                        Chip(Color.Error, ShieldOffIcon, "No-auth", "ml-1")));
                else if (enforced == true)
                    c.AddContent(4, Tooltip("Authentication is enforced.",
                        Chip(Color.Success, VerifiedIcon, "Secured", "ml-1")));
            }
        }));
        b.AddContent(5, Cell(inst.IsRunning
            ? Chip(Color.Success, CheckCircleIcon, "Running")
            : Chip(Color.Default, StopIcon, "Stopped")));
        b.AddContent(6, Cell(c =>
        {
            // Testing is disabled while the service is stopped or its test is already running.
            c.AddContent(0, Tooltip("Test connection",
                IconButton(NetworkCheckIcon, Color.Info, !inst.IsRunning || _testingLocal.Contains(inst.Id), () => TestLocalAsync(inst))));
            c.AddContent(1, Tooltip("Set credentials",
                IconButton(ManageAccountsIcon, Color.Primary, false, () => OpenLocalCredAsync(inst))));
            if (inst.DbType == "mongodb")
            {
                // The shield is red only when the probe confirmed no authentication. Unknown or
                // missing status leaves it in the success color.
                var shieldColor = _mongoAuth.TryGetValue(inst.Id, out var enforced) && enforced == false
                    ? Color.Error
                    : Color.Success;
                c.AddContent(2, Tooltip("Authentication / security",
                    IconButton(SecurityIcon, shieldColor, !inst.IsRunning, () => OpenMongoAuthAsync(inst))));
            }
        }));
    };

    private RenderFragment GroupRow(DbServerGroup g) => b =>
    {
        b.AddContent(0, Cell(Chip(EngineColor(g.Engine), StorageIcon, EngineLabel(g.Engine))));
        b.AddContent(1, Cell(Bold(g.Label)));
        b.AddContent(2, Cell(Address(g.Host, g.Port)));
        b.AddContent(3, Cell(c =>
        {
            // Same Windows Auth rule as local rows. A group with no username shows "No auth" in
            // secondary color rather than a warning.
            if (g.Engine == "MsSql" && g.UseWindowsAuth)
                c.AddContent(0, Chip(Color.Default, ShieldIcon, "Windows Auth"));
            else if (!string.IsNullOrEmpty(g.Username))
                c.AddContent(1, Text(Typo.body2, null, g.Username));
            else
                c.AddContent(2, Text(Typo.caption, Color.Secondary, "No auth"));
        }));
        // Without a test time, the chip shows "Not tested" whatever LastTestOk holds. If a test
        // time exists but LastTestOk is null, GetValueOrDefault yields false and the chip shows
        // "Failed".
        b.AddContent(4, Cell(!g.LastTestedAt.HasValue
            ? Chip(Color.Default, null, "Not tested")
            : g.LastTestOk.GetValueOrDefault()
                ? Chip(Color.Success, CheckCircleIcon, "OK")
                : Chip(Color.Error, ErrorIcon, "Failed")));
        // The stored time is converted to the process's local time zone before formatting. An
        // untested group shows a dash.
        b.AddContent(5, Cell(Text(Typo.caption, Color.Secondary,
            g.LastTestedAt.HasValue ? g.LastTestedAt.Value.ToLocalTime().ToString("MMM d, HH:mm") : "—")));
        b.AddContent(6, Cell(c =>
        {
            c.OpenComponent<MudSwitch<bool>>(0);
            c.AddComponentParameter(1, "Value", g.IsEnabled);
            // Flipping the switch saves straight away through ToggleEnabledAsync. The displayed
            // value only changes after Reload brings back the saved state.
            c.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => ToggleEnabledAsync(g, v)));
            c.AddComponentParameter(3, "Color", Color.Success);
            c.AddComponentParameter(4, "Size", Size.Small);
            c.CloseComponent();
        }));
        b.AddContent(7, Cell(c =>
        {
            c.AddContent(0, Tooltip("Test connection",
                IconButton(NetworkCheckIcon, Color.Info, _testing.Contains(g.Id), () => TestGroupAsync(g))));
            c.AddContent(1, Tooltip("Edit",
                IconButton(EditIcon, Color.Default, false, () => OpenEditAsync(g))));
            c.AddContent(2, Tooltip("Delete",
                IconButton(DeleteIcon, Color.Error, false, () => ConfirmDeleteAsync(g))));
        }));
    };

    /// <summary>
    /// One header cell per title, in argument order. Every loop pass reuses sequence 0, which
    /// Blazor diffs by position, and the titles must match the cell order in the row builders.
    /// </summary>
    private static RenderFragment Headers(params string[] titles) => b =>
    {
        foreach (var title in titles)
        {
            b.OpenComponent<MudTh>(0);
            b.AddComponentParameter(1, "ChildContent", (RenderFragment)(c => c.AddContent(0, title)));
            b.CloseComponent();
        }
    };

    /// <summary>
    /// Wraps any fragment in a MudTd, so each row builder only has to produce cell content.
    /// </summary>
    private static RenderFragment Cell(RenderFragment content) => b =>
    {
        b.OpenComponent<MudTd>(0);
        b.AddComponentParameter(1, "ChildContent", content);
        b.CloseComponent();
    };

    /// <summary>
    /// A plain HTML b element, used for the service name and the group label.
    /// </summary>
    private static RenderFragment Bold(string text) => b =>
    {
        b.OpenElement(0, "b");
        b.AddContent(1, text);
        b.CloseElement();
    };

    /// <summary>
    /// Draws the host, then a colon and the port in the secondary text color. For example host
    /// "db1" and port 5432 render as "db1" followed by a dimmed ":5432".
    /// </summary>
    private static RenderFragment Address(string host, object port) => b =>
    {
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.body2);
        b.AddComponentParameter(2, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(0, host);
            c.OpenElement(1, "span");
            c.AddAttribute(2, "style", "color:var(--mud-palette-text-secondary)");
            c.AddContent(3, ":");
            c.AddContent(4, port);
            c.CloseElement();
        }));
        b.CloseComponent();
    };

    /// <summary>
    /// When color is null, no Color parameter is set, so MudText keeps its default color.
    /// </summary>
    private static RenderFragment Text(Typo typo, Color? color, string text) => b =>
    {
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", typo);
        if (color.HasValue) b.AddComponentParameter(2, "Color", color.Value);
        b.AddComponentParameter(3, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        b.CloseComponent();
    };

    /// <summary>
    /// The optional class and icon are only set when given. The "Not tested" chip passes a null
    /// icon and shows text only, and "ml-1" spaces the MongoDB chips away from the credential text.
    /// </summary>
    private static RenderFragment Chip(Color color, string? icon, string text, string? cssClass = null) => b =>
    {
        b.OpenComponent<MudChip<string>>(0);
        b.AddComponentParameter(1, "Size", Size.Small);
        b.AddComponentParameter(2, "Color", color);
        if (cssClass != null) b.AddComponentParameter(3, "Class", cssClass);
        if (icon != null) b.AddComponentParameter(4, "Icon", icon);
        b.AddComponentParameter(5, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        b.CloseComponent();
    };

    /// <summary>
    /// Wraps any fragment, usually a chip or icon button, in a MudTooltip with the given hover
    /// text.
    /// </summary>
    private static RenderFragment Tooltip(string text, RenderFragment content) => b =>
    {
        b.OpenComponent<MudTooltip>(0);
        b.AddComponentParameter(1, "Text", text);
        b.AddComponentParameter(2, "ChildContent", content);
        b.CloseComponent();
    };

    /// <summary>
    /// An instance method, unlike the static helpers, because EventCallback.Factory needs this
    /// component as receiver. That is what makes Blazor re-render after the click handler's task
    /// finishes.
    /// </summary>
    private RenderFragment IconButton(string icon, Color color, bool disabled, Func<Task> onClick) => b =>
    {
        b.OpenComponent<MudIconButton>(0);
        b.AddComponentParameter(1, "Icon", icon);
        b.AddComponentParameter(2, "Size", Size.Small);
        b.AddComponentParameter(3, "Color", color);
        b.AddComponentParameter(4, "Disabled", disabled);
        b.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.CloseComponent();
    };
}
