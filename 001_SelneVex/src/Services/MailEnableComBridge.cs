using System.Diagnostics;
using System.Security.Principal;
using SelneVex.Models;

namespace SelneVex.Services;

/// <summary>
/// Drives MailEnable from the panel. Post offices, mailboxes, logins, forwarders and
/// per-mailbox redirects go through the MailEnable COM objects under 32-bit PowerShell.
/// DKIM goes through the MailEnable provision snap-in under 64-bit PowerShell. The
/// SMTP sender blacklist is a tab file in the MailEnable Config directory. The
/// MailEnable services are reported on and can be controlled.
///
/// MAILROOT layout:
///   {install root}\Postoffices\{domain}\MAILROOT\{local-part}\
/// </summary>
public class MailEnableComBridge
{
    private readonly IEventLogService _eventLog;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

    public MailEnableComBridge(IEventLogService eventLog, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _eventLog = eventLog;
        _config = config;
    }

    // Resolved install root: live HKLM registry first (the installer chooses its own folder
    // and records it at HKLM\SOFTWARE\Mail Enable\Mail Enable), falling back to configuration.
    // Hardcoding the default path broke every mailbox/forwarder op when MailEnable lived at a
    // non-default location — the PowerShell provider then queried the wrong tree.
    private string MeRoot => _regProgramDir.Value
        ?? _config["MailEnable:InstallPath"]
        ?? @"C:\Program Files (x86)\Mail Enable";

    // The MailEnable *Configuration* directory (auth, SMTPDATA, DKIM-{domain}.SYS) is a
    // separate registry value ("Configuration Directory") and is often NOT under the Program
    // Directory at all (MailEnable may keep its Config tree on another drive, e.g. E:\Logs).
    // The live registry value wins; without it the Config folder under the install root is used.
    public string ConfigDir => _regConfigDir.Value ?? Path.Combine(MeRoot, "Config");

    /// <summary>
    /// These are static Lazy values, so the registry is read once per process. A MailEnable move
    /// after startup needs a panel restart to be seen.
    /// </summary>
    private static readonly Lazy<string?> _regProgramDir = new(() => ReadMeRegValue("Program Directory"));
    private static readonly Lazy<string?> _regConfigDir = new(() => ReadMeRegValue("Configuration Directory"));

    // MailEnable is a 32-bit install, so its settings sit in the 32-bit registry view.
    private static string? ReadMeRegValue(string valueName)
    {
        try
        {
            // An explicit Registry32 view finds the key even though the panel process itself is
            // 64-bit.
            using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Mail Enable\Mail Enable");
            var value = key?.GetValue(valueName) as string;
            // Blank values count as absent. The trailing backslash is trimmed so Path.Combine and
            // the script's Join-Path get a consistent root.
            return string.IsNullOrWhiteSpace(value) ? null : value.TrimEnd('\\');
        }
        catch { return null; }
    }

    // ---- Disk usage ----------------------------------------------------------

