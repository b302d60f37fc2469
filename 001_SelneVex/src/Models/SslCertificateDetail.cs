namespace SelneVex.Models;

/// <summary>
/// Details read from a certificate in the store.
/// </summary>
public class SslCertificateDetail
{
    public string Subject { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
    public int DaysRemaining { get; set; }
    public string Thumbprint { get; set; } = string.Empty;
    /// <summary>Subject alternative names.</summary>
    public List<string> SANs { get; set; } = new();
}
