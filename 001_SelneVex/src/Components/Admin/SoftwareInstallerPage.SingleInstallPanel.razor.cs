/*
 * Renders the cards of the software installer page and, for any card whose Id is in
 * _expandedSingle, an install panel beneath it. The panel offers a download URL or a server-side
 * file path, a silent-mode switch with optional extra arguments, a parameters editor, live
 * progress, and start and cancel buttons. All per-software state lives in collections keyed by the
 * software Id (_installUrls, _installLocalPaths, _silentModes, _extraArgs, _installProgress,
 * _installing, _expandedSingle, _detectingIds). The fragments read these collections each time
 * they render, and the field callbacks write user edits back into them, so the next render shows
 * the new values. SoftwareCard wraps SoftwareCardBody, which places SingleInstallPanel when
 * expanded; that panel in turn composes InstallSourceFields, LocalInstallerPathField,
 * SilentModeToggle and InstallActions. Installing, uninstalling, browsing, opening links and
 * re-detecting are delegated to other methods of the page.
 */
#pragma warning disable 1591

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Models;

namespace SelneVex.Components.Admin
{
    public partial class SoftwareInstallerPage : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// Draws a progress bar plus a caption from a (Percent, Message, Failed) tuple, and a true
        /// Failed flag turns both red. For example, (40, "Downloading", false) gives a bar at 40 in
        /// the primary colour and a caption in the secondary colour. SoftwareCardBody uses this for
        /// collapsed cards.
        /// </summary>
        private RenderFragment InstallProgressContent((int Percent, string Message, bool Failed) prog) => __builder6 =>
        {
            __builder6.OpenComponent<MudProgressLinear>(252);
            // The integer percent is cast because the bar's Value is a double, and it is not
            // clamped here, so whatever range the progress entry holds is passed straight through.
            __builder6.AddComponentParameter(253, "Value", (double)prog.Percent);
            __builder6.AddComponentParameter(254, "Color", prog.Failed ? Color.Error : Color.Primary);
            __builder6.CloseComponent();
            __builder6.AddMarkupContent(255, "\n                        ");
            __builder6.OpenComponent<MudText>(256);
            __builder6.AddComponentParameter(257, "Typo", Typo.caption);
            __builder6.AddComponentParameter(258, "Color", prog.Failed ? Color.Error : Color.Secondary);
            __builder6.AddAttribute(259, "ChildContent", (RenderFragment)(__builder7 =>
            {
                __builder7.AddContent(260, prog.Message);
            }));
            __builder6.CloseComponent();
        };

