// Stand-in for the Certes ACME client: only the members SelneVex calls; its CA is a local throwaway key, no network.

namespace Certes.Acme;

/// <summary>Directory URIs of the ACME servers the panel names. Nothing is fetched from them here.</summary>
public static class WellKnownServers
{
    /// <summary>Let's Encrypt production directory.</summary>
    public static Uri LetsEncryptV2 { get; } = new("https://acme-v02.api.letsencrypt.org/directory");

    /// <summary>Let's Encrypt staging directory.</summary>
    public static Uri LetsEncryptStagingV2 { get; } = new("https://acme-staging-v02.api.letsencrypt.org/directory");
}
