namespace SelneVex.Models;

/// <summary>
/// A panel user together with its primary role.
/// </summary>
public class UserWithRole
{
    public AppUser User { get; set; } = null!;
    public string Role { get; set; } = string.Empty;
}