        /// <summary>
        /// Body of the expanded install panel, laid out top to bottom: title, source fields,
        /// divider, silent-mode row, optional extra arguments, parameters editor, progress (if
        /// any), then the action buttons. Every field reads and writes its value through the
        /// Id-keyed collections, so the panel keeps its values when it is collapsed and re-opened.
        /// </summary>
        private RenderFragment SingleInstallPanel(InstallableSoftware sw) => __builder5 =>
        {
            __builder5.OpenComponent<MudText>(311);
            __builder5.AddComponentParameter(312, "Typo", Typo.subtitle2);
            __builder5.AddComponentParameter(313, "Class", "mb-3");
            __builder5.AddComponentParameter(314, "Color", Color.Primary);
            __builder5.AddAttribute(315, "ChildContent", (RenderFragment)(__builder6 =>
            {
                __builder6.AddMarkupContent(316, "\n                        Install ");
                __builder6.AddContent(317, sw.DisplayName);
            }));
            __builder5.CloseComponent();
            __builder5.AddMarkupContent(318, "\n\n                    ");
            __builder5.OpenComponent<MudGrid>(319);
            __builder5.AddComponentParameter(320, "Spacing", 2);
            // The MudItem cells produced by InstallSourceFields become the cells of this grid.
            __builder5.AddAttribute(321, "ChildContent", InstallSourceFields(sw));
            __builder5.CloseComponent();
            __builder5.AddMarkupContent(362, "\n\n                    ");
            __builder5.OpenComponent<MudDivider>(363);
            __builder5.AddComponentParameter(364, "Class", "my-3");
            __builder5.CloseComponent();
            __builder5.AddMarkupContent(365, "\n                    ");
            __builder5.OpenComponent<MudStack>(366);
            __builder5.AddComponentParameter(367, "Row", true);
            __builder5.AddComponentParameter(368, "AlignItems", (AlignItems?)AlignItems.Center);
            __builder5.AddComponentParameter(369, "Spacing", 2);
            // Centre alignment keeps the switch and its help icon on one line.
            __builder5.AddAttribute(370, "ChildContent", SilentModeToggle(sw));
            __builder5.CloseComponent();
            // An Id that has never been toggled yields false, so the extra-arguments field appears
            // only after the switch is turned on. SilentModeToggle forces a re-render so the field
            // shows or hides at once.
            if (_silentModes.GetValueOrDefault(sw.Id))
            {
                __builder5.OpenComponent<MudTextField<string>>(384);
                __builder5.AddComponentParameter(385, "Label", "Extra installer arguments (optional)");
                __builder5.AddComponentParameter(386, "Placeholder", "e.g. /DIR=\"C:\\MyApp\" /TASKS=\"desktopicon\"");
                // With no stored entry the field shows an empty string. An entry is created only
                // when the user types.
                __builder5.AddComponentParameter(387, "Value", _extraArgs.GetValueOrDefault(sw.Id, ""));
                __builder5.AddComponentParameter(388, "ValueChanged", EventCallback.Factory.Create<string>(this, v =>
                {
                    // The text goes straight into _extraArgs with no trimming or validation, so an
                    // empty string replaces any earlier value rather than removing the entry.
                    _extraArgs[sw.Id] = v;
                }));
                __builder5.AddComponentParameter(389, "Variant", Variant.Outlined);
                __builder5.AddComponentParameter(390, "Margin", Margin.Dense);
                __builder5.AddComponentParameter(391, "HelperText", "Space-separated arguments appended after the built-in silent flags");
                __builder5.AddComponentParameter(392, "Class", "mt-2");
                __builder5.CloseComponent();
            }
            // The parameters editor is given no version and the package Id as its key.
            __builder5.AddContent(393, ParamsEditor(sw, null, sw.Id));
            // The panel shows its own progress block while an entry exists for this Id. Item1,
            // Item2 and Item3 are the same tuple slots that SoftwareCardBody reads as Pct, Line
            // and IsError: percent, message and failed flag.
            if (_installProgress.TryGetValue(sw.Id, out var sProg))
            {
                __builder5.OpenComponent<MudStack>(394);
                __builder5.AddComponentParameter(395, "Spacing", 1);
                __builder5.AddComponentParameter(396, "Class", "mt-3");
                __builder5.AddAttribute(397, "ChildContent", (RenderFragment)(__builder6 =>
                {
                    __builder6.OpenComponent<MudProgressLinear>(398);
                    __builder6.AddComponentParameter(399, "Value", (double)sProg.Item1);
                    // A failed entry stays red until something else replaces or removes it in
                    // _installProgress.
                    __builder6.AddComponentParameter(400, "Color", sProg.Item3 ? Color.Error : Color.Primary);
                    __builder6.CloseComponent();
                    __builder6.AddMarkupContent(401, "\n                            ");
                    __builder6.OpenComponent<MudText>(402);
                    __builder6.AddComponentParameter(403, "Typo", Typo.caption);
                    __builder6.AddComponentParameter(404, "Color", sProg.Item3 ? Color.Error : Color.Secondary);
                    __builder6.AddAttribute(405, "ChildContent", (RenderFragment)(__builder7 =>
                    {
                        __builder7.AddContent(406, sProg.Item2);
                    }));
                    __builder6.CloseComponent();
                }));
                __builder5.CloseComponent();
            }
            // FlexEnd places the Cancel and start buttons at the right edge of the panel.
            __builder5.OpenComponent<MudStack>(407);
            __builder5.AddComponentParameter(408, "Row", true);
            __builder5.AddComponentParameter(409, "Justify", (Justify?)Justify.FlexEnd);
            __builder5.AddComponentParameter(410, "Spacing", 2);
            __builder5.AddComponentParameter(411, "Class", "mt-3");
            __builder5.AddAttribute(412, "ChildContent", InstallActions(sw));
            __builder5.CloseComponent();
        };

