// Stand-in for the Certes ACME client: only the members SelneVex calls; its CA is a local throwaway key, no network.

namespace Certes;

/// <summary>Subject fields of a certificate signing request.</summary>
public class CsrInfo
{
    /// <summary>The subject common name.</summary>
    public string? CommonName { get; set; }
}
