/*
 * Lists the domains of the edited user's parent client as checkboxes, ticks those already assigned
 * to that user, and on Save sends the ticked domain IDs to the domain-user service.
 * OnInitializedAsync fills _clientDomains and _selected, then clears _loading; until then the
 * content is a spinner. Each checkbox reads from _selected and writes back through Toggle, so that
 * set is the one piece of state SaveAsync submits. Errors from loading or saving appear as
 * snackbar messages.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Domains
{
    /// <summary>
    /// Dialog that chooses which of the parent client's domains the sub-user UserId may access. Its result
    /// is Ok(true) after a successful save.
    /// </summary>
    public class EditDomainUserDialog : ComponentBase
    {
        [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private IDomainUserService DomainUserSvc { get; set; } = null!;
        [Inject] private Microsoft.AspNetCore.Identity.UserManager<AppUser> UserMgr { get; set; } = null!;

        [Parameter] public string UserId { get; set; } = string.Empty;
        [Parameter] public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// Starts true, so the first render, which happens before the awaits in OnInitializedAsync
        /// finish, shows the spinner. The finally block clears it whether loading succeeds or not.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Set only in the catch of OnInitializedAsync and never cleared, so after a failed load
        /// Save stays disabled for the rest of the dialog's life.
        /// </summary>
        private bool _loadFailed;
        private List<Domain> _clientDomains = new();
        /// <summary>
        /// Holds domain IDs. As a set, ticking the same box twice still leaves one entry.
        /// </summary>
        private HashSet<int>  _selected     = new();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudStack>(2);
                title.AddComponentParameter(3, "Row", true);
                title.AddComponentParameter(4, "AlignItems", (AlignItems?)AlignItems.Center);
                title.AddComponentParameter(5, "Spacing", 1);
                title.AddAttribute(6, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudIcon>(7);
                    stack.AddComponentParameter(8, "Icon", "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><circle cx=\"10\" cy=\"8\" r=\"4\"/><path d=\"M10.67,13.02C10.45,13.01,10.23,13,10,13c-2.42,0-4.68,0.67-6.61,1.82C2.51,15.34,2,16.32,2,17.35V20h9.26 C10.47,18.87,10,17.49,10,16C10,14.93,10.25,13.93,10.67,13.02z\"/><path d=\"M20.75,16c0-0.22-0.03-0.42-0.06-0.63l1.14-1.01l-1-1.73l-1.45,0.49c-0.32-0.27-0.68-0.48-1.08-0.63L18,11h-2l-0.3,1.49 c-0.4,0.15-0.76,0.36-1.08,0.63l-1.45-0.49l-1,1.73l1.14,1.01c-0.03,0.21-0.06,0.41-0.06,0.63s0.03,0.42,0.06,0.63l-1.14,1.01 l1,1.73l1.45-0.49c0.32,0.27,0.68,0.48,1.08,0.63L16,21h2l0.3-1.49c0.4-0.15,0.76-0.36,1.08-0.63l1.45,0.49l1-1.73l-1.14-1.01 C20.72,16.42,20.75,16.22,20.75,16z M17,18c-1.1,0-2-0.9-2-2s0.9-2,2-2s2,0.9,2,2S18.1,18,17,18z\"/></g></g>");
                    stack.AddComponentParameter(9, "Color", Color.Primary);
                    stack.CloseComponent();

                    stack.OpenComponent<MudText>(10);
                    stack.AddComponentParameter(11, "Typo", Typo.h6);
                    stack.AddAttribute(12, "ChildContent", (RenderFragment)(text =>
                    {
                        // Markup content is inserted as-is, while UserName goes through AddContent
                        // and is text-encoded.
                        text.AddMarkupContent(13, "Domain Access — ");
                        text.AddContent(14, UserName);
                    }));
                    stack.CloseComponent();
                }));
                title.CloseComponent();
            }));

            builder.AddAttribute(15, "DialogContent", (RenderFragment)(content =>
            {
                // Returning here skips the caption and the list. Save is disabled while this
                // branch renders.
                if (_loading)
                {
                    content.OpenComponent<MudProgressCircular>(16);
                    content.AddComponentParameter(17, "Indeterminate", true);
                    content.AddComponentParameter(18, "Size", Size.Small);
                    content.CloseComponent();
                    return;
                }

                content.OpenComponent<MudText>(19);
                content.AddComponentParameter(20, "Typo", Typo.caption);
                content.AddComponentParameter(21, "Color", Color.Secondary);
                content.AddComponentParameter(22, "Class", "mb-2");
                content.AddAttribute(23, "ChildContent", (RenderFragment)(text =>
                    text.AddMarkupContent(24, "Select the domains this user can access and manage.")));
                content.CloseComponent();

                // With no domains, only the warning is shown. Save stays enabled in this case
                // unless loading failed.
                if (_clientDomains.Count == 0)
                {
                    content.OpenComponent<MudAlert>(25);
                    content.AddComponentParameter(26, "Severity", Severity.Warning);
                    content.AddComponentParameter(27, "Dense", true);
                    content.AddAttribute(28, "ChildContent", (RenderFragment)(alert =>
                        alert.AddMarkupContent(29, "You have no domains to assign. Create a domain first.")));
                    content.CloseComponent();
                    return;
                }

                foreach (var domain in _clientDomains)
                {
                    content.OpenComponent<MudCheckBox<bool>>(30);
                    // The checked state is recomputed from _selected on every render, and the
                    // callback's re-render after Toggle shows the change.
                    content.AddComponentParameter(31, "Value", _selected.Contains(domain.Id));
                    content.AddComponentParameter(32, "ValueChanged",
                        EventCallback.Factory.Create<bool>(this, v => Toggle(domain.Id, v)));
                    content.AddComponentParameter(33, "Label", domain.Name);
                    content.AddComponentParameter(34, "Color", Color.Primary);
                    content.AddComponentParameter(35, "Class", "d-block mb-1");
                    content.CloseComponent();
                }
            }));

            builder.AddAttribute(36, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(37);
                actions.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddAttribute(39, "ChildContent", (RenderFragment)(b => b.AddContent(40, "Cancel")));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(41);
                actions.AddComponentParameter(42, "Variant", Variant.Filled);
                actions.AddComponentParameter(43, "Color", Color.Primary);
                actions.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                // Save is disabled while loading and after a failed load, so an incomplete
                // selection is never sent.
                actions.AddComponentParameter(45, "Disabled", _loading || _loadFailed);
                actions.AddAttribute(46, "ChildContent", (RenderFragment)(b => b.AddContent(47, "Save")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            try
            {
                // Domains load before the assignment is read, so the checkbox list exists even
                // when the second call throws. In that case the boxes are shown with nothing
                // selected.
                // The edited user's parent client owns the domains on offer (the signed-in user's when none).
                _clientDomains = await DomainUserSvc.GetClientDomainsAsync((await UserMgr.FindByIdAsync(UserId))?.ParentClientId);
                // Fetches every domain-user entry and keeps the first whose user Id equals UserId.
                var detail = (await DomainUserSvc.GetDomainUsersAsync())
                    .FirstOrDefault(d => d.User.Id == UserId);
                // With no matching entry, _selected stays empty and every box starts unticked.
                if (detail != null)
                    _selected = detail.AssignedDomains.Select(d => d.Id).ToHashSet();
            }
            catch (Exception ex) { _loadFailed = true; Snackbar.Add(ex.Message, Severity.Error); }
            finally { _loading = false; }
        }

        /// <summary>
        /// Adds the ID when the box is ticked and removes it when unticked. Removing an ID that is
        /// not in the set has no effect.
        /// </summary>
        private void Toggle(int domainId, bool value)
        {
            if (value) _selected.Add(domainId);
            else _selected.Remove(domainId);
        }

        /// <summary>
        /// If SetAccessAsync throws, the success message and Close are skipped. The dialog stays
        /// open with the selection intact, so the user can retry or cancel.
        /// </summary>
        private async Task SaveAsync()
        {
            try
            {
                await DomainUserSvc.SetAccessAsync(UserId, _selected);
                Snackbar.Add("Domain access updated.", Severity.Success);
                MudDialog.Close(DialogResult.Ok(true));
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }

        /// <summary>
        /// Closes with a cancelled result, so the caller does not get the Ok(true) that signals a
        /// save.
        /// </summary>
        private void Cancel() => MudDialog.Cancel();
    }
}
