namespace SelneVex.Models;

/// <summary>
/// One file-system access rule: identity, rights name and "Allow"/"Deny".
/// </summary>
public record AclEntry(string Identity, string Rights, string Type);
