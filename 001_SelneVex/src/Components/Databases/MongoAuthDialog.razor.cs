using Microsoft.AspNetCore.Components;
using MudBlazor;
using SelneVex.Services;

namespace SelneVex.Components.Databases;

/// <summary>
/// Dialog that inspects the instance's authentication state and, when
/// auth is not yet enforced, carries it out against the local install:
/// edits the active mongod.cfg, restarts the service, and creates the
/// initial admin user.
/// </summary>
public partial class MongoAuthDialog
{
    [CascadingParameter] MudDialogInstance MudDialog { get; set; } = null!;
    [Parameter, EditorRequired] public DbInstance Instance { get; set; } = null!;
    [Inject] ISnackbar Snackbar { get; set; } = null!;
    [Inject] IMongoSecurityService MongoSec { get; set; } = null!;

    bool _checking = true;
    MongoAuthStatus? _status;
    bool _working;
    string _adminUser = "admin";
    string _adminPwd = "";
    string _error = "";

    protected override async Task OnInitializedAsync() => await RefreshAsync();

    async Task RefreshAsync()
    {
        _checking = true; StateHasChanged();
        _status = await MongoSec.GetStatusAsync(
            Instance.ServiceName, Instance.ServerAddress, Instance.Port);
        _checking = false; StateHasChanged();
    }

    async Task EnableAsync()
    {
        _error = "";
        // Checked before _working is set, so a short password never starts the service restart;
        // the message shows inline and the dialog stays open.
        if (string.IsNullOrWhiteSpace(_adminPwd) || _adminPwd.Length < 8) {
            _error = "Admin password must be at least 8 characters."; return;
        }
        _working = true; StateHasChanged();
        // Trim only the user name; the password goes through exactly as typed, so surrounding
        // spaces stay part of it.
        var r = await MongoSec.EnableAuthAsync(Instance.Id, Instance.ServiceName,
            Instance.ServerAddress, Instance.Port, _adminUser.Trim(), _adminPwd);
        _working = false;
        if (r.Success) {
            Snackbar.Add(r.Message, Severity.Success);
            // Ok(true) tells the caller auth was enabled; Close reports Ok(false).
            MudDialog.Close(DialogResult.Ok(true));
        } else {
            _error = r.Message;
            // Status is re-read after a failure, since the config edit or restart may have partly
            // applied and auth could now be enforced.
            await RefreshAsync();
        }
    }

    void Close() => MudDialog.Close(DialogResult.Ok(false));
}
