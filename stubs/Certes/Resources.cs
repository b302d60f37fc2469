// Stand-in for the Certes ACME client: only the members SelneVex calls; its CA is a local throwaway key, no network.

namespace Certes.Acme.Resource;

/// <summary>State of an authorization.</summary>
public enum AuthorizationStatus
{
    /// <summary>Waiting for a challenge to be validated.</summary>
    Pending,
    /// <summary>A challenge was validated.</summary>
    Valid,
    /// <summary>Validation failed.</summary>
    Invalid,
}

/// <summary>An authorization as the CA reports it.</summary>
public class Authorization
{
    /// <summary>The identifier being authorized.</summary>
    public Identifier? Identifier { get; set; }

    /// <summary>The authorization's status.</summary>
    public AuthorizationStatus? Status { get; set; }

    /// <summary>The challenges offered.</summary>
    public IList<Challenge>? Challenges { get; set; }
}

/// <summary>An order or authorization identifier.</summary>
public class Identifier
{
    /// <summary>The DNS name.</summary>
    public string? Value { get; set; }
}

/// <summary>A challenge as the CA reports it.</summary>
public class Challenge
{
    /// <summary>The error of a failed validation, if any.</summary>
    public AcmeError? Error { get; set; }
}

/// <summary>An ACME problem document.</summary>
public class AcmeError
{
    /// <summary>The error type URN.</summary>
    public string? Type { get; set; }

    /// <summary>Human-readable detail.</summary>
    public string? Detail { get; set; }
}
