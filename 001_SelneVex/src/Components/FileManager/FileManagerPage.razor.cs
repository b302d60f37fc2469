/*
 * Holds the state of a Blazor page at /files that requires an authorized user: the chosen domain
 * and current directory, a copy-or-cut clipboard, an upload limit, and open, busy or saving flags
 * for its dialogs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using MudBlazor;
using SelneVex.Services;

namespace SelneVex.Components.FileManager;

[Microsoft.AspNetCore.Authorization.Authorize]
[Route("/files")]
public partial class FileManagerPage : ComponentBase, IDisposable
{
    private int? _domainId;
    private string _basePath = "";          // current directory, relative to the chosen domain root
    /// <summary>
    /// Starts true, so the page begins in its loading state.
    /// </summary>
    private bool _loading = true;

    // clipboard (copy/cut/paste)
    private List<FileEntry>? _clipboard;
    private string _clipboardSourcePath = "";
    private bool _clipboardIsCut;

    // upload
    private bool _showUploadRules;
    private long _maxUploadBytes;

    // modals
    private bool _searchOpen;
    private List<FileEntry>? _searchResults;
    private bool _editorOpen;
    private bool _editorSaving;
    private bool _propsOpen;
    private FileEntry? _propsEntry;
    private bool _newFileOpen;
    private bool _newFolderOpen;
    private bool _renameOpen;
    private bool _compressOpen;
    private bool _compressBusy;
    private bool _extractOpen;
    private bool _extractBusy;
    private bool _permsOpen;
    private bool _permsIsDir;
    private bool _permsSaving;
    private bool _uploadBusy;
    /// <summary>
    /// A DotNetObjectReference lets JavaScript call back into this component, and it is released by
    /// disposing it.
    /// </summary>
    private DotNetObjectReference<FileManagerPage>? _uploadRef;
}
