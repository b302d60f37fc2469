/*
 * Dialog that loads domains on init, reads a chosen certificate file into memory, sends it to the
 * SSL service with a password, a format flag and an optional domain, then closes with a true
 * result or shows the error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Ssl;

public partial class UploadCertDialog
{
    [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDomainService DomainSvc { get; set; } = default!;
    [Inject] private ISslService SslSvc { get; set; } = default!;

    /// <summary>
    /// Only "pfx" sends true as the format flag.
    /// </summary>
    private string _format = "pfx";
    private string _pfxPassword = string.Empty;
    private IBrowserFile? _file;
    private string _error = string.Empty;
    private bool _busy;
    private List<SelneVex.Models.Domain> _domains = new();
    private int? _domainId;

    protected override async Task OnInitializedAsync()
    {
        _domains = await DomainSvc.GetDomainsAsync();
    }

    private void OnFileSelected(IBrowserFile file) => _file = file;

    private async Task UploadAsync()
    {
        // With no file chosen, nothing happens.
        if (_file is null) return;
        _busy = true; _error = string.Empty;
        try
        {
            using var ms = new System.IO.MemoryStream();
            // Caps reads at 10,485,760 bytes (10 MiB), and a larger file throws into the catch
            // below.
            await using var stream = _file.OpenReadStream(10 * 1024 * 1024);
            await stream.CopyToAsync(ms);
            // An empty password is sent as null.
            var cert = await SslSvc.UploadCertificateAsync(
                ms.ToArray(),
                string.IsNullOrEmpty(_pfxPassword) ? null : _pfxPassword,
                _format == "pfx",
                _domainId);
            Snackbar.Add($"Certificate for '{cert.CommonName}' uploaded successfully.", Severity.Success);
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (Exception ex)
        {
            // The dialog stays open with the message, and finally resets the busy flag on both
            // paths.
            _error = ex.Message;
        }
        finally { _busy = false; }
    }
}
