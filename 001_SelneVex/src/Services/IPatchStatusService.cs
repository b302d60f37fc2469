/*
 * Lists pending patches, each one returned as a string.
 */
namespace SelneVex.Services;

public interface IPatchStatusService
{
    Task<List<string>> GetPendingPatchesAsync();
}
