// Stand-in for the Certes ACME client: only the members SelneVex calls; its CA is a local throwaway key, no network.

namespace Certes;

/// <summary>Key algorithms for account and certificate keys.</summary>
public enum KeyAlgorithm
{
    /// <summary>ECDSA on P-256 with SHA-256.</summary>
    ES256,
}
