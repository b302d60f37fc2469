// Stand-in for the Certes ACME client: only the members SelneVex calls; its CA is a local throwaway key, no network.

using Certes.Acme.Resource;

namespace Certes.Acme;

/// <summary>The authorization of one identifier in an order.</summary>
public interface IAuthorizationContext
{
    /// <summary>The HTTP-01 challenge of this authorization.</summary>
    Task<IChallengeContext> Http();

    /// <summary>Reads the authorization's current state.</summary>
    Task<Authorization> Resource();
}

internal sealed class AuthorizationContext : IAuthorizationContext
{
    private readonly ChallengeContext _http;

    internal AuthorizationContext(Key accountKey, string host)
    {
        Host = host;
        _http = new ChallengeContext(accountKey);
    }

    internal string Host { get; }

    internal bool IsValid => _http.IsValid;

    public Task<IChallengeContext> Http() => Task.FromResult<IChallengeContext>(_http);

    public Task<Authorization> Resource() => Task.FromResult(new Authorization
    {
        Identifier = new Identifier { Value = Host },
        Status = IsValid ? AuthorizationStatus.Valid : AuthorizationStatus.Pending,
        Challenges = new List<Challenge> { new() },
    });
}
