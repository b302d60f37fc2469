/*
 * Authorized Blazor page at /monitor that shows one domain's disk use and current-month bandwidth
 * against fixed limits. The whole page body is passed as the ChildContent of a LicenseGate tied to
 * the BandwidthMonitor feature. OnInitializedAsync fills the domain list and may take a
 * preselected domain from the domainId query parameter. Choosing a domain in the dropdown or
 * pressing Refresh calls LoadStatsAsync. LoadStatsAsync writes the usage, limit-percentage and
 * logging-flag fields, and BuildRenderTree reads those same fields. _domainId must be set before
 * LoadStatsAsync runs, because it returns early while the id is zero or negative.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;
using SelneVex.Components.Shared;


namespace SelneVex.Components.Monitor;

[Authorize]
[Route("/monitor")]
public class BandwidthMonitorPage : ComponentBase
{
    /// <summary>
    /// Raw SVG path markup, passed as the Icon parameter of the page header; RefreshIcon below is
    /// used the same way as the Refresh button's StartIcon.
    /// </summary>
    private const string MonitorIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M13 2.05v3.03c3.39.49 6 3.39 6 6.92 0 .9-.18 1.75-.48 2.54l2.6 1.53c.56-1.24.88-2.62.88-4.07 0-5.18-3.95-9.45-9-9.95zM12 19c-3.87 0-7-3.13-7-7 0-3.53 2.61-6.43 6-6.92V2.05c-5.06.5-9 4.76-9 9.95 0 5.52 4.47 10 9.99 10 3.31 0 6.24-1.61 8.06-4.09l-2.6-1.53C16.17 17.98 14.21 19 12 19z\"/>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";

    [Inject] private ILicenseService LicenseService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDomainService DomainService { get; set; } = null!;
    [Inject] private IUsageService UsageService { get; set; } = null!;

    /// <summary>
    /// Filled once in OnInitializedAsync; if that call throws, the list stays empty and the
    /// dropdown offers only the placeholder item.
    /// </summary>
    private List<Domain> _domains = new();
    /// <summary>
    /// Zero means no domain is selected. It picks which branch BuildRenderTree renders and guards
    /// LoadStatsAsync.
    /// </summary>
    private int _domainId;
    private long _diskMb;
    /// <summary>
    /// The limits are never reassigned here, so percentages are always relative to 5120 MB of disk
    /// and 102400 MB of monthly bandwidth.
    /// </summary>
    private long _diskLimitMb = 5120;
    private long _bwMb;
    private long _bwLimitMb = 102400;
    /// <summary>
    /// Starts true, so the missing-logging warning stays hidden until a load actually reports that
    /// logging is off.
    /// </summary>
    private bool _bandwidthLoggingEnabled = true;
    /// <summary>
    /// Both percentages are clamped to at most 100 by LoadStatsAsync and stay 0 until a load
    /// succeeds.
    /// </summary>
    private double _diskPct;
    private double _bwPct;

    /// <summary>
    /// Sequence numbers are fixed per source location so the renderer can diff frames. The domain
    /// loop reuses 22–25 on every iteration, which is the expected pattern for a loop body.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LicenseGate>(0);
        builder.AddComponentParameter(1, "Feature", Feature.BandwidthMonitor);
        builder.AddComponentParameter(2, "FeatureName", "Resource Monitor");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<SolrovexPageHeader>(4);
            page.AddComponentParameter(5, "Title", "Bandwidth & Resource Monitor");
            page.AddComponentParameter(6, "Icon", MonitorIcon);
            page.AddComponentParameter(7, "Subtitle", "Per-domain disk and bandwidth usage tracking");
            page.CloseComponent();
            page.AddMarkupContent(8, "\r\n\r\n");

            page.OpenComponent<MudPaper>(9);
            page.AddComponentParameter(10, "Class", "pa-3 mb-4");
            page.AddComponentParameter(11, "Elevation", 1);
            page.AddAttribute(12, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudSelect<int>>(13);
                paper.AddComponentParameter(14, "Label", "Domain");
                paper.AddComponentParameter(15, "Value", _domainId);
                // The callback stores the new id before awaiting LoadStatsAsync, because that
                // method reads _domainId. Creating it with this as receiver makes the component
                // re-render once the load finishes.
                paper.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<int>(this, async value =>
                {
                    _domainId = value;
                    await LoadStatsAsync();
                }));
                paper.AddAttribute(17, "ChildContent", (RenderFragment)(items =>
                {
                    items.OpenComponent<MudSelectItem<int>>(18);
                    // Value 0 matches the "nothing selected" state of _domainId, so picking the
                    // placeholder falls back to the info alert.
                    items.AddComponentParameter(19, "Value", 0);
                    items.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, "-- Select Domain --")));
                    items.CloseComponent();

                    // Each lambda captures its own d, because C# foreach gives every iteration a
                    // fresh variable, so each item shows its own domain name.
                    foreach (var d in _domains)
                    {
                        items.OpenComponent<MudSelectItem<int>>(22);
                        items.AddComponentParameter(23, "Value", d.Id);
                        items.AddAttribute(24, "ChildContent", (RenderFragment)(text => text.AddContent(25, d.Name)));
                        items.CloseComponent();
                    }
                }));
                paper.CloseComponent();
            }));
            page.CloseComponent();

            // The usage cards, optional warning and Refresh button render only for a positive id;
            // otherwise control falls through to the info alert.
            if (_domainId > 0)
            {
                // Shown only after a successful load where the logging check returned false,
                // because bandwidth would read zero in that case.
                if (!_bandwidthLoggingEnabled)
                {
                    page.OpenComponent<MudAlert>(26);
                    page.AddComponentParameter(27, "Severity", Severity.Warning);
                    page.AddComponentParameter(28, "Class", "mb-4");
                    page.AddAttribute(29, "ChildContent", (RenderFragment)(alert =>
                    {
                        alert.AddMarkupContent(30, "\r\n            IIS is not logging the ");
                        alert.AddMarkupContent(31, "<b>sc-bytes</b>/");
                        alert.AddMarkupContent(32, "<b>cs-bytes</b> fields for this site, so bandwidth\r\n            will read 0 regardless of real traffic. New sites created by the panel enable this\r\n            automatically; restart the panel to backfill existing sites, or enable\r\n            \"Bytes Sent\" and \"Bytes Received\" in IIS logging. Only requests logged ");
                        alert.AddMarkupContent(33, "<i>after</i>\r\n            the fields are enabled are counted.\r\n        ");
                    }));
                    page.CloseComponent();
                }

                // Two half-width cards on small screens and wider (full width below that): disk on
                // the left, this month's bandwidth on the right.
                page.OpenComponent<MudGrid>(34);
                page.AddAttribute(35, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<MudItem>(36);
                    grid.AddComponentParameter(37, "xs", 12);
                    grid.AddComponentParameter(38, "sm", 6);
                    grid.AddAttribute(39, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudCard>(40);
                        item.AddAttribute(41, "ChildContent", (RenderFragment)(card =>
                        {
                            card.OpenComponent<MudCardContent>(42);
                            card.AddAttribute(43, "ChildContent", (RenderFragment)(content =>
                            {
                                content.OpenComponent<MudText>(44);
                                content.AddComponentParameter(45, "Typo", Typo.h6);
                                content.AddAttribute(46, "ChildContent", (RenderFragment)(text => text.AddContent(47, "Disk Usage")));
                                content.CloseComponent();
                                content.AddMarkupContent(48, "\r\n                    ");

                                content.OpenComponent<MudText>(49);
                                content.AddComponentParameter(50, "Typo", Typo.h4);
                                // Number and progress bar share GetColor, so the text colour and
                                // the bar colour always agree for the same percentage.
                                content.AddComponentParameter(51, "Color", GetColor(_diskPct));
                                content.AddAttribute(52, "ChildContent", (RenderFragment)(text =>
                                {
                                    text.AddContent(53, _diskMb);
                                    text.AddContent(54, " MB");
                                }));
                                content.CloseComponent();
                                content.AddMarkupContent(55, "\r\n                    ");

                                content.OpenComponent<MudText>(56);
                                content.AddComponentParameter(57, "Typo", Typo.caption);
                                content.AddAttribute(58, "ChildContent", (RenderFragment)(text =>
                                {
                                    text.AddContent(59, "of ");
                                    text.AddContent(60, _diskLimitMb);
                                    text.AddContent(61, " MB (");
                                    // F1 gives one decimal place in the current culture; for
                                    // example 20 becomes "20.0" and 117.18 never appears because
                                    // values are clamped first.
                                    text.AddContent(62, _diskPct.ToString("F1"));
                                    text.AddContent(63, "%)");
                                }));
                                content.CloseComponent();
                                content.AddMarkupContent(64, "\r\n                    ");

                                content.OpenComponent<MudProgressLinear>(65);
                                content.AddComponentParameter(66, "Value", _diskPct);
                                content.AddComponentParameter(67, "Color", GetColor(_diskPct));
                                content.AddComponentParameter(68, "Class", "mt-2");
                                content.CloseComponent();
                            }));
                            card.CloseComponent();
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                    grid.AddMarkupContent(69, "\r\n        ");

                    grid.OpenComponent<MudItem>(70);
                    grid.AddComponentParameter(71, "xs", 12);
                    grid.AddComponentParameter(72, "sm", 6);
                    grid.AddAttribute(73, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudCard>(74);
                        item.AddAttribute(75, "ChildContent", (RenderFragment)(card =>
                        {
                            card.OpenComponent<MudCardContent>(76);
                            card.AddAttribute(77, "ChildContent", (RenderFragment)(content =>
                            {
                                content.OpenComponent<MudText>(78);
                                content.AddComponentParameter(79, "Typo", Typo.h6);
                                content.AddAttribute(80, "ChildContent", (RenderFragment)(text => text.AddContent(81, "Bandwidth (This Month)")));
                                content.CloseComponent();
                                content.AddMarkupContent(82, "\r\n                    ");

                                content.OpenComponent<MudText>(83);
                                content.AddComponentParameter(84, "Typo", Typo.h4);
                                // Same layout as the disk card, driven by _bwMb, _bwLimitMb and
                                // _bwPct instead.
                                content.AddComponentParameter(85, "Color", GetColor(_bwPct));
                                content.AddAttribute(86, "ChildContent", (RenderFragment)(text =>
                                {
                                    text.AddContent(87, _bwMb);
                                    text.AddContent(88, " MB");
                                }));
                                content.CloseComponent();
                                content.AddMarkupContent(89, "\r\n                    ");

                                content.OpenComponent<MudText>(90);
                                content.AddComponentParameter(91, "Typo", Typo.caption);
                                content.AddAttribute(92, "ChildContent", (RenderFragment)(text =>
                                {
                                    text.AddContent(93, "of ");
                                    text.AddContent(94, _bwLimitMb);
                                    text.AddContent(95, " MB (");
                                    text.AddContent(96, _bwPct.ToString("F1"));
                                    text.AddContent(97, "%)");
                                }));
                                content.CloseComponent();
                                content.AddMarkupContent(98, "\r\n                    ");

                                content.OpenComponent<MudProgressLinear>(99);
                                content.AddComponentParameter(100, "Value", _bwPct);
                                content.AddComponentParameter(101, "Color", GetColor(_bwPct));
                                content.AddComponentParameter(102, "Class", "mt-2");
                                content.CloseComponent();
                            }));
                            card.CloseComponent();
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                page.CloseComponent();

                page.OpenComponent<MudButton>(103);
                page.AddComponentParameter(104, "Variant", Variant.Outlined);
                page.AddComponentParameter(105, "Color", Color.Primary);
                page.AddComponentParameter(106, "Class", "mt-4");
                // Refresh reloads with the current _domainId. The mouse event data is ignored
                // because LoadStatsAsync takes no arguments.
                page.AddComponentParameter(107, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadStatsAsync));
                page.AddComponentParameter(108, "StartIcon", RefreshIcon);
                page.AddAttribute(109, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(110, "\r\n        Refresh\r\n    ")));
                page.CloseComponent();
                // Returning here skips the "Select a domain" alert, which is meant only for the
                // no-selection state.
                return;
            }

            page.OpenComponent<MudAlert>(111);
            page.AddComponentParameter(112, "Severity", Severity.Info);
            page.AddAttribute(113, "ChildContent", (RenderFragment)(text => text.AddContent(114, "Select a domain to view resource usage.")));
            page.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Any failure is swallowed, so the page still renders with an empty domain list instead of
        // an error.
        try { _domains = await DomainService.GetDomainsAsync(); } catch { }

        // Pre-select from query param
        var uri = new Uri(Navigation.Uri);
        // A missing domainId key yields null, and TryParse then fails, so no preselection happens.
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        // For example, "?domainId=7" selects 7 and loads it, while "abc", "0" or "-3" are ignored.
        // The id is not checked against _domains, so an id missing from the list can still be
        // loaded.
        if (int.TryParse(query["domainId"], out int id) && id > 0)
        {
            _domainId = id;
            await LoadStatsAsync();
        }
    }

    private async Task LoadStatsAsync()
    {
        // Guards against the placeholder value and an uninitialized id; nothing is reset, so
        // previous stats stay in the fields.
        if (_domainId <= 0) return;
        try
        {
            var now = DateTime.UtcNow;
            // The bandwidth window runs from midnight UTC on the first of the current UTC month to
            // now. A request on the 15th therefore covers days 1 through 15.
            var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);

            // The three calls run one after another. If one throws, the fields already assigned
            // keep their new values, the later ones keep their old values, and the percentages are
            // not recomputed.
            _diskMb = await UsageService.GetDomainDiskUsageMbAsync(_domainId);
            _bwMb = await UsageService.GetDomainBandwidthMbAsync(_domainId, monthStart, now);
            _bandwidthLoggingEnabled = await UsageService.IsBandwidthLoggingEnabledAsync(_domainId);

            // The double cast avoids long division, where 1024 / 5120 would be 0. With the cast,
            // 1024 MB gives 1024 / 5120 * 100 = 20, and 6000 MB gives 117.2, which is clamped to
            // 100. The > 0 check returns 0 instead of dividing by a zero limit.
            _diskPct = _diskLimitMb > 0 ? Math.Min(100, (double)_diskMb / _diskLimitMb * 100) : 0;
            _bwPct = _bwLimitMb > 0 ? Math.Min(100, (double)_bwMb / _bwLimitMb * 100) : 0;
        }
        catch (Exception ex)
        {
            // The exception message is shown as an error toast, and the page keeps whatever values
            // the fields already held.
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Strictly greater-than thresholds: 85.0 is still Warning and 60.0 is still Success, while
    /// 85.1 turns Error and 60.1 turns Warning.
    /// </summary>
    private Color GetColor(double pct) =>
        pct > 85 ? Color.Error : pct > 60 ? Color.Warning : Color.Success;

}
