/*
 * Event-log severities numbered implicitly from zero, with Info as the default.
 */
namespace SelneVex.Models;

public enum EventType
{
    Info,
    Warning,
    Error,
}
