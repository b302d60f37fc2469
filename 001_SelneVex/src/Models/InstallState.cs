/*
 * Install status values. Unknown is zero, making it the default value.
 */
namespace SelneVex.Models;

public enum InstallState
{
    Unknown,
    Installed,
    NotInstalled,
    Installing,
    Failed
}
