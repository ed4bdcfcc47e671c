/*
 * Bundles one frame's petal drawing counts, petal center positions and bounds, spacing checks and
 * warning text into a single immutable value.
 */
using System.Drawing;

namespace MouseSuite.UI.Rendering;

/// <summary>
/// Record equality compares the array members by reference, so two snapshots holding equal contents
/// in different arrays are not equal.
/// </summary>
internal readonly record struct PetalRenderFrameStats(
    int FrameId,
    int TopFaceDrawCount,
    int SideFaceDrawCount,
    int ShadowDrawCount,
    int[] TopFaceDrawCountByIndex,
    int[] SideFaceDrawCountByIndex,
    int[] ShadowDrawCountByIndex,
    float RingRadiusPx,
    PointF[] PetalCenters,
    PointF CenterMin,
    PointF CenterMax,
    float MinCenterDistance,
    float CenterTooCloseThresholdPx,
    string CenterWarning,
    PointF[] TopPathBoundsCenters,
    PointF[] TopPathBoundsCenterDeltaByIndex,
    float MaxTopPathBoundsCenterDeltaAbs,
    string TopPathPivotWarning);
