using MouseSuite.App.Services;

namespace MouseSuite.App.ViewModels;

/// <summary>What the Settings Center window shows of its own: the labels of its two pages.</summary>
public sealed class MainViewModel
{
    public string ProfilesLabel { get; } = LocalizationService.Get("Window.Nav.Profiles");

    public string PreferencesLabel { get; } = LocalizationService.Get("Window.Nav.Preferences");
}
