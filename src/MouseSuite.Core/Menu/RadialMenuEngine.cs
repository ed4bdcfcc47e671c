using System.Drawing;
using Serilog;

namespace MouseSuite.Core.Menu;

/// <summary>
/// The radial menu's geometry: which of the 8 sectors lies under the cursor. Sector 0 is straight
/// up and the others follow clockwise in 45° steps, as <c>SectorIndexToGlyphConverter</c> draws
/// them; inside the inner radius no sector is hovered (-1). Beyond the outer radius the direction
/// still counts, so a fast flick selects its sector.
/// </summary>
public sealed class RadialMenuEngine
{
    public const int SectorCount = 8;
    private const double SectorAngleDeg = 360d / SectorCount;
    private readonly ILogger _logger;
    private int _currentHoverIndex = -1;

    public RadialMenuEngine(ILogger logger, double innerRadius, double outerRadius)
    {
        _logger = logger.ForContext<RadialMenuEngine>();
        InnerRadius = innerRadius;
        OuterRadius = outerRadius;
    }

    public double InnerRadius { get; }

    public double OuterRadius { get; }

    /// <summary>Gets the hovered sector, or -1 when none is; read from other threads at release.</summary>
    public int CurrentHoverIndex => Volatile.Read(ref _currentHoverIndex);

    /// <summary>Gives the sector under <paramref name="cursor"/> for a menu centred at <paramref name="center"/>.</summary>
    public int ResolveHoverIndex(Point center, Point cursor)
    {
        double dx = cursor.X - center.X;
        double dy = cursor.Y - center.Y;
        if (Math.Sqrt((dx * dx) + (dy * dy)) < InnerRadius)
        {
            return -1;
        }

        // Screen y grows downwards, so -dy points up; the angle runs clockwise from up.
        double angleDeg = Math.Atan2(dx, -dy) * 180d / Math.PI;
        if (angleDeg < 0)
        {
            angleDeg += 360d;
        }

        return (int)Math.Floor((angleDeg + (SectorAngleDeg / 2d)) / SectorAngleDeg) % SectorCount;
    }

    /// <summary>Moves the hover to the sector under the cursor; returns true when it changed.</summary>
    public bool UpdateHover(Point center, Point cursor)
    {
        var hoverIndex = ResolveHoverIndex(center, cursor);
        var previous = Interlocked.Exchange(ref _currentHoverIndex, hoverIndex);
        if (previous == hoverIndex)
        {
            return false;
        }

        _logger.Debug("Hover changed. From={PreviousIndex}, To={HoverIndex}", previous, hoverIndex);
        return true;
    }

    /// <summary>Clears the hover, as when the menu is shown again or hidden.</summary>
    public void ResetHover() => Volatile.Write(ref _currentHoverIndex, -1);
}
