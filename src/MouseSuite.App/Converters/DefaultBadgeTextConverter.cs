/*
 * Supplies the localized default-profile badge text to XAML bindings. It ignores the bound value
 * entirely and refuses to convert back.
 */
using Microsoft.UI.Xaml.Data;
using MouseSuite.App.Services;

namespace MouseSuite.App.Converters;

public sealed class DefaultBadgeTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        return LocalizationService.Get("ProfilesPage.DefaultBadge");
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
