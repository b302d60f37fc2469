namespace SelneVex.Models;

/// <summary>
/// Outcome of a simulated protection self-test (DDoS and service flood).
/// </summary>
public class DdosSelfTestResult
{
    public bool Passed { get; set; }
    public string Summary { get; set; } = string.Empty;
    public List<string> Steps { get; set; } = new();
}
