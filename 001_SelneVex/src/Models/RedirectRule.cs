namespace SelneVex.Models;

/// <summary>
/// A URL rewrite redirect for a domain; SourcePattern is a regular expression.
/// </summary>
public class RedirectRule
{
    public int Id { get; set; }
    public int DomainId { get; set; }
    public string OwnerId { get; set; } = string.Empty;
    public string SourcePattern { get; set; } = string.Empty;
    public string Destination { get; set; } = string.Empty;
    /// <summary>301 or 302.</summary>
    public int StatusCode { get; set; } = 301;
    public bool IsEnabled { get; set; } = true;
}
