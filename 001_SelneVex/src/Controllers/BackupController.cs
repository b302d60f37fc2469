/*
 * Serves a recorded backup file for download. It loads the history row with its job, confirms the
 * file still exists on disk, and for non-admins requires access to the owning job before streaming
 * the file as a binary attachment.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SelneVex.Data;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Controllers;

/// <summary>
/// Every action requires a signed-in user; the per-backup access rules are checked inside the
/// action.
/// </summary>
[ApiController]
[Route("api/backup")]
[Authorize]
public class BackupController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly ResourceOwnershipService _ownership;

    public BackupController(AppDbContext db, ICurrentUserService currentUser, ResourceOwnershipService ownership)
    {
        _db = db;
        _currentUser = currentUser;
        _ownership = ownership;
    }

    [HttpGet("download/{id:guid}")]
    public async Task<IActionResult> Download(Guid id)
    {
        // The job is loaded with the history row because the access check below depends on whether
        // it exists.
        var history = await _db.BackupHistories
            .Include(h => h.BackupJob)
            .FirstOrDefaultAsync(h => h.Id == id);

        if (history is null) return NotFound();
        if (string.IsNullOrEmpty(history.FilePath) || !System.IO.File.Exists(history.FilePath))
            return NotFound("Backup file not found.");

        // Admins bypass; other users must be able to access the underlying
        // backup job. History without a job is admin-only.
        if (_currentUser.Role != "Admin")
        {
            // For non-admins, a history row with no job is always refused; otherwise the caller's
            // user id must pass the ownership check on BackupJobId.
            if (history.BackupJob == null
                || !await _ownership.CanAccessBackupJobAsync(history.BackupJobId, _currentUser.UserId))
                return StatusCode(403, "Access denied.");
        }

        var fileName = Path.GetFileName(history.FilePath);
        // The file is sent as a generic binary download under its on-disk name, percent-escaped,
        // so "site backup.tar.gz" becomes "site%20backup.tar.gz".
        return PhysicalFile(history.FilePath, "application/octet-stream", Uri.EscapeDataString(fileName));
    }
}
