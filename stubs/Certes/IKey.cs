// Stand-in for the Certes ACME client: only the members SelneVex calls; its CA is a local throwaway key, no network.

using System.Security.Cryptography;

namespace Certes;

/// <summary>A private key (account key or certificate key).</summary>
public interface IKey
{
    /// <summary>Exports the private key as PKCS#8 PEM.</summary>
    string ToPem();
}

/// <summary>An <see cref="IKey"/> backed by a .NET ECDSA or RSA key.</summary>
internal sealed class Key : IKey
{
    internal Key(AsymmetricAlgorithm algorithm) => Algorithm = algorithm;

    internal AsymmetricAlgorithm Algorithm { get; }

    public string ToPem() => Algorithm.ExportPkcs8PrivateKeyPem();

    /// <summary>RFC 7638 JWK thumbprint, base64url, as used in key authorizations.</summary>
    internal string Thumbprint()
    {
        string jwk;
        if (Algorithm is ECDsa ec)
        {
            var p = ec.ExportParameters(false);
            jwk = "{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"" + Base64Url(p.Q.X!) + "\",\"y\":\"" + Base64Url(p.Q.Y!) + "\"}";
        }
        else
        {
            var p = ((RSA)Algorithm).ExportParameters(false);
            jwk = "{\"e\":\"" + Base64Url(p.Exponent!) + "\",\"kty\":\"RSA\",\"n\":\"" + Base64Url(p.Modulus!) + "\"}";
        }
        return Base64Url(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(jwk)));
    }

    internal static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
