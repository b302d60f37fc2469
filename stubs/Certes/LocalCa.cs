// Stand-in for the Certes ACME client: only the members SelneVex calls; its CA is a local throwaway key, no network.

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Certes;

/// <summary>The stand-in certificate authority: one throwaway ECDSA CA key per process.</summary>
internal static class LocalCa
{
    /// <summary>
    /// Unlike Certes, which gets each certificate from the ACME server at the directory URI, this
    /// stub issues certificates itself from a self-signed root that is created once per process on
    /// first use. Every chain ends at this root, and a new process gets a different root.
    /// </summary>
    private static readonly Lazy<X509Certificate2> Root = new(CreateRoot);

    private static X509Certificate2 CreateRoot()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=SelneVex Stand-in ACME CA", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));
    }

    /// <summary>Builds a PKCS#10 request for the names, signed with the certificate key.</summary>
    internal static byte[] CreateSigningRequest(Key key, string commonName, IReadOnlyList<string> names)
    {
        var subjectBuilder = new X500DistinguishedNameBuilder();
        subjectBuilder.AddCommonName(commonName);
        var subject = subjectBuilder.Build();
        var request = key.Algorithm switch
        {
            ECDsa ec => new CertificateRequest(subject, ec, HashAlgorithmName.SHA256),
            RSA rsa => new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
            _ => throw new NotSupportedException("Unsupported certificate key."),
        };
        request.CertificateExtensions.Add(BuildSan(names));
        return request.CreateSigningRequest();
    }

    /// <summary>Checks the CSR against the order's names and signs a 90-day leaf certificate for them.</summary>
    internal static CertificateChain Sign(byte[] pkcs10, IReadOnlyList<string> orderNames)
    {
        var request = CertificateRequest.LoadSigningRequest(pkcs10, HashAlgorithmName.SHA256);
        var cn = request.SubjectName.EnumerateRelativeDistinguishedNames()
            .Select(r => r.GetSingleElementValue())
            .FirstOrDefault();
        if (cn == null || !orderNames.Contains(cn, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "urn:ietf:params:acme:error:badCSR: the CSR common name '" + cn + "' is not an identifier of the order.");

        // The CA takes the names from the order, not from the CSR's extensions.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(BuildSan(orderNames));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Root.Value, true, false));

        var now = DateTimeOffset.UtcNow;
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        // The stub always sets a 90-day validity and a random 16-byte serial with the top bit
        // cleared, so the serial stays positive.
        var leaf = request.Create(Root.Value, now.AddMinutes(-5), now.AddDays(90), serial);
        return new CertificateChain(leaf, X509CertificateLoader.LoadCertificate(Root.Value.RawData));
    }

    private static X509Extension BuildSan(IEnumerable<string> names)
    {
        var san = new SubjectAlternativeNameBuilder();
        foreach (var name in names)
            san.AddDnsName(name);
        return san.Build();
    }
}
