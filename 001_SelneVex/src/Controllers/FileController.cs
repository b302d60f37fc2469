/*
 * Serves downloads and accepts uploads of files under a domain's document root. Both file actions
 * load the domain by id, resolve the client's relative path through the path guard against
 * DocumentRoot, and turn a missing domain (KeyNotFoundException) into 404. Upload also checks the
 * configured size cap and runs the upload security validator before writing anything to disk.
 * After the write it queues a Hangfire malware scan of the saved path. Uploads need an antiforgery
 * token, which GetCsrfToken issues. The "upload" rate-limit policy covers the class, and the two
 * GET actions switch to "api".
 */
using SelneVex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace SelneVex.Controllers;

[ApiController]
[Route("api/files")]
[Authorize]
[Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("upload")]
public class FileController : ControllerBase
{
    private readonly IFileManagerService  _fileManager;
    private readonly IDomainService       _domainService;
    private readonly Services.FileUploadSecurityService _security;
    private readonly Services.MalwareScanService        _malware;
    private readonly Services.PathTraversalGuard        _guard;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly IEventLogService     _eventLog;
    private readonly ILogger<FileController> _log;

    public FileController(
        IFileManagerService  fileManager,
        IDomainService       domainService,
        Services.FileUploadSecurityService security,
        Services.MalwareScanService        malware,
        Services.PathTraversalGuard        guard,
        Microsoft.Extensions.Configuration.IConfiguration config,
        IEventLogService     eventLog,
        ILogger<FileController> log)
    {
        _fileManager   = fileManager;
        _domainService = domainService;
        _security      = security;
        _malware       = malware;
        _guard         = guard;
        _config        = config;
        _eventLog      = eventLog;
        _log           = log;
    }

    [HttpGet("download")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("api")]
    public async Task<IActionResult> Download([FromQuery] int domainId, [FromQuery] string path)
    {
        try
        {
            var domain = await _domainService.GetDomainAsync(domainId);
            // The client path is resolved against the domain's DocumentRoot, not used as given.
            var fullPath = _guard.SafeResolvePath(domain.DocumentRoot, path);
            if (!System.IO.File.Exists(fullPath))
                return NotFound();

            var fileName = System.IO.Path.GetFileName(fullPath);
            // Passing a download name makes ASP.NET Core send an attachment Content-Disposition,
            // and octet-stream keeps the browser from rendering the file.
            return PhysicalFile(fullPath, "application/octet-stream", fileName);
        }
        catch (KeyNotFoundException) { return NotFound(); }
        catch (Exception ex) { return BadRequest(ex.Message); }
    }

    [HttpGet("csrf")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("api")]
    public IActionResult GetCsrfToken([FromServices] Microsoft.AspNetCore.Antiforgery.IAntiforgery antiforgery)
    {
        var tokens = antiforgery.GetAndStoreTokens(HttpContext);
        return Ok(new { token = tokens.RequestToken });
    }

    [HttpPost("upload")]
    [ValidateAntiForgeryToken]
    [RequestSizeLimit(2147483648)]
    public async Task<IActionResult> Upload(
        [FromForm] int    domainId,
        [FromForm] string? relativePath,
        IFormFile         file)
    {
        if (file == null)
            return BadRequest("No file provided.");

        // The default is 2147483648 bytes (2 GiB), the same as RequestSizeLimit. Configuration can
        // lower the cap, but a value above 2 GiB changes nothing because larger bodies are
        // rejected before this action runs.
        var maxBytes = _config.GetValue<long>("Security:MaxUploadSizeBytes", 2147483648L);
        if (file.Length > maxBytes)
            return StatusCode(413, "File exceeds maximum upload size.");

        try
        {
            var domain = await _domainService.GetDomainAsync(domainId);

            // A null or empty relativePath puts the file directly in DocumentRoot without a guard
            // call.
            var destDir  = string.IsNullOrEmpty(relativePath)
                ? domain.DocumentRoot
                : _guard.SafeResolvePath(domain.DocumentRoot, relativePath);

            // GetFileName drops any directory part of the client-supplied name, so "a/b/c.txt"
            // becomes "c.txt".
            var fileName = Path.GetFileName(file.FileName);
            var destPath = Path.Combine(destDir, fileName);

            // Assert destination is still within docroot
            _guard.SafeResolvePath(domain.DocumentRoot, destPath);

            // Validation runs before the directory is created or the file is written, so a
            // rejected upload leaves nothing on disk.
            var (valid, reason) = await _security.ValidateAsync(file, destPath);
            if (!valid)
                return BadRequest(reason);

            // CreateDirectory does nothing if the folder exists, and File.Create overwrites an
            // existing file of the same name.
            System.IO.Directory.CreateDirectory(destDir);
            using (var fs = System.IO.File.Create(destPath))
                await file.CopyToAsync(fs);

            // Queue async malware scan after save
            Hangfire.BackgroundJob.Enqueue<Services.MalwareScanService>(
                svc => svc.ScanAsync(destPath));

            return Ok(new { uploaded = fileName });
        }
        catch (KeyNotFoundException) { return NotFound(); }
        catch (Exception ex)
        {
            // The event-log write sits in its own empty catch, so a logging failure cannot replace
            // the 400 response with a different error.
            _log.LogError(ex, "File upload failed for domainId={DomainId}, file={FileName}", domainId, file?.FileName);
            try
            {
                await _eventLog.LogAsync(Models.EventSource.Domains, Models.EventType.Error,
                    $"File upload failed for domainId={domainId}, file={file?.FileName}: {ex.Message}");
            }
            catch { }
            return BadRequest(ex.Message);
        }
    }
}
