/*
 * Renders the signed-in user's profile at /profile, which the Authorize attribute limits to
 * authenticated users, and handles the page's two actions. OnInitializedAsync reads the
 * authentication state once, notes whether the session is an impersonation, and loads the matching
 * AppUser and its first role. BuildRenderTree shows a spinner until that user is known, then three
 * cards: account details, password change and MFA status. The password inputs are bound two-way to
 * private strings that ChangePasswordAsync checks and hands to UserManager, with _saving disabling
 * the button meanwhile. Both actions end in a full-page load, so the browser starts a new request
 * with whatever cookie the server has just issued.
 */
#pragma warning disable 1591

namespace SelneVex.Components.Auth
{
    using static Microsoft.AspNetCore.Components.Web.RenderMode;
    using static MudBlazor.Icons;
    using static SelneVex.Components.Auth.ProfilePage;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Identity;
    using MudBlazor;
    using SelneVex.Models;
#nullable restore
#line 1 "Components/Auth/ProfilePage.razor"
using Microsoft.AspNetCore.Authorization;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Authorization.AuthorizeAttribute]
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/profile")]
    public partial class ProfilePage : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// Builds the whole tree on each render from component state. The header always shows
        /// first. The stop-impersonation button appears only when _impersonating is set. After that
        /// comes either a spinner or the grid of cards, chosen by whether _user has been loaded.
        /// The integer passed with each frame is its sequence number, which the diffing uses to
        /// match frames between renders, so each call site needs a stable, unique value.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The shared page header gets three fixed parameters: title, subtitle and an icon
            // given as inline SVG path markup. It renders even while the user is still loading.
            __builder.OpenComponent<global::SelneVex.Components.Shared.SolrovexPageHeader>(0);
            __builder.AddComponentParameter(1, "Title", (
#nullable restore
#line 30 "Components/Auth/ProfilePage.razor"
                             "My Profile"

#line default
#line hidden
#nullable disable
            ));
            __builder.AddComponentParameter(2, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 6c1.1 0 2 .9 2 2s-.9 2-2 2-2-.9-2-2 .9-2 2-2m0 10c2.7 0 5.8 1.29 6 2H6c.23-.72 3.31-2 6-2m0-12C9.79 4 8 5.79 8 8s1.79 4 4 4 4-1.79 4-4-1.79-4-4-4zm0 10c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>");
            __builder.AddComponentParameter(3, "Subtitle", "Account info, password, and security settings");
            __builder.CloseComponent();
            // While an admin or reseller is acting as this account, the way back to their own.
            if (_impersonating)
            {
                // Its click handler is StopImpersonationAsync. The warning colour and bottom
                // margin set it apart from the header above and the cards below.
                __builder.OpenComponent<global::MudBlazor.MudButton>(142);
                __builder.AddComponentParameter(143, "Variant", global::MudBlazor.Variant.Filled);
                __builder.AddComponentParameter(144, "Color", global::MudBlazor.Color.Warning);
                __builder.AddComponentParameter(145, "Class", "mb-4");
                __builder.AddComponentParameter(146, "OnClick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, StopImpersonationAsync));
                __builder.AddAttribute(147, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)(b => b.AddContent(148, "Stop impersonation")));
                __builder.CloseComponent();
            }
#nullable restore
#line 32 "Components/Auth/ProfilePage.razor"
// _user stays null until OnInitializedAsync's awaits finish. It also stays null for good if
// UserManager finds no user for the principal's id claim, in which case the spinner never gives
// way to the cards.
if (_user is null)
{

#line default
#line hidden
#nullable disable

            __builder.OpenComponent<global::MudBlazor.MudProgressCircular>(5);
            __builder.AddComponentParameter(6, "Indeterminate", true);
            __builder.CloseComponent();
#nullable restore
#line 34 "Components/Auth/ProfilePage.razor"
}
else
{

#line default
#line hidden
#nullable disable
            // Each MudItem is xs 12 and md 6, so each card takes the full width on small screens
            // and half on medium and up. On wider screens the three cards wrap as two on the first
            // row and one on the second.
            __builder.OpenComponent<global::MudBlazor.MudGrid>(7);
            __builder.AddAttribute(8, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::MudBlazor.MudItem>(9);
                __builder2.AddComponentParameter(10, "xs", 12);
                __builder2.AddComponentParameter(11, "md", 6);
                __builder2.AddAttribute(12, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::MudBlazor.MudCard>(13);
                    __builder3.AddComponentParameter(14, "Elevation", 2);
                    __builder3.AddAttribute(15, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<global::MudBlazor.MudCardHeader>(16);
                        __builder4.AddAttribute(17, "CardHeaderContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<global::MudBlazor.MudText>(18);
                            __builder5.AddComponentParameter(19, "Typo", global::MudBlazor.Typo.h6);
                            __builder5.AddAttribute(20, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddContent(21, "Account Info");
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                        // Literal whitespace between elements is kept as markup frames, so the
                        // spacing of the source layout carries through to the rendered HTML.
                        __builder4.AddMarkupContent(22, "\n                ");
                        __builder4.OpenComponent<global::MudBlazor.MudCardContent>(23);
                        __builder4.AddAttribute(24, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<global::MudBlazor.MudTextField<System.String>>(25);
                            // Value is set with no ValueChanged callback, and ReadOnly is true, so
                            // these account fields only display data and nothing typed into them
                            // is written back to _user.
                            __builder5.AddAttribute(26, "Value", (
#nullable restore
#line 40 "Components/Auth/ProfilePage.razor"
                               _user.FullName

#line default
#line hidden
#nullable disable
                            ));
                            __builder5.AddComponentParameter(27, "Label", "Full Name");
                            __builder5.AddComponentParameter(28, "ReadOnly", true);
                            __builder5.AddComponentParameter(29, "Variant", global::MudBlazor.Variant.Outlined);
                            __builder5.AddComponentParameter(30, "Class", "mb-3");
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(31, "\n                    ");
                            __builder5.OpenComponent<global::MudBlazor.MudTextField<System.String>>(32);
                            __builder5.AddAttribute(33, "Value", (
#nullable restore
#line 41 "Components/Auth/ProfilePage.razor"
                               _user.Email

#line default
#line hidden
#nullable disable
                            ));
                            __builder5.AddComponentParameter(34, "Label", "Email");
                            __builder5.AddComponentParameter(35, "ReadOnly", true);
                            __builder5.AddComponentParameter(36, "Variant", global::MudBlazor.Variant.Outlined);
                            __builder5.AddComponentParameter(37, "Class", "mb-3");
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(38, "\n                    ");
                            // _role comes from OnInitializedAsync. It holds the user's first role
                            // name, or the dash placeholder when the user has no roles.
                            __builder5.OpenComponent<global::MudBlazor.MudTextField<System.String>>(39);
                            __builder5.AddAttribute(40, "Value", (
#nullable restore
#line 42 "Components/Auth/ProfilePage.razor"
                               _role

#line default
#line hidden
#nullable disable
                            ));
                            __builder5.AddComponentParameter(41, "Label", "Role");
                            __builder5.AddComponentParameter(42, "ReadOnly", true);
                            __builder5.AddComponentParameter(43, "Variant", global::MudBlazor.Variant.Outlined);
                            __builder5.AddComponentParameter(44, "Class", "mb-3");
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(45, "\n                    ");
                            // CreatedAt is formatted as year-month-day with fixed four, two and
                            // two digit fields, so the value doesn't vary with the culture's date
                            // order.
                            __builder5.OpenComponent<global::MudBlazor.MudTextField<System.String>>(46);
                            __builder5.AddAttribute(47, "Value", (
#nullable restore
#line 43 "Components/Auth/ProfilePage.razor"
                               _user.CreatedAt.ToString("yyyy-MM-dd")

#line default
#line hidden
#nullable disable
                            ));
                            __builder5.AddComponentParameter(48, "Label", "Member Since");
                            __builder5.AddComponentParameter(49, "ReadOnly", true);
                            __builder5.AddComponentParameter(50, "Variant", global::MudBlazor.Variant.Outlined);
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(51, "\n\n        ");
                __builder2.OpenComponent<global::MudBlazor.MudItem>(52);
                __builder2.AddComponentParameter(53, "xs", 12);
                __builder2.AddComponentParameter(54, "md", 6);
                __builder2.AddAttribute(55, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::MudBlazor.MudCard>(56);
                    __builder3.AddComponentParameter(57, "Elevation", 2);
                    __builder3.AddAttribute(58, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<global::MudBlazor.MudCardHeader>(59);
                        __builder4.AddAttribute(60, "CardHeaderContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<global::MudBlazor.MudText>(61);
                            __builder5.AddComponentParameter(62, "Typo", global::MudBlazor.Typo.h6);
                            __builder5.AddAttribute(63, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddContent(64, "Change Password");
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(65, "\n                ");
                        __builder4.OpenComponent<global::MudBlazor.MudCardContent>(66);
                        __builder4.AddAttribute(67, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<global::MudBlazor.MudTextField<System.String>>(68);
                            __builder5.AddComponentParameter(69, "Label", "Current Password");
                            __builder5.AddComponentParameter(70, "InputType", global::MudBlazor.InputType.Password);
                            __builder5.AddComponentParameter(71, "Variant", global::MudBlazor.Variant.Outlined);
                            __builder5.AddComponentParameter(72, "Class", "mb-3");
                            // Value plus a ValueChanged callback that assigns the field is the
                            // two-way binding pattern: each change the field reports overwrites
                            // _currentPassword, and the next render passes it back in.
                            // ChangePasswordAsync reads these three strings directly.
                            __builder5.AddComponentParameter(73, "Value", _currentPassword);
                            __builder5.AddComponentParameter(74, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _currentPassword = __value, _currentPassword)));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(75, "\n                    ");
                            // The new password goes through the shared PasswordField component
                            // rather than a plain text field, but it uses the same
                            // Value/ValueChanged contract to keep _newPassword current.
                            __builder5.OpenComponent<global::SelneVex.Components.Shared.PasswordField>(76);
                            __builder5.AddComponentParameter(77, "Label", "New Password");
                            __builder5.AddComponentParameter(78, "Class", "mb-3");
                            __builder5.AddComponentParameter(79, "Value", 
#nullable restore
#line 55 "Components/Auth/ProfilePage.razor"
                                               _newPassword

#line default
#line hidden
#nullable disable
                            );
                            __builder5.AddComponentParameter(80, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _newPassword = __value, _newPassword)));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(81, "\n                    ");
                            // The confirmation is checked only in ChangePasswordAsync, by exact
                            // string comparison with _newPassword. Nothing checks it while the
                            // user types.
                            __builder5.OpenComponent<global::MudBlazor.MudTextField<System.String>>(82);
                            __builder5.AddComponentParameter(83, "Label", "Confirm New Password");
                            __builder5.AddComponentParameter(84, "InputType", global::MudBlazor.InputType.Password);
                            __builder5.AddComponentParameter(85, "Variant", global::MudBlazor.Variant.Outlined);
                            __builder5.AddComponentParameter(86, "Class", "mb-3");
                            __builder5.AddComponentParameter(87, "Value", _confirmPassword);
                            __builder5.AddComponentParameter(88, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _confirmPassword = __value, _confirmPassword)));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(89, "\n                ");
                        __builder4.OpenComponent<global::MudBlazor.MudCardActions>(90);
                        __builder4.AddAttribute(91, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<global::MudBlazor.MudButton>(92);
                            __builder5.AddComponentParameter(93, "Variant", global::MudBlazor.Variant.Filled);
                            __builder5.AddComponentParameter(94, "Color", global::MudBlazor.Color.Primary);
                            // Disabled follows _saving, so while a change is in flight the button
                            // can't be clicked again to start a second call to
                            // UserManager.ChangePasswordAsync.
                            __builder5.AddComponentParameter(95, "OnClick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ChangePasswordAsync));
                            __builder5.AddComponentParameter(96, "Disabled", _saving);
                            __builder5.AddAttribute(97, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
#nullable restore
#line 61 "Components/Auth/ProfilePage.razor"
                             // The small spinner sits inside the button, before its label, for as
                             // long as _saving is true. The label itself stays visible the whole
                             // time.
                             if (_saving)
                            {

#line default
#line hidden
#nullable disable
                                __builder6.OpenComponent<global::MudBlazor.MudProgressCircular>(98);
                                __builder6.AddComponentParameter(99, "Size", global::MudBlazor.Size.Small);
                                __builder6.AddComponentParameter(100, "Indeterminate", true);
                                __builder6.AddComponentParameter(101, "Class", "mr-2");
                                __builder6.CloseComponent();
#nullable restore
#line 62 "Components/Auth/ProfilePage.razor"
                            }

#line default
#line hidden
#nullable disable
                            __builder6.AddMarkupContent(102, "                        Update Password\n                    ");
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(103, "\n\n        ");
                __builder2.OpenComponent<global::MudBlazor.MudItem>(104);
                __builder2.AddComponentParameter(105, "xs", 12);
                __builder2.AddComponentParameter(106, "md", 6);
                __builder2.AddAttribute(107, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::MudBlazor.MudCard>(108);
                    __builder3.AddComponentParameter(109, "Elevation", 2);
                    __builder3.AddAttribute(110, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<global::MudBlazor.MudCardHeader>(111);
                        __builder4.AddAttribute(112, "CardHeaderContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<global::MudBlazor.MudText>(113);
                            __builder5.AddComponentParameter(114, "Typo", global::MudBlazor.Typo.h6);
                            __builder5.AddAttribute(115, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddContent(116, "Multi-Factor Authentication");
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(117, "\n                ");
                        __builder4.OpenComponent<global::MudBlazor.MudCardContent>(118);
                        __builder4.AddAttribute(119, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<global::MudBlazor.MudAlert>(120);
                            // The alert's severity and its text both follow MfaEnabled. An enabled
                            // account shows a success alert reading "MFA is currently enabled.",
                            // and otherwise a warning reading "MFA is currently disabled.".
                            __builder5.AddComponentParameter(121, "Severity", _user.MfaEnabled ? global::MudBlazor.Severity.Success : global::MudBlazor.Severity.Warning);
                            __builder5.AddComponentParameter(122, "Dense", true);
                            __builder5.AddComponentParameter(123, "Class", "mb-3");
                            __builder5.AddAttribute(124, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddMarkupContent(125, "\n                        MFA is currently ");
                                __builder6.AddContent(126, _user.MfaEnabled ? "enabled" : "disabled");
                                __builder6.AddMarkupContent(127, ".\n                    ");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(128, "\n                    ");
                            __builder5.OpenComponent<global::MudBlazor.MudText>(129);
                            __builder5.AddComponentParameter(130, "Typo", global::MudBlazor.Typo.body2);
                            __builder5.AddAttribute(131, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddMarkupContent(132, "\n                        Use an authenticator app (Google Authenticator, Authy) to add a second factor to your login.\n                    ");
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(133, "\n                ");
                        __builder4.OpenComponent<global::MudBlazor.MudCardActions>(134);
                        __builder4.AddAttribute(135, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<global::MudBlazor.MudButton>(136);
                            // Href turns the button into a link to /mfa-setup in both states. Only
                            // the colour and label change: a warning-coloured "Reconfigure MFA"
                            // when MFA is on, a primary "Enable MFA" when it is off.
                            __builder5.AddComponentParameter(137, "Href", "/mfa-setup");
                            __builder5.AddComponentParameter(138, "Variant", global::MudBlazor.Variant.Outlined);
                            __builder5.AddComponentParameter(139, "Color", _user.MfaEnabled ? global::MudBlazor.Color.Warning : global::MudBlazor.Color.Primary);
                            __builder5.AddAttribute(140, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddContent(141, _user.MfaEnabled ? "Reconfigure MFA" : "Enable MFA");
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
#nullable restore
#line 110 "Components/Auth/ProfilePage.razor"
}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
#nullable restore
#line 126 "Components/Auth/ProfilePage.razor"
 
    /// <summary>
    /// These services are set by the component's dependency injection before OnInitializedAsync
    /// runs. The default! initialisers only silence nullability warnings; they are never meant to
    /// be read.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthProvider { get; set; } = default!;
    [Inject] private UserManager<AppUser> UserManager { get; set; } = default!;

    /// <summary>
    /// _user, _role and _impersonating are filled once in OnInitializedAsync and then only read.
    /// The three password strings are written by the bound inputs and cleared after a successful
    /// change.
    /// </summary>
    private AppUser? _user;
    private bool _saving;
    private string _role = string.Empty;
    private string _currentPassword = string.Empty;
    private string _newPassword = string.Empty;
    private string _confirmPassword = string.Empty;

    /// <summary>
    /// Runs once per component instance. The first render happens at the first await, with _user
    /// still null, which is why BuildRenderTree has the spinner branch; the second render follows
    /// when this method completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var state = await AuthProvider.GetAuthenticationStateAsync();
        // The claim must be present and its value must be exactly the lowercase string "true". A
        // missing claim, or a value such as "True", leaves _impersonating false and hides the stop
        // button.
        _impersonating = state.User.FindFirst("IsImpersonation")?.Value == "true";
        // GetUserAsync resolves the user from the principal's user-id claim. It yields null when
        // no such user is stored, and the lookup is skipped in that case.
        _user = await UserManager.GetUserAsync(state.User);
        if (_user is not null)
        {
            var roles = await UserManager.GetRolesAsync(_user);
            // Only the first role returned is shown. With roles ["Admin", "Reseller"] the field
            // reads "Admin", and with no roles FirstOrDefault gives null, so the dash is shown.
            _role = roles.FirstOrDefault() ?? "—";
        }
    }

    /// <summary>
    /// The JS runtime is used only by StopImpersonationAsync, to make the POST from the browser.
    /// That way the request carries the browser's cookies and any Set-Cookie in the response
    /// reaches the browser.
    /// </summary>
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Set in OnInitializedAsync from the impersonation claim and read by BuildRenderTree to decide
    /// whether the stop button is rendered.
    /// </summary>
    private bool _impersonating;

    /// <summary>
    /// Posts from the browser to api/auth/stop-impersonation, which clears the session key that
    /// ImpersonationMiddleware reads, then reloads where the endpoint points.
    /// </summary>
    private async Task StopImpersonationAsync()
    {
        // Calls the browser-side helper with the endpoint path and a null body, then deserialises
        // its JSON reply into StopResult. The call waits for the reply, so the reload below
        // happens only after the endpoint has answered.
        var result = await Microsoft.JSInterop.JSRuntimeExtensions.InvokeAsync<StopResult>(JS, "selnevexPostJson", "/api/auth/stop-impersonation", (object?)null);
        // forceLoad makes the browser do a real page load rather than a client-side route change,
        // so the next page is built from the session state the endpoint just changed. When the
        // reply carries no RedirectUrl, the fallback is /dashboard.
        Navigation.NavigateTo(result.RedirectUrl ?? "/dashboard", forceLoad: true);
    }
    /// <summary>
    /// The shape of the endpoint's JSON reply; its properties are matched to these two fields when
    /// the reply is deserialised.
    /// </summary>
    private sealed record StopResult(bool Ok, string? RedirectUrl);

    /// <summary>
    /// Runs local checks first, in order: loaded user, non-blank matching confirmation, then
    /// minimum length. Each failed check shows one warning and returns before _saving is touched.
    /// For example, "short" typed twice passes the match check but fails the length check.
    /// </summary>
    private async Task ChangePasswordAsync()
    {
        if (_user is null) return;
        // Blank or whitespace-only input and a mismatch share one message. Twelve spaces typed in
        // both fields are rejected here, not by the length check below.
        if (string.IsNullOrWhiteSpace(_newPassword) || _newPassword != _confirmPassword)
        { Snackbar.Add("New passwords do not match.", Severity.Warning); return; }
        // Length counts UTF-16 code units, so 11 letters plus one emoji stored as a surrogate pair
        // counts as 13 and passes. Identity's own password validators still run afterwards inside
        // ChangePasswordAsync.
        if (_newPassword.Length < 12)
        { Snackbar.Add("Password must be at least 12 characters.", Severity.Warning); return; }

        // The button is disabled once the event handler reaches its first await, because Blazor
        // re-renders at that point and again when the handler finishes.
        _saving = true;
        try
        {
            // Identity checks _currentPassword against the stored hash, runs the configured
            // password validators on the new one and, if both pass, stores the new hash. All
            // failures come back in result.Errors, not as exceptions.
            var result = await UserManager.ChangePasswordAsync(_user, _currentPassword, _newPassword);
            if (result.Succeeded)
            {
                Snackbar.Add("Password updated. Refreshing session…", Severity.Success);
                // All three bound fields are cleared together so the inputs render empty and the
                // plaintext passwords don't stay in component state during the delay.
                _currentPassword = _newPassword = _confirmPassword = string.Empty;
                // The 1200 ms pause gives the success snackbar time to be seen before the full
                // reload below replaces the page.
                await Task.Delay(1200);
                // A successful change updates the user's security stamp, so the current sign-in
                // cookie can stop being accepted. The page therefore does a full load of the
                // reissue-cookie endpoint, passing /profile as returnUrl.
                Navigation.NavigateTo("/api/auth/reissue-cookie?returnUrl=/profile", forceLoad: true);
            }
            else
            {
                // Each IdentityError becomes its own error snackbar, so a wrong current password
                // and any policy failures are each reported. The typed values are left in place so
                // the user can correct them.
                foreach (var err in result.Errors) Snackbar.Add(err.Description, Severity.Error);
            }
        }
        finally { _saving = false; }
    }
#line default
#line hidden
#nullable disable
    }
}
#pragma warning restore 1591
