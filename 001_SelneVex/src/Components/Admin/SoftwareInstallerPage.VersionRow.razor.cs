/*
 * Builds the per-version pieces of a software installer row as Blazor render fragments: a label
 * with tag chips, an install status with the installed path, action buttons and an install
 * caption. The fragments read flags on each version entry and the page's shared detection set, and
 * their buttons call the page's own handlers for opening links, browsing files and toggling the
 * install form. Each fragment gives its components fixed sequence numbers so that Blazor's diffing
 * can match them across renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Admin
{
    public partial class SoftwareInstallerPage : ComponentBase
    {
        /// <summary>
        /// Shared by every chip from AddTagChip so that tag chips stay compact beside the body2
        /// label text.
        /// </summary>
        private const string ChipStyle = "height:17px;font-size:.58rem;padding:0 5px;";

        /// <summary>
        /// Custom versions get the fixed text and a single "custom" chip and return early, so the
        /// latest, LTS and EOL tags never appear for them. The two branches use separate sequence
        /// ranges (0–4 and 5–11).
        /// </summary>
        private static RenderFragment VersionLabel(SoftwareVersionEntry ver) => __builder =>
        {
            if (ver.IsCustomVersion)
            {
                __builder.OpenComponent<MudText>(0);
                __builder.AddAttribute(1, "Typo", Typo.body2);
                __builder.AddAttribute(2, "Style", "font-weight:600;color:var(--mud-palette-text-secondary);");
                __builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Custom version")));
                __builder.CloseComponent();
                AddTagChip(__builder, 4, Color.Default, Variant.Outlined, "custom");
                return;
            }

            __builder.OpenComponent<MudText>(5);
            __builder.AddAttribute(6, "Typo", Typo.body2);
            __builder.AddAttribute(7, "Style", "font-weight:600;");
            __builder.AddAttribute(8, "ChildContent", (RenderFragment)(b => b.AddContent(0, ver.Label)));
            __builder.CloseComponent();
            if (ver.IsLatest)
            {
                AddTagChip(__builder, 9, Color.Primary, Variant.Filled, "latest");
            }
            // A version that is both latest and LTS shows only "latest". EOL is checked on its own
            // and can appear beside either tag.
            if (ver.IsLts && !ver.IsLatest)
            {
                AddTagChip(__builder, 10, Color.Info, Variant.Outlined, "LTS");
            }
            if (ver.IsEol)
            {
                AddTagChip(__builder, 11, Color.Warning, Variant.Outlined, "EOL");
            }
        };

        /// <summary>
        /// The region scopes the chip's inner sequence numbers 0–5. The caller's sequence only has
        /// to be unique within its own fragment, so one fragment can hold several chips.
        /// </summary>
        private static void AddTagChip(RenderTreeBuilder builder, int sequence, Color color, Variant variant, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudChip<string>>(0);
            builder.AddAttribute(1, "Size", Size.Small);
            builder.AddAttribute(2, "Color", color);
            builder.AddAttribute(3, "Variant", variant);
            builder.AddAttribute(4, "Style", ChipStyle);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private RenderFragment VersionStatus(InstallableSoftware sw, SoftwareVersionEntry ver) => __builder =>
        {
            // The spinner replaces the status chip for every version of the software while its id
            // is in the detection set. The path caption below is still checked.
            if (_detectingIds.Contains(sw.Id))
            {
                __builder.OpenComponent<MudProgressCircular>(0);
                __builder.AddAttribute(1, "Size", Size.Small);
                __builder.AddAttribute(2, "Indeterminate", true);
                __builder.CloseComponent();
            }
            else
            {
                __builder.AddContent(3, GetStatusChip(ver));
            }
            if (ver.State == InstallState.Installed)
            {
                // The ?? operator falls back only on null. An empty InstalledPath therefore hides
                // the caption even when DefaultInstallPath is set, because "" ?? "C:\x" gives "".
                if (!string.IsNullOrEmpty(ver.InstalledPath ?? ver.DefaultInstallPath))
                {
                    __builder.OpenComponent<MudText>(4);
                    __builder.AddAttribute(5, "Typo", Typo.caption);
                    __builder.AddAttribute(6, "Color", Color.Secondary);
                    __builder.AddAttribute(7, "Style", "font-family:monospace;font-size:.68rem;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;");
                    __builder.AddAttribute(8, "ChildContent", (RenderFragment)(b => b.AddContent(0, ver.InstalledPath ?? ver.DefaultInstallPath)));
                    __builder.CloseComponent();
                }
            }
        };

        /// <summary>
        /// The output depends on the version's state. A download-page button appears only when a
        /// URL is present. Installed versions then get a browse button, and all others get an
        /// Install/Cancel toggle keyed by vKey.
        /// </summary>
        private RenderFragment ActionButtons(InstallableSoftware sw, SoftwareVersionEntry ver, string vKey, bool isExpanded, bool isInstalling) => __builder =>
        {
            if (!string.IsNullOrEmpty(ver.DownloadPageUrl))
            {
                __builder.OpenComponent<MudTooltip>(0);
                __builder.AddAttribute(1, "Text", "Open download page");
                __builder.AddAttribute(2, "ChildContent", (RenderFragment)(b =>
                {
                    b.OpenComponent<MudIconButton>(0);
                    b.AddAttribute(1, "Icon", Icons.Material.Filled.Launch);
                    b.AddAttribute(2, "Size", Size.Small);
                    b.AddAttribute(3, "Color", Color.Primary);
                    b.AddAttribute(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenUrlAsync(ver.DownloadPageUrl)));
                    b.CloseComponent();
                }));
                __builder.CloseComponent();
            }
            if (ver.State == InstallState.Installed)
            {
                __builder.OpenComponent<MudTooltip>(3);
                __builder.AddAttribute(4, "Text", "Browse installed files");
                __builder.AddAttribute(5, "ChildContent", (RenderFragment)(b =>
                {
                    b.OpenComponent<MudIconButton>(0);
                    b.AddAttribute(1, "Icon", Icons.Material.Filled.FolderOpen);
                    b.AddAttribute(2, "Size", Size.Small);
                    // Passes the same installed-or-default path fallback that VersionStatus
                    // displays, so browsing starts where the caption points.
                    b.AddAttribute(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BrowseLocalFileAsync(sw.Id, ver.Label, ver.InstalledPath ?? ver.DefaultInstallPath)));
                    b.CloseComponent();
                }));
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenComponent<MudTooltip>(6);
                __builder.AddAttribute(7, "Text", InstallTooltip(sw, ver, isExpanded));
                __builder.AddAttribute(8, "ChildContent", (RenderFragment)(b =>
                {
                    b.OpenComponent<MudButton>(0);
                    b.AddAttribute(1, "Size", Size.Small);
                    // When the form is open, the button turns into an outlined default-colored
                    // "Cancel" with a close icon. Otherwise it is a filled "Install" with a
                    // download icon, in warning color for EOL versions and primary color for all
                    // others.
                    b.AddAttribute(2, "Variant", isExpanded ? Variant.Outlined : Variant.Filled);
                    b.AddAttribute(3, "Color", isExpanded ? Color.Default : ver.IsEol ? Color.Warning : Color.Primary);
                    b.AddAttribute(4, "StartIcon", isExpanded ? Icons.Material.Filled.Close : Icons.Material.Filled.Download);
                    // Disabled while an install runs, so the form cannot be toggled mid-install.
                    b.AddAttribute(5, "Disabled", isInstalling);
                    b.AddAttribute(6, "Style", "margin-left:4px;");
                    b.AddAttribute(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleInstallForm(vKey)));
                    b.AddAttribute(8, "ChildContent", (RenderFragment)(c => c.AddContent(0, isExpanded ? "Cancel" : "Install")));
                    b.CloseComponent();
                }));
                __builder.CloseComponent();
            }
        };

        /// <summary>
        /// For example, DisplayName "Node" with label "20.1" gives "Install Node 20.1", and a
        /// custom version gives "Install Node — custom version".
        /// </summary>
        private static RenderFragment InstallCaption(InstallableSoftware sw, SoftwareVersionEntry ver) => __builder =>
        {
            __builder.AddContent(0, "Install ");
            __builder.AddContent(1, sw.DisplayName);
            __builder.AddContent(2, " ");
            __builder.AddContent(3, ver.IsCustomVersion ? "— custom version" : ver.Label);
        };
    }
}
