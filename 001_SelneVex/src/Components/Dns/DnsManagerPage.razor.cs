/*
 * Renders a DNS management page behind a license gate, where the user picks a top-level domain,
 * sees its DNS zone and records, and can add, edit or delete records or replace them all with a
 * template. Domains and templates are fetched once at startup, and an optional query string can
 * preselect a domain. Picking a domain runs LoadAsync, which finds the domain's zone (creating one
 * if none exists) and then its records. Each change goes through a dialog or confirmation box,
 * calls the DNS or template service, and then re-fetches the record list. Rendering is driven
 * entirely by the private fields at the bottom of the class.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Components.Shared;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Dns;

/// <summary>
/// Built by hand with RenderTreeBuilder, so each sequence number is a fixed literal that Blazor
/// uses to match frames between renders; a number repeated inside a loop is expected, and new
/// frames need numbers that are not already in use.
/// </summary>
[Authorize]
[Route("/dns")]
public class DnsManagerPage : ComponentBase
{
    [Inject] private ILicenseService LicenseService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IDnsTemplateService DnsTemplateService { get; set; } = null!;
    [Inject] private IDomainService DomainService { get; set; } = null!;
    [Inject] private IDnsService DnsService { get; set; } = null!;

    /// <summary>
    /// Everything the page shows is passed as LicenseGate's child content, so whether the DNS UI
    /// appears is up to that component and the DnsManager feature flag.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LicenseGate>(0);
        builder.AddComponentParameter(1, "Feature", Feature.DnsManager);
        builder.AddComponentParameter(2, "FeatureName", "DNS Manager");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildPageContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Checks page state in a set order and stops at the first match: no domain selected, a load
    /// still running, no zone, and only then the zone panel. The domain selector is rendered before
    /// these checks, so it stays visible in every state.
    /// </summary>
    private void BuildPageContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SolrovexPageHeader>(4);
        builder.AddComponentParameter(5, "Title", "DNS Manager");
        builder.AddComponentParameter(6, "Icon", Icons.Material.Filled.Dns);
        builder.AddComponentParameter(7, "Subtitle", "Zones and DNS records for your domains");
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(9);
        builder.AddComponentParameter(10, "Class", "pa-3 mb-4");
        builder.AddComponentParameter(11, "Elevation", 1);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)BuildDomainSelect);
        builder.CloseComponent();

        // _domainId is 0 until a domain is chosen, and the "-- Select Domain --" item also sets it
        // back to 0.
        if (_domainId <= 0)
        {
            builder.OpenComponent<MudAlert>(26);
            builder.AddComponentParameter(27, "Severity", Severity.Info);
            builder.AddAttribute(28, "ChildContent", (RenderFragment)(b => b.AddContent(29, "Select a domain to manage its DNS records.")));
            builder.CloseComponent();
            return;
        }

        if (_loading)
        {
            builder.OpenComponent<MudProgressCircular>(30);
            builder.AddComponentParameter(31, "Indeterminate", true);
            builder.AddComponentParameter(32, "Size", Size.Small);
            builder.CloseComponent();
            return;
        }

        // This is reached after a load has finished without setting a zone, for example when the
        // zone lookup or creation threw and the catch in LoadAsync showed a snackbar.
        if (_selectedZone == null)
        {
            builder.OpenComponent<MudAlert>(33);
            builder.AddComponentParameter(34, "Severity", Severity.Warning);
            builder.AddAttribute(35, "ChildContent", (RenderFragment)(b => b.AddContent(36, "No DNS zone could be loaded for this domain.")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudPaper>(37);
        builder.AddComponentParameter(38, "Elevation", 2);
        builder.AddComponentParameter(39, "Class", "pa-3");
        builder.AddAttribute(40, "ChildContent", (RenderFragment)BuildZoneContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Binds the dropdown with Value and ValueChanged instead of two-way binding, so each change
    /// goes through LoadAsync.
    /// </summary>
    private void BuildDomainSelect(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<int>>(13);
        builder.AddComponentParameter(14, "Label", "Domain");
        builder.AddComponentParameter(15, "Value", _domainId);
        // The callback is created with this component as its receiver, so Blazor re-renders the
        // page when the handler yields and again when it finishes, which is how the spinner and
        // then the zone appear.
        builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<int>(this, async value =>
        {
            _domainId = value;
            await LoadAsync();
        }));
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(items =>
        {
            items.OpenComponent<MudSelectItem<int>>(18);
            // The 0 entry lets the user clear the selection. LoadAsync then leaves zone and
            // records null, and the info alert is shown.
            items.AddComponentParameter(19, "Value", 0);
            items.AddAttribute(20, "ChildContent", (RenderFragment)(b => b.AddContent(21, "-- Select Domain --")));
            items.CloseComponent();

            // Lists only the domains kept in OnInitializedAsync, which excludes subdomains.
            foreach (var d in _domains)
            {
                items.OpenComponent<MudSelectItem<int>>(22);
                items.AddComponentParameter(23, "Value", d.Id);
                items.AddAttribute(24, "ChildContent", (RenderFragment)(b => b.AddContent(25, d.Name)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The toolbar is drawn before the null check on _records, so the zone name and buttons are
    /// visible while records are still loading.
    /// </summary>
    private void BuildZoneContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(41);
        builder.AddComponentParameter(42, "Row", true);
        builder.AddComponentParameter(43, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(44, "Wrap", (Wrap?)Wrap.Wrap);
        builder.AddComponentParameter(45, "Class", "mb-3");
        builder.AddAttribute(46, "ChildContent", (RenderFragment)BuildZoneToolbar);
        builder.CloseComponent();

        // _records is null in the gap after LoadAsync sets _selectedZone and before
        // GetRecordsAsync returns.
        if (_records == null)
        {
            builder.OpenComponent<MudProgressCircular>(79);
            builder.AddComponentParameter(80, "Indeterminate", true);
            builder.AddComponentParameter(81, "Size", Size.Small);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudTable<DnsRecord>>(82);
        builder.AddComponentParameter(83, "Items", _records);
        builder.AddComponentParameter(84, "Hover", true);
        builder.AddComponentParameter(85, "Dense", true);
        builder.AddComponentParameter(86, "Striped", true);
        builder.AddAttribute(87, "HeaderContent", (RenderFragment)BuildTableHeader);
        // RowTemplate is a RenderFragment<DnsRecord>, so each row gets its own closure over its
        // record, and that record is what the edit and delete buttons act on.
        builder.AddAttribute(109, "RowTemplate", (RenderFragment<DnsRecord>)(record => row => BuildTableRow(row, record)));
        builder.AddAttribute(153, "NoRecordsContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(154);
            b.AddAttribute(155, "ChildContent", (RenderFragment)(t => t.AddContent(156, "No records in this zone.")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Called only after BuildPageContent has confirmed _selectedZone is set, which is why the zone
    /// name is read with the null-forgiving operator.
    /// </summary>
    private void BuildZoneToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(47);
        builder.AddComponentParameter(48, "Typo", Typo.h6);
        builder.AddAttribute(49, "ChildContent", (RenderFragment)(b => b.AddContent(50, _selectedZone!.ZoneName)));
        builder.CloseComponent();

        builder.OpenComponent<MudSpacer>(52);
        builder.CloseComponent();

        // The template menu is left out completely when no templates were loaded, including when
        // loading them failed during initialization.
        if (_templates.Count > 0)
        {
            builder.OpenComponent<MudMenu>(53);
            builder.AddComponentParameter(54, "Label", "Apply DNS Template");
            builder.AddComponentParameter(55, "StartIcon", Icons.Material.Filled.Dns);
            builder.AddComponentParameter(56, "Variant", Variant.Outlined);
            builder.AddComponentParameter(57, "Color", Color.Secondary);
            builder.AddComponentParameter(58, "Size", Size.Small);
            // Disabled while ConfirmApplyTemplateAsync is running, so a second template cannot be
            // started until the first one has finished.
            builder.AddComponentParameter(59, "Disabled", _applyingTemplate);
            builder.AddAttribute(60, "ChildContent", (RenderFragment)(menu =>
            {
                foreach (var t in _templates)
                {
                    menu.OpenComponent<MudMenuItem>(61);
                    // Each menu item captures its own template t, so clicking an item applies that
                    // template and not the last one in the loop.
                    menu.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmApplyTemplateAsync(t)));
                    menu.AddAttribute(63, "ChildContent", (RenderFragment)(item =>
                    {
                        item.AddContent(64, t.Name);
                        if (t.IsDefault)
                        {
                            item.OpenComponent<MudChip<string>>(65);
                            item.AddComponentParameter(66, "Size", (Size?)Size.Small);
                            item.AddComponentParameter(67, "Color", (Color?)Color.Success);
                            item.AddComponentParameter(68, "Class", "ml-2");
                            item.AddAttribute(69, "ChildContent", (RenderFragment)(c => c.AddContent(70, "Default")));
                            item.CloseComponent();
                        }
                    }));
                    menu.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudButton>(71);
        builder.AddComponentParameter(72, "StartIcon", Icons.Material.Filled.Add);
        builder.AddComponentParameter(73, "Variant", Variant.Filled);
        builder.AddComponentParameter(74, "Color", Color.Primary);
        builder.AddComponentParameter(75, "Size", Size.Small);
        builder.AddComponentParameter(76, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddRecordDialogAsync));
        builder.AddAttribute(77, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(78, "Add Record")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static because it uses only fixed text and reads no page state.
    /// </summary>
    private static void BuildTableHeader(RenderTreeBuilder builder)
    {
        // Each cell uses three consecutive sequence numbers (sequence, +1, +2), and the calls
        // below step by 4. For example, the "Type" cell uses 92, 93 and 94, and the trailing empty
        // header at 108 sits above the actions column.
        void AddHeaderCell(int sequence, string text)
        {
            builder.OpenComponent<MudTh>(sequence);
            builder.AddAttribute(sequence + 1, "ChildContent", (RenderFragment)(b => b.AddContent(sequence + 2, text)));
            builder.CloseComponent();
        }

        AddHeaderCell(88, "Name");
        AddHeaderCell(92, "Type");
        AddHeaderCell(96, "Value");
        AddHeaderCell(100, "TTL");
        AddHeaderCell(104, "Pri");

        builder.OpenComponent<MudTh>(108);
        builder.CloseComponent();
    }

    private void BuildTableRow(RenderTreeBuilder builder, DnsRecord record)
    {
        builder.OpenComponent<MudTd>(110);
        builder.AddComponentParameter(111, "DataLabel", "Name");
        builder.AddAttribute(112, "ChildContent", (RenderFragment)(b => b.AddContent(113, record.Name)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(115);
        builder.AddComponentParameter(116, "DataLabel", "Type");
        builder.AddAttribute(117, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudChip<string>>(118);
            b.AddComponentParameter(119, "Size", (Size?)Size.Small);
            b.AddComponentParameter(120, "Color", (Color?)GetTypeColor(record.Type));
            b.AddAttribute(121, "ChildContent", (RenderFragment)(c => c.AddContent(122, record.Type)));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(124);
        builder.AddComponentParameter(125, "DataLabel", "Value");
        builder.AddComponentParameter(126, "Style", "max-width:220px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;");
        builder.AddAttribute(127, "ChildContent", (RenderFragment)(b => b.AddContent(128, record.Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(130);
        builder.AddComponentParameter(131, "DataLabel", "TTL");
        builder.AddAttribute(132, "ChildContent", (RenderFragment)(b => b.AddContent(133, record.Ttl)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(135);
        builder.AddComponentParameter(136, "DataLabel", "Pri");
        // A record with no priority, which includes most types apart from MX, shows an em dash
        // instead of an empty cell.
        builder.AddAttribute(137, "ChildContent", (RenderFragment)(b => b.AddContent(138, record.Priority.HasValue ? record.Priority.ToString() : "—")));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(140);
        builder.AddAttribute(141, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudIconButton>(142);
            b.AddComponentParameter(143, "Icon", Icons.Material.Filled.Edit);
            b.AddComponentParameter(144, "Color", Color.Primary);
            b.AddComponentParameter(145, "Size", Size.Small);
            b.AddComponentParameter(146, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditRecordDialogAsync(record)));
            b.CloseComponent();

            b.OpenComponent<MudIconButton>(148);
            b.AddComponentParameter(149, "Icon", Icons.Material.Filled.Delete);
            b.AddComponentParameter(150, "Color", Color.Error);
            b.AddComponentParameter(151, "Size", Size.Small);
            b.AddComponentParameter(152, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDeleteAsync(record)));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Domain loading and template loading are handled separately: a failure in the first shows a
    /// snackbar and leaves _domains empty, and a failure in the second is ignored. The query-string
    /// preselection therefore only works if the domains loaded.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var all = await DomainService.GetDomainsAsync();
            // Subdomains are dropped here, so every entry offered in the selector has its own
            // zone.
            _domains = all.Where(d => !d.IsSubdomain).ToList();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading domains: {ex.Message}", Severity.Error);
        }

        try { _templates = await DnsTemplateService.GetTemplatesAsync(); }
        catch { /* templates are optional */ }

        // Pre-select domain from query string (?domainId= or ?zone=).
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(Navigation.Uri).Query);
        // domainId takes priority over zone and is accepted only if it is positive and matches a
        // loaded domain. For example, ?domainId=7 selects domain 7 only when it is in _domains;
        // otherwise the zone parameter is checked next.
        if (int.TryParse(query["domainId"], out var qid) && qid > 0 && _domains.Any(d => d.Id == qid))
        {
            _domainId = qid;
            await LoadAsync();
        }
        else if (query["zone"] is { Length: > 0 } zoneName)
        {
            var match = _domains.FirstOrDefault(d => d.Name.Equals(zoneName, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                _domainId = match.Id;
                await LoadAsync();
            }
        }
    }

    /// <summary>
    /// Finds the zone, creates it if needed, and loads its records for the current _domainId. Each
    /// await is followed by a version check, so if the user picks another domain before this call
    /// finishes, the older call stops and does not overwrite the newer selection.
    /// </summary>
    private async Task LoadAsync()
    {
        // Each call takes a new version number. For example, if the user picks domain A (version
        // 1) and then B (version 2) before A's zones arrive, A's call sees 1 != 2 after its await
        // and returns without touching state.
        var version = ++_loadVersion;
        _selectedZone = null;
        _records      = null;
        // Zone and records are cleared before this check, so going back to "no domain" also clears
        // the previous zone.
        if (_domainId <= 0) return;

        var domain = _domains.FirstOrDefault(d => d.Id == _domainId);
        if (domain == null) return;

        _loading = true;
        try
        {
            if (domain.IsSubdomain)
            {
                Snackbar.Add("Subdomains share their parent domain's DNS zone. Select the parent domain to manage DNS.", Severity.Info);
                _loading = false;
                return;
            }

            var zones = await DnsService.GetZonesAsync();
            // A stale call returns here without resetting _loading, because the finally block only
            // clears the flag when the version still matches; the newer call is responsible for
            // that.
            if (version != _loadVersion) return;
            var zone  = zones.FirstOrDefault(z => z.DomainId == domain.Id);

            // Auto-create zone if it doesn't exist
            zone ??= await DnsService.CreateZoneAsync(domain.Id, domain.Name, domain.OwnerId, true);
            if (version != _loadVersion) return;
            _selectedZone = zone;
            var records   = await DnsService.GetRecordsAsync(zone.Id);
            if (version != _loadVersion) return;
            _records      = records;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading zone: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Only the latest call clears _loading, so an older call finishing late cannot hide
            // the spinner while a newer load is still running.
            if (version == _loadVersion) _loading = false;
        }
    }

    /// <summary>
    /// The dialog is opened with only ZoneId. The DnsRecord it returns is saved through
    /// AddRecordAsync, and the whole record list is then fetched again rather than the new record
    /// being inserted locally.
    /// </summary>
    private async Task OpenAddRecordDialogAsync()
    {
        if (_selectedZone is null) return;

        var parameters = new DialogParameters { ["ZoneId"] = _selectedZone.Id };
        var dialog = await DialogService.ShowAsync<AddRecordDialog>("Add DNS Record", parameters, new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
        var result = await dialog.Result;

        // Matches only a dialog that was confirmed and returned a DnsRecord; a cancelled dialog or
        // any other data type does nothing.
        if (result is { Canceled: false, Data: DnsRecord newRecord })
        {
            try
            {
                await DnsService.AddRecordAsync(newRecord);
                Snackbar.Add("Record added.", Severity.Success);
                // The list is refreshed only if the add succeeded. If the add throws, the existing
                // list is kept and the error is shown in a snackbar.
                _records = await DnsService.GetRecordsAsync(_selectedZone.Id);
            }
            catch (Exception ex) { Snackbar.Add($"Error: {ex.Message}", Severity.Error); }
        }
    }

    private async Task OpenEditRecordDialogAsync(DnsRecord record)
    {
        if (_selectedZone is null) return;

        var parameters = new DialogParameters
        {
            ["ZoneId"]        = _selectedZone.Id,
            ["ExistingRecord"] = record
        };
        var dialog = await DialogService.ShowAsync<AddRecordDialog>("Edit DNS Record", parameters, new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
        var result = await dialog.Result;

        if (result is { Canceled: false, Data: DnsRecord updated })
        {
            try
            {
                await DnsService.UpdateRecordAsync(updated);
                Snackbar.Add("Record updated.", Severity.Success);
                _records = await DnsService.GetRecordsAsync(_selectedZone.Id);
            }
            catch (Exception ex) { Snackbar.Add($"Error: {ex.Message}", Severity.Error); }
        }
    }

    /// <summary>
    /// The record is deleted only when the message box returns true; closing it or pressing Cancel
    /// gives false or null, which the check below treats as no.
    /// </summary>
    private async Task ConfirmDeleteAsync(DnsRecord record)
    {
        var confirm = await DialogService.ShowMessageBox(
            "Confirm Delete",
            $"Delete {record.Type} record '{record.Name}'?",
            yesText: "Delete", cancelText: "Cancel");

        if (confirm != true) return;

        try
        {
            await DnsService.DeleteRecordAsync(record.Id);
            Snackbar.Add("Record deleted.", Severity.Success);
            _records = await DnsService.GetRecordsAsync(_selectedZone!.Id);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Asks for confirmation with a warning that all existing records will be replaced, then calls
    /// the replace operation on the template service and shows how many records were removed and
    /// added.
    /// </summary>
    private async Task ConfirmApplyTemplateAsync(DnsTemplate template)
    {
        if (_selectedZone is null) return;

        var confirm = await DialogService.ShowMessageBox(
            "Apply DNS Template",
            $"Apply template \"{template.Name}\" to {_selectedZone.ZoneName}?\n\n" +
            "⚠️ This will DELETE all existing DNS records for this zone and replace them with the template records. This cannot be undone.",
            yesText: "Apply Template", cancelText: "Cancel");

        if (confirm != true) return;

        // Set before the service call and cleared in finally, so the template menu is enabled
        // again even if applying the template throws.
        _applyingTemplate = true;
        try
        {
            // The service returns the added count first and the removed count second, and the
            // message below shows them in the opposite order.
            var (added, removed) = await DnsTemplateService.ApplyToZoneReplaceAsync(template.Id, _selectedZone.Id);
            Snackbar.Add($"Template applied: {removed} records removed, {added} added.", Severity.Success);
            _records = await DnsService.GetRecordsAsync(_selectedZone.Id);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error applying template: {ex.Message}", Severity.Error);
        }
        finally
        {
            _applyingTemplate = false;
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so a type such as "a" or "SRV" gets the default chip
    /// color.
    /// </summary>
    private static Color GetTypeColor(string type) => type switch
    {
        "A"     => Color.Primary,
        "AAAA"  => Color.Primary,
        "CNAME" => Color.Secondary,
        "MX"    => Color.Warning,
        "TXT"   => Color.Info,
        "NS"    => Color.Dark,
        _       => Color.Default
    };

    /// <summary>
    /// Filled once in OnInitializedAsync with top-level domains only, and used both by the selector
    /// and by the lookups in LoadAsync and the query-string handling.
    /// </summary>
    private List<Domain>      _domains  = new();
    private List<DnsTemplate> _templates = new();
    /// <summary>
    /// Null means records have not been loaded yet. This is different from an empty list, which the
    /// table shows as "No records in this zone."
    /// </summary>
    private List<DnsRecord>?  _records;
    private DnsZone?          _selectedZone;
    /// <summary>
    /// A value of 0 or less means no domain is selected, and this is what the first check in
    /// BuildPageContent looks at.
    /// </summary>
    private int               _domainId;
    private bool              _loading;
    /// <summary>
    /// Incremented on every LoadAsync call, and used as the only way to tell whether a finished
    /// await still belongs to the current selection.
    /// </summary>
    private int               _loadVersion;
    /// <summary>
    /// Read by the template menu's Disabled parameter while a template is being applied.
    /// </summary>
    private bool              _applyingTemplate;
}
