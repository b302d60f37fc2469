/*
 * Builds, in code rather than markup, the two buttons shown for one software version and the
 * progress line shown while it installs. The action fragment wires its text button to
 * ToggleInstallForm and its filled button to StartVersionInstallAsync, both keyed by the version
 * key. The isInstalling flag given by the caller disables the install button and swaps its label,
 * so the caller must re-render with a new value for the button to change. The progress fragment is
 * static and depends only on the tuple it is given.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Serilog;
using System.ServiceProcess;
using SelneVex.Models;

namespace SelneVex.Components.Admin;

public partial class SoftwareInstallerPage : ComponentBase
{
    /// <summary>
    /// Raw SVG inner markup, passed as the install button's StartIcon parameter.
    /// </summary>
    private const string InstallIconSvg =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M20,17H4V5h8V3H4C2.89,3,2,3.89,2,5v12c0,1.1,0.89,2,2,2h4v2h8v-2h4c1.1,0,2-0.9,2-2v-3h-2V17z\"/><polygon points=\"17,14 22,9 20.59,7.59 18,10.17 18,3 16,3 16,10.17 13.41,7.59 12,9\"/></g></g>";

    /// <summary>
    /// Sequence numbers are fixed literals rather than computed values, so Blazor's diff matches
    /// the same frames on every render.
    /// </summary>
    private RenderFragment RenderInstallActions(
        InstallableSoftware sw,
        SoftwareVersionEntry ver,
        string vKey,
        bool isInstalling,
        RenderFragment toggleContent) => builder =>
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Text);
        builder.AddComponentParameter(2, "Color", Color.Default);
        // The lambda captures vKey, so each version's button toggles only its own form.
        builder.AddComponentParameter(3, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleInstallForm(vKey)));
        builder.AddAttribute(4, "ChildContent", toggleContent);
        builder.CloseComponent();

        builder.AddMarkupContent(5, " ");

        builder.OpenComponent<MudButton>(6);
        builder.AddComponentParameter(7, "Variant", Variant.Filled);
        builder.AddComponentParameter(8, "Color", Color.Primary);
        builder.AddComponentParameter(9, "StartIcon", InstallIconSvg);
        // While true, the button cannot be clicked again until the caller renders with false.
        builder.AddComponentParameter(10, "Disabled", isInstalling);
        builder.AddComponentParameter(11, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => StartVersionInstallAsync(sw, ver, vKey)));
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
            content.AddContent(13, isInstalling ? "Installing…" : "Install on Server")));
        builder.CloseComponent();
    };

    private static RenderFragment RenderInstallProgress((int Percent, string Message, bool Failed) progress) => builder =>
    {
        builder.OpenComponent<MudProgressLinear>(0);
        // The cast is needed because the Value parameter takes a double; a Percent of 40 fills 40
        // on the default 0–100 scale.
        builder.AddComponentParameter(1, "Value", (double)progress.Percent);
        // Failed turns both the bar and the caption to the error colour. For example, (100,
        // "Done", false) shows a success bar with a secondary caption.
        builder.AddComponentParameter(2, "Color", progress.Failed ? Color.Error : Color.Success);
        builder.CloseComponent();

        builder.AddMarkupContent(3, " ");

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.caption);
        builder.AddComponentParameter(6, "Color", progress.Failed ? Color.Error : Color.Secondary);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
            content.AddContent(8, progress.Message)));
        builder.CloseComponent();
    };
}
