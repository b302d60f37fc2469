/*
 * Code-behind for a Blazor file manager page that browses a domain's folder. The part shown here
 * picks icon markup and colours by file extension, decides which files open in the editor,
 * confirms dialogs on Enter, and runs an NTFS permissions dialog. OpenPermissionsAsync resolves
 * the site's IIS app pool identity, then LoadAcl reads the item's rules filtered to that identity
 * into `_permsAcl`. The user edits the rows with AddAclRow. SavePermissionsAsync then swaps the
 * matching explicit rules for rules built by BuildRule and writes the ACL once. Rights travel
 * between these steps as the strings "FullControl", "Modify", "ReadWrite" and "Read".
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using Microsoft.Web.Administration;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.FileManager;

public partial class FileManagerPage : ComponentBase, IDisposable
{
    [Inject] private IConfiguration Config { get; set; } = default!;
    [Inject] private ICurrentUserService CurrentUser { get; set; } = default!;
    [Inject] private PathTraversalGuard PathGuard { get; set; } = default!;
    [Inject] private MalwareScanService MalwareScan { get; set; } = default!;
    [Inject] private FileUploadSecurityService UploadSecurity { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IDomainService DomainService { get; set; } = default!;
    [Inject] private IFileManagerService FileManager { get; set; } = default!;

    /// <summary>
    /// Filled elsewhere; GetAppPoolIdentity searches this list for the entry whose Id equals
    /// `_domainId`.
    /// </summary>
    private List<Domain> _domains = [];
    private string _homeLabel = "root";
    /// <summary>
    /// Relative path inside `_basePath`, using '/' separators; empty means the base folder itself,
    /// which OpenPermissionsAsync handles as a separate case.
    /// </summary>
    private string _currentPath = string.Empty;
    private List<FileEntry> _allEntries = [];
    private HashSet<FileEntry> _selectedItems = [];
    private string _viewMode = "list";
    private string _manualPath = string.Empty;
    private Dictionary<string, int> _uploadProgress = [];
    private string _searchQuery = string.Empty;
    private bool _searchRecursive = true;

    private string _editorFileName = string.Empty;
    private string _editorContent = string.Empty;
    private string _editorRelPath = string.Empty;
    private string _newFileName = string.Empty;
    private string _newFolderName = string.Empty;
    private string _renameOldName = string.Empty;
    private string _renameNewName = string.Empty;
    private string _compressName = "archive.zip";
    private string _extractZipName = string.Empty;
    private string _extractZipRel = string.Empty;
    private string _extractDest = string.Empty;

    /// <summary>
    /// Membership is tested ignoring case, so ".PHP" and ".php" count as the same entry.
    /// </summary>
    private static readonly HashSet<string> _blockedUploadExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".php", ".php3", ".php4", ".php5", ".php6", ".php7", ".php8", ".phtml", ".phar",
        ".asp", ".aspx", ".ashx", ".asmx", ".axd", ".cshtml", ".vbhtml",
        ".exe", ".dll", ".com", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".wsf", ".hta",
        ".py", ".pl", ".rb", ".cgi", ".sh", ".bash", ".ksh",
        ".htaccess", ".htpasswd", ".config", ".web.config",
        ".asa", ".cer", ".cdx", ".shtml", ".shtm", ".stm",
    };

    // Files that open in the in-browser editor
    private static readonly HashSet<string> _editableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".php", ".html", ".htm", ".css", ".scss", ".less", ".js", ".ts", ".jsx", ".tsx",
        ".json", ".xml", ".yml", ".yaml", ".toml", ".txt", ".md", ".log", ".conf", ".ini",
        ".cfg", ".htaccess", ".env", ".sh", ".bat", ".cmd", ".sql", ".py", ".rb", ".java",
        ".cs", ".vb", ".asp", ".aspx", ".cshtml", ".config", ".gitignore", ".gitattributes", ".editorconfig",
    };

    /// <summary>
    /// Lower-cases the extension before matching, so "Photo.JPG" takes the ".jpg" branch. The
    /// returned string is inner SVG markup, and any extension not listed falls through to the final
    /// default branch.
    /// </summary>
    private static string GetFileIcon(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".php" or ".asp" or ".aspx" or ".cshtml" or ".vbhtml" =>
            "<path d=\"M12.96 9.12h5.28l-5.28-5.28v5.28zM6.24 2.4h7.68l5.76 5.76v11.52c0 1.060-0.86 1.92-1.92 1.92v0h-11.52c-1.060 0-1.92-0.86-1.92-1.92v0-15.36c0-1.060 0.86-1.92 1.92-1.92v0zM10.176 11.424c-0.019 0.038-0.278 1.69-2.016 4.502 0 0-3.36 1.747-2.563 3.053 0.643 1.037 2.227-0.038 3.59-2.573 0 0 1.747-0.614 4.070-0.787 0 0 3.706 1.661 4.214-0.106 0.499-1.786-2.938-1.382-3.552-1.2 0 0-1.920-1.296-2.4-3.082 0 0 1.094-3.792-0.586-3.744s-1.046 3.005-0.758 3.936zM10.954 12.423c0.029 0.010 0.451 1.162 1.814 2.362 0 0-2.237 0.442-3.254 0.864 0 0 0.96-1.661 1.44-3.226zM14.726 15.034c0.557-0.154 2.237 0.144 2.17 0.461-0.058 0.317-2.17-0.461-2.17-0.461zM7.939 16.8c-0.509 1.19-1.382 1.92-1.603 1.92s0.672-1.536 1.603-1.92zM10.954 10.147c0-0.067-0.346-2.112 0-2.064 0.518 0.077 0 1.997 0 2.064z\"/>",
        ".htm" or ".html" or ".shtml" =>
            "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M3.5,9H5v6H3.5v-2.5h-2V15H0V9h1.5v2h2V9z M17.5,9H13c-0.55,0-1,0.45-1,1v5h1.5v-4.5h1V14H16v-3.51h1V15h1.5v-5 C18.5,9.45,18.05,9,17.5,9z M11,9H6v1.5h1.75V15h1.5v-4.5H11V9z M24,15v-1.5h-2.5V9H20v6H24z\"/></g>",
        ".css" or ".scss" or ".less" =>
            "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M9.5,14v-1H11v0.5h2v-1h-2.5c-0.55,0-1-0.45-1-1V10c0-0.55,0.45-1,1-1h3c0.55,0,1,0.45,1,1v1H13v-0.5h-2v1h2.5 c0.55,0,1,0.45,1,1V14c0,0.55-0.45,1-1,1h-3C9.95,15,9.5,14.55,9.5,14z M17,15h3c0.55,0,1-0.45,1-1v-1.5c0-0.55-0.45-1-1-1h-2.5v-1 h2V11H21v-1c0-0.55-0.45-1-1-1h-3c-0.55,0-1,0.45-1,1v1.5c0,0.55,0.45,1,1,1h2.5v1h-2V13H16v1C16,14.55,16.45,15,17,15z M8,10 c0-0.55-0.45-1-1-1H4c-0.55,0-1,0.45-1,1v4c0,0.55,0.45,1,1,1h3c0.55,0,1-0.45,1-1v-1H6.5v0.5h-2v-3h2V11H8V10z\"/></g>",
        ".jsx" or ".tsx" or ".js" or ".ts" =>
            "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M12,14v-1h1.5v0.5h2v-1H13c-0.55,0-1-0.45-1-1V10c0-0.55,0.45-1,1-1h3c0.55,0,1,0.45,1,1v1h-1.5v-0.5h-2v1H16 c0.55,0,1,0.45,1,1V14c0,0.55-0.45,1-1,1h-3C12.45,15,12,14.55,12,14z M9,9v4.5H7.5v-1H6v1C6,14.33,6.67,15,7.5,15H9 c0.83,0,1.5-0.67,1.5-1.5V9C10.5,9,9.83,9,9,9z\"/></g>",
        ".json" =>
            "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M4,7v2c0,0.55-0.45,1-1,1H2v4h1c0.55,0,1,0.45,1,1v2c0,1.65,1.35,3,3,3h3v-2H7c-0.55,0-1-0.45-1-1v-2 c0-1.3-0.84-2.42-2-2.83v-0.34C5.16,11.42,6,10.3,6,9V7c0-0.55,0.45-1,1-1h3V4H7C5.35,4,4,5.35,4,7z\"/><path d=\"M21,10c-0.55,0-1-0.45-1-1V7c0-1.65-1.35-3-3-3h-3v2h3c0.55,0,1,0.45,1,1v2c0,1.3,0.84,2.42,2,2.83v0.34 c-1.16,0.41-2,1.52-2,2.83v2c0,0.55-0.45,1-1,1h-3v2h3c1.65,0,3-1.35,3-3v-2c0-0.55,0.45-1,1-1h1v-4H21z\"/></g></g>",
        ".xml" or ".yml" or ".yaml" =>
            "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9.4 16.6L4.8 12l4.6-4.6L8 6l-6 6 6 6 1.4-1.4zm5.2 0l4.6-4.6-4.6-4.6L16 6l6 6-6 6-1.4-1.4z\"/>",
        ".tar" or ".zip" or ".rar" or ".gz" or ".7z" =>
            "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,6h-8l-2-2H4C2.9,4,2.01,4.9,2.01,6L2,18c0,1.1,0.9,2,2,2h16c1.1,0,2-0.9,2-2V8C22,6.9,21.1,6,20,6z M18,12h-2v2h2v2h-2 v2h-2v-2h2v-2h-2v-2h2v-2h-2V8h2v2h2V12z\"/></g>",
        ".png" or ".jpg" or ".gif" or ".svg" or ".ico" or ".jpeg" or ".webp" =>
            "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 19V5c0-1.1-.9-2-2-2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2zM8.5 13.5l2.5 3.01L14.5 12l4.5 6H5l3.5-4.5z\"/>",
        ".avi" or ".mp4" or ".mov" or ".mkv" =>
            "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M14,2H6.01c-1.1,0-2,0.89-2,2L4,20c0,1.1,0.9,2,2,2h12c1.1,0,2-0.9,2-2V8L14,2z M13,9V3.5L18.5,9H13z M14,14l2-1.06v4.12 L14,16v1c0,0.55-0.45,1-1,1H9c-0.55,0-1-0.45-1-1v-4c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1V14z\"/></g>",
        ".mp3" or ".wav" or ".ogg" =>
            "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M14,2H6C4.9,2,4.01,2.9,4.01,4L4,20c0,1.1,0.89,2,1.99,2H18c1.1,0,2-0.9,2-2V8L14,2z M16,13h-3v3.75 c0,1.24-1.01,2.25-2.25,2.25S8.5,17.99,8.5,16.75c0-1.24,1.01-2.25,2.25-2.25c0.46,0,0.89,0.14,1.25,0.38V11h4V13z M13,9V3.5 L18.5,9H13z\"/></g>",
        ".pdf" =>
            "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 2H8c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm-8.5 7.5c0 .83-.67 1.5-1.5 1.5H9v2H7.5V7H10c.83 0 1.5.67 1.5 1.5v1zm5 2c0 .83-.67 1.5-1.5 1.5h-2.5V7H15c.83 0 1.5.67 1.5 1.5v3zm4-3H19v1h1.5V11H19v2h-1.5V7h3v1.5zM9 9.5h1v-1H9v1zM4 6H2v14c0 1.1.9 2 2 2h14v-2H4V6zm10 5.5h1v-3h-1v3z\"/>",
        ".txt" or ".log" or ".md" =>
            "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm2 16H8v-2h8v2zm0-4H8v-2h8v2zm-3-5V3.5L18.5 9H13z\"/>",
        ".sql" =>
            "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>",
        ".exe" or ".dll" or ".bat" =>
            "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,4H4C2.89,4,2,4.9,2,6v12c0,1.1,0.89,2,2,2h16c1.1,0,2-0.9,2-2V6C22,4.9,21.11,4,20,4z M20,18H4V8h16V18z M18,17h-6v-2 h6V17z M7.5,17l-1.41-1.41L8.67,13l-2.59-2.59L7.5,9l4,4L7.5,17z\"/></g>",
        _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 2c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6H6zm7 7V3.5L18.5 9H13z\"/>",
    };

    /// <summary>
    /// Covers fewer extensions than GetFileIcon, so for example ".less" gets the stylesheet icon
    /// but Color.Default.
    /// </summary>
    private static Color GetFileIconColor(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".php" => Color.Info,
        ".htm" or ".html" => Color.Error,
        ".css" or ".scss" => Color.Primary,
        ".js" or ".ts" => Color.Warning,
        ".xml" or ".yml" or ".json" => Color.Secondary,
        ".zip" or ".rar" or ".gz" => Color.Success,
        ".png" or ".jpg" or ".gif" or ".svg" or ".jpeg" or ".webp" => Color.Tertiary,
        _ => Color.Default,
    };

    /// <summary>
    /// Matches only the last extension, case-insensitively. "notes.TXT" gives ".TXT" and is
    /// editable; ".gitignore" is its own extension and matches; "Makefile" has no extension (empty
    /// string) and is not editable.
    /// </summary>
    private static bool IsEditable(string name) =>
        _editableExtensions.Contains(Path.GetExtension(name));

    // ──────────────────────────────────────────────
    // Dialog keyboard confirm (Enter key)
    // ──────────────────────────────────────────────
    private async Task OnNewFileKeyDown(KeyboardEventArgs e) { if (e.Key == "Enter") await CreateFileConfirmAsync(); }
    /// <summary>
    /// Only the Enter key confirms; every other key is ignored and the dialog stays open.
    /// </summary>
    private async Task OnNewFolderKeyDown(KeyboardEventArgs e) { if (e.Key == "Enter") await CreateFolderConfirmAsync(); }
    private async Task OnRenameKeyDown(KeyboardEventArgs e) { if (e.Key == "Enter") await RenameConfirmAsync(); }

    // ──────────────────────────────────────────────
    // Permissions dialog — NTFS ACL manager
    // ──────────────────────────────────────────────
    private string _permsEntryName = string.Empty;
    /// <summary>
    /// Absolute path built by OpenPermissionsAsync; SavePermissionsAsync reads and writes the ACL
    /// of this exact path.
    /// </summary>
    private string _permsEntryPath = string.Empty;
    /// <summary>
    /// The rows the dialog shows and edits; on save they replace the shown explicit rules as a
    /// whole set.
    /// </summary>
    private List<AclEntry> _permsAcl = [];
    private List<string> _permsPrincipals = [];

    // Add-row state
    private string _permsNewIdentity = string.Empty;
    /// <summary>
    /// These are only initial values; OpenPermissionsAsync resets them to the app pool identity,
    /// "ReadWrite" and "Allow" each time the dialog opens.
    /// </summary>
    private string _permsNewRights = "Read";
    private string _permsNewType = "Allow";

    // Returns "IIS AppPool\{PoolName}" for the domain containing the selected item,
    // or empty string if the domain is not found.
    private string GetAppPoolIdentity()
    {
        // Returns empty only when no domain matches `_domainId`; in every other case one of the
        // two return paths below produces an identity.
        var domain = _domains.FirstOrDefault(d => d.Id == _domainId);
        if (domain is null) return string.Empty;
        try
        {
            // ServerManager reads the IIS configuration and is disposed by the using declaration,
            // even when the site lookup throws.
            using var mgr = new ServerManager();
            // Prefers the explicit IIS site name and uses the domain name when that is null.
            var siteName = domain.IisSiteName ?? domain.Name;
            var site = mgr.Sites[siteName];
            if (site is not null)
            {
                var poolName = site.ApplicationDefaults.ApplicationPoolName;
                if (!string.IsNullOrEmpty(poolName))
                    return $@"IIS AppPool\{poolName}";
            }
        }
        catch { /* IIS not accessible — fall back to the derived pool name */ }

        // Fallback: derive from domain name ourselves
        var fallbackPool = domain.IsSubdomain
            ? $"SelneVex_{domain.Name.Replace('.', '_')}"
            : $"SelneVex_{domain.Name}";
        // Reached when IIS throws, the site is missing, or its pool name is empty. A subdomain
        // "blog.example.com" gives "IIS AppPool\SelneVex_blog_example_com"; a top domain
        // "example.com" keeps its dot: "IIS AppPool\SelneVex_example.com".
        return $@"IIS AppPool\{fallbackPool}";
    }

    /// <summary>
    /// Synchronous work behind an async signature; the final await only completes the Task.
    /// </summary>
    private async Task OpenPermissionsAsync(FileEntry entry)
    {
        _permsEntryName = entry.Name;
        _permsIsDir = entry.IsDirectory;
        // With `_currentPath` "wwwroot/img" and entry "a.png" this gives
        // `_basePath`\wwwroot\img\a.png; '/' is turned into '\' so the Windows ACL APIs get a
        // native path.
        _permsEntryPath = string.IsNullOrEmpty(_currentPath)
            ? Path.Combine(_basePath, entry.Name)
            : Path.Combine(_basePath, _currentPath.Replace('/', '\\'), entry.Name);
        // Load IIS app pool FIRST so we can seed the ACL with it
        var appPoolIdentity = GetAppPoolIdentity();
        // The identity must exist before this call, because LoadAcl keeps only rules for that
        // identity.
        _permsAcl = LoadAcl(_permsEntryPath, _permsIsDir, appPoolIdentity);
        _permsNewIdentity = appPoolIdentity;
        _permsNewRights   = "ReadWrite";
        _permsNewType     = "Allow";
        _permsSaving      = false;
        // Pre-fill the principal list with the real app pool, else the default pool
        _permsPrincipals  = [!string.IsNullOrEmpty(appPoolIdentity)
            ? appPoolIdentity
            : @"IIS AppPool\DefaultAppPool"];
        // Set last, so the dialog opens only after every `_perms*` field holds the new item's
        // data.
        _permsOpen        = true;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Acts only when exactly one item is selected; with zero or several items nothing happens.
    /// </summary>
    private async Task PermissionsSelectedAsync()
    {
        if (_selectedItems.Count == 1)
            await OpenPermissionsAsync(_selectedItems.First());
    }

    private void AddAclRow()
    {
        // Blank or whitespace identities are ignored. Nothing checks for duplicates, so the same
        // identity can be added twice.
        if (string.IsNullOrWhiteSpace(_permsNewIdentity)) return;
        _permsAcl.Add(new AclEntry(_permsNewIdentity.Trim(), _permsNewRights, _permsNewType));
        // Only the identity box is cleared; the chosen rights and type stay for the next row.
        _permsNewIdentity = string.Empty;
    }

    /// <summary>
    /// Unknown strings rank the same as "Read" (1). LoadAcl uses this rank to keep the strongest
    /// row per identity and type.
    /// </summary>
    internal static int RightsRank(string rights) => rights switch
    {
        "FullControl" => 4,
        "Modify"      => 3,
        "ReadWrite"   => 2,
        _             => 1
    };

    /// <summary>
    /// Reads inherited as well as explicit rules, so the dialog can show rights that
    /// SavePermissionsAsync will not remove.
    /// </summary>
    private static List<AclEntry> LoadAcl(string path, bool isDirectory, string appPoolIdentity)
    {
        var entries = new List<AclEntry>();
        try
        {
            System.Security.AccessControl.AuthorizationRuleCollection rules;

            if (isDirectory)
            {
                var dir = new DirectoryInfo(path);
                var security = dir.GetAccessControl();
                rules = security.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));
            }
            else
            {
                var file = new FileInfo(path);
                var security = file.GetAccessControl();
                rules = security.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));
            }

            foreach (System.Security.AccessControl.FileSystemAccessRule rule in rules)
            {
                var identity = rule.IdentityReference.Value;
                // With an app pool identity, every other principal is skipped, case-insensitively;
                // with an empty identity all principals are listed.
                if (!string.IsNullOrEmpty(appPoolIdentity)
                    && !identity.Equals(appPoolIdentity, StringComparison.OrdinalIgnoreCase))
                    continue;

                var rights = rule.FileSystemRights;
                // Checks from strongest to weakest, and each test needs every bit of that right. A
                // Modify rule also contains all Write bits but becomes "Modify" because that test
                // comes first. The ReadWrite set from BuildRule holds all Write bits but no
                // Delete, so it reads back as "ReadWrite"; ReadAndExecute reads back as "Read".
                var rightsStr = (rights & System.Security.AccessControl.FileSystemRights.FullControl)
                    == System.Security.AccessControl.FileSystemRights.FullControl ? "FullControl"
                    : (rights & System.Security.AccessControl.FileSystemRights.Modify)
                    == System.Security.AccessControl.FileSystemRights.Modify ? "Modify"
                    : (rights & System.Security.AccessControl.FileSystemRights.Write)
                    == System.Security.AccessControl.FileSystemRights.Write ? "ReadWrite"
                    : "Read";

                var typeStr = rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow
                    ? "Allow" : "Deny";

                entries.Add(new AclEntry(identity, rightsStr, typeStr));
            }

            // Keys on identity plus type, so an Allow row and a Deny row for one identity both
            // survive. An inherited "Read" and an explicit "Modify" for the same Allow key
            // collapse to the single "Modify" row.
            var deduped = entries
                .GroupBy(e => e.Identity + "|" + e.Type)
                .Select(g => g.OrderByDescending(e => RightsRank(e.Rights)).First())
                .ToList();

            // When the pool has no rule at all, a "Read"/"Allow" row is seeded so the dialog
            // starts with the pool listed.
            if (!string.IsNullOrEmpty(appPoolIdentity) && deduped.Count == 0)
                deduped.Add(new AclEntry(appPoolIdentity, "Read", "Allow"));

            return deduped;
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing path or denied access, returns one row whose identity
            // text carries the exception message.
            return [new AclEntry($"[Error reading ACL: {ex.Message}]", "Read", "Allow")];
        }
    }

    // True when LoadAcl would have listed this identity in the dialog for the given pool.
    private static bool ShownInDialog(string identity, string appPoolIdentity) =>
        string.IsNullOrEmpty(appPoolIdentity)
        || identity.Equals(appPoolIdentity, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Looks up the app pool identity again here, so the rules it removes follow the same filter
    /// LoadAcl used when the dialog opened.
    /// </summary>
    private async Task SavePermissionsAsync()
    {
        _permsSaving = true;
        var appPoolIdentity = GetAppPoolIdentity();
        try
        {
            if (_permsIsDir)
            {
                // Reads the current security descriptor, changes it only in memory, and writes it
                // back once with SetAccessControl below.
                var dirInfo  = new DirectoryInfo(_permsEntryPath);
                var security = dirInfo.GetAccessControl();

                // Remove the explicitly configured (non-inherited) rules that the dialog showed
                foreach (System.Security.AccessControl.FileSystemAccessRule existing
                    in security.GetAccessRules(true, false, typeof(System.Security.Principal.NTAccount)))
                    if (ShownInDialog(existing.IdentityReference.Value, appPoolIdentity))
                        security.RemoveAccessRule(existing);

                // Only explicit rules were removed just above; inherited ones stay. The dialog's
                // rows then replace the shown explicit rules, so a shown rule no longer listed is
                // dropped, while rules filtered out in LoadAcl are kept. Nothing reaches
                // disk until SetAccessControl, so if BuildRule throws partway through, the ACL on
                // disk is unchanged.
                foreach (var entry in _permsAcl)
                    security.AddAccessRule(BuildRule(entry, isDir: true));

                // The single write to disk for directories; exceptions from here go to the catch
                // below and leave the dialog open.
                dirInfo.SetAccessControl(security);
            }
            else
            {
                // Same sequence as the directory branch; BuildRule gets isDir false, so the new
                // file rules carry no inheritance flags.
                var fileInfo = new FileInfo(_permsEntryPath);
                var security = fileInfo.GetAccessControl();

                foreach (System.Security.AccessControl.FileSystemAccessRule existing
                    in security.GetAccessRules(true, false, typeof(System.Security.Principal.NTAccount)))
                    if (ShownInDialog(existing.IdentityReference.Value, appPoolIdentity))
                        security.RemoveAccessRule(existing);

                foreach (var entry in _permsAcl)
                    security.AddAccessRule(BuildRule(entry, isDir: false));

                fileInfo.SetAccessControl(security);
            }

            Snackbar.Add("Permissions updated.", Severity.Success);
            // The dialog closes only after a successful write; on failure it stays open with the
            // user's rows still in place, so they can retry.
            _permsOpen = false;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs on success and on failure, so the saving flag is always cleared.
            _permsSaving = false;
        }
        await Task.CompletedTask;
    }

    private static System.Security.AccessControl.FileSystemAccessRule BuildRule(AclEntry entry, bool isDir)
    {
        // Any string other than the three named ones, including "Read", becomes ReadAndExecute.
        // "ReadWrite" is built from single rights, where ListDirectory and CreateFiles share their
        // values with ReadData and WriteData. It grants reading and writing of data and attributes
        // but not Delete, ChangePermissions or TakeOwnership.
        var fsRights = entry.Rights switch
        {
            "FullControl" => System.Security.AccessControl.FileSystemRights.FullControl,
            "Modify"      => System.Security.AccessControl.FileSystemRights.Modify,
            "ReadWrite"   => System.Security.AccessControl.FileSystemRights.ListDirectory |
                             System.Security.AccessControl.FileSystemRights.CreateFiles |
                             System.Security.AccessControl.FileSystemRights.AppendData |
                             System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes |
                             System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes |
                             System.Security.AccessControl.FileSystemRights.ExecuteFile |
                             System.Security.AccessControl.FileSystemRights.ReadAttributes |
                             System.Security.AccessControl.FileSystemRights.WriteAttributes |
                             System.Security.AccessControl.FileSystemRights.ReadPermissions,
            _ => System.Security.AccessControl.FileSystemRights.ReadAndExecute
        };

        // Only the exact string "Deny" gives a deny rule; any other value is treated as Allow.
        var accessType = entry.Type == "Deny"
            ? System.Security.AccessControl.AccessControlType.Deny
            : System.Security.AccessControl.AccessControlType.Allow;

        // Resolve the identity — if it looks like an S-1-… SID, use it directly;
        // otherwise translate the friendly name to a SecurityIdentifier.
        System.Security.Principal.IdentityReference identity;
        // Text that starts with "S-1-" is parsed as a SID; if it is malformed, the
        // SecurityIdentifier constructor throws ArgumentException, which SavePermissionsAsync
        // reports.
        if (entry.Identity.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
        {
            identity = new System.Security.Principal.SecurityIdentifier(entry.Identity);
        }
        else
        {
            // Use NTAccount → translate to get a proper SecurityIdentifier.
            // IIS AppPool identities are NTAccounts of the form "IIS AppPool\PoolName"
            // and Windows can resolve them as long as the account exists on this machine.
            // If translation fails it means the account genuinely doesn't exist yet.
            var ntAccount = new System.Security.Principal.NTAccount(entry.Identity);
            try
            {
                identity = ntAccount.Translate(typeof(System.Security.Principal.SecurityIdentifier));
            }
            catch (System.Security.Principal.IdentityNotMappedException)
            {
                // Changes the mapping failure into a readable message, which SavePermissionsAsync
                // shows in the snackbar before anything is written.
                throw new InvalidOperationException(
                    $"Windows cannot resolve '{entry.Identity}'. " +
                    "Verify the account name is correct and exists on this server " +
                    "(e.g. the IIS app pool must be created before granting it permissions).");
            }
        }

        // Directory rules pass to subfolders and files; with PropagationFlags.None they also apply
        // to the directory itself.
        var inheritFlags = isDir
            ? System.Security.AccessControl.InheritanceFlags.ContainerInherit |
              System.Security.AccessControl.InheritanceFlags.ObjectInherit
            : System.Security.AccessControl.InheritanceFlags.None;

        return new System.Security.AccessControl.FileSystemAccessRule(
            identity, fsRights, inheritFlags,
            System.Security.AccessControl.PropagationFlags.None, accessType);
    }
}
