/*
 * Renders a MudBlazor dialog for editing one reseller's quota limits and saving them through
 * IUserManagementService. OnParametersSet builds a private working copy of the passed quota, or a
 * default one. Each numeric field writes straight into that copy through its ValueChanged
 * callback. The render tree is built by hand, so the disk and bandwidth helper texts and the
 * domain usage bar are recomputed from the copy on every render. Save sends the copy and closes
 * the dialog with an Ok result only if the service call returns, while Cancel closes without
 * sending anything.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Admin;

public class QuotaEditorDialog : ComponentBase
{
    /// <summary>
    /// SVG markup passed as the Icon of the title's MudIcon.
    /// </summary>
    private const string TuneIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17v2h6v-2H3zM3 5v2h10V5H3zm10 16v-2h8v-2h-8v-2h-2v6h2zM7 9v2H3v2h4v2h2V9H7zm14 4v-2H11v2h10zm-6-4h2V7h4V5h-4V3h-2v6z\"/>";

    /// <summary>
    /// Cascaded by MudBlazor when the component is shown through its dialog service. SaveAsync and
    /// Cancel dereference it with the null-forgiving operator, so the component expects to be
    /// hosted that way.
    /// </summary>
    [CascadingParameter] MudDialogInstance? MudDialog { get; set; }

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IUserManagementService UserManagement { get; set; } = null!;

    [Parameter] public string ResellerId { get; set; } = string.Empty;
    [Parameter] public string ResellerName { get; set; } = string.Empty;
    [Parameter] public ResellerQuota? Quota { get; set; }
    /// <summary>
    /// Used only for the usage caption and bar, and not compared with MaxDomains before saving.
    /// </summary>
    [Parameter] public int UsedDomains { get; set; }

    /// <summary>
    /// Working copy that the fields edit and SaveAsync sends. It is a separate object from Quota,
    /// so edits do not change the caller's instance.
    /// </summary>
    private ResellerQuota _quota = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);

        // Sequence numbers are constant literals at each call site, which Blazor's diffing relies
        // on to match frames between renders.
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudStack>(2);
            title.AddAttribute(3, "Row", true);
            title.AddAttribute(4, "AlignItems", (AlignItems?)AlignItems.Center);
            title.AddAttribute(5, "Spacing", 1);
            title.AddAttribute(6, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudIcon>(7);
                stack.AddAttribute(8, "Icon", TuneIcon);
                stack.AddAttribute(9, "Color", Color.Primary);
                stack.CloseComponent();

                stack.OpenComponent<MudText>(10);
                stack.AddAttribute(11, "Typo", Typo.h6);
                stack.AddAttribute(12, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(13, "Quota — ");
                    text.AddContent(14, ResellerName);
                }));
                stack.CloseComponent();
            }));
            title.CloseComponent();
        }));

        builder.AddAttribute(15, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudGrid>(16);
            content.AddAttribute(17, "Spacing", 2);
            content.AddAttribute(18, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(19);
                grid.AddAttribute(20, "xs", 6);
                grid.AddAttribute(21, "ChildContent",
                    NumericField("Max Domains", _quota.MaxDomains, 0, v => _quota.MaxDomains = v));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(22);
                grid.AddAttribute(23, "xs", 6);
                grid.AddAttribute(24, "ChildContent",
                    NumericField("Max Databases", _quota.MaxDatabases, 0, v => _quota.MaxDatabases = v));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(25);
                grid.AddAttribute(26, "xs", 6);
                // T is inferred as long here. The helper text converts megabytes to gigabytes at
                // one decimal, so 1536 MB shows as 1.5 GB, and it is rebuilt on each render after
                // a change.
                grid.AddAttribute(27, "ChildContent",
                    NumericField("Max Disk (MB)", _quota.MaxDiskMb, 0L, v => _quota.MaxDiskMb = v,
                        $"{_quota.MaxDiskMb / 1024d:F1} GB"));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(28);
                grid.AddAttribute(29, "xs", 6);
                grid.AddAttribute(30, "ChildContent",
                    NumericField("Max Bandwidth (MB)", _quota.MaxBandwidthMb, 0L, v => _quota.MaxBandwidthMb = v,
                        $"{_quota.MaxBandwidthMb / 1024d:F1} GB"));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(31);
                grid.AddAttribute(32, "xs", 6);
                grid.AddAttribute(33, "ChildContent",
                    NumericField("Max Email Accounts", _quota.MaxEmailAccounts, 0, v => _quota.MaxEmailAccounts = v));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(34);
                grid.AddAttribute(35, "xs", 6);
                grid.AddAttribute(36, "ChildContent",
                    NumericField("Max FTP Users", _quota.MaxFtpUsers, 0, v => _quota.MaxFtpUsers = v));
                grid.CloseComponent();

                // The whole usage block is left out when no domains are in use.
                if (UsedDomains > 0)
                {
                    grid.OpenComponent<MudItem>(37);
                    grid.AddAttribute(38, "xs", 12);
                    grid.AddAttribute(39, "ChildContent", (RenderFragment)(usage =>
                    {
                        usage.OpenComponent<MudText>(40);
                        usage.AddAttribute(41, "Typo", Typo.caption);
                        usage.AddAttribute(42, "Color", Color.Secondary);
                        usage.AddAttribute(43, "Class", "mb-1");
                        usage.AddAttribute(44, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(45, "Current Usage: ");
                            text.AddContent(46, UsedDomains);
                            text.AddContent(47, " domains used");
                        }));
                        usage.CloseComponent();

                        // percent drives the bar and falls back to 0 when MaxDomains is 0, which
                        // avoids dividing by zero; for example, 30 used of 50 gives 60.
                        var percent = _quota.MaxDomains > 0
                            ? (double)UsedDomains / _quota.MaxDomains * 100d
                            : 0d;
                        // ratio divides by 1 when MaxDomains is 0, so any use against a zero limit
                        // gives a ratio of at least 1 and an Error color even though percent is 0.
                        // With 45 of 50 the ratio is 0.9, which is also Error.
                        var ratio = (double)UsedDomains / (_quota.MaxDomains > 0 ? _quota.MaxDomains : 1);

                        usage.OpenComponent<MudProgressLinear>(48);
                        usage.AddAttribute(49, "Value", percent);
                        usage.AddAttribute(50, "Color", GetUsageColor(ratio));
                        usage.AddAttribute(51, "Rounded", true);
                        usage.AddAttribute(52, "Size", Size.Small);
                        usage.CloseComponent();
                    }));
                    grid.CloseComponent();
                }
            }));
            content.CloseComponent();
        }));

        builder.AddAttribute(53, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(54);
            // Handlers are created with this as receiver, so the component re-renders after each
            // one runs.
            actions.AddAttribute(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(56, "ChildContent", (RenderFragment)(text => text.AddContent(57, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(58);
            actions.AddAttribute(59, "Variant", Variant.Filled);
            actions.AddAttribute(60, "Color", Color.Primary);
            actions.AddAttribute(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(62, "ChildContent", (RenderFragment)(text => text.AddContent(63, "Save Quota")));
            actions.CloseComponent();
        }));

        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one numeric input bound to a quota property. value is read at render time, and
    /// setValue writes the user's edit back into _quota; the EventCallback then re-renders this
    /// component so helper texts and the bar follow the new value.
    /// </summary>
    private RenderFragment NumericField<T>(string label, T value, T min, Action<T> setValue, string? helperText = null) => field =>
    {
        field.OpenComponent<MudNumericField<T>>(0);
        field.AddAttribute(1, "Label", label);
        field.AddAttribute(2, "Min", min);
        field.AddAttribute(3, "Variant", Variant.Outlined);
        // Sequence 4 stays reserved when there is no helper text, which keeps every attribute's
        // sequence number fixed across renders.
        if (helperText != null)
            field.AddAttribute(4, "HelperText", helperText);
        field.AddAttribute(5, "Value", value);
        field.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        field.CloseComponent();
    };

    /// <summary>
    /// Runs on every parameter update, so a new set of parameters replaces _quota and drops any
    /// unsaved edits.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Defaults for a reseller without a quota are 100 * 1024 = 102400 MB (100.0 GB) of disk
        // and 1000 * 1024 = 1024000 MB (1000.0 GB) of bandwidth. In this branch ResellerId on the
        // copy is left unset, and SaveAsync passes the ResellerId parameter separately.
        _quota = Quota == null
            ? new ResellerQuota
            {
                MaxDomains = 50,
                MaxDatabases = 50,
                MaxDiskMb = 100 * 1024,
                MaxBandwidthMb = 1000 * 1024,
                MaxEmailAccounts = 200,
                MaxFtpUsers = 100
            }
            : new ResellerQuota
            {
                ResellerId = Quota.ResellerId,
                MaxDomains = Quota.MaxDomains,
                MaxDatabases = Quota.MaxDatabases,
                MaxDiskMb = Quota.MaxDiskMb,
                MaxBandwidthMb = Quota.MaxBandwidthMb,
                MaxEmailAccounts = Quota.MaxEmailAccounts,
                MaxFtpUsers = Quota.MaxFtpUsers
            };
    }

    /// <summary>
    /// On failure the exception message is shown and the dialog stays open with the edits kept, so
    /// the user can retry.
    /// </summary>
    private async Task SaveAsync()
    {
        try
        {
            await UserManagement.UpdateResellerQuotaAsync(ResellerId, _quota);
            Snackbar.Add("Quota saved.", Severity.Success);
            // Closing with Ok(true) lets the opener tell a save from a cancel.
            MudDialog!.Close(DialogResult.Ok(true));
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Closes with a canceled result, discarding _quota without sending anything.
    /// </summary>
    private void Cancel() => MudDialog!.Cancel();

    /// <summary>
    /// Thresholds on ratio are 0.86 and above for Error, 0.61 up to that for Warning, and Success
    /// below it; for example, 0.6 gives Success and 0.61 gives Warning.
    /// </summary>
    private static Color GetUsageColor(double ratio) =>
        ratio >= 0.86 ? Color.Error : ratio >= 0.61 ? Color.Warning : Color.Success;
}