        /// <summary>
        /// Two grid cells, each full width on extra-small screens and half width from md up: the
        /// download URL field, and the server-path row with its browse button.
        /// </summary>
        private RenderFragment InstallSourceFields(InstallableSoftware sw) => __builder6 =>
        {
            __builder6.OpenComponent<MudItem>(322);
            __builder6.AddComponentParameter(323, "xs", 12);
            __builder6.AddComponentParameter(324, "md", 6);
            __builder6.AddAttribute(325, "ChildContent", (RenderFragment)(__builder7 =>
            {
                __builder7.OpenComponent<MudTextField<string>>(326);
                __builder7.AddComponentParameter(327, "Label", "Download URL — server will fetch this (not your browser)");
                __builder7.AddComponentParameter(328, "Placeholder", "https://example.com/installer.msi");
                // Falls back to the catalogue's DirectDownloadUrl only while _installUrls has no
                // key for this Id. Once the user has edited the field, even an empty string stored
                // under the key is shown instead of the pre-filled URL.
                __builder7.AddComponentParameter(329, "Value", _installUrls.GetValueOrDefault(sw.Id, sw.DirectDownloadUrl));
                __builder7.AddComponentParameter(330, "ValueChanged", EventCallback.Factory.Create<string>(this, v =>
                {
                    // Edits go through SetInstallUrl rather than writing _installUrls directly,
                    // unlike the silent-mode and extra-argument fields.
                    SetInstallUrl(sw.Id, v);
                }));
                __builder7.AddComponentParameter(331, "Variant", Variant.Outlined);
                __builder7.AddComponentParameter(332, "Margin", Margin.Dense);
                // The helper text depends on whether the catalogue gave a direct URL: without one,
                // the user is asked to paste a link; with one, they are told it is pre-filled.
                __builder7.AddComponentParameter(333, "HelperText", string.IsNullOrEmpty(sw.DirectDownloadUrl)
                    ? "The server downloads this URL — paste a direct .msi / .exe / .zip link"
                    : "Pre-filled with latest known URL — you can change it");
                __builder7.AddComponentParameter(334, "Adornment", Adornment.End);
                __builder7.AddComponentParameter(335, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z\"/>");
                // The adornment button opens the software's DownloadPageUrl, not the URL typed in
                // the field. The lambda does not await OpenUrlAsync.
                __builder7.AddComponentParameter(336, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    OpenUrlAsync(sw.DownloadPageUrl);
                }));
                __builder7.CloseComponent();
            }));
            __builder6.CloseComponent();
            __builder6.AddMarkupContent(337, "\n                        ");
            __builder6.OpenComponent<MudItem>(338);
            __builder6.AddComponentParameter(339, "xs", 12);
            __builder6.AddComponentParameter(340, "md", 6);
            __builder6.AddAttribute(341, "ChildContent", (RenderFragment)(__builder7 =>
            {
                __builder7.OpenComponent<MudStack>(342);
                __builder7.AddComponentParameter(343, "Row", true);
                __builder7.AddComponentParameter(344, "AlignItems", (AlignItems?)AlignItems.Stretch);
                __builder7.AddComponentParameter(345, "Spacing", 1);
                __builder7.AddAttribute(346, "ChildContent", LocalInstallerPathField(sw));
                __builder7.CloseComponent();
            }));
            __builder6.CloseComponent();
        };

        /// <summary>
        /// The alternative source: a path to an installer already on the server, with a browse
        /// button next to it. flex:1 lets the text field take the row's remaining width, so the
        /// icon button sits at the right.
        /// </summary>
        private RenderFragment LocalInstallerPathField(InstallableSoftware sw) => __builder8 =>
        {
            __builder8.OpenComponent<MudTextField<string>>(347);
            __builder8.AddComponentParameter(348, "Label", "— or — file already on the server (server-side path)");
            __builder8.AddComponentParameter(349, "Placeholder", "C:\\Downloads\\installer.msi");
            // An empty string is shown when no path has been entered for this Id.
            __builder8.AddComponentParameter(350, "Value", _installLocalPaths.GetValueOrDefault(sw.Id, ""));
            __builder8.AddComponentParameter(351, "ValueChanged", EventCallback.Factory.Create<string>(this, v =>
            {
                // Like the URL field, this routes through a setter method instead of writing
                // _installLocalPaths itself.
                SetInstallLocalPath(sw.Id, v);
            }));
            __builder8.AddComponentParameter(352, "Variant", Variant.Outlined);
            __builder8.AddComponentParameter(353, "Margin", Margin.Dense);
            __builder8.AddComponentParameter(354, "HelperText", "Path on the Windows Server — use the folder icon to browse the server");
            __builder8.AddComponentParameter(355, "Style", "flex:1;");
            __builder8.CloseComponent();
            __builder8.AddMarkupContent(356, "\n                                ");
            __builder8.OpenComponent<MudIconButton>(357);
            __builder8.AddComponentParameter(358, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm0 12H4V8h16v10z\"/>");
            __builder8.AddComponentParameter(359, "Title", "Browse server filesystem");
            __builder8.AddComponentParameter(360, "Style", "margin-top:2px;");
            // The browse handler receives the software Id and its DefaultInstallPath. The returned
            // task is awaited by the EventCallback, so the component re-renders once the picker
            // method finishes.
            __builder8.AddComponentParameter(361, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BrowseInstallerFilePickerAsync(sw.Id, sw.DefaultInstallPath)));
            __builder8.CloseComponent();
        };

        /// <summary>
        /// The silent-mode switch for one software item, plus a help icon whose tooltip explains
        /// the two modes. A missing entry reads as false, so installs run with the wizard unless
        /// the user turns this on.
        /// </summary>
        private RenderFragment SilentModeToggle(InstallableSoftware sw) => __builder6 =>
        {
            __builder6.OpenComponent<MudSwitch<bool>>(371);
            __builder6.AddComponentParameter(372, "Label", "Silent install (no wizard)");
            __builder6.AddComponentParameter(373, "Color", Color.Primary);
            __builder6.AddComponentParameter(374, "Value", _silentModes.GetValueOrDefault(sw.Id, false));
            __builder6.AddComponentParameter(375, "ValueChanged", EventCallback.Factory.Create<bool>(this, v =>
            {
                // The value is stored before StateHasChanged so that the re-render of
                // SingleInstallPanel sees the new flag and adds or removes the extra-arguments
                // field.
                _silentModes[sw.Id] = v;
                StateHasChanged();
            }));
            __builder6.CloseComponent();
            __builder6.AddMarkupContent(376, "\n                        ");
            __builder6.OpenComponent<MudTooltip>(377);
            __builder6.AddComponentParameter(378, "Text", "Silent install runs the installer in headless mode using pre-defined flags (/quiet, /norestart etc). If disabled, the setup wizard appears on the server's RDP desktop and you must interact with it there.");
            __builder6.AddAttribute(379, "ChildContent", (RenderFragment)(__builder7 =>
            {
                __builder7.OpenComponent<MudIcon>(380);
                __builder7.AddComponentParameter(381, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11 18h2v-2h-2v2zm1-16C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8zm0-14c-2.21 0-4 1.79-4 4h2c0-1.1.9-2 2-2s2 .9 2 2c0 2-3 1.75-3 5h2c0-2.25 3-2.5 3-5 0-2.21-1.79-4-4-4z\"/>");
                __builder7.AddComponentParameter(382, "Size", Size.Small);
                __builder7.AddComponentParameter(383, "Color", Color.Secondary);
                __builder7.CloseComponent();
            }));
            __builder6.CloseComponent();
        };

        /// <summary>
        /// Buttons at the foot of the panel. Cancel collapses the panel through the same
        /// ToggleSingleExpand the card's button uses, and the filled button starts the install.
        /// </summary>
        private RenderFragment InstallActions(InstallableSoftware sw) => __builder6 =>
        {
            __builder6.OpenComponent<MudButton>(413);
            __builder6.AddComponentParameter(414, "Variant", Variant.Text);
            __builder6.AddComponentParameter(415, "Color", Color.Default);
            __builder6.AddComponentParameter(416, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSingleExpand(sw.Id)));
            // Uses the shared static CancelButtonContent fragment rather than building a new
            // lambda on each render.
            __builder6.AddAttribute(417, "ChildContent", CancelButtonContent);
            __builder6.CloseComponent();
            __builder6.AddMarkupContent(419, "\n                        ");
            __builder6.OpenComponent<MudButton>(420);
            __builder6.AddComponentParameter(421, "Variant", Variant.Filled);
            __builder6.AddComponentParameter(422, "Color", Color.Primary);
            __builder6.AddComponentParameter(423, "StartIcon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M20,17H4V5h8V3H4C2.89,3,2,3.89,2,5v12c0,1.1,0.89,2,2,2h4v2h8v-2h4c1.1,0,2-0.9,2-2v-3h-2V17z\"/><polygon points=\"17,14 22,9 20.59,7.59 18,10.17 18,3 16,3 16,10.17 13.41,7.59 12,9\"/></g></g>");
            // Re-evaluated on each render, so the start button stays disabled while this Id is in
            // _installing; that stops a second start for the same software until it is removed.
            __builder6.AddComponentParameter(424, "Disabled", _installing.Contains(sw.Id));
            __builder6.AddComponentParameter(425, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartSingleInstallAsync(sw)));
            __builder6.AddAttribute(426, "ChildContent", (RenderFragment)(__builder7 =>
            {
                // An item whose State is Installed shows Reinstall; any other state shows the
                // download-and-install label.
                __builder7.AddContent(427, sw.State == InstallState.Installed ? "Reinstall" : "Download & Install on Server");
            }));
            __builder6.CloseComponent();
        };

        /// <summary>
        /// Outer card for one software item. The body comes from SoftwareCardBody, and the element
        /// id is built from the Id, for example Id "git" gives "swcard-git".
        /// </summary>
        private RenderFragment SoftwareCard(InstallableSoftware sw) => __builder2 =>
        {
            __builder2.OpenComponent<MudCard>(428);
            __builder2.AddComponentParameter(429, "Elevation", 2);
            __builder2.AddComponentParameter(430, "Class", "w-100");
            __builder2.AddAttribute(431, "ChildContent", SoftwareCardBody(sw));
            // ToggleSingleExpand scrolls to this id when the card opens.
            __builder2.AddAttribute(432, "id", "swcard-" + sw.Id);
            __builder2.CloseComponent();
        };

        /// <summary>
        /// Static and shared by every card. Sequence number 0 is enough because it is the
        /// fragment's only frame.
        /// </summary>
        private static readonly RenderFragment CancelButtonContent = b => b.AddContent(0, "Cancel");

        /// <summary>
        /// Header with the state chips, description, the last progress line, the action buttons
        /// and, while expanded, the single install panel.
        /// </summary>
        private RenderFragment SoftwareCardBody(InstallableSoftware sw) => builder =>
        {
            // Both flags are read once per render, so the header, actions and panel below all
            // agree on the same expanded and busy state.
            bool expanded = _expandedSingle.Contains(sw.Id);
            bool busy = _installing.Contains(sw.Id);

            // Each nested lambda has its own sequence counter starting at 0. Within one builder
            // the numbers only need to be fixed per code location, which is why the conditional
            // branches keep their own numbers whether or not they render.
            builder.OpenComponent<MudCardHeader>(0);
            builder.AddAttribute(1, "CardHeaderContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudStack>(0);
                header.AddComponentParameter(1, "Row", true);
                header.AddComponentParameter(2, "AlignItems", AlignItems.Center);
                header.AddComponentParameter(3, "Spacing", 2);
                header.AddComponentParameter(4, "Wrap", Wrap.Wrap);
                header.AddComponentParameter(5, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudText>(0);
                    row.AddComponentParameter(1, "Typo", Typo.subtitle1);
                    row.AddComponentParameter(2, "Style", "font-weight:700;");
                    row.AddComponentParameter(3, "ChildContent", (RenderFragment)(t => t.AddContent(0, sw.DisplayName)));
                    row.CloseComponent();
                    // The Required chip appears only for items flagged IsRequired. Its inline
                    // style shrinks it to fit beside the title.
                    if (sw.IsRequired)
                    {
                        row.OpenComponent<MudChip<string>>(4);
                        row.AddComponentParameter(5, "Size", Size.Small);
                        row.AddComponentParameter(6, "Color", Color.Error);
                        row.AddComponentParameter(7, "Variant", Variant.Outlined);
                        row.AddComponentParameter(8, "Style", "height:18px;font-size:.6rem;padding:0 5px;");
                        row.AddComponentParameter(9, "ChildContent", RequiredChipContent);
                        row.CloseComponent();
                    }
                    row.AddContent(10, RenderMethodChip(sw));
                    // A null InstalledVersion is passed as an empty string, so RenderStatusChip
                    // always receives a string.
                    row.AddContent(11, RenderStatusChip(sw.State, sw.InstalledVersion ?? ""));
                }));
                header.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudCardContent>(2);
            builder.AddComponentParameter(3, "Style", "padding-top:0;");
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudText>(0);
                content.AddComponentParameter(1, "Typo", Typo.caption);
                content.AddComponentParameter(2, "Color", Color.Secondary);
                content.AddComponentParameter(3, "ChildContent", (RenderFragment)(t => t.AddContent(0, sw.Description)));
                content.CloseComponent();
                // An indeterminate bar is shown while a detection for this particular Id is in
                // progress.
                if (_detectingIds.Contains(sw.Id))
                {
                    content.OpenComponent<MudProgressLinear>(4);
                    content.AddComponentParameter(5, "Indeterminate", true);
                    content.AddComponentParameter(6, "Class", "mt-2");
                    content.CloseComponent();
                }
                // While expanded, the panel shows the progress itself.
                if (!expanded && _installProgress.TryGetValue(sw.Id, out var prog))
                    content.AddContent(7, InstallProgressContent((prog.Pct, prog.Line, prog.IsError)));
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudCardActions>(5);
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(actions =>
            {
                // The Download page button appears only when the item has a DownloadPageUrl.
                if (!string.IsNullOrEmpty(sw.DownloadPageUrl))
                {
                    actions.OpenComponent<MudButton>(0);
                    actions.AddComponentParameter(1, "Size", Size.Small);
                    actions.AddComponentParameter(2, "Variant", Variant.Outlined);
                    actions.AddComponentParameter(3, "StartIcon", Icons.Material.Filled.OpenInNew);
                    actions.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenUrlAsync(sw.DownloadPageUrl); }));
                    actions.AddComponentParameter(5, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Download page")));
                    actions.CloseComponent();
                }
                // Label selection: an expanded card shows Cancel; otherwise Installed shows
                // Reinstall and any other state shows Install. The button is filled and
                // secondary-coloured while expanded. It is disabled while busy, so a card can be
                // neither opened nor collapsed during an install.
                actions.OpenComponent<MudButton>(6);
                actions.AddComponentParameter(7, "Size", Size.Small);
                actions.AddComponentParameter(8, "Variant", expanded ? Variant.Filled : Variant.Outlined);
                actions.AddComponentParameter(9, "Color", expanded ? Color.Secondary : Color.Primary);
                actions.AddComponentParameter(10, "Disabled", busy);
                actions.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSingleExpand(sw.Id)));
                actions.AddComponentParameter(12, "ChildContent", (RenderFragment)(t => t.AddContent(0,
                    expanded ? "Cancel" : sw.State == InstallState.Installed ? "Reinstall" : "Install")));
                actions.CloseComponent();
                // Uninstall is offered only for Installed items, is disabled while busy, and goes
                // through ConfirmUninstallAsync.
                if (sw.State == InstallState.Installed)
                {
                    actions.OpenComponent<MudButton>(13);
                    actions.AddComponentParameter(14, "Size", Size.Small);
                    actions.AddComponentParameter(15, "Variant", Variant.Outlined);
                    actions.AddComponentParameter(16, "Color", Color.Error);
                    actions.AddComponentParameter(17, "Disabled", busy);
                    actions.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmUninstallAsync(sw)));
                    actions.AddComponentParameter(19, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Uninstall")));
                    actions.CloseComponent();
                }
                actions.OpenComponent<MudIconButton>(20);
                actions.AddComponentParameter(21, "Icon", Icons.Material.Filled.Refresh);
                actions.AddComponentParameter(22, "Size", Size.Small);
                // Re-detect is blocked while this item is being detected or while a detect-all run
                // is active (_detectingAll), so only one detection of an item runs at a time from
                // this button.
                actions.AddComponentParameter(23, "Disabled", _detectingIds.Contains(sw.Id) || _detectingAll);
                actions.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RedetectSingleAsync(sw.Id)));
                actions.AddComponentParameter(25, "Title", "Re-detect");
                actions.CloseComponent();
            }));
            builder.CloseComponent();

            // The install panel is added after the card actions only while expanded. The progress
            // line in the card content is skipped in that case, so progress appears only once.
            if (expanded)
            {
                builder.OpenComponent<MudPaper>(7);
                builder.AddComponentParameter(8, "Outlined", true);
                builder.AddComponentParameter(9, "Style", "margin:0 16px 12px;padding:16px;border-radius:8px;");
                builder.AddComponentParameter(10, "ChildContent", SingleInstallPanel(sw));
                builder.CloseComponent();
            }
        };
    }
}
#pragma warning restore 1591
