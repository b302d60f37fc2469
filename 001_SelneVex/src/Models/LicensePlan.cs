namespace SelneVex.Models;

/// <summary>
/// Defines the available SelneVex license tiers.
/// </summary>
public enum LicensePlan
{
    /// <summary>
    /// Trial is 0, so default(LicensePlan) is Trial.
    /// </summary>
    Trial,
    Starter,
    Pro,
    Business,
    Unlimited,
}
