using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace MouseSuite.App.Converters;

/// <summary>
/// Visible when action type is non-empty, collapsed otherwise (used to hide action type chip).
/// </summary>
public sealed class SectorActionTypeToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Whitespace-only counts as unset, matching the brush converter so chip and text colour
        // agree.
        return value is string s && !string.IsNullOrWhiteSpace(s)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
