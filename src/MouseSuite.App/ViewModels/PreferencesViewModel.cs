/*
 * Holds the editable preferences as observable properties. LoadSettings fills them from the
 * settings repository by key, with fallbacks. Each Save command writes one value back and sets a
 * localized status message. ApplyExternalSetting updates one property from an outside change
 * without saving it. Trigger mode and trigger button are always set to ReleaseToExecute and
 * Middle, whatever value is stored or passed in.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MouseSuite.App.Services;
using MouseSuite.Core.Settings;
using Serilog;

namespace MouseSuite.App.ViewModels;

public sealed partial class PreferencesViewModel : ObservableObject
{
    private readonly ISettingsRepository _settings;
    private readonly ILogger _logger;

    [ObservableProperty]
    private int _holdThresholdMs = TriggerSettingRules.DefaultHoldThresholdMs;

    [ObservableProperty]
    private string _triggerMode = "ReleaseToExecute";

    [ObservableProperty]
    private TriggerButton _triggerButton = TriggerButton.Middle;

    [ObservableProperty]
    private int _animationDurationMs = 150;

    [ObservableProperty]
    private bool _tooltipEnabled = true;

    [ObservableProperty]
    private bool _startWithWindows = true;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public PreferencesViewModel(ISettingsRepository settings, ILogger logger)
    {
        _settings = settings;
        _logger = logger.ForContext<PreferencesViewModel>();
    }

    [RelayCommand]
    private void LoadSettings()
    {
        // The stored text, or the default rendered as text when the key is absent, goes through
        // ParseHoldThreshold, so the property takes whatever that rule returns.
        HoldThresholdMs = TriggerSettingRules.ParseHoldThreshold(
            _settings.GetSetting("hold_threshold_ms", TriggerSettingRules.DefaultHoldThresholdMs.ToString()));
        // Stored trigger mode and button are not read; both are reset to fixed values on every
        // load.
        TriggerMode = "ReleaseToExecute";
        TriggerButton = TriggerButton.Middle;
        // A missing or unparsable value falls back to 150, so "abc" gives 150; a parsable value is
        // taken as is, with no range check here.
        AnimationDurationMs = int.TryParse(_settings.GetSetting("animation_duration_ms", "150"), out var duration)
            ? duration
            : 150;
        // Only the exact lowercase text "true" enables the flag; "True" or "1" reads as false.
        TooltipEnabled = _settings.GetSetting("tooltip_enabled", "true") == "true";
        StartWithWindows = _settings.GetSetting("start_with_windows", "true") == "true";
    }

    [RelayCommand]
    private async Task SaveHoldThresholdAsync()
    {
        // Normalizing before saving keeps the stored value and the displayed value the same, and
        // the property raises a change if normalization altered it.
        HoldThresholdMs = TriggerSettingRules.NormalizeHoldThreshold(HoldThresholdMs);
        await _settings.SaveSettingAsync("hold_threshold_ms", HoldThresholdMs.ToString());
        StatusMessage = LocalizationService.Format(
            "PreferencesPage.Status.HoldUpdated",
            HoldThresholdMs);
        _logger.Information("HoldThresholdMs updated to {Value}", HoldThresholdMs);
    }

    [RelayCommand]
    private async Task SaveTriggerModeAsync()
    {
        TriggerMode = "ReleaseToExecute";
        await _settings.SaveSettingAsync("trigger_mode", TriggerMode);
        StatusMessage = string.Equals(TriggerMode, "LeftClickToExecute", StringComparison.Ordinal)
            ? LocalizationService.Get("PreferencesPage.Status.TriggerModeLeftClick")
            : LocalizationService.Get("PreferencesPage.Status.TriggerModeRelease");
        _logger.Information("TriggerMode updated to {TriggerMode}", TriggerMode);
    }

    [RelayCommand]
    private async Task SaveAnimationDurationAsync()
    {
        await _settings.SaveSettingAsync("animation_duration_ms", AnimationDurationMs.ToString());
        StatusMessage = LocalizationService.Format(
            "PreferencesPage.Status.AnimationUpdated",
            AnimationDurationMs);
    }

    [RelayCommand]
    private async Task SaveTooltipEnabledAsync()
    {
        await _settings.SaveSettingAsync("tooltip_enabled", TooltipEnabled ? "true" : "false");
        StatusMessage = TooltipEnabled
            ? LocalizationService.Get("PreferencesPage.Status.TooltipOn")
            : LocalizationService.Get("PreferencesPage.Status.TooltipOff");
    }

    /// <summary>
    /// Applies one changed setting by its key without writing to the repository; unknown keys are
    /// ignored.
    /// </summary>
    public void ApplyExternalSetting(string key, string? value)
    {
        switch (key)
        {
            case "hold_threshold_ms":
                HoldThresholdMs = TriggerSettingRules.ParseHoldThreshold(value);
                break;
            case "trigger_mode":
                TriggerMode = "ReleaseToExecute";
                break;
            case "trigger_button":
                TriggerButton = TriggerButton.Middle;
                break;
            // If the value doesn't parse, the guard fails, no case matches, and the current
            // duration stays.
            case "animation_duration_ms" when int.TryParse(value, out var animationDurationMs):
                AnimationDurationMs = animationDurationMs;
                break;
            case "tooltip_enabled":
                // A null value or anything other than exact "true" turns the flag off.
                TooltipEnabled = string.Equals(value, "true", StringComparison.Ordinal);
                break;
            case "start_with_windows":
                StartWithWindows = string.Equals(value, "true", StringComparison.Ordinal);
                break;
        }
    }
}
