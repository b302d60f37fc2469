/*
 * Record linking a domain's id, name and site name to a path.
 */
using SelneVex.Services;

namespace SelneVex.Services;

public record PhpSiteAssignment(int DomainId, string DomainName, string IisSiteName, string PhpCgiPath);
