using Microsoft.UI.Xaml.Data;

namespace MouseSuite.App.Converters;

/// <summary>
/// Converts int sector index to directional arrow glyphs for 8-sector mouse mode.
/// Clockwise from top: 0=↑, 1=↗, 2=→, 3=↘, 4=↓, 5=↙, 6=←, 7=↖.
/// </summary>
public sealed class SectorIndexToGlyphConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Null, a non-int value or an index outside 0–7 all show the neutral dot, so bindings
        // never fail.
        if (value is not int sectorIndex)
        {
            return "•";
        }

        return sectorIndex switch
        {
            0 => "↑",
            1 => "↗",
            2 => "→",
            3 => "↘",
            4 => "↓",
            5 => "↙",
            6 => "←",
            7 => "↖",
            _ => "•",
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        // One-way only; a glyph cannot be turned back into a sector index.
        throw new NotSupportedException();
    }
}