    public long GetMailboxSizeBytes(string domain, string localPart)
    {
        var path = Path.Combine(MeRoot, "Postoffices", domain, "MAILROOT", localPart);
        if (!Directory.Exists(path)) return 0;
        long total = 0;
        // Each file is added separately, so a file that vanishes or is locked mid-scan adds
        // nothing and the scan continues. The result is a best-effort byte total, and 0 if the
        // folder is missing.
        try { foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)) { try { total += new FileInfo(f).Length; } catch { } } }
        catch { }
        return total;
    }

    /// <summary>
    /// The SysWOW64 host is 32-bit, which the 32-bit MailEnable COM objects need.
    /// </summary>
    private static string Ps32Path => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        "SysWOW64", "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// The System32 host is the 64-bit one that loads the provision snap-in.
    /// </summary>
    private static string Ps64Path => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        "System32", "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// Only the 32-bit host is checked. The DKIM calls check the 64-bit host on their own.
    /// </summary>
    public bool IsAvailable() => File.Exists(Ps32Path);

    // ---- Per-mailbox redirection --------------------------------------------
    // In MailEnable, per-mailbox redirection lives ON THE MAILBOX itself
    // (MEAOPO.Mailbox.RedirectStatus / .RedirectAddress), NOT on address maps.
    //
    // RedirectStatus as written here: 0 = no redirect, 1 = redirect only,
    // 2 = redirect AND keep a local copy. Setting or clearing it removes the
    // mailbox record and re-adds it with the same status and limit.

    /// <summary>True if the named account in this post office is an actual mailbox (not a redirect).</summary>
    public async Task<bool> IsMailboxAsync(string domain, string localPart)
    {
        try
        {
            var lines = await RunAsync(ScriptIsMailbox, new Dictionary<string, string>
            {
                ["ME_PO"] = domain, ["ME_MBX"] = localPart
            });
            // Only an exact "YES" line counts. "NO", an ERR line, a timeout or a failed host all
            // give false.
            return lines.Any(l => l.Trim() == "YES");
        }
        catch { return false; }
    }

    /// <summary>Redirect a mailbox's mail to destination; keepCopy also delivers locally.</summary>
    public async Task SetMailboxRedirectionAsync(string domain, string localPart, string destination, bool keepCopy)
    {
        await RunAsync(ScriptSetRedirect, new Dictionary<string, string>
        {
            ["ME_PO"] = domain, ["ME_MBX"] = localPart, ["ME_DST"] = destination,
            ["ME_KEEP"] = keepCopy ? "1" : "0"
        });
        // Redirect changes take effect through the debounced connector restart, not right away.
        await ScheduleConnectorReloadAsync($"mailbox redirect set {localPart}@{domain}->{destination}");
    }

    /// <summary>Turn a redirect off; mail gets delivered to the mailbox again.</summary>
    public async Task ClearMailboxRedirectionAsync(string domain, string localPart)
    {
        await RunAsync(ScriptClearRedirect, new Dictionary<string, string>
        {
            ["ME_PO"] = domain, ["ME_MBX"] = localPart
        });
        await ScheduleConnectorReloadAsync($"mailbox redirect clear {localPart}@{domain}");
    }

    /// <summary>
    /// Make sure {localPart}@{domain} has its local-delivery address map
    /// ([SMTP:addr] -> [SF:po/mailbox]); a different entry for the same source is replaced.
    /// </summary>
    public async Task EnsureLocalAddressMapAsync(string domain, string localPart)
    {
        // The address is built from local part and post office as [SMTP:mbx@po]. A map that
        // already points to [SF:po/mbx] is left as is.
        await RunAsync(ScriptEnsureLocalMap, new Dictionary<string, string>
        {
            ["ME_PO"] = domain, ["ME_MBX"] = localPart
        });
    }

    /// <summary>List redirections for a post office as (localpart, destination, keepCopy).</summary>
    public async Task<List<(string LocalPart, string Destination, bool KeepCopy)>> ListRedirectionsAsync(string domain)
    {
        var result = new List<(string, string, bool)>();
        var lines = await RunAsync(ScriptListRedirects, new Dictionary<string, string> { ["ME_PO"] = domain });
        foreach (var line in lines)
        {
            if (!line.StartsWith("RED:", StringComparison.Ordinal)) continue;
            var parts = line[4..].Split('|');
            if (parts.Length >= 3)
                result.Add((parts[0].Trim(), parts[1].Trim(), parts[2].Trim() == "1"));
        }
        return result;
    }

    /// <summary>
    /// Ensure a post office exists in MailEnable (creates it if missing).
    /// Also associates the SMTP domain so delivery routes correctly.
    /// </summary>
    public async Task EnsurePostOfficeAsync(string domain)
    {
        // If the post office already exists, it is left unchanged and only the domain association
        // is attempted.
        await RunAsync(ScriptEnsurePo, new Dictionary<string, string>
        {
            ["ME_PO"] = domain, ["ME_DOMAIN"] = domain
        });
    }

    public async Task CreateMailboxAsync(string domain, string localPart, string email, string password, long quotaKb)
    {
        await RunAsync(ScriptCreate, new Dictionary<string, string>
        {
            ["ME_PO"]     = domain,
            ["ME_MBX"]    = localPart.ToLowerInvariant(),
            ["ME_EMAIL"]  = email,
            ["ME_DOMAIN"] = domain,   // used to ensure PO exists via COM
            ["ME_PWD"]    = password,
            ["ME_QUOTA"]  = quotaKb.ToString()
        });
        await ScheduleConnectorReloadAsync("mailbox create " + email);
    }

    /// <summary>
    /// Remove and re-create the MEAOAU login for this email with a new password,
    /// and update the matching Auth.tab row as well.
    /// Does NOT touch the mailbox or its message files.
    /// </summary>
    public async Task<List<string>> ResetLoginPasswordAsync(string domain, string email, string newPassword)
    {
        // The script's progress lines (COM_*, AUTHTAB_*) are returned to the caller as they were
        // written.
        var lines = await RunAsync(ScriptResetPassword, new Dictionary<string, string>
        {
            ["ME_PO"]    = domain,
            ["ME_EMAIL"] = email,
            ["ME_PWD"]   = newPassword,
            ["ME_ROOT"]  = MeRoot
        });
        return lines;
    }

    /// <summary>
    /// Unlike create, delete schedules no connector reload.
    /// </summary>
    public Task DeleteMailboxAsync(string domain, string localPart, string email)
    {
        return RunAsync(ScriptDelete, new Dictionary<string, string>
        {
            ["ME_PO"]    = domain,
            ["ME_MBX"]   = localPart.ToLowerInvariant(),
            ["ME_EMAIL"] = email
        });
    }

    /// <summary>
    /// Update mailbox quota and active/inactive status without deleting the mailbox.
    /// The mailbox record is updated in place; only if SetMailbox throws is the record
    /// removed and re-added. The login is re-created separately with its existing
    /// password so the user's password is preserved.
    /// </summary>
    public Task UpdateMailboxAsync(string domain, string localPart, string email, long quotaKb, bool active)
    {
        // The login is re-created with the password read back from the existing login. If no login
        // exists, only the mailbox record is updated.
        return RunAsync(ScriptUpdate, new Dictionary<string, string>
        {
            ["ME_PO"]     = domain,
            ["ME_MBX"]    = localPart.ToLowerInvariant(),
            ["ME_EMAIL"]  = email,
            ["ME_QUOTA"]  = quotaKb.ToString(),
            ["ME_STATUS"] = active ? "1" : "0"
        });
    }

    public async Task<List<string>> ListMailboxesAsync(string domain)
    {
        var lines = await RunAsync(ScriptList, new Dictionary<string, string> { ["ME_PO"] = domain });
        // The script already skips postmaster in either of the two casings shown, so the panel
        // never lists it.
        return lines
            .Where(l => l.StartsWith("MBX:", StringComparison.Ordinal))
            .Select(l => l[4..].Trim())
            .Where(s => s.Length > 0)
            .ToList();
    }

    public async Task DeletePostOfficeAsync(string domain)
    {
        await RunAsync(ScriptDeletePo, new Dictionary<string, string>
        {
            ["ME_PO"]     = domain,
            ["ME_DOMAIN"] = domain
        });
    }

    /// <summary>
    /// Create a forwarder: mail arriving at <paramref name="source"/> is relayed to
    /// <paramref name="destination"/>. Stored as an address map on the post office;
    /// an existing map for the same source is replaced.
    /// </summary>
    public async Task AddForwarderAsync(string domain, string source, string destination)
    {
        await RunAsync(ScriptFwdAdd, new Dictionary<string, string>
        {
            ["ME_PO"]  = domain,
            ["ME_SRC"] = source,
            ["ME_DST"] = destination
        });
        await ScheduleConnectorReloadAsync($"forwarder add {source}→{destination}");
    }

    /// <summary>Remove a forwarder (address map entry) from a post office.</summary>
    public async Task RemoveForwarderAsync(string domain, string source)
    {
        await RunAsync(ScriptFwdRemove, new Dictionary<string, string>
        {
            ["ME_PO"]  = domain,
            ["ME_SRC"] = source
        });
        await ScheduleConnectorReloadAsync($"forwarder remove {source}");
    }

    /// <summary>
    /// List forwarders configured on a post office, returned as (source, destination)
    /// pairs with the [SMTP:] brackets stripped.
    /// Only maps whose destination is an [SMTP:] address count; local-delivery maps,
    /// wildcard sources and empty entries are skipped.
    /// </summary>
    public async Task<List<(string Source, string Destination)>> ListForwardersAsync(string domain)
    {
        var lines = await RunAsync(ScriptFwdList, new Dictionary<string, string> { ["ME_PO"] = domain });
        var result = new List<(string Source, string Destination)>();
        foreach (var line in lines)
        {
            if (!line.StartsWith("FWD:", StringComparison.Ordinal)) continue;
            // The split is limited to two parts, so a '|' inside the destination stays in the
            // destination.
            var parts = line[4..].Split('|', 2);
            if (parts.Length != 2) continue;
            var src = parts[0].Trim();
            var dst = parts[1].Trim();
            // Destinations like [SF:po/mbx] are the mailbox's own local-delivery map and are not
            // listed as forwarders.
            if (!dst.StartsWith("[SMTP:", StringComparison.OrdinalIgnoreCase)) continue; // user-defined forwarders only
            var srcBare = Unwrap(src);
            var dstBare = Unwrap(dst);
            // Catch-all sources containing '*' are not shown. RemoveForwarderAsync works only on
            // exact [SMTP:source] entries.
            if (srcBare.Contains('*')) continue;
            if (srcBare.Length > 0 && dstBare.Length > 0) result.Add((srcBare, dstBare));
        }
        return result;
    }

    private static string Unwrap(string addr)
    {
        // [SMTP:a@b] => a@b ; anything else only loses its surrounding brackets.
        var trimmed = addr.Trim();
        if (trimmed.StartsWith("[SMTP:", StringComparison.OrdinalIgnoreCase) && trimmed.EndsWith("]"))
            return trimmed[6..^1].Trim();
        return trimmed.Trim('[', ']');
    }

    // ---- Script invocation ---------------------------------------------------
    //
    // All mailbox-level operations are done via MailEnable COM API (MEAOPO.Mailbox).
    // This keeps MEMTAS's in-memory cache in sync so IMAPS/POP3 can authenticate new
    // logins immediately without a service restart or DLL re-registration.

    private const string ScriptCreate = @"
$ErrorActionPreference='Stop'
try {
  $po=$env:ME_PO; $mbx=$env:ME_MBX; $email=$env:ME_EMAIL
  $dom=$env:ME_DOMAIN; $pwd=$env:ME_PWD; $quota=[int]$env:ME_QUOTA
  # Ensure PO exists (Account MUST be set or AddMailbox hangs)
  $p=New-Object -ComObject 'MEAOPO.Postoffice'; $p.Name=$po
  if(-not $p.GetPostoffice()){
    $p2=New-Object -ComObject 'MEAOPO.Postoffice'; $p2.Name=$po; $p2.Account=$po; $p2.Status=1
    $p2.AddPostoffice() | Out-Null
  }
  # Associate the SMTP domain with the post office (idempotent, best effort)
  try { $d=New-Object -ComObject 'MEAOSM.Domain'; $d.AccountName=$po; $d.DomainName=$dom; $d.Status=1; $d.AddDomain() | Out-Null } catch {}
  # Create mailbox (idempotent — check if exists first)
  $m=New-Object -ComObject 'MEAOPO.Mailbox'; $m.Postoffice=$po; $m.Mailbox=$mbx
  if(-not $m.GetMailbox()){ $m.Postoffice=$po; $m.Mailbox=$mbx; $m.Status=1; $m.Limit=$quota; $m.AddMailbox() | Out-Null }
  # Create the mailbox's own SMTP address (address map [SMTP:email]->[SF:po/mbx]). This is what
  # gives the mailbox an email address — without it inbound mail can't resolve to the mailbox and
  # MailEnable webmail's 'From' list is empty. Idempotent (skip if it already exists).
  try {
    $am=New-Object -ComObject 'MEAOAM.AddressMap'; $am.Account=$po; $am.SourceAddress=""[SMTP:$email]""
    if(-not $am.GetAddressMap()){
      $am2=New-Object -ComObject 'MEAOAM.AddressMap'; $am2.Account=$po; $am2.SourceAddress=""[SMTP:$email]""; $am2.DestinationAddress=""[SF:$po/$mbx]""; $am2.Scope=0; $am2.Status=1; $am2.AddAddressMap() | Out-Null
    }
  } catch {}
  # Login: credential is full email address, account is the PO (domain name)
  $l=New-Object -ComObject 'MEAOAU.Login'; $l.Account=$po; $l.UserName=$email; $l.Password=$pwd; $l.Rights='USER'; $l.Status=1
  $g=New-Object -ComObject 'MEAOAU.Login'; $g.Account=$po; $g.UserName=$email
  try { if($g.GetLogin()){ $g.RemoveLogin() | Out-Null } } catch {}
  $l.AddLogin() | Out-Null
  Write-Output 'OK'; exit 0
} catch { Write-Output (""ERR: "" + $_.Exception.Message); exit 1 }
";

    private const string ScriptList = @"
