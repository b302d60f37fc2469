/*
 * Shows a signed-in user's avatar that opens a profile menu, and renders nothing for anonymous
 * users because only AuthorizeView's Authorized slot is filled. BuildRenderTree passes the current
 * ClaimsPrincipal to BuildMenu, which works out a display name, initials and one role label on
 * each render and hands them to BuildMenuItems. The menu links to the profile and MFA setup pages
 * and offers a sign-out item that leaves through a full page load.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Linq;
using System.Security.Claims;

namespace SelneVex.Components.Shared;

public class UserProfileDropdown : ComponentBase
{
    private const string ProfileIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 6c1.1 0 2 .9 2 2s-.9 2-2 2-2-.9-2-2 .9-2 2-2m0 10c2.7 0 5.8 1.29 6 2H6c.23-.72 3.31-2 6-2m0-12C9.79 4 8 5.79 8 8s1.79 4 4 4 4-1.79 4-4-1.79-4-4-4zm0 10c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>";
    private const string MfaIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 1H9c-1.1 0-2 .9-2 2v3h2V4h10v16H9v-2H7v3c0 1.1.9 2 2 2h10c1.1 0 2-.9 2-2V3c0-1.1-.9-2-2-2zm-8.2 10V9.5C10.8 8.1 9.4 7 8 7S5.2 8.1 5.2 9.5V11c-.6 0-1.2.6-1.2 1.2v3.5c0 .7.6 1.3 1.2 1.3h5.5c.7 0 1.3-.6 1.3-1.2v-3.5c0-.7-.6-1.3-1.2-1.3zm-1.3 0h-3V9.5c0-.8.7-1.3 1.5-1.3s1.5.5 1.5 1.3V11z\"/>";
    private const string LogoutIcon = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><path d=\"M17,8l-1.41,1.41L17.17,11H9v2h8.17l-1.58,1.58L17,16l4-4L17,8z M5,5h7V3H5C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h7v-2H5V5z\"/></g>";

    [Inject] private AuthenticationStateProvider AuthProvider { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthorizeView>(0);
        // Authorized is a template that receives the AuthenticationState resolved by
        // AuthorizeView; its User is forwarded to BuildMenu each time the view renders.
        builder.AddComponentParameter(1, "Authorized",
            (RenderFragment<AuthenticationState>)(authCtx => menuBuilder => BuildMenu(menuBuilder, authCtx.User)));
        builder.CloseComponent();
    }

    private void BuildMenu(RenderTreeBuilder builder, ClaimsPrincipal user)
    {
        // The name falls back from the FullName claim to the identity name to the literal User, so
        // it is never null; with no FullName claim and an identity name of "sales desk", the name
        // is "sales desk".
        var name = user.FindFirst("FullName")?.Value ?? user.Identity?.Name ?? "User";
        // Initials are the uppercased first character of up to two space-separated words: "sales
        // desk north" gives "SD" and a one-word name gives one letter. RemoveEmptyEntries keeps
        // part[0] from failing on doubled spaces, while a name made only of spaces gives empty
        // initials.
        var initials = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(part => char.ToUpper(part[0])));
        // Roles are tested in order, so a user in both Admin and Reseller shows as Admin, and
        // anyone in neither is labelled Client whatever other roles they hold.
        var role = user.IsInRole("Admin") ? "Admin"
                 : user.IsInRole("Reseller") ? "Reseller"
                 : "Client";

        builder.OpenComponent<MudMenu>(2);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "AnchorOrigin", Origin.BottomRight);
        builder.AddComponentParameter(5, "TransformOrigin", Origin.TopRight);
        // The activator is a plain div showing the initials, with the full name in its title
        // attribute as a hover tooltip.
        builder.AddComponentParameter(6, "ActivatorContent", (RenderFragment)(activator =>
        {
            activator.OpenElement(7, "div");
            activator.AddAttribute(8, "class", "solrovex-avatar");
            activator.AddAttribute(9, "title", name);
            activator.AddContent(10, initials);
            activator.CloseElement();
        }));
        builder.AddComponentParameter(11, "ChildContent",
            (RenderFragment)(items => BuildMenuItems(items, name, initials, role)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the menu body: a header repeating the avatar at a fixed 38px size beside the name and
    /// role, then the profile and MFA links, a divider and Sign Out.
    /// </summary>
    private void BuildMenuItems(RenderTreeBuilder builder, string name, string initials, string role)
    {
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "solrovex-profile-header");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "solrovex-avatar");
        builder.AddAttribute(16, "style", "width:38px;height:38px;font-size:0.8rem;");
        builder.AddContent(17, initials);
        builder.CloseElement();

        builder.AddMarkupContent(18, "\n                    ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "solrovex-profile-header-info");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "solrovex-profile-name");
        builder.AddContent(23, name);
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n                        ");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "solrovex-profile-role");
        builder.AddContent(27, role);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(28, "\n                ");
        builder.OpenComponent<MudMenuItem>(29);
        builder.AddComponentParameter(30, "Href", "/profile");
        builder.AddComponentParameter(31, "Icon", ProfileIcon);
        builder.AddComponentParameter(32, "ChildContent", (RenderFragment)(text => text.AddContent(33, "My Profile")));
        builder.CloseComponent();

        builder.AddMarkupContent(34, "\n                ");
        builder.OpenComponent<MudMenuItem>(35);
        builder.AddComponentParameter(36, "Href", "/mfa-setup");
        builder.AddComponentParameter(37, "Icon", MfaIcon);
        builder.AddComponentParameter(38, "ChildContent", (RenderFragment)(text => text.AddContent(39, "MFA Setup")));
        builder.CloseComponent();

        builder.AddMarkupContent(40, "\n                ");
        builder.OpenComponent<MudDivider>(41);
        builder.AddComponentParameter(42, "Class", "my-1");
        builder.CloseComponent();

        builder.AddMarkupContent(43, "\n                ");
        builder.OpenComponent<MudMenuItem>(44);
        // Sign Out uses a click handler instead of Href so that leaving goes through Logout's
        // forced page load.
        builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
        builder.AddComponentParameter(46, "Icon", LogoutIcon);
        builder.AddComponentParameter(47, "IconColor", Color.Error);
        builder.AddComponentParameter(48, "ChildContent", (RenderFragment)(text => text.AddContent(49, "Sign Out")));
        builder.CloseComponent();
    }

    private void Logout()
    {
        // forceLoad makes the browser request the server endpoint directly instead of letting the
        // client router try to match /api/auth/logout as a page.
        Navigation.NavigateTo("/api/auth/logout", forceLoad: true);
    }
}
