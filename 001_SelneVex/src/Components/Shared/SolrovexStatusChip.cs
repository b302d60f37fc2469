using MudBlazor;

namespace SelneVex.Components.Shared;

/// <summary>
/// A <c>MudChip</c> wrapper that automatically maps common service / deployment
/// status strings to the right colour. Pass the status string directly —
/// the component normalises case and returns a sensible default for unknown
/// values.
/// </summary>
public class SolrovexStatusChip : Microsoft.AspNetCore.Components.ComponentBase
{
    [Microsoft.AspNetCore.Components.Parameter]
    public string? Status { get; set; }

    [Microsoft.AspNetCore.Components.Parameter]
    public string? Label { get; set; }

    [Microsoft.AspNetCore.Components.Parameter]
    public MudBlazor.Variant Variant { get; set; } = MudBlazor.Variant.Filled;

    [Microsoft.AspNetCore.Components.Parameter]
    public StatusKind? Kind { get; set; }

    [Microsoft.AspNetCore.Components.Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// An explicit Kind always wins, and Status is only inferred when Kind is null. For example,
    /// Status "Running" with Kind Error shows the Error colour.
    /// </summary>
    private MudBlazor.Color ResolvedColor => KindToColor(Kind ?? Infer(Status));

    public enum StatusKind { Neutral, Success, Warning, Error, Info }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBlazor.MudChip<string>>(0);
        __builder.AddComponentParameter(1, "Color", (MudBlazor.Color?)ResolvedColor);
        __builder.AddComponentParameter(2, "Size", (MudBlazor.Size?)MudBlazor.Size.Small);
        __builder.AddComponentParameter(3, "Variant", (MudBlazor.Variant?)Variant);
        __builder.AddComponentParameter(4, "Class", Class);
        __builder.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            // Label overrides only the visible text, and the colour still comes from Status or
            // Kind. With both null the chip renders empty.
            __builder2.AddContent(6, Label ?? Status);
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Neutral and any value outside the enum fall to Color.Default.
    /// </summary>
    private static MudBlazor.Color KindToColor(StatusKind kind) => kind switch
    {
        StatusKind.Success => MudBlazor.Color.Success,
        StatusKind.Warning => MudBlazor.Color.Warning,
        StatusKind.Error   => MudBlazor.Color.Error,
        StatusKind.Info    => MudBlazor.Color.Info,
        _                  => MudBlazor.Color.Default,
    };

    /// <summary>
    /// Maps raw status strings to the right visual kind. The set covers
    /// common status words for services, SSL certs, and deployments;
    /// unknown values fall back to Neutral.
    /// </summary>
    private static StatusKind Infer(string? status)
    {
        // Matching ignores case and surrounding whitespace, so " Running " maps to Success, and
        // null becomes an empty string that maps to Neutral.
        var s = (status ?? string.Empty).Trim().ToLowerInvariant();
        // Each arm needs an exact whole-string match, so "running…" with the ellipsis is Warning,
        // while "running" is Success. Compound words like "startpending" must be written without
        // spaces or separators to match.
        return s switch
        {
            // Positive / running
            "active"    or "online"    or "running" or "success" or "enabled" or
            "healthy"   or "succeeded" or "connected" or "valid" or "ok" or "up"
                => StatusKind.Success,

            // Negative / stopped
            "failed"    or "stopped"   or "expired" or "offline" or "suspended" or
            "error"     or "disabled"  or "down"    or "unauthorized"
                => StatusKind.Error,

            // In-transit / waiting / degraded
            "paused"        or "pending"     or "warning" or "running…" or "degraded" or
            "expiring"       or "renewing"     or "startpending" or "stoppending"
                => StatusKind.Warning,

            // Informational
            "info" or "auto" or "new"
                => StatusKind.Info,

            _ => StatusKind.Neutral,
        };
    }
}