$ErrorActionPreference='Stop'
try {
  $po=$env:ME_PO
  $m=New-Object -ComObject 'MEAOPO.Mailbox'; $m.Postoffice=$po
  if($m.FindFirstMailbox()) {
    do {
      $name=$m.Mailbox
      if($name -and $name -ne 'postmaster' -and $name -ne 'Postmaster') {
        Write-Output (""MBX:"" + $name)
      }
    } while($m.FindNextMailbox())
  }
  exit 0
} catch { Write-Output (""ERR: "" + $_.Exception.Message); exit 1 }
";

    private const string ScriptDelete = @"
$ErrorActionPreference='Stop'
try {
  $po=$env:ME_PO; $mbx=$env:ME_MBX; $email=$env:ME_EMAIL
  # Remove mailbox
  $m=New-Object -ComObject 'MEAOPO.Mailbox'; $m.Postoffice=$po; $m.Mailbox=$mbx
  try { if($m.GetMailbox()){ $m.RemoveMailbox() | Out-Null } } catch {}
  # Remove the mailbox's own SMTP address map (avoid orphaned address)
  try { $am=New-Object -ComObject 'MEAOAM.AddressMap'; $am.Account=$po; $am.SourceAddress=""[SMTP:$email]""; if($am.GetAddressMap()){ $am.RemoveAddressMap() | Out-Null } } catch {}
  # Remove login
  try { $l=New-Object -ComObject 'MEAOAU.Login'; $l.Account=$po; $l.UserName=$email; if($l.GetLogin()){ $l.RemoveLogin() | Out-Null } } catch {}
  Write-Output 'OK'; exit 0
} catch { Write-Output (""ERR: "" + $_.Exception.Message); exit 1 }
";

    private const string ScriptUpdate = @"
$ErrorActionPreference='Stop'
try {
  $po=$env:ME_PO; $mbx=$env:ME_MBX; $email=$env:ME_EMAIL
  $quota=[int]$env:ME_QUOTA; $status=[int]$env:ME_STATUS
  # Update login status (remove + re-add login only — never touch mailbox files)
  $l=New-Object -ComObject 'MEAOAU.Login'; $l.Account=$po; $l.UserName=$email
  if($l.GetLogin()){
    $pwd=$l.Password
    $l.RemoveLogin() | Out-Null
    $l2=New-Object -ComObject 'MEAOAU.Login'; $l2.Account=$po; $l2.UserName=$email
    $l2.Password=$pwd; $l2.Rights='USER'; $l2.Status=$status; $l2.AddLogin() | Out-Null
  }
  # Update mailbox quota/status without removing it (preserves mail store on disk)
  $m=New-Object -ComObject 'MEAOPO.Mailbox'; $m.Postoffice=$po; $m.Mailbox=$mbx
  if($m.GetMailbox()){
    $m.Status=$status; $m.Limit=$quota
    try { $m.SetMailbox() | Out-Null } catch {
      # SetMailbox not available in all ME editions — fall back to remove+re-add
      # but only update the record; the actual mail files in Postoffices\ are untouched
      $m.RemoveMailbox() | Out-Null
      $m2=New-Object -ComObject 'MEAOPO.Mailbox'; $m2.Postoffice=$po; $m2.Mailbox=$mbx
      $m2.Status=$status; $m2.Limit=$quota; $m2.AddMailbox() | Out-Null
    }
  }
  Write-Output 'OK'; exit 0
} catch { Write-Output (""ERR: "" + $_.Exception.Message); exit 1 }
";

    private const string ScriptResetPassword = @"
