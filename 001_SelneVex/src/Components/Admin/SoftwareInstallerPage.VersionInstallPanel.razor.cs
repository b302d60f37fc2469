/*
 * Builds the expandable install panel for one software version row and runs the install it
 * describes. InstallPanel creates a VersionInstallPanel that renders the fields, and each field
 * writes back into the page's dictionaries keyed by vKey. StartVersionInstallAsync reads those
 * same dictionaries, calls Installer.InstallAsync, and streams progress back into the panel. While
 * an install runs, vKey stays in _installing and its token source stays in _installCts, and both
 * are removed when the call ends. The numeric first arguments in the builders are Blazor sequence
 * numbers and must stay fixed and unique within each builder so renders diff correctly.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Admin;

public partial class SoftwareInstallerPage : ComponentBase
{
    /// <summary>
    /// The expanded install panel of one version row: caption, custom version number, download
    /// URL or server-side file, extraction folder (PHP and Python), silent mode and extra
    /// arguments, install parameters, progress and the Cancel / Install buttons. Every lookup is
    /// keyed by vKey ("swId::versionLabel").
    /// </summary>
    private RenderFragment InstallPanel(InstallableSoftware sw, SoftwareVersionEntry ver, string vKey)
        => new VersionInstallPanel(this, sw, ver, vKey).Render;

    /// <summary>
    /// Static and shared by every custom-version row, because the hint text does not depend on the
    /// row.
    /// </summary>
    private static readonly RenderFragment CustomVersionHint = b => b.AddContent(0,
        "Type a version number; the download URL is built from the official release server.");

    /// <summary>
    /// Installs one version with what its panel holds. A file already on the server wins over the
    /// URL; a custom version installs under the number typed for it.
    /// </summary>
    private async Task StartVersionInstallAsync(InstallableSoftware sw, SoftwareVersionEntry ver, string vKey)
    {
        // When nothing is stored for vKey, this falls back to DirectDownloadUrl, which is the
        // value the URL field shows when untouched, so an unedited field installs what it
        // displays.
        var url = _installUrls.GetValueOrDefault(vKey, ver.DirectDownloadUrl ?? "");
        var localPath = _installLocalPaths.GetValueOrDefault(vKey, "");
        // For a custom version the typed number becomes the label, or an empty string if nothing
        // was typed yet; otherwise the catalog label is used.
        var label = ver.IsCustomVersion ? _customVersionInputs.GetValueOrDefault(vKey, "") : ver.Label;
        var cts = new CancellationTokenSource();
        // The token source is stored under vKey only for the length of this call; the finally
        // block removes it.
        _installCts[vKey] = cts;
        _installing.Add(vKey);
        SetProgress(vKey, 0, "Installing " + sw.DisplayName + " " + label + "…");

        // Each report updates the stored progress for vKey and then asks the page to re-render
        // through InvokeAsync, so the percent and line appear as the installer reports them.
        var progress = new Progress<InstallProgress>(p =>
        {
            SetProgress(vKey, p.Percent, p.Line, p.IsError);
            InvokeAsync(StateHasChanged);
        });

        try
        {
            // A non-blank local path wins: for example, with localPath "C:\x.msi" and a URL also
            // set, userDownloadUrl is null and the local path is sent. A blank URL is sent as null
            // rather than an empty string. installDestPath is null unless the extract folder was
            // edited.
            await Installer.InstallAsync(
                sw.Id,
                progress,
                versionLabel: label,
                userDownloadUrl: string.IsNullOrWhiteSpace(localPath) && !string.IsNullOrWhiteSpace(url) ? url : null,
                localInstallerPath: string.IsNullOrWhiteSpace(localPath) ? null : localPath,
                installDestPath: _installDestPaths.GetValueOrDefault(vKey),
                silentMode: _silentModes.GetValueOrDefault(vKey, false),
                extraInstallArgs: _extraArgs.GetValueOrDefault(vKey),
                installParams: _installParamValues.GetValueOrDefault(vKey),
                ct: cts.Token);

            // Reached only if InstallAsync returns without throwing.
            Snackbar.Add(sw.DisplayName + " " + label + " installed successfully.", Severity.Success);
        }
        catch (Exception ex)
        {
            // Any exception, of whatever type, is shown as a snackbar and left in the panel as an
            // error line with progress reset to 0.
            Snackbar.Add("Installation failed: " + ex.Message, Severity.Error);
            SetProgress(vKey, 0, ex.Message, isError: true);
        }
        finally
        {
            // Runs on success and failure alike, so the row never stays marked as installing. It
            // then re-detects this software id so the row reflects what is actually on the server.
            _installing.Remove(vKey);
            _installCts.Remove(vKey);
            await RedetectSingleAsync(sw.Id);
        }
    }

    /// <summary>
    /// Holds the page and one row's software, version and key so each nested fragment and handler
    /// can be a method group on this instance instead of a closure over those values.
    /// </summary>
    private sealed class VersionInstallPanel
    {
        /// <summary>
        /// Handlers are created with this page as the event receiver, so the page re-renders after
        /// each of them runs.
        /// </summary>
        private readonly SoftwareInstallerPage page;
        private readonly InstallableSoftware sw;
        private readonly SoftwareVersionEntry ver;
        private readonly string vKey;

        internal VersionInstallPanel(SoftwareInstallerPage page, InstallableSoftware sw, SoftwareVersionEntry ver, string vKey)
        {
            this.page = page;
            this.sw = sw;
            this.ver = ver;
            this.vKey = vKey;
        }

        /// <summary>
        /// Renders, in order: caption, optional custom-version hint and input, source grid,
        /// divider, silent-mode row, optional extra arguments, parameters editor, optional
        /// progress, and action buttons.
        /// </summary>
        internal void Render(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudText>(614);
            builder.AddComponentParameter(615, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(616, "Class", "mb-3");
            builder.AddComponentParameter(617, "Color", Color.Primary);
            builder.AddAttribute(618, "ChildContent", InstallCaption(sw, ver));
            builder.CloseComponent();
            // The version-number input appears only for a custom version that has a URL template;
            // a custom version without a template shows no input here.
            if (ver.IsCustomVersion && ver.DownloadUrlTemplate != null)
            {
                builder.OpenComponent<MudAlert>(623);
                builder.AddComponentParameter(624, "Severity", Severity.Info);
                builder.AddComponentParameter(625, "Dense", true);
                builder.AddComponentParameter(626, "Class", "mb-3");
                builder.AddAttribute(627, "ChildContent", CustomVersionHint);
                builder.CloseComponent();
                builder.AddMarkupContent(630, "\n                            ");
                builder.OpenComponent<MudTextField<string>>(631);
                builder.AddComponentParameter(632, "Label", "Version number (e.g. 30.0.0)");
                builder.AddComponentParameter(633, "Placeholder", "30.0.0");
                // Reads back what was typed for this row, defaulting to empty, so the field
                // survives re-renders of a fresh panel instance.
                builder.AddComponentParameter(634, "Value", page._customVersionInputs.GetValueOrDefault<string, string>(vKey, ""));
                builder.AddComponentParameter(635, "ValueChanged", EventCallback.Factory.Create<string>(page, OnCustomVersionInput));
                builder.AddComponentParameter(636, "Variant", Variant.Outlined);
                builder.AddComponentParameter(637, "Margin", Margin.Dense);
                builder.AddComponentParameter(638, "Class", "mb-3");
                // Shows the raw template so the user can see what the typed number is inserted
                // into.
                builder.AddComponentParameter(639, "HelperText", "Builds URL: " + ver.DownloadUrlTemplate);
                builder.CloseComponent();
            }
            builder.OpenComponent<MudGrid>(640);
            builder.AddComponentParameter(641, "Spacing", 2);
            // The grid contents come from BuildSourceGrid on this same instance.
            builder.AddAttribute(642, "ChildContent", new RenderFragment(BuildSourceGrid));
            builder.CloseComponent();
            builder.AddMarkupContent(693, "\n\n                        ");
            builder.OpenComponent<MudDivider>(694);
            builder.AddComponentParameter(695, "Class", "my-3");
            builder.CloseComponent();
            builder.AddMarkupContent(696, "\n                        ");
            builder.OpenComponent<MudStack>(697);
            builder.AddComponentParameter(698, "Row", true);
            builder.AddComponentParameter(699, "AlignItems", (AlignItems?)AlignItems.Center);
            builder.AddComponentParameter(700, "Spacing", 2);
            builder.AddAttribute(701, "ChildContent", new RenderFragment(BuildSilentModeRow));
            builder.CloseComponent();
            // The extra-arguments field exists only while silent mode is on for this row; a
            // missing entry counts as off.
            if (page._silentModes.GetValueOrDefault<string, bool>(vKey))
            {
                builder.OpenComponent<MudTextField<string>>(715);
                builder.AddComponentParameter(716, "Label", "Extra installer arguments (optional)");
                builder.AddComponentParameter(717, "Placeholder", "e.g. /DIR=\"C:\\MyApp\" /TASKS=\"desktopicon\"");
                builder.AddComponentParameter(718, "Value", page._extraArgs.GetValueOrDefault<string, string>(vKey, ""));
                builder.AddComponentParameter(719, "ValueChanged", EventCallback.Factory.Create<string>(page, OnExtraArgsInput));
                builder.AddComponentParameter(720, "Variant", Variant.Outlined);
                builder.AddComponentParameter(721, "Margin", Margin.Dense);
                builder.AddComponentParameter(722, "HelperText", "Space-separated arguments appended after the built-in silent flags");
                builder.AddComponentParameter(723, "Class", "mt-2");
                builder.CloseComponent();
            }
            // The parameter editor is built by the page with the same row data and key.
            builder.AddContent(724, page.ParamsEditor(sw, ver, vKey));
            // The progress block appears only once a progress entry exists for vKey, such as the
            // one set when an install starts.
            if (page._installProgress.TryGetValue(vKey, out var vProg))
            {
                builder.OpenComponent<MudStack>(725);
                builder.AddComponentParameter(726, "Spacing", 1);
                builder.AddComponentParameter(727, "Class", "mt-3");
                // The tuple is copied out of the stored entry so the progress fragment gets this
                // row's percent, line and error flag.
                builder.AddAttribute(728, "ChildContent", RenderInstallProgress((vProg.Pct, vProg.Line, vProg.IsError)));
                builder.CloseComponent();
            }
            builder.OpenComponent<MudStack>(738);
            builder.AddComponentParameter(739, "Row", true);
            builder.AddComponentParameter(740, "Justify", (Justify?)Justify.FlexEnd);
            builder.AddComponentParameter(741, "Spacing", 2);
            builder.AddComponentParameter(742, "Class", "mt-3");
            // The actions receive whether this key is currently installing, so they can render
            // differently while an install runs.
            builder.AddAttribute(743, "ChildContent", page.RenderInstallActions(sw, ver, vKey, page._installing.Contains(vKey), CancelButtonContent));
            builder.CloseComponent();
        }

        internal void OnCustomVersionInput(string v)
        {
            // Forwards the software and version along with the text so the page can act on the
            // typed number for this row.
            page.OnCustomVersionChanged(sw, ver, vKey, v);
        }

        /// <summary>
        /// Lays out the download URL and the server-side path as two half-width items on medium
        /// screens and full width on small ones, plus a full-width extract folder when it applies.
        /// </summary>
        internal void BuildSourceGrid(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudItem>(643);
            builder.AddComponentParameter(644, "xs", 12);
            builder.AddComponentParameter(645, "md", 6);
            builder.AddAttribute(646, "ChildContent", new RenderFragment(BuildDownloadUrlField));
            builder.CloseComponent();
            builder.AddMarkupContent(658, "\n                            ");
            builder.OpenComponent<MudItem>(659);
            builder.AddComponentParameter(660, "xs", 12);
            builder.AddComponentParameter(661, "md", 6);
            builder.AddAttribute(662, "ChildContent", new RenderFragment(BuildLocalPathStack));
            builder.CloseComponent();
            string id = sw.Id;
            // Exact, case-sensitive comparison: only the ids "php" and "python" get the
            // extract-to-folder field.
            if (id == "php" || id == "python")
            {
                builder.OpenComponent<MudItem>(683);
                builder.AddComponentParameter(684, "xs", 12);
                builder.AddAttribute(685, "ChildContent", new RenderFragment(BuildDestPathField));
                builder.CloseComponent();
            }
        }

        internal void BuildDownloadUrlField(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudTextField<string>>(647);
            builder.AddComponentParameter(648, "Label", "Download URL — server will fetch this (not your browser)");
            builder.AddComponentParameter(649, "Placeholder", "https://example.com/installer.msi");
            // Uses the stored URL when present, otherwise the known direct URL, otherwise an empty
            // string.
            builder.AddComponentParameter(650, "Value", page._installUrls.GetValueOrDefault<string, string>(vKey, string.IsNullOrEmpty(ver.DirectDownloadUrl) ? "" : ver.DirectDownloadUrl));
            builder.AddComponentParameter(651, "ValueChanged", EventCallback.Factory.Create<string>(page, OnInstallUrlInput));
            builder.AddComponentParameter(652, "Variant", Variant.Outlined);
            builder.AddComponentParameter(653, "Margin", Margin.Dense);
            // The helper text depends on whether a known direct URL exists, so the user knows if
            // the field was prefilled.
            builder.AddComponentParameter(654, "HelperText", string.IsNullOrEmpty(ver.DirectDownloadUrl) ? "The server downloads this URL — paste a direct .msi / .exe / .zip link" : "Pre-filled with latest known URL — you can change it");
            builder.AddComponentParameter(655, "Adornment", Adornment.End);
            builder.AddComponentParameter(656, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z\"/>");
            // The adornment opens the version's download page, not the URL in the field.
            builder.AddComponentParameter(657, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(page, () => { page.OpenUrlAsync(ver.DownloadPageUrl ?? sw.DownloadPageUrl ?? ""); }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Stores the edit through the page's setter rather than writing the dictionary directly.
        /// </summary>
        internal void OnInstallUrlInput(string v)
        {
            page.SetInstallUrl(vKey, v);
        }

        /// <summary>
        /// Puts the path field and the browse button side by side in a row, stretched to the same
        /// height.
        /// </summary>
        internal void BuildLocalPathStack(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudStack>(663);
            builder.AddComponentParameter(664, "Row", true);
            builder.AddComponentParameter(665, "AlignItems", (AlignItems?)AlignItems.Stretch);
            builder.AddComponentParameter(666, "Spacing", 1);
            builder.AddAttribute(667, "ChildContent", new RenderFragment(BuildLocalPathField));
            builder.CloseComponent();
        }

        internal void BuildLocalPathField(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudTextField<string>>(668);
            builder.AddComponentParameter(669, "Label", "— or — file already on the server (server-side path)");
            builder.AddComponentParameter(670, "Placeholder", "C:\\Downloads\\installer.msi");
            // Defaults to empty, which StartVersionInstallAsync treats as no local file, so the
            // URL is used.
            builder.AddComponentParameter(671, "Value", page._installLocalPaths.GetValueOrDefault<string, string>(vKey, ""));
            builder.AddComponentParameter(672, "ValueChanged", EventCallback.Factory.Create<string>(page, OnLocalPathInput));
            builder.AddComponentParameter(673, "Variant", Variant.Outlined);
            builder.AddComponentParameter(674, "Margin", Margin.Dense);
            builder.AddComponentParameter(675, "HelperText", "Path on the Windows Server — use the folder icon to browse the server");
            // flex:1 lets the text field take the row width left over beside the browse button.
            builder.AddComponentParameter(676, "Style", "flex:1;");
            builder.CloseComponent();
            builder.AddMarkupContent(677, "\n                                    ");
            builder.OpenComponent<MudIconButton>(678);
            builder.AddComponentParameter(679, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm0 12H4V8h16v10z\"/>");
            builder.AddComponentParameter(680, "Title", "Browse server filesystem");
            builder.AddComponentParameter(681, "Style", "margin-top:2px;");
            builder.AddComponentParameter(682, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(page, BrowseLocalInstallerAsync));
            builder.CloseComponent();
        }

        internal void OnLocalPathInput(string v)
        {
            page.SetInstallLocalPath(vKey, v);
        }

        /// <summary>
        /// Opens the page's server file picker for this row, passing the version's default install
        /// path as the second argument.
        /// </summary>
        internal Task BrowseLocalInstallerAsync()
        {
            return page.BrowseInstallerFilePickerAsync(vKey, ver.DefaultInstallPath);
        }

        internal void BuildDestPathField(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudTextField<string>>(686);
            builder.AddComponentParameter(687, "Label", "Extract to folder (on the server)");
            // Shows DefaultInstallPath until the user edits it; only an edit stores a value for
            // vKey.
            builder.AddComponentParameter(688, "Value", page._installDestPaths.GetValueOrDefault<string, string>(vKey, ver.DefaultInstallPath));
            builder.AddComponentParameter(689, "ValueChanged", EventCallback.Factory.Create<string>(page, OnDestPathInput));
            builder.AddComponentParameter(690, "Variant", Variant.Outlined);
            builder.AddComponentParameter(691, "Margin", Margin.Dense);
            // The recommended path is repeated in the helper text so it remains visible after the
            // field is changed.
            builder.AddComponentParameter(692, "HelperText", "Recommended: " + ver.DefaultInstallPath);
            builder.CloseComponent();
        }

        internal void OnDestPathInput(string v)
        {
            page.SetInstallDestPath(vKey, v);
        }

        /// <summary>
        /// Draws the silent-install switch with an explanatory tooltip icon next to it.
        /// </summary>
        internal void BuildSilentModeRow(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudSwitch<bool>>(702);
            builder.AddComponentParameter(703, "Label", "Silent install (no wizard)");
            builder.AddComponentParameter(704, "Color", Color.Primary);
            // A row with no stored choice shows the switch off, matching the false default used at
            // install time.
            builder.AddComponentParameter(705, "Value", page._silentModes.GetValueOrDefault<string, bool>(vKey, false));
            builder.AddComponentParameter(706, "ValueChanged", EventCallback.Factory.Create<bool>(page, OnSilentModeToggled));
            builder.CloseComponent();
            builder.AddMarkupContent(707, "\n                            ");
            builder.OpenComponent<MudTooltip>(708);
            builder.AddComponentParameter(709, "Text", "Silent install runs the installer in headless mode using pre-defined flags (/quiet, /norestart etc). If disabled, the setup wizard appears on the server's RDP desktop and you must interact with it there.");
            builder.AddAttribute(710, "ChildContent", new RenderFragment(iconBuilder =>
            {
                iconBuilder.OpenComponent<MudIcon>(711);
                iconBuilder.AddComponentParameter(712, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11 18h2v-2h-2v2zm1-16C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8zm0-14c-2.21 0-4 1.79-4 4h2c0-1.1.9-2 2-2s2 .9 2 2c0 2-3 1.75-3 5h2c0-2.25 3-2.5 3-5 0-2.21-1.79-4-4-4z\"/>");
                iconBuilder.AddComponentParameter(713, "Size", Size.Small);
                iconBuilder.AddComponentParameter(714, "Color", Color.Secondary);
                iconBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        internal void OnSilentModeToggled(bool v)
        {
            // Toggling decides whether the extra-arguments field is rendered, so the page is
            // redrawn at once.
            page._silentModes[vKey] = v;
            page.StateHasChanged();
        }

        internal void OnExtraArgsInput(string v)
        {
            // Stores the text as typed; StartVersionInstallAsync passes it on as extraInstallArgs.
            page._extraArgs[vKey] = v;
        }
    }
}
