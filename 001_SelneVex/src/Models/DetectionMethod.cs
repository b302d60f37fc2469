/*
 * Detection methods with fixed values 0–4, which stay stable under reordering.
 */
namespace SelneVex.Models;

public enum DetectionMethod
{
    Registry        = 0,
    FilePath        = 1,
    ServiceName     = 2,
    WindowsFeature  = 3,
    UninstallRegistry = 4
}
