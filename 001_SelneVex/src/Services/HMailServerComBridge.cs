/*
 * Drives hMailServer's COM administration API from a 64-bit process by running each operation as a
 * generated PowerShell script under the 32-bit Windows PowerShell host. Each public method picks
 * one script constant, all of which start with the shared Preamble that authenticates. It packs
 * its arguments into HM_* environment variables through Env and awaits RunAsync. RunAsync writes
 * the script to a temp file, runs it with a 60-second limit, splits stdout into lines, and throws
 * when the exit code is non-zero or any line starts with "ERR:". Reader methods then pull values
 * out of the "PREFIX:value" lines, turning missing or unparsable fields into zero, false or empty.
 * The DKIM methods also create or load an RSA key locally and build the DNS TXT record from it.
 */
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Bridge to hMailServer's own COM API (ports, server settings, and its database live behind
/// it — nothing is configured by writing the hMailServer database directly).
///
/// hMailServer 5 is a native 32-bit COM component, and this panel runs in a 64-bit process,
/// which can't create it in-process.  So each operation is a small PowerShell script run under
/// the 32-bit Windows PowerShell host (SysWOW64) via <see cref="Process"/>; every operation
/// opens a fresh, disposable COM connection in its own process.
/// </summary>
public class HMailServerComBridge
{
    /// <summary>
    /// Receives a Warning whenever a script writes to stderr, an Error before every failed-script
    /// exception, and an Info entry for each DKIM key generated or bound.
    /// </summary>
    private readonly IEventLogService _eventLog;
    /// <summary>
    /// Looked up through expression-bodied properties (AdminUser, AdminPwd, DkimDir) and in
    /// GenerateDkimAsync each time they are used, rather than copied into fields at construction.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

    /// <summary>
    /// Only stores its dependencies; no process, file or service access happens until a method is
    /// called.
    /// </summary>
    public HMailServerComBridge(
        IEventLogService eventLog,
        Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _eventLog = eventLog;
        _config   = config;
    }

    // hMailServer is a 32-bit native COM server; this panel runs 64-bit, so every script must
    // run under the 32-bit Windows PowerShell host or CreateObject will fail with a class
    // registration error even though the component is installed correctly.
    private static string Ps32Path => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        "SysWOW64", "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// The "Administrator" fallback applies only when the key is absent (null); a key present but
    /// set to an empty string yields an empty user name. An explicit override in RunAsync replaces
    /// this value only when that override is non-empty.
    /// </summary>
    private string AdminUser =>
        _config["HMailServer:AdministratorUser"] ?? "Administrator";
    /// <summary>
    /// Defaults to an empty string, which RunAsync rejects with an InvalidOperationException before
    /// any script is written or any process started.
    /// </summary>
    private string AdminPwd =>
        _config["HMailServer:AdministratorPassword"] ?? "";

    /// <summary>True when hMailServer and its 32-bit COM host are both present.</summary>
    public bool IsAvailable()
    {
        if (!File.Exists(Ps32Path)) return false;   // no 32-bit host → COM can't be reached
        // Only checks that the host executable exists and that the service is registered; it
        // neither checks the configured password nor authenticates. A true result can still be
        // followed by RunAsync throwing.
        try
        {
            // Same service name that RestartServerAsync stops and starts.
            using var svc = new ServiceController("hMailServer");
            _ = svc.Status;  // throws if the service isn't registered on this machine
            return true;
        }
        catch { return false; }
    }

    // ── Shared preamble injected at the top of every generated script ──

    private const string Preamble = """

$ErrorActionPreference='Stop'
function Connect-HM {
  $app = New-Object -ComObject 'hMailServer.Application'
  $auth = $app.Authenticate($env:HM_ADMINUSER, $env:HM_ADMINPWD)
  if(-not $auth){ throw 'hMailServer admin authentication failed — check HMailServer:AdministratorPassword.' }
  return $app
}

""";

    // ── Script templates ────────────────────────────────────────────

