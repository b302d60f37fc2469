/*
 * Runs ad-hoc SQL against one named database on one instance through the editor service, and keeps
 * a short most-recent-first history of successful queries. Initialization records whether the
 * signed-in user is in the Client role, and Ctrl+Enter goes through the same run path as a direct
 * call.
 */
using SelneVex.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace SelneVex.Components.Databases
{
    public partial class DbEditorQueryTab
    {
        [Parameter] public string InstanceId { get; set; } = "";
        [Parameter] public string DbName { get; set; } = "";

        [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;

        [Inject] private IDbEditorService Editor { get; set; } = default!;

        private string _sql = "";
        private bool _running;
        private QueryResult? _result;
        private string? _error;
        private bool _isClientRole;
        private List<string> _history = [];

        protected override async Task OnInitializedAsync()
        {
            var authState = await AuthState.GetAuthenticationStateAsync();
            _isClientRole = authState.User.IsInRole("Client");
        }

        private async Task RunAsync()
        {
            if (string.IsNullOrWhiteSpace(_sql)) return;
            // Clearing the old result and error before awaiting means neither shows while the new
            // query runs.
            _running = true;
            _result = null;
            _error = null;

            try
            {
                _result = await Editor.ExecuteQueryAsync(InstanceId, DbName, _sql.Trim());
                // A failed statement comes back in Error, not as an exception.
                if ((_error = _result.Error) is not null) return;
                // Removing before inserting moves a repeated query to the front instead of listing
                // it twice.
                _history.Remove(_sql.Trim());
                _history.Insert(0, _sql.Trim());
                // Caps the history at ten, so an eleventh distinct query drops the oldest entry.
                if (_history.Count > 10) _history.RemoveAt(_history.Count - 1);
            }
            catch (Exception ex) { _error = ex.Message; }
            finally { _running = false; }
        }

        private async Task OnKeyDownAsync(KeyboardEventArgs e)
        {
            if (e.CtrlKey && e.Key == "Enter") await RunAsync();
        }
    }
}
