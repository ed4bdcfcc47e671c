/*
 * Turns a bound action type into its localized display name. Values that are not strings reach the
 * lookup as a null key, so the lookup decides their text.
 */
using Microsoft.UI.Xaml.Data;
using MouseSuite.App.Services;

namespace MouseSuite.App.Converters;

public sealed class SectorActionTypeToDisplayNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        var key = value as string;
        return LocalizationService.GetActionTypeDisplayName(key);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
