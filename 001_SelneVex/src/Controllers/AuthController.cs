/*
 * Handles sign-in and session operations as a JSON API under api/auth. Login checks an encrypted
 * captcha, the account's active flag and an optional per-user IP allowlist, then signs in with the
 * password through Identity. Users with MFA still get a cookie but are sent to the challenge,
 * where MfaVerify re-issues the cookie with an MfaPassed claim and marks the tracked session.
 * Outcomes are written to the event log, and captcha, unknown-email and wrong-password failures
 * feed the security audit's anomaly check by remote IP. Starting and stopping impersonation only
 * set or clear an ImpersonatedUserId session value, and ReissueCookie rebuilds the cookie from
 * current database state.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Controllers;

/// <summary>
/// Body of the login POST; the captcha fields are nullable, and VerifyCaptcha treats a missing or
/// blank value as a failed check.
/// </summary>
public class LoginRequest
{
    public string Email    { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool   RememberMe { get; set; }
    public string? CaptchaToken  { get; set; }
    public string? CaptchaAnswer { get; set; }
}

[ApiController]
[Route("api/auth")]
public class AuthController : ControllerBase
{
    /// <summary>
    /// Used for password sign-in, building principals, refreshing the cookie and clearing it on
    /// logout or before a new login.
    /// </summary>
    private readonly SignInManager<AppUser> _signIn;
    private readonly UserManager<AppUser> _userManager;
    private readonly IEventLogService _eventLog;
    /// <summary>
    /// Holds one ActiveSession per successful login; MfaVerify later sets its MfaPassed flag and
    /// Logout ends it.
    /// </summary>
    private readonly SessionTrackingService _sessions;
    private readonly EncryptionService _encryption;
    private readonly MfaService _mfa;
    private readonly IConfiguration _config;
    /// <summary>
    /// Receives the remote IP for each failed captcha, unknown-email and wrong-password attempt in
    /// Login.
    /// </summary>
    private readonly SecurityAuditService _audit;

    // Verifies the encrypted math captcha: token is "answer|ticksExpiry";
    // accepted only if it decrypts and answer matches.
    private bool VerifyCaptcha(string? token, string? answer)
    {
        // Both values are required; a null or whitespace token or answer fails before any
        // decryption is attempted.
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(answer)) return false;
        try
        {
            // Any exception from decryption, such as a tampered token, is caught below and treated
            // as a failed check.
            var plain = _encryption.Decrypt(token);
            var parts = plain.Split('|');
            // Exactly one separator is expected, so plaintext with more or fewer pipe-separated
            // parts is rejected.
            if (parts.Length != 2) return false;
            // The stored expiry is compared with the current UTC ticks, so an expired token is
            // rejected even when the answer is right.
            if (long.TryParse(parts[1], out var exp) && DateTime.UtcNow.Ticks > exp) return false;
            // Both sides are trimmed and compared ordinally, so plaintext "12|<ticks>" accepts "
            // 12 " but rejects "12.0".
            return string.Equals(parts[0].Trim(), answer.Trim(), StringComparison.Ordinal);
        }
        catch { return false; }
    }

    public AuthController(
        SignInManager<AppUser> signIn,
        UserManager<AppUser> userManager,
        IEventLogService eventLog,
        SessionTrackingService sessions,
        EncryptionService encryption,
        MfaService mfa,
        IConfiguration config,
        SecurityAuditService audit)
    {
        _signIn = signIn;
        _userManager = userManager;
        _eventLog = eventLog;
        _sessions = sessions;
        _encryption = encryption;
        _mfa = mfa;
        _config = config;
        _audit = audit;
    }

    // Where to send the operator once fully authenticated. Non-admins are
    // clients/resellers — they land on their services (/domains), never the
    // admin-only server dashboard.
    private static string DefaultLandingPage(bool isAdmin) => isAdmin ? "/dashboard" : "/domains";

    /// <summary>
    /// This action is exempt from antiforgery validation and is throttled by the "login" rate-limit
    /// policy, which MfaVerify shares.
    /// </summary>
    [HttpPost("login")]
    [EnableRateLimiting("login")]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> Login([FromBody] LoginRequest req)
    {
        if (!ModelState.IsValid)
            return BadRequest("Invalid request.");

        // This is an empty string when the connection has no remote address; the same value feeds
        // the anomaly checks and the allowlist comparison.
        var remoteIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "";

        // Verify the encrypted math captcha. Can be disabled in panel settings.
        var captchaEnabled = _config.GetValue<bool>("Panel:CaptchaEnabled", true);
        // The setting defaults to true, so the captcha is enforced unless Panel:CaptchaEnabled is
        // explicitly false.
        if (captchaEnabled && !VerifyCaptcha(req.CaptchaToken, req.CaptchaAnswer))
        {
            await _eventLog.LogAsync(EventSource.Auth, EventType.Warning, $"Login rejected — failed captcha for: {req.Email}");
            await _audit.CheckLoginAnomalyAsync(remoteIp, success: false);
            return BadRequest("Incorrect verification answer. Please try again.");
        }

        // Look up user by email
        var user = await _userManager.FindByEmailAsync(req.Email);
        if (user is null)
        {
            // Uniform error to prevent user enumeration
            await _eventLog.LogAsync(EventSource.Auth, EventType.Warning, $"Failed login for unknown email: {req.Email}");
            await _audit.CheckLoginAnomalyAsync(remoteIp, success: false);
            return Unauthorized("Invalid email or password.");
        }

        // Suspended accounts get the same message as a bad password, and because the password is
        // never tried, no lockout count is spent.
        if (!user.IsActive)
        {
            await _eventLog.LogAsync(EventSource.Auth, EventType.Warning, $"Login blocked — suspended account: {req.Email}", user.Id);
            return Unauthorized("Invalid email or password.");
        }

        // Per-user source-IP allowlist: when AllowedIPs is configured, only accept
        // logins from those IPs.
        if (!string.IsNullOrEmpty(user.AllowedIPs))
        {
            var allowed = user.AllowedIPs.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                         .Select(s => s.Trim());
            if (!allowed.Contains(remoteIp))
            {
                await _eventLog.LogAsync(EventSource.Auth, EventType.Warning,
                    $"Login blocked — IP {remoteIp} not in AllowedIPs for {req.Email}", user.Id);
                // This rejection happens before the password is checked and returns 403 rather
                // than 401.
                return StatusCode(403, "Login from this IP is not allowed.");
            }
        }

        // Clearing any existing auth cookie first means a failed attempt leaves the caller signed
        // out instead of still holding a previous identity.
        await _signIn.SignOutAsync();
        // lockoutOnFailure makes each wrong password count toward Identity lockout; MfaVerify adds
        // to the same failure counter.
        var result = await _signIn.PasswordSignInAsync(user, req.Password, req.RememberMe, lockoutOnFailure: true);

        if (result.Succeeded)
        {
            // The login time is persisted right after success, before the session is tracked and
            // the redirect is chosen.
            user.LastLoginAt = DateTime.UtcNow;
            await _userManager.UpdateAsync(user);

            // Track session
            var sid = Guid.NewGuid().ToString("N");
            // A new random session id is recorded; MfaPassed starts true for users without MFA and
            // false for MFA users until MfaVerify updates it.
            await _sessions.CreateSessionAsync(new ActiveSession
            {
                UserId = user.Id,
                SessionId = sid,
                IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "",
                UserAgent = Request.Headers.UserAgent.ToString(),
                MfaPassed = !user.MfaEnabled
            });

            await _eventLog.LogAsync(EventSource.Auth, EventType.Info, $"Successful login: {req.Email}", user.Id);

            // If MFA is enabled, the cookie still gets issued but the client is
            // sent to /mfa-challenge for the second factor.
            if (user.MfaEnabled)
            {
                return Ok(new { redirectUrl = "/mfa-challenge" });
            }

            // Admins land on /dashboard and everyone else on /domains, through DefaultLandingPage.
            var isAdmin = await _userManager.IsInRoleAsync(user, "Admin");
            return Ok(new { redirectUrl = DefaultLandingPage(isAdmin) });
        }

        // Reached when this failure hits the lockout threshold or the account was already locked.
        if (result.IsLockedOut)
        {
            await _eventLog.LogAsync(EventSource.Auth, EventType.Warning, $"Account locked out: {req.Email}", user.Id);
            return Unauthorized("Account is locked. Try again in 15 minutes.");
        }

        // Uniform error
        await _eventLog.LogAsync(EventSource.Auth, EventType.Warning, $"Failed login attempt for: {req.Email}", user.Id);
        await _audit.CheckLoginAnomalyAsync(remoteIp, success: false);
        return Unauthorized("Invalid email or password.");
    }

    /// <summary>
    /// Code is checked as a TOTP value unless IsBackupCode is set, in which case it is validated as
    /// a backup code.
    /// </summary>
    public record MfaVerifyRequest(string Code, bool IsBackupCode);

    /// <summary>
    /// Requires the cookie issued by Login, so only a user who passed the password step can reach
    /// the second factor.
    /// </summary>
    [HttpPost("mfa-verify")]
    [Authorize]
    [IgnoreAntiforgeryToken]
    [EnableRateLimiting("login")]
    public async Task<IActionResult> MfaVerify([FromBody] MfaVerifyRequest req)
    {
        // The user id comes from the cookie's NameIdentifier claim, not from the request body.
        var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        var user = await _userManager.FindByIdAsync(userId!);
        if (user is null) return Unauthorized();

        bool ok = false;
        // A user with no stored MFA secret can never pass the TOTP branch, because ok stays false.
        if (req.IsBackupCode)
            ok = await _mfa.ValidateBackupCodeAsync(user, req.Code);
        else
            ok = user.MfaSecretEncrypted is not null && _mfa.ValidateTotp(user.MfaSecretEncrypted, req.Code);

        if (!ok)
        {
            // Brute-force guard: count this failure toward lockout; once the
            // account is locked out, sign it out and send it back to login.
            await _userManager.AccessFailedAsync(user);
            // The lockout check runs after the failure is counted, so the attempt that reaches the
            // threshold is the one that signs the user out.
            if (await _userManager.IsLockedOutAsync(user))
            {
                await _signIn.SignOutAsync();
                await _eventLog.LogAsync(EventSource.Auth, EventType.Warning, $"MFA lockout triggered: {user.Email}", user.Id);
                // The 423 response carries a redirect telling the client to return to the login
                // page with the locked flag.
                return StatusCode(StatusCodes.Status423Locked, new { redirectUrl = "/login?locked=true" });
            }
            return BadRequest("Invalid code.");
        }

        // Re-issue the auth cookie with MfaPassed=true
        await _userManager.ResetAccessFailedCountAsync(user);
        // The principal is rebuilt from the user, gains an extra MfaPassed claim, and is then
        // written over the existing application-scheme cookie.
        var principal = await _signIn.CreateUserPrincipalAsync(user);
        ((System.Security.Claims.ClaimsIdentity)principal.Identity!).AddClaim(new System.Security.Claims.Claim("MfaPassed", "true"));
        await HttpContext.SignInAsync(IdentityConstants.ApplicationScheme, principal);

        // Session tracking is updated by user id, matching the MfaPassed=false record created at
        // login.
        await _sessions.UpdateMfaPassedAsync(user.Id);
        await _eventLog.LogAsync(EventSource.Auth, EventType.Info, $"MFA passed: {user.Email}", user.Id);

        var isAdmin = await _userManager.IsInRoleAsync(user, "Admin");
        return Ok(new { redirectUrl = DefaultLandingPage(isAdmin) });
    }

    [HttpPost("logout")]
    [Authorize]
    public async Task<IActionResult> Logout()
    {
        // The tracked session is ended before the cookie is cleared; an empty string is passed
        // when no id claim is present.
        var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        await _sessions.EndSessionForCurrentAsync(userId ?? "");
        await _signIn.SignOutAsync();
        await _eventLog.LogAsync(EventSource.Auth, EventType.Info, "User logged out.", userId);
        return LocalRedirect("/login");
    }

    /// <summary>
    /// The GET variant clears the cookie and redirects, without touching session tracking or
    /// writing an event log entry.
    /// </summary>
    [HttpGet("logout")]
    public async Task<IActionResult> LogoutGet()
    {
        await _signIn.SignOutAsync();
        return LocalRedirect("/login");
    }

    /// <summary>
    /// Admins may target any active user; resellers only their own clients that hold neither the
    /// Admin nor the Reseller role.
    /// </summary>
    [HttpPost("impersonate/{userId}")]
    [Authorize(Roles = "Admin,Reseller")]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> Impersonate(string userId)
    {
        var currentUserId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        // Nested impersonation is refused when the current principal carries IsImpersonation=true.
        var isImpersonating = User.FindFirstValue("IsImpersonation") == "true";

        if (isImpersonating)
            return StatusCode(403, "Cannot impersonate while already impersonating.");

        var target = await _userManager.FindByIdAsync(userId);
        if (target is null) return NotFound("User not found.");
        if (!target.IsActive) return StatusCode(403, "Target user is suspended.");

        // Resellers can only impersonate their own clients
        if (!User.IsInRole("Admin"))
        {
            // Ownership means the target's ResellerId equals the caller's id, so a client created
            // under reseller R is reachable only by R.
            if (target.ResellerId != currentUserId)
                return StatusCode(403, "You can only impersonate your own clients.");

            // Block impersonating admins and resellers
            var isTargetAdmin = await _userManager.IsInRoleAsync(target, "Admin")
                             || await _userManager.IsInRoleAsync(target, "Reseller");
            if (isTargetAdmin)
                return StatusCode(403, "Cannot impersonate Admin or Reseller accounts.");
        }

        // Record the impersonation target in the session
        HttpContext.Session.SetString("ImpersonatedUserId", userId);
        // This is logged at Warning level under the acting user's id, so impersonation starts
        // stand out in the event log.
        await _eventLog.LogAsync(EventSource.Auth, EventType.Warning,
            $"User {currentUserId} started impersonating {target.Email}", currentUserId);

        // For a reseller caller the target can never be an admin, so this resolves to /domains;
        // only admin targets land on /dashboard.
        var targetIsAdmin = await _userManager.IsInRoleAsync(target, "Admin");
        return Ok(new { redirectUrl = DefaultLandingPage(targetIsAdmin) });
    }

    [HttpPost("stop-impersonation")]
    [Authorize]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> StopImpersonation()
    {
        // Falls back to the caller's own id when there is no OriginalUserId claim, so the log
        // entry still names an actor.
        var originalUserId = User.FindFirstValue("OriginalUserId")
                          ?? User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        // Only the session value is removed; the auth cookie is left unchanged.
        HttpContext.Session.Remove("ImpersonatedUserId");
        await _eventLog.LogAsync(EventSource.Auth, EventType.Info,
            $"Impersonation ended.", originalUserId);
        // Always redirects to /admin/users, whatever the caller's role.
        return Ok(new { redirectUrl = "/admin/users" });
    }

    // Re-issues the auth cookie from the CURRENT database state of the signed-in
    // user. No password prompt: the password gate already ran at login, so a valid
    // cookie proves the user authenticated. Logging out and back in is equivalent
    // but awkward.
    [HttpGet("reissue-cookie")]
    [Authorize]
    public async Task<IActionResult> ReissueCookie([FromQuery] string? returnUrl)
    {
        // GetUserAsync resolves the user from the current principal; if the user no longer exists,
        // the result is null and the caller is sent to login.
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
            return Redirect("/login");

        // RefreshSignInAsync rebuilds claims such as roles from the database while keeping the
        // existing cookie's persistence setting.
        await _signIn.RefreshSignInAsync(user);

        // SECURITY: only ever redirect to a local URL. A crafted
        // ?returnUrl=https://evil.example/phish must never become an open-redirect
        // foothold, so anything that isn't a site-relative path falls back to the
        // settings page.
        var dest = string.IsNullOrWhiteSpace(returnUrl) || !Url.IsLocalUrl(returnUrl)
            ? "/admin/settings"
            : returnUrl;

        return Redirect(dest);
    }
}
