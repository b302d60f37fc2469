/*
 * Shows the SQL Server databases and logins for one chosen instance, with buttons that create,
 * drop, import/export and manage them, built with MudBlazor parts in a hand-written render tree.
 * On start it fetches the instances, picks the first running one (or else the first one) and calls
 * LoadAsync to fill the two lists, the connection flag and the server version. Each create or drop
 * that succeeds, and each transfer or login-create dialog that is not cancelled, calls LoadAsync
 * again so the tables show the new server state. LoadAsync stamps each run with a version number
 * so only the newest run writes state. Whether the connection is up and whether a load is running
 * decide if the page shows a warning, a progress bar or the two tables.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Services;

namespace SelneVex.Components.Databases;

public class MsSqlTab : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogSvc { get; set; } = default!;
    [Inject] private IDbInstanceService Instances { get; set; } = default!;
    [Inject] private IMsSqlService MsSql { get; set; } = default!;

    /// <summary>
    /// Filled once in OnInitializedAsync. Its count decides whether the instance selector is drawn
    /// (more than one) and which hint the disconnected alert shows (zero or not).
    /// </summary>
    private List<DbInstance> _instances = [];
    /// <summary>
    /// Null only when no instances exist. Most handlers then pass a null connection string to the
    /// service instead of building one.
    /// </summary>
    private DbInstance? _selectedInstance;
    private List<MsSqlDatabase> _databases = [];
    private List<MsSqlLogin> _logins = [];
    /// <summary>
    /// Starts true so the first render, which happens before loading finishes, shows the progress
    /// bar and not the disconnected alert, because _connOk is still false then.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Raised by each LoadAsync call. A call keeps its own number and drops its results if a newer
    /// call has started since.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Set true only by a LoadAsync call that succeeds, or by a test connection that succeeds; set
    /// false by a failed load or a failed test.
    /// </summary>
    private bool _connOk;
    private string _serverVersion = "";

    /// <summary>
    /// Id used for service calls and dialogs; when no instance is selected it falls back to the
    /// "mssql_default" literal.
    /// </summary>
    private string InstId => _selectedInstance?.Id ?? "mssql_default";

    /// <summary>
    /// Sequence numbers are fixed constants so Blazor's diff can match frames across renders. Each
    /// must stay unique and unchanged within its builder scope. The selector and toolbar always
    /// render; the alert and loading branches return early, so the tables and the logins section
    /// only render when connected and not loading.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With a single instance there is nothing to choose, so the selector is skipped and that
        // instance is used.
        if (_instances.Count > 1)
        {
            builder.OpenComponent<MudSelect<DbInstance>>(0);
            builder.AddAttribute(1, "Value", _selectedInstance);
            // Built with this component as receiver, so the component re-renders when
            // OnInstanceChangedAsync finishes and the new lists show.
            builder.AddAttribute(2, "ValueChanged", EventCallback.Factory.Create<DbInstance>(this, OnInstanceChangedAsync));
            builder.AddAttribute(3, "Label", "SQL Server Instance");
            builder.AddAttribute(4, "Variant", Variant.Outlined);
            builder.AddAttribute(5, "Dense", true);
            builder.AddAttribute(6, "Class", "mb-3");
            // Gives the text shown for the selected value; a null value shows as an empty string.
            builder.AddAttribute(7, "ToStringFunc", new Func<DbInstance?, string?>(i => i?.DisplayName ?? ""));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(items =>
            {
                // The same sequence numbers 9 to 23 repeat for each instance, which Blazor allows
                // inside a loop. With no keys set, items are matched by position.
                foreach (var inst in _instances)
                {
                    items.OpenComponent<MudSelectItem<DbInstance>>(9);
                    items.AddAttribute(10, "Value", inst);
                    items.AddAttribute(11, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudStack>(12);
                        item.AddAttribute(13, "Row", true);
                        item.AddAttribute(14, "AlignItems", (AlignItems?)AlignItems.Center);
                        item.AddAttribute(15, "Spacing", 1);
                        item.AddAttribute(16, "ChildContent", (RenderFragment)(stack =>
                        {
                            stack.OpenComponent<MudIcon>(17);
                            stack.AddAttribute(18, "Icon", Icons.Material.Filled.Circle);
                            // Green dot for a running instance, red for any other.
                            stack.AddAttribute(19, "Color", inst.IsRunning ? Color.Success : Color.Error);
                            stack.AddAttribute(20, "Style", "font-size:10px;");
                            stack.CloseComponent();
                            stack.AddMarkupContent(21, " ");
                            stack.OpenElement(22, "span");
                            stack.AddContent(23, inst.DisplayName);
                            stack.CloseElement();
                        }));
                        item.CloseComponent();
                    }));
                    items.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudStack>(24);
        builder.AddAttribute(25, "Row", true);
        builder.AddAttribute(26, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddAttribute(27, "Class", "mb-3");
        builder.AddAttribute(28, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudStack>(30);
            toolbar.AddAttribute(31, "Row", true);
            toolbar.AddAttribute(32, "AlignItems", (AlignItems?)AlignItems.Center);
            toolbar.AddAttribute(33, "Spacing", 2);
            toolbar.AddAttribute(34, "ChildContent", (RenderFragment)(status =>
            {
                status.OpenComponent<MudText>(35);
                status.AddAttribute(36, "Typo", Typo.h6);
                status.AddAttribute(37, "ChildContent", (RenderFragment)(t => t.AddContent(38, "MSSQL Databases")));
                status.CloseComponent();

                // Shows the outcome of the last load or test connection, not a live check.
                if (_connOk)
                {
                    status.OpenComponent<MudChip<string>>(39);
                    status.AddAttribute(40, "Size", (Size?)Size.Small);
                    status.AddAttribute(41, "Color", (Color?)Color.Success);
                    status.AddAttribute(42, "Icon", Icons.Material.Filled.CheckCircle);
                    status.AddAttribute(43, "ChildContent", (RenderFragment)(t => t.AddContent(44, "Connected")));
                    status.CloseComponent();
                }
                else
                {
                    status.OpenComponent<MudChip<string>>(45);
                    status.AddAttribute(46, "Size", (Size?)Size.Small);
                    status.AddAttribute(47, "Color", (Color?)Color.Error);
                    status.AddAttribute(48, "Icon", Icons.Material.Filled.Error);
                    status.AddAttribute(49, "ChildContent", (RenderFragment)(t => t.AddContent(50, "Disconnected")));
                    status.CloseComponent();
                }

                // Hidden while the version is empty, which holds before the first load and after
                // any failed load.
                if (!string.IsNullOrEmpty(_serverVersion))
                {
                    status.OpenComponent<MudChip<string>>(51);
                    status.AddAttribute(52, "Size", (Size?)Size.Small);
                    status.AddAttribute(53, "Color", (Color?)Color.Info);
                    status.AddAttribute(54, "Icon", Icons.Material.Filled.Storage);
                    status.AddAttribute(55, "ChildContent", (RenderFragment)(t => t.AddContent(56, _serverVersion)));
                    status.CloseComponent();
                }
            }));
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudStack>(58);
            toolbar.AddAttribute(59, "Row", true);
            toolbar.AddAttribute(60, "Spacing", 2);
            toolbar.AddAttribute(61, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<MudButton>(62);
                buttons.AddAttribute(63, "Variant", Variant.Outlined);
                buttons.AddAttribute(64, "StartIcon", Icons.Material.Filled.NetworkCheck);
                buttons.AddAttribute(65, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestConnAsync));
                buttons.AddAttribute(66, "Size", Size.Small);
                buttons.AddAttribute(67, "ChildContent", (RenderFragment)(t => t.AddContent(68, "Test Connection")));
                buttons.CloseComponent();

                buttons.OpenComponent<MudButton>(70);
                buttons.AddAttribute(71, "Variant", Variant.Filled);
                buttons.AddAttribute(72, "Color", Color.Primary);
                buttons.AddAttribute(73, "StartIcon", Icons.Material.Filled.Add);
                buttons.AddAttribute(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateDbAsync));
                // Creating a database needs a working connection, so the button is disabled while
                // _connOk is false.
                buttons.AddAttribute(75, "Disabled", !_connOk);
                buttons.AddAttribute(76, "ChildContent", (RenderFragment)(t => t.AddContent(77, "New Database")));
                buttons.CloseComponent();
            }));
            toolbar.CloseComponent();
        }));
        builder.CloseComponent();

        // Disconnected and no load running: show the warning and stop, so stale lists are never
        // drawn.
        if (!_connOk && !_loading)
        {
            builder.OpenComponent<MudAlert>(78);
            builder.AddAttribute(79, "Severity", Severity.Warning);
            builder.AddAttribute(80, "Class", "mb-3");
            builder.AddAttribute(81, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<MudText>(82);
                alert.AddAttribute(83, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(84, "<strong>Cannot connect to SQL Server.</strong>")));
                alert.CloseComponent();

                // No instances at all gets its own hint; otherwise the alert names the selected
                // instance, or "none".
                if (_instances.Count == 0)
                {
                    alert.OpenComponent<MudText>(85);
                    alert.AddAttribute(86, "Typo", Typo.caption);
                    alert.AddAttribute(87, "ChildContent", (RenderFragment)(t => t.AddContent(88, "No SQL Server instances detected on this server.")));
                    alert.CloseComponent();
                }
                else
                {
                    alert.OpenComponent<MudText>(89);
                    alert.AddAttribute(90, "Typo", Typo.caption);
                    alert.AddAttribute(91, "ChildContent", (RenderFragment)(t =>
                    {
                        t.AddContent(92, "Selected: ");
                        t.AddContent(93, _selectedInstance?.DisplayName ?? "none");
                    }));
                    alert.CloseComponent();
                }
            }));
            builder.CloseComponent();
            return;
        }

        // A load is running, which covers both the first load and a reload while connected: show
        // only an indeterminate bar.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(94);
            builder.AddAttribute(95, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        // LoadAsync assigns new lists instead of changing the old ones, and the next render hands
        // the new reference to the table.
        builder.OpenComponent<MudTable<MsSqlDatabase>>(96);
        builder.AddAttribute(97, "Items", _databases);
        builder.AddAttribute(98, "Hover", true);
        builder.AddAttribute(99, "Dense", true);
        builder.AddAttribute(100, "HeaderContent", (RenderFragment)(header =>
        {
            // Each AddHeaderCell uses three sequence numbers (n, n+1, n+2), so the starts step by
            // 3: 101, 104, 107, 110, leaving 113 as the next free number.
            AddHeaderCell(header, 101, "Database");
            AddHeaderCell(header, 104, "Size (MB)");
            AddHeaderCell(header, 107, "State");
            AddHeaderCell(header, 110, "Actions");
        }));
        // The template makes one fragment per row. The db captured by each lambda ties that row's
        // buttons to that database's name.
        builder.AddAttribute(113, "RowTemplate", (RenderFragment<MsSqlDatabase>)(db => row =>
        {
            row.OpenComponent<MudTd>(114);
            row.AddAttribute(115, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(116, "b");
                cell.AddContent(117, db.Name);
                cell.CloseElement();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(119);
            // Size is shown with two decimals, so 12.5 shows as "12.50".
            row.AddAttribute(120, "ChildContent", (RenderFragment)(cell => cell.AddContent(121, db.SizeMb.ToString("F2"))));
            row.CloseComponent();

            row.OpenComponent<MudTd>(123);
            row.AddAttribute(124, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudChip<string>>(125);
                cell.AddAttribute(126, "Size", (Size?)Size.Small);
                // Only the exact, case-sensitive state "ONLINE" gets a green chip; any other state
                // gets a warning color.
                cell.AddAttribute(127, "Color", (Color?)(db.State == "ONLINE" ? Color.Success : Color.Warning));
                cell.AddAttribute(128, "ChildContent", (RenderFragment)(t => t.AddContent(129, db.State)));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(131);
            row.AddAttribute(132, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudButton>(133);
                cell.AddAttribute(134, "Size", Size.Small);
                cell.AddAttribute(135, "Variant", Variant.Outlined);
                // Opens the per-database login dialog for this row's database.
                cell.AddAttribute(136, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenUserDialogAsync(db.Name)));
                cell.AddAttribute(137, "ChildContent", (RenderFragment)(t => t.AddContent(138, "Logins")));
                cell.CloseComponent();
                cell.AddMarkupContent(139, " ");

                cell.OpenComponent<MudTooltip>(140);
                cell.AddAttribute(141, "Text", "Open in DB Editor");
                cell.AddAttribute(142, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudIconButton>(143);
                    tip.AddAttribute(144, "Icon", Icons.Material.Filled.OpenInNew);
                    tip.AddAttribute(145, "Color", Color.Primary);
                    tip.AddAttribute(146, "Size", Size.Small);
                    // Navigates away to the editor page; no dialog is involved.
                    tip.AddAttribute(147, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditor(db.Name)));
                    tip.CloseComponent();
                }));
                cell.CloseComponent();
                cell.AddMarkupContent(148, " ");

                cell.OpenComponent<MudTooltip>(149);
                cell.AddAttribute(150, "Text", "Import / Export");
                cell.AddAttribute(151, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudIconButton>(152);
                    tip.AddAttribute(153, "Icon", Icons.Material.Filled.ImportExport);
                    tip.AddAttribute(154, "Color", Color.Info);
                    tip.AddAttribute(155, "Size", Size.Small);
                    tip.AddAttribute(156, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTransferAsync(db.Name)));
                    tip.CloseComponent();
                }));
                cell.CloseComponent();
                cell.AddMarkupContent(157, " ");

                cell.OpenComponent<MudIconButton>(158);
                cell.AddAttribute(159, "Icon", Icons.Material.Filled.Delete);
                cell.AddAttribute(160, "Color", Color.Error);
                cell.AddAttribute(161, "Size", Size.Small);
                // Asks for confirmation before dropping this row's database.
                cell.AddAttribute(162, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDropAsync(db.Name)));
                cell.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(163);
        builder.AddAttribute(164, "Class", "my-4");
        builder.CloseComponent();

        builder.OpenComponent<MudText>(165);
        builder.AddAttribute(166, "Typo", Typo.h6);
        builder.AddAttribute(167, "Class", "mb-2");
        builder.AddAttribute(168, "ChildContent", (RenderFragment)(t => t.AddContent(169, "SQL Server Logins")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(171);
        builder.AddAttribute(172, "Variant", Variant.Filled);
        builder.AddAttribute(173, "Color", Color.Primary);
        builder.AddAttribute(174, "StartIcon", Icons.Material.Filled.PersonAdd);
        builder.AddAttribute(175, "Size", Size.Small);
        builder.AddAttribute(176, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateLoginAsync));
        builder.AddAttribute(177, "Class", "mb-2");
        builder.AddAttribute(178, "ChildContent", (RenderFragment)(t => t.AddContent(179, "New Login")));
        builder.CloseComponent();

        // Same layout as the database table: header cells start at 186, 189 and 192, and 195
        // follows the last three-number block.
        builder.OpenComponent<MudTable<MsSqlLogin>>(181);
        builder.AddAttribute(182, "Items", _logins);
        builder.AddAttribute(183, "Hover", true);
        builder.AddAttribute(184, "Dense", true);
        builder.AddAttribute(185, "HeaderContent", (RenderFragment)(header =>
        {
            AddHeaderCell(header, 186, "Login");
            AddHeaderCell(header, 189, "Type");
            AddHeaderCell(header, 192, "Actions");
        }));
        builder.AddAttribute(195, "RowTemplate", (RenderFragment<MsSqlLogin>)(l => row =>
        {
            row.OpenComponent<MudTd>(196);
            row.AddAttribute(197, "ChildContent", (RenderFragment)(cell => cell.AddContent(198, l.Name)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(200);
            row.AddAttribute(201, "ChildContent", (RenderFragment)(cell => cell.AddContent(202, l.Type)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(204);
            row.AddAttribute(205, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudIconButton>(206);
                cell.AddAttribute(207, "Icon", Icons.Material.Filled.Delete);
                cell.AddAttribute(208, "Color", Color.Error);
                cell.AddAttribute(209, "Size", Size.Small);
                // Asks for confirmation before dropping this row's login.
                cell.AddAttribute(210, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDropLoginAsync(l.Name)));
                cell.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence and sequence+1 in the caller's builder, and sequence+2 inside the child
    /// fragment. Callers must leave a gap of three between calls.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenComponent<MudTh>(sequence);
        builder.AddAttribute(sequence + 1, "ChildContent", (RenderFragment)(t => t.AddContent(sequence + 2, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Blazor renders once while this awaits, which is when the progress bar shows. The selected
    /// instance is null only if the instance list is empty.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _instances = await Instances.GetMsSqlInstancesAsync();
        _selectedInstance = _instances.FirstOrDefault(i => i.IsRunning) ?? _instances.FirstOrDefault();
        await LoadAsync();
    }

    /// <summary>
    /// Replaces the selection and reloads. The version check in LoadAsync drops the results of any
    /// load still running for the earlier instance.
    /// </summary>
    private async Task OnInstanceChangedAsync(DbInstance inst)
    {
        _selectedInstance = inst;
        await LoadAsync();
    }

    /// <summary>
    /// Reads the id and connection string before the first await, so the whole run uses the
    /// instance that was selected when it started. The three service calls run one after another,
    /// and any exception marks the connection as down and clears the lists.
    /// </summary>
    private async Task LoadAsync()
    {
        // For example, load 1 for instance A is still waiting when the user picks B and load 2
        // starts. When load 1 returns, 1 != 2, so it writes nothing and does not clear _loading,
        // leaving that to load 2.
        var version = ++_loadVersion;
        _loading = true;
        var instId = InstId;
        // Null when no instance is selected; the fallback id is still passed as instId.
        var cs = _selectedInstance is not null ? Instances.BuildConnectionString(_selectedInstance.Id) : null;
        try
        {
            var databases = await MsSql.GetDatabasesAsync(instId, cs);
            var logins = await MsSql.GetLoginsAsync(instId, cs);
            var serverVersion = await MsSql.GetServerVersionAsync(cs);
            // A newer load has started, so these results belong to an earlier selection and are
            // dropped.
            if (version != _loadVersion) return;
            _databases = databases;
            _logins = logins;
            _serverVersion = serverVersion;
            // Set only after all three calls succeed, so a failure partway through never shows a
            // half-filled page as connected.
            _connOk = true;
        }
        catch
        {
            // A stale failure must not wipe the lists of a newer load.
            if (version != _loadVersion) return;
            _connOk = false;
            _databases = [];
            _logins = [];
            _serverVersion = "";
        }
        finally { if (version == _loadVersion) _loading = false; }
    }

    private async Task TestConnAsync()
    {
        // Builds the connection string the same way LoadAsync does. Unlike LoadAsync, this test
        // neither bumps the version nor sets _loading.
        var cs = _selectedInstance is not null ? Instances.BuildConnectionString(_selectedInstance.Id) : null;
        var ok = await MsSql.TestConnectionAsync(cs);
        // A successful test after a failed state reloads the lists before the tables show. A
        // failed test hides the tables on the next render, but the old _databases and _logins
        // are kept.
        var wasOk = _connOk;
        _connOk = ok;
        Snackbar.Add(ok ? "MSSQL connection OK." : "MSSQL connection FAILED.", ok ? Severity.Success : Severity.Error);
        if (ok && !wasOk) { await LoadAsync(); }
    }

    /// <summary>
    /// Passes the engine name, instance id and database to the transfer dialog. The lists are
    /// reloaded only when the dialog closes without being cancelled.
    /// </summary>
    private async Task OpenTransferAsync(string dbName)
    {
        var p = new DialogParameters<DbTransferDialog>
        {
            { x => x.Engine,     "MsSql" },
            { x => x.InstanceId, InstId },
            { x => x.DbName,     dbName },
        };
        var dialog = await DialogSvc.ShowAsync<DbTransferDialog>($"Import / Export — {dbName}", p,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        var result = await dialog.Result;
        if (!result.Canceled) { await LoadAsync(); }
    }

    /// <summary>
    /// Both values are escaped with Uri.EscapeDataString, so a name like "a&amp;b" becomes "a%26b"
    /// and cannot split the query string. The instance fallback matches InstId.
    /// </summary>
    private void OpenEditor(string dbName)
    {
        var instId = _selectedInstance?.Id ?? "mssql_default";
        Nav.NavigateTo($"/databases/editor?instance={Uri.EscapeDataString(instId)}&db={Uri.EscapeDataString(dbName)}");
    }

    /// <summary>
    /// The dialog is told this is not MySQL, and its result data becomes the new database name;
    /// null data gives an empty name. A service error shows its message in a snackbar and skips the
    /// reload.
    /// </summary>
    private async Task OpenCreateDbAsync()
    {
        var dialog = await DialogSvc.ShowAsync<CreateDbDialog>("Create SQL Database",
            new DialogParameters<CreateDbDialog> { { x => x.IsMySQL, false } });
        var result = await dialog.Result;
        if (!result.Canceled)
        {
            var name = result.Data?.ToString() ?? "";
            var cs = _selectedInstance is not null ? Instances.BuildConnectionString(_selectedInstance.Id) : null;
            try
            {
                await MsSql.CreateDatabaseAsync(InstId, name, cs);
                Snackbar.Add($"Database '{name}' created.", Severity.Success);
                await LoadAsync();
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }
    }

    /// <summary>
    /// Unlike the other handlers, the connection string is built from InstId, so one is requested
    /// even when no instance is selected and the fallback id is used.
    /// </summary>
    private async Task OpenCreateLoginAsync()
    {
        var p = new DialogParameters<ManageUsersDialog>
        {
            { x => x.Engine, ManageUsersDialog.DbEngine.MsSQL },
            { x => x.CreateMode, true },
            { x => x.InstanceId, InstId },
            { x => x.ConnectionString, Instances.BuildConnectionString(InstId) },
        };
        var dialog = await DialogSvc.ShowAsync<ManageUsersDialog>("Create SQL Login", p);
        var result = await dialog.Result;
        if (!result.Canceled) { await LoadAsync(); }
    }

    /// <summary>
    /// Hands the dialog the login names from the last load as the choices. The dialog result is not
    /// read and nothing is reloaded afterwards.
    /// </summary>
    private async Task OpenUserDialogAsync(string dbName)
    {
        var p = new DialogParameters<ManageUsersDialog>
        {
            { x => x.Engine, ManageUsersDialog.DbEngine.MsSQL },
            { x => x.CreateMode, false },
            { x => x.DatabaseName, dbName },
            { x => x.InstanceId, InstId },
            { x => x.ConnectionString, Instances.BuildConnectionString(InstId) },
            { x => x.AvailableUsers, _logins.Select(l => l.Name).ToList() },
        };
        await DialogSvc.ShowAsync<ManageUsersDialog>($"Manage Logins — {dbName}", p);
    }

    /// <summary>
    /// The database is dropped only when the message box result is not cancelled. A failure shows
    /// the error and leaves the lists as they were.
    /// </summary>
    private async Task ConfirmDropAsync(string name)
    {
        var dialog = await DialogSvc.ShowAsync<MudMessageBox>("Confirm Drop", new DialogParameters<MudMessageBox>
        {
            { x => x.Message, $"Drop database '{name}'? All data will be permanently deleted." },
            { x => x.YesText, "Drop" }, { x => x.CancelText, "Cancel" },
        });
        var result = await dialog.Result;
        if (!result.Canceled)
        {
            var cs = _selectedInstance is not null ? Instances.BuildConnectionString(_selectedInstance.Id) : null;
            try
            {
                await MsSql.DropDatabaseAsync(InstId, name, cs);
                Snackbar.Add($"Database '{name}' dropped.", Severity.Success);
                await LoadAsync();
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }
    }

    /// <summary>
    /// Same confirm-then-drop steps as ConfirmDropAsync, for a server login. It reloads only after
    /// the drop succeeds.
    /// </summary>
    private async Task ConfirmDropLoginAsync(string name)
    {
        var dialog = await DialogSvc.ShowAsync<MudMessageBox>("Confirm Drop Login", new DialogParameters<MudMessageBox>
        {
            { x => x.Message, $"Drop login '{name}'?" },
            { x => x.YesText, "Drop" }, { x => x.CancelText, "Cancel" },
        });
        var result = await dialog.Result;
        if (!result.Canceled)
        {
            var cs = _selectedInstance is not null ? Instances.BuildConnectionString(_selectedInstance.Id) : null;
            try
            {
                await MsSql.DropLoginAsync(InstId, name, cs);
                Snackbar.Add("Login dropped.", Severity.Success);
                await LoadAsync();
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }
    }
}
