/*
 * A MudBlazor dialog, built by hand with a RenderTreeBuilder, that manages which users can reach
 * one domain. OnInitializedAsync calls RefreshAsync, which fills _users (the rows of the access
 * table) and _availableUsers (domain users not yet granted, offered in the select). Each action
 * calls IDomainUserService or opens a child dialog, then calls RefreshAsync again so the table and
 * the select stay in step. The actions are revoking a row, opening the per-user access dialog,
 * granting the selected user, and creating a new user who is then granted automatically.
 * BuildRenderTree only reads the four private fields; every handler is wired through
 * EventCallback.Factory with this as receiver, so the component re-renders once the handler's task
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Domains
{
    public class DomainUserManagerDialog : ComponentBase
    {
        /// <summary>
        /// Cascaded by the MudBlazor dialog host that shows this component, and used only by Close
        /// to end the dialog with a result.
        /// </summary>
        [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = default!;
        /// <summary>
        /// Passed to every grant, revoke and lookup call, and also used to leave the current domain
        /// out of each row's "Other domains" cell.
        /// </summary>
        [Parameter] public int DomainId { get; set; }
        /// <summary>
        /// Forwarded unchanged to CreateDomainUserDialog as its ParentClientId parameter and used
        /// for nothing else here.
        /// </summary>
        [Parameter] public string DomainOwnerId { get; set; } = default!;
        [Parameter] public string DomainName { get; set; } = string.Empty;

        [Inject] private IDialogService DialogService { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private UserManager<AppUser> UserMgr { get; set; } = default!;
        [Inject] private IDomainUserService DomainUserSvc { get; set; } = default!;

        /// <summary>
        /// Starts true so the first render, which happens while RefreshAsync is still awaiting,
        /// shows the progress bar rather than the "no users" alert.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Replaced wholesale by RefreshAsync; each DomainUserDetail becomes one table row.
        /// </summary>
        private List<DomainUserDetail> _users = new();
        /// <summary>
        /// Two-way bound to the select; null means nothing is chosen and keeps the Grant button
        /// disabled.
        /// </summary>
        private AppUser? _selectedUser;
        /// <summary>
        /// Derived in RefreshAsync as all domain users minus those already in _users, so a user
        /// never appears both in the table and in the select.
        /// </summary>
        private List<AppUser> _availableUsers = new();

        /// <summary>
        /// Sequence numbers are fixed literals per source position, which Blazor's diffing relies
        /// on; any element added here needs its own constant number, though the numbers need not be
        /// contiguous.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "Style", "min-width:560px;");
            builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudStack>(3);
                title.AddComponentParameter(4, "Row", true);
                title.AddComponentParameter(5, "AlignItems", (AlignItems?)AlignItems.Center);
                title.AddComponentParameter(6, "Spacing", 1);
                title.AddAttribute(7, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudIcon>(8);
                    row.AddComponentParameter(9, "Icon", Icons.Material.Filled.SupervisedUserCircle);
                    row.AddComponentParameter(10, "Color", Color.Primary);
                    row.CloseComponent();
                    row.OpenComponent<MudText>(12);
                    row.AddComponentParameter(13, "Typo", Typo.h6);
                    row.AddAttribute(14, "ChildContent", (RenderFragment)(text =>
                    {
                        // The heading prefix is static markup, while DomainName goes through
                        // AddContent and is rendered as encoded text, not interpreted as HTML.
                        text.AddMarkupContent(15, "Domain Users — ");
                        text.AddContent(16, DomainName);
                    }));
                    row.CloseComponent();
                }));
                title.CloseComponent();
            }));
            builder.AddAttribute(17, "DialogContent", (RenderFragment)(content =>
            {
                // This check is independent of the table branch below, so while loading the table
                // also renders: empty on first load, and with the previous rows during a refresh.
                if (_loading)
                {
                    content.OpenComponent<MudProgressLinear>(18);
                    content.AddComponentParameter(19, "Indeterminate", true);
                    content.AddComponentParameter(20, "Color", Color.Primary);
                    content.AddComponentParameter(21, "Class", "mb-3");
                    content.CloseComponent();
                }

                // The alert appears only once loading has finished and no user has access; in
                // every other state the table branch runs.
                if (_users.Count == 0 && !_loading)
                {
                    content.OpenComponent<MudAlert>(22);
                    content.AddComponentParameter(23, "Severity", Severity.Info);
                    content.AddComponentParameter(24, "Dense", true);
                    content.AddComponentParameter(25, "Class", "mb-3");
                    content.AddAttribute(26, "ChildContent", (RenderFragment)(alert =>
                        alert.AddMarkupContent(27, "No domain users have access to this domain yet.")));
                    content.CloseComponent();
                }
                else
                {
                    content.OpenComponent<MudTable<DomainUserDetail>>(28);
                    content.AddComponentParameter(29, "Items", _users);
                    content.AddComponentParameter(30, "Dense", true);
                    content.AddComponentParameter(31, "Hover", true);
                    content.AddComponentParameter(32, "Class", "mb-4");
                    content.AddAttribute(33, "HeaderContent", (RenderFragment)(header =>
                    {
                        header.OpenComponent<MudTh>(34);
                        header.AddAttribute(35, "ChildContent", (RenderFragment)(th => th.AddContent(36, "User")));
                        header.CloseComponent();
                        header.OpenComponent<MudTh>(38);
                        header.AddAttribute(39, "ChildContent", (RenderFragment)(th => th.AddContent(40, "Email")));
                        header.CloseComponent();
                        header.OpenComponent<MudTh>(42);
                        header.AddAttribute(43, "ChildContent", (RenderFragment)(th => th.AddContent(44, "Other domains")));
                        header.CloseComponent();
                        header.OpenComponent<MudTh>(46);
                        header.CloseComponent();
                    }));
                    // The row template receives each item as du, and every closure below captures
                    // that du, so the buttons in a row act on that row's user.
                    content.AddAttribute(47, "RowTemplate", (RenderFragment<DomainUserDetail>)(du => row =>
                    {
                        row.OpenComponent<MudTd>(48);
                        row.AddAttribute(49, "ChildContent", (RenderFragment)(td =>
                        {
                            td.OpenComponent<MudStack>(50);
                            td.AddComponentParameter(51, "Row", true);
                            td.AddComponentParameter(52, "AlignItems", (AlignItems?)AlignItems.Center);
                            td.AddComponentParameter(53, "Spacing", 1);
                            td.AddAttribute(54, "ChildContent", (RenderFragment)(stack =>
                            {
                                stack.OpenComponent<MudAvatar>(55);
                                stack.AddComponentParameter(56, "Size", Size.Small);
                                stack.AddComponentParameter(57, "Color", Color.Tertiary);
                                stack.AddComponentParameter(58, "Style", "font-size:0.7rem;");
                                stack.AddAttribute(59, "ChildContent", (RenderFragment)(avatar =>
                                    avatar.AddContent(60, Initials(du.User.FullName))));
                                stack.CloseComponent();
                                stack.OpenComponent<MudText>(62);
                                stack.AddAttribute(63, "ChildContent", (RenderFragment)(text =>
                                    text.AddContent(64, du.User.FullName)));
                                stack.CloseComponent();
                            }));
                            td.CloseComponent();
                        }));
                        row.CloseComponent();

                        row.OpenComponent<MudTd>(66);
                        row.AddAttribute(67, "ChildContent", (RenderFragment)(td => td.AddContent(68, du.User.Email)));
                        row.CloseComponent();

                        row.OpenComponent<MudTd>(70);
                        row.AddAttribute(71, "ChildContent", (RenderFragment)(td =>
                        {
                            // Domain lists are filtered per row at render time. Example: a user
                            // assigned to domains 3, 5 and 7, seen in the dialog for domain 5,
                            // gets others = 3 and 7, shown as a "+2 more" chip whose tooltip lists
                            // both names joined with commas.
                            var others = du.AssignedDomains.Where(d => d.Id != DomainId).ToList();
                            if (others.Count > 0)
                            {
                                td.OpenComponent<MudTooltip>(72);
                                td.AddComponentParameter(73, "Text", string.Join(", ", others.Select(d => d.Name)));
                                td.AddAttribute(74, "ChildContent", (RenderFragment)(tip =>
                                {
                                    tip.OpenComponent<MudChip<string>>(75);
                                    tip.AddComponentParameter(76, "Size", (Size?)Size.Small);
                                    tip.AddComponentParameter(77, "Color", (Color?)Color.Default);
                                    tip.AddAttribute(78, "ChildContent", (RenderFragment)(chip =>
                                    {
                                        chip.AddMarkupContent(79, "+");
                                        chip.AddContent(80, others.Count);
                                        chip.AddMarkupContent(81, " more");
                                    }));
                                    tip.CloseComponent();
                                }));
                                td.CloseComponent();
                                // Returning here skips the "this domain only" caption, which
                                // appears only when the user has no other domain.
                                return;
                            }

                            td.OpenComponent<MudText>(82);
                            td.AddComponentParameter(83, "Typo", Typo.caption);
                            td.AddComponentParameter(84, "Color", Color.Secondary);
                            td.AddAttribute(85, "ChildContent", (RenderFragment)(text => text.AddContent(86, "this domain only")));
                            td.CloseComponent();
                        }));
                        row.CloseComponent();

                        row.OpenComponent<MudTd>(88);
                        row.AddAttribute(89, "ChildContent", (RenderFragment)(td =>
                        {
                            td.OpenComponent<MudTooltip>(90);
                            td.AddComponentParameter(91, "Text", "Revoke access to this domain");
                            td.AddAttribute(92, "ChildContent", (RenderFragment)(tip =>
                            {
                                tip.OpenComponent<MudIconButton>(93);
                                tip.AddComponentParameter(94, "Icon", Icons.Material.Filled.RemoveCircleOutline);
                                tip.AddComponentParameter(95, "Size", Size.Small);
                                tip.AddComponentParameter(96, "Color", Color.Error);
                                // The lambda captures this row's user id; revoking calls the
                                // service for this DomainId only and then refreshes, so the user
                                // moves back into the select.
                                tip.AddComponentParameter(97, "OnClick",
                                    EventCallback.Factory.Create<MouseEventArgs>(this, () => RevokeAsync(du.User.Id)));
                                tip.CloseComponent();
                            }));
                            td.CloseComponent();

                            td.OpenComponent<MudTooltip>(99);
                            td.AddComponentParameter(100, "Text", "Manage all domain access");
                            td.AddAttribute(101, "ChildContent", (RenderFragment)(tip =>
                            {
                                tip.OpenComponent<MudIconButton>(102);
                                tip.AddComponentParameter(103, "Icon", Icons.Material.Filled.ManageAccounts);
                                tip.AddComponentParameter(104, "Size", Size.Small);
                                tip.AddComponentParameter(105, "Color", Color.Primary);
                                tip.AddComponentParameter(106, "OnClick",
                                    EventCallback.Factory.Create<MouseEventArgs>(this, () => ManageUserAccessAsync(du)));
                                tip.CloseComponent();
                            }));
                            td.CloseComponent();
                        }));
                        row.CloseComponent();
                    }));
                    content.CloseComponent();
                }

                content.OpenComponent<MudDivider>(107);
                content.AddComponentParameter(108, "Class", "mb-3");
                content.CloseComponent();

                content.OpenComponent<MudText>(110);
                content.AddComponentParameter(111, "Typo", Typo.subtitle2);
                content.AddComponentParameter(112, "Class", "mb-2");
                content.AddAttribute(113, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(114, "Grant access to an existing domain user")));
                content.CloseComponent();

                content.OpenComponent<MudStack>(116);
                content.AddComponentParameter(117, "Row", true);
                content.AddComponentParameter(118, "AlignItems", (AlignItems?)AlignItems.Center);
                content.AddComponentParameter(119, "Spacing", 2);
                content.AddAttribute(120, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudSelect<AppUser>>(121);
                    stack.AddComponentParameter(122, "Label", "Select domain user");
                    stack.AddComponentParameter(123, "Variant", Variant.Outlined);
                    stack.AddComponentParameter(124, "Dense", true);
                    stack.AddComponentParameter(125, "Style", "flex:1;");
                    // The null branch gives the "Choose" placeholder an empty display string,
                    // since its value is null.
                    stack.AddComponentParameter(126, "ToStringFunc",
                        new Func<AppUser?, string>(u => u is null ? "" : u.FullName + " (" + u.Email + ")"));
                    stack.AddComponentParameter(127, "Value", _selectedUser);
                    // Assigning the chosen user here and letting the callback re-render is what
                    // re-evaluates the Grant button's Disabled flag.
                    stack.AddComponentParameter(128, "ValueChanged",
                        EventCallback.Factory.Create<AppUser>(this, value => _selectedUser = value));
                    stack.AddAttribute(129, "ChildContent", (RenderFragment)(select =>
                    {
                        // The null-valued item lets the user clear the selection back to nothing,
                        // which disables Grant again.
                        select.OpenComponent<MudSelectItem<AppUser>>(130);
                        select.AddComponentParameter(131, "Value", (AppUser?)null);
                        select.AddAttribute(132, "ChildContent", (RenderFragment)(item =>
                            item.AddMarkupContent(133, "— Choose —")));
                        select.CloseComponent();

                        // Each foreach iteration gets its own u, so every item's ChildContent
                        // closure shows its own user's name and email.
                        foreach (var u in _availableUsers)
                        {
                            select.OpenComponent<MudSelectItem<AppUser>>(134);
                            select.AddComponentParameter(135, "Value", u);
                            select.AddAttribute(136, "ChildContent", (RenderFragment)(item =>
                            {
                                item.AddContent(137, u.FullName);
                                item.AddContent(138, " (");
                                item.AddContent(139, u.Email);
                                item.AddContent(140, ")");
                            }));
                            select.CloseComponent();
                        }
                    }));
                    stack.CloseComponent();

                    stack.OpenComponent<MudButton>(142);
                    stack.AddComponentParameter(143, "Variant", Variant.Filled);
                    stack.AddComponentParameter(144, "Color", Color.Primary);
                    stack.AddComponentParameter(145, "StartIcon", Icons.Material.Filled.Add);
                    // The button is disabled while nothing is selected; GrantSelectedAsync still
                    // checks for null itself.
                    stack.AddComponentParameter(146, "Disabled", _selectedUser is null);
                    stack.AddComponentParameter(147, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GrantSelectedAsync));
                    stack.AddAttribute(148, "ChildContent", (RenderFragment)(button => button.AddContent(149, "Grant")));
                    stack.CloseComponent();
                }));
                content.CloseComponent();

                content.OpenComponent<MudDivider>(151);
                content.AddComponentParameter(152, "Class", "my-3");
                content.CloseComponent();

                content.OpenComponent<MudStack>(154);
                content.AddComponentParameter(155, "Row", true);
                content.AddComponentParameter(156, "AlignItems", (AlignItems?)AlignItems.Center);
                content.AddComponentParameter(157, "Justify", (Justify?)Justify.SpaceBetween);
                content.AddAttribute(158, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudText>(159);
                    stack.AddComponentParameter(160, "Typo", Typo.subtitle2);
                    stack.AddAttribute(161, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(162, "Or create a new domain user")));
                    stack.CloseComponent();

                    stack.OpenComponent<MudButton>(164);
                    stack.AddComponentParameter(165, "Variant", Variant.Outlined);
                    stack.AddComponentParameter(166, "Color", Color.Secondary);
                    stack.AddComponentParameter(167, "StartIcon", Icons.Material.Filled.PersonAdd);
                    stack.AddComponentParameter(168, "Size", Size.Small);
                    stack.AddComponentParameter(169, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewUserAsync));
                    stack.AddAttribute(170, "ChildContent", (RenderFragment)(button => button.AddContent(171, "Create User")));
                    stack.CloseComponent();
                }));
                content.CloseComponent();
            }));
            builder.AddAttribute(172, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(173);
                actions.AddComponentParameter(174, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                actions.AddAttribute(175, "ChildContent", (RenderFragment)(button => button.AddContent(176, "Close")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The first render happens at the first incomplete await inside RefreshAsync, then again
        /// when it finishes and _loading is false.
        /// </summary>
        protected override async Task OnInitializedAsync() => await RefreshAsync();

        /// <summary>
        /// Reloads both lists and clears _loading in finally whether or not a call fails. Any
        /// exception is shown as an error snackbar instead of propagating.
        /// </summary>
        private async Task RefreshAsync()
        {
            _loading = true;
            try
            {
                // _users is assigned before the second call, so if GetDomainUsersAsync throws, the
                // table is already updated while _availableUsers keeps its previous contents.
                _users = await DomainUserSvc.GetUsersForDomainAsync(DomainId);
                var allUsers = await DomainUserSvc.GetDomainUsersAsync();
                // A hash set of granted ids keeps the filter to one pass. Example: all domain
                // users A, B and C with A granted gives an available list of B and C.
                var grantedIds = _users.Select(u => u.User.Id).ToHashSet();
                _availableUsers = allUsers.Where(d => !grantedIds.Contains(d.User.Id)).Select(d => d.User).ToList();
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
            finally { _loading = false; }
        }

        /// <summary>
        /// Grants the selected user access to this domain, confirms with a snackbar, clears the
        /// selection and reloads. A failure leaves the selection in place and shows the error.
        /// </summary>
        private async Task GrantSelectedAsync()
        {
            if (_selectedUser is null) return;
            try
            {
                await DomainUserSvc.GrantAccessAsync(_selectedUser.Id, DomainId);
                // The message reads _selectedUser before it is cleared on the next line, so these
                // two steps must stay in this order.
                Snackbar.Add($"Access granted to {_selectedUser.FullName}.", Severity.Success);
                _selectedUser = null;
                // After the reload the granted user appears in the table and drops out of the
                // select, which is why the selection was cleared first.
                await RefreshAsync();
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }

        /// <summary>
        /// Removes the user's access to this DomainId only; access to other domains is not touched
        /// here. It reloads on success and shows any error as a snackbar.
        /// </summary>
        private async Task RevokeAsync(string userId)
        {
            try
            {
                await DomainUserSvc.RevokeAccessAsync(userId, DomainId);
                Snackbar.Add("Access revoked.", Severity.Warning);
                await RefreshAsync();
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }

        /// <summary>
        /// Opens EditDomainUserDialog for one user, keyed by the parameter names UserId and
        /// UserName, which must match that dialog's parameters.
        /// </summary>
        private async Task ManageUserAccessAsync(DomainUserDetail du)
        {
            var parameters = new DialogParameters { ["UserId"] = du.User.Id, ["UserName"] = du.User.FullName };
            var opts = new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true };
            var dialog = await DialogService.ShowAsync<EditDomainUserDialog>("Manage Domain Access", parameters, opts);
            var result = await dialog.Result;
            // The property pattern also fails on a null result, so a missing result is treated
            // like a cancel and nothing is reloaded.
            if (result is { Canceled: false })
                await RefreshAsync();
        }

        /// <summary>
        /// Opens the create dialog. If it is not cancelled, the new user is looked up by the email
        /// the dialog returns and granted access to this domain, then both lists are reloaded.
        /// </summary>
        private async Task CreateNewUserAsync()
        {
            var parameters = new DialogParameters
            {
                ["ParentClientId"] = DomainOwnerId
            };
            var dialog = await DialogService.ShowAsync<CreateDomainUserDialog>("Create Domain User", parameters,
                new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = true });
            var result = await dialog.Result;
            if (result is { Canceled: false })
            {
                // Automatically grant access to the newly created user, then reload
                if (result.Data is string createdEmail && !string.IsNullOrEmpty(createdEmail))
                {
                    try
                    {
                        // The user is resolved through Identity's UserManager by email; if no user
                        // is found, the grant is skipped without any message.
                        var newUser = await UserMgr.FindByEmailAsync(createdEmail);
                        if (newUser is not null)
                            await DomainUserSvc.GrantAccessAsync(newUser.Id, DomainId);
                    }
                    catch (Exception ex) { Snackbar.Add($"User created but access grant failed: {ex.Message}", Severity.Warning); }
                }
                // The refresh runs whenever the dialog was not cancelled, even if the automatic
                // grant failed or was skipped, so the new user shows up either in the table or in
                // the select.
                await RefreshAsync();
            }
        }

        /// <summary>
        /// Closes with an Ok result carrying true, so whoever opened this dialog sees it as not
        /// cancelled.
        /// </summary>
        private void Close() => MudDialog.Close(DialogResult.Ok(true));

        /// <summary>
        /// Takes the first character of up to two space-separated words, uppercased: "mary ann
        /// smith" gives "MA" and "bob" gives "B". Null or empty returns "?", but a name made only
        /// of spaces yields an empty string, because RemoveEmptyEntries leaves no words.
        /// </summary>
        private static string Initials(string name)
        {
            if (string.IsNullOrEmpty(name)) return "?";
            return string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpper(p[0])));
        }
    }
}
