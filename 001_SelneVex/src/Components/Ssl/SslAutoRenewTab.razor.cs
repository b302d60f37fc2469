/*
 * A Blazor tab that lists SSL certificates, optionally only those for one domain, and lets the
 * user switch auto-renew and request a new certificate. On start it reads the ACME account email
 * from configuration and loads the certificates through the SSL service. Toggling writes straight
 * to the database, and issuing calls the ACME service and reloads the list on success. Failures
 * are shown as snackbar messages instead of being thrown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Ssl
{
    public partial class SslAutoRenewTab : ComponentBase
    {
        [Parameter] public int? FilterDomainId { get; set; }
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private IAcmeService AcmeService { get; set; } = null!;
        [Inject] private ISslService SslService { get; set; } = null!;
        [Inject] private IDbContextFactory<SelneVex.Data.AppDbContext> DbFactory { get; set; } = null!;

        [Inject] private Microsoft.Extensions.Configuration.IConfiguration Config { get; set; } = null!;

        private List<SslCertificate>? _certs;
        private string _acmeEmail = string.Empty;

        protected override async Task OnInitializedAsync()
        {
            _acmeEmail = Config?["Acme:AccountEmail"] ?? "not configured";
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                var all = await SslService.GetCertificatesAsync();
                // With no filter, the service's list is used as returned; with a filter, the
                // matching certificates are copied into a new list.
                _certs = FilterDomainId.HasValue
                    ? [.. all.Where(c => c.DomainId == FilterDomainId.Value)]
                    : all;
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }

        private async Task ToggleAutoRenewAsync(SslCertificate cert, bool value)
        {
            // The displayed object changes before the write, and the catch below does not restore
            // it.
            cert.AutoRenew = value;
            try
            {
                await using var db = await DbFactory.CreateDbContextAsync();
                // This sends one UPDATE for the row with this Id without loading or tracking the
                // entity.
                await db.SslCertificates.Where(c => c.Id == cert.Id).ExecuteUpdateAsync(s => s.SetProperty(c => c.AutoRenew, value));
                Snackbar.Add($"Auto-renew {(value ? "enabled" : "disabled")}.", Severity.Success);
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }

        private async Task IssueNewAsync(int domainId)
        {
            try
            {
                Snackbar.Add("Requesting certificate from Let's Encrypt...", Severity.Info);
                var result = await AcmeService.IssueAsync(domainId, "http-01");
                if (result.Success)
                {
                    Snackbar.Add("Certificate issued successfully.", Severity.Success);
                    await LoadAsync();
                }
                else
                {
                    var msg = result.ErrorMessage ?? "Certificate issuance failed.";
                    // Messages longer than 200 characters are cut to the first 200 plus an
                    // ellipsis, so a 250-character error shows 200 characters and then "…".
                    Snackbar.Add(msg.Length > 200 ? msg[..200] + "…" : msg, Severity.Error);
                }
            }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }

        /// <summary>
        /// Below 7 days, including negative values, the result is Error. From 7 to 29 it is
        /// Warning, so 12 gives Warning, and from 30 upward it is Success.
        /// </summary>
        private Color GetExpiryColor(int days) => days switch
        {
            < 7  => Color.Error,
            < 30 => Color.Warning,
            _    => Color.Success,
        };
    }
}
