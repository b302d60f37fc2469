/*
 * Manages the MySQL databases and users of one chosen instance. On startup it loads the instance
 * list and selects an instance. LoadAsync then fetches that instance's databases, users and server
 * version through the MySQL service. Each action builds a connection string for the selected
 * instance, then either calls the service or opens a MudBlazor dialog. When the action succeeds or
 * the dialog is confirmed, it calls LoadAsync again to refresh the tables. The _loadVersion
 * counter lets overlapping loads settle on the latest one, and opening the editor leaves the
 * component by navigation.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using SelneVex.Services;

namespace SelneVex.Components.Databases
{
    public partial class MySqlTab : ComponentBase
    {
        [Inject] private NavigationManager Nav { get; set; }
        [Inject] private ISnackbar Snackbar { get; set; }
        [Inject] private IDialogService DialogSvc { get; set; }
        [Inject] private IDbInstanceService Instances { get; set; }
        [Inject] private IMySqlService MySql { get; set; }

        private List<DbInstance> _instances = new();
        private DbInstance? _selectedInstance;
        private List<MySqlDatabase> _databases = new();
        private List<MySqlUser> _users = new();
        private bool _loading = true;
        /// <summary>
        /// Counter raised by each LoadAsync call; a load writes its results only while its captured
        /// value still equals this field.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// Set by the latest load that wins and by each connection test; TestConnAsync compares its
        /// old value to decide whether to reload.
        /// </summary>
        private bool _connOk;
        private string _serverVersion = "";
        /// <summary>
        /// Message of the exception from the latest failed load; each load clears it when it
        /// starts.
        /// </summary>
        private string _loadError = "";

        /// <summary>
        /// Id of the selected instance, or the fixed "mysql_default" id when nothing is selected,
        /// as with an empty instance list.
        /// </summary>
        private string InstId => _selectedInstance?.Id ?? "mysql_default";

        protected override async Task OnInitializedAsync()
        {
            _instances = await Instances.GetMySqlInstancesAsync();
            // Prefers the first instance with IsRunning set; with none running it takes the first
            // entry, and with an empty list the selection stays null.
            _selectedInstance = _instances.FirstOrDefault(i => i.IsRunning) ?? _instances.FirstOrDefault();
            await LoadAsync();
        }

        private async Task OnInstanceChangedAsync(DbInstance inst)
        {
            _selectedInstance = inst;
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // The incremented value is captured: if load 3 is still awaiting when load 4 starts,
            // load 3 later finds _loadVersion equal to 4 and drops its results.
            var version = ++_loadVersion;
            _loading = true; _loadError = "";
            // The id and connection string are both taken before the first await, so a selection
            // change during the load cannot mix two instances; with no instance, cs stays null.
            var instId = InstId;
            string? cs = _selectedInstance is not null
                        ? Instances.BuildConnectionString(_selectedInstance.Id) : null;
            try
            {
                // The three calls run one after another; an exception from any of them skips the
                // rest and goes to the catch.
                var databases = await MySql.GetDatabasesAsync(instId, cs);
                var users = await MySql.GetUsersAsync(instId, cs);
                var serverVersion = await MySql.GetServerVersionAsync(cs);
                // A load overtaken by a later one, such as after another instance was picked,
                // leaves the lists and the flag to that later load.
                if (version != _loadVersion) return;
                _databases = databases;
                _users = users;
                _serverVersion = serverVersion;
                _connOk = true;
            }
            catch (Exception ex)
            {
                // A stale load that fails also stays silent, so an old error never overwrites a
                // newer result.
                if (version != _loadVersion) return;
                _connOk = false;
                _loadError = ex.Message;
                // On failure the lists and version text are emptied, so tables from an earlier
                // instance are not left on screen.
                _databases = new();
                _users = new();
                _serverVersion = "";
            }
            finally { if (version == _loadVersion) _loading = false; }
        }

        /// <summary>
        /// Updates _connOk and shows a snackbar. A success after a failed state reloads the
        /// database and user lists before the tables show.
        /// </summary>
        private async Task TestConnAsync()
        {
            string? cs = _selectedInstance is not null
                        ? Instances.BuildConnectionString(_selectedInstance.Id) : null;
            bool ok = await MySql.TestConnectionAsync(cs);
            // The old flag is read before it is overwritten, so only a change from false to true
            // triggers the reload.
            var wasOk = _connOk;
            _connOk = ok;
            Snackbar.Add(ok ? "MySQL connection OK." : "MySQL connection FAILED.",
                         ok ? Severity.Success : Severity.Error);
            if (ok && !wasOk) await LoadAsync();
        }

        private async Task OpenTransferAsync(string dbName)
        {
            // Any close that is not canceled counts as a change and triggers a reload.
            var parms = new DialogParameters<DbTransferDialog>
            {
                { x => x.Engine,      "MySQL" },
                { x => x.InstanceId,  InstId  },
                { x => x.DbName,      dbName  }
            };
            var opts = new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true };
            var d = await DialogSvc.ShowAsync<DbTransferDialog>($"Import / Export — {dbName}", parms, opts);
            var r = await d.Result;
            if (r is not null && !r.Canceled) await LoadAsync();
        }

        private void OpenEditor(string dbName)
        {
            // Both values are escaped for the query string, so a name such as "my db" becomes
            // "my%20db".
            string inst = _selectedInstance?.Id ?? "mysql_default";
            Nav.NavigateTo(
                $"/databases/editor?instance={Uri.EscapeDataString(inst)}&db={Uri.EscapeDataString(dbName)}");
        }

        private async Task OpenCreateDbAsync()
        {
            var d = await DialogSvc.ShowAsync<CreateDbDialog>("Create MySQL Database",
            new DialogParameters<CreateDbDialog> { { x => x.IsMySQL, true } });
            var result = await d.Result;
            // Only a confirmed dialog continues; its Data is the name and the chosen character set.
            if (!result.Canceled)
            {
                var (name, charset) = ((string, string))result.Data!;
                string? cs = _selectedInstance is not null
                        ? Instances.BuildConnectionString(_selectedInstance.Id) : null;
                try
                {
                    // Creation and refresh share one try, so a failure in either shows its message
                    // in an error snackbar instead of leaving the handler as an exception.
                    await MySql.CreateDatabaseAsync(InstId, name, charset, cs);
                    Snackbar.Add($"Database '{name}' created.", Severity.Success);
                    await LoadAsync();
                }
                catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
            }
        }

        private async Task OpenCreateUserAsync()
        {
            var parms = new DialogParameters<ManageUsersDialog>
            {
                { x => x.Engine,      ManageUsersDialog.DbEngine.MySQL },
                { x => x.CreateMode,  true  },
                { x => x.InstanceId,  InstId },
                { x => x.ConnectionString, Instances.BuildConnectionString(InstId) }
            };
            var d = await DialogSvc.ShowAsync<ManageUsersDialog>("Create MySQL User", parms);
            var r = await d.Result;
            if (r is not null && !r.Canceled) await LoadAsync();
        }

        private async Task OpenUsersDialogAsync(string dbName)
        {
            var parms = new DialogParameters<ManageUsersDialog>
            {
                { x => x.Engine,         ManageUsersDialog.DbEngine.MySQL },
                { x => x.CreateMode,     false    },
                { x => x.DatabaseName,   dbName   },
                { x => x.InstanceId,     InstId   },
                { x => x.ConnectionString, Instances.BuildConnectionString(InstId) },
                { x => x.AvailableUsers, _users.Select(u => $"{u.Username}@{u.Host}").ToList() }
            };
            // The dialog's result is not awaited here, so no reload follows this dialog.
            await DialogSvc.ShowAsync<ManageUsersDialog>($"Manage Users — {dbName}", parms);
        }

        private async Task ConfirmDropAsync(string name)
        {
            // The drop goes ahead only when the message box returns a result that is not canceled;
            // its confirm button is labeled Drop.
            var d = await DialogSvc.ShowAsync<MudMessageBox>("Confirm Drop", new DialogParameters<MudMessageBox>
            { { x => x.Message, $"Drop database '{name}'? All data will be permanently deleted." },
              { x => x.YesText, "Drop" }, { x => x.CancelText, "Cancel" } });
            var r = await d.Result;
            if (!r.Canceled)
            {
                string? cs = _selectedInstance is not null
                        ? Instances.BuildConnectionString(_selectedInstance.Id) : null;
                try
                {
                    await MySql.DropDatabaseAsync(InstId, name, cs);
                    Snackbar.Add($"Database '{name}' dropped.", Severity.Success);
                    await LoadAsync();
                }
                catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
            }
        }

        private async Task ConfirmDropUserAsync(string username, string host)
        {
            var d = await DialogSvc.ShowAsync<MudMessageBox>("Confirm Drop User", new DialogParameters<MudMessageBox>
            { { x => x.Message, $"Drop user '{username}@{host}'?" },
              { x => x.YesText, "Drop" }, { x => x.CancelText, "Cancel" } });
            var r = await d.Result;
            if (!r.Canceled)
            {
                string? cs = _selectedInstance is not null
                        ? Instances.BuildConnectionString(_selectedInstance.Id) : null;
                try
                {
                    // A user is identified by name and host together, matching the user@host form
                    // shown in the prompt.
                    await MySql.DropUserAsync(InstId, username, host, cs);
                    Snackbar.Add("User dropped.", Severity.Success);
                    await LoadAsync();
                }
                catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
            }
        }
    }
}
