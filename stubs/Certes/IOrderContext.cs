// Stand-in for the Certes ACME client: only the members SelneVex calls; its CA is a local throwaway key, no network.

namespace Certes.Acme;

/// <summary>A certificate order.</summary>
public interface IOrderContext
{
    /// <summary>One authorization per identifier in the order.</summary>
    Task<IEnumerable<IAuthorizationContext>> Authorizations();

    /// <summary>Sends a CSR for the order's names made with <paramref name="key"/> and returns the issued chain.</summary>
    Task<CertificateChain> Generate(CsrInfo csr, IKey key);
}

internal sealed class OrderContext : IOrderContext
{
    private readonly List<AuthorizationContext> _authorizations;
    private readonly List<string> _identifiers;

    internal OrderContext(Key accountKey, List<string> identifiers)
    {
        _identifiers = identifiers;
        _authorizations = identifiers.Select(id => new AuthorizationContext(accountKey, id)).ToList();
    }

    public Task<IEnumerable<IAuthorizationContext>> Authorizations() =>
        Task.FromResult<IEnumerable<IAuthorizationContext>>(_authorizations.ToList());

    public Task<CertificateChain> Generate(CsrInfo csr, IKey key)
    {
        ArgumentNullException.ThrowIfNull(csr);
        if (key is not Key certKey)
            throw new ArgumentException("The certificate key was not made by KeyFactory.", nameof(key));

        var notReady = _authorizations.FirstOrDefault(a => !a.IsValid);
        if (notReady != null)
            throw new InvalidOperationException(
                "urn:ietf:params:acme:error:orderNotReady: authorization for " + notReady.Host + " is not valid.");

        var commonName = string.IsNullOrWhiteSpace(csr.CommonName) ? _identifiers[0] : csr.CommonName;
        var pkcs10 = LocalCa.CreateSigningRequest(certKey, commonName, _identifiers);
        return Task.FromResult(LocalCa.Sign(pkcs10, _identifiers));
    }
}
