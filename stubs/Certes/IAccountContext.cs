// Stand-in for the Certes ACME client: only the members SelneVex calls; its CA is a local throwaway key, no network.

namespace Certes.Acme;

/// <summary>A registered ACME account.</summary>
public interface IAccountContext
{
}

internal sealed class AccountContext : IAccountContext
{
    internal AccountContext(string email) => Email = email;

    internal string Email { get; }
}