$ErrorActionPreference='Stop'
try {
  $po=$env:ME_PO; $email=$env:ME_EMAIL; $pwd=$env:ME_PWD; $meRoot=$env:ME_ROOT

  # 1. Update via COM (updates MEMTAS in-memory store + writes Auth.tab)
  $found=$false
  $l=New-Object -ComObject 'MEAOAU.Login'; $l.Account=$po; $l.UserName=$email
  try {
    if($l.GetLogin()){
      $found=$true
      Write-Output ('COM_FOUND: ' + $email)
      $l.RemoveLogin() | Out-Null
      Write-Output 'COM_REMOVED'
    } else { Write-Output ('COM_NOT_FOUND: ' + $email) }
  } catch { Write-Output ('COM_GET_ERR: ' + $_.Exception.Message) }
  $l2=New-Object -ComObject 'MEAOAU.Login'; $l2.Account=$po; $l2.UserName=$email
  $l2.Password=$pwd; $l2.Rights='USER'; $l2.Status=1
  try { $l2.AddLogin() | Out-Null; Write-Output 'COM_ADDED' } catch { Write-Output ('COM_ADD_ERR: ' + $_.Exception.Message) }

  # 2. Also write directly to Auth.tab (belt-and-suspenders for IMAP/POP3 daemons)
  $authTab=Join-Path $meRoot 'Config\Auth.tab'
  if(Test-Path $authTab){
    $lines=Get-Content $authTab -Raw
    $updated=$false
    $newLines=($lines -split ""`r?`n"") | ForEach-Object {
      if($_ -match ""^$([regex]::Escape($email))`t""){
        $f=$_ -split ""`t""
        if($f.Count -ge 3){ $f[2]=$pwd; $updated=$true; ($f -join ""`t"") }
        else { $_ }
      } else { $_ }
    }
    if($updated){
      $newLines | Where-Object { $_ -ne $null } | Set-Content $authTab
      Write-Output 'AUTHTAB_UPDATED'
    } elseif(-not $found) {
      # Login was not in COM store AND not in Auth.tab - add a fresh entry
      Add-Content $authTab (""`r`n$email`t1`t$pwd`t$po`tUSER`t"")
      Write-Output 'AUTHTAB_ADDED'
    } else { Write-Output 'AUTHTAB_NOT_FOUND' }
  } else { Write-Output 'AUTHTAB_MISSING' }

  Write-Output 'OK'; exit 0
} catch { Write-Output (""ERR: "" + $_.Exception.Message); exit 1 }
";

    private const string ScriptFwdAdd = @"
$ErrorActionPreference='Stop'
try {
  $po=$env:ME_PO; $src=$env:ME_SRC; $dst=$env:ME_DST
  try { $g=New-Object -ComObject 'MEAOAM.AddressMap'; $g.Account=$po; $g.SourceAddress=""[SMTP:$src]""; if($g.GetAddressMap()){ $g.RemoveAddressMap() | Out-Null } } catch {}
  $a=New-Object -ComObject 'MEAOAM.AddressMap'; $a.Account=$po; $a.SourceAddress=""[SMTP:$src]""; $a.DestinationAddress=""[SMTP:$dst]""; $a.Scope=0; $a.Status=1; $a.AddAddressMap() | Out-Null
  Write-Output 'OK'; exit 0
} catch { Write-Output (""ERR: "" + $_.Exception.Message); exit 1 }
";

    private const string ScriptFwdRemove = @"
$ErrorActionPreference='Stop'
try {
  $po=$env:ME_PO; $src=$env:ME_SRC
  $a=New-Object -ComObject 'MEAOAM.AddressMap'; $a.Account=$po; $a.SourceAddress=""[SMTP:$src]""
  try { if($a.GetAddressMap()){ $a.RemoveAddressMap() | Out-Null } } catch {}
  Write-Output 'OK'; exit 0
} catch { Write-Output (""ERR: "" + $_.Exception.Message); exit 1 }
";

    private const string ScriptFwdList = @"
$ErrorActionPreference='Stop'
try {
  $po=$env:ME_PO
  $e=New-Object -ComObject 'MEAOAM.AddressMap'; $e.Account=$po
  if($e.FindFirstAddressMap()){ do { Write-Output (""FWD:"" + $e.SourceAddress + ""|"" + $e.DestinationAddress) } while($e.FindNextAddressMap()) }
  exit 0
} catch { Write-Output (""ERR: "" + $_.Exception.Message); exit 1 }
";

    private const string ScriptIsMailbox = @"
$ErrorActionPreference='Stop'
try {
  $m=New-Object -ComObject 'MEAOPO.Mailbox'; $m.Postoffice=$env:ME_PO; $m.Mailbox=$env:ME_MBX
  if($m.GetMailbox()){ Write-Output 'YES' } else { Write-Output 'NO' }
  exit 0
} catch { Write-Output (""ERR: "" + $_.Exception.Message); exit 1 }
";

    private const string ScriptSetRedirect = @"
$ErrorActionPreference='Stop'
try {
  $po=$env:ME_PO; $mbx=$env:ME_MBX; $dst=$env:ME_DST; $keep=[int]$env:ME_KEEP
  $m=New-Object -ComObject 'MEAOPO.Mailbox'; $m.Postoffice=$po; $m.Mailbox=$mbx
  if(-not $m.GetMailbox()){ Write-Output 'ERR: mailbox not found'; exit 1 }
  $status=$m.Status; $limit=$m.Limit
  $m.RemoveMailbox() | Out-Null
  $m2=New-Object -ComObject 'MEAOPO.Mailbox'; $m2.Postoffice=$po; $m2.Mailbox=$mbx
  $m2.Status=$status; $m2.Limit=$limit
  $rs=1; if($keep -eq 1){ $rs=2 }
  $m2.RedirectStatus=$rs; $m2.RedirectAddress=$dst
  $m2.AddMailbox() | Out-Null
  Write-Output 'OK'; exit 0
} catch { Write-Output (""ERR: "" + $_.Exception.Message); exit 1 }
";

    private const string ScriptClearRedirect = @"
$ErrorActionPreference='Stop'
try {
  $po=$env:ME_PO; $mbx=$env:ME_MBX
  $m=New-Object -ComObject 'MEAOPO.Mailbox'; $m.Postoffice=$po; $m.Mailbox=$mbx
  if(-not $m.GetMailbox()){ Write-Output 'OK'; exit 0 }
  $status=$m.Status; $limit=$m.Limit
  $m.RemoveMailbox() | Out-Null
  $m2=New-Object -ComObject 'MEAOPO.Mailbox'; $m2.Postoffice=$po; $m2.Mailbox=$mbx
  $m2.Status=$status; $m2.Limit=$limit
  $m2.RedirectStatus=0; $m2.RedirectAddress=''
  $m2.AddMailbox() | Out-Null
  Write-Output 'OK'; exit 0
} catch { Write-Output (""ERR: "" + $_.Exception.Message); exit 1 }
";

    private const string ScriptListRedirects = @"
$ErrorActionPreference='Stop'
try {
  $po=$env:ME_PO
  $names=@()
  $e=New-Object -ComObject 'MEAOPO.Mailbox'; $e.Postoffice=$po
  if($e.FindFirstMailbox()){ do { $names += $e.Mailbox } while($e.FindNextMailbox()) }
  foreach($n in $names){
    $m=New-Object -ComObject 'MEAOPO.Mailbox'; $m.Postoffice=$po; $m.Mailbox=$n
    if($m.GetMailbox() -and [int]$m.RedirectStatus -gt 0){
      $addr=$m.RedirectAddress -replace '^\[SMTP:','' -replace '\]$',''
      $keep=0; if([int]$m.RedirectStatus -ge 2){ $keep=1 }
      Write-Output (""RED:"" + $n + ""|"" + $addr + ""|"" + $keep)
    }
  }
  exit 0
} catch { Write-Output (""ERR: "" + $_.Exception.Message); exit 1 }
";

    private const string ScriptEnsureLocalMap = @"
$ErrorActionPreference='Stop'
try {
  $po=$env:ME_PO; $mbx=$env:ME_MBX
  $addr=""[SMTP:$mbx@$po]""
  $sf=""[SF:$po/$mbx]""
  # Remove any existing entry for this source (may be stale SMTP->SMTP or missing)
  try { $r=New-Object -ComObject 'MEAOAM.AddressMap'; $r.Account=$po; $r.SourceAddress=$addr; if($r.GetAddressMap()){ if($r.DestinationAddress -eq $sf){ Write-Output 'EXISTS'; exit 0 }; $r.RemoveAddressMap() | Out-Null } } catch {}
  # Add the correct [SF:] local delivery entry
  $a=New-Object -ComObject 'MEAOAM.AddressMap'
  $a.Account=$po; $a.SourceAddress=$addr; $a.DestinationAddress=$sf; $a.Scope=0; $a.Status=1
  $a.AddAddressMap() | Out-Null
  Write-Output 'ADDED'
  exit 0
} catch { Write-Output (""ERR: "" + $_.Exception.Message); exit 1 }
";

    private const string ScriptEnsurePo = @"
$ErrorActionPreference='Stop'
try {
  $po=$env:ME_PO; $dom=$env:ME_DOMAIN
  # Check if PO exists
  $p=New-Object -ComObject 'MEAOPO.Postoffice'; $p.Name=$po
  if(-not $p.GetPostoffice()){
    # Create PO — Account MUST be set or AddMailbox will hang
    $p2=New-Object -ComObject 'MEAOPO.Postoffice'; $p2.Name=$po; $p2.Account=$po; $p2.Status=1
    $p2.AddPostoffice() | Out-Null
    Write-Output 'PO_CREATED'
  } else { Write-Output 'PO_EXISTS' }
  # Associate SMTP domain (idempotent)
  try { $d=New-Object -ComObject 'MEAOSM.Domain'; $d.AccountName=$po; $d.DomainName=$dom; $d.Status=1; $d.AddDomain() | Out-Null } catch {}
  Write-Output 'OK'; exit 0
} catch { Write-Output (""ERR: "" + $_.Exception.Message); exit 1 }
";

    private const string ScriptDeletePo = @"
$ErrorActionPreference='Stop'
try {
  $po=$env:ME_PO; $dom=$env:ME_DOMAIN
  # Remove SMTP domain association first
  try { $d=New-Object -ComObject 'MEAOSM.Domain'; $d.AccountName=$po; $d.DomainName=$dom; if($d.GetDomain()){ $d.RemoveDomain() | Out-Null; Write-Output 'DOMAIN_REMOVED' } } catch {}
  # Remove all mailboxes in the PO
  try {
    $m=New-Object -ComObject 'MEAOPO.Mailbox'; $m.Postoffice=$po
    if($m.FindFirstMailbox()){
      $names=@()
      do { $names+=$m.Mailbox } while($m.FindNextMailbox())
      foreach($n in $names){
        $md=New-Object -ComObject 'MEAOPO.Mailbox'; $md.Postoffice=$po; $md.Mailbox=$n
        try { if($md.GetMailbox()){ $md.RemoveMailbox() | Out-Null } } catch {}
      }
      Write-Output ('MAILBOXES_REMOVED:'+$names.Count)
    }
  } catch {}
  # Remove all logins for this PO
  try {
    $l=New-Object -ComObject 'MEAOAU.Login'; $l.Account=$po
    if($l.FindFirstLogin()){
      $logins=@()
      do { $logins+=$l.UserName } while($l.FindNextLogin())
      foreach($u in $logins){
        $ld=New-Object -ComObject 'MEAOAU.Login'; $ld.Account=$po; $ld.UserName=$u
        try { if($ld.GetLogin()){ $ld.RemoveLogin() | Out-Null } } catch {}
      }
      Write-Output ('LOGINS_REMOVED:'+$logins.Count)
    }
  } catch {}
  # Remove the post office itself
  try {
    $p=New-Object -ComObject 'MEAOPO.Postoffice'; $p.Name=$po
    if($p.GetPostoffice()){ $p.RemovePostoffice() | Out-Null; Write-Output 'PO_REMOVED' }
    else { Write-Output 'PO_NOT_FOUND' }
  } catch { Write-Output ('PO_REMOVE_ERR:'+$_.Exception.Message) }
  Write-Output 'OK'; exit 0
} catch { Write-Output (""ERR: "" + $_.Exception.Message); exit 1 }
";

    // ---- Run helpers ---------------------------------------------------------

    // 32-bit PowerShell host (the MailEnable COM objects are 32-bit), resolved from
    // %SystemRoot%. Inputs travel as environment variables, never spliced into the script.
    private async Task<List<string>> RunAsync(string script, Dictionary<string, string> env)
    {
        if (!IsAvailable())
            throw new InvalidOperationException("32-bit PowerShell host not found at " + Ps32Path +
                "; cannot reach MailEnable COM API.");

        // Each call writes its own temp script with a random GUID name, so parallel calls never
        // share or overwrite a file; the finally block always deletes it, even on timeout or
        // failure.
        var scriptPath = Path.Combine(Path.GetTempPath(), $"vp-me-{Guid.NewGuid():N}.ps1");
        // UTF-8 without a byte order mark, so the first line PowerShell reads is the script itself
        // and not a stray BOM character.
        await File.WriteAllTextAsync(scriptPath, script, new System.Text.UTF8Encoding(false));
        try
        {
            var psi = new ProcessStartInfo(Ps32Path)
            {
                UseShellExecute        = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true
            };
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-NonInteractive");
            psi.ArgumentList.Add("-ExecutionPolicy");
            psi.ArgumentList.Add("Bypass");
            psi.ArgumentList.Add("-File");
            psi.ArgumentList.Add(scriptPath);
            // Inputs reach the script only as environment variables of the child process, so a
            // quote or semicolon in a domain, address or password is read as data and never parsed
            // as script.
            foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;

            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start 32-bit PowerShell.");

            // Both pipes are drained before waiting. If the child fills an unread stdout or stderr
            // buffer it blocks, and WaitForExit would then run into the 60-second timeout.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();

            // A hung COM call is cut off after 60 seconds. The whole process tree is killed so no
            // 32-bit host is left holding the MailEnable objects.
            if (!proc.WaitForExit(60_000))
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                throw new TimeoutException("MailEnable COM operation timed out after 60s.");
            }

            string stdout = await stdoutTask;
            string stderr = await stderrTask;
            // Windows PowerShell ends lines with CRLF. Splitting on LF and trimming CR gives clean
            // lines, so exact matches such as "YES" and prefix checks such as "ERR:" work.
            var lines = stdout.Split('\n').Select(l => l.TrimEnd('\r')).ToList();

            if (!string.IsNullOrWhiteSpace(stderr))
                await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
                    $"MailEnable COM bridge stderr: {stderr.Trim()}");

            // A script can write ERR: and still exit 0, or exit non-zero with no ERR: line. Either
            // case counts as failure here.
            if (proc.ExitCode != 0 || lines.Any(l => l.StartsWith("ERR:", StringComparison.Ordinal)))
            {
                var errLine = lines.FirstOrDefault(l => l.StartsWith("ERR:", StringComparison.Ordinal)) ?? "";
                // The detail is chosen in order: the first ERR: line, then stderr, then the bare
                // exit code. For example, a script that only exits 1 gives "exit code 1".
                var detail = string.IsNullOrWhiteSpace(errLine)
                    ? (string.IsNullOrWhiteSpace(stderr) ? $"exit code {proc.ExitCode}" : stderr.Trim())
                    : errLine;
                await _eventLog.LogAsync(EventSource.Email, EventType.Error,
                    $"MailEnable COM op failed. Detail: {detail} | stdout: {stdout.Replace('\n', ' ').Trim()}");
                throw new InvalidOperationException(
                    $"MailEnable COM op failed: {detail}");
            }

            return lines;
        }
        finally
        {
            try { File.Delete(scriptPath); } catch { }
        }
    }

    // 64-bit PowerShell host for the MailEnable provision snap-in. Only an ERR: line
    // counts as failure here; stderr output is logged but not fatal.
    private async Task<List<string>> RunProvisionAsync(string script, Dictionary<string, string> env)
    {
        if (!File.Exists(Ps64Path))
            throw new InvalidOperationException("64-bit PowerShell host not found at " + Ps64Path +
                "; cannot reach the MailEnable provision snap-in.");

        var scriptPath = Path.Combine(Path.GetTempPath(), $"vp-medkim-{Guid.NewGuid():N}.ps1");
        await File.WriteAllTextAsync(scriptPath, script, new System.Text.UTF8Encoding(false));
        try
        {
            var psi = new ProcessStartInfo(Ps64Path)
            {
                UseShellExecute        = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true
            };
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-NonInteractive");
            psi.ArgumentList.Add("-ExecutionPolicy");
            psi.ArgumentList.Add("Bypass");
            psi.ArgumentList.Add("-File");
            psi.ArgumentList.Add(scriptPath);
            foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;

            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start 64-bit PowerShell.");

            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();

            // The timeout is the same 60 seconds as the 32-bit runner. Output pipes are already
            // being read, so a chatty snap-in cannot stall the wait.
            if (!proc.WaitForExit(60_000))
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                throw new TimeoutException("MailEnable provision operation timed out after 60s.");
            }

            string stdout = await stdoutTask;
            string stderr = await stderrTask;
            var lines = stdout.Split('\n').Select(l => l.TrimEnd('\r')).ToList();

            if (!string.IsNullOrWhiteSpace(stderr))
                await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
                    $"MailEnable provision stderr (non-fatal): {stderr.Replace('\n', ' ').Trim()}");

            // Unlike RunAsync, the exit code is ignored. The DKIM scripts have no explicit exit
            // and report failure only through an ERR: line.
            var errLine = lines.FirstOrDefault(l => l.StartsWith("ERR:", StringComparison.Ordinal));
            if (errLine is not null)
            {
                await _eventLog.LogAsync(EventSource.Email, EventType.Error,
                    $"MailEnable provision op failed: {errLine}");
                throw new InvalidOperationException($"MailEnable provision op failed: {errLine}");
            }

            return lines;
        }
        finally
        {
            try { File.Delete(scriptPath); } catch { }
        }
    }

    // ---- Connector reload ----------------------------------------------------
    //
    // Config changes are picked up by restarting the connector services. Calls are
    // debounced: each one restarts the timer, so a burst of edits causes one restart.
    private static System.Threading.Timer? _reloadTimer;
    private static readonly object _reloadLock = new();
    private const int ReloadDebounceMs = 4000;
    private static readonly string[] ReloadServices = { "MESMTPCS", "MEMTAS", "MEPOCS" };

    public async Task ScheduleConnectorReloadAsync(string reason)
    {
        // Disposing the pending timer and creating a new one under the lock makes each call push
        // the restart 4 seconds past the latest change. For example, edits at t=0s, 1s and 3s
        // cause one restart at about t=7s.
        lock (_reloadLock)
        {
            _reloadTimer?.Dispose();
            // The period is Timeout.Infinite, so the timer fires once; the next change creates a
            // fresh timer.
            _reloadTimer = new System.Threading.Timer(_ => RunConnectorReload(), null, ReloadDebounceMs, Timeout.Infinite);
        }
        await _eventLog.LogAsync(EventSource.Email, EventType.Info,
            $"MailEnable connector reload scheduled ({reason}).");
    }

    /// <summary>
    /// The services restart one at a time in ReloadServices order (SMTP connector, MTA, post office
    /// connector). A failure on one is swallowed so the rest still restart. This runs on a timer
    /// thread with no caller to report to.
    /// </summary>
    private static void RunConnectorReload()
    {
        foreach (var svcName in ReloadServices)
        {
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(svcName);
                var timeout = TimeSpan.FromSeconds(30);
                // A stopped service goes straight to Start. Calling Stop on it would throw and
                // skip the restart.
                if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
                }
                sc.Start();
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, timeout);
            }
            catch { }
        }
    }

    // ---- Services ------------------------------------------------------------
    //
    // MailEnable services the panel reports on and may control:
    //   MEMTAS   = Mail Transfer Agent
    //   MESMTPCS = SMTP Connector
    //   MEIMAPS  = IMAP Service
    //   MEPOPS   = POP Service
    //   MEPOCS   = Postoffice Connector
    //   MELCS    = List Connector
    private static readonly (string Name, string FriendlyDescription)[] KnownServices =
    {
        ("MEMTAS",    "Mail Transfer Agent"),
        ("MESMTPCS",  "SMTP Connector"),
        ("MEIMAPS",   "IMAP Service"),
        ("MEPOPS",    "POP Service"),
        ("MEPOCS",    "Postoffice Connector"),
        ("MELCS",     "List Connector")
    };

    /// <summary>
    /// Snapshot of the MailEnable service stack this panel depends on, in the same
    /// fixed order on every call so the UI can render it as a stable health board.
    /// Installed=false (with Status="Not installed") rather than throwing when a
    /// service is absent — a fresh/partial MailEnable install is a normal state
    /// the panel must reflect, not an exception to surface.
    /// </summary>
    public List<MailServiceInfo> GetServices()
    {
        var result = new List<MailServiceInfo>();
        foreach (var (svcName, friendly) in KnownServices)
        {
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(svcName);
                // Building a ServiceController does not check the name; reading Status does, and
                // throws for an absent service, which the catch turns into "Not installed".
                result.Add(new MailServiceInfo(svcName, friendly, sc.Status.ToString(), true));
            }
            catch
            {
                result.Add(new MailServiceInfo(svcName, friendly, "Not installed", false));
            }
        }
        return result;
    }

    /// <summary>
    /// Start / Stop / Restart a MailEnable service (one of KnownServices).
    /// serviceName is checked against the known set first so an arbitrary string can
    /// never be passed through to ServiceController — there is no "control any
    /// service on the box" path in this method.
    /// </summary>
    public async Task ControlServiceAsync(string serviceName, string action)
    {
        // The name must be one of the six KnownServices before any ServiceController is built. The
        // comparison ignores case.
        if (!KnownServices.Any(k => k.Item1.Equals(serviceName, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"'{serviceName}' is not a MailEnable service.");

        await Task.Run(() =>
        {
            using var sc = new System.ServiceProcess.ServiceController(serviceName);
            var timeout = TimeSpan.FromSeconds(30);
            // Start and stop do nothing if the service is already in the target state. Restart
            // always ends with a Start, even from Stopped.
            switch (action.ToLowerInvariant())
            {
                case "start":
                    if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        sc.Start();
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, timeout);
                    }
                    break;
                case "stop":
                    if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
                    }
                    break;
                case "restart":
                    if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
                    }
                    sc.Start();
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, timeout);
                    break;
                default:
                    throw new InvalidOperationException($"Unknown service action '{action}'.");
            }
        });

        // This entry is logged only after the action finished. A timeout or failed Start throws
        // first, so nothing is logged for it.
        await _eventLog.LogAsync(EventSource.Email, EventType.Info,
            $"MailEnable service {serviceName} {action} requested via panel.");
    }

    public record MailServiceInfo(string Name, string DisplayName, string Status, bool Installed);

    /// <summary>
    /// Cheap, filesystem-only stats used by the Email page's overview cards (no
    /// COM/process spawn). Counts are the number of directories on disk, which
    /// tracks what the MailEnable Config UI shows as post office / mailbox totals
    /// closely enough for a dashboard summary.
    /// </summary>
    public Task<MailStats> GetStatsAsync()
    {
        try
        {
            var poRoot = Path.Combine(MeRoot, "Postoffices");
            if (!Directory.Exists(poRoot))
                return Task.FromResult(new MailStats(0, 0));

            // Every directory under Postoffices counts as a post office, and every directory under
            // MAILROOT counts as a mailbox, whether or not MailEnable still holds a record for it.
            var pos = Directory.GetDirectories(poRoot);
            int mailboxes = 0;
            foreach (var po in pos)
            {
                var mailRoot = Path.Combine(po, "MAILROOT");
                if (Directory.Exists(mailRoot))
                    mailboxes += Directory.GetDirectories(mailRoot).Length;
            }
            return Task.FromResult(new MailStats(pos.Length, mailboxes));
        }
        catch
        {
            return Task.FromResult(new MailStats(0, 0));
        }
    }

    public record MailStats(int PostOffices, int Mailboxes);

    // ---- MailEnable DKIM -----------------------------------------------------
    //
    // MailEnable DKIM Manager ships as a PowerShell snap-in
    // (MailEnable.Provision.Command) with clean cmdlets, not a GUI-only tool — this
    // is entirely programmatic and never touches the MailEnable Manager GUI:
    //   Get-MailEnableDomainDkimSelector / Get-MailEnableDomainDkimDnsRecord
    //     -> inspects the current DKIM state for a (post office) domain
    //   New-MailEnableDomainDkimSelector + Set-MailEnableDomainDkim -EnableDKIM -ActiveSelector
    //     -> generates the RSA keypair, writes Config\DKIM\{selector}-{domain}.key and
    //        Config\DKIM-{domain}.SYS (the .SYS file is what the outbound relay engine
    //        reads to decide whether/how to sign — a keypair alone is not enough)
    //   Get-MailEnableDomainDkimDnsRecord
    //     -> reads the generated public key back out for the panel to show as a
    //        copy-paste-ready DNS TXT record
    //   Set-MailEnableDomainDkim -DisableDKIM / Remove-MailEnableDomainDkimSelector
    //     -> disable / remove
    //
    // The snap-in must be loaded with Add-PSSnapin in a fresh session (its psd1/psm1 is
    // not autoload-compatible) and the whole thing runs under 64-bit PowerShell
    // (RunProvisionAsync / Ps64Path).
    // Selector: the selector reported by the snap-in is read back as it is; "default"
    // is used when none is reported and is the selector the panel creates itself.
    private const string DkimSelector = "default";
    /// <summary>
    /// Key size comes from MailEnable:DkimKeyBits. A missing, unparsable or below-1024 value falls
    /// back to 1024. For example, "2048" gives 2048 and "512" gives 1024.
    /// </summary>
    private int DkimKeyBits => int.TryParse(_config["MailEnable:DkimKeyBits"], out var b) && b >= 1024 ? b : 1024;

    private const string ScriptDkimGet = @"
