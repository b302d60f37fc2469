/*
 * Backs the file-manager page: it picks a base folder (the chosen domain's document root, or a
 * typed disk path for admins), lists it through the file-manager service, and runs copy, move,
 * delete, edit, create, rename, zip, extract, search, upload and download against paths relative
 * to that base. Every operation joins the item name onto _currentPath and passes the result with
 * _basePath, then calls RefreshAsync to reload the listing. Changing the base folder resets
 * clipboard, selection, current folder and search results. Uploads run in browser script, which
 * calls back into the JSInvokable methods, and Dispose releases the object reference those
 * callbacks use.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using MudBlazor;
using SelneVex.Services;

namespace SelneVex.Components.FileManager;

public partial class FileManagerPage : ComponentBase, IDisposable
{
    private List<FileEntry> _displayEntries => _allEntries;

    protected override async Task OnInitializedAsync()
    {
        // The setting is read as a long, so limits above int range are kept; uploads larger than
        // this are rejected before they are sent.
        _maxUploadBytes = Config.GetValue("Security:MaxUploadSizeBytes", 2_147_483_648L); // 2 GB default.

        try { _domains = await DomainService.GetDomainsAsync(); } catch { }

        // A domainId in the page address, for example ?domainId=7, preselects that domain and
        // loads its root; a missing, non-numeric, zero or negative value leaves the page with
        // nothing loaded.
        var uri = new Uri(Navigation.Uri);
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        if (int.TryParse(query["domainId"], out var incomingId) && incomingId > 0)
        {
            _domainId = incomingId;
            await OnDomainChangedAsync();
        }
    }

    private async Task OnDomainChangedAsync()
    {
        // When no domain matches or its document root is blank, _basePath ends up null and
        // RefreshAsync returns at once, so the listing stays as it was.
        var d = _domains.FirstOrDefault(d => d.Id == _domainId);
        var root = d?.DocumentRoot;
        _basePath = string.IsNullOrWhiteSpace(root) ? null! : root;
        _homeLabel = d?.Name ?? "root";
        _clipboard = null;
        _manualPath = string.Empty;
        _currentPath = string.Empty;
        _selectedItems.Clear();
        _searchResults = null;
        await RefreshAsync();
    }

    private async Task BrowseManualPathAsync()
    {
        if (string.IsNullOrWhiteSpace(_manualPath)) return;
        // Browsing an arbitrary disk path is an admin capability only.
        if (!string.Equals(CurrentUser.Role, "Admin", StringComparison.OrdinalIgnoreCase))
        {
            Snackbar.Add("Custom path browsing is restricted to Administrators.", Severity.Error);
            return;
        }
        // The typed path replaces the base folder, which makes IsCustomBasePath true, so upload
        // and download then refuse to run.
        _basePath = _manualPath.Trim();
        _clipboard = null;
        _currentPath = string.Empty;
        _selectedItems.Clear();
        _searchResults = null;
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Returns before touching _loading, so nothing is listed until a base folder has been
        // chosen.
        if (string.IsNullOrEmpty(_basePath)) return;
        _loading = true;
        // Re-renders before the await so the loading state shows while the listing is fetched.
        StateHasChanged();
        try
        {
            _allEntries = await FileManager.ListDirectoryAsync(_basePath, _currentPath);
            // The selection is cleared only on success; on failure the old entries and selection
            // stay and the error is shown.
            _selectedItems.Clear();
        }
        catch (Exception ex) { Snackbar.Add($"Failed to load: {ex.Message}", Severity.Error); }
        finally { _loading = false; }
    }

    // ── Navigation ────────────────────────────────────────────────────────

    private async Task NavigateToAsync(string path)
    {
        _currentPath = path;
        _searchResults = null;
        await RefreshAsync();
    }

    private async Task GoUpAsync()
    {
        // Drops the last segment, for example "a/b/c" becomes "a/b" and "a" becomes the root "",
        // while search results are kept.
        var idx = _currentPath.LastIndexOf('/');
        _currentPath = idx < 0 ? string.Empty : _currentPath[..idx];
        await RefreshAsync();
    }

    // ── Auswahl ───────────────────────────────────────────────────────────

    private void ToggleSelect(FileEntry entry)
    {
        // Remove returns false when the entry was not selected, so a single call either deselects
        // or selects it.
        if (!_selectedItems.Remove(entry)) _selectedItems.Add(entry);
    }

    // ── Kopieren / Einfügen ───────────────────────────────────────────────

    private void CopySelected() { _clipboard = [.. _selectedItems]; _clipboardSourcePath = _currentPath; _clipboardIsCut = false; Snackbar.Add($"{_clipboard.Count} item(s) copied to clipboard.", Severity.Info); }
    /// <summary>
    /// The source folder is stored with the clipboard so a paste after navigating can still rebuild
    /// each item's original path.
    /// </summary>
    private void CutSelected() { _clipboard = [.. _selectedItems]; _clipboardSourcePath = _currentPath; _clipboardIsCut = true; Snackbar.Add($"{_clipboard.Count} item(s) cut to clipboard.", Severity.Info); }
    /// <summary>
    /// Replaces the whole selection with this one entry, so the copy holds only it.
    /// </summary>
    private void CopySingle(FileEntry e) { _selectedItems = [e]; CopySelected(); }
    private void CutSingle(FileEntry e) { _selectedItems = [e]; CutSelected(); }

    private async Task PasteAsync()
    {
        if (_clipboard is null || !_clipboard.Any() || _basePath is null) return;
        int errors = 0;
        foreach (var item in _clipboard)
        {
            try
            {
                // The item keeps its name; only the folder changes, so pasting into the folder it
                // came from gives src == dst and that item is skipped with a warning.
                var src = Join(_clipboardSourcePath ?? "", item.Name);
                var dst = Join(_currentPath, item.Name);
                if (src == dst) { Snackbar.Add("Source and destination are the same.", Severity.Warning); continue; }

                if (_clipboardIsCut) await FileManager.MoveItemAsync(_basePath, src, dst);
                else await FileManager.CopyItemAsync(_basePath, src, dst);
            }
            catch (Exception ex) { Snackbar.Add($"Error: {ex.Message}", Severity.Error); errors++; }
        }

        // Skipped same-path items are not counted as errors, so the success message can appear
        // alongside those warnings.
        if (errors == 0) Snackbar.Add($"Paste complete.", Severity.Success);
        // A cut clipboard is emptied after one paste because its items have moved; a copied
        // clipboard stays for repeat pastes.
        if (_clipboardIsCut) _clipboard = null;
        await RefreshAsync();
    }

    // ── Löschen ───────────────────────────────────────────────────────────

    private async Task DeleteSelectedAsync()
    {
        if (!_selectedItems.Any()) return;

        // The dialog names at most three items, for example five selected gives "a, b, c + 2
        // more".
        var labels = string.Join(", ", _selectedItems.Select(i => i.Name).Take(3));
        var more = _selectedItems.Count > 3 ? $" + {_selectedItems.Count - 3} more" : "";
        var confirm = await DialogService.ShowMessageBox("Confirm Delete", $"Permanently delete {_selectedItems.Count} item(s)?\n{labels}{more}", "Delete", cancelText: "Cancel");
        if (confirm != true) return;

        // Iterates over a copy so the selection can change while deletes are awaited without
        // breaking the loop; a failed item is reported and the rest still run.
        foreach (var item in _selectedItems.ToList())
        {
            try { var rel = Join(_currentPath, item.Name); await FileManager.DeleteAsync(_basePath, rel); }
            catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }
        Snackbar.Add("Deleted.", Severity.Success);
        await RefreshAsync();
    }

    private async Task DeleteSingleAsync(FileEntry entry)
    {
        // Directories get an extra warning that their contents go too.
        var confirm = await DialogService.ShowMessageBox("Confirm Delete", $"Delete '{entry.Name}'?" + (entry.IsDirectory ? " All contents will be removed." : ""), "Delete", cancelText: "Cancel");
        if (confirm != true) return;
        try
        {
            var rel = Join(_currentPath, entry.Name);
            await FileManager.DeleteAsync(_basePath, rel);
            Snackbar.Add("Deleted.", Severity.Success);
            await RefreshAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    // ── Öffnen / Editor ───────────────────────────────────────────────────

    private async Task OpenItemAsync(FileEntry entry)
    {
        if (entry.IsDirectory)
        {
            await NavigateToAsync(Join(_currentPath, entry.Name));
        }
        else if (IsEditable(entry.Name))
        {
            await OpenEditorAsync(entry);
        }
        else
        {
            // Entries that are neither folders nor editable fall through to a download.
            await DownloadFile(entry.Name);
        }
    }

    private async Task OpenEditorAsync(FileEntry entry)
    {
        try
        {
            _editorRelPath = Join(_currentPath, entry.Name);
            _editorFileName = entry.Name;
            // The dialog opens only after the text is read, so a read error leaves it closed.
            _editorContent = await FileManager.ReadTextFileAsync(_basePath, _editorRelPath);
            _editorOpen = true;
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task SaveEditorAsync()
    {
        _editorSaving = true;
        try
        {
            await FileManager.WriteTextFileAsync(_basePath, _editorRelPath, _editorContent);
            Snackbar.Add($"'{_editorFileName}' saved.", Severity.Success);
            // The editor stays open with its content when the write fails, so edits are not lost.
            _editorOpen = false;
            await RefreshAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _editorSaving = false; }
    }

    // ── Eigenschaften ─────────────────────────────────────────────────────

    private void OpenPropertiesAsync(FileEntry entry)
    {
        _propsEntry = entry;
        _propsOpen = true;
    }

    // ── Neu erstellen ─────────────────────────────────────────────────────

    private void OpenNewFileDialogAsync()
    {
        _newFileName = "";
        _newFileOpen = true;
    }

    private async Task CreateFileConfirmAsync()
    {
        if (string.IsNullOrWhiteSpace(_newFileName)) return;
        try
        {
            var rel = Join(_currentPath, _newFileName);
            // The new file is created with empty content.
            await FileManager.CreateFileAsync(_basePath, rel, "");
            Snackbar.Add($"'{_newFileName}' created.", Severity.Success);
            _newFileOpen = false;
            _newFileName = "";
            await RefreshAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private void OpenNewFolderDialogAsync()
    {
        _newFolderName = "";
        _newFolderOpen = true;
    }

    private async Task CreateFolderConfirmAsync()
    {
        if (string.IsNullOrWhiteSpace(_newFolderName)) return;
        try
        {
            var rel = Join(_currentPath, _newFolderName);
            await FileManager.CreateDirectoryAsync(_basePath, rel);
            Snackbar.Add($"Folder '{_newFolderName}' created.", Severity.Success);
            _newFolderOpen = false;
            _newFolderName = "";
            await RefreshAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    // ── Umbenennen ────────────────────────────────────────────────────────

    private async Task RenameSelectedAsync()
    {
        // Rename works on exactly one selected item; zero or several do nothing.
        if (_selectedItems.Count != 1) return;
        OpenRenameDialogAsync(_selectedItems.First());
        await Task.CompletedTask;
    }

    private void OpenRenameDialogAsync(FileEntry entry)
    {
        _renameOldName = entry.Name;
        _renameNewName = entry.Name;
        _renameOpen = true;
    }

    private async Task RenameConfirmAsync()
    {
        // A blank name or an unchanged name closes nothing and calls no service.
        if (string.IsNullOrWhiteSpace(_renameNewName) || _renameNewName == _renameOldName) return;
        try
        {
            var oldRel = Join(_currentPath, _renameOldName);
            // Both names are joined to the same folder, so a rename never moves the item
            // elsewhere.
            var newRel = Join(_currentPath, _renameNewName);
            await FileManager.RenameAsync(_basePath, oldRel, newRel);
            Snackbar.Add("Renamed.", Severity.Success);
            _renameOpen = false;
            await RefreshAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    // ── Komprimieren ──────────────────────────────────────────────────────

    private void OpenCompressDialogAsync()
    {
        // One selected item proposes its own name plus ".zip", for example "site" gives
        // "site.zip"; otherwise "archive.zip".
        _compressName = _selectedItems.Count == 1
            ? _selectedItems.First().Name + ".zip"
            : "archive.zip";
        _compressOpen = true;
    }

    private async Task CompressConfirmAsync()
    {
        _compressBusy = true;
        try
        {
            // Select is lazy, so the paths are built from the selection when the service
            // enumerates them.
            var paths = _selectedItems.Select(i => Join(_currentPath, i.Name));
            // Clearing the name field falls back to "archive.zip"; the archive is written into the
            // current folder.
            var name = string.IsNullOrWhiteSpace(_compressName) ? "archive.zip" : _compressName;
            await FileManager.CompressAsync(_basePath, paths, Join(_currentPath, name));
            Snackbar.Add($"Compressed to {name}", Severity.Success);
            _compressOpen = false;
            await RefreshAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _compressBusy = false; }
    }

    // ── Extrahieren ───────────────────────────────────────────────────────

    private void OpenExtractDialogAsync()
    {
        // Only the first selected entry ending in ".zip", in any case, is used; with none the
        // dialog is not opened.
        var zipEntry = _selectedItems.FirstOrDefault(i => i.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
        if (zipEntry == null) return;
        _extractZipName = zipEntry.Name;
        _extractZipRel = Join(_currentPath, zipEntry.Name);
        _extractDest = string.Empty;  // Leer = aktuelles Verzeichnis
        _extractOpen = true;
    }

    private void ExtractSingleAsync(FileEntry entry)
    {
        _extractZipName = entry.Name;
        _extractZipRel = Join(_currentPath, entry.Name);
        _extractDest = string.Empty;
        _extractOpen = true;
    }

    private async Task ExtractConfirmAsync()
    {
        _extractBusy = true;
        try
        {
            // A blank destination extracts into the current folder; otherwise the text is treated
            // as a subfolder of it, for example "out" gives "a/out" from "a".
            var destRel = string.IsNullOrWhiteSpace(_extractDest) ? _currentPath : Join(_currentPath, _extractDest);

            await FileManager.ExtractAsync(_basePath, _extractZipRel, destRel);
            Snackbar.Add("Extracted successfully.", Severity.Success);
            _extractOpen = false;
            await RefreshAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _extractBusy = false; }
    }

    // ── Suche ─────────────────────────────────────────────────────────────

    private void ToggleSearch()
    {
        _searchOpen = !_searchOpen;
        // Closing the search panel also discards the query and results.
        if (!_searchOpen) ClearSearch();
    }

    private async Task RunSearchAsync()
    {
        // A blank query or no base folder returns before the loading flag is set.
        if (string.IsNullOrWhiteSpace(_searchQuery) || _basePath is null) return;
        _loading = true;
        StateHasChanged();
        try
        {
            // Searched from the current folder, so the results' relative names join to it like listed entries.
            _searchResults = await FileManager.SearchAsync(string.IsNullOrEmpty(_currentPath) ? _basePath : PathGuard.SafeResolvePath(_basePath, _currentPath), _searchQuery, _searchRecursive);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _loading = false; }
    }

    private async Task OnSearchKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await RunSearchAsync();
    }

    private void ClearSearch()
    {
        _searchResults = null;
        _searchQuery = string.Empty;
    }

    // ── Upload ────────────────────────────────────────────────────────────

    private async Task TriggerUploadPickerAsync()
    {
        // Null or 0 for the domain id both mean no domain, as does a missing base folder.
        if (_domainId is null or 0 || _basePath == null)
        {
            Snackbar.Add("Select a domain first.", Severity.Warning);
            return;
        }
        // The upload target is named by domain id and folder, not by _basePath, so it is only
        // offered while the base is that domain's document root.
        if (IsCustomBasePath()) { Snackbar.Add("Upload is only available inside the domain's document root.", Severity.Warning); return; }
        await JS.InvokeVoidAsync("solrovexFileUpload.trigger", "solrovex-file-upload-input");
    }

    // Called when the hidden file input reports a new selection.
    private async Task OnUploadInputChangedAsync()
    {
        // Repeats the picker's checks because the input can change without going through
        // TriggerUploadPickerAsync.
        if (_domainId is null or 0 || _basePath == null || IsCustomBasePath()) return;

        var picked = await JS.InvokeAsync<PickedFile[]>("solrovexFileUpload.listSelected", "solrovex-file-upload-input");
        var rejects = new List<string>();
        var accepted = new List<string>();
        foreach (var f in picked)
        {
            // Trailing dots and spaces are stripped before taking the extension, so "x.php. " is
            // checked as ".php".
            var cleanName = f.Name.TrimEnd('.', ' ');
            var ext = Path.GetExtension(cleanName).ToLowerInvariant();
            if (_blockedUploadExtensions.Contains(ext)) { rejects.Add($"{f.Name}: extension '{ext}' is blocked"); continue; }
            // Example: a limit of 2147483648 bytes shows as "2.00 GB" in the message.
            if (f.Size > _maxUploadBytes) { rejects.Add($"{f.Name}: {FormatSize(f.Size)} exceeds the {FormatSize(_maxUploadBytes)} limit"); continue; }
            accepted.Add(f.Name);
        }
        if (rejects.Count > 0)
        {
            foreach (var r in rejects) Snackbar.Add(r, Severity.Error);
            // Only when every picked file is rejected does the upload stop and the selection get
            // cleared; if some pass, the upload call below sends only the accepted names.
            if (accepted.Count == 0)
            {
                await JS.InvokeVoidAsync("solrovexFileUpload.clearSelection", "solrovex-file-upload-input");
                return;
            }
        }

        _uploadBusy = true;
        // One reference is created and reused for every later upload; Dispose releases it.
        _uploadRef ??= DotNetObjectReference.Create(this);
        StateHasChanged();

        try
        {
            // Only accepted names are sent; the script then reports back through the three
            // JSInvokable methods below.
            await JS.InvokeVoidAsync("solrovexFileUpload.upload",
                "solrovex-file-upload-input", _domainId.Value, _currentPath, _uploadRef, accepted);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Upload error: {ex.Message}", Severity.Error);
            // A failed invocation is the only path here that clears the busy flag, since no finish
            // callback will follow.
            _uploadBusy = false;
            StateHasChanged();
        }
    }

    [JSInvokable]
    public Task OnUploadProgress(string fileName, int percent)
    {
        // Keyed by file name, so a repeated report for the same file overwrites its previous
        // percentage.
        _uploadProgress[fileName] = percent;
        StateHasChanged();
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task OnUploadResult(string fileName, bool ok, string message)
    {
        // The file's progress entry is dropped whether it succeeded or failed.
        _uploadProgress.Remove(fileName);
        if (ok)
            Snackbar.Add($"Uploaded: {fileName}", Severity.Success);
        else
            Snackbar.Add($"Upload failed for {fileName}: {message}", Severity.Error);
        StateHasChanged();
        return Task.CompletedTask;
    }

    [JSInvokable]
    public async Task OnUploadFinished()
    {
        // Busy state and all progress entries are reset before the listing reloads to show the
        // uploaded files.
        _uploadBusy = false;
        _uploadProgress.Clear();
        await RefreshAsync();
        StateHasChanged();
    }

    public void Dispose()
    {
        _uploadRef?.Dispose();
        // Setting the field to null makes a second Dispose call do nothing.
        _uploadRef = null;
    }

    // ── Datei-Download ────────────────────────────────────────────────────

    private async Task DownloadFile(string name)
    {
        if (IsCustomBasePath()) { Snackbar.Add("Download is only available inside the domain's document root.", Severity.Warning); return; }
        // The joined relative path is escaped so slashes and spaces survive as one query value,
        // for example "a b/c" becomes "a%20b%2Fc".
        var rel = Uri.EscapeDataString(Join(_currentPath, name));
        // DomainId via Query-String
        var url = $"/api/files/download?domainId={_domainId ?? 0}&path={rel}";
        // Calls the browser's window.open to fetch the file in a new tab.
        await JS.InvokeVoidAsync("open", url, "_blank");
    }

    // ── Hilfsmethoden ─────────────────────────────────────────────────────

    private static string Join(string folder, string name) => string.IsNullOrEmpty(folder) ? name : $"{folder}/{name}";

    /// <summary>
    /// True whenever _basePath differs from the selected domain's document root, for example after
    /// BrowseManualPathAsync.
    /// </summary>
    private bool IsCustomBasePath() => _basePath != _domains.FirstOrDefault(d => d.Id == _domainId)?.DocumentRoot;

    /// <summary>
    /// Thresholds are powers of 1024, for example 1536 gives "1.5 KB" and 3221225472 gives "3.00
    /// GB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / 1024.0 / 1024:F1} MB";
        return $"{bytes / 1024.0 / 1024 / 1024:F2} GB";
    }

    private List<BreadcrumbItem> _breadcrumbs
    {
        get
        {
            // The root item is disabled when already at the root; each segment's href is the path
            // up to it, for example "a/b" gives root, "a" and "a/b", with the last disabled.
            var items = new List<BreadcrumbItem> { new("root", "", string.IsNullOrEmpty(_currentPath)) };
            if (!string.IsNullOrEmpty(_currentPath))
            {
                var parts = _currentPath.Split('/');
                for (int i = 0; i < parts.Length; i++)
                {
                    var href = string.Join("/", parts[..(i + 1)]);
                    items.Add(new(parts[i], href, i == parts.Length - 1));
                }
            }
            return items;
        }
    }

    /// <summary>
    /// Yields nothing at the root; depth counts from 1, so "a/b" gives ("a", "a", 1) and ("b",
    /// "a/b", 2).
    /// </summary>
    private IEnumerable<(string Name, string Href, int Depth)> GetBreadcrumbSegments()
    {
        if (string.IsNullOrEmpty(_currentPath)) yield break;
        var parts = _currentPath.Split('/');
        for (int i = 0; i < parts.Length; i++)
            yield return (parts[i], string.Join("/", parts[..(i + 1)]), i + 1);
    }

    /// <summary>
    /// Cuts to max characters and appends "...", for example "abcdef" with max 3 gives "abc...".
    /// </summary>
    private static string TruncateName(string name, int max) => name.Length > max ? name[..max] + "..." : name;

    /// <summary>
    /// The extension is upper-cased first, so matching ignores case; an unknown one such as ".gz"
    /// gives "GZ File" and no extension gives "File".
    /// </summary>
    private static string GetFileTypeLabel(FileEntry e)
    {
        if (e.IsDirectory) return "Folder";
        var ext = Path.GetExtension(e.Name).ToUpperInvariant().TrimStart('.');
        return ext switch
        {
            "PHP"            => "PHP Script",
            "HTM" or "HTML"  => "HTML",
            "CSS"            => "Stylesheet",
            "JS"             => "JavaScript",
            "TS"             => "TypeScript",
            "JSON"           => "JSON",
            "XML"            => "XML",
            "ZIP"            => "ZIP Archive",
            "RAR"            => "RAR Archive",
            "SQL"            => "SQL Script",
            "GIF" or "JPG" or "PNG" or "SVG" or "JPEG" or "WEBP" => "Image",
            "PDF"            => "PDF",
            "TXT"            => "Text",
            "MD"             => "Markdown",
            "LOG"            => "Log File",
            ""               => "File",
            _                => $"{ext} File"
        };
    }
}
