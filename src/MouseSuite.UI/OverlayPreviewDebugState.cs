using MouseSuite.UI.Rendering;

namespace MouseSuite.UI;

/// <summary>
/// What the overlay preview drew, written to JSON by the agent's <c>--e2e-overlay-preview</c>
/// command beside its snapshot.
/// </summary>
internal sealed record OverlayPreviewDebugState(
    int HoverIndex,
    int CenterX,
    int CenterY,
    int RenderedFrameCount,
    int ObservedCursorMoveCount,
    string RenderSettingsSource,
    PetalRenderFrameStats? LastFrame)
{
    /// <summary>Gets the PNG saved for this state, stamped in by the caller.</summary>
    public string? SnapshotPath { get; init; }
}
