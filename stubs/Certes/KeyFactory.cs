// Stand-in for the Certes ACME client: only the members SelneVex calls; its CA is a local throwaway key, no network.

using System.Security.Cryptography;

namespace Certes;

/// <summary>Creates and loads keys.</summary>
public static class KeyFactory
{
    /// <summary>Creates a new key of the given algorithm.</summary>
    public static IKey NewKey(KeyAlgorithm algorithm) => algorithm switch
    {
        KeyAlgorithm.ES256 => new Key(ECDsa.Create(ECCurve.NamedCurves.nistP256)),
        _ => throw new NotSupportedException("Key algorithm " + algorithm + " is not supported."),
    };

    /// <summary>Loads a private key from PEM (EC or RSA; PKCS#8, SEC1 or PKCS#1).</summary>
    public static IKey FromPem(string pem)
    {
        if (string.IsNullOrWhiteSpace(pem))
            throw new ArgumentException("The PEM text is empty.", nameof(pem));

        var ec = ECDsa.Create();
        try
        {
            ec.ImportFromPem(pem);
            return new Key(ec);
        }
        catch (Exception)
        {
            ec.Dispose();
        }

        var rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(pem);
            return new Key(rsa);
        }
        catch (Exception ex)
        {
            rsa.Dispose();
            throw new ArgumentException("The PEM text holds no EC or RSA private key.", nameof(pem), ex);
        }
    }
}
