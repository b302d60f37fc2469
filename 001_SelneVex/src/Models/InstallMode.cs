/*
 * Install modes numbered implicitly, so declaration order fixes their numbers.
 */
namespace SelneVex.Models;

public enum InstallMode
{
    WindowsFeature,
    AutoDownload,
    ManualDownload
}
