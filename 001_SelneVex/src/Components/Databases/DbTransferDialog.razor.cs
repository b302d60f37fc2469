/*
 * Renders a MudBlazor dialog with an export panel and an import panel for one hosted database,
 * chosen by the Engine, InstanceId and DbName parameters. Export builds a query-string URL and
 * asks a browser-side JavaScript function to download it. Import keeps the file picked in the
 * upload control in _file, then checks ownership and streams that file into the transfer service.
 * While an import runs, _busy disables every button and shows a progress bar. On success the
 * dialog closes with a true result; on failure it stays open with an error snackbar.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using SelneVex.Services;

#pragma warning disable ASP0006
#pragma warning disable CS8620

namespace SelneVex.Components.Databases
{
    /// <summary>
    /// The markup is built by hand in BuildRenderTree instead of a .razor template, so all layout,
    /// state flags and handlers live in this one class.
    /// </summary>
    public class DbTransferDialog : ComponentBase
    {
        /// <summary>
        /// SVG path markup passed as the Icon or StartIcon parameter of MudIcon and MudButton; the
        /// strings are used verbatim.
        /// </summary>
        private const string TitleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 3L5 6.99h3V14h2V6.99h3L9 3zm7 14.01V10h-2v7.01h-3L15 21l4-3.99h-3z\"/>";
        private const string ExportHeaderIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z\"/>";
        private const string ExportButtonIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>";
        private const string ImportHeaderIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16h6v-6h4l-7-7-7 7h4zm-4 2h14v2H5z\"/>";
        private const string ChooseFileIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16.5 6v11.5c0 2.21-1.79 4-4 4s-4-1.79-4-4V5c0-1.38 1.12-2.5 2.5-2.5s2.5 1.12 2.5 2.5v10.5c0 .55-.45 1-1 1s-1-.45-1-1V6H10v9.5c0 1.38 1.12 2.5 2.5 2.5s2.5-1.12 2.5-2.5V5c0-2.21-1.79-4-4-4S7 2.79 7 5v12.5c0 3.04 2.46 5.5 5.5 5.5s5.5-2.46 5.5-5.5V6h-1.5z\"/>";
        private const string ImportButtonIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M5,10h4v6h6v-6h4l-7-7L5,10z\"/></g>";

        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        /// <summary>
        /// Used only by ImportAsync, which treats an UnauthorizedAccessException from any awaited
        /// step as an access denial.
        /// </summary>
        [Inject] private IHostedDatabaseService Owner { get; set; } = default!;
        [Inject] private IDbTransferService Transfer { get; set; } = default!;
        /// <summary>
        /// Cascaded by the MudBlazor dialog host; the Close button cancels through it, and a
        /// successful import closes through it with a result.
        /// </summary>
        [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = default!;

        /// <summary>
        /// Compared by exact, case-sensitive equality with "MongoDB" in ImportAccept, so only that
        /// spelling switches the accepted extension.
        /// </summary>
        [Parameter] public string Engine { get; set; } = "";
        [Parameter] public string InstanceId { get; set; } = "";
        [Parameter] public string DbName { get; set; } = "";

        /// <summary>
        /// Holds the most recent pick from the upload control and is never cleared, so after a
        /// failed import the same file stays selected and the import button stays visible.
        /// </summary>
        private IBrowserFile? _file;
        /// <summary>
        /// Set only by ImportAsync; export never sets it, so export leaves the buttons enabled.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Computed on each read, so every render calls Transfer.ArtifactInfo once for each place
        /// the extension appears.
        /// </summary>
        private string ArtifactExt => Transfer.ArtifactInfo(Engine).FileExt;
        /// <summary>
        /// For Engine "MongoDB" the picker filters on ".json" whatever ArtifactExt returns; for any
        /// other engine it filters on the export extension. The picker label still uses
        /// ArtifactExt.
        /// </summary>
        private string ImportAccept => Engine == "MongoDB" ? ".json" : ArtifactExt;

        /// <summary>
        /// Sequence numbers are fixed literals per source position so Blazor's diff can match
        /// frames between renders; renumbering or reusing one changes how the tree is diffed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);

            builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(2);
                title.AddComponentParameter(3, "Typo", Typo.h6);
                title.AddAttribute(4, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenComponent<MudIcon>(5);
                    text.AddComponentParameter(6, "Icon", TitleIcon);
                    text.AddComponentParameter(7, "Class", "mr-1");
                    text.CloseComponent();
                    // Static text goes in as markup, while DbName goes through AddContent so it is
                    // HTML-encoded as plain text.
                    text.AddMarkupContent(8, " Import / Export — ");
                    text.AddContent(9, DbName);
                }));
                title.CloseComponent();
            }));

            builder.AddAttribute(10, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudGrid>(11);
                content.AddComponentParameter(12, "Spacing", 3);
                content.AddAttribute(13, "ChildContent", (RenderFragment)(grid =>
                {
                    // Export column
                    grid.OpenComponent<MudItem>(14);
                    // Each column spans the full width at xs and half at md and above, so the two
                    // panels stack on narrow screens and sit side by side on wider ones.
                    grid.AddComponentParameter(15, "xs", 12);
                    grid.AddComponentParameter(16, "md", 6);
                    grid.AddAttribute(17, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudPaper>(18);
                        item.AddComponentParameter(19, "Elevation", 1);
                        item.AddComponentParameter(20, "Class", "pa-4");
                        item.AddComponentParameter(21, "Style", "height:100%");
                        item.AddAttribute(22, "ChildContent", (RenderFragment)(paper =>
                        {
                            paper.OpenComponent<MudText>(23);
                            paper.AddComponentParameter(24, "Typo", Typo.subtitle1);
                            paper.AddComponentParameter(25, "Class", "mb-2");
                            paper.AddAttribute(26, "ChildContent", (RenderFragment)(heading =>
                            {
                                heading.OpenComponent<MudIcon>(27);
                                heading.AddComponentParameter(28, "Icon", ExportHeaderIcon);
                                heading.AddComponentParameter(29, "Class", "mr-1");
                                heading.CloseComponent();
                                heading.AddMarkupContent(30, "Export");
                            }));
                            paper.CloseComponent();

                            paper.OpenComponent<MudText>(32);
                            paper.AddComponentParameter(33, "Typo", Typo.caption);
                            paper.AddComponentParameter(34, "Class", "mb-3");
                            paper.AddAttribute(35, "ChildContent", (RenderFragment)(caption =>
                            {
                                caption.AddMarkupContent(36, "Downloads a native ");
                                caption.AddContent(37, ArtifactExt);
                                caption.AddMarkupContent(38, " dump of the entire database.");
                            }));
                            paper.CloseComponent();

                            paper.OpenComponent<MudButton>(40);
                            paper.AddComponentParameter(41, "Variant", Variant.Filled);
                            paper.AddComponentParameter(42, "Color", Color.Primary);
                            paper.AddComponentParameter(43, "FullWidth", true);
                            paper.AddComponentParameter(44, "StartIcon", ExportButtonIcon);
                            // Created with this component as receiver, so Blazor re-renders the
                            // dialog after the handler runs.
                            paper.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
                            paper.AddComponentParameter(46, "Disabled", _busy);
                            paper.AddAttribute(47, "ChildContent", (RenderFragment)(label =>
                            {
                                label.AddMarkupContent(48, "Export ");
                                label.AddContent(49, ArtifactExt);
                            }));
                            paper.CloseComponent();
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    // Import column
                    grid.OpenComponent<MudItem>(51);
                    grid.AddComponentParameter(52, "xs", 12);
                    grid.AddComponentParameter(53, "md", 6);
                    grid.AddAttribute(54, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudPaper>(55);
                        item.AddComponentParameter(56, "Elevation", 1);
                        item.AddComponentParameter(57, "Class", "pa-4");
                        item.AddComponentParameter(58, "Style", "height:100%");
                        item.AddAttribute(59, "ChildContent", (RenderFragment)(paper =>
                        {
                            paper.OpenComponent<MudText>(60);
                            paper.AddComponentParameter(61, "Typo", Typo.subtitle1);
                            paper.AddComponentParameter(62, "Class", "mb-2");
                            paper.AddAttribute(63, "ChildContent", (RenderFragment)(heading =>
                            {
                                heading.OpenComponent<MudIcon>(64);
                                heading.AddComponentParameter(65, "Icon", ImportHeaderIcon);
                                heading.AddComponentParameter(66, "Class", "mr-1");
                                heading.CloseComponent();
                                heading.AddMarkupContent(67, "Import");
                            }));
                            paper.CloseComponent();

                            paper.OpenComponent<MudAlert>(69);
                            paper.AddComponentParameter(70, "Severity", Severity.Warning);
                            paper.AddComponentParameter(71, "Dense", true);
                            paper.AddComponentParameter(72, "Class", "mb-3");
                            paper.AddAttribute(73, "ChildContent", (RenderFragment)(alert =>
                            {
                                alert.AddMarkupContent(74, "Importing overwrites existing data in ");
                                alert.OpenElement(75, "b");
                                // Added as content inside the b element, so a database name
                                // containing markup characters renders as text.
                                alert.AddContent(76, DbName);
                                alert.CloseElement();
                                alert.AddMarkupContent(77, ".");
                            }));
                            paper.CloseComponent();

                            // Typed for a single IBrowserFile with MaximumFileCount 1, so
                            // FilesChanged hands OnFileSelected one file rather than a list.
                            paper.OpenComponent<MudFileUpload<IBrowserFile>>(79);
                            paper.AddComponentParameter(80, "FilesChanged", EventCallback.Factory.Create<IBrowserFile>(this, OnFileSelected));
                            paper.AddComponentParameter(81, "Accept", ImportAccept);
                            paper.AddComponentParameter(82, "MaximumFileCount", 1);
                            paper.AddAttribute(83, "ActivatorContent", (RenderFragment)(activator =>
                            {
                                activator.OpenComponent<MudButton>(84);
                                activator.AddComponentParameter(85, "Variant", Variant.Outlined);
                                activator.AddComponentParameter(86, "FullWidth", true);
                                activator.AddComponentParameter(87, "StartIcon", ChooseFileIcon);
                                activator.AddComponentParameter(88, "Disabled", _busy);
                                activator.AddAttribute(89, "ChildContent", (RenderFragment)(label =>
                                {
                                    // Shows "Choose <ext> file" until a file is picked, then the
                                    // picked file's name.
                                    label.AddContent(90, _file == null ? "Choose " + ArtifactExt + " file" : _file.Name);
                                }));
                                activator.CloseComponent();
                            }));
                            paper.CloseComponent();

                            // The import button exists only once a file is chosen, which normally
                            // keeps ImportAsync from running with a null _file; ImportAsync still
                            // checks for null.
                            if (_file != null)
                            {
                                paper.OpenComponent<MudButton>(91);
                                paper.AddComponentParameter(92, "Variant", Variant.Filled);
                                paper.AddComponentParameter(93, "Color", Color.Error);
                                paper.AddComponentParameter(94, "FullWidth", true);
                                paper.AddComponentParameter(95, "Class", "mt-2");
                                paper.AddComponentParameter(96, "StartIcon", ImportButtonIcon);
                                paper.AddComponentParameter(97, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportAsync));
                                paper.AddComponentParameter(98, "Disabled", _busy);
                                paper.AddAttribute(99, "ChildContent", (RenderFragment)(label =>
                                {
                                    // The entity is written as &amp; because markup content is
                                    // emitted as raw HTML.
                                    label.AddMarkupContent(100, "Import &amp; Overwrite");
                                }));
                                paper.CloseComponent();
                            }
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                content.CloseComponent();

                // The indeterminate progress bar appears only while _busy is true, that is, during
                // ImportAsync.
                if (_busy)
                {
                    content.OpenComponent<MudProgressLinear>(101);
                    content.AddComponentParameter(102, "Indeterminate", true);
                    content.AddComponentParameter(103, "Class", "mt-3");
                    content.CloseComponent();
                }
            }));

            builder.AddAttribute(104, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(105);
                // Cancel closes the dialog without a result; it is disabled while busy, so this
                // button cannot dismiss the dialog mid-import.
                actions.AddComponentParameter(106, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
                actions.AddComponentParameter(107, "Disabled", _busy);
                actions.AddAttribute(108, "ChildContent", (RenderFragment)(label =>
                {
                    label.AddContent(109, "Close");
                }));
                actions.CloseComponent();
            }));

            builder.CloseComponent();
        }

        /// <summary>
        /// Replaces any earlier pick. The Accept filter only shapes the browser's picker, and the
        /// method checks neither extension nor size.
        /// </summary>
        private void OnFileSelected(IBrowserFile file) => _file = file;

        /// <summary>
        /// Unlike ImportAsync, it neither sets _busy nor calls AssertOwnershipAsync; it only hands
        /// the browser a URL and a file name.
        /// </summary>
        private async Task ExportAsync()
        {
            // Each value is escaped separately so reserved characters cannot break the query.
            // Engine "MongoDB", InstanceId "i1" and DbName "a&b" give
            // /api/dbtransfer/export?engine=MongoDB&instance=i1&db=a%26b.
            var url = $"/api/dbtransfer/export?engine={Uri.EscapeDataString(Engine)}&instance={Uri.EscapeDataString(InstanceId)}&db={Uri.EscapeDataString(DbName)}";
            // The second argument is the suggested download name. DbName "sales" with ArtifactExt
            // ".json" gives "sales.json".
            await JS.InvokeVoidAsync("solrovexDownload", url, DbName + ArtifactExt);
            // Runs once the JavaScript call returns, so it reports only that the download was
            // handed to the browser, not whether the server produced a dump.
            Snackbar.Add("Export started — your download will begin shortly.", Severity.Info);
        }

        private async Task ImportAsync()
        {
            if (_file == null) return;
            // Blazor re-renders when the handler first yields at an await, so the disabled buttons
            // and progress bar show while the import is in flight.
            _busy = true;
            try
            {
                // Ownership is asserted before the file stream is opened, so a denial skips
                // reading the upload and goes straight to the catch blocks.
                await Owner.AssertOwnershipAsync(Engine, InstanceId, DbName);
                // The 2L literal keeps the product in long arithmetic: 2 × 1024 × 1024 × 1024 =
                // 2,147,483,648 bytes (2 GiB), one more than int.MaxValue, so an int product would
                // overflow. A larger file fails while being read, and the general catch reports it
                // as "Import failed". Await using disposes the stream when the method exits.
                await using var stream = _file.OpenReadStream(2L * 1024 * 1024 * 1024);
                var r = await Transfer.ImportAsync(Engine, InstanceId, DbName, stream, _file.Name);
                // Success closes the dialog with Ok(true) for the caller. A failure result only
                // shows its message and leaves the dialog open, with _file kept, for a retry.
                if (r.Success) { Snackbar.Add(r.Message, Severity.Success); MudDialog.Close(DialogResult.Ok(true)); }
                else Snackbar.Add(r.Message, Severity.Error);
            }
            catch (UnauthorizedAccessException) { Snackbar.Add("You do not have access to this database.", Severity.Error); }
            catch (Exception ex) { Snackbar.Add("Import failed: " + ex.Message, Severity.Error); }
            finally { _busy = false; }
        }
    }
}