    private const string ScriptEnsureDomain = Preamble + """

try {
  $app = Connect-HM
  $dom = $env:HM_DOMAIN
  $d = $null
  try { $d = $app.Domains.ItemByName($dom) } catch { $d = $null }
  if(-not $d){
    $d = $app.Domains.Add()
    $d.Name = $dom; $d.Active = $true
    $d.Save()
    Write-Output 'DOMAIN_CREATED'
  } else { Write-Output 'DOMAIN_EXISTS' }
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// A missing domain is not an error: the script prints DOMAIN_NOT_FOUND and exits 0, so
    /// DeleteDomainAsync completes normally either way. The C# side discards the marker lines.
    /// </summary>
    private const string ScriptDeleteDomain = Preamble + """

try {
  $app = Connect-HM
  $dom = $env:HM_DOMAIN
  $d = $null
  try { $d = $app.Domains.ItemByName($dom) } catch { $d = $null }
  if($d){ $d.Delete(); Write-Output 'DOMAIN_DELETED' } else { Write-Output 'DOMAIN_NOT_FOUND' }
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// Upserts rather than inserts: a missing domain is created first, and an existing account at
    /// the same address is reused, so a repeat call overwrites its password, quota and active flag.
    /// HM_QUOTA goes through an [int] cast, so a long quota beyond Int32 range fails inside the
    /// script's try block and surfaces as an "ERR:" line, which RunAsync turns into an exception.
    /// </summary>
    private const string ScriptCreateMailbox = Preamble + """

try {
  $app = Connect-HM
  $dom = $env:HM_DOMAIN; $email = $env:HM_EMAIL; $pwd = $env:HM_PWD
  $quota = [int]$env:HM_QUOTA
  $d = $null
  try { $d = $app.Domains.ItemByName($dom) } catch { $d = $null }
  if(-not $d){ $d = $app.Domains.Add(); $d.Name=$dom; $d.Active=$true; $d.Save() }
  $a = $null
  try { $a = $d.Accounts.ItemByAddress($email) } catch { $a = $null }
  if(-not $a){ $a = $d.Accounts.Add() }
  $a.Address = $email
  $a.Password = $pwd
  $a.Active = $true
  $a.MaxSize = $quota
  $a.Save()
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// Unlike the create script, the domain and account lookups here have no inner try/catch. A
    /// missing domain or address therefore falls into the outer catch and becomes an exception in
    /// C#. HM_STATUS "1" activates the account; any other integer deactivates it.
    /// </summary>
    private const string ScriptUpdateMailbox = Preamble + """

try {
  $app = Connect-HM
  $dom = $env:HM_DOMAIN; $email = $env:HM_EMAIL
  $quota = [int]$env:HM_QUOTA; $status = [int]$env:HM_STATUS
  $d = $app.Domains.ItemByName($dom)
  $a = $d.Accounts.ItemByAddress($email)
  $a.MaxSize = $quota
  $a.Active = ($status -eq 1)
  $a.Save()
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// Uses the same unguarded lookups as the update script, so an unknown domain or address
    /// throws. Only the Password property is changed before Save.
    /// </summary>
    private const string ScriptResetPassword = Preamble + """

try {
  $app = Connect-HM
  $dom = $env:HM_DOMAIN; $email = $env:HM_EMAIL; $pwd = $env:HM_PWD
  $d = $app.Domains.ItemByName($dom)
  $a = $d.Accounts.ItemByAddress($email)
  $a.Password = $pwd
  $a.Save()
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// The domain lookup is unguarded, so a missing domain is an error. The account lookup is
    /// guarded, so a missing address only prints NOT_FOUND and still exits 0.
    /// </summary>
    private const string ScriptDeleteMailbox = Preamble + """

try {
  $app = Connect-HM
  $dom = $env:HM_DOMAIN; $email = $env:HM_EMAIL
  $d = $app.Domains.ItemByName($dom)
  $a = $null
  try { $a = $d.Accounts.ItemByAddress($email) } catch { $a = $null }
  if($a){ $a.Delete(); Write-Output 'DELETED' } else { Write-Output 'NOT_FOUND' }
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// Enumerates every mailbox directly from hMailServer's own account list over COM
    /// (d.Accounts) — one "MBX:addr|quotaMb|active" output line per account. The leading
    /// "MBX:" marker and the quota/active suffix are stripped in <see cref="ListMailboxesAsync"/>.
    /// </summary>
    private const string ScriptListMailboxes = Preamble + """

try {
  $app = Connect-HM
  $dom = $env:HM_DOMAIN
  $d = $null
  try { $d = $app.Domains.ItemByName($dom) } catch { $d = $null }
  if($d){
    for($i=0; $i -lt $d.Accounts.Count; $i++){
      $a = $d.Accounts.Item($i)
      Write-Output ("MBX:" + $a.Address + "|" + [int]$a.MaxSize + "|" + ([int][bool]$a.Active))
    }
  }
  exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// Upserts an alias keyed by its name: if HM_SRC already exists, its Value is replaced by
    /// HM_DST instead of adding a second alias. Active is forced to true either way. The domain
    /// must already exist.
    /// </summary>
    private const string ScriptAddForwarder = Preamble + """

try {
  $app = Connect-HM
  $dom = $env:HM_DOMAIN; $src = $env:HM_SRC; $dst = $env:HM_DST
  $d = $app.Domains.ItemByName($dom)
  $al = $null
  try { $al = $d.Aliases.ItemByName($src) } catch { $al = $null }
  if(-not $al){ $al = $d.Aliases.Add() }
  $al.Name = $src
  $al.Value = $dst
  $al.Active = $true
  $al.Save()
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// A missing alias prints NOT_FOUND with exit 0, so removal of an absent forwarder succeeds
    /// silently; a missing domain throws.
    /// </summary>
    private const string ScriptRemoveForwarder = Preamble + """

try {
  $app = Connect-HM
  $dom = $env:HM_DOMAIN; $src = $env:HM_SRC
  $d = $app.Domains.ItemByName($dom)
  $al = $null
  try { $al = $d.Aliases.ItemByName($src) } catch { $al = $null }
  if($al){ $al.Delete(); Write-Output 'DELETED' } else { Write-Output 'NOT_FOUND' }
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    // Emits one "FWD:source|destination" line per configured alias on the domain, so callers
    // see live hMailServer state.
    private const string ScriptListForwarders = Preamble + """

try {
  $app = Connect-HM
  $dom = $env:HM_DOMAIN
  $d = $null
  try { $d = $app.Domains.ItemByName($dom) } catch { $d = $null }
  if($d){
    for($i=0; $i -lt $d.Aliases.Count; $i++){
      $al = $d.Aliases.Item($i)
      Write-Output ("FWD:" + $al.Name + "|" + $al.Value)
    }
  }
  exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// The thresholds are cast to int, and the two flags are printed as 0 or 1 via [int][bool].
    /// GetAntiSpamAsync relies on that when it compares each flag against 1.
    /// </summary>
    private const string ScriptGetAntiSpam = Preamble + """

try {
  $app = Connect-HM
  $s = $app.Settings.AntiSpam
  Write-Output ("MARK:"   + [int]$s.SpamMarkThreshold)
  Write-Output ("DELETE:" + [int]$s.SpamDeleteThreshold)
  Write-Output ("GREY:"   + ([int][bool]$s.GreyListingEnabled))
  Write-Output ("SPF:"    + ([int][bool]$s.UseSPF))
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// Every run assigns all four values, so the caller must send the current value of anything it
    /// does not mean to change. Only the string "1" turns a flag on; "0" or any other integer turns
    /// it off.
    /// </summary>
    private const string ScriptSetAntiSpam = Preamble + """

try {
  $app = Connect-HM
  $s = $app.Settings.AntiSpam
  $s.SpamMarkThreshold   = [int]$env:HM_MARK
  $s.SpamDeleteThreshold = [int]$env:HM_DELETE
  $s.GreyListingEnabled  = ([int]$env:HM_GREY -eq 1)
  $s.UseSPF              = ([int]$env:HM_SPF -eq 1)
  # hMailServer's AntiSpam settings object has no Save() method — property
  # assignments auto-commit, so no explicit save call is needed.
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>Per-domain DKIM signing config (hMailServer domain.DKIMSelector / DKIMPrivateKeyFile).</summary>
    private const string ScriptSetDkim = Preamble + """

try {
  $app = Connect-HM
  $dom = $env:HM_DOMAIN; $sel = $env:HM_SELECTOR; $key = $env:HM_KEYFILE
  $d = $app.Domains.ItemByName($dom)
  $d.DKIMSelector = $sel
  $d.DKIMPrivateKeyFile = $key
  $d.Save()
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// Creates-or-updates a named SSL certificate entry in hMailServer (the path a cert lives
    /// at is stored on that entry), then points the secure protocols (SMTP/POP3/IMAP) at it —
    /// reusing the standard ports when they already exist from hMailServer's own install,
    /// adding them only when missing.
    /// </summary>
    private const string ScriptApplySsl = Preamble + """

try {
  $app = Connect-HM
  $name = $env:HM_SSLNAME; $certFile = $env:HM_CERTFILE; $keyFile = $env:HM_KEYFILE

  # 1. Register or update the named SSL certificate entry
  $certs = $app.Settings.SSLCertificates
  $c = $null
  for($i=0; $i -lt $certs.Count; $i++){ if($certs.Item($i).Name -eq $name){ $c = $certs.Item($i); break } }
  if(-not $c){ $c = $certs.Add() }
  $c.Name = $name
  $c.CertificateFile = $certFile
  $c.PrivateKeyFile = $keyFile
  $c.Save()
  $certId = $c.ID

  # 2. Assign the cert to the secure ports, creating standard SSL ports if missing.
  #    Map: portNumber => @(protocol, connectionSecurity)
  $want = @{
    25  = @(1,2);   # SMTP  STARTTLS optional
    587 = @(1,3);   # SMTP  STARTTLS required (submission)
    465 = @(1,1);   # SMTP  implicit SSL
    110 = @(3,2);   # POP3  STARTTLS optional
    995 = @(3,1);   # POP3  implicit SSL
    143 = @(5,2);   # IMAP  STARTTLS optional
    993 = @(5,1);   # IMAP  implicit SSL
  }
  $ports = $app.Settings.TCPIPPorts
  $existing = @{}
  for($i=0; $i -lt $ports.Count; $i++){ $existing[[int]$ports.Item($i).PortNumber] = $ports.Item($i) }
  foreach($pn in $want.Keys){
    $proto = $want[$pn][0]; $sec = $want[$pn][1]
    if($existing.ContainsKey([int]$pn)){
      $p = $existing[[int]$pn]
      $p.ConnectionSecurity = $sec
      $p.SSLCertificateID = $certId
      $p.Save()
    } else {
      $p = $ports.Add()
      $p.Address = '0.0.0.0'
      $p.PortNumber = [int]$pn
      $p.Protocol = $proto
      $p.ConnectionSecurity = $sec
      $p.SSLCertificateID = $certId
      $p.Save()
    }
  }
  Write-Output ("APPLIED:" + $name + " id=" + $certId)
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>Reads whatever cert hMailServer's IMAPS port (993) currently points at, so the Email page can show the live state.</summary>
    private const string ScriptActiveSsl = Preamble + """

try {
  $app = Connect-HM
  $ports = $app.Settings.TCPIPPorts
  $id = 0
  for($i=0; $i -lt $ports.Count; $i++){ if([int]$ports.Item($i).PortNumber -eq 993){ $id = [int]$ports.Item($i).SSLCertificateID; break } }
  $name = ''
  if($id -gt 0){
    $certs = $app.Settings.SSLCertificates
    for($i=0; $i -lt $certs.Count; $i++){ if([int]$certs.Item($i).ID -eq $id){ $name = $certs.Item($i).Name; break } }
  }
  Write-Output ("ACTIVE:" + $name)
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    // Reads one mailbox's full settings + status. Vacation/signature bodies are emitted base64
    // encoded (single line each) and decoded back into UTF-8 on the C# side — a raw body can
    // contain newlines and quotes that would otherwise break the fixed "KEY:value" parse below.
    private const string ScriptGetMailboxDetails = Preamble + """

try {
  $app = Connect-HM
  $d = $app.Domains.ItemByName($env:HM_DOMAIN)
  $a = $d.Accounts.ItemByAddress($env:HM_EMAIL)
  Write-Output ("VAC_ON:"      + ([int][bool]$a.VacationMessageIsOn))
  Write-Output ("VAC_SUBJ:"    + $a.VacationSubject)
  Write-Output ("VAC_EXP:"     + ([int][bool]$a.VacationMessageExpires))
  Write-Output ("VAC_EXPDATE:" + $a.VacationMessageExpiresDate)
  Write-Output ("FWD_ON:"      + ([int][bool]$a.ForwardEnabled))
  Write-Output ("FWD_ADDR:"    + $a.ForwardAddress)
  Write-Output ("FWD_KEEP:"    + ([int][bool]$a.ForwardKeepOriginal))
  Write-Output ("SIG_ON:"      + ([int][bool]$a.SignatureEnabled))
  Write-Output ("SIZE:"        + [int]$a.Size)
  Write-Output ("MAXSIZE:"     + [int]$a.MaxSize)
  Write-Output ("LASTLOGON:"   + $a.LastLogonTime)
  # Body fields are emitted last, base64-encoded, so newlines never break parsing.
  $vb = [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes([string]$a.VacationMessage))
  $sh = [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes([string]$a.SignatureHTML))
  $sp = [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes([string]$a.SignaturePlainText))
  Write-Output ("VAC_BODY_B64:" + $vb)
  Write-Output ("SIG_HTML_B64:" + $sh)
  Write-Output ("SIG_TEXT_B64:" + $sp)
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    // Bodies go in base64-encoded for the same safety reason — a vacation reply or HTML
    // signature can contain any characters.
    private const string ScriptSetAutoResponder = Preamble + """

try {
  $app = Connect-HM
  $d = $app.Domains.ItemByName($env:HM_DOMAIN)
  $a = $d.Accounts.ItemByAddress($env:HM_EMAIL)
  $a.VacationMessageIsOn   = ([int]$env:HM_ON -eq 1)
  $a.VacationSubject       = $env:HM_SUBJECT
  $a.VacationMessage       = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($env:HM_BODY_B64))
  $a.VacationMessageExpires = ([int]$env:HM_EXP -eq 1)
  if(([int]$env:HM_EXP -eq 1) -and $env:HM_EXPDATE){ $a.VacationMessageExpiresDate = $env:HM_EXPDATE }
  $a.Save()
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// ForwardAddress is assigned even when forwarding is being turned off, so an empty HM_ADDR
    /// (from a null address) clears the stored target. Both lookups are unguarded, so an unknown
    /// domain or account throws.
    /// </summary>
    private const string ScriptSetForwarding = Preamble + """

try {
  $app = Connect-HM
  $d = $app.Domains.ItemByName($env:HM_DOMAIN)
  $a = $d.Accounts.ItemByAddress($env:HM_EMAIL)
  $a.ForwardEnabled      = ([int]$env:HM_ON -eq 1)
  $a.ForwardAddress      = $env:HM_ADDR
  $a.ForwardKeepOriginal = ([int]$env:HM_KEEP -eq 1)
  $a.Save()
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// Both bodies arrive base64-encoded and are decoded as UTF-8. An empty input encodes to an
    /// empty string, which decodes back to an empty body and clears that signature.
    /// </summary>
    private const string ScriptSetSignature = Preamble + """

try {
  $app = Connect-HM
  $d = $app.Domains.ItemByName($env:HM_DOMAIN)
  $a = $d.Accounts.ItemByAddress($env:HM_EMAIL)
  $a.SignatureEnabled   = ([int]$env:HM_ON -eq 1)
  $a.SignatureHTML      = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($env:HM_HTML_B64))
  $a.SignaturePlainText = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($env:HM_TEXT_B64))
  $a.Save()
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    // Clears a lockout on one account via its UnlockMailbox() COM call.
    private const string ScriptUnlockMailbox = Preamble + """

try {
  $app = Connect-HM
  $d = $app.Domains.ItemByName($env:HM_DOMAIN)
  $a = $d.Accounts.ItemByAddress($env:HM_EMAIL)
  $a.UnlockMailbox()
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    // Overview stats for the status card: message counters, start time and domain count.
    private const string ScriptServerStatus = Preamble + """

try {
  $app = Connect-HM
  $s = $app.Status
  Write-Output ("PROC:"    + [long]$s.ProcessedMessages)
  Write-Output ("SPAM:"    + [long]$s.RemovedSpamMessages)
  Write-Output ("VIRUS:"   + [long]$s.RemovedViruses)
  Write-Output ("UNDELIV:" + [long]$s.UndeliveredMessages)
  Write-Output ("START:"   + $s.StartTime)
  Write-Output ("DOMAINS:" + [int]$app.Domains.Count)
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    // Security tab: brute-force protection knobs + inbound TLS version toggles.
    private const string ScriptGetSecurity = Preamble + """

try {
  $app = Connect-HM
  $s = $app.Settings
  Write-Output ("AUTOBAN:"  + ([int][bool]$s.AutoBanOnLogonFailure))
  Write-Output ("BANMIN:"   + [int]$s.AutoBanMinutes)
  Write-Output ("MAXINV:"   + [int]$s.MaxInvalidLogonAttempts)
  Write-Output ("WITHIN:"   + [int]$s.MaxInvalidLogonAttemptsWithin)
  Write-Output ("MAXSMTP:"  + [int]$s.MaxSMTPConnections)
  Write-Output ("TLS10:"    + ([int][bool]$s.TlsVersion10Enabled))
  Write-Output ("TLS11:"    + ([int][bool]$s.TlsVersion11Enabled))
  Write-Output ("TLS12:"    + ([int][bool]$s.TlsVersion12Enabled))
  Write-Output ("TLS13:"    + ([int][bool]$s.TlsVersion13Enabled))
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// Writes all nine settings on every call, with no explicit Save. Fields the caller leaves at
    /// default values (false or 0) are written as such, so callers normally start from
    /// GetSecuritySettingsAsync's result.
    /// </summary>
    private const string ScriptSetSecurity = Preamble + """

try {
  $app = Connect-HM
  $s = $app.Settings
  $s.AutoBanOnLogonFailure       = ([int]$env:HM_AUTOBAN -eq 1)
  $s.AutoBanMinutes              = [int]$env:HM_BANMIN
  $s.MaxInvalidLogonAttempts     = [int]$env:HM_MAXINV
  $s.MaxInvalidLogonAttemptsWithin = [int]$env:HM_WITHIN
  $s.MaxSMTPConnections          = [int]$env:HM_MAXSMTP
  $s.TlsVersion10Enabled         = ([int]$env:HM_TLS10 -eq 1)
  $s.TlsVersion11Enabled         = ([int]$env:HM_TLS11 -eq 1)
  $s.TlsVersion12Enabled         = ([int]$env:HM_TLS12 -eq 1)
  $s.TlsVersion13Enabled         = ([int]$env:HM_TLS13 -eq 1)
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// Acts server-wide and takes no parameters beyond the admin credentials that RunAsync always
    /// exports.
    /// </summary>
    private const string ScriptClearLogonFailures = Preamble + """

try {
  $app = Connect-HM
  $app.Settings.ClearLogonFailureList()
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    // Anti Virus tab: ClamAV / ClamWin settings plus the attachment-blocking list
    // (wildcard patterns hMailServer matches in filenames).
    private const string ScriptGetAntiVirus = Preamble + """

try {
  $app = Connect-HM
  $v = $app.Settings.AntiVirus
  Write-Output ("CLAMAV:"    + ([int][bool]$v.ClamAVEnabled))
  Write-Output ("CLAMHOST:"  + $v.ClamAVHost)
  Write-Output ("CLAMPORT:"  + [int]$v.ClamAVPort)
  Write-Output ("CLAMWIN:"   + ([int][bool]$v.ClamWinEnabled))
  Write-Output ("CWEXE:"     + $v.ClamWinExecutable)
  Write-Output ("CWDB:"      + $v.ClamWinDBFolder)
  Write-Output ("ATTBLOCK:"  + ([int][bool]$v.EnableAttachmentBlocking))
  Write-Output ("ACTION:"    + [int]$v.Action)
  Write-Output ("NOTIFYS:"   + ([int][bool]$v.NotifySender))
  Write-Output ("NOTIFYR:"   + ([int][bool]$v.NotifyReceiver))
  $b = $v.BlockedAttachments
  for($i=0; $i -lt $b.Count; $i++){ Write-Output ("ATT:" + $b.Item($i).ID + "|" + $b.Item($i).Wildcard + "|" + $b.Item($i).Description) }
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// ClamWin's executable and database folder are overwritten only when their variables are
    /// non-empty, so passing null or empty keeps the existing values. The ClamAV host is always
    /// assigned, even when empty. A failing Save() is swallowed by the inner try, so the script
    /// still reports OK.
    /// </summary>
    private const string ScriptSetAntiVirus = Preamble + """

try {
  $app = Connect-HM
  $v = $app.Settings.AntiVirus
  $v.ClamAVEnabled           = ([int]$env:HM_CLAMAV -eq 1)
  $v.ClamAVHost              = $env:HM_CLAMHOST
  $v.ClamAVPort              = [int]$env:HM_CLAMPORT
  $v.ClamWinEnabled          = ([int]$env:HM_CLAMWIN -eq 1)
  if($env:HM_CWEXE){ $v.ClamWinExecutable = $env:HM_CWEXE }
  if($env:HM_CWDB){  $v.ClamWinDBFolder   = $env:HM_CWDB }
  $v.EnableAttachmentBlocking = ([int]$env:HM_ATTBLOCK -eq 1)
  $v.Action                  = [int]$env:HM_ACTION
  $v.NotifySender            = ([int]$env:HM_NOTIFYS -eq 1)
  $v.NotifyReceiver          = ([int]$env:HM_NOTIFYR -eq 1)
  try { $v.Save() } catch {}
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// Always appends a new row; adding the same wildcard twice yields two entries with different
    /// IDs.
    /// </summary>
    private const string ScriptAddBlockedAttachment = Preamble + """

try {
  $app = Connect-HM
  $b = $app.Settings.AntiVirus.BlockedAttachments
  $item = $b.Add()
  $item.Wildcard = $env:HM_WILDCARD
  $item.Description = $env:HM_DESC
  $item.Save()
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// HM_ID is the database ID printed as the first field of an "ATT:" line by the get script, not
    /// the row's position in the collection.
    /// </summary>
    private const string ScriptRemoveBlockedAttachment = Preamble + """

try {
  $app = Connect-HM
  $b = $app.Settings.AntiVirus.BlockedAttachments
  $b.DeleteByDBID([int]$env:HM_ID)
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    // Anti Spam (advanced): SpamAssassin toggle/host/port/score, MX/HELO checks, and the
    // DNSBL and SURBL collections, whose rows are added/removed by ID.
    private const string ScriptGetAdvancedSpam = Preamble + """

try {
  $app = Connect-HM
  $s = $app.Settings.AntiSpam
  Write-Output ("SAENABLED:" + ([int][bool]$s.SpamAssassinEnabled))
  Write-Output ("SAHOST:"    + $s.SpamAssassinHost)
  Write-Output ("SAPORT:"    + [int]$s.SpamAssassinPort)
  Write-Output ("SASCORE:"   + [int]$s.SpamAssassinScore)
  Write-Output ("MXCHECK:"   + ([int][bool]$s.UseMXChecks))
  Write-Output ("HELO:"      + ([int][bool]$s.CheckHostInHelo))
  $bl = $s.DNSBlackLists
  for($i=0; $i -lt $bl.Count; $i++){ $x=$bl.Item($i); Write-Output ("DNSBL:" + $x.ID + "|" + ([int][bool]$x.Active) + "|" + $x.DNSHost + "|" + $x.Score) }
  $su = $s.SURBLServers
  for($i=0; $i -lt $su.Count; $i++){ $x=$su.Item($i); Write-Output ("SURBL:" + $x.ID + "|" + ([int][bool]$x.Active) + "|" + $x.DNSHost + "|" + $x.Score) }
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// Like the other setters, this writes all six values each time; it touches none of the DNSBL
    /// or SURBL rows.
    /// </summary>
    private const string ScriptSetSpamAssassin = Preamble + """

try {
  $app = Connect-HM
  $s = $app.Settings.AntiSpam
  $s.SpamAssassinEnabled = ([int]$env:HM_SAON -eq 1)
  $s.SpamAssassinHost    = $env:HM_SAHOST
  $s.SpamAssassinPort    = [int]$env:HM_SAPORT
  $s.SpamAssassinScore   = [int]$env:HM_SASCORE
  $s.UseMXChecks         = ([int]$env:HM_MX -eq 1)
  $s.CheckHostInHelo     = ([int]$env:HM_HELO -eq 1)
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// PowerShell's -eq compares strings case-insensitively, so "SURBL" or "surbl" selects the
    /// SURBL collection and any other kind selects DNS blacklists. ExpectedResult is set only on
    /// DNS blacklist rows. New rows are always created active.
    /// </summary>
    private const string ScriptAddDnsbl = Preamble + """

try {
  $app = Connect-HM
  $col = if($env:HM_KIND -eq 'SURBL'){ $app.Settings.AntiSpam.SURBLServers } else { $app.Settings.AntiSpam.DNSBlackLists }
  $x = $col.Add()
  $x.DNSHost = $env:HM_HOST
  $x.Score   = [int]$env:HM_SCORE
  $x.Active  = $true
  $x.RejectMessage = $env:HM_REJECT
  if($env:HM_KIND -ne 'SURBL'){ $x.ExpectedResult = $env:HM_EXPECT }
  $x.Save()
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// Uses the same kind selection as the add script. The ID must be the database ID from the
    /// matching "DNSBL:" or "SURBL:" line.
    /// </summary>
    private const string ScriptRemoveDnsbl = Preamble + """

try {
  $app = Connect-HM
  $col = if($env:HM_KIND -eq 'SURBL'){ $app.Settings.AntiSpam.SURBLServers } else { $app.Settings.AntiSpam.DNSBlackLists }
  $col.DeleteByDBID([int]$env:HM_ID)
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    /// <summary>
    /// Reading Version and the domain count is enough to prove that the COM object was created and
    /// authentication succeeded; nothing is changed.
    /// </summary>
    private const string ScriptTest = Preamble + """

try {
  $app = Connect-HM
  Write-Output ("VERSION:" + $app.Version)
  Write-Output ("DOMAINS:" + [int]$app.Domains.Count)
  Write-Output 'OK'; exit 0
} catch { Write-Output ("ERR: " + $_.Exception.Message); exit 1 }

""";

    // ── Public API ──────────────────────────────────────────────────

    public Task EnsureDomainAsync(string domain)
        => RunAsync(ScriptEnsureDomain, Env(("HM_DOMAIN", domain)));

    /// <summary>
    /// Succeeds whether or not the domain existed, because the script treats absence as OK.
    /// </summary>
    public Task DeleteDomainAsync(string domain)
        => RunAsync(ScriptDeleteDomain, Env(("HM_DOMAIN", domain)));

    /// <summary>
    /// The long quota is sent as its decimal string; the script's [int] cast is where an
    /// out-of-range value fails.
    /// </summary>
    public Task CreateMailboxAsync(string domain, string email, string password, long quotaMb)
        => RunAsync(ScriptCreateMailbox, Env(
            ("HM_DOMAIN", domain), ("HM_EMAIL", email),
            ("HM_PWD", password), ("HM_QUOTA", quotaMb.ToString())));

    /// <summary>
    /// Encodes active as "1" or "0", which the script compares against 1.
    /// </summary>
    public Task UpdateMailboxAsync(string domain, string email, long quotaMb, bool active)
        => RunAsync(ScriptUpdateMailbox, Env(
            ("HM_DOMAIN", domain), ("HM_EMAIL", email),
            ("HM_QUOTA", quotaMb.ToString()), ("HM_STATUS", active ? "1" : "0")));

    /// <summary>
    /// Throws through RunAsync when the domain or address does not exist, since the script's
    /// lookups are unguarded.
    /// </summary>
    public Task ResetPasswordAsync(string domain, string email, string newPassword)
        => RunAsync(ScriptResetPassword, Env(
            ("HM_DOMAIN", domain), ("HM_EMAIL", email), ("HM_PWD", newPassword)));

    /// <summary>
    /// Succeeds for an unknown address but throws for an unknown domain.
    /// </summary>
    public Task DeleteMailboxAsync(string domain, string email)
        => RunAsync(ScriptDeleteMailbox, Env(("HM_DOMAIN", domain), ("HM_EMAIL", email)));

    /// <summary>Live mailbox local-parts on a domain straight from hMailServer (empty list if
    /// the domain has no accounts, 'postmaster' is always excluded — callers never want it).</summary>
    public async Task<List<string>> ListMailboxesAsync(string domain)
    {
        // The list script prints no "OK" line, and for an unknown domain it prints nothing at all,
        // so the result is then an empty list.
        var lines = await RunAsync(ScriptListMailboxes, Env(("HM_DOMAIN", domain)));
        return lines
            .Where(l => l.StartsWith("MBX:", StringComparison.Ordinal))
            // Shape is "MBX:addr|quotaMb|active" — only the address is kept.
            .Select(l => { var s = l[4..]; var pipe = s.IndexOf('|'); return (pipe < 0 ? s : s[..pipe]).Trim(); })
            .Where(addr => addr.Contains('@'))
            // Reduced to the lower-case local part, whatever casing hMailServer stored.
            .Select(addr => addr.Split('@')[0].ToLowerInvariant())
            .Where(s => s.Length > 0 && s != "postmaster")
            .ToList();
    }

    /// <summary>
    /// The source string is stored verbatim as the alias name and later looked up by that same
    /// string.
    /// </summary>
    public Task AddForwarderAsync(string domain, string source, string destination)
        => RunAsync(ScriptAddForwarder, Env(
            ("HM_DOMAIN", domain), ("HM_SRC", source), ("HM_DST", destination)));

    /// <summary>
    /// Reports success even when no alias with that name exists.
    /// </summary>
    public Task RemoveForwarderAsync(string domain, string source)
        => RunAsync(ScriptRemoveForwarder, Env(
            ("HM_DOMAIN", domain), ("HM_SRC", source)));

    /// <summary>
    /// Live forwards on a domain straight from hMailServer's Aliases collection. Entries with
    /// an empty source or destination, and any wildcard (catch-all) alias, are skipped.
    /// </summary>
    public async Task<List<(string Local, string Destination)>> ListForwardersAsync(string domain)
    {
        // An unknown domain yields no "FWD:" lines and therefore an empty list.
        var lines = await RunAsync(ScriptListForwarders, Env(("HM_DOMAIN", domain)));
        var list = new List<(string, string)>();
        foreach (var l in lines)
        {
            if (!l.StartsWith("FWD:", StringComparison.Ordinal)) continue;
            var parts = l["FWD:".Length..].Split('|', 2);
            if (parts.Length != 2) continue;
            var src = parts[0].Trim();
            var dst = parts[1].Trim();
            // Any source containing '*' is skipped, so such aliases never reach callers through
            // this list even though they remain in hMailServer.
            if (src.Length == 0 || dst.Length == 0 || src.Contains('*')) continue;
            list.Add((src, dst));
        }
        return list;
    }

    /// <summary>
    /// Returns zero/false for any field whose line is missing or non-numeric rather than failing.
    /// </summary>
    public async Task<AntiSpamSettings> GetAntiSpamAsync()
    {
        var lines = await RunAsync(ScriptGetAntiSpam, Env());
        // Takes the first line starting with the prefix. Ordinal matching keeps "ERR:" or other
        // lines from being picked up, and a missing line makes TryParse see null and return 0.
        int V(string p) => int.TryParse(lines.FirstOrDefault(l => l.StartsWith(p, StringComparison.Ordinal))?[p.Length..].Trim(), out var n) ? n : 0;
        return new AntiSpamSettings(
            MarkThreshold: V("MARK:"),
            DeleteThreshold: V("DELETE:"),
            Greylisting: V("GREY:") == 1,
            UseSpf: V("SPF:") == 1);
    }

    /// <summary>
    /// Passes both thresholds through unchanged; only the greylisting and SPF flags are converted
    /// to "1" or "0".
    /// </summary>
    public Task SetAntiSpamAsync(int markThreshold, int deleteThreshold, bool greylisting, bool useSpf)
        => RunAsync(ScriptSetAntiSpam, Env(
            ("HM_MARK", markThreshold.ToString()),
            ("HM_DELETE", deleteThreshold.ToString()),
            ("HM_GREY", greylisting ? "1" : "0"),
            ("HM_SPF", useSpf ? "1" : "0")));

    /// <summary>
    /// Both DKIM methods call this only after the key file exists on disk. The domain must already
    /// exist in hMailServer, or the script throws.
    /// </summary>
    public Task SetDkimAsync(string domain, string selector, string privateKeyFile)
        => RunAsync(ScriptSetDkim, Env(
            ("HM_DOMAIN", domain), ("HM_SELECTOR", selector), ("HM_KEYFILE", privateKeyFile)));

    /// <summary>Overridable by appsettings "HMailServer:DkimPath"; defaults to a DKIM folder under "HMailServer:InstallPath".</summary>
    private string DkimDir => _config["HMailServer:DkimPath"]
        ?? Path.Combine(_config["HMailServer:InstallPath"] ?? @"C:\Program Files (x86)\hMailServer", "DKIM");

    /// <summary>
    /// Generates a fresh RSA keypair (size from "HMailServer:DkimKeyBits", at least 1024, default
    /// 1024), writes the private key (PKCS#1 PEM) under DkimDir/&lt;domain&gt;.pem — restricted to
    /// SYSTEM + the panel's own account via a plain .NET ACL — then pushes its path through
    /// <see cref="SetDkimAsync"/> so hMailServer starts signing with it. Returns the matching DNS
    /// TXT record (built from the public key's SubjectPublicKeyInfo, the standard DKIM "p=" encoding).
    /// </summary>
    public async Task<DkimGenerationResult> GenerateDkimAsync(string domain, string selector)
    {
        // A blank selector becomes "default", which then also determines the TXT record name
        // "default._domainkey".
        if (string.IsNullOrWhiteSpace(selector)) selector = "default";
        // Examples: "2048" gives 2048 bits; "512" fails the >= 1024 test and gives 1024; a missing
        // or non-numeric value also gives 1024.
        var bits = int.TryParse(_config["HMailServer:DkimKeyBits"], out var configuredBits) && configuredBits >= 1024
            ? configuredBits : 1024;
        // A new key pair is created on every call; no earlier key is reused.
        using var rsa = RSA.Create(bits);
        // Has no effect when the directory already exists.
        Directory.CreateDirectory(DkimDir);
        // The file name depends only on the domain, so generating again for the same domain
        // overwrites the previous key file, whatever selector was used before.
        var keyPath = Path.Combine(DkimDir, domain + ".pem");
        // Written as UTF-8 without a byte-order mark, so the file begins directly with the PEM
        // header line.
        await File.WriteAllTextAsync(keyPath, rsa.ExportRSAPrivateKeyPem(), new UTF8Encoding(false));
        // Applied after the file is written; any failure is swallowed inside RestrictFileAcl, so
        // generation continues with whatever ACL the file received.
        RestrictFileAcl(keyPath);

        // If this throws, the new key file stays on disk, the exception propagates, and no TXT
        // record is returned.
        await SetDkimAsync(domain, selector, keyPath);

        // The DER SubjectPublicKeyInfo bytes, base64-encoded, form the "p=" value of the TXT
        // record.
        var base64Spki = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        var txtVal = "v=DKIM1; k=rsa; p=" + base64Spki;
        // Relative to the domain: selector "s1" gives "s1._domainkey", which is published under
        // the mail domain.
        var txtName = selector + "._domainkey";

        // Logs the path and selector only; no key material goes to the event log.
        await _eventLog.LogAsync(EventSource.Email, EventType.Info,
            $"DKIM key generated for {domain} (selector={selector}); private key at {keyPath}.");

        return new DkimGenerationResult(keyPath, selector, txtName, txtVal);
    }

    // Binds an admin's own pre-existing private key file instead of generating a fresh one.
    // The public half is derived from the supplied key's own private material
    // (ExportSubjectPublicKeyInfo), not read from a separate file, so it always matches
    // whatever key hMailServer will actually sign with.
    public async Task<DkimGenerationResult> BindExistingDkimAsync(string domain, string selector, string privateKeyFile)
    {
        // Same blank-selector default as GenerateDkimAsync, so both methods produce the same TXT
        // name for a blank selector.
        if (string.IsNullOrWhiteSpace(selector)) selector = "default";
        // Checks the path before touching hMailServer, so a bad path fails without changing the
        // domain's DKIM settings.
        if (string.IsNullOrWhiteSpace(privateKeyFile))
            throw new ArgumentException("Provide the path to the existing DKIM private key (.pem).");
        if (!File.Exists(privateKeyFile))
            throw new FileNotFoundException("DKIM private key file not found: " + privateKeyFile);

        // Starts from a default RSA instance whose key is replaced by the imported PEM contents.
        using var rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(await File.ReadAllTextAsync(privateKeyFile));
        }
        catch (Exception ex)
        {
            // Any import failure is rewrapped with the file path in the message, and the original
            // exception is kept as the inner exception.
            throw new InvalidOperationException(
                $"'{privateKeyFile}' is not a valid RSA private key PEM: {ex.Message}", ex);
        }

        // The admin's file is used in place: it is not copied into DkimDir, and its ACL is left
        // unchanged.
        await SetDkimAsync(domain, selector, privateKeyFile);

        // Derived from the imported key, so the published p= value pairs with the private key
        // hMailServer is pointed at.
        var base64Spki = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        var txtVal = "v=DKIM1; k=rsa; p=" + base64Spki;
        var txtName = selector + "._domainkey";

        await _eventLog.LogAsync(EventSource.Email, EventType.Info,
            $"DKIM existing key bound for {domain} (selector={selector}); key {privateKeyFile}.");

        // Returns the caller's path unchanged as PrivateKeyPath.
        return new DkimGenerationResult(privateKeyFile, selector, txtName, txtVal);
    }

    // Private key is only ever readable by SYSTEM and the panel's own account — no inheritance
    // from the parent directory's broader ACL.
    private static void RestrictFileAcl(string path)
    {
        // Every step sits inside one try, so a failure part-way through leaves the file's previous
        // ACL in place, because nothing is committed until SetAccessControl.
        try
        {
            var fi = new FileInfo(path);
            var fs = fi.GetAccessControl();
            // Protecting the ACL and discarding inherited entries means only the two rules added
            // below remain.
            fs.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            // Grants by account name; the name is resolved when the rule is applied.
            fs.AddAccessRule(new FileSystemAccessRule("SYSTEM", FileSystemRights.FullControl, AccessControlType.Allow));
            // Uses the identity of the running process, so the grant follows whichever account the
            // panel runs under.
            fs.AddAccessRule(new FileSystemAccessRule(
                System.Security.Principal.WindowsIdentity.GetCurrent().Name,
                FileSystemRights.FullControl, AccessControlType.Allow));
            // The modified security descriptor takes effect only here; the earlier calls change an
            // in-memory copy.
            fi.SetAccessControl(fs);
        }
        catch { /* best effort — never fail key generation over ACL tightening */ }
    }

    /// <summary>
    /// Rewrites connection security and the certificate ID on all seven standard ports listed in
    /// the script, creating any port that does not yet exist on 0.0.0.0.
    /// </summary>
    public Task ApplySslCertificateAsync(string name, string certFile, string keyFile)
        => RunAsync(ScriptApplySsl, Env(
            ("HM_SSLNAME", name), ("HM_CERTFILE", certFile), ("HM_KEYFILE", keyFile)));

    /// <summary>
    /// Returns an empty string when port 993 is absent, when it has no certificate (ID 0), or when
    /// its certificate ID matches no registered entry.
    /// </summary>
    public async Task<string> GetActiveSslCertNameAsync()
    {
        var lines = await RunAsync(ScriptActiveSsl, Env());
        return lines.FirstOrDefault(l => l.StartsWith("ACTIVE:", StringComparison.Ordinal))?["ACTIVE:".Length..].Trim() ?? "";
    }

    /// <summary>Stops then starts the hMailServer service (picks up settings changes that only
    /// apply at service startup, e.g. SSL ports).</summary>
    public async Task RestartServerAsync()
    {
        // ServiceController calls block, so the sequence runs on a thread-pool thread to keep the
        // awaiting caller's thread free.
        await Task.Run(() =>
        {
            using var svc = new ServiceController("hMailServer");
            // A service in any state other than Stopped is sent Stop first; a stopped service is
            // only started.
            if (svc.Status != ServiceControllerStatus.Stopped)
            {
                svc.Stop();
                // WaitForStatus throws System.ServiceProcess.TimeoutException if the state is not
                // reached within 30 seconds, which ends the restart before Start is called.
                svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            svc.Start();
            // A timeout here propagates to the caller even though Start was already issued.
            svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        });
    }

    /// <summary>
    /// One mailbox's live state: auto-responder (vacation), forwarding, and signature — the
    /// three writable settings — plus a few read-only status fields for context.
    /// </summary>
    public async Task<MailboxDetails> GetMailboxDetailsAsync(string domain, string email)
    {
        // Both lookups in the script are unguarded, so an unknown domain or address throws instead
        // of returning defaults.
        var lines = await RunAsync(ScriptGetMailboxDetails, Env(
            ("HM_DOMAIN", domain), ("HM_EMAIL", email)));
        // Returns the raw remainder after the prefix; the subject is used untrimmed, so its
        // leading and trailing spaces are preserved, while the other text fields are trimmed at
        // their call sites.
        string S(string p) => lines.FirstOrDefault(l => l.StartsWith(p, StringComparison.Ordinal))?[p.Length..] ?? "";
        // A missing line gives "" and so false.
        bool B(string p) => S(p).Trim() == "1";
        // SIZE and MAXSIZE are parsed as long; a missing or non-numeric value becomes 0.
        long L(string p) => long.TryParse(S(p).Trim(), out var n) ? n : 0;
        string Decoded(string p)
        {
            // Invalid base64 or a missing line decodes to an empty string instead of failing the
            // whole read; an empty payload also decodes to "".
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(S(p).Trim())); }
            catch { return ""; }
        }
        return new MailboxDetails(
            VacationOn: B("VAC_ON:"), VacationSubject: S("VAC_SUBJ:"), VacationBody: Decoded("VAC_BODY_B64:"),
            VacationExpires: B("VAC_EXP:"), VacationExpiresDate: S("VAC_EXPDATE:").Trim(),
            ForwardEnabled: B("FWD_ON:"), ForwardAddress: S("FWD_ADDR:").Trim(), ForwardKeepOriginal: B("FWD_KEEP:"),
            SignatureEnabled: B("SIG_ON:"), SignatureHtml: Decoded("SIG_HTML_B64:"), SignatureText: Decoded("SIG_TEXT_B64:"),
            SizeMb: L("SIZE:"), MaxSizeMb: L("MAXSIZE:"), LastLogon: S("LASTLOGON:").Trim());
    }

    /// <summary>
    /// A null subject or body is sent as empty. The script applies HM_EXPDATE only when expires is
    /// true and the date is non-empty, so otherwise the stored expiry date is left as it was.
    /// </summary>
    public Task SetAutoResponderAsync(string domain, string email, bool on, string subject, string body, bool expires, string? expiresDate)
        => RunAsync(ScriptSetAutoResponder, Env(
            ("HM_DOMAIN", domain), ("HM_EMAIL", email), ("HM_ON", on ? "1" : "0"),
            ("HM_SUBJECT", subject ?? ""), ("HM_BODY_B64", Convert.ToBase64String(Encoding.UTF8.GetBytes(body ?? ""))),
            ("HM_EXP", expires ? "1" : "0"), ("HM_EXPDATE", expiresDate ?? "")));

    /// <summary>
    /// Sets a mailbox's own forward target (a single alternate address hMailServer delivers
    /// to in addition to/instead of the local inbox) — distinct from
    /// <see cref="AddForwarderAsync"/>, which creates a domain-level alias.
    /// </summary>
    public Task SetForwardingAsync(string domain, string email, bool enabled, string address, bool keepOriginal)
        => RunAsync(ScriptSetForwarding, Env(
            ("HM_DOMAIN", domain), ("HM_EMAIL", email), ("HM_ON", enabled ? "1" : "0"),
            ("HM_ADDR", address ?? ""), ("HM_KEEP", keepOriginal ? "1" : "0")));

    /// <summary>
    /// Null bodies become empty strings before encoding, which clears that signature in
    /// hMailServer.
    /// </summary>
    public Task SetSignatureAsync(string domain, string email, bool enabled, string html, string text)
        => RunAsync(ScriptSetSignature, Env(
            ("HM_DOMAIN", domain), ("HM_EMAIL", email), ("HM_ON", enabled ? "1" : "0"),
            ("HM_HTML_B64", Convert.ToBase64String(Encoding.UTF8.GetBytes(html ?? ""))),
            ("HM_TEXT_B64", Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? "")))));

    /// <summary>Clears a lockout on one mailbox (see ScriptUnlockMailbox).</summary>
    public Task UnlockMailboxAsync(string domain, string email)
        => RunAsync(ScriptUnlockMailbox, Env(("HM_DOMAIN", domain), ("HM_EMAIL", email)));

    /// <summary>Server-wide activity stats, cumulative since hMailServer started.</summary>
    public async Task<ServerStatus> GetServerStatusAsync()
    {
        // A missing or unparsable counter becomes 0.
        var l = await RunAsync(ScriptServerStatus, Env());
        long V(string p) => long.TryParse(l.FirstOrDefault(x => x.StartsWith(p, StringComparison.Ordinal))?[p.Length..].Trim(), out var n) ? n : 0;
        string S(string p) => l.FirstOrDefault(x => x.StartsWith(p, StringComparison.Ordinal))?[p.Length..].Trim() ?? "";
        // The domain count is parsed as long and then narrowed to int for the record.
        return new ServerStatus(V("PROC:"), V("SPAM:"), V("VIRUS:"), V("UNDELIV:"), S("START:"), (int)V("DOMAINS:"));
    }

    /// <summary>
    /// A missing value reads as 0 or false, matching what the script prints for a false flag.
    /// </summary>
    public async Task<MailSecurity> GetSecuritySettingsAsync()
    {
        var l = await RunAsync(ScriptGetSecurity, Env());
        int V(string p) => int.TryParse(l.FirstOrDefault(x => x.StartsWith(p, StringComparison.Ordinal))?[p.Length..].Trim(), out var n) ? n : 0;
        return new MailSecurity(
            V("AUTOBAN:") == 1, V("BANMIN:"), V("MAXINV:"), V("WITHIN:"), V("MAXSMTP:"),
            V("TLS10:") == 1, V("TLS11:") == 1, V("TLS12:") == 1, V("TLS13:") == 1);
    }

    /// <summary>
    /// Sends all nine fields, which the script writes unconditionally.
    /// </summary>
    public Task SetSecuritySettingsAsync(MailSecurity s)
        => RunAsync(ScriptSetSecurity, Env(
            ("HM_AUTOBAN", s.AutoBan ? "1" : "0"), ("HM_BANMIN", s.BanMinutes.ToString()),
            ("HM_MAXINV", s.MaxInvalid.ToString()), ("HM_WITHIN", s.Within.ToString()),
            ("HM_MAXSMTP", s.MaxSmtp.ToString()),
            ("HM_TLS10", s.Tls10 ? "1" : "0"), ("HM_TLS11", s.Tls11 ? "1" : "0"),
            ("HM_TLS12", s.Tls12 ? "1" : "0"), ("HM_TLS13", s.Tls13 ? "1" : "0")));

    /// <summary>
    /// Takes no inputs; the credentials come from configuration through RunAsync.
    /// </summary>
    public Task ClearLogonFailuresAsync() => RunAsync(ScriptClearLogonFailures, Env());

    /// <summary>
    /// Every scalar field defaults to empty, 0 or false when its line is missing.
    /// </summary>
    public async Task<AntiVirusSettings> GetAntiVirusAsync()
    {
        var l = await RunAsync(ScriptGetAntiVirus, Env());
        string S(string p) => l.FirstOrDefault(x => x.StartsWith(p, StringComparison.Ordinal))?[p.Length..].Trim() ?? "";
        // Compares the already-trimmed value, so "1" means true and anything else false.
        bool B(string p) => S(p) == "1";
        int V(string p) => int.TryParse(S(p), out var n) ? n : 0;
        var atts = new List<(int Id, string Wildcard, string Desc)>();
        foreach (var a in l.Where(x => x.StartsWith("ATT:", StringComparison.Ordinal)))
        {
            // The split is limited to three parts, so a description containing '|' is kept whole,
            // while the wildcard is the text between the first and second '|'.
            var parts = a["ATT:".Length..].Split('|', 3);
            // Rows whose first field is not an integer are dropped, because that ID is what
            // RemoveBlockedAttachmentAsync needs.
            if (parts.Length == 3 && int.TryParse(parts[0], out var id)) atts.Add((id, parts[1], parts[2]));
        }
        return new AntiVirusSettings(B("CLAMAV:"), S("CLAMHOST:"), V("CLAMPORT:"), B("CLAMWIN:"),
            S("CWEXE:"), S("CWDB:"), B("ATTBLOCK:"), V("ACTION:"), B("NOTIFYS:"), B("NOTIFYR:"), atts);
    }

    /// <summary>
    /// BlockedAttachments is ignored here; rows change only through AddBlockedAttachmentAsync and
    /// RemoveBlockedAttachmentAsync.
    /// </summary>
    public Task SetAntiVirusAsync(AntiVirusSettings v)
        => RunAsync(ScriptSetAntiVirus, Env(
            ("HM_CLAMAV", v.ClamAvEnabled ? "1" : "0"), ("HM_CLAMHOST", v.ClamAvHost ?? ""),
            ("HM_CLAMPORT", v.ClamAvPort.ToString()), ("HM_CLAMWIN", v.ClamWinEnabled ? "1" : "0"),
            ("HM_CWEXE", v.ClamWinExe ?? ""), ("HM_CWDB", v.ClamWinDb ?? ""),
            ("HM_ATTBLOCK", v.AttachmentBlocking ? "1" : "0"), ("HM_ACTION", v.Action.ToString()),
            ("HM_NOTIFYS", v.NotifySender ? "1" : "0"), ("HM_NOTIFYR", v.NotifyReceiver ? "1" : "0")));

    /// <summary>
    /// A null description is sent as empty.
    /// </summary>
    public Task AddBlockedAttachmentAsync(string wildcard, string? description)
        => RunAsync(ScriptAddBlockedAttachment, Env(("HM_WILDCARD", wildcard), ("HM_DESC", description ?? "")));

    /// <summary>
    /// The ID must come from GetAntiVirusAsync's BlockedAttachments list.
    /// </summary>
    public Task RemoveBlockedAttachmentAsync(int id)
        => RunAsync(ScriptRemoveBlockedAttachment, Env(("HM_ID", id.ToString())));

    /// <summary>
    /// Scalars default like the other getters; list rows go through the List helper below.
    /// </summary>
    public async Task<AdvancedSpamSettings> GetAdvancedSpamAsync()
    {
        var l = await RunAsync(ScriptGetAdvancedSpam, Env());
        string S(string p) => l.FirstOrDefault(x => x.StartsWith(p, StringComparison.Ordinal))?[p.Length..].Trim() ?? "";
        bool B(string p) => S(p) == "1";
        int V(string p) => int.TryParse(S(p), out var n) ? n : 0;
        // Splits on every '|' and keeps only rows with exactly four parts and an integer ID. A
        // non-integer score becomes 0. Example: "DNSBL:7|1|zen.example|3" gives Id 7, Active true,
        // Host "zen.example", Score 3.
        List<BlockListEntry> List(string prefix)
            => l.Where(x => x.StartsWith(prefix, StringComparison.Ordinal))
                .Select(x => x[prefix.Length..].Split('|')).Where(p => p.Length == 4 && int.TryParse(p[0], out _))
                .Select(p => new BlockListEntry(int.Parse(p[0]), p[1] == "1", p[2], int.TryParse(p[3], out var sc) ? sc : 0)).ToList();
        return new AdvancedSpamSettings(B("SAENABLED:"), S("SAHOST:"), V("SAPORT:"), V("SASCORE:"),
            B("MXCHECK:"), B("HELO:"), List("DNSBL:"), List("SURBL:"));
    }

    /// <summary>
    /// A null host is sent as empty, which the script assigns as the host.
    /// </summary>
    public Task SetSpamAssassinAsync(bool enabled, string host, int port, int score, bool useMx, bool checkHelo)
        => RunAsync(ScriptSetSpamAssassin, Env(
            ("HM_SAON", enabled ? "1" : "0"), ("HM_SAHOST", host ?? ""), ("HM_SAPORT", port.ToString()),
            ("HM_SASCORE", score.ToString()), ("HM_MX", useMx ? "1" : "0"), ("HM_HELO", checkHelo ? "1" : "0")));

    /// <summary>
    /// The kind is passed verbatim and matched case-insensitively by the script. When no expected
    /// result is given, the fixed default string shown here is sent, and the script applies it only
    /// to DNS blacklist rows.
    /// </summary>
    public Task AddBlockListAsync(string kind, string host, int score, string? rejectMessage, string? expectedResult)
        => RunAsync(ScriptAddDnsbl, Env(
            ("HM_KIND", kind), ("HM_HOST", host), ("HM_SCORE", score.ToString()),
            ("HM_REJECT", rejectMessage ?? ""), ("HM_EXPECT", expectedResult ?? "127.0.0.2")));

    /// <summary>
    /// Kind selects the collection exactly as in the add script, so an ID must be paired with the
    /// kind it was listed under.
    /// </summary>
    public Task RemoveBlockListAsync(string kind, int id)
        => RunAsync(ScriptRemoveDnsbl, Env(("HM_KIND", kind), ("HM_ID", id.ToString())));

    /// <summary>
    /// Passing nulls makes RunAsync use the configured user and password.
    /// </summary>
    public Task<string> TestConnectionAsync() => TestConnectionAsync(null, null);

    /// <summary>
    /// Connects with an explicit admin credential instead of the appsettings defaults (falls
    /// back to them when null or empty).
    /// </summary>
    public async Task<string> TestConnectionAsync(string? adminUser, string? adminPwd)
    {
        // Any failure, including rejected credentials, surfaces as the exception from RunAsync
        // rather than as a status string.
        var lines = await RunAsync(ScriptTest, Env(), adminUser, adminPwd);
        // "?" stands in when a line is absent, though a successful run prints both lines.
        var version = lines.FirstOrDefault(l => l.StartsWith("VERSION:", StringComparison.Ordinal))?["VERSION:".Length..].Trim() ?? "?";
        var domains = lines.FirstOrDefault(l => l.StartsWith("DOMAINS:", StringComparison.Ordinal))?["DOMAINS:".Length..].Trim() ?? "?";
        // Example: version "5.6" and "3" domains give "Connected to hMailServer 5.6 — 3 domain(s)
        // configured."
        return $"Connected to hMailServer {version} — {domains} domain(s) configured.";
    }

    /// <summary>
    /// Runs a script file under the 32-bit PowerShell host with hMailServer admin credentials
    /// and caller env vars exported, returning its stdout lines.  Throws on non-zero exit.
    /// </summary>
    private async Task<List<string>> RunAsync(
        string script, Dictionary<string, string> env,
        string? adminUserOverride = null, string? adminPwdOverride = null)
    {
        // An override is used only when non-empty; otherwise the configured value applies, and
        // each credential is chosen independently of the other.
        var adminUser = !string.IsNullOrEmpty(adminUserOverride) ? adminUserOverride! : AdminUser;
        var adminPwd  = !string.IsNullOrEmpty(adminPwdOverride)  ? adminPwdOverride!  : AdminPwd;

        // Checked before any temp file is written, so nothing needs cleaning up when the host is
        // missing.
        if (!File.Exists(Ps32Path))
            throw new InvalidOperationException($"32-bit PowerShell host not found at {Ps32Path}; cannot reach hMailServer COM API.");
        // The password must be non-empty after the override/config choice; the user name is not
        // checked here.
        if (string.IsNullOrEmpty(adminPwd))
            throw new InvalidOperationException("hMailServer admin password is not configured. Set HMailServer:AdministratorPassword.");

        // A GUID-based name per call keeps concurrent operations from overwriting each other's
        // script files.
        var scriptPath = Path.Combine(Path.GetTempPath(), $"vp-hm-{Guid.NewGuid():N}.ps1");
        // No byte-order mark is written, so the file starts directly with the script text.
        await File.WriteAllTextAsync(scriptPath, script, new UTF8Encoding(false));
        try
        {
            // UseShellExecute must be false for stream redirection and for the Environment entries
            // below to take effect.
            var psi = new ProcessStartInfo(Ps32Path)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-NonInteractive");
            // Bypass lets the temp script run whatever the machine's execution policy is.
            psi.ArgumentList.Add("-ExecutionPolicy"); psi.ArgumentList.Add("Bypass");
            // ArgumentList quotes each argument, so a temp path containing spaces reaches
            // PowerShell as a single argument.
            psi.ArgumentList.Add("-File");            psi.ArgumentList.Add(scriptPath);
            // Credentials and all parameters travel as environment variables, so the script text
            // stays a constant and values need no escaping into it.
            psi.Environment["HM_ADMINUSER"] = adminUser;
            psi.Environment["HM_ADMINPWD"]  = adminPwd;
            // Caller entries are applied after the credentials, so a caller key with the same name
            // would replace them; no public method here uses those names.
            foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;

            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start 32-bit PowerShell.");
            // Both streams are read concurrently from the start, so a child that fills a pipe
            // buffer is not left blocked before it exits.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();
            // On timeout the whole process tree is killed, and the TimeoutException then
            // propagates; the finally block below still deletes the script.
            if (!proc.WaitForExit(60_000))
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                throw new System.TimeoutException("hMailServer COM operation timed out after 60s.");
            }
            var stdout = (await stdoutTask);
            var stderr = (await stderrTask);

            // Splitting on '\n' and trimming '\r' handles CRLF output. The trailing newline leaves
            // an empty last line, which no prefix lookup matches.
            var lines = stdout.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            // Stderr is logged as a warning even when the script otherwise succeeds and its lines
            // are returned.
            if (!string.IsNullOrWhiteSpace(stderr))
            {
                await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
                    $"hMailServer COM bridge stderr: {stderr.Trim()}");
            }
            // Either signal counts as failure: a non-zero exit, or any "ERR:" line even when the
            // exit code is 0.
            if (proc.ExitCode != 0 || lines.Any(l => l.StartsWith("ERR:", StringComparison.Ordinal)))
            {
                var errLine = lines.FirstOrDefault(l => l.StartsWith("ERR:", StringComparison.Ordinal)) ?? "";
                // Detail preference: the first "ERR:" line, else the trimmed stderr, else the bare
                // exit code, for example "exit code 1".
                var detail = string.IsNullOrWhiteSpace(errLine)
                    ? (string.IsNullOrWhiteSpace(stderr) ? $"exit code {proc.ExitCode}" : stderr.Trim())
                    : errLine;
                // The full stdout is flattened onto one line so the log entry stays single-line.
                await _eventLog.LogAsync(EventSource.Email, EventType.Error,
                    $"hMailServer COM op failed. Detail: {detail} | stdout: {stdout.Replace('\n',' ').Trim()}");
                throw new InvalidOperationException($"hMailServer COM op failed: {detail}");
            }
            return lines;
        }
        finally
        {
            // Deletion is best effort; a failure is ignored so it cannot hide the operation's own
            // result or exception.
            try { File.Delete(scriptPath); } catch { }
        }
    }

    // One generated or bound key. PrivateKeyPath is what hMailServer is pointed at; TxtName +
    // TxtValue are what the admin must publish in DNS for receivers to verify signatures.
    public sealed record DkimGenerationResult(string PrivateKeyPath, string Selector, string TxtName, string TxtValue);

    /// <summary>
    /// ToDictionary throws on duplicate keys; no call here repeats a key. A call with no pairs
    /// yields an empty dictionary, which adds nothing beyond the credentials.
    /// </summary>
    private static Dictionary<string, string> Env(params (string K, string V)[] pairs)
        => pairs.ToDictionary(p => p.K, p => p.V);

    /// <summary>
    /// Filled by GetAntiSpamAsync and mirrored field for field by SetAntiSpamAsync's parameters.
    /// </summary>
    public sealed record AntiSpamSettings(int MarkThreshold, int DeleteThreshold, bool Greylisting, bool UseSpf);

    /// <summary>Everything one COM getter returns for the Security tab — brute-force protection
    /// knobs plus inbound TLS version toggles.</summary>
    public sealed record MailSecurity(
        bool AutoBan, int BanMinutes, int MaxInvalid, int Within, int MaxSmtp,
        bool Tls10, bool Tls11, bool Tls12, bool Tls13);

    /// <summary>Overview stats for the Server status card — cumulative since hMailServer started, not just the current queue backlog.</summary>
    public sealed record ServerStatus(long Processed, long Spam, long Viruses, long Undelivered, string StartTime, int Domains);

    /// <summary>
    /// One mailbox's auto-responder, forwarding and signature settings, plus read-only
    /// size/last-logon stats.
    /// </summary>
    public sealed record MailboxDetails(
        bool VacationOn, string? VacationSubject, string? VacationBody, bool VacationExpires, string? VacationExpiresDate,
        bool ForwardEnabled, string? ForwardAddress, bool ForwardKeepOriginal,
        bool SignatureEnabled, string? SignatureHtml, string? SignatureText,
        long SizeMb, long MaxSizeMb, string? LastLogon);

    /// <summary>
    /// BlockedAttachments is populated only by GetAntiVirusAsync; SetAntiVirusAsync ignores it.
    /// </summary>
    public sealed record AntiVirusSettings(
        bool ClamAvEnabled, string? ClamAvHost, int ClamAvPort,
        bool ClamWinEnabled, string? ClamWinExe, string? ClamWinDb,
        bool AttachmentBlocking, int Action, bool NotifySender, bool NotifyReceiver,
        List<(int Id, string Wildcard, string Desc)> BlockedAttachments);

    /// <summary>
    /// Id is the database ID expected by RemoveBlockListAsync, together with the matching kind.
    /// </summary>
    public sealed record BlockListEntry(int Id, bool Active, string Host, int Score);

    /// <summary>
    /// Dnsbl and Surbl are filled from the "DNSBL:" and "SURBL:" lines respectively and are
    /// read-only here; rows change through AddBlockListAsync and RemoveBlockListAsync.
    /// </summary>
    public sealed record AdvancedSpamSettings(
        bool SaEnabled, string? SaHost, int SaPort, int SaScore, bool UseMxChecks, bool CheckHelo,
        List<BlockListEntry> Dnsbl, List<BlockListEntry> Surbl);
}
