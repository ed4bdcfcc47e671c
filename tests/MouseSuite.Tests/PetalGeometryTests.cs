/*
 * Checks the petal layout returned by PetalGeometry.Compute and the per-frame draw statistics that
 * BuildFrameStats derives from it. Each test builds OverlayRenderSettings, computes a layout with
 * the same arguments 30 and 160, and passes the settings and layout together to BuildFrameStats.
 * Settings are varied to switch faces off, limit drawing to one petal, enlarge the badge and
 * override rotation.
 */
using MouseSuite.UI.Rendering;

namespace MouseSuite.Tests;

public sealed class PetalGeometryTests
{
    [Fact]
    public void DefaultFrameDrawsEveryFaceOfEightPetalsOnTheRing()
    {
        var settings = new OverlayRenderSettings();
        var layout = PetalGeometry.Compute(settings, 30, 160);

        // The first argument comes back unchanged as FrameId, so 7 in gives 7 out.
        var stats = PetalGeometry.BuildFrameStats(7, settings, layout);

        Assert.Equal((7, 8, 8, 8), (stats.FrameId, stats.TopFaceDrawCount, stats.SideFaceDrawCount, stats.ShadowDrawCount));
        // Centres on the 95 px ring step clockwise in screen space, where y grows downward. Petal
        // 0 sits at the top (0, -95), petal 2 at the right (95, 0) and petal 4 at the bottom (0,
        // 95), so the eight petals are 45° apart.
        Assert.Equal(95f, stats.RingRadiusPx);
        Assert.Equal(0f, stats.PetalCenters[0].X, 3);
        Assert.Equal(-95f, stats.PetalCenters[0].Y, 3);
        Assert.Equal(95f, stats.PetalCenters[2].X, 3);
        Assert.Equal(95f, stats.PetalCenters[4].Y, 3);
        Assert.Equal(-95f, stats.CenterMin.X, 3);
        // Neighbours 45° apart on radius r are 2·r·sin(22.5°) apart. For r = 95 that is about 72.7
        // px, which is above the 64 px threshold, so the warning stays empty.
        Assert.Equal(2 * 95 * MathF.Sin(MathF.PI / 8), stats.MinCenterDistance, 3);
        Assert.Equal(64f, stats.CenterTooCloseThresholdPx);
        Assert.Equal(string.Empty, stats.CenterWarning);
        // The bounds of each top-face path must be centred on its petal centre to within 0.01 px,
        // so no pivot warning is produced.
        Assert.True(stats.MaxTopPathBoundsCenterDeltaAbs < 0.01f);
        Assert.Equal(string.Empty, stats.TopPathPivotWarning);
        // The first corner of each hexagon lies at the 30° base rotation, 40 px (badge radius and
        // rim) from the petal centre.
        var corner = layout.TopPaths[0][0];
        Assert.Equal(40f * MathF.Cos(MathF.PI / 6), corner.X, 3);
        Assert.Equal(-95f + (40f * MathF.Sin(MathF.PI / 6)), corner.Y, 3);
    }

    [Fact]
    public void DisabledFacesAndTheDebugPetalLimitWhatIsDrawn()
    {
        // Turning off only the shadow still leaves the side face drawn, as the (1, 1, 0) counts
        // show.
        var settings = new OverlayRenderSettings { EnableShadow = false, DebugDrawOnlyPetalIndex = 3 };

        var stats = PetalGeometry.BuildFrameStats(1, settings, PetalGeometry.Compute(settings, 30, 160));

        Assert.Equal((1, 1, 0), (stats.TopFaceDrawCount, stats.SideFaceDrawCount, stats.ShadowDrawCount));
        // The per-index counts mark only index 3, the one petal the debug limit lets through.
        Assert.Equal([0, 0, 0, 1, 0, 0, 0, 0], stats.TopFaceDrawCountByIndex);
        Assert.All(stats.ShadowDrawCountByIndex, count => Assert.Equal(0, count));
    }

    [Fact]
    public void BadgesWiderThanThePetalSpacingAreWarnedAbout()
    {
        var settings = new OverlayRenderSettings { BaseBadgeDiameterPx = 80f, TestRotationOverrideEnabled = true, TestRotationOverrideDeg = 90f };

        var layout = PetalGeometry.Compute(settings, 30, 160);
        var stats = PetalGeometry.BuildFrameStats(1, settings, layout);

        // A 92 px threshold exceeds the roughly 72.7 px spacing between neighbours, which is why
        // the warning text appears.
        Assert.Equal(92f, stats.CenterTooCloseThresholdPx);
        Assert.Contains("closer than the badge diameter", stats.CenterWarning);
        // The override replaces the global offset: 30° + 90° puts the first corner at 120°.
        Assert.Equal(layout.Centers[0].X + (54f * MathF.Cos(MathF.PI * 2 / 3)), layout.TopPaths[0][0].X, 3);
    }
}
