using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Controllers;

/// <summary>
/// Per-user database export/import. Exposes a dump download and an upload
/// for MySQL / MsSql / PostgreSQL / MongoDB so a customer can move their
/// database out of and back into Solrovex.
///
/// Authorization:
///   - Anonymous: 401 (implicit — entire controller requires auth).
///   - Signed-in but unrelated to the database: 403 from
///     IHostedDatabaseService.OwnsAsync.
///   - The instance must be already provisioned in this Solrovex install; we
///     don't accept arbitrary engine/port/credential triples, so a customer
///     can't turn this into an SSRF/CLI-injection vector against a listener
///     Solrovex doesn't know about.
///
/// Operational limits:
///   - 2 GB upload cap on Import (request size limit).
///   - Export is rate-limited by the "api" policy, Import by the "upload" policy.
/// </summary>
[ApiController]
[Route("api/dbtransfer")]
[Authorize]
public class DbTransferController : ControllerBase
{
    /// <summary>
    /// The match is exact and case-sensitive, so "mysql" or "Postgres" is rejected as unknown.
    /// </summary>
    private static readonly string[] KnownEngines = { "MySQL", "MsSql", "PostgreSQL", "MongoDB" };

    private readonly IDbTransferService _transfer;
    private readonly IHostedDatabaseService _owner;
    private readonly IEventLogService _eventLog;
    private readonly ICurrentUserService _currentUser;

    public DbTransferController(
        IDbTransferService transfer,
        IHostedDatabaseService owner,
        IEventLogService eventLog,
        ICurrentUserService currentUser)
    {
        _transfer = transfer;
        _owner = owner;
        _eventLog = eventLog;
        _currentUser = currentUser;
    }

    [HttpGet("export")]
    [EnableRateLimiting("api")]
    public async Task<IActionResult> Export(
        string engine,
        string instance,
        string db,
        CancellationToken ct)
    {
        // Engine and names are checked before the ownership query, so unknown engines never reach
        // the hosted-database or transfer services.
        if (!KnownEngines.Contains(engine))
            return BadRequest("Unknown engine.");
        if (string.IsNullOrWhiteSpace(instance) || string.IsNullOrWhiteSpace(db))
            return BadRequest("Missing instance or database.");

        // Authorization: customer must own this database AND Solrovex must own
        // the (engine, instance) shape, so we never run a CLI against a
        // listener that's not one of our own provisioned databases.
        if (!await _owner.OwnsAsync(engine, instance, db))
            return StatusCode(StatusCodes.Status403Forbidden, "Access denied.");

        DbExportResult result;
        try
        {
            // The export writes a dump file on disk. Its path and name come back in the result.
            result = await _transfer.ExportAsync(engine, instance, db, ct);
        }
        catch (Exception ex)
        {
            await _eventLog.LogAsync(
                EventSource.Databases, EventType.Error,
                $"Export failed for {engine}/{db}: {ex.Message}",
                _currentUser.UserId);
            return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
        }

        // DeleteOnClose removes the dump file when the response stream is disposed, so each export
        // leaves no file behind. Buffer is 80 * 1024 = 81,920 bytes.
        var stream = new FileStream(
            result.FilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 80 * 1024,
            options: FileOptions.DeleteOnClose | FileOptions.Asynchronous);

        // The header uses the percent-escaped name, so quotes or non-ASCII characters in the file
        // name cannot break the header value.
        Response.Headers["Content-Disposition"]
            = $"attachment; filename=\"{Uri.EscapeDataString(result.FileName)}\"";

        return File(stream, result.ContentType, result.FileName);
    }

    [HttpPost("import")]
    [RequestSizeLimit(2L * 1024 * 1024 * 1024)] // 2 GB
    [EnableRateLimiting("upload")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Import(
        [FromForm] string engine,
        [FromForm] string instance,
        [FromForm] string db,
        IFormFile file,
        CancellationToken ct)
    {
        if (!KnownEngines.Contains(engine))
            return BadRequest("Unknown engine.");
        if (string.IsNullOrWhiteSpace(instance) || string.IsNullOrWhiteSpace(db))
            return BadRequest("Missing instance or database.");
        // Empty or missing uploads are rejected before the ownership lookup.
        if (file is null || file.Length == 0)
            return BadRequest("No file uploaded.");

        if (!await _owner.OwnsAsync(engine, instance, db))
            return StatusCode(StatusCodes.Status403Forbidden, "Access denied.");

        try
        {
            // The upload stream is disposed when the try block exits, whether the import succeeds
            // or throws.
            await using var stream = file.OpenReadStream();
            var result = await _transfer.ImportAsync(
                engine, instance, db, stream, file.FileName, ct);
            // A failure reported by the service maps to 500 with its message. Only thrown
            // exceptions are written to the event log here.
            return result.Success ? Ok(result.Message) : StatusCode(500, result.Message);
        }
        catch (Exception ex)
        {
            await _eventLog.LogAsync(
                EventSource.Databases, EventType.Error,
                $"Import failed for {engine}/{db}: {ex.Message}",
                _currentUser.UserId);
            return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
        }
    }
}
