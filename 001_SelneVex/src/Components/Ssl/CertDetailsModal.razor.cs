/*
 * Shows a MudBlazor dialog with the stored details of one SSL certificate. Whenever parameters are
 * set, OnParametersSet asks the injected ISslService for the detail of Certificate and keeps the
 * result in _detail. BuildRenderTree then reads that field. The title comes from Certificate
 * itself. The body shows a warning when no detail was found, or else a grid of subject, issuer,
 * serial, validity, thumbprint and any subject alternative names. The Close button cancels the
 * dialog through the cascaded MudDialogInstance, so the dialog returns no result.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Ssl
{
    public class CertDetailsModal : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<MudDialog>(0);
            __builder.AddAttribute(1, "TitleContent", (RenderFragment)(__builder2 => {
                __builder2.OpenComponent<MudText>(2);
                __builder2.AddComponentParameter(3, "Typo", Typo.h6);
                __builder2.AddAttribute(4, "ChildContent", (RenderFragment)(__builder3 => {
                    __builder3.AddMarkupContent(5, "Certificate Details — ");
                    // If Domain is null or its Name is null, the certificate's CommonName is
                    // shown. Certificate itself is dereferenced here, so it must be set.
                    __builder3.AddContent(6, Certificate.Domain?.Name ?? Certificate.CommonName);
                }));
                __builder2.CloseComponent();
            }));
            __builder.AddAttribute(7, "DialogContent", (RenderFragment)(__builder2 => {
                // A null _detail is the lookup's "not found" case. The warning is rendered and the
                // return skips the whole grid.
                if (_detail == null)
                {
                    __builder2.OpenComponent<MudAlert>(8);
                    __builder2.AddComponentParameter(9, "Severity", Severity.Warning);
                    __builder2.AddAttribute(10, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(11, "Certificate not found in Windows Certificate Store. It may have been removed manually.")));
                    __builder2.CloseComponent();
                    return;
                }
                __builder2.OpenComponent<MudGrid>(12);
                __builder2.AddAttribute(13, "ChildContent", (RenderFragment)(__builder3 => {
                    // The local helper emits one grid cell, with the label as a secondary caption
                    // above the value. With xs=12 and sm=4, a cell fills the row on extra-small
                    // screens and three cells share a row from small up. Every call reuses
                    // sequence numbers 14 to 27, the way a loop body would. When mono is true,
                    // only the value line gets the monospace style.
                    void Row(string label, string value, bool mono = false)
                    {
                        __builder3.OpenComponent<MudItem>(14);
                        __builder3.AddComponentParameter(15, "xs", 12);
                        __builder3.AddComponentParameter(16, "sm", 4);
                        __builder3.AddAttribute(17, "ChildContent", (RenderFragment)(__builder4 => {
                            __builder4.OpenComponent<MudText>(18);
                            __builder4.AddComponentParameter(19, "Typo", Typo.caption);
                            __builder4.AddComponentParameter(20, "Color", Color.Secondary);
                            __builder4.AddAttribute(21, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(22, label)));
                            __builder4.CloseComponent();
                            __builder4.OpenComponent<MudText>(23);
                            if (mono)
                            {
                                __builder4.AddComponentParameter(24, "Style", "font-family:monospace");
                            }
                            __builder4.AddAttribute(25, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(26, value)));
                            __builder4.CloseComponent();
                        }));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(27, "\n                ");
                    }
                    Row("Subject", _detail.Subject);
                    Row("Issuer", _detail.Issuer);
                    Row("Serial Number", _detail.SerialNumber, true);
                    // Both validity dates are converted to local time and formatted as
                    // year-month-day with 24-hour hour and minute.
                    Row("Valid From", _detail.NotBefore.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                    // Expires is built inline instead of through Row because its value needs a
                    // conditional colour and a days-remaining suffix.
                    __builder3.OpenComponent<MudItem>(28);
                    __builder3.AddComponentParameter(29, "xs", 12);
                    __builder3.AddComponentParameter(30, "sm", 4);
                    __builder3.AddAttribute(31, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.OpenComponent<MudText>(32);
                        __builder4.AddComponentParameter(33, "Typo", Typo.caption);
                        __builder4.AddComponentParameter(34, "Color", Color.Secondary);
                        __builder4.AddAttribute(35, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(36, "Expires")));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(37, "\n                    ");
                        __builder4.OpenComponent<MudText>(38);
                        // The threshold is strict: 29 days remaining shows in the error colour and
                        // 30 shows in the default colour. A negative count, such as an already
                        // expired certificate, is also below 30 and shows in the error colour.
                        __builder4.AddComponentParameter(39, "Color", _detail.DaysRemaining < 30 ? Color.Error : Color.Default);
                        __builder4.AddAttribute(40, "ChildContent", (RenderFragment)(__builder5 => {
                            __builder5.AddContent(41, _detail.NotAfter.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                            __builder5.AddMarkupContent(42, "\n                        (");
                            // DaysRemaining is printed as is, between parentheses, after the
                            // formatted expiry date.
                            __builder5.AddContent(43, _detail.DaysRemaining);
                            __builder5.AddMarkupContent(44, " days remaining)\n                    ");
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(45, "\n                ");
                    // The thumbprint cell sets only xs=12, so it takes a full row at every width.
                    // Its value uses a smaller monospace font than the serial number.
                    __builder3.OpenComponent<MudItem>(46);
                    __builder3.AddComponentParameter(47, "xs", 12);
                    __builder3.AddAttribute(48, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.OpenComponent<MudText>(49);
                        __builder4.AddComponentParameter(50, "Typo", Typo.caption);
                        __builder4.AddComponentParameter(51, "Color", Color.Secondary);
                        __builder4.AddAttribute(52, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(53, "Thumbprint")));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(54, "\n                    ");
                        __builder4.OpenComponent<MudText>(55);
                        __builder4.AddComponentParameter(56, "Style", "font-family:monospace;font-size:0.8rem");
                        __builder4.AddAttribute(57, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(58, _detail.Thumbprint)));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    // The whole Subject Alternative Names section, caption included, is left out
                    // when the list is empty.
                    if (_detail.SANs.Any())
                    {
                        __builder3.OpenComponent<MudItem>(59);
                        __builder3.AddComponentParameter(60, "xs", 12);
                        __builder3.AddAttribute(61, "ChildContent", (RenderFragment)(__builder4 => {
                            __builder4.OpenComponent<MudText>(62);
                            __builder4.AddComponentParameter(63, "Typo", Typo.caption);
                            __builder4.AddComponentParameter(64, "Color", Color.Secondary);
                            __builder4.AddAttribute(65, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(66, "Subject Alternative Names")));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(67, "\n                        ");
                            // The chips are laid out in a wrapping horizontal stack, so a long
                            // list flows onto further lines instead of overflowing.
                            __builder4.OpenComponent<MudStack>(68);
                            __builder4.AddComponentParameter(69, "Row", true);
                            __builder4.AddComponentParameter(70, "Wrap", Wrap.Wrap);
                            __builder4.AddComponentParameter(71, "Spacing", 1);
                            __builder4.AddComponentParameter(72, "Class", "mt-1");
                            __builder4.AddAttribute(73, "ChildContent", (RenderFragment)(__builder5 => {
                                // Each entry gets its own small primary chip. Duplicate entries
                                // appear once per occurrence, and all chips share sequence number
                                // 74 as loop items.
                                foreach (string san in _detail.SANs)
                                {
                                    __builder5.OpenComponent<MudChip<string>>(74);
                                    __builder5.AddComponentParameter(75, "Size", Size.Small);
                                    __builder5.AddComponentParameter(76, "Color", Color.Primary);
                                    __builder5.AddAttribute(77, "ChildContent", (RenderFragment)(__builder6 => __builder6.AddContent(78, san)));
                                    __builder5.CloseComponent();
                                }
                            }));
                            __builder4.CloseComponent();
                        }));
                        __builder3.CloseComponent();
                    }
                }));
                __builder2.CloseComponent();
            }));
            __builder.AddAttribute(79, "DialogActions", (RenderFragment)(__builder2 => {
                __builder2.OpenComponent<MudButton>(80);
                // Cancel closes the dialog as cancelled. Nothing here changes or returns
                // certificate data.
                __builder2.AddComponentParameter(81, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(() =>
                {
                    MudDialog.Cancel();
                })));
                __builder2.AddAttribute(82, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(83, "Close")));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Supplied by the enclosing MudBlazor dialog. The Close button's Cancel call depends on it
        /// being set.
        /// </summary>
        [CascadingParameter]
        private MudDialogInstance MudDialog { get; set; } = default!;

        /// <summary>
        /// Must not be null: its domain name (else CommonName) is the title and it is passed to the lookup.
        /// </summary>
        [Parameter]
        public SslCertificate Certificate { get; set; } = null!;

        /// <summary>
        /// Source of the certificate detail that is looked up each time parameters are set.
        /// </summary>
        [Inject]
        private ISslService SslSvc { get; set; } = null!;

        /// <summary>
        /// Null until the first lookup and after any lookup that finds nothing. The render treats
        /// null as "not in the store".
        /// </summary>
        private SslCertificateDetail? _detail;

        /// <summary>
        /// Blazor calls this before the first render and again whenever the parent supplies
        /// parameters. The detail is therefore re-read each time, synchronously, before that render
        /// uses _detail.
        /// </summary>
        protected override void OnParametersSet()
        {
            _detail = SslSvc.GetCertificateDetail(Certificate);
        }
    }
}
