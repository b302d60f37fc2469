namespace SelneVex.Models;

/// <summary>
/// An alert condition; for disk usage the threshold is a percentage of the domain's allowance.
/// </summary>
public class NotificationRule
{
    public int Id { get; set; }
    public NotificationRuleType RuleType { get; set; }
    public int? DomainId { get; set; }
    public Domain? Domain { get; set; }
    public int ThresholdValue { get; set; }
    public bool IsEnabled { get; set; } = true;
}
