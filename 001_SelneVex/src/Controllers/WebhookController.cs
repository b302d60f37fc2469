/*
 * Receives git webhooks for a domain and queues a deploy when the request body's HMAC-SHA256
 * signature matches the domain's stored secret. The controller has no [Authorize] and ignores
 * antiforgery, so the signature check is its only gate. Control flows through loading the domain's
 * deploy config, checking the auto-deploy flag, and buffering the body. Then the secret and
 * signature header must both be present, and the computed hash is compared before a Hangfire
 * DeployAsync job is queued with the config's id.
 */
using SelneVex.Data;
using SelneVex.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Controllers;

[ApiController]
[Route("api/webhook")]
public class WebhookController : ControllerBase
{
    private readonly AppDbContext         _db;
    private readonly IGitDeployService     _gitDeploy;
    private readonly IEventLogService      _eventLog;
    private readonly EncryptionService     _encryption;

    public WebhookController(AppDbContext db, IGitDeployService gitDeploy, IEventLogService eventLog, EncryptionService encryption)
    {
        _db = db; _gitDeploy = gitDeploy; _eventLog = eventLog; _encryption = encryption;
    }

    [HttpPost("git/{domainId:int}")]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> GitWebhook(int domainId)
    {
        var config = await _db.GitDeployConfigs
            .FirstOrDefaultAsync(c => c.DomainId == domainId);

        if (config == null) return NotFound();
        // With auto-deploy off, the request gets 200 without the body being read or the signature
        // checked.
        if (!config.AutoDeploy)
            return Ok(new { message = "Auto-deploy disabled." });

        // Read body for HMAC validation
        Request.EnableBuffering();
        // Buffering makes the body seekable, and rewinding to 0 makes the read start at the first
        // byte. leaveOpen keeps Request.Body usable after the reader is disposed.
        Request.Body.Position = 0;
        using var reader = new StreamReader(Request.Body, leaveOpen: true);
        var body = await reader.ReadToEndAsync();
        var bodyBytes = System.Text.Encoding.UTF8.GetBytes(body);

        // Webhook requires mandatory HMAC — reject requests without a configured secret or signature header
        if (string.IsNullOrEmpty(config.WebhookSecret))
        {
            await _eventLog.LogAsync(Models.EventSource.Git, Models.EventType.Warning,
                $"Webhook rejected for domain {domainId}: no webhook secret configured.");
            return Unauthorized("Webhook secret not configured for this domain.");
        }

        // The GitHub-style X-Hub-Signature-256 header is tried first, then X-Signature-256.
        var signature = Request.Headers["X-Hub-Signature-256"].FirstOrDefault()
                     ?? Request.Headers["X-Signature-256"].FirstOrDefault();

        if (string.IsNullOrEmpty(signature))
        {
            await _eventLog.LogAsync(Models.EventSource.Git, Models.EventType.Warning,
                $"Webhook received for domain {domainId} without signature");
            return Unauthorized("Missing signature.");
        }

        // Removes the "sha256=" prefix, so "sha256=ab12…" becomes "ab12…". FromHexString throws on
        // odd length or non-hex characters, and that case becomes 401.
        var expected       = signature.Replace("sha256=", "");
        byte[] expectedBytes;
        try { expectedBytes = Convert.FromHexString(expected); }
        catch { return Unauthorized("Invalid signature format."); }

        // The secret is stored encrypted and decrypted on each request.
        var decryptedSecret = _encryption.Decrypt(config.WebhookSecret);
        var secretBytes = System.Text.Encoding.UTF8.GetBytes(decryptedSecret);
        var computed    = System.Security.Cryptography.HMACSHA256.HashData(secretBytes, bodyBytes);

        // HMACSHA256 gives 32 bytes, so a matching header holds 64 hex characters. FixedTimeEquals
        // returns false on a length mismatch and otherwise compares every byte without exiting
        // early.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(computed, expectedBytes))
        {
            await _eventLog.LogAsync(Models.EventSource.Git, Models.EventType.Warning,
                $"Webhook HMAC validation failed for domain {domainId}");
            return Unauthorized("Invalid signature.");
        }

        await _eventLog.LogAsync(Models.EventSource.Git, Models.EventType.Info,
            $"Webhook deploy triggered for domain {domainId}");

        // The job receives the config's Id, not the domainId from the route.
        Hangfire.BackgroundJob.Enqueue<IGitDeployService>(svc => svc.DeployAsync(config.Id));
        return Ok(new { message = "Deploy queued." });
    }
}