$ErrorActionPreference='SilentlyContinue'
Add-PSSnapin MailEnable.Provision.Command
$dom=$env:VP_DOMAIN
$sel=(Get-MailEnableDomainDkimSelector -Domain $dom -ShowDefault | Out-String).Trim()
$rec=(Get-MailEnableDomainDkimDnsRecord -Domain $dom | Out-String)
$ErrorActionPreference='Continue'
if($sel){ Write-Output ('SELECTOR:'+$sel) }
$line=($rec -split ""`n"" | Where-Object { $_ -match 'p=' } | Select-Object -First 1)
if($line){ Write-Output ('KEY:'+$line.Trim().TrimEnd(';')) }
Write-Output 'OK'
";

    private const string ScriptDkimEnable = @"
$ErrorActionPreference='SilentlyContinue'
Add-PSSnapin MailEnable.Provision.Command
$dom=$env:VP_DOMAIN; $sel=$env:VP_SELECTOR; $bits=[int]$env:VP_BITS
$sys=Join-Path $env:VP_MECONFIG ('DKIM-' + $dom + '.SYS')
$keyfile=Join-Path $env:VP_MECONFIG ('DKIM\' + $sel + '-' + $dom + '.key')
# Generate the selector's RSA keypair (.key). Enable first so the option table exists, then New.
Set-MailEnableDomainDkim -Domain $dom -EnableDKIM | Out-Null
$all=(Get-MailEnableDomainDkimSelector -Domain $dom | Out-String)
if(-not ($all -match [regex]::Escape($sel))){
  New-MailEnableDomainDkimSelector -Domain $dom -Selector $sel -Keysize $bits | Out-Null
}
Set-MailEnableDomainDkim -Domain $dom -ActiveSelector $sel -EnableDKIM | Out-Null
$ErrorActionPreference='Continue'
# Read back the public key for the DNS record.
$rec=(Get-MailEnableDomainDkimDnsRecord -Domain $dom -Selector $sel | Out-String)
$line=($rec -split ""`n"" | Where-Object { $_ -match 'p=' } | Select-Object -First 1)
# Rewrite the .SYS so SIGN + options sit in the OPTIONS element (the structure the engine reads).
$kf=$sel + '-' + $dom + '.key'
$x='<BASEELEMENT><ELEMENT><SELECTORNAME>' + $sel + '</SELECTORNAME><TYPE>Selector</TYPE><DNS-TXT>v=DKIM1; </DNS-TXT><SIGN>1</SIGN><ACTIVESELECTOR>' + $sel + '</ACTIVESELECTOR></ELEMENT><ELEMENT><TYPE>Options</TYPE><KEYFILE>' + $kf + '</KEYFILE><SIGN>1</SIGN><HASHALGORITHM>rsa-sha256</HASHALGORITHM><HEADERCANONICALIZATION>simple</HEADERCANONICALIZATION><BODYCANONICALIZATION>simple</BODYCANONICALIZATION><LIMITBODYHASHLENGTH>-1</LIMITBODYHASHLENGTH><INCLUDEUSERIDENTITY>0</INCLUDEUSERIDENTITY><ACTIVESELECTOR>' + $sel + '</ACTIVESELECTOR></ELEMENT></BASEELEMENT>'
if(Test-Path $keyfile){
  [System.IO.File]::WriteAllText($sys, $x + [char]10, (New-Object System.Text.UTF8Encoding($false)))
}
$c=(Get-Content $sys -Raw -ErrorAction SilentlyContinue)
$ok=($c -match '<TYPE>Options</TYPE><KEYFILE>[^<]+</KEYFILE><SIGN>1</SIGN>')
if($line -and $ok -and (Test-Path $keyfile)){
  Write-Output ('KEY:'+$line.Trim().TrimEnd(';')); Write-Output 'OK'
} else {
  Write-Output ('ERR: DKIM enable failed (key=' + (Test-Path $keyfile) + ' opts=' + $ok + ').')
}
";

    private const string ScriptDkimDisable = @"
