/*
 * Drives a MongoDB admin tab for the database instances the app knows about. It lists databases,
 * users, server version and collections through IMongoDbService, and draws the whole UI by hand in
 * BuildRenderTree. Each handler acts on the selected instance through SelectedCs and its Id, then
 * calls LoadAsync to pull fresh lists. LoadAsync stamps every call with a version number so a
 * slower, older load cannot overwrite a newer one. The _connOk and _loading flags decide which one
 * of three views is drawn: the warning alert, the progress bar or the tables.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SelneVex.Services;
using MudBlazor;
using SelneVex.Components.Shared;

namespace SelneVex.Components.Databases;

public class MongoDbTab : ComponentBase
{
    /// <summary>
    /// Injected services are filled in by the component activator before OnInitializedAsync runs,
    /// which is why they can be declared non-null with null!.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService DialogSvc { get; set; } = null!;
    [Inject] private IDbInstanceService Instances { get; set; } = null!;
    [Inject] private IMongoDbService Mongo { get; set; } = null!;

    /// <summary>
    /// Shown under the Username field; it works with _usernameValidation, which flags an '@' while
    /// typing, and DoCreateUserAsync, which cuts the suffix off on submit.
    /// </summary>
    private const string _usernameHelperText = "Username only — no @host suffix (e.g. 'admin', not 'admin@localhost')";

    /// <summary>
    /// Filled once in OnInitializedAsync; RenderInstanceSelect shows a picker only when this holds
    /// more than one entry.
    /// </summary>
    private List<DbInstance> _instances = new();
    /// <summary>
    /// Stays null when no MongoDB instance exists, in which case SelectedCs and every Id passed to
    /// the service are null too.
    /// </summary>
    private DbInstance? _selectedInstance;

    private List<MongoDatabase> _databases = new();
    private List<MongoDbUser> _users = new();
    /// <summary>
    /// Starts true so the first render, which happens before OnInitializedAsync finishes, shows the
    /// progress bar rather than the "Cannot connect" alert, since _connOk is still false then.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Incremented at the start of every LoadAsync; a load only applies its results while its
    /// captured number still equals this field.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Set true by a successful LoadAsync or TestConnAsync and false by a failed one; it switches
    /// the connection chip and enables the New Database button.
    /// </summary>
    private bool _connOk = false;
    /// <summary>
    /// Cleared on a failed load, which also removes the version chip from the toolbar because
    /// RenderToolbar skips empty values.
    /// </summary>
    private string _serverVersion = "";
    private bool _showCreateUser = false;
    private string _newUsername = "";
    private string _newPassword = "";
    /// <summary>
    /// Database the new user is created in; LoadAsync resets it to the first listed database when
    /// the chosen one disappears, and the Users row button sets it directly.
    /// </summary>
    private string _newUserDb = "";

    // Collections panel state
    private bool _collectionsOpen = false;
    /// <summary>
    /// Name of the database whose collections the panel shows; the panel renders only while this is
    /// non-null and _collectionsOpen is true.
    /// </summary>
    private string? _collectionsDb = null;
    /// <summary>
    /// Only replaced by opening the panel or by a create or drop; CloseCollections hides the panel
    /// without clearing it.
    /// </summary>
    private List<string> _collections = [];
    private bool _collectionsLoading = false;
    private string _newCollectionName = "";

    // Connection string for the currently selected instance.
    private string? SelectedCs => _selectedInstance is null
        ? null
        : Instances.BuildConnectionString(_selectedInstance.Id);

    // Username the panel connects as for the selected instance.
    private string? PanelUser
    {
        // MongoUrl.Create throws on a string it cannot parse, so any parse failure maps to null,
        // and a null or empty connection string gives null without parsing. A connection string
        // without credentials gives a null Username as well.
        get
        {
            // SelectedCs is rebuilt through the instance service on every read, so this getter
            // does that work once per user row during rendering.
            try { return string.IsNullOrEmpty(SelectedCs) ? null : MongoDB.Driver.MongoUrl.Create(SelectedCs).Username; }
            catch { return null; }
        }
    }

    /// <summary>
    /// Runs once: loads the instance list, picks a default and does the first data load.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _instances = await Instances.GetMongoDbInstancesAsync();
        // Prefers the first running instance, falls back to the first of any state, and yields
        // null for an empty list.
        _selectedInstance = _instances.FirstOrDefault(i => i.IsRunning) ?? _instances.FirstOrDefault();
        // Runs even with no selected instance; the service is then called with a null connection
        // string and id.
        await LoadAsync();
    }

    /// <summary>
    /// Bound to the instance picker's ValueChanged.
    /// </summary>
    private async Task OnInstanceChangedAsync(DbInstance? inst)
    {
        _selectedInstance = inst;
        // The collections panel is closed first so it does not keep showing a database of the
        // previous instance while the new instance loads.
        CloseCollections();
        await LoadAsync();
    }

    private async Task OpenTransferAsync(string dbName)
    {
        // Opens the shared transfer dialog for this database; without a selected instance the id
        // "mongodb_default" is sent instead.
        var dlgParams = new DialogParameters<DbTransferDialog>
        {
            { x => x.Engine, "MongoDB" },
            { x => x.InstanceId, _selectedInstance?.Id ?? "mongodb_default" },
            { x => x.DbName, dbName }
        };
        var dlg = await DialogSvc.ShowAsync<DbTransferDialog>(
            $"Import / Export — {dbName}", dlgParams,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        // Waits until the dialog is closed; the database list is reloaded only when it was not
        // cancelled.
        var result = await dlg.Result!;
        if (!result.Canceled)
            await LoadAsync();
    }

    /// <summary>
    /// Reloads databases, users and server version for the selected instance and sets _connOk from
    /// the outcome. Several loads can overlap, for example after a quick instance switch or a
    /// create followed by a test, so the version check keeps the newest one in charge of the shared
    /// fields.
    /// </summary>
    private async Task LoadAsync()
    {
        // Example: load A takes version 1, a second call takes 2 before A returns; when A finishes
        // its 1 no longer matches, so A leaves the lists, the flags and _loading to load B.
        var version = ++_loadVersion;
        _loading = true;
        // The connection string and id are read once so all three service calls of this load
        // target the same instance even if the selection changes while it awaits.
        var cs = SelectedCs;
        var instId = _selectedInstance?.Id;
        try
        {
            // The three calls run one after another; the first to throw sends control to the
            // catch, so no partial result is applied.
            var databases = await Mongo.GetDatabasesAsync(cs, instId);
            var users     = await Mongo.GetUsersAsync(cs, instId);
            var serverVersion = await Mongo.GetServerVersionAsync(cs);
            // A load overtaken by a later one, such as after another instance was picked, leaves
            // the lists and the flag to that later load.
            if (version != _loadVersion) return;
            // Results go into the fields only after all three calls succeeded and the version
            // still matches.
            _databases = databases;
            _users     = users;
            _serverVersion = serverVersion;
            _connOk = true;
            // Example: _newUserDb is "shop" and "shop" was dropped, so it becomes the first
            // remaining database name, or "" when the list is empty; an empty selection is left as
            // it is.
            if (!string.IsNullOrEmpty(_newUserDb) && !_databases.Any(d => d.Name == _newUserDb))
                _newUserDb = _databases.FirstOrDefault()?.Name ?? "";
        }
        catch (Exception ex)
        {
            // A failure of an overtaken load is ignored too, so it can neither clear the newer
            // lists nor show an error snackbar.
            if (version != _loadVersion) return;
            // A current failure empties both lists and the version so no stale data is drawn, and
            // it shows the driver's message.
            _connOk = false;
            _databases = new();
            _users = new();
            _serverVersion = "";
            Snackbar.Add($"Could not load MongoDB data: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Only the newest load ends the loading state; an older load finishing first would
            // otherwise hide the progress bar while the newer one is still running.
            if (version == _loadVersion) _loading = false;
        }
    }

    /// <summary>
    /// Checks the connection on demand and reports the result in a snackbar.
    /// </summary>
    private async Task TestConnAsync()
    {
        var ok = await Mongo.TestConnectionAsync(SelectedCs);
        // A success after a failed state reloads the lists before the tables show.
        var wasOk = _connOk;
        // A failed test sets _connOk to false without touching _loading, so the next render swaps
        // the tables for the warning alert while keeping the old lists in memory.
        _connOk = ok;
        Snackbar.Add(ok ? "MongoDB connection OK." : "MongoDB connection FAILED.",
            ok ? Severity.Success : Severity.Error);
        // Example: the tab loaded with a failure, the user fixes credentials and tests again; ok
        // is true and wasOk false, so LoadAsync fills the empty lists. A repeat success while
        // already connected skips the reload.
        if (ok && !wasOk) await LoadAsync();
    }

    private async Task OpenCreateDbAsync()
    {
        // IsMySQL false tells the shared create dialog it is creating a MongoDB database.
        var dlg = await DialogSvc.ShowAsync<CreateDbDialog>("Create MongoDB Database",
            new DialogParameters<CreateDbDialog> { { x => x.IsMySQL, false } });
        var result = await dlg.Result!;
        if (!result.Canceled)
        {
            // The dialog's result data is used as the name; missing data becomes an empty string
            // that is still passed to the service.
            var name = result.Data?.ToString() ?? "";
            try
            {
                await Mongo.CreateDatabaseAsync(name, SelectedCs, _selectedInstance?.Id);
                Snackbar.Add($"Database '{name}' created.", Severity.Success);
                await LoadAsync();
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }
    }

    /// <summary>
    /// Opens the side panel for one database and loads its collection names.
    /// </summary>
    private async Task OpenCollectionsAsync(string dbName)
    {
        _collectionsDb = dbName;
        // Open and loading flags are set before the await, so the render that follows the
        // handler's first await shows the panel with its progress bar.
        _collectionsOpen = true;
        _collectionsLoading = true;
        // On failure the list is emptied, so the panel shows its "No collections" text along with
        // the error snackbar.
        try { _collections = await Mongo.GetCollectionsAsync(dbName, SelectedCs, _selectedInstance?.Id); }
        catch (Exception ex) { _collections = []; Snackbar.Add($"Could not load collections: {ex.Message}", Severity.Error); }
        finally { _collectionsLoading = false; }
    }

    private void CloseCollections()
    {
        // Clearing _collectionsDb also makes the create and drop handlers for collections do
        // nothing until a panel is opened again.
        _collectionsOpen = false;
        _collectionsDb = null;
        _newCollectionName = "";
    }

    /// <summary>
    /// Prepares the create-user form for the database of the clicked row: it presets the target
    /// database, shows the form and clears any earlier input.
    /// </summary>
    private void OpenUsersDialogAsync(string dbName)
    {
        _newUserDb = dbName;
        _showCreateUser = true;
        _newUsername = "";
        _newPassword = "";
    }

    /// <summary>
    /// Validates the form, creates the user in _newUserDb and refreshes the lists.
    /// </summary>
    private async Task DoCreateUserAsync()
    {
        // Blank or whitespace-only username or password stops here with a warning and no service
        // call.
        if (string.IsNullOrWhiteSpace(_newUsername) || string.IsNullOrWhiteSpace(_newPassword))
        {
            Snackbar.Add("Username and password are required.", Severity.Warning);
            return;
        }
        // Keeps only the text before the first '@', for example "admin@localhost" becomes "admin";
        // the trimmed value is written back into the field.
        if (_newUsername.Contains('@'))
            _newUsername = _newUsername.Split('@')[0];
        // Catches input that was only a host part, such as "@localhost", which becomes empty after
        // the cut.
        if (string.IsNullOrWhiteSpace(_newUsername))
        {
            Snackbar.Add("Invalid username.", Severity.Warning);
            return;
        }
        try
        {
            await Mongo.CreateUserAsync(_newUsername, _newPassword, _newUserDb, SelectedCs, _selectedInstance?.Id);
            Snackbar.Add($"User '{_newUsername}' created.", Severity.Success);
            // Credentials are cleared and the form hidden only after a successful create; on
            // failure the inputs stay for another try.
            _newUsername = _newPassword = "";
            _showCreateUser = false;
            await LoadAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task DoCreateCollectionAsync()
    {
        // A blank name or a closed panel makes the button do nothing, without a message.
        if (string.IsNullOrWhiteSpace(_newCollectionName) || _collectionsDb is null) return;
        try
        {
            await Mongo.CreateCollectionAsync(_collectionsDb, _newCollectionName, SelectedCs, _selectedInstance?.Id);
            Snackbar.Add($"Collection '{_newCollectionName}' created.", Severity.Success);
            _newCollectionName = "";
            // Only the panel's list is reloaded here; the database table's collection counts
            // refresh on the next LoadAsync.
            _collections = await Mongo.GetCollectionsAsync(_collectionsDb, SelectedCs, _selectedInstance?.Id);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>
    /// Asks for confirmation, then drops one collection of the database shown in the panel.
    /// </summary>
    private async Task ConfirmDropCollectionAsync(string colName)
    {
        var dlg = await DialogSvc.ShowAsync<MudMessageBox>("Confirm Drop",
            new DialogParameters<MudMessageBox> { { x => x.Message, $"Drop collection '{colName}'?" },
                    { x => x.YesText, "Drop" }, { x => x.CancelText, "Cancel" } });
        var result = await dlg.Result!;
        // _collectionsDb is read after the dialog closes; when it is null by then, nothing is
        // dropped.
        if (!result.Canceled && _collectionsDb is not null)
        {
            try
            {
                await Mongo.DropCollectionAsync(_collectionsDb, colName, SelectedCs, _selectedInstance?.Id);
                _collections = await Mongo.GetCollectionsAsync(_collectionsDb, SelectedCs, _selectedInstance?.Id);
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }
    }

    /// <summary>
    /// Asks for confirmation before dropping a whole database, then reloads all lists.
    /// </summary>
    private async Task ConfirmDropAsync(string name)
    {
        var dlg = await DialogSvc.ShowAsync<MudMessageBox>("Confirm Drop",
            new DialogParameters<MudMessageBox> { { x => x.Message, $"Drop MongoDB database '{name}'? All data will be permanently deleted." },
                    { x => x.YesText, "Drop" }, { x => x.CancelText, "Cancel" } });
        var result = await dlg.Result!;
        if (!result.Canceled)
        {
            try
            {
                // The instance id goes with the connection string so the service can target the
                // selected instance.
                await Mongo.DropDatabaseAsync(name, SelectedCs, _selectedInstance?.Id);
                Snackbar.Add($"Database '{name}' dropped.", Severity.Success);
                await LoadAsync();
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }
    }

    /// <summary>
    /// Users are dropped by name together with the database they are defined in, as listed in the
    /// user table row.
    /// </summary>
    private async Task ConfirmDropUserAsync(string username, string dbName)
    {
        var dlg = await DialogSvc.ShowAsync<MudMessageBox>("Confirm Drop User",
            new DialogParameters<MudMessageBox> { { x => x.Message, $"Drop MongoDB user '{username}' from '{dbName}'?" },
                    { x => x.YesText, "Drop" }, { x => x.CancelText, "Cancel" } });
        var result = await dlg.Result!;
        if (!result.Canceled)
        {
            try
            {
                await Mongo.DropUserAsync(username, dbName, SelectedCs, _selectedInstance?.Id);
                Snackbar.Add("User dropped.", Severity.Success);
                await LoadAsync();
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }
    }

    /// <summary>
    /// Navigates to the editor page, passing the instance id (defaulting to "mongodb_default") and
    /// the database name in the query string.
    /// </summary>
    private void OpenEditor(string dbName)
    {
        var id = _selectedInstance?.Id ?? "mongodb_default";
        // Both values are escaped so names containing '&', '=' or spaces reach the editor page
        // intact.
        Nav.NavigateTo($"/databases/mongo-editor?instance={Uri.EscapeDataString(id)}&db={Uri.EscapeDataString(dbName)}");
    }

    // Valid username: username only — "@host" suffix is silently stripped on submit.
    private static readonly Func<string, string?> _usernameValidation = static (v) =>
        v.Contains('@') ? "Remove the @host part — enter username only" : null;

    /// <summary>
    /// The tab renders in three states: the alert when the last load or test failed and nothing is
    /// loading, the progress bar while a load runs, and the tables otherwise.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A single instance needs no picker, so the select appears only from two instances upward.
        if (_instances.Count > 1)
            RenderInstanceSelect(builder);

        RenderToolbar(builder);

        // A failed state wins only when no load is running, so a reload started by a retry
        // replaces the alert with the progress bar.
        if (!_connOk && !_loading)
        {
            RenderConnectionAlert(builder);
        }
        else if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(250);
            builder.AddComponentParameter(251, "Indeterminate", true);
            builder.CloseComponent();
        }
        else
        {
            RenderDatabaseTable(builder);
            RenderUserSection(builder);
        }

        // The collections panel is drawn below whichever state is active, even under the alert or
        // the progress bar.
        if (_collectionsOpen && _collectionsDb != null)
            RenderCollectionsPanel(builder);
    }

    /// <summary>
    /// Draws the instance picker; fixed sequence numbers let Blazor match these frames between
    /// renders.
    /// </summary>
    private void RenderInstanceSelect(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<DbInstance>>(0);
        builder.AddComponentParameter(1, "Value", _selectedInstance);
        // Picking an item runs OnInstanceChangedAsync, which closes the collections panel and
        // reloads.
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<DbInstance>(this, OnInstanceChangedAsync));
        builder.AddComponentParameter(3, "Label", "MongoDB Instance");
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Dense", true);
        builder.AddComponentParameter(6, "Class", "mb-3");
        // Sets the text shown for the current value, so the box shows the display name rather than
        // the object's ToString.
        builder.AddComponentParameter(7, "ToStringFunc", new Func<DbInstance?, string>(i => i?.DisplayName ?? ""));
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var inst in _instances)
            {
                items.OpenComponent<MudSelectItem<DbInstance>>(9);
                items.AddComponentParameter(10, "Value", inst);
                items.AddComponentParameter(11, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudStack>(12);
                    item.AddComponentParameter(13, "Row", true);
                    item.AddComponentParameter(14, "AlignItems", AlignItems.Center);
                    item.AddComponentParameter(15, "Spacing", 1);
                    item.AddComponentParameter(16, "ChildContent", (RenderFragment)(row =>
                    {
                        row.OpenComponent<MudIcon>(17);
                        row.AddComponentParameter(18, "Icon", Icons.Material.Filled.Circle);
                        // A green dot marks running instances and a default-colored dot marks
                        // stopped ones.
                        row.AddComponentParameter(19, "Color", inst.IsRunning ? Color.Success : Color.Default);
                        row.AddComponentParameter(20, "Style", "font-size:10px;");
                        row.CloseComponent();
                        row.OpenElement(21, "span");
                        row.AddContent(22, inst.DisplayName);
                        row.CloseElement();
                    }));
                    item.CloseComponent();
                }));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the header bar: the title with status chips on the left, and Test Connection and New
    /// Database buttons on the right.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(100);
        builder.AddComponentParameter(101, "Row", true);
        builder.AddComponentParameter(102, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(103, "Class", "mb-3");
        builder.AddComponentParameter(104, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(105, "ChildContent", (RenderFragment)(bar =>
        {
            bar.OpenComponent<MudStack>(106);
            bar.AddComponentParameter(107, "Row", true);
            bar.AddComponentParameter(108, "AlignItems", AlignItems.Center);
            bar.AddComponentParameter(109, "Spacing", 2);
            bar.AddComponentParameter(110, "ChildContent", (RenderFragment)(status =>
            {
                status.OpenComponent<MudText>(111);
                status.AddComponentParameter(112, "Typo", Typo.h6);
                status.AddComponentParameter(113, "ChildContent", TextFragment("MongoDB Databases"));
                status.CloseComponent();

                // RenderChip uses five sequence numbers from its start, so the starts 120, 125 and
                // 130 are spaced five apart to keep frames from overlapping.
                if (_connOk)
                    RenderChip(status, 120, Color.Success, Icons.Material.Filled.CheckCircle, "Connected");
                else
                    RenderChip(status, 125, Color.Error, Icons.Material.Filled.Error, "Disconnected");

                // The version chip appears only after a successful load, because failures clear
                // _serverVersion.
                if (!string.IsNullOrEmpty(_serverVersion))
                    RenderChip(status, 130, Color.Info, Icons.Material.Filled.Storage, _serverVersion);
            }));
            bar.CloseComponent();

            bar.OpenComponent<MudStack>(140);
            bar.AddComponentParameter(141, "Row", true);
            bar.AddComponentParameter(142, "Spacing", 2);
            bar.AddComponentParameter(143, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<MudButton>(144);
                buttons.AddComponentParameter(145, "Variant", Variant.Outlined);
                buttons.AddComponentParameter(146, "StartIcon", Icons.Material.Filled.NetworkCheck);
                buttons.AddComponentParameter(147, "OnClick", Click(TestConnAsync));
                buttons.AddComponentParameter(148, "Size", Size.Small);
                buttons.AddComponentParameter(149, "ChildContent", TextFragment("Test Connection"));
                buttons.CloseComponent();

                buttons.OpenComponent<MudButton>(150);
                buttons.AddComponentParameter(151, "Variant", Variant.Filled);
                buttons.AddComponentParameter(152, "Color", Color.Primary);
                buttons.AddComponentParameter(153, "StartIcon", Icons.Material.Filled.Add);
                buttons.AddComponentParameter(154, "OnClick", Click(OpenCreateDbAsync));
                // New Database stays disabled until a load or test has succeeded.
                buttons.AddComponentParameter(155, "Disabled", !_connOk);
                buttons.AddComponentParameter(156, "ChildContent", TextFragment("New Database"));
                buttons.CloseComponent();
            }));
            bar.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the warning shown when MongoDB could not be reached.
    /// </summary>
    private void RenderConnectionAlert(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAlert>(200);
        builder.AddComponentParameter(201, "Severity", Severity.Warning);
        builder.AddComponentParameter(202, "Class", "mb-3");
        builder.AddComponentParameter(203, "ChildContent", (RenderFragment)(alert =>
        {
            alert.AddMarkupContent(204, "<b>Cannot connect to MongoDB.</b>");
            // With no instances configured the hint asks the user to add one; otherwise it points
            // to the credentials.
            if (_instances.Count == 0)
                alert.AddMarkupContent(205, "<span>No MongoDB instance configured. Add one via <b>Server &gt; DB Connections</b> in the sidebar.</span>");
            else
                alert.AddMarkupContent(206, "<span>Check credentials via <b>Server &gt; DB Connections</b> in the sidebar.</span>");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws one row per database, with name, size, collection count, object count and action
    /// buttons.
    /// </summary>
    private void RenderDatabaseTable(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTable<MongoDatabase>>(300);
        builder.AddComponentParameter(301, "Items", _databases);
        builder.AddComponentParameter(302, "Hover", true);
        builder.AddComponentParameter(303, "Dense", true);
        builder.AddComponentParameter(304, "HeaderContent", (RenderFragment)(head =>
        {
            foreach (var title in new[] { "Database", "Size (MB)", "Collections", "Objects", "Actions" })
                RenderHeaderCell(head, title);
        }));
        // The row template is a function of the database that returns the fragment for that row,
        // so each row's buttons capture their own db.
        builder.AddComponentParameter(305, "RowTemplate", (RenderFragment<MongoDatabase>)(db => row =>
        {
            RenderCell(row, cell =>
            {
                cell.OpenElement(0, "b");
                cell.AddContent(1, db.Name);
                cell.CloseElement();
            });
            // Size is formatted with two decimals in the current culture, for example 12.3456
            // becomes "12.35".
            RenderCell(row, TextFragment(db.SizeMb.ToString("F2")));
            RenderCell(row, cell => cell.AddContent(0, db.Collections));
            RenderCell(row, cell => cell.AddContent(0, db.Objects));
            RenderCell(row, cell => RenderDatabaseActions(cell, db));
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Action buttons for one database row; each lambda captures db.Name so a click acts on that
    /// row's database.
    /// </summary>
    private void RenderDatabaseActions(RenderTreeBuilder cell, MongoDatabase db)
    {
        cell.OpenComponent<MudButton>(310);
        cell.AddComponentParameter(311, "Size", Size.Small);
        cell.AddComponentParameter(312, "Variant", Variant.Outlined);
        cell.AddComponentParameter(313, "OnClick", Click(() => OpenCollectionsAsync(db.Name)));
        cell.AddComponentParameter(314, "ChildContent", TextFragment("Collections"));
        cell.CloseComponent();

        cell.OpenComponent<MudButton>(315);
        cell.AddComponentParameter(316, "Size", Size.Small);
        cell.AddComponentParameter(317, "Variant", Variant.Outlined);
        cell.AddComponentParameter(318, "OnClick", Click(() => OpenUsersDialogAsync(db.Name)));
        cell.AddComponentParameter(319, "Class", "ml-1");
        cell.AddComponentParameter(320, "ChildContent", TextFragment("Users"));
        cell.CloseComponent();

        // RenderTooltip takes three sequence numbers and RenderIconButton five, so 321, 324 and
        // 327 are spaced to keep each block's frames apart.
        RenderTooltip(cell, 321, "Open in DB Editor", tip =>
            RenderIconButton(tip, 0, Icons.Material.Filled.OpenInNew, Color.Primary, Size.Small, Click(() => OpenEditor(db.Name))));

        RenderTooltip(cell, 324, "Import / Export", tip =>
            RenderIconButton(tip, 0, Icons.Material.Filled.ImportExport, Color.Info, Size.Small, Click(() => OpenTransferAsync(db.Name))));

        // Delete goes through ConfirmDropAsync, so no database is dropped without the confirmation
        // dialog.
        RenderIconButton(cell, 327, Icons.Material.Filled.Delete, Color.Error, Size.Small, Click(() => ConfirmDropAsync(db.Name)));
    }

    /// <summary>
    /// Draws the user section: a divider, a heading, the New User button, the optional create form
    /// and the user table.
    /// </summary>
    private void RenderUserSection(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDivider>(400);
        builder.AddComponentParameter(401, "Class", "my-4");
        builder.CloseComponent();

        builder.OpenComponent<MudText>(402);
        builder.AddComponentParameter(403, "Typo", Typo.h6);
        builder.AddComponentParameter(404, "Class", "mb-2");
        builder.AddComponentParameter(405, "ChildContent", TextFragment("MongoDB Users"));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(406);
        builder.AddComponentParameter(407, "Variant", Variant.Filled);
        builder.AddComponentParameter(408, "Color", Color.Primary);
        builder.AddComponentParameter(409, "StartIcon", Icons.Material.Filled.PersonAdd);
        builder.AddComponentParameter(410, "Size", Size.Small);
        // This button only shows the form; unlike the per-row Users button it keeps the earlier
        // inputs and target database.
        builder.AddComponentParameter(411, "OnClick", Click(() => { _showCreateUser = true; }));
        builder.AddComponentParameter(412, "Class", "mb-2");
        builder.AddComponentParameter(413, "ChildContent", TextFragment("New User"));
        builder.CloseComponent();

        // The form sits between the button and the table while _showCreateUser is true.
        if (_showCreateUser)
            RenderCreateUserForm(builder);

        builder.OpenComponent<MudTable<MongoDbUser>>(420);
        builder.AddComponentParameter(421, "Items", _users);
        builder.AddComponentParameter(422, "Hover", true);
        builder.AddComponentParameter(423, "Dense", true);
        builder.AddComponentParameter(424, "HeaderContent", (RenderFragment)(head =>
        {
            foreach (var title in new[] { "Username", "Database", "Roles", "Actions" })
                RenderHeaderCell(head, title);
        }));
        builder.AddComponentParameter(425, "RowTemplate", (RenderFragment<MongoDbUser>)(u => row =>
        {
            RenderCell(row, TextFragment(u.Username));
            RenderCell(row, TextFragment(u.Database));
            RenderCell(row, cell =>
            {
                // Each role becomes a small chip; a user without roles gets an empty cell.
                foreach (var role in u.Roles)
                {
                    cell.OpenComponent<MudChip<string>>(0);
                    cell.AddComponentParameter(1, "Size", Size.Small);
                    cell.AddComponentParameter(2, "Class", "mr-1");
                    cell.AddComponentParameter(3, "ChildContent", TextFragment(role));
                    cell.CloseComponent();
                }
            });
            RenderCell(row, cell =>
            {
                // The account whose name equals the panel's own login, matched case-sensitively,
                // gets a lock chip instead of a delete button. When PanelUser is null no row
                // matches, so every row keeps its button.
                if (string.Equals(u.Username, PanelUser, StringComparison.Ordinal))
                {
                    RenderTooltip(cell, 0,
                        "This is the account the panel uses to connect. It cannot be deleted here — doing so would lock the panel out of MongoDB.",
                        tip => RenderChip(tip, 0, Color.Info, Icons.Material.Filled.Lock, "Panel login"));
                    return;
                }
                // Other users get a delete button that passes both name and database to the
                // confirmation handler.
                RenderIconButton(cell, 3, Icons.Material.Filled.Delete, Color.Error, Size.Small,
                    Click(() => ConfirmDropUserAsync(u.Username, u.Database)));
            });
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the inline create-user form in one grid row.
    /// </summary>
    private void RenderCreateUserForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(500);
        builder.AddComponentParameter(501, "Class", "pa-4 mb-3");
        builder.AddComponentParameter(502, "Elevation", 1);
        builder.AddComponentParameter(503, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudGrid>(504);
            paper.AddComponentParameter(505, "ChildContent", (RenderFragment)(grid =>
            {
                // Column widths 4, 4, 3 and 1 fill a 12-column grid row; the grid item starts 506,
                // 510, 514 and 518 are four apart because RenderGridItem uses four sequence
                // numbers.
                RenderGridItem(grid, 506, 4, null, field =>
                {
                    field.OpenComponent<MudTextField<string>>(0);
                    field.AddComponentParameter(1, "Label", "Username");
                    field.AddComponentParameter(2, "Variant", Variant.Outlined);
                    field.AddComponentParameter(3, "HelperText", _usernameHelperText);
                    field.AddComponentParameter(4, "Immediate", true);
                    // Validation only shows a message while typing; an '@' still in the name is
                    // cut off on submit by DoCreateUserAsync.
                    field.AddComponentParameter(5, "Validation", _usernameValidation);
                    field.AddComponentParameter(6, "Value", _newUsername);
                    field.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _newUsername = v; }));
                    field.CloseComponent();
                });

                RenderGridItem(grid, 510, 4, null, field =>
                {
                    field.OpenComponent<PasswordField>(0);
                    field.AddComponentParameter(1, "Label", "Password");
                    field.AddComponentParameter(2, "Value", _newPassword);
                    field.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _newPassword = v; }));
                    field.CloseComponent();
                });

                RenderGridItem(grid, 514, 3, null, field =>
                {
                    field.OpenComponent<MudSelect<string>>(0);
                    field.AddComponentParameter(1, "Label", "Database");
                    field.AddComponentParameter(2, "Variant", Variant.Outlined);
                    field.AddComponentParameter(3, "Value", _newUserDb);
                    field.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _newUserDb = v; }));
                    field.AddComponentParameter(5, "ChildContent", (RenderFragment)(options =>
                    {
                        // The database options come from the last successful load, so after a
                        // failed load the list is empty.
                        foreach (var d in _databases)
                        {
                            options.OpenComponent<MudSelectItem<string>>(0);
                            options.AddComponentParameter(1, "Value", d.Name);
                            options.AddComponentParameter(2, "ChildContent", TextFragment(d.Name));
                            options.CloseComponent();
                        }
                    }));
                    field.CloseComponent();
                });

                // The confirm and cancel buttons start at 0 and 5 because each icon button takes
                // five sequence numbers.
                RenderGridItem(grid, 518, 1, "d-flex align-center", actions =>
                {
                    RenderIconButton(actions, 0, Icons.Material.Filled.Check, Color.Success, null, Click(DoCreateUserAsync));
                    // Cancel only hides the form; typed values stay in the fields until the form
                    // is reopened through a row's Users button or a user is created.
                    RenderIconButton(actions, 5, Icons.Material.Filled.Close, null, null, Click(() => { _showCreateUser = false; }));
                });
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the collections panel: a header with the database name and a close button, an input to
    /// add a collection, then a progress bar, an empty-state text or the list.
    /// </summary>
    private void RenderCollectionsPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(600);
        builder.AddComponentParameter(601, "Class", "pa-4 mt-4");
        builder.AddComponentParameter(602, "Elevation", 3);
        builder.AddComponentParameter(603, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(604);
            paper.AddComponentParameter(605, "Row", true);
            paper.AddComponentParameter(606, "AlignItems", AlignItems.Center);
            paper.AddComponentParameter(607, "Justify", Justify.SpaceBetween);
            paper.AddComponentParameter(608, "Class", "mb-3");
            paper.AddComponentParameter(609, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudText>(610);
                header.AddComponentParameter(611, "Typo", Typo.h6);
                header.AddComponentParameter(612, "ChildContent", (RenderFragment)(title =>
                {
                    title.AddContent(613, "Collections — ");
                    title.AddContent(614, _collectionsDb);
                }));
                header.CloseComponent();

                RenderIconButton(header, 615, Icons.Material.Filled.Close, null, Size.Small, Click(CloseCollections));
            }));
            paper.CloseComponent();

            paper.OpenComponent<MudStack>(620);
            paper.AddComponentParameter(621, "Row", true);
            paper.AddComponentParameter(622, "Spacing", 1);
            paper.AddComponentParameter(623, "AlignItems", AlignItems.Center);
            paper.AddComponentParameter(624, "Class", "mb-3");
            paper.AddComponentParameter(625, "Style", "max-width:420px;");
            paper.AddComponentParameter(626, "ChildContent", (RenderFragment)(add =>
            {
                add.OpenComponent<MudTextField<string>>(627);
                add.AddComponentParameter(628, "Label", "New collection");
                add.AddComponentParameter(629, "Variant", Variant.Outlined);
                add.AddAttribute(630, "Dense", "true");
                add.AddComponentParameter(631, "Class", "flex-grow-1");
                add.AddComponentParameter(632, "Value", _newCollectionName);
                add.AddComponentParameter(633, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _newCollectionName = v; }));
                add.CloseComponent();

                RenderIconButton(add, 634, Icons.Material.Filled.Add, Color.Primary, null, Click(DoCreateCollectionAsync));
            }));
            paper.CloseComponent();

            // While loading, the fragment returns after the progress bar so no stale list is drawn
            // under it.
            if (_collectionsLoading)
            {
                paper.OpenComponent<MudProgressLinear>(640);
                paper.AddComponentParameter(641, "Indeterminate", true);
                paper.CloseComponent();
                return;
            }

            // An empty list, whether from an empty database or a failed load, shows a short notice
            // instead of an empty list.
            if (!_collections.Any())
            {
                paper.OpenComponent<MudText>(642);
                paper.AddComponentParameter(643, "Color", Color.Secondary);
                paper.AddComponentParameter(644, "ChildContent", TextFragment("No collections in this database yet."));
                paper.CloseComponent();
                return;
            }

            paper.OpenComponent<MudList<string>>(645);
            paper.AddComponentParameter(646, "Dense", true);
            paper.AddComponentParameter(647, "ChildContent", (RenderFragment)(list =>
            {
                foreach (var col in _collections)
                {
                    list.OpenComponent<MudListItem<string>>(648);
                    list.AddComponentParameter(649, "Style", "max-width:420px;");
                    list.AddComponentParameter(650, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudStack>(651);
                        item.AddComponentParameter(652, "Row", true);
                        item.AddComponentParameter(653, "AlignItems", AlignItems.Center);
                        item.AddComponentParameter(654, "Justify", Justify.SpaceBetween);
                        item.AddComponentParameter(655, "ChildContent", (RenderFragment)(line =>
                        {
                            line.OpenComponent<MudText>(656);
                            line.AddComponentParameter(657, "ChildContent", TextFragment(col));
                            line.CloseComponent();

                            // Each delete button captures its own collection name and goes through
                            // the confirmation dialog.
                            RenderIconButton(line, 658, Icons.Material.Filled.Delete, Color.Error, Size.Small,
                                Click(() => ConfirmDropCollectionAsync(col)));
                        }));
                        item.CloseComponent();
                    }));
                    list.CloseComponent();
                }
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps an async handler in an event callback bound to this component, so Blazor re-renders it
    /// after the handler completes.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Func<Task> handler) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    /// <summary>
    /// Same as the async overload for synchronous handlers; the component still re-renders after
    /// the click.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action handler) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    /// <summary>
    /// Builds a fragment that writes the given text; a null text adds nothing.
    /// </summary>
    private static RenderFragment TextFragment(string? text) => b => b.AddContent(0, text);

    /// <summary>
    /// Draws a small chip with icon and text, using sequence numbers seq through seq+4, so callers
    /// must space chip starts at least five apart.
    /// </summary>
    private static void RenderChip(RenderTreeBuilder b, int seq, Color color, string icon, string text)
    {
        b.OpenComponent<MudChip<string>>(seq);
        b.AddComponentParameter(seq + 1, "Size", Size.Small);
        b.AddComponentParameter(seq + 2, "Color", color);
        b.AddComponentParameter(seq + 3, "Icon", icon);
        b.AddComponentParameter(seq + 4, "ChildContent", TextFragment(text));
        b.CloseComponent();
    }

    /// <summary>
    /// Draws an icon button with sequence numbers seq through seq+4; callers space consecutive
    /// buttons by at least five.
    /// </summary>
    private static void RenderIconButton(RenderTreeBuilder b, int seq, string icon, Color? color, Size? size,
        EventCallback<MouseEventArgs> onClick)
    {
        b.OpenComponent<MudIconButton>(seq);
        b.AddComponentParameter(seq + 1, "Icon", icon);
        // Color and size are set only when given, so a null leaves MudBlazor's defaults in place,
        // as the close buttons do.
        if (color.HasValue)
            b.AddComponentParameter(seq + 2, "Color", color.Value);
        if (size.HasValue)
            b.AddComponentParameter(seq + 3, "Size", size.Value);
        b.AddComponentParameter(seq + 4, "OnClick", onClick);
        b.CloseComponent();
    }

    /// <summary>
    /// Wraps content in a tooltip with sequence numbers seq through seq+2.
    /// </summary>
    private static void RenderTooltip(RenderTreeBuilder b, int seq, string text, RenderFragment content)
    {
        b.OpenComponent<MudTooltip>(seq);
        b.AddComponentParameter(seq + 1, "Text", text);
        b.AddComponentParameter(seq + 2, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// Header and body cells use fixed sequence numbers 0 and 1, so callers do not pass a start.
    /// </summary>
    private static void RenderHeaderCell(RenderTreeBuilder b, string title)
    {
        b.OpenComponent<MudTh>(0);
        b.AddComponentParameter(1, "ChildContent", TextFragment(title));
        b.CloseComponent();
    }

    /// <summary>
    /// Wraps any fragment in a table cell so row templates can build each column with one call.
    /// </summary>
    private static void RenderCell(RenderTreeBuilder b, RenderFragment content)
    {
        b.OpenComponent<MudTd>(0);
        b.AddComponentParameter(1, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// Draws a grid item of the given column width, using sequence numbers seq through seq+3; the
    /// CSS class is added only when one is passed.
    /// </summary>
    private static void RenderGridItem(RenderTreeBuilder b, int seq, int xs, string? cssClass, RenderFragment content)
    {
        b.OpenComponent<MudItem>(seq);
        b.AddComponentParameter(seq + 1, "xs", xs);
        if (cssClass != null)
            b.AddComponentParameter(seq + 2, "Class", cssClass);
        b.AddComponentParameter(seq + 3, "ChildContent", content);
        b.CloseComponent();
    }
}
