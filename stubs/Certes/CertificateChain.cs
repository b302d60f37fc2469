// Stand-in for the Certes ACME client: only the members SelneVex calls; its CA is a local throwaway key, no network.

using System.Security.Cryptography.X509Certificates;

namespace Certes;

/// <summary>An issued certificate with its issuer chain.</summary>
public class CertificateChain
{
    private readonly X509Certificate2 _certificate;
    private readonly X509Certificate2[] _issuers;

    internal CertificateChain(X509Certificate2 certificate, params X509Certificate2[] issuers)
    {
        _certificate = certificate;
        _issuers = issuers;
    }

    /// <summary>The leaf certificate followed by its issuers, as PEM.</summary>
    public string ToPem() =>
        string.Concat(new[] { _certificate }.Concat(_issuers).Select(c => c.ExportCertificatePem() + "\n"));
}
