/*
 * Adds to the file manager page component a private nested record that pairs a file name with its
 * size.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using MudBlazor;
using SelneVex.Components.Shared;
using SelneVex.Data;
using SelneVex.Models;

namespace SelneVex.Components.FileManager;

public partial class FileManagerPage : ComponentBase, IDisposable
{
    /// <summary>
    /// As a positional record, two instances with equal name and size compare equal.
    /// </summary>
    private record PickedFile(string Name, long Size);
}
