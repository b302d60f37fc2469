// Stand-in for the Certes ACME client: only the members SelneVex calls; its CA is a local throwaway key, no network.

using Certes.Acme;

namespace Certes;

/// <summary>A session with an ACME server. Here the server is the in-process stand-in CA.</summary>
public class AcmeContext
{
    private bool _registered;

    /// <summary>Starts a session with a new ES256 account key.</summary>
    public AcmeContext(Uri directoryUri)
        : this(directoryUri, KeyFactory.NewKey(KeyAlgorithm.ES256))
    {
    }

    /// <summary>Starts a session with the given account key.</summary>
    public AcmeContext(Uri directoryUri, IKey accountKey)
    {
        DirectoryUri = directoryUri ?? throw new ArgumentNullException(nameof(directoryUri));
        AccountKey = accountKey as Key
            ?? throw new ArgumentException("The account key was not made by KeyFactory.", nameof(accountKey));
    }

    internal Uri DirectoryUri { get; }

    /// <summary>The account key.</summary>
    public IKey AccountKey { get; }

    /// <summary>Registers the account key (or finds the account already bound to it).</summary>
    public Task<IAccountContext> NewAccount(string email, bool termsOfServiceAgreed = false)
    {
        if (!termsOfServiceAgreed)
            throw new InvalidOperationException("urn:ietf:params:acme:error:malformed: the terms of service must be agreed to.");
        if (string.IsNullOrWhiteSpace(email))
            throw new ArgumentException("An account e-mail is required.", nameof(email));

        _registered = true;
        return Task.FromResult<IAccountContext>(new AccountContext(email));
    }

    /// <summary>Places an order for a certificate covering the given DNS names.</summary>
    public Task<IOrderContext> NewOrder(IList<string> identifiers)
    {
        if (!_registered)
            throw new InvalidOperationException("urn:ietf:params:acme:error:accountDoesNotExist: register the account before ordering.");
        if (identifiers == null || identifiers.Count == 0 || identifiers.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("An order needs at least one non-empty identifier.", nameof(identifiers));

        return Task.FromResult<IOrderContext>(new OrderContext((Key)AccountKey, identifiers.Distinct(StringComparer.OrdinalIgnoreCase).ToList()));
    }
}
