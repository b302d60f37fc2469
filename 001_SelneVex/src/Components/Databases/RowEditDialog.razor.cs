/*
 * Backs a MudBlazor dialog that edits or inserts one table row held as strings keyed by column
 * name. Parameters are split into a text map and a checkbox map by column type; Submit merges them
 * back into one dictionary and closes the dialog with it as an Ok result.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using SelneVex.Services;

namespace SelneVex.Components.Databases
{
    public partial class RowEditDialog : ComponentBase
    {
        [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = null!;
        [Parameter] public Dictionary<string, string>? Row { get; set; }
        [Parameter] public List<ColumnInfo> Columns { get; set; } = new();
        [Parameter] public bool IsInsert { get; set; }

        private Dictionary<string, string> _values = new();
        private Dictionary<string, bool> _bools = new();

        protected override void OnParametersSet()
        {
            // Both maps are rebuilt, so local edits are lost whenever parameters are set again; a
            // null Row gives null text and false booleans.
            _values = new Dictionary<string, string>();
            _bools = new Dictionary<string, bool>();
            foreach (var c in Columns)
            {
                var raw = Row?.GetValueOrDefault(c.Name);
                if (IsBool(c.DataType))
                    _bools[c.Name] = raw == "1" || raw == "true" || raw == "True";
                else
                    _values[c.Name] = raw;
            }
        }

        private void Submit()
        {
            var result = new Dictionary<string, string>();
            foreach (var c in Columns)
            {
                // Auto-increment primary keys are left out when editing but kept on insert.
                if (!IsInsert && c.IsPrimaryKey && c.IsAutoIncrement) continue;
                if (IsBool(c.DataType))
                    result[c.Name] = _bools.TryGetValue(c.Name, out var b) ? (b ? "1" : "0") : "0";
                else
                    result[c.Name] = _values.TryGetValue(c.Name, out var v) ? v : null;
            }
            MudDialog.Close(DialogResult.Ok(result));
        }

        private void Cancel() => MudDialog.Cancel();

        private static bool IsLongText(string dt) =>
            new[] { "text", "mediumtext", "longtext", "ntext", "xml", "json", "blob" }
            .Any(t => dt.Contains(t, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Exact matches only, so "tinyint(4)" is not a boolean.
        /// </summary>
        private static bool IsBool(string dt) =>
            dt.Equals("bit", StringComparison.OrdinalIgnoreCase) ||
            dt.Equals("bool", StringComparison.OrdinalIgnoreCase) ||
            dt.Equals("boolean", StringComparison.OrdinalIgnoreCase) ||
            dt.Equals("tinyint(1)", StringComparison.OrdinalIgnoreCase);
    }
}
