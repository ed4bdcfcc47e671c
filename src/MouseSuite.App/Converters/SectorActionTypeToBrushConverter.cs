/*
 * Picks a text brush for a sector's action type in XAML. A non-blank string gets the theme's
 * primary text brush, and anything else gets the secondary one.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace MouseSuite.App.Converters;

/// <summary>
/// Returns primary text brush when action type is non-null, secondary brush otherwise.
/// </summary>
public sealed class SectorActionTypeToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        var isSet = value is string s && !string.IsNullOrWhiteSpace(s);
        return isSet
            ? GetBrush("TextFillColorPrimaryBrush", Colors.Black)
            : GetBrush("TextFillColorSecondaryBrush", Colors.Gray);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Looks the key up in the app-wide resources so the theme brush is used. If the entry is not a
    /// Brush, a new solid brush of the fallback colour is built on each call.
    /// </summary>
    private static Brush GetBrush(string resourceKey, Windows.UI.Color fallbackColor)
    {
        if (Application.Current.Resources[resourceKey] is Brush brush)
        {
            return brush;
        }
        return new SolidColorBrush(fallbackColor);
    }
}
