/*
 * Sends the visitor to /login with a full page load, passing the current path and query escaped as
 * the returnUrl parameter.
 */
using Microsoft.AspNetCore.Components;

namespace SelneVex.Components.Shared;

public class RedirectToLogin : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    protected override void OnInitialized()
    {
        var returnUrl = Uri.EscapeDataString(new Uri(Navigation.Uri).PathAndQuery);
        Navigation.NavigateTo($"/login?returnUrl={returnUrl}", forceLoad: true);
    }
}
