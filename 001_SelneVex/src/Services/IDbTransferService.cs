/*
 * Exports a whole database per engine and imports one from a stream. ArtifactInfo gives the file
 * extension and content type for that engine's export.
 */
namespace SelneVex.Services;

public interface IDbTransferService
{
    Task<DbExportResult> ExportAsync(string engine, string instanceId, string dbName, CancellationToken ct = default);
    Task<DbImportResult> ImportAsync(string engine, string instanceId, string dbName, Stream input, string? fileName = null, CancellationToken ct = default);
    (string FileExt, string ContentType) ArtifactInfo(string engine);
}
