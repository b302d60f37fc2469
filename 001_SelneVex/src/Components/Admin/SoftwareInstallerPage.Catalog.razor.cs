/*
 * Builds part of an admin page for installing server software in C# rather than Razor markup: a
 * header with the last scan time and a Detect All button, summary chips, per-category lists of
 * software cards, a progress line for versions, and an editor for install options. Each catalog
 * section filters the shared _catalog and passes each matching entry to a card builder. AutoCard
 * picks the versioned card for entries with several versions. Option values live in
 * _installParamValues, keyed first by a caller-supplied key and then by parameter key. Text fields
 * read them through GetParamValue and write through OnParamChanged, and ParamPreview turns the
 * same values into a masked command line.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Models;

namespace SelneVex.Components.Admin;

public partial class SoftwareInstallerPage : ComponentBase
{
    // ── Icons ────────────────────────────────────────────────────────
    private const string ScanningIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M6,2l0.01,6L10,12l-3.99,4.01L6,22h12v-6l-4-4l4-3.99V2H6z M16,16.5V20H8v-3.5l4-4L16,16.5z\"/></g>";

    /// <summary>
    /// Inline SVG markup passed as Icon parameters. The Detect All button shows DetectIcon when
    /// idle and ScanningIcon while _detectingAll is set.
    /// </summary>
    private const string DetectIcon =
        "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><path d=\"M7,9H2V7h5V9z M7,12H2v2h5V12z M20.59,19l-3.83-3.83C15.96,15.69,15.02,16,14,16c-2.76,0-5-2.24-5-5s2.24-5,5-5s5,2.24,5,5 c0,1.02-0.31,1.96-0.83,2.75L22,17.59L20.59,19z M17,11c0-1.65-1.35-3-3-3s-3,1.35-3,3s1.35,3,3,3S17,12.65,17,11z M2,19h10v-2H2 V19z\"/></g>";

    private const string InstalledIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";

    private const string MissingIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 11v2h10v-2H7zm5-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>";

    private const string EolIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>";

    // ── Header: last scan time and "Detect All" ──────────────────────
    private RenderFragment HeaderActions => builder =>
    {
        // The caption appears only after a scan has set _lastDetected. The time is converted to
        // local time and shown as 24-hour HH:mm:ss, for example "Last scan: 14:05:09".
        if (_lastDetected.HasValue)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.caption);
            builder.AddComponentParameter(2, "Style", "color:rgba(255,255,255,.65);");
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(0, "Last scan: ");
                content.AddContent(1, _lastDetected.Value.ToLocalTime().ToString("HH:mm:ss"));
            }));
            builder.CloseComponent();
        }

        // The button's sequence numbers continue from 4 whether or not the caption above was
        // emitted. This keeps them fixed per source position, as Blazor's diffing requires. The
        // button is disabled while _detectingAll is true, which prevents a second DetectAllAsync
        // from starting during a scan.
        builder.OpenComponent<MudButton>(4);
        builder.AddComponentParameter(5, "Variant", Variant.Filled);
        builder.AddComponentParameter(6, "Color", Color.Surface);
        builder.AddComponentParameter(7, "StartIcon", _detectingAll ? ScanningIcon : DetectIcon);
        builder.AddComponentParameter(8, "Disabled", _detectingAll);
        // The callback is created with this as receiver, so the page re-renders after
        // DetectAllAsync completes and the icon, label and timestamp update.
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DetectAllAsync));
        builder.AddComponentParameter(10, "Style", "font-weight:600;");
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content =>
            content.AddContent(0, _detectingAll ? "Scanning…" : "Detect All")));
        builder.CloseComponent();
    };

    // ── Summary chips ────────────────────────────────────────────────
    private static RenderFragment SummaryChips((int installed, int missing, int eol) summary) => builder =>
    {
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Icon", InstalledIcon);
        builder.AddComponentParameter(2, "Color", Color.Success);
        builder.AddComponentParameter(3, "Variant", Variant.Filled);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(0, summary.installed);
            content.AddContent(1, " installed");
        }));
        builder.CloseComponent();

        // A literal space separates the chips in the rendered markup.
        builder.AddMarkupContent(5, " ");

        builder.OpenComponent<MudChip<string>>(6);
        builder.AddComponentParameter(7, "Icon", MissingIcon);
        builder.AddComponentParameter(8, "Color", Color.Default);
        builder.AddComponentParameter(9, "Variant", Variant.Filled);
        builder.AddComponentParameter(10, "Style", "background:var(--mud-palette-action-disabled-background);color:var(--mud-palette-text-secondary);");
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(0, summary.missing);
            content.AddContent(1, " not installed");
        }));
        builder.CloseComponent();

        // The EOL chip is added only for a positive count. It uses an outlined warning style so it
        // stands apart from the two filled chips.
        if (summary.eol > 0)
        {
            builder.OpenComponent<MudChip<string>>(12);
            builder.AddComponentParameter(13, "Icon", EolIcon);
            builder.AddComponentParameter(14, "Color", Color.Warning);
            builder.AddComponentParameter(15, "Variant", Variant.Outlined);
            builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(0, summary.eol);
                content.AddContent(1, " EOL version(s) installed");
            }));
            builder.CloseComponent();
        }
    };

    // ── Catalog sections ─────────────────────────────────────────────
    private RenderFragment CatalogSection(Func<InstallableSoftware, bool> filter,
                                          Func<InstallableSoftware, RenderFragment> card) => builder =>
    {
        // Every matching entry is added at sequence 0, as is usual for loop output. Without keys,
        // cards are matched by position across renders. Sections do not exclude one another, so an
        // entry is listed in every section whose filter it matches.
        foreach (var sw in _catalog.Where(filter))
            builder.AddContent(0, card(sw));
    };

    /// <summary>
    /// The versioned card is used only when the entry is marked MultiVersion and actually has
    /// versions. For example, a MultiVersion entry with an empty AvailableVersions list falls back
    /// to SoftwareCard.
    /// </summary>
    private RenderFragment AutoCard(InstallableSoftware sw) =>
        sw.MultiVersion && sw.AvailableVersions.Any() ? VersionedSoftwareCard(sw) : SoftwareCard(sw);

    private RenderFragment WebServerSection =>
        CatalogSection(s => s.Category == SoftwareCategory.WebServer, SoftwareCard);

    private RenderFragment FtpDnsSection =>
        CatalogSection(s => s.Category is SoftwareCategory.Ftp or SoftwareCategory.Dns, SoftwareCard);

    /// <summary>
    /// These sections select by Id rather than by category and always use the versioned card,
    /// whatever MultiVersion says.
    /// </summary>
    private RenderFragment DotNetSection =>
        CatalogSection(s => s.Id is "aspnetcore-bundle" or "dotnet-framework", VersionedSoftwareCard);

    private RenderFragment PhpSection =>
        CatalogSection(s => s.Id == "php", VersionedSoftwareCard);

    private RenderFragment NodeSection =>
        CatalogSection(s => s.Id == "nodejs", VersionedSoftwareCard);

    private RenderFragment PythonSection =>
        CatalogSection(s => s.Id == "python", VersionedSoftwareCard);

    /// <summary>
    /// The database and tools sections mix single- and multi-version entries, so AutoCard chooses
    /// the card for each entry.
    /// </summary>
    private RenderFragment DatabaseSection =>
        CatalogSection(s => s.Category == SoftwareCategory.Database, AutoCard);

    private RenderFragment ToolsSection =>
        CatalogSection(s => s.Category == SoftwareCategory.Tools, AutoCard);

    private RenderFragment MailSection =>
        CatalogSection(s => s.Category == SoftwareCategory.Mail, SoftwareCard);

    // ── Cards ────────────────────────────────────────────────────────
    private RenderFragment VersionedSoftwareCard(InstallableSoftware sw) => builder =>
    {
        // Wraps the shared SoftwareCardContent in a full-width card with elevation 2.
        builder.OpenComponent<MudCard>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Class", "w-100");
        builder.AddComponentParameter(3, "ChildContent", SoftwareCardContent(sw));
        builder.CloseComponent();
    };

    // ── Version progress ─────────────────────────────────────────────
    private static RenderFragment VersionProgress((int percent, string message, bool failed) progress) => builder =>
    {
        builder.OpenComponent<MudProgressLinear>(0);
        // The percent is passed as a double because builder parameters are assigned without
        // conversion.
        builder.AddComponentParameter(1, "Value", (double)progress.percent);
        // The failed flag switches both the bar and the message to the error colour. For example,
        // (40, "Downloading", false) renders a primary bar at 40 with a secondary caption.
        builder.AddComponentParameter(2, "Color", progress.failed ? Color.Error : Color.Primary);
        builder.CloseComponent();

        builder.AddMarkupContent(3, " ");

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.caption);
        builder.AddComponentParameter(6, "Color", progress.failed ? Color.Error : Color.Secondary);
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content =>
            content.AddContent(0, progress.message)));
        builder.CloseComponent();
    };

    // ── Install parameters editor ────────────────────────────────────
    private RenderFragment ParamsEditor(InstallableSoftware sw, SoftwareVersionEntry? ver, string key)
    {
        // A software entry with no install parameters yields an empty fragment, so the card shows
        // no divider, header or preview.
        if (sw.InstallParameters.Count == 0)
            return _ => { };

        return builder =>
        {
            builder.OpenElement(0, "div");

            builder.OpenComponent<MudDivider>(1);
            builder.AddComponentParameter(2, "Class", "my-3");
            builder.CloseComponent();

            builder.OpenComponent<MudStack>(3);
            builder.AddComponentParameter(4, "Row", true);
            builder.AddComponentParameter(5, "AlignItems", AlignItems.Center);
            builder.AddComponentParameter(6, "Spacing", 1);
            builder.AddComponentParameter(7, "Class", "mb-2");
            builder.AddComponentParameter(8, "ChildContent", ParamsHeader);
            builder.CloseComponent();

            builder.OpenComponent<MudGrid>(9);
            builder.AddComponentParameter(10, "Spacing", 2);
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(grid =>
            {
                foreach (var p in sw.InstallParameters)
                {
                    grid.OpenComponent<MudItem>(0);
                    // Each field takes the full width on extra-small screens and half the width
                    // from the small breakpoint up.
                    grid.AddComponentParameter(1, "xs", 12);
                    grid.AddComponentParameter(2, "sm", 6);
                    grid.AddComponentParameter(3, "ChildContent", ParamField(sw, ver, key, p));
                    grid.CloseComponent();
                }
            }));
            builder.CloseComponent();

            // The preview is computed inside the fragment, so every render reflects the values
            // typed so far. It is shown only when at least one non-blank value exists.
            var preview = ParamPreview(sw, key);
            if (!string.IsNullOrWhiteSpace(preview))
            {
                builder.OpenComponent<MudText>(12);
                builder.AddComponentParameter(13, "Typo", Typo.caption);
                builder.AddComponentParameter(14, "Color", Color.Secondary);
                builder.AddComponentParameter(15, "Class", "mt-3 mb-1");
                builder.AddComponentParameter(16, "ChildContent", PreviewLabel);
                builder.CloseComponent();

                builder.OpenComponent<MudPaper>(17);
                builder.AddComponentParameter(18, "Outlined", true);
                builder.AddComponentParameter(19, "Style", "padding:8px 12px;font-family:'Cascadia Code','Fira Code',monospace;font-size:.72rem;white-space:pre-wrap;word-break:break-all;background:var(--mud-palette-background);");
                builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(0, "span");
                    content.AddAttribute(1, "style", "color:var(--mud-palette-text-secondary);");
                    // The command line is written as plain content rather than markup, so entered
                    // values are HTML-encoded. The software Id plus "-installer" is prefixed in a
                    // muted colour.
                    content.AddContent(2, sw.Id);
                    content.AddContent(3, "-installer");
                    content.CloseElement();
                    content.AddContent(4, " ");
                    content.AddContent(5, preview);
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();
        };
    }

    private RenderFragment ParamField(InstallableSoftware sw, SoftwareVersionEntry? ver, string key, InstallParameter p) => builder =>
    {
        builder.OpenComponent<MudTextField<string>>(0);
        // Required parameters get a trailing " *" in the label. For example, a required "Port"
        // parameter is labelled "Port *".
        builder.AddComponentParameter(1, "Label", p.Label + (p.Required ? " *" : ""));
        builder.AddComponentParameter(2, "Value", GetParamValue(sw, ver, key, p));
        builder.AddComponentParameter(3, "ValueChanged",
            EventCallback.Factory.Create<string>(this, v => OnParamChanged(key, p.Key, v)));
        builder.AddComponentParameter(4, "InputType",
            p.Type == InstallParamType.Password ? InputType.Password
            : p.Type == InstallParamType.Port ? InputType.Number
            : InputType.Text);
        builder.AddComponentParameter(5, "Variant", Variant.Outlined);
        builder.AddComponentParameter(6, "Margin", Margin.Dense);
        builder.AddComponentParameter(7, "Required", p.Required);
        builder.AddComponentParameter(8, "HelperText", p.HelperText);
        builder.CloseComponent();
    };

    /// <summary>
    /// Built once and shared by every editor, since it depends on no state. The nested text
    /// fragment has its own builder, so its sequence number 8 does not clash with the outer ones.
    /// </summary>
    private static readonly RenderFragment ParamsHeader = builder =>
    {
        builder.OpenComponent<MudIcon>(0);
        builder.AddComponentParameter(1, "Icon", Icons.Material.Filled.Tune);
        builder.AddComponentParameter(2, "Size", Size.Small);
        builder.AddComponentParameter(3, "Color", Color.Primary);
        builder.CloseComponent();
        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(6, "Color", Color.Primary);
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, "Install options")));
        builder.CloseComponent();
    };

    private static readonly RenderFragment PreviewLabel =
        text => text.AddContent(0, "Command preview — review before installing (passwords masked):");

    /// <summary>
    /// The parameters filled in under this key as KEY="value" pairs, passwords masked.
    /// </summary>
    private string ParamPreview(InstallableSoftware sw, string key)
    {
        // With nothing stored under this key, the preview is an empty string, which ParamsEditor
        // treats as nothing to show.
        var values = _installParamValues.GetValueOrDefault(key);
        if (values is null) return "";
        // Pairs follow the order of sw.InstallParameters, not the dictionary's order, and blank
        // values are left out. For example, DB_USER "admin", a password DB_PASS "x" and an empty
        // PORT give DB_USER="admin" DB_PASS="********".
        return string.Join(" ", sw.InstallParameters
            .Where(p => !string.IsNullOrWhiteSpace(values.GetValueOrDefault(p.Key)))
            .Select(p => p.Key + "=\"" + (p.Type == InstallParamType.Password ? "********" : values[p.Key]) + "\""));
    }

    /// <summary>
    /// Returns "" when neither the key nor the parameter has a stored value, so the text field
    /// never receives null.
    /// </summary>
    private string GetParamValue(InstallableSoftware sw, SoftwareVersionEntry? ver, string key, InstallParameter p)
        => _installParamValues.GetValueOrDefault(key)?.GetValueOrDefault(p.Key) ?? "";

    private void OnParamChanged(string key, string paramKey, string value)
    {
        // The inner dictionary for a key is created on first write. Later writes overwrite the
        // previous value, and blank values are stored as entered; ParamPreview skips them.
        if (!_installParamValues.TryGetValue(key, out var values))
            _installParamValues[key] = values = new();
        values[paramKey] = value;
    }
}
