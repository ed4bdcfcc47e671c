using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace MouseSuite.App.Converters;

/// <summary>
/// Converts <see langword="bool"/> ↔ <see cref="Visibility"/>.
/// <see langword="true"/> ⇒ <see cref="Visibility.Visible"/>;
/// <see langword="false"/> ⇒ <see cref="Visibility.Collapsed"/>.
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Only a boxed true is visible; null, false or any non-bool value collapses the element.
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        // Hidden and any non-Visibility value both map back to false.
        return value is Visibility v && v == Visibility.Visible;
    }
}
