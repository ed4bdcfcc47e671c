using System.Drawing;

namespace MouseSuite.UI.Rendering;

/// <summary>Where the petals of one frame lie, relative to the menu's centre, in pixels.</summary>
internal sealed record PetalFrameLayout(
    float RingRadiusPx,
    float HexRadiusPx,
    PointF[] Centers,
    PointF[][] TopPaths);

/// <summary>
/// The arithmetic of the overlay's petals, apart from WinUI so that it can be checked anywhere:
/// 8 hexagons on a ring between the menu's inner and outer radius, petal 0 straight up and the
/// others clockwise, each rotated by the settings' hex base rotation plus the global offset.
/// </summary>
internal static class PetalGeometry
{
    public const int PetalCount = 8;

    /// <summary>How far below the top face the side face is drawn, giving the petal depth.</summary>
    public const float SideFaceDepthPx = 6f;

    /// <summary>Where the shadow falls from the top face.</summary>
    public static readonly PointF ShadowOffset = new(0f, 10f);

    /// <summary>A top path whose bounds centre is further than this from its petal centre has turned around a wrong pivot.</summary>
    public const float PivotTolerancePx = 0.5f;

    public static PetalFrameLayout Compute(OverlayRenderSettings settings, double innerRadius, double outerRadius)
    {
        var ringRadius = (float)((innerRadius + outerRadius) / 2d);
        // The hexagon encloses the badge with a rim of 8 px.
        var hexRadius = (settings.BadgeDiameterPx / 2f) + 8f;
        var rotationRad = (settings.EffectiveHexBaseRotationDeg + settings.EffectiveGlobalRotationOffsetDeg) * MathF.PI / 180f;
        var centers = new PointF[PetalCount];
        var topPaths = new PointF[PetalCount][];
        for (var index = 0; index < PetalCount; index++)
        {
            var angle = index * 2f * MathF.PI / PetalCount;
            centers[index] = new PointF(ringRadius * MathF.Sin(angle), -ringRadius * MathF.Cos(angle));
            topPaths[index] = Enumerable.Range(0, 6)
                .Select(corner => new PointF(
                    centers[index].X + (hexRadius * MathF.Cos(rotationRad + (corner * MathF.PI / 3f))),
                    centers[index].Y + (hexRadius * MathF.Sin(rotationRad + (corner * MathF.PI / 3f)))))
                .ToArray();
        }

        return new PetalFrameLayout(ringRadius, hexRadius, centers, topPaths);
    }

    /// <summary>Whether a petal is drawn at all: every petal, or only the one the debug setting names.</summary>
    public static bool ShouldDrawPetal(OverlayRenderSettings settings, int index)
    {
        return settings.DebugDrawOnlyPetalIndex < 0 || settings.DebugDrawOnlyPetalIndex == index;
    }

    /// <summary>
    /// The statistics of a frame drawn from <paramref name="layout"/>: the faces drawn per petal as
    /// the settings enable them, the centres' spread and spacing, and how far each top path's
    /// bounds centre lies from its petal centre, with a warning where either is off.
    /// </summary>
    public static PetalRenderFrameStats BuildFrameStats(int frameId, OverlayRenderSettings settings, PetalFrameLayout layout)
    {
        var top = new int[PetalCount];
        var side = new int[PetalCount];
        var shadow = new int[PetalCount];
        var boundsCenters = new PointF[PetalCount];
        var deltas = new PointF[PetalCount];
        for (var index = 0; index < PetalCount; index++)
        {
            var drawn = ShouldDrawPetal(settings, index);
            top[index] = drawn && settings.EnableTopFace ? 1 : 0;
            side[index] = drawn && settings.EnableSideFace ? 1 : 0;
            shadow[index] = drawn && settings.EnableShadow ? 1 : 0;
            var path = layout.TopPaths[index];
            boundsCenters[index] = new PointF(
                (path.Min(point => point.X) + path.Max(point => point.X)) / 2f,
                (path.Min(point => point.Y) + path.Max(point => point.Y)) / 2f);
            deltas[index] = new PointF(boundsCenters[index].X - layout.Centers[index].X, boundsCenters[index].Y - layout.Centers[index].Y);
        }

        var minDistance = float.MaxValue;
        for (var a = 0; a < PetalCount; a++)
        {
            for (var b = a + 1; b < PetalCount; b++)
            {
                var dx = layout.Centers[a].X - layout.Centers[b].X;
                var dy = layout.Centers[a].Y - layout.Centers[b].Y;
                minDistance = MathF.Min(minDistance, MathF.Sqrt((dx * dx) + (dy * dy)));
            }
        }

        // Centres closer than a badge's diameter make neighbouring badges overlap.
        float tooCloseThreshold = settings.BadgeDiameterPx;
        var maxDelta = deltas.Max(delta => MathF.Max(MathF.Abs(delta.X), MathF.Abs(delta.Y)));
        return new PetalRenderFrameStats(
            frameId,
            top.Sum(),
            side.Sum(),
            shadow.Sum(),
            top,
            side,
            shadow,
            layout.RingRadiusPx,
            layout.Centers,
            new PointF(layout.Centers.Min(point => point.X), layout.Centers.Min(point => point.Y)),
            new PointF(layout.Centers.Max(point => point.X), layout.Centers.Max(point => point.Y)),
            minDistance,
            tooCloseThreshold,
            minDistance < tooCloseThreshold
                ? $"Petal centres are {minDistance:0.0}px apart, closer than the badge diameter of {tooCloseThreshold:0}px."
                : string.Empty,
            boundsCenters,
            deltas,
            maxDelta,
            maxDelta > PivotTolerancePx
                ? $"A top face is {maxDelta:0.00}px off its petal centre; it was rotated around another pivot."
                : string.Empty);
    }
}
