using Microsoft.UI.Xaml.Data;
using MouseSuite.App.Services;

namespace MouseSuite.App.Converters;

/// <summary>
/// Returns a localized "click to add" prompt when the action label is null/empty/"Unassigned",
/// otherwise passes the action label through.
/// </summary>
public sealed class SectorActionLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Empty, whitespace and the localized unassigned label all count as no action, so the
        // sector shows the add prompt.
        if (value is not string label
            || string.IsNullOrWhiteSpace(label)
            || LocalizationService.IsUnassignedLabel(label))
        {
            return LocalizationService.Get("ProfilesPage.Sector.ClickToAdd");
        }
        return label;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        // Display-only converter; two-way bindings are not supported.
        throw new NotSupportedException();
    }
}
