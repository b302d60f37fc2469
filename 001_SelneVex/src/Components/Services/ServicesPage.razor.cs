/*
 * An admin-only page that shows the operating-system services tied to software catalog entries and
 * lets the user start, stop or restart them. On initialization a background task loads the catalog
 * and reduces each entry to a family of candidate service names. It then switches to the
 * renderer's dispatcher to query service status and fill the table. A timer repeats that refresh
 * every ten seconds until the component is disposed. The `_families` list is the state shared by
 * the loader, the timer, the refresh button and the action handlers; every refresh rebuilds
 * `_services` from it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SelneVex.Components.Shared;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Services;

/// <summary>
/// Only users in the Admin role can reach this route.
/// </summary>
[Authorize(Roles = "Admin")]
[Route("/services")]
public class ServicesPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Pairs the catalog display name shown in the Software column with every distinct service name
    /// that might belong to that entry.
    /// </summary>
    private record ServiceFamily(string Display, string[] Candidates);

    /// <summary>
    /// These constants are raw SVG inner markup, passed unchanged as the `Icon` parameter of the
    /// page header and the icon buttons.
    /// </summary>
    private const string HeaderIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M14.17,13.71l1.4-2.42c0.09-0.15,0.05-0.34-0.08-0.45l-1.48-1.16c0.03-0.22,0.05-0.45,0.05-0.68s-0.02-0.46-0.05-0.69 l1.48-1.16c0.13-0.11,0.17-0.3,0.08-0.45l-1.4-2.42c-0.09-0.15-0.27-0.21-0.43-0.15L12,4.83c-0.36-0.28-0.75-0.51-1.18-0.69 l-0.26-1.85C10.53,2.13,10.38,2,10.21,2h-2.8C7.24,2,7.09,2.13,7.06,2.3L6.8,4.15C6.38,4.33,5.98,4.56,5.62,4.84l-1.74-0.7 c-0.16-0.06-0.34,0-0.43,0.15l-1.4,2.42C1.96,6.86,2,7.05,2.13,7.16l1.48,1.16C3.58,8.54,3.56,8.77,3.56,9s0.02,0.46,0.05,0.69 l-1.48,1.16C2,10.96,1.96,11.15,2.05,11.3l1.4,2.42c0.09,0.15,0.27,0.21,0.43,0.15l1.74-0.7c0.36,0.28,0.75,0.51,1.18,0.69 l0.26,1.85C7.09,15.87,7.24,16,7.41,16h2.8c0.17,0,0.32-0.13,0.35-0.3l0.26-1.85c0.42-0.18,0.82-0.41,1.18-0.69l1.74,0.7 C13.9,13.92,14.08,13.86,14.17,13.71z M8.81,11c-1.1,0-2-0.9-2-2c0-1.1,0.9-2,2-2s2,0.9,2,2C10.81,10.1,9.91,11,8.81,11z\"/><path d=\"M21.92,18.67l-0.96-0.74c0.02-0.14,0.04-0.29,0.04-0.44c0-0.15-0.01-0.3-0.04-0.44l0.95-0.74 c0.08-0.07,0.11-0.19,0.05-0.29l-0.9-1.55c-0.05-0.1-0.17-0.13-0.28-0.1l-1.11,0.45c-0.23-0.18-0.48-0.33-0.76-0.44l-0.17-1.18 C18.73,13.08,18.63,13,18.53,13h-1.79c-0.11,0-0.21,0.08-0.22,0.19l-0.17,1.18c-0.27,0.12-0.53,0.26-0.76,0.44l-1.11-0.45 c-0.1-0.04-0.22,0-0.28,0.1l-0.9,1.55c-0.05,0.1-0.04,0.22,0.05,0.29l0.95,0.74c-0.02,0.14-0.03,0.29-0.03,0.44 c0,0.15,0.01,0.3,0.03,0.44l-0.95,0.74c-0.08,0.07-0.11,0.19-0.05,0.29l0.9,1.55c0.05,0.1,0.17,0.13,0.28,0.1l1.11-0.45 c0.23,0.18,0.48,0.33,0.76,0.44l0.17,1.18c0.02,0.11,0.11,0.19,0.22,0.19h1.79c0.11,0,0.21-0.08,0.22-0.19l0.17-1.18 c0.27-0.12,0.53-0.26,0.75-0.44l1.12,0.45c0.1,0.04,0.22,0,0.28-0.1l0.9-1.55C22.03,18.86,22,18.74,21.92,18.67z M17.63,18.83 c-0.74,0-1.35-0.6-1.35-1.35s0.6-1.35,1.35-1.35s1.35,0.6,1.35,1.35S18.37,18.83,17.63,18.83z\"/></g></g>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
    private const string StartIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>";
    private const string StopIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 6h12v12H6z\"/>";
    private const string RestartIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 5V1L7 6l5 5V7c3.31 0 6 2.69 6 6s-2.69 6-6 6-6-2.69-6-6H4c0 4.42 3.58 8 8 8s8-3.58 8-8-3.58-8-8-8z\"/>";

    [Inject] private MudBlazor.ISnackbar Snackbar { get; set; } = default!;
    [Inject] private MudBlazor.IDialogService DialogService { get; set; } = default!;
    [Inject] private ISoftwareInstallerService SoftwareInstaller { get; set; } = default!;
    [Inject] private IServicesManagerService ServicesManager { get; set; } = default!;

    /// <summary>
    /// Null means the first load has not finished, and the render tree shows a spinner. After the
    /// first load it is always a list, possibly empty, which shows the table or its no-records
    /// text.
    /// </summary>
    private List<ManagedService>? _services;
    /// <summary>
    /// Created in `OnInitializedAsync` and released in `Dispose`. Its callback runs on a
    /// thread-pool thread, so it marshals through `InvokeAsync`.
    /// </summary>
    private Timer? _timer;
    /// <summary>
    /// Empty until the catalog has loaded, and `RefreshServicesAsync` does nothing while it is
    /// empty. Because of that, timer ticks that fire before the load finishes leave `_services`
    /// untouched.
    /// </summary>
    private List<ServiceFamily> _families = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SolrovexPageHeader>(0);
        builder.AddComponentParameter(1, "Title", "Windows Services");
        builder.AddComponentParameter(2, "Icon", HeaderIcon);
        builder.AddComponentParameter(3, "Subtitle", "Monitor and control server services");
        builder.CloseComponent();

        // Returning early keeps the table from being built with a null `Items` list during the
        // first load.
        if (_services == null)
        {
            builder.OpenComponent<MudBlazor.MudProgressCircular>(4);
            builder.AddComponentParameter(5, "Indeterminate", true);
            builder.AddComponentParameter(6, "Class", "mt-4");
            builder.CloseComponent();
            builder.OpenComponent<MudBlazor.MudText>(7);
            builder.AddComponentParameter(8, "Class", "mt-2 ml-2");
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Loading services...")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudBlazor.MudTable<ManagedService>>(10);
        builder.AddComponentParameter(11, "Items", _services);
        builder.AddComponentParameter(12, "Hover", true);
        builder.AddComponentParameter(13, "Dense", true);
        builder.AddComponentParameter(14, "Striped", true);
        builder.AddComponentParameter(15, "Elevation", 2);
        builder.AddComponentParameter(16, "ToolBarContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudBlazor.MudText>(0);
            toolbar.AddComponentParameter(1, "Typo", MudBlazor.Typo.h6);
            toolbar.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Installed Services")));
            toolbar.CloseComponent();
            toolbar.OpenComponent<MudBlazor.MudSpacer>(3);
            toolbar.CloseComponent();
            toolbar.OpenComponent<MudBlazor.MudText>(4);
            toolbar.AddComponentParameter(5, "Typo", MudBlazor.Typo.caption);
            toolbar.AddComponentParameter(6, "Class", "mr-2");
            toolbar.AddComponentParameter(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Auto-refreshes every 10s")));
            toolbar.CloseComponent();
            toolbar.OpenComponent<MudBlazor.MudIconButton>(8);
            toolbar.AddComponentParameter(9, "Icon", RefreshIcon);
            // Binding to `this` makes the component re-render after the refresh task completes, so
            // no explicit `StateHasChanged` is needed here.
            toolbar.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshServicesAsync));
            toolbar.AddComponentParameter(11, "Title", "Refresh");
            toolbar.CloseComponent();
        }));
        builder.AddComponentParameter(17, "HeaderContent", (RenderFragment)(header =>
        {
            var seq = 0;
            // Each title uses two sequence numbers. For the five titles the `MudTh` components get
            // 0, 2, 4, 6 and 8, and their `ChildContent` gets 1, 3, 5, 7 and 9.
            foreach (var title in new[] { "Software", "Service Name", "Status", "Start Type", "Actions" })
            {
                header.OpenComponent<MudBlazor.MudTh>(seq++);
                header.AddComponentParameter(seq++, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, title)));
                header.CloseComponent();
            }
        }));
        // `context` is the `ManagedService` for the current row. The button lambdas below capture
        // its `ServiceName`, so each click acts on that row's service.
        builder.AddComponentParameter(18, "RowTemplate", (RenderFragment<ManagedService>)(context => row =>
        {
            row.OpenComponent<MudBlazor.MudTd>(0);
            row.AddComponentParameter(1, "DataLabel", "Software");
            row.AddComponentParameter(2, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudBlazor.MudText>(0);
                cell.AddComponentParameter(1, "Typo", MudBlazor.Typo.body2);
                cell.AddComponentParameter(2, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenElement(0, "b");
                    text.AddContent(1, context.DisplayName);
                    text.CloseElement();
                }));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudBlazor.MudTd>(3);
            row.AddComponentParameter(4, "DataLabel", "Service Name");
            row.AddComponentParameter(5, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudBlazor.MudText>(0);
                cell.AddComponentParameter(1, "Typo", MudBlazor.Typo.caption);
                cell.AddComponentParameter(2, "Style", "color:var(--mud-palette-text-secondary)");
                cell.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, context.ServiceName)));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudBlazor.MudTd>(6);
            row.AddComponentParameter(7, "DataLabel", "Status");
            row.AddComponentParameter(8, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudBlazor.MudChip<string>>(0);
                // The nullable casts match the parameter types `MudChip` declares. The colour
                // comes from the status string through `GetStatusColor`.
                cell.AddComponentParameter(1, "Color", (MudBlazor.Color?)GetStatusColor(context.Status));
                cell.AddComponentParameter(2, "Size", (MudBlazor.Size?)MudBlazor.Size.Small);
                cell.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, context.Status)));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudBlazor.MudTd>(9);
            row.AddComponentParameter(10, "DataLabel", "Start Type");
            row.AddComponentParameter(11, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, context.StartType)));
            row.CloseComponent();

            row.OpenComponent<MudBlazor.MudTd>(12);
            row.AddComponentParameter(13, "DataLabel", "Actions");
            row.AddComponentParameter(14, "ChildContent", (RenderFragment)(cell =>
            {
                // Any status other than "Not Installed" gets the three action buttons, and the
                // `return` then skips the caption. That status alone shows a muted "Not installed"
                // caption instead.
                if (context.Status != "Not Installed")
                {
                    cell.OpenComponent<MudBlazor.MudIconButton>(0);
                    cell.AddComponentParameter(1, "Icon", StartIcon);
                    cell.AddComponentParameter(2, "Color", MudBlazor.Color.Success);
                    cell.AddComponentParameter(3, "Title", "Start");
                    // Start is disabled while the service is Running or StartPending, and enabled
                    // for Stopped, StopPending and any other status.
                    cell.AddComponentParameter(4, "Disabled", context.Status == "Running" || context.Status == "StartPending");
                    cell.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartAsync(context.ServiceName)));
                    cell.AddComponentParameter(6, "Size", MudBlazor.Size.Small);
                    cell.CloseComponent();

                    cell.OpenComponent<MudBlazor.MudIconButton>(7);
                    cell.AddComponentParameter(8, "Icon", StopIcon);
                    cell.AddComponentParameter(9, "Color", MudBlazor.Color.Error);
                    cell.AddComponentParameter(10, "Title", "Stop");
                    // Stop is disabled while the service is Stopped or StopPending.
                    cell.AddComponentParameter(11, "Disabled", context.Status == "Stopped" || context.Status == "StopPending");
                    cell.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmStopAsync(context.ServiceName)));
                    cell.AddComponentParameter(13, "Size", MudBlazor.Size.Small);
                    cell.CloseComponent();

                    cell.OpenComponent<MudBlazor.MudIconButton>(14);
                    cell.AddComponentParameter(15, "Icon", RestartIcon);
                    cell.AddComponentParameter(16, "Color", MudBlazor.Color.Warning);
                    cell.AddComponentParameter(17, "Title", "Restart");
                    // Restart is disabled only for Stopped, so a pending state still allows it.
                    cell.AddComponentParameter(18, "Disabled", context.Status == "Stopped");
                    cell.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmRestartAsync(context.ServiceName)));
                    cell.AddComponentParameter(20, "Size", MudBlazor.Size.Small);
                    cell.CloseComponent();
                    return;
                }

                cell.OpenComponent<MudBlazor.MudText>(21);
                cell.AddComponentParameter(22, "Typo", MudBlazor.Typo.caption);
                cell.AddComponentParameter(23, "Style", "color:var(--mud-palette-text-secondary)");
                cell.AddComponentParameter(24, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Not installed")));
                cell.CloseComponent();
            }));
            row.CloseComponent();
        }));
        // Shown when `_services` is an empty list. That happens when no family has an installed
        // service, when the catalog produced no families, or after a load error.
        builder.AddComponentParameter(19, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudBlazor.MudText>(0);
            empty.AddComponentParameter(1, "ChildContent", (RenderFragment)(text => text.AddContent(0, "No panel-managed services found in the catalog.")));
            empty.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override Task OnInitializedAsync()
    {
        // The work runs as a fire-and-forget task, so initialization finishes at once and the
        // first render shows the spinner. Its own try/catch is therefore the only place where load
        // failures are reported.
        _ = Task.Run(async () =>
        {
            try
            {
                var catalog = await SoftwareInstaller.GetCatalogAsync();
                // Changing `_families` and `_services`, showing snackbars and calling
                // `StateHasChanged` all have to happen on the renderer's dispatcher, not on the
                // thread-pool thread.
                await InvokeAsync(async () =>
                {
                    _families = BuildFamilies(catalog);
                    await RefreshServicesAsync();
                    // `RefreshServicesAsync` returns without setting `_services` when no families
                    // were built. This fallback swaps the spinner for the empty table.
                    _services ??= new List<ManagedService>();
                    StateHasChanged();
                });
            }
            catch (Exception ex)
            {
                // If the catalog fails to load, `_families` stays empty, so later timer ticks keep
                // doing nothing and the page stays on the empty table.
                await InvokeAsync(() =>
                {
                    Snackbar.Add($"Error loading services: {ex.Message}", MudBlazor.Severity.Error);
                    _services ??= new List<ManagedService>();
                    StateHasChanged();
                });
            }
        });
        // The first tick comes 10 seconds after initialization and then every 10 seconds. This
        // matches the "Auto-refreshes every 10s" caption.
        _timer = new Timer(_ => InvokeAsync(async () => { await RefreshServicesAsync(); StateHasChanged(); }), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Entries that end with no non-blank candidate name are dropped. For example, `ServiceNames`
    /// ["svc"] plus version detection keys "SVC" and "svc2" give the candidates ["svc", "SVC",
    /// "svc2"] and the family ["svc", "svc2"].
    /// </summary>
    private static List<ServiceFamily> BuildFamilies(IEnumerable<InstallableSoftware> catalog)
    {
        var result = new List<ServiceFamily>();
        foreach (var entry in catalog)
        {
            // Collect every service name: listed service names plus any
            // ServiceName detection keys (base entry and all versions).
            var candidates = new List<string>(entry.ServiceNames);
            // A detection key counts as a service name only when its method is `ServiceName`. Keys
            // for other detection methods name something else and are not queried.
            if (entry.DetectionMethod == DetectionMethod.ServiceName
                && !string.IsNullOrWhiteSpace(entry.DetectionKey))
            {
                candidates.Add(entry.DetectionKey!);
            }
            // Versions can carry their own service-name keys, so each available version is checked
            // as well as the base entry.
            foreach (var v in entry.AvailableVersions)
            {
                if (v.DetectionMethod == DetectionMethod.ServiceName
                    && !string.IsNullOrWhiteSpace(v.DetectionKey))
                    candidates.Add(v.DetectionKey!);
            }

            // Blank names from `ServiceNames` are removed here. Duplicates are compared ignoring
            // case, and the first spelling seen is kept.
            var unique = candidates
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (unique.Length > 0)
                result.Add(new ServiceFamily(entry.DisplayName, unique));
        }
        return result;
    }


    private async Task RefreshServicesAsync()
    {
        // Nothing happens until families exist. This leaves `_services` as it was, including null
        // during the first load.
        if (_families.Count == 0) return;
        try
        {
            // Query the OS once for every candidate name across all families,
            // then bucket results by family display name.
            var allCandidates = _families.SelectMany(f => f.Candidates).Distinct(StringComparer.OrdinalIgnoreCase);
            var all = await ServicesManager.GetServicesAsync(allCandidates);
            // The lookup ignores case so that a catalog spelling matches the name the OS returns.
            // If the result held two services whose names differ only by case, `ToDictionary`
            // would throw, and the catch below would show an error and an empty list.
            var statusByName = all.ToDictionary(s => s.ServiceName, StringComparer.OrdinalIgnoreCase);

            var result = new List<ManagedService>();
            foreach (var family in _families)
            {
                foreach (var candidate in family.Candidates)
                {
                    var match = statusByName.GetValueOrDefault(candidate);
                    // Candidates the OS did not return, or reported as "Not Installed", get no
                    // row. One family can still produce several rows if more than one of its
                    // candidates exists.
                    if (match == null || match.Status == "Not Installed") continue;

                    // The OS-side object is relabelled with the catalog display name, which fills
                    // the Software column.
                    match.DisplayName = family.Display;
                    result.Add(match);
                }
            }

            // Rows are sorted by display name. The order of rows within one family follows the
            // order in which the OS returned them.
            _services = result.OrderBy(s => s.DisplayName).ToList();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading services: {ex.Message}", MudBlazor.Severity.Error);
            _services = new List<ManagedService>();
        }
    }

    private async Task StartAsync(string name)
    {
        // The list is refreshed only after a successful start. A failure shows the exception
        // message, and the table keeps its last state until the next tick.
        try { await ServicesManager.StartServiceAsync(name); Snackbar.Add($"Service '{name}' started.", MudBlazor.Severity.Success); await RefreshServicesAsync(); }
        catch (Exception ex) { Snackbar.Add(ex.Message, MudBlazor.Severity.Error); }
    }

    private async Task ConfirmStopAsync(string name)
    {
        // `ShowMessageBox` returns a nullable bool. Comparing with `!= true` means both Cancel and
        // closing the dialog (null) abort the stop.
        if (await DialogService.ShowMessageBox("Confirm Stop", $"Stop service '{name}'?", yesText: "Stop", cancelText: "Cancel") != true) return;
        try { await ServicesManager.StopServiceAsync(name); Snackbar.Add($"Service '{name}' stopped.", MudBlazor.Severity.Success); await RefreshServicesAsync(); }
        catch (Exception ex) { Snackbar.Add(ex.Message, MudBlazor.Severity.Error); }
    }

    private async Task ConfirmRestartAsync(string name)
    {
        // Restart uses the same confirmation rule: only an explicit "Restart" click goes on to
        // call `RestartServiceAsync` and refresh.
        if (await DialogService.ShowMessageBox("Confirm Restart", $"Restart service '{name}'?", yesText: "Restart", cancelText: "Cancel") != true) return;
        try { await ServicesManager.RestartServiceAsync(name); Snackbar.Add($"Service '{name}' restarted.", MudBlazor.Severity.Success); await RefreshServicesAsync(); }
        catch (Exception ex) { Snackbar.Add(ex.Message, MudBlazor.Severity.Error); }
    }

    /// <summary>
    /// Transitional states such as StartPending, StopPending or any unknown text fall through to
    /// Warning.
    /// </summary>
    private static MudBlazor.Color GetStatusColor(string status) => status switch
    {
        "Running" => MudBlazor.Color.Success,
        "Stopped" => MudBlazor.Color.Error,
        "Not Installed" => MudBlazor.Color.Default,
        _ => MudBlazor.Color.Warning
    };

    /// <summary>
    /// Stops the periodic refresh so its callback no longer calls into a component that has been
    /// removed.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
