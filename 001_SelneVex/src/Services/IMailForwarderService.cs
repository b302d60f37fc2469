/*
 * Lists a domain's email forwarders and creates or deletes them, one at a time by id.
 */
using SelneVex.Models;
using SelneVex.Data;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Services;

public interface IMailForwarderService
{
    Task<List<SelneVex.Models.EmailForwarder>> GetForwardersAsync(int domainId);
    Task CreateForwarderAsync(SelneVex.Models.EmailForwarder fwd);
    Task DeleteForwarderAsync(int id);
}
