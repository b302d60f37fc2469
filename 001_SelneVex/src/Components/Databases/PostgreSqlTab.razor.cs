/*
 * A hand-built Blazor component lists the databases and roles of one PostgreSQL instance and
 * offers create, drop, access, import/export and editor actions for them. On start it fetches the
 * PostgreSQL instances, picks one, and calls LoadAsync, which asks IPostgreSQLService for
 * databases, users and server version using a connection string built from the chosen instance id.
 * BuildRenderTree then shows the instance picker (only when several instances exist) and a
 * toolbar, followed by a warning, a progress bar or the two tables, depending on _connOk and
 * _loading. Each dialog or drop that can change data ends in LoadAsync, and a version counter lets
 * only the newest load write the shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Services;

namespace SelneVex.Components.Databases
{
    /// <summary>
    /// The markup is emitted in code, so every sequence number is a fixed constant per call site,
    /// which lets Blazor's diff match frames between renders; helpers that are called from several
    /// places wrap their output in OpenRegion so their numbers start again at 0 without clashing
    /// with the caller's.
    /// </summary>
    public class PostgreSqlTab : ComponentBase
    {
        // ── Injected services ─────────────────────────────────────────────────────
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private IDialogService DialogSvc { get; set; } = default!;
        /// <summary>
        /// Instances supplies the instance list and turns an instance id into a connection string;
        /// PgSql runs every query and change against the server.
        /// </summary>
        [Inject] private IDbInstanceService Instances { get; set; } = default!;
        [Inject] private IPostgreSqlService PgSql { get; set; } = default!;

        // ── State ─────────────────────────────────────────────────────────────────
        private List<DbInstance> _instances = new();
        private List<PostgreSqlDatabase> _databases = new();
        private List<PostgreSqlUser> _users = new();
        /// <summary>
        /// Starts true so the first render, which happens before OnInitializedAsync completes,
        /// shows the progress bar rather than the "cannot connect" alert.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Raised by every LoadAsync call; a load whose captured number no longer matches has been
        /// overtaken and must not touch state.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// Set by LoadAsync and TestConnAsync; when false it disables New Database and, once
        /// loading ends, replaces the tables with the warning alert.
        /// </summary>
        private bool _connOk = false;
        /// <summary>
        /// Empty means no successful load yet or the last load failed, and the version chip is then
        /// hidden.
        /// </summary>
        private string _serverVersion = "";

        // ── Instance selector ─────────────────────────────────────────────────────
        private DbInstance? _selectedInstance;
        /// <summary>
        /// Recomputed on each read, so it always follows the current selection; null when no
        /// instance is selected.
        /// </summary>
        private string? SelectedCs => _selectedInstance is null ? null : Instances.BuildConnectionString(_selectedInstance.Id);

        // ── Icons ─────────────────────────────────────────────────────────────────
        private const string IconCircle = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2z\"/>";
        private const string IconCheckCircle = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
        private const string IconError = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>";
        private const string IconStorage = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>";
        private const string IconNetworkCheck = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.9 5c-.17 0-.32.09-.41.23l-.07.15-5.18 11.65c-.16.29-.26.61-.26.96 0 1.11.9 2.01 2.01 2.01.96 0 1.77-.68 1.96-1.59l.01-.03L16.4 5.5c0-.28-.22-.5-.5-.5zM1 9l2 2c2.88-2.88 6.79-4.08 10.53-3.62l1.19-2.68C9.89 3.84 4.74 5.27 1 9zm20 2l2-2c-1.64-1.64-3.55-2.82-5.59-3.57l-.53 2.82c1.5.62 2.9 1.53 4.12 2.75zm-4 4l2-2c-.8-.8-1.7-1.42-2.66-1.89l-.55 2.92c.42.27.83.59 1.21.97zM5 13l2 2c1.13-1.13 2.56-1.79 4.03-2l1.28-2.88c-2.63-.08-5.3.87-7.31 2.88z\"/>";
        private const string IconAdd = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
        private const string IconOpenInNew = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z\"/>";
        private const string IconImportExport = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 3L5 6.99h3V14h2V6.99h3L9 3zm7 14.01V10h-2v7.01h-3L15 21l4-3.99h-3z\"/>";
        private const string IconDelete = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";
        private const string IconPersonAdd = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm-9-2V7H4v3H1v2h3v3h2v-3h3v-2H6zm9 4c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>";
        private const string IconUnchecked = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>";

        // ── Render ────────────────────────────────────────────────────────────────
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // With zero or one instance no picker is shown, so the instance chosen in
            // OnInitializedAsync stays fixed.
            if (_instances.Count > 1)
            {
                builder.OpenComponent<MudSelect<DbInstance>>(0);
                builder.AddComponentParameter(1, "Value", _selectedInstance);
                // Picking another instance goes through OnInstanceChangedAsync, which stores it
                // and reloads everything.
                builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<DbInstance>(this, OnInstanceChangedAsync));
                builder.AddComponentParameter(3, "Label", "PostgreSQL Instance");
                builder.AddComponentParameter(4, "Variant", Variant.Outlined);
                builder.AddComponentParameter(5, "Dense", true);
                builder.AddComponentParameter(6, "Class", "mb-3");
                // Shows the selected instance's display name in the closed picker, or an empty
                // string when nothing is selected.
                builder.AddComponentParameter(7, "ToStringFunc", new Func<DbInstance, string>(i => i?.DisplayName ?? ""));
                builder.AddComponentParameter(8, "ChildContent", (RenderFragment)RenderInstanceItems);
                builder.CloseComponent();
            }

            // The toolbar is rendered before any early return, so Test Connection stays reachable
            // while disconnected.
            builder.OpenComponent<MudStack>(10);
            builder.AddComponentParameter(11, "Row", true);
            builder.AddComponentParameter(12, "AlignItems", AlignItems.Center);
            builder.AddComponentParameter(13, "Class", "mb-3");
            builder.AddComponentParameter(14, "Justify", Justify.SpaceBetween);
            builder.AddComponentParameter(15, "ChildContent", (RenderFragment)RenderToolbar);
            builder.CloseComponent();

            // Order matters: a failed, finished load shows the alert and stops, so the tables and
            // New User are only ever drawn when the last load or test succeeded and no load is
            // running.
            if (!_connOk && !_loading)
            {
                builder.OpenComponent<MudAlert>(20);
                builder.AddComponentParameter(21, "Severity", Severity.Warning);
                builder.AddComponentParameter(22, "Class", "mb-3");
                builder.AddComponentParameter(23, "ChildContent", (RenderFragment)RenderConnectionHint);
                builder.CloseComponent();
                return;
            }

            // Covers every load, including reloads while connected, so the tables disappear
            // briefly after each create or drop.
            if (_loading)
            {
                builder.OpenComponent<MudProgressLinear>(30);
                builder.AddComponentParameter(31, "Indeterminate", true);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<MudTable<PostgreSqlDatabase>>(40);
            builder.AddComponentParameter(41, "Items", _databases);
            builder.AddComponentParameter(42, "Hover", true);
            builder.AddComponentParameter(43, "Dense", true);
            // The five titles line up with the five MudTd cells written by DatabaseRow; adding a
            // column means changing both.
            builder.AddComponentParameter(44, "HeaderContent", HeaderRow("Database", "Size (MB)", "Owner", "Encoding", "Actions"));
            builder.AddComponentParameter(45, "RowTemplate", (RenderFragment<PostgreSqlDatabase>)DatabaseRow);
            builder.CloseComponent();

            builder.OpenComponent<MudDivider>(50);
            builder.AddComponentParameter(51, "Class", "my-4");
            builder.CloseComponent();

            builder.OpenComponent<MudText>(52);
            builder.AddComponentParameter(53, "Typo", Typo.h6);
            builder.AddComponentParameter(54, "Class", "mb-2");
            builder.AddComponentParameter(55, "ChildContent", TextFragment("PostgreSQL Users"));
            builder.CloseComponent();

            // This button needs no Disabled flag because it is only reached when connected.
            builder.OpenComponent<MudButton>(56);
            builder.AddComponentParameter(57, "Variant", Variant.Filled);
            builder.AddComponentParameter(58, "Color", Color.Primary);
            builder.AddComponentParameter(59, "StartIcon", IconPersonAdd);
            builder.AddComponentParameter(60, "Size", Size.Small);
            builder.AddComponentParameter(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateUserAsync));
            builder.AddComponentParameter(62, "Class", "mb-2");
            builder.AddComponentParameter(63, "ChildContent", TextFragment("New User"));
            builder.CloseComponent();

            builder.OpenComponent<MudTable<PostgreSqlUser>>(70);
            builder.AddComponentParameter(71, "Items", _users);
            builder.AddComponentParameter(72, "Hover", true);
            builder.AddComponentParameter(73, "Dense", true);
            // Four titles for the four cells of UserRow.
            builder.AddComponentParameter(74, "HeaderContent", HeaderRow("Username", "Superuser", "Can Create DB", "Actions"));
            builder.AddComponentParameter(75, "RowTemplate", (RenderFragment<PostgreSqlUser>)UserRow);
            builder.CloseComponent();
        }

        /// <summary>
        /// One MudSelectItem per instance, each showing a small dot coloured as success when the
        /// instance is running and default otherwise, followed by its display name.
        /// </summary>
        private void RenderInstanceItems(RenderTreeBuilder b)
        {
            foreach (var inst in _instances)
            {
                b.OpenComponent<MudSelectItem<DbInstance>>(0);
                b.AddComponentParameter(1, "Value", inst);
                // The lambda captures this iteration's inst, so each item renders its own
                // instance.
                b.AddComponentParameter(2, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudStack>(0);
                    row.AddComponentParameter(1, "Row", true);
                    row.AddComponentParameter(2, "AlignItems", AlignItems.Center);
                    row.AddComponentParameter(3, "Spacing", 1);
                    row.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenComponent<MudIcon>(0);
                        content.AddComponentParameter(1, "Icon", IconCircle);
                        content.AddComponentParameter(2, "Color", inst.IsRunning ? Color.Success : Color.Default);
                        content.AddComponentParameter(3, "Style", "font-size:10px;");
                        content.CloseComponent();
                        content.OpenElement(4, "span");
                        content.AddContent(5, inst.DisplayName);
                        content.CloseElement();
                    }));
                    row.CloseComponent();
                }));
                b.CloseComponent();
            }
        }

        /// <summary>
        /// Left stack holds the title and status chips, right stack the buttons; the parent's
        /// SpaceBetween pushes them to opposite ends.
        /// </summary>
        private void RenderToolbar(RenderTreeBuilder b)
        {
            b.OpenComponent<MudStack>(0);
            b.AddComponentParameter(1, "Row", true);
            b.AddComponentParameter(2, "AlignItems", AlignItems.Center);
            b.AddComponentParameter(3, "Spacing", 2);
            b.AddComponentParameter(4, "ChildContent", (RenderFragment)RenderStatusChips);
            b.CloseComponent();

            b.OpenComponent<MudStack>(5);
            b.AddComponentParameter(6, "Row", true);
            b.AddComponentParameter(7, "Spacing", 2);
            b.AddComponentParameter(8, "ChildContent", (RenderFragment)RenderToolbarButtons);
            b.CloseComponent();
        }

        private void RenderStatusChips(RenderTreeBuilder b)
        {
            b.OpenComponent<MudText>(0);
            b.AddComponentParameter(1, "Typo", Typo.h6);
            b.AddComponentParameter(2, "ChildContent", TextFragment("PostgreSQL Databases"));
            b.CloseComponent();

            // Connected and Disconnected use distinct sequence numbers 3 and 4, so a change of
            // state replaces the chip rather than updating it in place.
            if (_connOk)
                AddChip(b, 3, Color.Success, IconCheckCircle, "Connected");
            else
                AddChip(b, 4, Color.Error, IconError, "Disconnected");

            // The version chip only appears after a successful LoadAsync, since a failed load
            // clears _serverVersion.
            if (!string.IsNullOrEmpty(_serverVersion))
                AddChip(b, 5, Color.Info, IconStorage, _serverVersion);
        }

        private void RenderToolbarButtons(RenderTreeBuilder b)
        {
            b.OpenComponent<MudButton>(0);
            b.AddComponentParameter(1, "Variant", Variant.Outlined);
            b.AddComponentParameter(2, "StartIcon", IconNetworkCheck);
            b.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestConnAsync));
            b.AddComponentParameter(4, "Size", Size.Small);
            b.AddComponentParameter(5, "ChildContent", TextFragment("Test Connection"));
            b.CloseComponent();

            b.OpenComponent<MudButton>(6);
            b.AddComponentParameter(7, "Variant", Variant.Filled);
            b.AddComponentParameter(8, "Color", Color.Primary);
            b.AddComponentParameter(9, "StartIcon", IconAdd);
            b.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateDbAsync));
            // Disabled while disconnected, because creating a database needs a working connection.
            b.AddComponentParameter(11, "Disabled", !_connOk);
            b.AddComponentParameter(12, "ChildContent", TextFragment("New Database"));
            b.CloseComponent();
        }

        /// <summary>
        /// With no configured instance the text points to adding one; with at least one it points
        /// to checking credentials.
        /// </summary>
        private void RenderConnectionHint(RenderTreeBuilder b)
        {
            b.AddMarkupContent(0, "<b>Cannot connect to PostgreSQL.</b>");
            if (_instances.Count == 0)
                b.AddMarkupContent(1, "<span>No PostgreSQL instance configured. Add one via <b>Server &gt; DB Connections</b> in the sidebar.</span>");
            else
                b.AddMarkupContent(2, "<span>Check credentials via <b>Server &gt; DB Connections</b> in the sidebar.</span>");
        }

        /// <summary>
        /// MudTable calls this once per item of _databases to build that row's cells.
        /// </summary>
        private RenderFragment DatabaseRow(PostgreSqlDatabase db) => b =>
        {
            b.OpenComponent<MudTd>(0);
            b.AddComponentParameter(1, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(0, "b");
                cell.AddContent(1, db.Name);
                cell.CloseElement();
            }));
            b.CloseComponent();

            b.OpenComponent<MudTd>(2);
            // Two decimals, e.g. a size of 12.5 shows as "12.50" (separator follows the current
            // culture).
            b.AddComponentParameter(3, "ChildContent", TextFragment(db.SizeMb.ToString("F2")));
            b.CloseComponent();

            b.OpenComponent<MudTd>(4);
            b.AddComponentParameter(5, "ChildContent", TextFragment(db.Owner));
            b.CloseComponent();

            b.OpenComponent<MudTd>(6);
            b.AddComponentParameter(7, "ChildContent", TextFragment(db.Encoding));
            b.CloseComponent();

            b.OpenComponent<MudTd>(8);
            b.AddComponentParameter(9, "ChildContent", (RenderFragment)(cell => RenderDatabaseActions(cell, db)));
            b.CloseComponent();
        };

        private void RenderDatabaseActions(RenderTreeBuilder b, PostgreSqlDatabase db)
        {
            b.OpenComponent<MudButton>(0);
            b.AddComponentParameter(1, "Size", Size.Small);
            b.AddComponentParameter(2, "Variant", Variant.Outlined);
            // Each action closes over db.Name; wrapping it in Func<Task> makes the factory pick
            // the async overload so the handler's task is awaited.
            b.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => OpenUsersDialogAsync(db.Name))));
            b.AddComponentParameter(4, "ChildContent", TextFragment("Users"));
            b.CloseComponent();

            b.OpenComponent<MudTooltip>(5);
            b.AddComponentParameter(6, "Text", "Open in DB Editor");
            b.AddComponentParameter(7, "ChildContent", (RenderFragment)(tip =>
                AddIconButton(tip, 0, IconOpenInNew, Color.Primary,
                    EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => OpenEditor(db.Name))))));
            b.CloseComponent();

            b.OpenComponent<MudTooltip>(8);
            b.AddComponentParameter(9, "Text", "Import / Export");
            b.AddComponentParameter(10, "ChildContent", (RenderFragment)(tip =>
                AddIconButton(tip, 0, IconImportExport, Color.Info,
                    EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => OpenTransferAsync(db.Name))))));
            b.CloseComponent();

            // The drop button has no tooltip, so it is added straight into this cell at sequence
            // 11 inside its own region.
            AddIconButton(b, 11, IconDelete, Color.Error,
                EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => ConfirmDropAsync(db.Name))));
        }

        /// <summary>
        /// Builds the cells of one role row; the last cell offers only a drop button.
        /// </summary>
        private RenderFragment UserRow(PostgreSqlUser u) => b =>
        {
            b.OpenComponent<MudTd>(0);
            b.AddComponentParameter(1, "ChildContent", TextFragment(u.Username));
            b.CloseComponent();

            b.OpenComponent<MudTd>(2);
            // Superuser shows in warning colour when set; the can-create flag below uses success
            // colour.
            b.AddComponentParameter(3, "ChildContent", (RenderFragment)(cell => AddFlagIcon(cell, 0, u.IsSuperuser, Color.Warning)));
            b.CloseComponent();

            b.OpenComponent<MudTd>(4);
            b.AddComponentParameter(5, "ChildContent", (RenderFragment)(cell => AddFlagIcon(cell, 0, u.CanCreateDb, Color.Success)));
            b.CloseComponent();

            b.OpenComponent<MudTd>(6);
            b.AddComponentParameter(7, "ChildContent", (RenderFragment)(cell =>
                AddIconButton(cell, 0, IconDelete, Color.Error,
                    EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => ConfirmDropUserAsync(u.Username))))));
            b.CloseComponent();
        };

        private static RenderFragment TextFragment(string? text) => b => b.AddContent(0, text);

        /// <summary>
        /// Writes one MudTh per title, reusing sequence 0 on each pass as Blazor allows inside a
        /// loop.
        /// </summary>
        private static RenderFragment HeaderRow(params string[] titles) => b =>
        {
            foreach (var title in titles)
            {
                b.OpenComponent<MudTh>(0);
                b.AddComponentParameter(1, "ChildContent", TextFragment(title));
                b.CloseComponent();
            }
        };

        /// <summary>
        /// The region gives the chip its own sequence space, so its inner numbers 0 to 4 never
        /// collide with the caller's.
        /// </summary>
        private static void AddChip(RenderTreeBuilder b, int sequence, Color color, string icon, string text)
        {
            b.OpenRegion(sequence);
            b.OpenComponent<MudChip<string>>(0);
            b.AddComponentParameter(1, "Size", Size.Small);
            b.AddComponentParameter(2, "Color", color);
            b.AddComponentParameter(3, "Icon", icon);
            b.AddComponentParameter(4, "ChildContent", TextFragment(text));
            b.CloseComponent();
            b.CloseRegion();
        }

        private static void AddIconButton(RenderTreeBuilder b, int sequence, string icon, Color color, EventCallback<MouseEventArgs> onClick)
        {
            b.OpenRegion(sequence);
            b.OpenComponent<MudIconButton>(0);
            b.AddComponentParameter(1, "Icon", icon);
            b.AddComponentParameter(2, "Color", color);
            b.AddComponentParameter(3, "Size", Size.Small);
            b.AddComponentParameter(4, "OnClick", onClick);
            b.CloseComponent();
            b.CloseRegion();
        }

        /// <summary>
        /// A true flag gives a checked icon in onColor; false gives an empty circle in the default
        /// colour.
        /// </summary>
        private static void AddFlagIcon(RenderTreeBuilder b, int sequence, bool flag, Color onColor)
        {
            b.OpenRegion(sequence);
            b.OpenComponent<MudIcon>(0);
            b.AddComponentParameter(1, "Icon", flag ? IconCheckCircle : IconUnchecked);
            b.AddComponentParameter(2, "Color", flag ? onColor : Color.Default);
            b.AddComponentParameter(3, "Size", Size.Small);
            b.CloseComponent();
            b.CloseRegion();
        }

        // ── Init ──────────────────────────────────────────────────────────────────
        protected override async Task OnInitializedAsync()
        {
            // Runs before the selection is set, so LoadAsync below already sees the chosen
            // instance.
            _instances = await Instances.GetPostgreSqlInstancesAsync();
            // Prefers the first running instance, else the first one; with an empty list the
            // selection is null and SelectedCs is null.
            _selectedInstance = _instances.FirstOrDefault(i => i.IsRunning) ?? _instances.FirstOrDefault();
            await LoadAsync();
        }

        /// <summary>
        /// LoadAsync raises the version counter, so any load still running for the previous
        /// instance is discarded when it finishes.
        /// </summary>
        private async Task OnInstanceChangedAsync(DbInstance? inst)
        {
            _selectedInstance = inst;
            await LoadAsync();
        }

        private async Task OpenTransferAsync(string dbName)
        {
            // When no instance is selected the dialog receives the id "postgresql_default".
            var parameters = new DialogParameters<DbTransferDialog>
            {
                { x => x.Engine,     "PostgreSQL" },
                { x => x.InstanceId, _selectedInstance?.Id ?? "postgresql_default" },
                { x => x.DbName,     dbName }
            };
            var dialog = await DialogSvc.ShowAsync<DbTransferDialog>($"Import / Export — {dbName}",
                parameters, new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
            var result = await dialog.Result;
            // Reloads only when the dialog was closed with a result, not on cancel.
            if (!result.Canceled) await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // Example: load 1 starts, the user switches instance and load 2 starts; load 1 then
            // finishes, sees 1 != 2 and returns, and its finally leaves _loading true until load 2
            // writes its results and clears it.
            var version = ++_loadVersion;
            // Makes the next render show the progress bar instead of the tables or alert.
            _loading = true;
            // Connection string and id are read once, so all three queries hit the same instance
            // even if the selection changes mid-load.
            var cs = SelectedCs;
            var instId = _selectedInstance?.Id;
            try
            {
                // The three queries run one after another; a failure in any of them goes to the
                // catch and discards the results of the others.
                var databases = await PgSql.GetDatabasesAsync(cs, instId);
                var users = await PgSql.GetUsersAsync(cs, instId);
                // Only the connection string is passed here, without the instance id.
                var serverVersion = await PgSql.GetServerVersionAsync(cs);
                // A load overtaken by a later one, such as after another instance was picked,
                // leaves the lists and the flag to that later load.
                if (version != _loadVersion) return;
                _databases = databases;
                _users = users;
                _serverVersion = serverVersion;
                _connOk = true;
            }
            catch
            {
                if (version != _loadVersion) return;
                _connOk = false;
                // Empty lists are new instances, so the tables bound to the old lists are not
                // affected.
                _databases = new(); _users = new();
                _serverVersion = "";
            }
            finally { if (version == _loadVersion) _loading = false; }
        }

        /// <summary>
        /// The status flag and a snackbar are updated here. A success after a failed state
        /// reloads the database and user lists before the tables show.
        /// </summary>
        private async Task TestConnAsync()
        {
            // Captured before the flag is overwritten, so a recovery from a failed state can be
            // detected.
            var wasOk = _connOk;
            _connOk = await PgSql.TestConnectionAsync(SelectedCs);
            Snackbar.Add(_connOk ? "PostgreSQL connection OK." : "PostgreSQL connection FAILED.", _connOk ? Severity.Success : Severity.Error);
            // A failed test sets _connOk false without clearing the lists; the alert then hides
            // them until a later load succeeds.
            if (_connOk && !wasOk) await LoadAsync();
        }

        // ── CRUD: Databases ───────────────────────────────────────────────────────
        private async Task OpenCreateDbAsync()
        {
            // The dialog returns the new name in result.Data; a null result becomes an empty name.
            var dialog = await DialogSvc.ShowAsync<CreateDbDialog>("Create PostgreSQL Database",
                new DialogParameters { { "IsMySQL", false }, { "EngineLabel", "New PostgreSQL Database" } });
            var result = await dialog.Result;
            if (!result.Canceled)
            {
                var name = result.Data?.ToString() ?? "";
                try
                {
                    // On failure the exception message goes to a snackbar and no reload happens,
                    // so the tables stay as they were.
                    await PgSql.CreateDatabaseAsync(name, SelectedCs, _selectedInstance?.Id);
                    Snackbar.Add($"Database '{name}' created.", Severity.Success);
                    await LoadAsync();
                }
                catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
            }
        }

        // ── CRUD: Users ───────────────────────────────────────────────────────────
        private async Task OpenCreateUserAsync()
        {
            // Opened in create mode with the current instance's connection string; any
            // non-cancelled close triggers a reload so the new role shows up.
            var dialog = await DialogSvc.ShowAsync<ManageUsersDialog>("Create PostgreSQL Role",
                new DialogParameters {
                    { "Engine", ManageUsersDialog.DbEngine.PostgreSQL },
                    { "CreateMode", true },
                    { "ConnectionString", SelectedCs! },
                    { "InstanceId", _selectedInstance?.Id ?? "postgresql_default" }
                });
            var result = await dialog.Result;
            if (!result.Canceled) await LoadAsync();
        }

        /// <summary>
        /// Passes the role names from the last load so the dialog can offer them for this database.
        /// </summary>
        private async Task OpenUsersDialogAsync(string dbName)
        {
            var parameters = new DialogParameters {
                { "Engine", ManageUsersDialog.DbEngine.PostgreSQL },
                { "CreateMode", false },
                { "DatabaseName", dbName },
                { "AvailableUsers", _users.Select(u => u.Username).ToList() },
                { "ConnectionString", SelectedCs! },
                { "InstanceId", _selectedInstance?.Id ?? "postgresql_default" }
            };
            // The dialog's result is not awaited, so no reload follows changes made in it.
            await DialogSvc.ShowAsync<ManageUsersDialog>($"Manage Access — {dbName}", parameters,
                new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        }

        private async Task ConfirmDropAsync(string name)
        {
            // Dropping happens only when the message box result is not cancelled, i.e. the user
            // pressed Drop.
            var confirmed = await DialogSvc.ShowAsync<MudBlazor.MudMessageBox>("Confirm Drop",
                new DialogParameters<MudBlazor.MudMessageBox> {
                    { x => x.Message, $"Drop PostgreSQL database '{name}'? All data will be permanently deleted." },
                    { x => x.YesText, "Drop" }, { x => x.CancelText, "Cancel" }
                });
            var r = await confirmed.Result;
            if (!r.Canceled)
            {
                // Success shows a snackbar and then reloads; failure shows the exception message
                // and skips the reload.
                try { await PgSql.DropDatabaseAsync(name, SelectedCs, _selectedInstance?.Id); Snackbar.Add($"Database '{name}' dropped.", Severity.Success); await LoadAsync(); }
                catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
            }
        }

        private async Task ConfirmDropUserAsync(string username)
        {
            // Same confirm, drop, report and reload sequence as ConfirmDropAsync, applied to a
            // role.
            var confirmed = await DialogSvc.ShowAsync<MudBlazor.MudMessageBox>("Confirm Drop Role",
                new DialogParameters<MudBlazor.MudMessageBox> {
                    { x => x.Message, $"Drop PostgreSQL role '{username}'?" },
                    { x => x.YesText, "Drop" }, { x => x.CancelText, "Cancel" }
                });
            var r = await confirmed.Result;
            if (!r.Canceled)
            {
                try { await PgSql.DropUserAsync(username, SelectedCs, _selectedInstance?.Id); Snackbar.Add("Role dropped.", Severity.Success); await LoadAsync(); }
                catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
            }
        }

        private void OpenEditor(string dbName)
        {
            // Falls back to "postgresql_default" when no instance is selected.
            var instId = _selectedInstance?.Id ?? "postgresql_default";
            // Both values are URL-escaped, e.g. a database named "my db" becomes db=my%20db.
            Nav.NavigateTo($"/databases/editor?instance={Uri.EscapeDataString(instId)}&db={Uri.EscapeDataString(dbName)}");
        }
    }
}
