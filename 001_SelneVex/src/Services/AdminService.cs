/*
 * Records pairing PHP versions and extensions with path, raw text and status.
 */
namespace SelneVex.Services
{
    public record PhpVersion(string Version, string Path, bool IsActive);
    public record PhpExtension(string Name, string Raw, bool Enabled);
}
