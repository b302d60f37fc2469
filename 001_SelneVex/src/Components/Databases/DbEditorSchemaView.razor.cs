/*
 * Shows and edits the schema of one database table: its columns, indexes and foreign keys, fetched
 * through the injected editor service for the instance, database and table given as parameters.
 * BuildRenderTree builds the render tree by hand. It hands each panel to its own builder and uses
 * small helpers that each open, set up and close one MudBlazor component. LoadAsync fills the
 * three lists; it runs on every parameter set and after each successful add or drop. Adding uses
 * two inline dialogs, opened by toolbar buttons that set boolean fields, while dropping first asks
 * for confirmation through the dialog service. Every service failure is caught and shown as an
 * error snackbar.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Services;

namespace SelneVex.Components.Databases;

public class DbEditorSchemaView : ComponentBase
{
    /// <summary>
    /// Raw SVG inner markup passed as the Icon string of a MudIcon, used the same way as the
    /// Icons.Material constants; it marks primary-key columns.
    /// </summary>
    private const string KeyIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M21,10h-8.35C11.83,7.67,9.61,6,7,6c-3.31,0-6,2.69-6,6s2.69,6,6,6c2.61,0,4.83-1.67,5.65-4H13l2,2l2-2l2,2l4-4.04L21,10z M7,15c-1.65,0-3-1.35-3-3c0-1.65,1.35-3,3-3s3,1.35,3,3C10,13.65,8.65,15,7,15z\"/></g>";

    /// <summary>
    /// Same form as KeyIcon; shown only for columns whose IsAutoIncrement is true.
    /// </summary>
    private const string AutoIncrementIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M19.03,3.56c-1.67-1.39-3.74-2.3-6.03-2.51v2.01c1.73,0.19,3.31,0.88,4.61,1.92L19.03,3.56z\"/><path d=\"M11,3.06V1.05C8.71,1.25,6.64,2.17,4.97,3.56l1.42,1.42C7.690,3.94,9.27,3.25,11,3.06z\"/><path d=\"M4.98,6.39L3.56,4.97C2.17,6.64,1.26,8.71,1.05,11h2.01C3.25,9.27,3.94,7.69,4.98,6.39z\"/><path d=\"M20.94,11h2.01c-0.21-2.29-1.12-4.36-2.51-6.03l-1.42,1.42C20.06,7.69,20.75,9.27,20.94,11z\"/><polygon points=\"7,12 10.44,13.56 12,17 13.56,13.56 17,12 13.56,10.44 12,7 10.44,10.44\"/><path d=\"M12,21c-3.11,0-5.85-1.59-7.46-4H7v-2H1v6h2v-2.7c1.99,2.84,5.27,4.7,9,4.7c4.87,0,9-3.17,10.44-7.56l-1.96-0.45 C19.25,18.48,15.92,21,12,21z\"/></g></g>";

    [Inject] private ISnackbar       Snackbar  { get; set; } = default!;
    [Inject] private IDialogService  DialogSvc { get; set; } = default!;
    /// <summary>
    /// Supplies all schema data and performs every add and drop; each call takes InstanceId, DbName
    /// and TableName.
    /// </summary>
    [Inject] private IDbEditorService Editor   { get; set; } = default!;

    /// <summary>
    /// The three parameters together identify the table; each new parameter set re-runs
    /// OnParametersSetAsync and reloads everything.
    /// </summary>
    [Parameter] public string InstanceId { get; set; } = "";
    [Parameter] public string DbName     { get; set; } = "";
    [Parameter] public string TableName  { get; set; } = "";

    /// <summary>
    /// LoadAsync replaces these as whole lists; _columns also supplies the choices in the add-index
    /// column picker.
    /// </summary>
    private List<ColumnInfo>    _columns = new();
    private List<IndexInfo>     _indexes = new();
    private List<ForeignKeyInfo> _fks   = new();
    /// <summary>
    /// Starts true, so the first render shows the progress bar rather than empty tables before the
    /// first load finishes.
    /// </summary>
    private bool _loading = true;

    // Add column dialog
    private bool   _showAddColumn;
    /// <summary>
    /// Bound to the add-column dialog fields and reset by OpenAddColumnAsync each time the dialog
    /// opens, so a cancelled entry does not reappear.
    /// </summary>
    private string _newColName     = "";
    private string _newColType     = "";
    private bool   _newColNullable = true;
    /// <summary>
    /// AddColumnAsync sends an empty or whitespace value here as a null default.
    /// </summary>
    private string _newColDefault  = "";

    // Add index dialog
    private bool                _showAddIndex;
    private string              _newIdxName   = "";
    /// <summary>
    /// Starts empty and is replaced wholesale by the multi-select's SelectedValuesChanged callback.
    /// </summary>
    private IEnumerable<string> _newIdxCols   = [];
    private bool                _newIdxUnique = false;

    /// <summary>
    /// Only the panel area switches between progress bar and panels. The two dialogs are emitted in
    /// both branches, so their visibility and typed input survive a reload. Sequence numbers 0–4,
    /// 100 and 110 are distinct at this level so the diff can match frames across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(0);
            builder.AddComponentParameter(1, "Indeterminate", true);
            builder.CloseComponent();
        }
        else
        {
            // MultiExpansion lets several panels stay open at once; only the columns panel starts
            // expanded.
            builder.OpenComponent<MudExpansionPanels>(2);
            builder.AddComponentParameter(3, "MultiExpansion", true);
            // All three panels go into one child-content fragment, each with its own sequence
            // range (0, 10, 20).
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(panels =>
            {
                BuildColumnsPanel(panels);
                BuildIndexesPanel(panels);
                BuildForeignKeysPanel(panels);
            }));
            builder.CloseComponent();
        }

        BuildAddColumnDialog(builder);
        BuildAddIndexDialog(builder);
    }

    private void BuildColumnsPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudExpansionPanel>(0);
        builder.AddComponentParameter(1, "Text", $"Columns ({_columns.Count})");
        builder.AddComponentParameter(2, "Expanded", true);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            AddToolbarButton(content, "Add Column", OpenAddColumnAsync);
            // The row template is curried: MudTable calls it with each column to get that row's
            // fragment. The seven AddCell calls must stay in the same order as the seven header
            // cells.
            AddTable(content, _columns,
                header =>
                {
                    AddHeaderCell(header, "Name");
                    AddHeaderCell(header, "Type");
                    AddHeaderCell(header, "Nullable");
                    AddHeaderCell(header, "Default");
                    AddHeaderCell(header, "PK");
                    AddHeaderCell(header, "Auto Inc");
                    // A null title yields an untitled header over the delete-button column.
                    AddHeaderCell(header, null);
                },
                col => row =>
                {
                    AddCell(row, cell =>
                    {
                        cell.OpenElement(0, "b");
                        cell.AddContent(1, col.Name);
                        cell.CloseElement();
                    });
                    AddCell(row, TextFragment(col.DataType));
                    AddCell(row, cell =>
                    {
                        if (col.IsNullable)
                            AddIcon(cell, Icons.Material.Filled.Check, Color.Success);
                    });
                    AddCell(row, cell =>
                    {
                        cell.OpenComponent<MudText>(0);
                        cell.AddComponentParameter(1, "Typo", Typo.caption);
                        // A null DefaultValue renders as empty text.
                        cell.AddComponentParameter(2, "ChildContent", TextFragment(col.DefaultValue));
                        cell.CloseComponent();
                    });
                    AddCell(row, cell =>
                    {
                        if (col.IsPrimaryKey)
                            AddIcon(cell, KeyIcon, Color.Warning);
                    });
                    AddCell(row, cell =>
                    {
                        if (col.IsAutoIncrement)
                            AddIcon(cell, AutoIncrementIcon, Color.Info);
                    });
                    // Primary-key columns get no delete button, so they cannot be dropped from
                    // this view.
                    AddCell(row, cell =>
                    {
                        // The lambda captures col, so each row's button drops its own column by
                        // name.
                        if (!col.IsPrimaryKey)
                            AddDeleteButton(cell, () => ConfirmDropColumnAsync(col.Name));
                    });
                });
        }));
        builder.CloseComponent();
    }

    private void BuildIndexesPanel(RenderTreeBuilder builder)
    {
        // Starts collapsed, since only the columns panel sets Expanded.
        builder.OpenComponent<MudExpansionPanel>(10);
        builder.AddComponentParameter(11, "Text", $"Indexes ({_indexes.Count})");
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(content =>
        {
            AddToolbarButton(content, "Add Index", OpenAddIndexAsync);
            AddTable(content, _indexes,
                header =>
                {
                    AddHeaderCell(header, "Name");
                    AddHeaderCell(header, "Unique");
                    AddHeaderCell(header, "Columns");
                    AddHeaderCell(header, null);
                },
                idx => row =>
                {
                    AddCell(row, TextFragment(idx.Name));
                    AddCell(row, cell =>
                    {
                        if (idx.IsUnique)
                            AddChip(cell, "UNIQUE", Color.Success);
                    });
                    // Column names are joined in list order with commas, e.g. ["a","b"] shows "a,
                    // b".
                    AddCell(row, TextFragment(string.Join(", ", idx.Columns)));
                    AddCell(row, cell =>
                    {
                        // An exact, case-sensitive comparison: only an index named exactly
                        // "PRIMARY" loses its delete button; any other casing still gets one.
                        if (idx.Name != "PRIMARY")
                            AddDeleteButton(cell, () => ConfirmDropIndexAsync(idx.Name));
                    });
                });
        }));
        builder.CloseComponent();
    }

    private void BuildForeignKeysPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudExpansionPanel>(20);
        builder.AddComponentParameter(21, "Text", $"Foreign Keys ({_fks.Count})");
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(content =>
        {
            // With no foreign keys, a caption replaces the table and return skips the AddTable
            // call.
            if (_fks.Count == 0)
            {
                content.OpenComponent<MudText>(0);
                content.AddComponentParameter(1, "Typo", Typo.caption);
                content.AddComponentParameter(2, "Color", Color.Secondary);
                content.AddComponentParameter(3, "ChildContent", TextFragment("No foreign keys defined."));
                content.CloseComponent();
                return;
            }

            AddTable(content, _fks,
                header =>
                {
                    AddHeaderCell(header, "Name");
                    AddHeaderCell(header, "Column");
                    AddHeaderCell(header, "References");
                    AddHeaderCell(header, "On Delete");
                    AddHeaderCell(header, "On Update");
                },
                fk => row =>
                {
                    AddCell(row, TextFragment(fk.Name));
                    AddCell(row, TextFragment(fk.Column));
                    // Shown as table.column, e.g. RefTable "users" and RefColumn "id" give
                    // "users.id".
                    AddCell(row, TextFragment(fk.RefTable + "." + fk.RefColumn));
                    // No color is passed, so AddChip leaves the chip's Color parameter unset.
                    AddCell(row, cell => AddChip(cell, fk.OnDelete, null));
                    AddCell(row, cell => AddChip(cell, fk.OnUpdate, null));
                });
        }));
        builder.CloseComponent();
    }

    private void BuildAddColumnDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(100);
        builder.AddComponentParameter(101, "Options", new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // Visibility is two-way. VisibleChanged writes the flag back when the dialog closes
        // itself, keeping _showAddColumn in step with what is on screen.
        builder.AddComponentParameter(102, "Visible", _showAddColumn);
        builder.AddComponentParameter(103, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v => _showAddColumn = v));
        builder.AddComponentParameter(104, "TitleContent", DialogTitle("Add Column"));
        builder.AddComponentParameter(105, "DialogContent", (RenderFragment)(content => AddGrid(content, grid =>
        {
            // Widths out of the 12-column grid: name fills a row, type (8) and nullable (4) share
            // one, and default fills another.
            AddGridItem(grid, 12, item => AddTextField(item, "Column Name", _newColName, v => _newColName = v));
            AddGridItem(grid, 8, item => AddTextField(item, "Data Type", _newColType, v => _newColType = v,
                "e.g. VARCHAR(255), INT, TEXT, DATETIME"));
            AddGridItem(grid, 4, item => AddCheckBox(item, "Nullable", _newColNullable, v => _newColNullable = v));
            AddGridItem(grid, 12, item => AddTextField(item, "Default Value (optional)", _newColDefault, v => _newColDefault = v));
        })));
        // Cancel only hides the dialog; Add runs AddColumnAsync, which hides it only on success.
        builder.AddComponentParameter(106, "DialogActions", BuildDialogActions(() => _showAddColumn = false, AddColumnAsync));
        builder.CloseComponent();
    }

    private void BuildAddIndexDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(110);
        builder.AddComponentParameter(111, "Options", new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        builder.AddComponentParameter(112, "Visible", _showAddIndex);
        builder.AddComponentParameter(113, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v => _showAddIndex = v));
        builder.AddComponentParameter(114, "TitleContent", DialogTitle("Add Index"));
        builder.AddComponentParameter(115, "DialogContent", (RenderFragment)(content => AddGrid(content, grid =>
        {
            AddGridItem(grid, 12, item => AddTextField(item, "Index Name", _newIdxName, v => _newIdxName = v));
            AddGridItem(grid, 12, item =>
            {
                // A multi-select whose options are the currently loaded column names; the chosen
                // values flow back into _newIdxCols.
                item.OpenComponent<MudSelect<string>>(0);
                item.AddComponentParameter(1, "MultiSelection", true);
                item.AddComponentParameter(2, "Label", "Columns");
                item.AddComponentParameter(3, "Variant", Variant.Outlined);
                item.AddComponentParameter(4, "Dense", true);
                item.AddComponentParameter(5, "SelectedValues", _newIdxCols);
                item.AddComponentParameter(6, "SelectedValuesChanged",
                    EventCallback.Factory.Create<IEnumerable<string>>(this, v => _newIdxCols = v));
                item.AddComponentParameter(7, "ChildContent", (RenderFragment)(options =>
                {
                    foreach (var c in _columns)
                    {
                        options.OpenComponent<MudSelectItem<string>>(0);
                        options.AddComponentParameter(1, "Value", c.Name);
                        options.AddComponentParameter(2, "ChildContent", TextFragment(c.Name));
                        options.CloseComponent();
                    }
                }));
                item.CloseComponent();
            });
            AddGridItem(grid, 12, item => AddCheckBox(item, "Unique", _newIdxUnique, v => _newIdxUnique = v));
        })));
        builder.AddComponentParameter(116, "DialogActions", BuildDialogActions(() => _showAddIndex = false, AddIndexAsync));
        builder.CloseComponent();
    }

    // ██████ Render helpers ██████

    private static RenderFragment TextFragment(object? value) => b => b.AddContent(0, value);

    /// <summary>
    /// An h6 title fragment, used as TitleContent by both dialogs.
    /// </summary>
    private static RenderFragment DialogTitle(string text) => b =>
    {
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.h6);
        b.AddComponentParameter(2, "ChildContent", TextFragment(text));
        b.CloseComponent();
    };

    /// <summary>
    /// Builds the shared action row: the first button runs cancel synchronously and the second
    /// awaits confirm. Both callbacks are created with this component as receiver, so it re-renders
    /// after each.
    /// </summary>
    private RenderFragment BuildDialogActions(Action cancel, Func<Task> confirm) => b =>
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, cancel));
        b.AddComponentParameter(2, "ChildContent", TextFragment("Cancel"));
        b.CloseComponent();

        b.OpenComponent<MudButton>(3);
        b.AddComponentParameter(4, "Variant", Variant.Filled);
        b.AddComponentParameter(5, "Color", Color.Primary);
        b.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, confirm));
        b.AddComponentParameter(7, "ChildContent", TextFragment("Add"));
        b.CloseComponent();
    };

    /// <summary>
    /// The click action is wrapped in an EventCallback on this component. After OpenAddColumnAsync
    /// or OpenAddIndexAsync sets its flag, the component re-renders and the dialog appears.
    /// </summary>
    private void AddToolbarButton(RenderTreeBuilder b, string text, Action onClick)
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "Variant", Variant.Filled);
        b.AddComponentParameter(2, "Color", Color.Primary);
        b.AddComponentParameter(3, "StartIcon", Icons.Material.Filled.Add);
        b.AddComponentParameter(4, "Size", Size.Small);
        b.AddComponentParameter(5, "Class", "mb-2");
        b.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.AddComponentParameter(7, "ChildContent", TextFragment(text));
        b.CloseComponent();
    }

    /// <summary>
    /// A generic wrapper around MudTable&lt;T&gt;: header supplies the header cells, and row is
    /// invoked once per item. Its sequence numbers start at 10.
    /// </summary>
    private static void AddTable<T>(RenderTreeBuilder b, IEnumerable<T> items, RenderFragment header, RenderFragment<T> row)
    {
        b.OpenComponent<MudTable<T>>(10);
        b.AddComponentParameter(11, "Items", items);
        b.AddComponentParameter(12, "Dense", true);
        b.AddComponentParameter(13, "Hover", true);
        b.AddComponentParameter(14, "HeaderContent", header);
        b.AddComponentParameter(15, "RowTemplate", row);
        b.CloseComponent();
    }

    private static void AddHeaderCell(RenderTreeBuilder b, string? title)
    {
        b.OpenComponent<MudTh>(0);
        if (title != null)
            b.AddComponentParameter(1, "ChildContent", TextFragment(title));
        b.CloseComponent();
    }

    /// <summary>
    /// Wraps any fragment in a MudTd. Cells whose fragment writes nothing, such as an unset flag,
    /// stay empty.
    /// </summary>
    private static void AddCell(RenderTreeBuilder b, RenderFragment content)
    {
        b.OpenComponent<MudTd>(0);
        b.AddComponentParameter(1, "ChildContent", content);
        b.CloseComponent();
    }

    private static void AddIcon(RenderTreeBuilder b, string icon, Color color)
    {
        b.OpenComponent<MudIcon>(0);
        b.AddComponentParameter(1, "Icon", icon);
        b.AddComponentParameter(2, "Color", color);
        b.AddComponentParameter(3, "Size", Size.Small);
        b.CloseComponent();
    }

    /// <summary>
    /// text is typed object? so foreign-key actions pass straight through TextFragment. Color is
    /// added only when given; otherwise the chip keeps its own default.
    /// </summary>
    private static void AddChip(RenderTreeBuilder b, object? text, Color? color)
    {
        b.OpenComponent<MudChip<string>>(0);
        b.AddComponentParameter(1, "Size", (Size?)Size.Small);
        if (color != null)
            b.AddComponentParameter(2, "Color", color);
        b.AddComponentParameter(3, "ChildContent", TextFragment(text));
        b.CloseComponent();
    }

    /// <summary>
    /// Delete icon button whose async handler is awaited through the EventCallback, so the
    /// component re-renders once the confirm-and-drop sequence finishes.
    /// </summary>
    private void AddDeleteButton(RenderTreeBuilder b, Func<Task> onClick)
    {
        b.OpenComponent<MudIconButton>(0);
        b.AddComponentParameter(1, "Icon", Icons.Material.Filled.Delete);
        b.AddComponentParameter(2, "Color", Color.Error);
        b.AddComponentParameter(3, "Size", Size.Small);
        b.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.CloseComponent();
    }

    private static void AddGrid(RenderTreeBuilder b, RenderFragment content)
    {
        b.OpenComponent<MudGrid>(0);
        b.AddComponentParameter(1, "Spacing", 2);
        b.AddComponentParameter(2, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// xs is the column span out of 12 in MudGrid.
    /// </summary>
    private static void AddGridItem(RenderTreeBuilder b, int xs, RenderFragment content)
    {
        b.OpenComponent<MudItem>(0);
        b.AddComponentParameter(1, "xs", xs);
        b.AddComponentParameter(2, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// Value is passed one way and ValueChanged calls the setter, which together bind the field two
    /// ways. The placeholder is set only when non-null.
    /// </summary>
    private void AddTextField(RenderTreeBuilder b, string label, string value, Action<string> setter, string? placeholder = null)
    {
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Underline", false);
        if (placeholder != null)
            b.AddComponentParameter(4, "Placeholder", placeholder);
        b.AddComponentParameter(5, "Value", value);
        b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, setter));
        b.CloseComponent();
    }

    /// <summary>
    /// Same binding pattern as AddTextField, for a bool.
    /// </summary>
    private void AddCheckBox(RenderTreeBuilder b, string label, bool value, Action<bool> setter)
    {
        b.OpenComponent<MudCheckBox<bool>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Value", value);
        b.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, setter));
        b.CloseComponent();
    }

    /// <summary>
    /// Runs on first render and whenever the parent passes parameters again, so switching tables
    /// reloads all three lists.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// The three queries run one after another. If one throws, lists already assigned keep their
    /// new data and the rest keep their previous contents. The error goes to a snackbar, and
    /// finally always clears _loading so the panels return.
    /// </summary>
    private async Task LoadAsync()
    {
        // Set before the first await, so the progress bar shows while the queries are pending.
        _loading = true;
        try
        {
            _columns = await Editor.GetColumnsAsync(InstanceId, DbName, TableName);
            _indexes = await Editor.GetIndexesAsync(InstanceId, DbName, TableName);
            _fks     = await Editor.GetForeignKeysAsync(InstanceId, DbName, TableName);
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally { _loading = false; }
    }

    // ██████ Columns ██████

    private void OpenAddColumnAsync()
    {
        // Resets every input to its default, then opens the dialog; nothing here awaits.
        _newColName     = "";
        _newColType     = "";
        _newColNullable = true;
        _newColDefault  = "";
        _showAddColumn  = true;
    }

    private async Task AddColumnAsync()
    {
        try
        {
            // A whitespace-only default becomes null: "  " is sent as null, while "0" is sent as
            // "0".
            var col = new ColumnDefinition(
                _newColName, _newColType, _newColNullable,
                string.IsNullOrWhiteSpace(_newColDefault) ? null : _newColDefault);
            await Editor.AddColumnAsync(InstanceId, DbName, TableName, col);
            Snackbar.Add("Column added.", Severity.Success);
            // The dialog closes only after the service call succeeds. On failure it stays open
            // with the typed values for another try.
            _showAddColumn = false;
            // Reload so the new column shows in the table and appears in the index picker.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    private async Task ConfirmDropColumnAsync(string colName)
    {
        // The dialog service shows a message box with a Drop button; awaiting Result waits for the
        // user's choice.
        var dlg = await DialogSvc.ShowAsync<MudMessageBox>("Confirm Drop Column",
            new DialogParameters<MudMessageBox>
            {
                { x => x.Message,      $"Drop column '{colName}'? All data in this column will be lost." },
                { x => x.YesText,      "Drop" },
                { x => x.CancelText,   "Cancel" },
            });
        var r = await dlg.Result;
        // Cancelling returns before any service call, so nothing is dropped.
        if (r.Canceled) return;

        try
        {
            await Editor.DropColumnAsync(InstanceId, DbName, TableName, colName);
            Snackbar.Add($"Column '{colName}' dropped.", Severity.Success);
            // Reload only after a successful drop; on failure the tables stay as they were.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    // ██████ Indexes ██████

    private void OpenAddIndexAsync()
    {
        // Clears the name, column selection and unique flag before showing the dialog.
        _newIdxName   = "";
        _newIdxCols   = [];
        _newIdxUnique = false;
        _showAddIndex = true;
    }

    private async Task AddIndexAsync()
    {
        try
        {
            // The selection is copied into a list. An empty selection is passed on as an empty
            // list, leaving the service to accept or reject it.
            await Editor.AddIndexAsync(InstanceId, DbName, TableName, _newIdxName, _newIdxCols.ToList(), _newIdxUnique);
            Snackbar.Add("Index added.", Severity.Success);
            // Same order as AddColumnAsync: hide the dialog only after success, then reload.
            _showAddIndex = false;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    private async Task ConfirmDropIndexAsync(string idxName)
    {
        // Unlike the column prompt, this message carries no data-loss warning.
        var dlg = await DialogSvc.ShowAsync<MudMessageBox>("Confirm Drop Index",
            new DialogParameters<MudMessageBox>
            {
                { x => x.Message,    $"Drop index '{idxName}'?" },
                { x => x.YesText,    "Drop" },
                { x => x.CancelText, "Cancel" },
            });
        var r = await dlg.Result;
        if (r.Canceled) return;
        try
        {
            // On success the dropped index disappears after the reload. On failure the service's
            // error message is shown and nothing reloads.
            await Editor.DropIndexAsync(InstanceId, DbName, TableName, idxName);
            Snackbar.Add($"Index '{idxName}' dropped.", Severity.Success);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }
}
