/*
 * Code-behind for a dialog that either creates a database user, login or role, or manages which
 * existing users can access one database, on MySQL, SQL Server or PostgreSQL. CreateMode picks the
 * path. In create mode a username, host and password are sent to the selected engine's create
 * call, and the dialog closes with an Ok result on success. In manage mode the granted set is
 * loaded on init and reloaded from the server after each grant or revoke. Every action raises
 * _busy while it runs and clears it in finally.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using SelneVex.Services;

namespace SelneVex.Components.Databases;

public partial class ManageUsersDialog
{
    // ── Params ────────────────────────────────────────────────────────────
    [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>
    /// Chooses which of the three injected services each action calls; every switch below has a
    /// case for each member.
    /// </summary>
    public enum DbEngine { MySQL, MsSQL, PostgreSQL }
    [Parameter] public DbEngine Engine { get; set; }
    [Parameter] public bool    CreateMode { get; set; } = true;
    [Parameter] public string  DatabaseName { get; set; } = string.Empty;
    [Parameter] public string  ConnectionString { get; set; } = string.Empty;
    /// <summary>Pre-loaded user list for manage mode (caller passes existing users).</summary>
    [Parameter] public List<string> AvailableUsers { get; set; } = new();
    /// <summary>
    /// Passed to most service calls, but the PostgreSQL granted-user lookup does not take it.
    /// </summary>
    [Parameter] public string  InstanceId { get; set; } = string.Empty;

    // ── Create mode state ─────────────────────────────────────────────────
    private string _username = string.Empty;
    /// <summary>
    /// Sent only with the MySQL create call; the other engines ignore the host.
    /// </summary>
    private string _host     = "localhost";
    private string _password = string.Empty;
    private string _error    = string.Empty;
    private bool   _busy;

    // ── Manage mode state ─────────────────────────────────────────────────
    private HashSet<string> _grantedUsers = new();
    /// <summary>
    /// True only while LoadGrantedUsersAsync is awaiting the server.
    /// </summary>
    private bool _loadingGrants;

    [Inject] private ISnackbar         Snackbar { get; set; } = null!;
    [Inject] private IPostgreSqlService PgSql    { get; set; } = null!;
    [Inject] private IMsSqlService      MsSql    { get; set; } = null!;
    [Inject] private IMySqlService      MySql    { get; set; } = null!;

    /// <summary>
    /// Create mode shows an engine-specific title; manage mode shows the database name instead.
    /// </summary>
    private string DialogTitle => CreateMode
        ? Engine switch
          {
              DbEngine.MySQL      => "Create MySQL User",
              DbEngine.MsSQL      => "Create SQL Login",
              DbEngine.PostgreSQL => "Create PostgreSQL Role",
              _ => "Create User"
          }
        : $"Manage — {DatabaseName}";

    protected override async Task OnInitializedAsync()
    {
        // Grants load only in manage mode with a database name; otherwise _grantedUsers stays
        // empty.
        if (!CreateMode && !string.IsNullOrEmpty(DatabaseName))
            await LoadGrantedUsersAsync();
    }

    private async Task LoadGrantedUsersAsync()
    {
        _loadingGrants = true;
        try
        {
            // Any exception here is swallowed and leaves an empty set, so a failed lookup looks
            // the same as a database with no granted users.
            _grantedUsers = Engine switch
            {
                DbEngine.MySQL      => await MySql.GetGrantedUsersAsync(InstanceId, DatabaseName, ConnectionString),
                DbEngine.MsSQL      => await MsSql.GetDbUsersAsync(InstanceId, DatabaseName, ConnectionString),
                DbEngine.PostgreSQL => await PgSql.GetGrantedUsersAsync(DatabaseName, ConnectionString),
                _                   => new HashSet<string>()
            };
        }
        catch { _grantedUsers = new(); }
        finally { _loadingGrants = false; }
    }

    // ── Shared helper ──────────────────────────────────────────────────────
    private const string _usernameHelperText = "Username only — no @host suffix (e.g. 'admin', not 'admin@localhost')";

    /// <summary>
    /// Returns an error message when the value contains '@', and null when it has none.
    /// </summary>
    private static readonly Func<string, string?> _usernameValidation = v =>
        v.Contains('@') ? "Remove the @host part — enter username only" : null;

    private async Task CreateAsync()
    {
        // Clears any earlier error so a retry starts without the previous message.
        _busy = true; _error = string.Empty;

        // Strip @host if user accidentally included it
        if (_username.Contains('@'))
            _username = _username.Split('@')[0].Trim();

        // Runs after stripping, so "admin@localhost" passes as "admin" while "@db" becomes empty
        // and is rejected here. The text after '@' is dropped, not copied into _host.
        if (string.IsNullOrWhiteSpace(_username))
        {
            _error = "Username is required.";
            _busy  = false;
            return;
        }
        try
        {
            switch (Engine)
            {
                case DbEngine.MySQL:
                    await MySql.CreateUserAsync(InstanceId, _username, _password, _host, ConnectionString);
                    break;
                case DbEngine.MsSQL:
                    await MsSql.CreateLoginAsync(InstanceId, _username, _password, ConnectionString);
                    break;
                case DbEngine.PostgreSQL:
                    // PostgreSQL takes InstanceId as its last argument, unlike the other two
                    // services.
                    await PgSql.CreateUserAsync(_username, _password, ConnectionString, InstanceId);
                    break;
            }
            Snackbar.Add("User created.", Severity.Success);
            // Reached only when the create call did not throw; on an exception its message goes to
            // _error and the dialog stays open.
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task GrantAsync(string user)
    {
        _busy = true;
        try
        {
            switch (Engine)
            {
                case DbEngine.MySQL:
                    // MySQL users may arrive as "name@host": "app@%" grants to "app" at "%", while
                    // a bare "app" defaults to "localhost".
                    var parts = user.Split('@');
                    await MySql.GrantAsync(InstanceId, DatabaseName, parts[0], parts.Length > 1 ? parts[1] : "localhost", ConnectionString);
                    break;
                case DbEngine.MsSQL:
                    await MsSql.AddDbUserAsync(InstanceId, DatabaseName, user, ConnectionString);
                    break;
                case DbEngine.PostgreSQL:
                    await PgSql.GrantAsync(DatabaseName, user, ConnectionString, InstanceId);
                    break;
            }
            // Reloads from the server, so the list shows the real grants rather than a local
            // guess; a failed reload silently empties it.
            await LoadGrantedUsersAsync();
            Snackbar.Add($"Granted {user} on {DatabaseName}.", Severity.Success);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _busy = false; }
    }

    private async Task RevokeAsync(string user)
    {
        _busy = true;
        try
        {
            switch (Engine)
            {
                case DbEngine.MySQL:
                    // Same name@host split as in GrantAsync, so revoke targets the same account a
                    // grant would.
                    var parts = user.Split('@');
                    await MySql.RevokeAsync(InstanceId, DatabaseName, parts[0], parts.Length > 1 ? parts[1] : "localhost", ConnectionString);
                    break;
                case DbEngine.MsSQL:
                    await MsSql.RemoveDbUserAsync(InstanceId, DatabaseName, user, ConnectionString);
                    break;
                case DbEngine.PostgreSQL:
                    await PgSql.RevokeAsync(DatabaseName, user, ConnectionString, InstanceId);
                    break;
            }
            await LoadGrantedUsersAsync();
            // Revokes are reported at Warning severity; any failure goes to an Error snackbar and
            // the dialog stays open.
            Snackbar.Add($"Revoked {user} from {DatabaseName}.", Severity.Warning);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _busy = false; }
    }
}
