// Stand-in for the Certes ACME client: only the members SelneVex calls; its CA is a local throwaway key, no network.

using System.Security.Cryptography;
using Certes.Acme.Resource;

namespace Certes.Acme;

/// <summary>One challenge of an authorization.</summary>
public interface IChallengeContext
{
    /// <summary>The challenge token (file name under /.well-known/acme-challenge/).</summary>
    string Token { get; }

    /// <summary>The key authorization: token + "." + account key thumbprint.</summary>
    string KeyAuthz { get; }

    /// <summary>Asks the CA to check the challenge. The stand-in CA accepts it at once.</summary>
    Task<Challenge> Validate();
}

internal sealed class ChallengeContext : IChallengeContext
{
    internal ChallengeContext(Key accountKey)
    {
        Token = Key.Base64Url(RandomNumberGenerator.GetBytes(32));
        KeyAuthz = Token + "." + accountKey.Thumbprint();
    }

    public string Token { get; }

    public string KeyAuthz { get; }

    internal bool IsValid { get; private set; }

    public Task<Challenge> Validate()
    {
        IsValid = true;
        return Task.FromResult(new Challenge());
    }
}
