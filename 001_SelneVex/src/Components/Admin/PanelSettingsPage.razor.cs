/*
 * Runs an admin settings page. On first load it reads the signed-in admin, every settings group,
 * the branding files on disk, the proxy status and the certificate list into private fields that
 * the page binds to. Each Save method writes one group of those fields back through AppSettings,
 * logs an event and reports the outcome through Snackbar. Values go out as text: booleans
 * lowercased and numbers via ToString. The load path parses them back and falls back to a default
 * when a value is missing or malformed. List edits, branding uploads, proxy and certificate
 * actions change the same fields, and busy flags are cleared in finally blocks so they reset even
 * on failure.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using MudBlazor;
using System.Security.Cryptography.X509Certificates;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Admin
{
    public partial class PanelSettingsPage : ComponentBase
    {
        /// <summary>
        /// Loads everything once per component instance, so any edits made elsewhere after this
        /// point are not seen until the page is initialized again.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var authState = await AuthState.GetAuthenticationStateAsync();
            // The NameIdentifier claim is absent for an unauthenticated principal, which leaves
            // _currentUserId null and the admin name and email fields at their initial values.
            _currentUserId = authState.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
            if (_currentUserId is not null)
            {
                var me = await UserManager.FindByIdAsync(_currentUserId);
                if (me is not null)
                {
                    _adminFullName = me.FullName ?? "";
                    _adminEmail = me.Email ?? "";
                }
            }

            // Load General
            _panelName = AppSettings.GetValue("Panel:Name") ?? "";
            _accessDomain = AppSettings.GetValue("Panel:AccessDomain") ?? "";
            _listenUrl = AppSettings.GetValue("Urls") ?? "";

            // Load Security
            // On unless set off: the default AuthController and the login page read.
            _captchaEnabled = !bool.TryParse(AppSettings.GetValue("Panel:CaptchaEnabled"), out var ce) || ce;
            // Unlike the captcha flag, a missing or unparseable value here yields false.
            _enforceHttps = bool.TryParse(AppSettings.GetValue("Security:EnforceHttps"), out var ehttps) && ehttps;
            // A missing or non-numeric value falls back to 365 days; a stored negative number is
            // kept as is.
            _hstsMaxAgeDays = int.TryParse(AppSettings.GetValue("Security:HstsMaxAgeDays"), out var hstsD) ? hstsD : 365;
            // Default of 480 minutes is eight hours.
            _sessionTimeoutMinutes = int.TryParse(AppSettings.GetValue("Identity:SessionTimeoutMinutes"), out var sess) ? sess : 480;
            _requireEmailConfirmation = bool.TryParse(AppSettings.GetValue("Identity:RequireEmailConfirmation"), out var rec) && rec;
            var maxUploadBytes = long.TryParse(AppSettings.GetValue("Security:MaxUploadSizeBytes"), out var mub) ? mub : 2L * 1024 * 1024 * 1024;
            // Integer division drops any remainder: the 2 GiB default (2147483648 bytes) shows as
            // 2048 MB, and a stored 1500000 bytes shows as 1 MB. Saving then writes back 1048576.
            _maxUploadSizeMb = maxUploadBytes / (1024 * 1024);
            // Arrays come from Config sections, not AppSettings.GetValue. A missing section yields
            // an empty list, so the Add helpers below can always append.
            _adminAllowedIps = Config.GetSection("Security:AdminAllowedIPs").Get<string[]>()?.ToList() ?? [];

            // Load ACME
            _acmeEmail = AppSettings.GetValue("Acme:AccountEmail") ?? "";
            _acmeUseStaging = bool.TryParse(AppSettings.GetValue("Acme:UseStaging"), out var staging) && staging;

            // Load Storage
            _allowedWebRoots = Config.GetSection("Hosting:AllowedWebRoots").Get<string[]>()?.ToList() ?? [];
            _backupDestRoots = Config.GetSection("Backup:AllowedDestinationRoots").Get<string[]>()?.ToList() ?? [];
            _defaultBackupPath = AppSettings.GetValue("Backup:DefaultLocalPath") ?? "";

            // Load License Server
            _licenseServerUrl = AppSettings.GetValue("License:ServerUrl") ?? "https://licensing.example";
            _licenseSecretKey = AppSettings.GetValue("License:SecretKey") ?? "";
            _licenseTrialDays = int.TryParse(AppSettings.GetValue("License:TrialDays"), out var td) ? td : 14;
            _licenseGracePeriodDays = int.TryParse(AppSettings.GetValue("License:GracePeriodDays"), out var gp) ? gp : 30;

            // Load Maintenance
            _eventLogRetentionDays = int.TryParse(AppSettings.GetValue("EventLog:RetentionDays"), out var eld) ? eld : 90;
            _alertCooldownMinutes = int.TryParse(AppSettings.GetValue("Notifications:AlertCooldownMinutes"), out var acm) ? acm : 60;

            // Load Branding
            var logoPath = Path.Combine(Env.WebRootPath, "branding", "logo.png");
            var faviconPath = Path.Combine(Env.WebRootPath, "favicon.ico");
            _hasLogo = File.Exists(logoPath);
            _hasFavicon = File.Exists(faviconPath);
            // The write time as a file-time number serves as a version value that changes whenever
            // the file on disk is rewritten.
            if (_hasLogo) _logoVersion = new FileInfo(logoPath).LastWriteTimeUtc.ToFileTimeUtc();
            if (_hasFavicon) _faviconVersion = new FileInfo(faviconPath).LastWriteTimeUtc.ToFileTimeUtc();

            // Load Proxy
            _proxyStatus = ProxyService.GetStatus();
            // The domain actually bound on the proxy wins over the configured access domain, so
            // the form shows the live binding when one exists.
            _proxyDomain = _proxyStatus.BoundDomain ?? Config["Panel:AccessDomain"] ?? "";
            // 5100 is the same fallback port that IssueLetsEncryptAsync uses.
            _proxyPort = int.TryParse(Config["Panel:ProxyPort"], out var pp) ? pp : 5100;
            _proxySslThumbprint = _proxyStatus.SslThumbprint;

            // Load SSL certs
            _sslCerts = await SslSvc.GetCertificatesAsync();
            // Certificate details are looked up by the thumbprint currently bound to the proxy,
            // which may be null when no proxy site exists.
            _panelCertInfo = GetWindowsCertInfo(_proxyStatus.SslThumbprint);

            // Load Backups
            _backups = UpdateService.GetAvailableBackups();
        }

        // ── Admin Account ─────────────────────────────────────────────────────

        private async Task SaveAdminAccountAsync()
        {
            _savingAdmin = true;
            _adminAccountError = "";
            try
            {
                // A null id means no NameIdentifier claim was found at load time. Throwing here
                // routes the message into _adminAccountError through the catch below.
                if (_currentUserId is null) throw new InvalidOperationException("Session expired — please reload.");
                var me = await UserManager.FindByIdAsync(_currentUserId) ?? throw new InvalidOperationException("Admin user not found.");

                bool passwordChanged = !string.IsNullOrEmpty(_adminNewPassword);
                if (passwordChanged)
                {
                    if (_adminNewPassword != _adminConfirmPassword)
                        throw new InvalidOperationException("Passwords do not match.");
                    // A reset token lets the password be replaced without asking for the current
                    // one; it is consumed immediately by the next call.
                    var token = await UserManager.GeneratePasswordResetTokenAsync(me);
                    var r1 = await UserManager.ResetPasswordAsync(me, token, _adminNewPassword);
                    if (!r1.Succeeded) throw new InvalidOperationException(string.Join("; ", r1.Errors.Select(e => e.Description)));
                }

                me.FullName = _adminFullName.Trim();

                var newEmail = _adminEmail.Trim();
                if (string.IsNullOrWhiteSpace(newEmail) || !newEmail.Contains('@') || newEmail.Length < 5)
                    throw new InvalidOperationException("Username must be a valid email address (e.g. admin@example.com).");

                // The comparison ignores case, so changing only the letter case of the email does
                // not count as a change and skips the token flow below.
                bool emailChanged = !string.Equals(me.Email, newEmail, StringComparison.OrdinalIgnoreCase);
                if (emailChanged)
                {
                    var emailToken = await UserManager.GenerateChangeEmailTokenAsync(me, newEmail);
                    var r3 = await UserManager.ChangeEmailAsync(me, newEmail, emailToken);
                    if (!r3.Succeeded) throw new InvalidOperationException(string.Join("; ", r3.Errors.Select(e => e.Description)));
                    // The username is set to the same value so the account signs in with its new
                    // email.
                    var r4 = await UserManager.SetUserNameAsync(me, newEmail);
                    if (!r4.Succeeded) throw new InvalidOperationException(string.Join("; ", r4.Errors.Select(e => e.Description)));
                }

                me.FullName = _adminFullName.Trim();
                await UserManager.UpdateAsync(me);

                // Password fields are cleared only after every step succeeds, so a failed attempt
                // keeps them for correction.
                _adminNewPassword = "";
                _adminConfirmPassword = "";

                if (emailChanged || passwordChanged)
                {
                    Snackbar.Add(emailChanged
                        ? "Account updated. Refreshing session… login username is now: " + newEmail
                        : "Password updated. Refreshing session…", Severity.Success);
                    await Task.Delay(1200);
                    // A full page load (forceLoad) sends a real HTTP request, so the server
                    // endpoint can replace the auth cookie; the delay lets the success message
                    // show first.
                    Navigation.NavigateTo("/api/auth/reissue-cookie?returnUrl=/admin/settings", forceLoad: true);
                }
                else
                {
                    Snackbar.Add("Admin account updated.", Severity.Success);
                }
            }
            catch (Exception ex) { _adminAccountError = ex.Message; }
            finally { _savingAdmin = false; }
        }

        // ── Save: General ─────────────────────────────────────────────────────

        private async Task SaveGeneralAsync()
        {
            _saving = true;
            try
            {
                await AppSettings.SetValueAsync("Panel:Name", _panelName);
                await AppSettings.SetValueAsync("Panel:AccessDomain", _accessDomain);
                await AppSettings.SetValueAsync("Urls", _listenUrl);
                await AppSettings.SetValueAsync("Acme:AccountEmail", _acmeEmail);
                // Lowercase "true"/"false" is what bool.TryParse on the load path reads back.
                await AppSettings.SetValueAsync("Acme:UseStaging", _acmeUseStaging.ToString().ToLower());
                await EventLog.LogAsync(EventSource.System, EventType.Info, "Panel general settings updated.", _currentUserId);
                Snackbar.Add("Settings saved.", Severity.Success);
            }
            catch (Exception ex) { Snackbar.Add("Save failed: " + ex.Message, Severity.Error); }
            finally { _saving = false; }
        }

        /// <summary>
        /// Writes only the panel name, leaving the other general fields untouched in settings.
        /// </summary>
        private async Task SavePanelNameAsync()
        {
            _saving = true;
            try
            {
                await AppSettings.SetValueAsync("Panel:Name", _panelName);
                await EventLog.LogAsync(EventSource.System, EventType.Info, "Panel name updated.", _currentUserId);
                Snackbar.Add("Panel name saved.", Severity.Success);
            }
            catch (Exception ex) { Snackbar.Add("Save failed: " + ex.Message, Severity.Error); }
            finally { _saving = false; }
        }

        // ── Save: Security ────────────────────────────────────────────────────

        private async Task SaveSecurityAsync()
        {
            _saving = true;
            try
            {
                // Writing "false" is the only way to disable the captcha, given how the load path
                // defaults it to on.
                await AppSettings.SetValueAsync("Panel:CaptchaEnabled", _captchaEnabled.ToString().ToLower());
                await AppSettings.SetValueAsync("Security:EnforceHttps", _enforceHttps.ToString().ToLower());
                await AppSettings.SetValueAsync("Security:HstsMaxAgeDays", _hstsMaxAgeDays.ToString());
                await AppSettings.SetValueAsync("Identity:SessionTimeoutMinutes", _sessionTimeoutMinutes.ToString());
                await AppSettings.SetValueAsync("Identity:RequireEmailConfirmation", _requireEmailConfirmation.ToString().ToLower());
                // Converts megabytes back to bytes: 2048 MB is written as 2147483648.
                await AppSettings.SetValueAsync("Security:MaxUploadSizeBytes", (_maxUploadSizeMb * 1024 * 1024).ToString());
                // The whole in-memory list replaces the stored array, so removals made with
                // RemoveIp take effect only here.
                await AppSettings.SetArrayAsync("Security:AdminAllowedIPs", _adminAllowedIps);
                await EventLog.LogAsync(EventSource.System, EventType.Info, "Panel security settings updated.", _currentUserId);
                Snackbar.Add("Security settings saved.", Severity.Success);
            }
            catch (Exception ex) { Snackbar.Add("Save failed: " + ex.Message, Severity.Error); }
            finally { _saving = false; }
        }

        // ── Save: SSL/ACME ────────────────────────────────────────────────────

        private async Task SaveAcmeAsync()
        {
            _saving = true;
            try
            {
                await AppSettings.SetValueAsync("Acme:AccountEmail", _acmeEmail);
                await AppSettings.SetValueAsync("Acme:UseStaging", _acmeUseStaging.ToString().ToLower());
                await EventLog.LogAsync(EventSource.System, EventType.Info, "Panel SSL/ACME settings updated.", _currentUserId);
                Snackbar.Add("SSL / ACME settings saved.", Severity.Success);
            }
            catch (Exception ex) { Snackbar.Add("Save failed: " + ex.Message, Severity.Error); }
            finally { _saving = false; }
        }

        // ── Save: Storage / Paths ─────────────────────────────────────────────

        private async Task SaveStorageAsync()
        {
            _saving = true;
            try
            {
                await AppSettings.SetArrayAsync("Hosting:AllowedWebRoots", _allowedWebRoots);
                await AppSettings.SetArrayAsync("Backup:AllowedDestinationRoots", _backupDestRoots);
                await AppSettings.SetValueAsync("Backup:DefaultLocalPath", _defaultBackupPath);
                await EventLog.LogAsync(EventSource.System, EventType.Info, "Panel storage/paths settings updated.", _currentUserId);
                Snackbar.Add("Storage settings saved.", Severity.Success);
            }
            catch (Exception ex) { Snackbar.Add("Save failed: " + ex.Message, Severity.Error); }
            finally { _saving = false; }
        }

        // ── Save: License Server ──────────────────────────────────────────────

        private async Task SaveLicenseServerAsync()
        {
            _saving = true;
            try
            {
                await AppSettings.SetValueAsync("License:ServerUrl", _licenseServerUrl.Trim().TrimEnd('/'));
                await AppSettings.SetValueAsync("License:SecretKey", _licenseSecretKey.Trim());
                await AppSettings.SetValueAsync("License:TrialDays", _licenseTrialDays.ToString());
                await AppSettings.SetValueAsync("License:GracePeriodDays", _licenseGracePeriodDays.ToString());
                await EventLog.LogAsync(EventSource.License, EventType.Info, "License server settings updated.", _currentUserId);
                Snackbar.Add("License server settings saved.", Severity.Success);
            }
            catch (Exception ex) { Snackbar.Add("Save failed: " + ex.Message, Severity.Error); }
            finally { _saving = false; }
        }

        // ── Save: Maintenance ─────────────────────────────────────────────────

        private async Task SaveMaintenanceAsync()
        {
            _saving = true;
            try
            {
                await AppSettings.SetValueAsync("EventLog:RetentionDays", _eventLogRetentionDays.ToString());
                await AppSettings.SetValueAsync("Notifications:AlertCooldownMinutes", _alertCooldownMinutes.ToString());
                await EventLog.LogAsync(EventSource.System, EventType.Info, "Panel maintenance settings updated.", _currentUserId);
                Snackbar.Add("Maintenance settings saved.", Severity.Success);
            }
            catch (Exception ex) { Snackbar.Add("Save failed: " + ex.Message, Severity.Error); }
            finally { _saving = false; }
        }

        // ── IP / Path helpers ────────────────────────────────────────────────

        private void AddIp()
        {
            // Duplicates are rejected by exact, case-sensitive text match. The input box is
            // cleared whether or not the value was added.
            var ip = _newIpInput.Trim();
            if (!string.IsNullOrEmpty(ip) && !_adminAllowedIps.Contains(ip))
                _adminAllowedIps.Add(ip);
            _newIpInput = "";
        }
        /// <summary>
        /// List.Remove deletes the first equal entry and does nothing when the value is absent.
        /// </summary>
        private void RemoveIp(string ip) => _adminAllowedIps.Remove(ip);
        /// <summary>
        /// Enter in the input adds the value; any other key is ignored.
        /// </summary>
        private void OnIpKeyDown(KeyboardEventArgs e) { if (e.Key == "Enter") AddIp(); }

        /// <summary>
        /// Same add rules as AddIp; changes stay in memory until SaveStorageAsync writes the list.
        /// </summary>
        private void AddWebRoot()
        {
            var root = _newWebRootInput.Trim();
            if (!string.IsNullOrEmpty(root) && !_allowedWebRoots.Contains(root))
                _allowedWebRoots.Add(root);
            _newWebRootInput = "";
        }
        private void RemoveWebRoot(string root) => _allowedWebRoots.Remove(root);
        private void OnWebRootKeyDown(KeyboardEventArgs e) { if (e.Key == "Enter") AddWebRoot(); }

        /// <summary>
        /// Same add rules as AddIp, applied to the backup destination list saved by
        /// SaveStorageAsync.
        /// </summary>
        private void AddBackupRoot()
        {
            var root = _newBackupRootInput.Trim();
            if (!string.IsNullOrEmpty(root) && !_backupDestRoots.Contains(root))
                _backupDestRoots.Add(root);
            _newBackupRootInput = "";
        }
        private void RemoveBackupRoot(string root) => _backupDestRoots.Remove(root);
        private void OnBackupRootKeyDown(KeyboardEventArgs e) { if (e.Key == "Enter") AddBackupRoot(); }

        // ── Reverse Proxy ─────────────────────────────────────────────────────

        private async Task ApplyProxyAsync()
        {
            _proxyOp = true;
            try
            {
                // The proxy site is created or updated first; the port is persisted only if this
                // succeeds.
                await ProxyService.CreateOrUpdateAsync(_proxyDomain.Trim(), _proxyPort, _proxySslThumbprint);
                await AppSettings.SetValueAsync("Panel:ProxyPort", _proxyPort.ToString());
                _proxyStatus = ProxyService.GetStatus();
                // The thumbprint is re-read from the fresh status so the form shows what is
                // actually bound, not what was submitted.
                _proxySslThumbprint = _proxyStatus.SslThumbprint;
                Snackbar.Add($"Proxy site applied for {_proxyDomain}.", Severity.Success);
                await EventLog.LogAsync(EventSource.Hosting, EventType.Info,
                    $"Panel proxy configured: {_proxyDomain}:{_proxyPort}", _currentUserId);
            }
            catch (Exception ex)
            {
                Snackbar.Add("Failed: " + ex.Message, Severity.Error);
                // Failures are logged as Error events in addition to the Snackbar message.
                await EventLog.LogAsync(EventSource.Hosting, EventType.Error,
                    "Panel proxy setup failed: " + ex.Message, _currentUserId);
            }
            finally { _proxyOp = false; }
        }

        private async Task RemoveProxyAsync()
        {
            var confirmed = await Dialog.ShowMessageBox(
                "Remove proxy site?",
                "The SelneVex-Proxy IIS site will be deleted. Users on the custom domain will lose access.",
                yesText: "Remove", cancelText: "Cancel");
            // The dialog returns a nullable bool that is null when dismissed, so anything but an
            // explicit yes cancels.
            if (confirmed != true) return;

            _proxyOp = true;
            try
            {
                await ProxyService.RemoveAsync();
                _proxyStatus = ProxyService.GetStatus();
                Snackbar.Add("Proxy site removed.", Severity.Success);
                await EventLog.LogAsync(EventSource.Hosting, EventType.Info, "Panel proxy site removed.", _currentUserId);
            }
            catch (Exception ex) { Snackbar.Add("Failed: " + ex.Message, Severity.Error); }
            finally { _proxyOp = false; }
        }

        /// <summary>
        /// Re-reads only the proxy status, without touching the certificate list or details.
        /// </summary>
        private void RefreshProxyStatus() => _proxyStatus = ProxyService.GetStatus();

        // ── Branding ──────────────────────────────────────────────────────────

        private async Task UploadLogoAsync(InputFileChangeEventArgs e)
        {
            var file = e.File;
            // The size is checked before opening the stream. OpenReadStream below uses the same
            // 512 KB cap, so both limits agree.
            if (file.Size > 512 * 1024)
            {
                Snackbar.Add("Logo must be under 512 KB.", Severity.Warning);
                return;
            }
            try
            {
                var dir = Path.Combine(Env.WebRootPath, "branding");
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(dir);
                var dest = Path.Combine(dir, "logo.png");
                // File.Create truncates an existing logo, so the new upload replaces it in place
                // under the fixed name logo.png whatever the uploaded format.
                await using var fs = File.Create(dest);
                await using var stream = file.OpenReadStream(512 * 1024);
                await stream.CopyToAsync(fs);
                _hasLogo = true;
                // The version number changes on each upload so a freshly uploaded logo gets a new
                // value.
                _logoVersion = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                await EventLog.LogAsync(EventSource.System, EventType.Info, "Panel logo updated.", _currentUserId);
                Snackbar.Add("Logo uploaded. Reload the page to see it in the navigation bar.", Severity.Success);
            }
            catch (Exception ex) { Snackbar.Add("Upload failed: " + ex.Message, Severity.Error); }
        }

        private async Task RemoveLogoAsync()
        {
            try
            {
                var path = Path.Combine(Env.WebRootPath, "branding", "logo.png");
                // Deleting only when present keeps a second removal from failing; the flag is
                // cleared either way.
                if (File.Exists(path)) File.Delete(path);
                _hasLogo = false;
                await EventLog.LogAsync(EventSource.System, EventType.Info, "Panel logo removed.", _currentUserId);
                Snackbar.Add("Logo removed. Reload the page to see the change.", Severity.Success);
            }
            catch (Exception ex) { Snackbar.Add("Failed: " + ex.Message, Severity.Error); }
        }

        private async Task UploadFaviconAsync(InputFileChangeEventArgs e)
        {
            var file = e.File;
            // Favicon limit is 64 KB, matched by the OpenReadStream cap below.
            if (file.Size > 64 * 1024)
            {
                Snackbar.Add("Favicon must be under 64 KB.", Severity.Warning);
                return;
            }
            try
            {
                // The favicon is written straight into the web root, overwriting any existing
                // favicon.ico.
                var dest = Path.Combine(Env.WebRootPath, "favicon.ico");
                await using var fs = File.Create(dest);
                await using var stream = file.OpenReadStream(64 * 1024);
                await stream.CopyToAsync(fs);
                _hasFavicon = true;
                _faviconVersion = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                await EventLog.LogAsync(EventSource.System, EventType.Info, "Panel favicon updated.", _currentUserId);
                Snackbar.Add("Favicon uploaded. Press Ctrl+Shift+R to force-refresh the browser tab icon.", Severity.Success);
            }
            catch (Exception ex) { Snackbar.Add("Upload failed: " + ex.Message, Severity.Error); }
        }

        private async Task RemoveFaviconAsync()
        {
            try
            {
                var path = Path.Combine(Env.WebRootPath, "favicon.ico");
                if (File.Exists(path)) File.Delete(path);
                _hasFavicon = false;
                await EventLog.LogAsync(EventSource.System, EventType.Info, "Panel favicon removed.", _currentUserId);
                Snackbar.Add("Favicon removed.", Severity.Success);
            }
            catch (Exception ex) { Snackbar.Add("Failed: " + ex.Message, Severity.Error); }
        }

        // ── Panel SSL ─────────────────────────────────────────────────────────

        private async Task RefreshPanelSslStatusAsync()
        {
            // Re-reads proxy status, certificate list and panel certificate details together, in
            // the same order as initialization.
            _proxyStatus = ProxyService.GetStatus();
            _sslCerts = await SslSvc.GetCertificatesAsync();
            _panelCertInfo = GetWindowsCertInfo(_proxyStatus.SslThumbprint);
        }

        /// <summary>
        /// Performs the same three refresh steps as RefreshPanelSslStatusAsync.
        /// </summary>
        private async Task RefreshProxyStatusAndSsl()
        {
            _proxyStatus = ProxyService.GetStatus();
            _sslCerts = await SslSvc.GetCertificatesAsync();
            _panelCertInfo = GetWindowsCertInfo(_proxyStatus.SslThumbprint);
        }

        private async Task IssueLetsEncryptAsync()
        {
            _leOp = true;
            _leResult = "";
            // Forces a render so the busy state and cleared result show before the long issuance
            // call starts.
            StateHasChanged();
            try
            {
                var result = await Acme.IssueForPanelAsync();
                if (!result.Success)
                {
                    _leSuccess = false;
                    _leResult = result.ErrorMessage ?? "Unknown error.";
                    // The early return still runs finally, so _leOp is reset on this path too.
                    return;
                }
                // The port comes from configuration with the same 5100 fallback as the load path,
                // not from the unsaved _proxyPort field.
                var port = int.TryParse(Config["Panel:ProxyPort"], out var p) ? p : 5100;
                // The proxy is bound to the in-memory access domain from the General section,
                // which may differ from what is saved if the form was edited but not saved.
                await ProxyService.CreateOrUpdateAsync(_accessDomain.Trim(), port, result.Thumbprint);
                _leSuccess = true;
                _leResult = $"Certificate issued and bound to {_accessDomain}. Panel is now accessible over HTTPS.";
                _proxyStatus = ProxyService.GetStatus();
                // Details are looked up from the newly issued thumbprint rather than the refreshed
                // proxy status.
                _panelCertInfo = GetWindowsCertInfo(result.Thumbprint);
                _sslCerts = await SslSvc.GetCertificatesAsync();
                Snackbar.Add("Let's Encrypt certificate issued successfully.", Severity.Success);
                await EventLog.LogAsync(EventSource.SSL, EventType.Info,
                    $"Let's Encrypt panel cert issued for {_accessDomain}.", _currentUserId);
            }
            catch (Exception ex)
            {
                _leSuccess = false;
                _leResult = ex.Message;
                Snackbar.Add("SSL issuance failed: " + ex.Message, Severity.Error);
            }
            finally { _leOp = false; }
        }

        private async Task OnPfxSelected(InputFileChangeEventArgs e)
        {
            var file = e.File;
            // Files over 5 MB are rejected up front; the same cap is passed to OpenReadStream.
            if (file.Size > 5 * 1024 * 1024)
            {
                Snackbar.Add("PFX file too large (max 5 MB).", Severity.Warning);
                return;
            }
            using var ms = new MemoryStream();
            await using var stream = file.OpenReadStream(5 * 1024 * 1024);
            await stream.CopyToAsync(ms);
            // The whole PFX is held in memory as a byte array along with its file name.
            _pfxBytes = ms.ToArray();
            _pfxFileName = file.Name;
            // Clearing the result removes any message left from a previous PFX.
            _pfxResult = "";
        }
    }
}
