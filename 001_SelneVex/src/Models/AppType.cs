namespace SelneVex.Models;

/// <summary>
/// Enumerates the application types a developer may deploy under a domain.
/// </summary>
[Flags]
public enum AppType
{
    /// <summary>
    /// Powers of two so stacks combine, e.g. PHP | NodeJs = 9 and All = 31.
    /// </summary>
    None        = 0,
    PHP         = 1,
    AspNet      = 2,   // .NET Framework
    AspNetCore  = 4,   // .NET Core / 5+
    NodeJs      = 8,
    Python      = 16,

    /// <summary>Shortcut that enables every supported stack.</summary>
    All         = PHP | AspNet | AspNetCore | NodeJs | Python
}
