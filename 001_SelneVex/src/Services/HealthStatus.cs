/*
 * Health check outcomes with fixed values. Ok is zero and therefore the default.
 */
namespace SelneVex.Services;

public enum HealthStatus
{
    Ok      = 0,
    Warn    = 1,
    Fail    = 2,
    Skipped = 3,
}
