/*
 * Shows a MudBlazor dialog that collects one DNS record and hands it back to the caller as the
 * dialog result, for adding a new record or editing an existing one. Every input is kept as text
 * in a private form object. OnParametersSet copies ExistingRecord into that form, and each field's
 * ValueChanged callback writes its own property back. Submit turns the text into a DnsRecord for
 * ZoneId and closes the dialog with it. The component does not save the record itself.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SelneVex.Models;

namespace SelneVex.Components.Dns
{
    /// <summary>
    /// Because ComponentBase renders through BuildRenderTree, the whole layout is built in code.
    /// </summary>
    public class AddRecordDialog : ComponentBase
    {
        /// <summary>
        /// Supplied by the enclosing MudBlazor dialog. Submit and Cancel both end the dialog
        /// through it.
        /// </summary>
        [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = null!;

        /// <summary>
        /// Copied into the returned record in both add and edit mode.
        /// </summary>
        [Parameter] public int       ZoneId         { get; set; }
        /// <summary>
        /// When null, the dialog is in add mode: the title reads "Add DNS Record" and the returned
        /// Id is 0. Otherwise its values fill the form and its Id is returned, so the caller can
        /// tell an edit from a new record.
        /// </summary>
        [Parameter] public DnsRecord? ExistingRecord { get; set; }

        /// <summary>
        /// Holds every input as raw text, so half-typed or non-numeric values can sit in the
        /// fields. Conversion to numbers happens only in Submit.
        /// </summary>
        private RecordForm _form = new();

        /// <summary>
        /// Options offered by the Type select. Submit does not check the type against this list; it
        /// only trims and uppercases it.
        /// </summary>
        private static readonly string[] _recordTypes =
            { "A", "AAAA", "CNAME", "MX", "TXT", "NS", "SRV", "PTR" };

        private class RecordForm
        {
            public string Type     { get; set; } = "A";
            public string Name     { get; set; } = string.Empty;
            public string Value    { get; set; } = string.Empty;
            /// <summary>
            /// Starts at "3600", the same value Submit falls back to when the TTL text is not an
            /// integer.
            /// </summary>
            public string Ttl      { get; set; } = "3600";
            public string Priority { get; set; } = string.Empty;
            public string Weight   { get; set; } = string.Empty;
            public string Port     { get; set; } = string.Empty;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            // Each sequence number belongs to a fixed position in the code, so Blazor's diff can
            // match frames between renders. The nested fragments keep counting from the outer
            // builder's numbers.
            builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(2);
                title.AddComponentParameter(3, "Typo", Typo.h6);
                title.AddAttribute(4, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(5, ExistingRecord == null ? "Add DNS Record" : "Edit DNS Record")));
                title.CloseComponent();
            }));

            builder.AddAttribute(6, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudGrid>(7);
                content.AddAttribute(8, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<MudItem>(9);
                    grid.AddComponentParameter(10, "xs", 12);
                    grid.AddComponentParameter(11, "sm", 6);
                    grid.AddAttribute(12, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudSelect<string>>(13);
                        item.AddComponentParameter(14, "Label", "Type");
                        item.AddComponentParameter(15, "Variant", Variant.Outlined);
                        item.AddComponentParameter(16, "Dense", true);
                        item.AddComponentParameter(17, "Class", "mb-2");
                        item.AddComponentParameter(18, "Value", _form.Type);
                        // The Value and ValueChanged pair works as two-way binding. The callback
                        // is created with this as receiver, so choosing a type also re-renders the
                        // dialog. That re-render re-runs the SRV check further down.
                        item.AddComponentParameter(19, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, v => { _form.Type = v; }));
                        item.AddAttribute(20, "ChildContent", (RenderFragment)(select =>
                        {
                            // Each loop pass emits one select item. The passes reuse sequence
                            // numbers 21 to 24, which Blazor accepts for repeated siblings.
                            foreach (var t in _recordTypes)
                            {
                                select.OpenComponent<MudSelectItem<string>>(21);
                                select.AddComponentParameter(22, "Value", t);
                                select.AddAttribute(23, "ChildContent", (RenderFragment)(option => option.AddContent(24, t)));
                                select.CloseComponent();
                            }
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(25);
                    grid.AddComponentParameter(26, "xs", 12);
                    grid.AddComponentParameter(27, "sm", 6);
                    grid.AddAttribute(28, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(29);
                        item.AddComponentParameter(30, "Label", "Name");
                        item.AddComponentParameter(31, "Variant", Variant.Outlined);
                        item.AddAttribute(32, "Dense", "true");
                        item.AddComponentParameter(33, "Placeholder", "@ or subdomain");
                        item.AddComponentParameter(34, "Class", "mb-2");
                        item.AddComponentParameter(35, "Value", _form.Name);
                        item.AddComponentParameter(36, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, v => { _form.Name = v; }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(37);
                    grid.AddComponentParameter(38, "xs", 12);
                    grid.AddAttribute(39, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(40);
                        item.AddComponentParameter(41, "Label", "Value");
                        item.AddComponentParameter(42, "Variant", Variant.Outlined);
                        item.AddAttribute(43, "Dense", "true");
                        item.AddComponentParameter(44, "Placeholder", "IP, hostname, or text");
                        item.AddComponentParameter(45, "Class", "mb-2");
                        item.AddComponentParameter(46, "Value", _form.Value);
                        item.AddComponentParameter(47, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, v => { _form.Value = v; }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(48);
                    grid.AddComponentParameter(49, "xs", 12);
                    grid.AddComponentParameter(50, "sm", 6);
                    grid.AddAttribute(51, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(52);
                        item.AddComponentParameter(53, "Label", "TTL (seconds)");
                        item.AddComponentParameter(54, "Variant", Variant.Outlined);
                        item.AddAttribute(55, "Dense", "true");
                        item.AddComponentParameter(56, "Class", "mb-2");
                        item.AddComponentParameter(57, "Value", _form.Ttl);
                        item.AddComponentParameter(58, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, v => { _form.Ttl = v; }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(59);
                    grid.AddComponentParameter(60, "xs", 12);
                    grid.AddComponentParameter(61, "sm", 6);
                    grid.AddAttribute(62, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(63);
                        // The field is always visible, but Submit keeps Priority only for MX and
                        // SRV. For example, "10" typed for an A record is dropped and becomes
                        // null.
                        item.AddComponentParameter(64, "Label", "Priority (MX/SRV only)");
                        item.AddComponentParameter(65, "Variant", Variant.Outlined);
                        item.AddAttribute(66, "Dense", "true");
                        item.AddComponentParameter(67, "Value", _form.Priority);
                        item.AddComponentParameter(68, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, v => { _form.Priority = v; }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    // Weight and Port belong to SRV records only, so they show only for SRV.
                    if (_form.Type.Trim().ToUpperInvariant() == "SRV")
                    {
                        // Numbers 80 to 97 are used only inside this branch, so they never clash
                        // with 0 to 79 elsewhere in the tree.
                        grid.OpenComponent<MudItem>(80);
                        grid.AddComponentParameter(81, "xs", 12);
                        grid.AddComponentParameter(82, "sm", 6);
                        grid.AddAttribute(83, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudTextField<string>>(84);
                            item.AddComponentParameter(85, "Label", "Weight (SRV)");
                            item.AddComponentParameter(86, "Variant", Variant.Outlined);
                            item.AddComponentParameter(87, "Value", _form.Weight);
                            item.AddComponentParameter(88, "ValueChanged",
                                EventCallback.Factory.Create<string>(this, v => { _form.Weight = v; }));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();

                        grid.OpenComponent<MudItem>(89);
                        grid.AddComponentParameter(90, "xs", 12);
                        grid.AddComponentParameter(91, "sm", 6);
                        grid.AddAttribute(92, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudTextField<string>>(93);
                            item.AddComponentParameter(94, "Label", "Port (SRV)");
                            item.AddComponentParameter(95, "Variant", Variant.Outlined);
                            item.AddComponentParameter(96, "Value", _form.Port);
                            item.AddComponentParameter(97, "ValueChanged",
                                EventCallback.Factory.Create<string>(this, v => { _form.Port = v; }));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();
                    }
                }));
                content.CloseComponent();
            }));

            builder.AddAttribute(69, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(70);
                actions.AddComponentParameter(71, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddAttribute(72, "ChildContent", (RenderFragment)(b => b.AddContent(73, "Cancel")));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(74);
                actions.AddComponentParameter(75, "Color", Color.Primary);
                actions.AddComponentParameter(76, "Variant", Variant.Filled);
                // Clicking runs Submit. If Name or Value is blank, the click does nothing and the
                // dialog stays open without a message.
                actions.AddComponentParameter(77, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
                actions.AddAttribute(78, "ChildContent", (RenderFragment)(b => b.AddContent(79, "Save")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs before the first render and again whenever the parent passes parameters. Each run
        /// with a record overwrites the form with that record's values. In add mode the form keeps
        /// its defaults.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (ExistingRecord != null)
            {
                _form.Type     = ExistingRecord.Type;
                _form.Name     = ExistingRecord.Name;
                _form.Value    = ExistingRecord.Value;
                _form.Ttl      = ExistingRecord.Ttl.ToString();
                // A null Priority, Weight or Port becomes an empty string, so its field shows
                // blank instead of text.
                _form.Priority = ExistingRecord.Priority?.ToString() ?? string.Empty;
                _form.Weight   = ExistingRecord.Weight?.ToString() ?? string.Empty;
                _form.Port     = ExistingRecord.Port?.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Checks that Name and Value are filled, normalises and parses the form, then closes the
        /// dialog with the built record as an Ok result.
        /// </summary>
        private void Submit()
        {
            if (string.IsNullOrWhiteSpace(_form.Name)) return;
            if (string.IsNullOrWhiteSpace(_form.Value)) return;

            // For example, " mx " becomes "MX". The checks below and the stored Type therefore
            // always use the uppercase form.
            var type     = _form.Type.Trim().ToUpperInvariant();
            // Traced: type MX with Priority "10" gives 10; MX with "" or "ten" gives null; A with
            // "10" gives null, because the type check fails before parsing.
            var priority = (type == "MX" || type == "SRV") && int.TryParse(_form.Priority, out var p)
                ? (int?)p : null;

            // The caller receives the DnsRecord through the Ok result. Name and Value are trimmed,
            // and a TTL that is not an integer becomes 3600.
            MudDialog.Close(DialogResult.Ok(new DnsRecord
            {
                Id       = ExistingRecord?.Id ?? 0,
                ZoneId   = ZoneId,
                Type     = type,
                Name     = _form.Name.Trim(),
                Value    = _form.Value.Trim(),
                Ttl      = int.TryParse(_form.Ttl, out var ttl) ? ttl : 3600,
                Priority = priority,
                // Weight and Port are kept only for SRV, so editing an SRV record no longer wipes them.
                Weight   = type == "SRV" && int.TryParse(_form.Weight, out var w) ? w : null,
                Port     = type == "SRV" && int.TryParse(_form.Port, out var port) ? port : null
            }));
        }

        /// <summary>
        /// Closes with a cancelled result, so the caller receives no record and the form contents
        /// are discarded.
        /// </summary>
        private void Cancel() => MudDialog.Cancel();
    }
}
