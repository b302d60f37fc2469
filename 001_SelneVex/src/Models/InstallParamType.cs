/*
 * Install parameter input kinds, numbered implicitly from zero in declaration order.
 */
namespace SelneVex.Models;

public enum InstallParamType
{
    Text,
    Password,
    Port,
    Path,
    User
}
