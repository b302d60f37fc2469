/*
 * Shows a page for managing FTP accounts, one domain at a time. The domain list is loaded once at
 * start. Choosing a domain, or passing a positive `domainId` in the query string, sets `_domainId`
 * and fills `_accounts` through `LoadAccountsAsync`. The table rows offer password reset and
 * delete, and a button opens the add dialog. After each successful delete and each add dialog that
 * is not cancelled, the list is fetched again, so `_accounts` reflects the service rather than
 * local edits. The markup is built by hand in `BuildRenderTree` and handed to `LicenseGate` as its
 * child content together with `Feature.FtpManager`.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using SelneVex.Components.Shared;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Ftp;

/// <summary>
/// Without a policy name, `[Authorize]` requires an authenticated user before the router renders
/// the `/ftp` route.
/// </summary>
[Authorize]
[Route("/ftp")]
public class FtpManagerPage : ComponentBase
{
    /// <summary>
    /// Used only to write a newly generated password to the browser clipboard.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ILicenseService LicenseService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IDomainService DomainService { get; set; } = default!;
    [Inject] private IFtpService FtpService { get; set; } = default!;

    /// <summary>
    /// Starts empty and stays empty if loading domains fails, so the selector then offers only the
    /// placeholder item.
    /// </summary>
    private List<Domain> _domains = new();
    /// <summary>
    /// Replaced as a whole by each successful load; a failed load keeps the previous list.
    /// </summary>
    private List<FtpAccount> _accounts = new();
    /// <summary>
    /// Zero means no domain is selected, which matches the placeholder item's value. The render
    /// branch and `LoadAccountsAsync` both treat any value of zero or less as "nothing to show".
    /// </summary>
    private int _domainId;

    /// <summary>
    /// Sequence numbers are fixed literals tied to source position, not to data, so the renderer
    /// can diff frames between renders. For this reason, the loop at 65 reuses 21 for every domain
    /// item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LicenseGate>(0);
        builder.AddComponentParameter(1, "Feature", Feature.FtpManager);
        builder.AddComponentParameter(2, "FeatureName", "FTP Manager");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<SolrovexPageHeader>(4);
            page.AddComponentParameter(5, "Title", "FTP Manager");
            page.AddComponentParameter(6, "Icon", Icons.Material.Filled.SwapVert);
            page.AddComponentParameter(7, "Subtitle", "FTP accounts and access permissions");
            page.CloseComponent();

            page.OpenComponent<MudPaper>(8);
            page.AddComponentParameter(9, "Class", "pa-3 mb-4");
            page.AddComponentParameter(10, "Elevation", 1);
            page.AddAttribute(11, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudSelect<int>>(12);
                paper.AddComponentParameter(13, "Label", "Select Domain");
                paper.AddComponentParameter(14, "Value", _domainId);
                // Sets the selection first, then loads, so `LoadAccountsAsync` reads the new id.
                // Because the callback is created with `this`, the page re-renders after the await
                // finishes. Picking the placeholder (0) skips the load and leaves old accounts in
                // `_accounts`, but they stay hidden because the alert branch renders instead.
                paper.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<int>(this, async value =>
                {
                    _domainId = value;
                    await LoadAccountsAsync();
                }));
                paper.AddAttribute(16, "ChildContent", (RenderFragment)(select =>
                {
                    select.OpenComponent<MudSelectItem<int>>(17);
                    select.AddComponentParameter(18, "Value", 0);
                    select.AddAttribute(19, "ChildContent", (RenderFragment)(item => item.AddContent(20, "-- Select Domain --")));
                    select.CloseComponent();

                    // Each iteration's `d` is captured separately by the item lambda, so each item
                    // shows its own domain name.
                    foreach (var d in _domains)
                    {
                        select.OpenComponent<MudSelectItem<int>>(21);
                        select.AddComponentParameter(22, "Value", d.Id);
                        select.AddAttribute(23, "ChildContent", (RenderFragment)(item => item.AddContent(24, d.Name)));
                        select.CloseComponent();
                    }
                }));
                paper.CloseComponent();
            }));
            page.CloseComponent();

            // For example, after `?domainId=7` or a selection of 7, this shows the add button and
            // the table; at 0 it shows only the info alert.
            if (_domainId > 0)
            {
                page.OpenComponent<MudButton>(25);
                page.AddComponentParameter(26, "Variant", Variant.Filled);
                page.AddComponentParameter(27, "Color", Color.Primary);
                page.AddComponentParameter(28, "Class", "mb-3");
                page.AddComponentParameter(29, "StartIcon", Icons.Material.Filled.Add);
                page.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateDialog));
                page.AddAttribute(31, "ChildContent", (RenderFragment)(button => button.AddContent(32, "Add FTP Account")));
                page.CloseComponent();

                page.OpenComponent<MudTable<FtpAccount>>(33);
                // The current list instance is passed on each render, so a reload that swaps the
                // list shows up on the next render.
                page.AddComponentParameter(34, "Items", _accounts);
                page.AddComponentParameter(35, "Hover", true);
                page.AddComponentParameter(36, "Dense", true);
                page.AddComponentParameter(37, "Striped", true);
                page.AddAttribute(38, "HeaderContent", (RenderFragment)(header =>
                {
                    header.OpenComponent<MudTh>(39);
                    header.AddAttribute(40, "ChildContent", (RenderFragment)(th => th.AddContent(41, "Username")));
                    header.CloseComponent();
                    header.OpenComponent<MudTh>(42);
                    header.AddAttribute(43, "ChildContent", (RenderFragment)(th => th.AddContent(44, "Home Directory")));
                    header.CloseComponent();
                    header.OpenComponent<MudTh>(45);
                    header.AddAttribute(46, "ChildContent", (RenderFragment)(th => th.AddContent(47, "Read")));
                    header.CloseComponent();
                    header.OpenComponent<MudTh>(48);
                    header.AddAttribute(49, "ChildContent", (RenderFragment)(th => th.AddContent(50, "Write")));
                    header.CloseComponent();
                    header.OpenComponent<MudTh>(51);
                    header.AddAttribute(52, "ChildContent", (RenderFragment)(th => th.AddContent(53, "Status")));
                    header.CloseComponent();
                    header.OpenComponent<MudTh>(54);
                    header.AddAttribute(55, "ChildContent", (RenderFragment)(th => th.AddContent(56, "Actions")));
                    header.CloseComponent();
                }));
                // `context` is the account for the row being rendered, and the action lambdas at
                // 172 and 185 capture it for that row.
                page.AddAttribute(57, "RowTemplate", (RenderFragment<FtpAccount>)(context => row =>
                {
                    row.OpenComponent<MudTd>(58);
                    row.AddComponentParameter(59, "DataLabel", "Username");
                    row.AddAttribute(60, "ChildContent", (RenderFragment)(td => td.AddContent(61, context.Username)));
                    row.CloseComponent();

                    row.OpenComponent<MudTd>(62);
                    row.AddComponentParameter(63, "DataLabel", "Home");
                    row.AddAttribute(64, "ChildContent", (RenderFragment)(td => td.AddContent(65, context.HomeDirectory)));
                    row.CloseComponent();

                    row.OpenComponent<MudTd>(66);
                    row.AddComponentParameter(67, "DataLabel", "Read");
                    row.AddAttribute(68, "ChildContent", (RenderFragment)(td =>
                    {
                        td.OpenComponent<MudIcon>(69);
                        td.AddComponentParameter(70, "Icon", context.CanRead ? Icons.Material.Filled.Check : Icons.Material.Filled.Close);
                        td.AddComponentParameter(71, "Color", context.CanRead ? Color.Success : Color.Error);
                        td.AddComponentParameter(72, "Size", Size.Small);
                        td.CloseComponent();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<MudTd>(73);
                    row.AddComponentParameter(74, "DataLabel", "Write");
                    row.AddAttribute(75, "ChildContent", (RenderFragment)(td =>
                    {
                        td.OpenComponent<MudIcon>(76);
                        td.AddComponentParameter(77, "Icon", context.CanWrite ? Icons.Material.Filled.Check : Icons.Material.Filled.Close);
                        td.AddComponentParameter(78, "Color", context.CanWrite ? Color.Success : Color.Error);
                        td.AddComponentParameter(79, "Size", Size.Small);
                        td.CloseComponent();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<MudTd>(80);
                    row.AddComponentParameter(81, "DataLabel", "Status");
                    row.AddAttribute(82, "ChildContent", (RenderFragment)(td =>
                    {
                        td.OpenComponent<MudChip<string>>(83);
                        // An active account gets a green "Active" chip; any other account gets a
                        // default-coloured "Inactive" chip.
                        td.AddComponentParameter(84, "Color", (Color?)(context.IsActive ? Color.Success : Color.Default));
                        td.AddComponentParameter(85, "Size", (Size?)Size.Small);
                        td.AddAttribute(86, "ChildContent", (RenderFragment)(chip => chip.AddContent(87, context.IsActive ? "Active" : "Inactive")));
                        td.CloseComponent();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<MudTd>(88);
                    row.AddComponentParameter(89, "DataLabel", "Actions");
                    row.AddAttribute(90, "ChildContent", (RenderFragment)(td =>
                    {
                        td.OpenComponent<MudTooltip>(91);
                        td.AddComponentParameter(92, "Text", "Reset Password");
                        td.AddAttribute(93, "ChildContent", (RenderFragment)(tip =>
                        {
                            tip.OpenComponent<MudIconButton>(94);
                            tip.AddComponentParameter(95, "Icon", Icons.Material.Filled.Key);
                            tip.AddComponentParameter(96, "Size", Size.Small);
                            tip.AddComponentParameter(97, "Color", Color.Warning);
                            // The whole account is passed because the reset flow shows the
                            // username in both message boxes, while delete needs only the id.
                            tip.AddComponentParameter(98, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResetPasswordAsync(context)));
                            tip.CloseComponent();
                        }));
                        td.CloseComponent();

                        td.OpenComponent<MudTooltip>(99);
                        td.AddComponentParameter(100, "Text", "Delete");
                        td.AddAttribute(101, "ChildContent", (RenderFragment)(tip =>
                        {
                            tip.OpenComponent<MudIconButton>(102);
                            tip.AddComponentParameter(103, "Icon", Icons.Material.Filled.Delete);
                            tip.AddComponentParameter(104, "Size", Size.Small);
                            tip.AddComponentParameter(105, "Color", Color.Error);
                            tip.AddComponentParameter(106, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(context.Id)));
                            tip.CloseComponent();
                        }));
                        td.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                // Shown whenever `_accounts` is empty, including when no load has succeeded yet
                // for the chosen domain.
                page.AddAttribute(107, "NoRecordsContent", (RenderFragment)(empty =>
                {
                    empty.OpenComponent<MudText>(108);
                    empty.AddAttribute(109, "ChildContent", (RenderFragment)(text => text.AddContent(110, "No FTP accounts for this domain.")));
                    empty.CloseComponent();
                }));
                page.CloseComponent();
            }
            else
            {
                page.OpenComponent<MudAlert>(111);
                page.AddComponentParameter(112, "Severity", Severity.Info);
                page.AddAttribute(113, "ChildContent", (RenderFragment)(alert => alert.AddContent(114, "Select a domain to manage its FTP accounts.")));
                page.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Errors from loading domains are swallowed, so the page still renders with an empty
        // selector.
        try { _domains = await DomainService.GetDomainsAsync(); } catch { }

        var uri = new Uri(Navigation.Uri);
        // A missing `domainId` key yields null, and `TryParse` fails on it, so `_domainId` stays
        // 0. Values like "0", "-3" or "abc" are ignored too. "12" preselects domain 12 even if it
        // is not in `_domains`.
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        if (int.TryParse(query["domainId"], out var did) && did > 0)
        {
            _domainId = did;
            await LoadAccountsAsync();
        }
    }

    private async Task LoadAccountsAsync()
    {
        // Guards against fetching for the placeholder or an invalid id. On failure, the exception
        // message is shown as an error snackbar and the previous list is kept.
        if (_domainId <= 0) return;
        try { _accounts = await FtpService.GetAccountsAsync(_domainId); }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task OpenCreateDialog()
    {
        // When no loaded domain matches, for example if domain loading failed, the dialog receives
        // an empty `DocumentRoot`.
        var domain = _domains.FirstOrDefault(d => d.Id == _domainId);
        var p = new DialogParameters
        {
            ["DomainId"] = _domainId,
            ["DocumentRoot"] = domain?.DocumentRoot ?? ""
        };
        // The dialog receives the selected domain id and its document root as parameters.
        var dialog = await DialogService.ShowAsync<FtpAccountFormDialog>("Add FTP Account", p);
        var r = await dialog.Result;
        // Reloads only when the dialog was not cancelled, so closing without saving makes no
        // service call.
        if (!r!.Canceled) await LoadAccountsAsync();
    }

    private async Task ResetPasswordAsync(FtpAccount account)
    {
        // `ShowMessageBox` returns a nullable bool, where only the yes button gives true. The `!=
        // true` check treats both "Cancel" and a dismissed box as no.
        var confirm = await DialogService.ShowMessageBox(
            "Reset FTP Password", $"Generate a new password for '{account.Username}'?",
            yesText: "Reset", cancelText: "Cancel");
        if (confirm != true) return;

        try
        {
            // The new password comes back from the service and is shown only inside the following
            // message box. The component keeps it only in this local variable.
            var newPwd = await FtpService.ResetPasswordAsync(account.Id);
            var copy = await DialogService.ShowMessageBox(
                "New Password",
                $"New password for {account.Username}:\n\n{newPwd}\n\nCopy to clipboard?",
                yesText: "Copy", cancelText: "Close");
            // Choosing "Copy" writes the password to the clipboard; "Close" or dismissing the box
            // leaves it only on screen.
            if (copy == true)
            {
                // This call sits inside the `try`, so a rejected clipboard write surfaces as an
                // error snackbar instead of escaping the handler.
                await JS.InvokeVoidAsync("navigator.clipboard.writeText", newPwd);
                Snackbar.Add("Password copied to clipboard.", Severity.Success);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Deletes by id after confirmation. Only a successful delete triggers the success snackbar and
    /// the reload; a failure shows the exception message and leaves the table as it was.
    /// </summary>
    private async Task DeleteAsync(int id)
    {
        var confirm = await DialogService.ShowMessageBox(
            "Confirm Delete", "Delete this FTP account? The user will lose access immediately.",
            yesText: "Delete", cancelText: "Cancel");
        // Anything other than an explicit "Delete" click, including a dismissed box, skips the
        // delete.
        if (confirm == true)
        {
            try
            {
                await FtpService.DeleteAccountAsync(id);
                Snackbar.Add("FTP account deleted.", Severity.Success);
                await LoadAccountsAsync();
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }
    }
}