$ErrorActionPreference='Continue'
Add-PSSnapin MailEnable.Provision.Command
$dom=$env:VP_DOMAIN
try { Set-MailEnableDomainDkim -Domain $dom -DisableDKIM | Out-Null; Write-Output 'OK' }
catch { Write-Output ('ERR: ' + $_.Exception.Message) }
";

    private const string ScriptDkimRemove = @"
$ErrorActionPreference='Continue'
Add-PSSnapin MailEnable.Provision.Command
$dom=$env:VP_DOMAIN; $sel=$env:VP_SELECTOR
try { Set-MailEnableDomainDkim -Domain $dom -DisableDKIM | Out-Null } catch {}
try { Remove-MailEnableDomainDkimSelector -Domain $dom -Selector $sel | Out-Null } catch {}
Write-Output 'OK'
";

    private const string ScriptListDomains = @"
$ErrorActionPreference='Continue'
Add-PSSnapin MailEnable.Provision.Command
try { Get-MailEnableDomain | ForEach-Object { if($_.DomainName){ Write-Output ('DOM:'+$_.DomainName) } }; Write-Output 'OK' }
catch { Write-Output ('ERR: ' + $_.Exception.Message) }
";

    /// <summary>
    /// Lists the post-office domains this MailEnable instance serves. Used by the DKIM
    /// page's dropdown/manual entry so an operator can't typo a domain that has no post
    /// office — `Set-MailEnableDomainDkim -Domain nosuch.com -EnableDKIM` didn't throw,
    /// it pushed nosuch.com into the domain list and the Enable button would then report
    /// a misleading "key was generated but public key could not be read back".
    /// </summary>
    public async Task<List<string>> ListMailDomainsAsync()
    {
        try
        {
            var lines = await RunProvisionAsync(ScriptListDomains, new Dictionary<string, string>());
            // Domain names are returned sorted and trimmed. A failed snap-in call gives an empty
            // list, not an exception.
            return lines.Where(l => l.StartsWith("DOM:", StringComparison.Ordinal))
                        .Select(l => l[4..].Trim())
                        .Where(s => s.Length > 0)
                        .OrderBy(s => s)
                        .ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Reads the current DKIM configuration for a mail domain. Configured is false until a
    /// selector exists with non-empty key material generated for it.
    /// </summary>
    public async Task<DkimInfo> GetDkimAsync(string domain)
    {
        try
        {
            // The DKIM snap-in scripts read VP_* variables, not the ME_* names used by the COM
            // scripts.
            var lines = await RunProvisionAsync(ScriptDkimGet, new Dictionary<string, string> { ["VP_DOMAIN"] = domain });
            var keyLine = lines.FirstOrDefault(l => l.StartsWith("KEY:", StringComparison.Ordinal));
            var selectorLine = lines.FirstOrDefault(l => l.StartsWith("SELECTOR:", StringComparison.Ordinal));
            // The selector the snap-in reports is kept. Only when none is reported is "default"
            // assumed.
            var selector = selectorLine is not null ? selectorLine["SELECTOR:".Length..].Trim() : DkimSelector;

            // No KEY: line means no public key was read back, so the domain shows as not
            // configured but keeps its selector name for the TXT name.
            if (string.IsNullOrEmpty(keyLine))
                return new DkimInfo(Configured: false, Selector: selector, TxtName: $"{selector}._domainkey", TxtValue: "");

            return BuildDkimInfo(selector, keyLine["KEY:".Length..].Trim());
        }
        catch
        {
            // Any failure, including a missing 64-bit host, is shown as "not configured" instead
            // of an error on the page.
            return new DkimInfo(Configured: false, Selector: DkimSelector, TxtName: "default._domainkey", TxtValue: "");
        }
    }

    /// <summary>
    /// Generates (or re-activates) this panel's DKIM selector for the domain so outbound
    /// mail gets signed and the panel can show the DNS TXT record to publish.
    /// If the domain has no MailEnable post office yet it's created on the fly
    /// (EnsurePostOfficeAsync) rather than letting `Set-MailEnableDomainDkim` silently
    /// register a domain nothing serves — the panel only shows post-office domains in
    /// its dropdown, so this can still be reached with a not-yet-created domain via
    /// manual entry.
    /// </summary>
    public async Task<DkimInfo> EnableDkimAsync(string domain)
    {
        // If the domain list cannot be read, ListMailDomainsAsync returns empty. Every domain then
        // looks new, and EnsurePostOfficeAsync runs, which leaves an existing post office as it
        // is.
        var existing = await ListMailDomainsAsync();
        if (!existing.Any(d => d.Equals(domain, StringComparison.OrdinalIgnoreCase)))
        {
            await EnsurePostOfficeAsync(domain);
            await _eventLog.LogAsync(EventSource.Email, EventType.Info,
                $"Mail domain {domain} auto-created in MailEnable for DKIM signing.");
        }

        // ConfigDir is passed so the script can find DKIM-{domain}.SYS and the key file in the
        // MailEnable Config directory.
        var lines = await RunProvisionAsync(ScriptDkimEnable, new Dictionary<string, string>
        {
            ["VP_DOMAIN"]   = domain,
            ["VP_SELECTOR"] = DkimSelector,
            ["VP_BITS"]     = DkimKeyBits.ToString(),
            ["VP_MECONFIG"] = ConfigDir
        });
        // The script writes KEY: only after checking the key file and the rewritten .SYS options.
        // Without that line RunProvisionAsync has already thrown on ERR:, so this throw covers
        // output with neither line.
        var keyLine = lines.FirstOrDefault(l => l.StartsWith("KEY:", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("DKIM was generated but the public key could not be read back.");

        await _eventLog.LogAsync(EventSource.Email, EventType.Info,
            $"DKIM enabled for {domain} (selector={DkimSelector}, {DkimKeyBits}-bit).");
        return BuildDkimInfo(DkimSelector, keyLine["KEY:".Length..].Trim());
    }

    /// <summary>Stops DKIM signing for the domain without deleting the selector/key.</summary>
    public async Task DisableDkimAsync(string domain)
    {
        await RunProvisionAsync(ScriptDkimDisable, new Dictionary<string, string> { ["VP_DOMAIN"] = domain });
        // This is logged as a warning because outbound mail for the domain is no longer signed.
        await _eventLog.LogAsync(EventSource.Email, EventType.Warning, $"DKIM signing disabled for {domain}.");
    }

    /// <summary>Removes this panel's DKIM selector and key entirely.</summary>
    public async Task RemoveDkimAsync(string domain)
    {
        // Only the "default" selector is removed. Any other selector the snap-in reports for the
        // domain is left in place.
        await RunProvisionAsync(ScriptDkimRemove, new Dictionary<string, string>
        {
            ["VP_DOMAIN"]   = domain,
            ["VP_SELECTOR"] = DkimSelector
        });
        await _eventLog.LogAsync(EventSource.Email, EventType.Warning, $"DKIM selector/key removed for {domain}.");
    }

    private static DkimInfo BuildDkimInfo(string selector, string keyChunk)
    {
        // Snap-in returns e.g. ";v=DKIM1; k=rsa; p=MIGfMA0...AB" — strip any leading
        // separator junk and prepend the DKIM v/k tags ourselves so the displayed TXT
        // value is a complete, paste-ready record value.
        var pIndex = keyChunk.IndexOf("p=", StringComparison.OrdinalIgnoreCase);
        // With no "p=" the whole chunk is kept as the key part, trimmed of trailing semicolons.
        var pValue = (pIndex >= 0 ? keyChunk[pIndex..] : keyChunk).Trim().TrimEnd(';').Trim();
        var txtValue = $"v=DKIM1; k=rsa; {pValue}";
        // Configured is always true here. Callers reach this method only after a KEY: line was
        // found.
        return new DkimInfo(Configured: true, Selector: selector, TxtName: $"{selector}._domainkey", TxtValue: txtValue);
    }

    public sealed record DkimInfo(bool Configured, string Selector, string TxtName, string TxtValue);

    // ---- SMTP sender blacklist -----------------------------------------------
    //
    // SMTP-BLACKLIST.TAB in the Config directory: one tab-separated row per entry,
    // {post office domain} {blocked sender domain} {status} {post office domain}.

    private string BlacklistFile => Path.Combine(ConfigDir, "SMTP-BLACKLIST.TAB");

    /// <summary>Blocked sender domains for a post office domain, sorted and de-duplicated.</summary>
    public async Task<List<string>> ListBlacklistAsync(string domain)
    {
        try
        {
            var rows = await ReadBlacklistRowsAsync();
            // The first column is the post office domain. Rows with fewer than two fields are
            // skipped, and duplicates differing only in case are shown once.
            return rows.Where(f => f.Length >= 2 && f[0].Equals(domain, StringComparison.OrdinalIgnoreCase))
                       .Select(f => f[1].Trim())
                       .Where(s => s.Length > 0)
                       .Distinct(StringComparer.OrdinalIgnoreCase)
                       .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                       .ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>Blocks mail from senderDomain to the given domain; an existing entry is left as it is.</summary>
    public async Task AddBlacklistAsync(string domain, string senderDomain)
    {
        // Sender domains are stored trimmed and lowercase. Whitespace is refused because a tab or
        // space would break the tab-separated row.
        senderDomain = (senderDomain ?? "").Trim().ToLowerInvariant();
        if (senderDomain.Length == 0 || senderDomain.Any(char.IsWhiteSpace))
            throw new ArgumentException("Enter a valid sender domain (no spaces).");

        var rows = await ReadBlacklistRowsAsync();
        // The duplicate check ignores case on both columns, so adding the same sender again writes
        // nothing and schedules no reload.
        if (rows.Any(f => f.Length >= 2
                && f[0].Equals(domain, StringComparison.OrdinalIgnoreCase)
                && f[1].Trim().Equals(senderDomain, StringComparison.OrdinalIgnoreCase)))
            return;

        // The new row has the four columns of the file layout: post office, sender, status 1, post
        // office.
        rows.Add(new[] { domain, senderDomain, "1", domain });
        await WriteBlacklistRowsAsync(rows);
        await _eventLog.LogAsync(EventSource.Email, EventType.Info,
            $"Blacklisted sender domain '{senderDomain}' for {domain}.");
        await ScheduleConnectorReloadAsync($"blacklist add {senderDomain}→{domain}");
    }

    /// <summary>Removes the entry blocking senderDomain for the given domain.</summary>
    public async Task RemoveBlacklistAsync(string domain, string senderDomain)
    {
        // Removal does not lowercase. The match below ignores case, so any casing removes every
        // matching row, including duplicates.
        senderDomain = (senderDomain ?? "").Trim();
        var rows = await ReadBlacklistRowsAsync();
        var kept = rows.Where(f => f.Length < 2
                || !f[0].Equals(domain, StringComparison.OrdinalIgnoreCase)
                || !f[1].Trim().Equals(senderDomain, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The file is rewritten and a reload is scheduled even when no row matched.
        await WriteBlacklistRowsAsync(kept);
        await _eventLog.LogAsync(EventSource.Email, EventType.Warning,
            $"Removed blacklist entry '{senderDomain}' for {domain}.");
        await ScheduleConnectorReloadAsync($"blacklist remove {senderDomain}→{domain}");
    }

    private async Task<List<string[]>> ReadBlacklistRowsAsync()
    {
        if (!File.Exists(BlacklistFile)) return new List<string[]>();
        var text = await File.ReadAllTextAsync(BlacklistFile);
        // CRLF and LF files both read the same, and blank lines are dropped, so they are not
        // written back.
        return text.Replace("\r\n", "\n")
                   .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                   .Select(l => l.Split('\t'))
                   .ToList();
    }

    private async Task WriteBlacklistRowsAsync(List<string[]> rows)
    {
        var dir = Path.GetDirectoryName(BlacklistFile);
        // Writing fails loudly if the Config folder is missing, instead of creating a blacklist in
        // a folder MailEnable does not read.
        if (!Directory.Exists(dir))
            throw new InvalidOperationException(
                $"MailEnable Config directory not found at '{dir}'. The blacklist could not be saved. " +
                "Verify MailEnable is installed on this server (its path is read from the registry, " +
                "falling back to the MailEnable:InstallPath setting).");

        // Rows are joined with CRLF and no trailing newline, in UTF-8 without BOM, so the first
        // field of the first row carries no stray marker.
        var text = string.Join("\r\n", rows.Select(f => string.Join('\t', f)));
        await File.WriteAllTextAsync(BlacklistFile, text, new System.Text.UTF8Encoding(false));
    }
}
