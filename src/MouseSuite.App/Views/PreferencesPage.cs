/*
 * Hosts a WinUI preferences page that shows localized labels, keeps its controls in step with a
 * view model, and saves each change the user makes. The constructor resolves services, fills in
 * the text, sets up a one-shot toast timer and starts loading settings. The load handler
 * subscribes to repository changes and then clears the `_suppressEvents` flag. After that, slider,
 * combo box and toggle handlers save through view model commands and report the outcome in a
 * toast. Setting changes from elsewhere are moved onto the UI thread before they reach the view
 * model. The startup toggle registers an agent executable, which it finds by checking a list of
 * candidate paths.
 */
using Microsoft.UI.Dispatching;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Extensions.DependencyInjection;
using MouseSuite.App.Services;
using MouseSuite.App.ViewModels;
using MouseSuite.Core.Settings;
using Serilog;
using System;
using System.Diagnostics.CodeAnalysis;
using Windows.UI;

namespace MouseSuite.App.Views;

[SuppressMessage("Style", "IDE0051:Remove unused private members", Justification = "Event handlers are referenced from XAML.")]
public sealed partial class PreferencesPage : Page
{
    /// <summary>
    /// Used in two ways: to listen for external setting changes, and to save start_with_windows
    /// directly, bypassing the view model commands.
    /// </summary>
    private readonly ISettingsRepository _settings;
    private readonly ILogger _logger;
    /// <summary>
    /// Hides the toast after three seconds; its Tick handler stops it, so it fires only once per
    /// toast.
    /// </summary>
    private readonly DispatcherTimer _toastTimer;
    /// <summary>
    /// Lets the load and unload handlers pair up, so repeated Loaded/Unloaded cycles never add a
    /// second SettingsChanged subscription.
    /// </summary>
    private bool _settingsSubscribed;
    /// <summary>
    /// Starts true so control events raised while the page initializes and loads do not trigger
    /// saves; the load handler clears it as its last step, and SetTriggerModeComboSelection raises
    /// it briefly.
    /// </summary>
    private bool _suppressEvents = true;

    public PreferencesPage()
    {
        // GetRequiredService throws if any of these types is not registered in App.Services.
        ViewModel = App.Services.GetRequiredService<PreferencesViewModel>();
        _settings = App.Services.GetRequiredService<ISettingsRepository>();
        _logger = App.Services.GetRequiredService<ILogger>().ForContext<PreferencesPage>();

        // The named elements that ApplyLocalization writes to exist only after InitializeComponent
        // has run.
        InitializeComponent();
        ApplyLocalization();

        _toastTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        // Stopping inside Tick keeps the timer from firing again every three seconds; the toast is
        // hidden by setting opacity, not by removing it.
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            ToastBorder.Opacity = 0;
        };

        Unloaded += OnPageUnloaded;

        // Runs while _suppressEvents is still true, so controls updated by loading do not write
        // values back.
        ViewModel.LoadSettingsCommand.Execute(null);
    }

    public PreferencesViewModel ViewModel { get; }

    /// <summary>
    /// Sets each label from a localization key; both slider unit labels share the key
    /// "Common.Milliseconds".
    /// </summary>
    private void ApplyLocalization()
    {
        PageTitleText.Text = LocalizationService.Get("PreferencesPage.PageTitle");

        TriggerSectionText.Text = LocalizationService.Get("PreferencesPage.Trigger.Section");

        HoldTitleText.Text = LocalizationService.Get("PreferencesPage.Hold.Title");
        HoldDescriptionText.Text = LocalizationService.Get("PreferencesPage.Hold.Description");
        HoldMillisecondsText.Text = LocalizationService.Get("Common.Milliseconds");

        TriggerModeTitleText.Text = LocalizationService.Get("PreferencesPage.TriggerMode.Title");
        TriggerModeDescriptionText.Text = LocalizationService.Get("PreferencesPage.TriggerMode.Description");
        TriggerModeReleaseItem.Content = LocalizationService.Get("PreferencesPage.TriggerMode.Release");
        TriggerModeLeftClickItem.Content = LocalizationService.Get("PreferencesPage.TriggerMode.LeftClick");

        TriggerButtonTitleText.Text = LocalizationService.Get("PreferencesPage.TriggerButton.Title");
        TriggerButtonDescriptionText.Text = LocalizationService.Get("PreferencesPage.TriggerButton.Description");
        TriggerButtonCurrentText.Text = LocalizationService.Get("PreferencesPage.TriggerButton.Current");
        TriggerButtonSourceText.Text = LocalizationService.Get("PreferencesPage.TriggerButton.Source");
        TriggerButtonStatusText.Text = LocalizationService.Get("PreferencesPage.TriggerButton.Status");
        TriggerButtonNoteText.Text = LocalizationService.Get("PreferencesPage.TriggerButton.Note");

        AppearanceSectionText.Text = LocalizationService.Get("PreferencesPage.Appearance.Section");

        AnimationTitleText.Text = LocalizationService.Get("PreferencesPage.Animation.Title");
        AnimationDescriptionText.Text = LocalizationService.Get("PreferencesPage.Animation.Description");
        AnimationMillisecondsText.Text = LocalizationService.Get("Common.Milliseconds");

        TooltipTitleText.Text = LocalizationService.Get("PreferencesPage.Tooltip.Title");
        TooltipDescriptionText.Text = LocalizationService.Get("PreferencesPage.Tooltip.Description");

        SystemSectionText.Text = LocalizationService.Get("PreferencesPage.System.Section");
        StartupTitleText.Text = LocalizationService.Get("PreferencesPage.Startup.Title");
        StartupDescriptionText.Text = LocalizationService.Get("PreferencesPage.Startup.Description");
    }

    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        // The guard keeps the page from subscribing twice when it is loaded more than once.
        if (!_settingsSubscribed)
        {
            _settings.SettingsChanged += OnSettingsChanged;
            _settingsSubscribed = true;
        }

        // The combo box selection is set in code rather than by binding, so it has to be synced
        // from the view model here.
        SetTriggerModeComboSelection(ViewModel.TriggerMode);

        // Forces the trigger button to AiKey whatever value was stored, and logs that binding is
        // shown read-only.
        ViewModel.TriggerButton = TriggerButton.AiKey;
        _logger.Information("[UI] Trigger binding UI disabled; readonly AiKey info shown.");

        // Cleared last so the combo sync and the TriggerButton assignment above cannot trigger
        // saves.
        _suppressEvents = false;
    }

    private void OnPageUnloaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing stops the repository from keeping a reference to this page and from
        // calling into it after it is unloaded.
        if (_settingsSubscribed)
        {
            _settings.SettingsChanged -= OnSettingsChanged;
            _settingsSubscribed = false;
        }
    }

    private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
    {
        // SettingsChanged may be raised on another thread; when it is, the update is queued onto
        // this page's dispatcher instead of touching controls directly.
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(() => ApplySettingsChanged(e));
            return;
        }

        ApplySettingsChanged(e);
    }

    private void ApplySettingsChanged(SettingsChangedEventArgs e)
    {
        ViewModel.ApplyExternalSetting(e.Key, e.Value);

        // Trigger mode is the only setting whose control is not bound, so it alone needs an
        // explicit combo resync after the view model updates.
        if (e.Key == "trigger_mode")
        {
            SetTriggerModeComboSelection(ViewModel.TriggerMode);
        }
    }

    /// <summary>
    /// These are async void handlers, so every exception is caught here instead of escaping. The
    /// handler runs on each value change, so dragging a slider saves once per step.
    /// </summary>
    private async void OnHoldSliderChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_suppressEvents)
        {
            return;
        }

        try
        {
            await ViewModel.SaveHoldThresholdCommand.ExecuteAsync(null);
            // The toast text is whatever StatusMessage the command set; ShowToast shows nothing if
            // that text is blank.
            ShowToast(ViewModel.StatusMessage, InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to save hold threshold.");
            ShowToast(LocalizationService.Get("PreferencesPage.Toast.SaveHoldFailed"), InfoBarSeverity.Error);
        }
    }

    private async void OnAnimationSliderChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_suppressEvents)
        {
            return;
        }

        try
        {
            await ViewModel.SaveAnimationDurationCommand.ExecuteAsync(null);
            ShowToast(ViewModel.StatusMessage, InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to save animation duration.");
            ShowToast(LocalizationService.Get("PreferencesPage.Toast.SaveAnimationFailed"), InfoBarSeverity.Error);
        }
    }

    private async void OnTriggerModeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents)
        {
            return;
        }

        if (sender is not ComboBox comboBox || comboBox.SelectedItem is not ComboBoxItem selectedItem)
        {
            return;
        }

        // Each combo item carries its mode value in Tag; an item with no tag, or only whitespace,
        // is ignored.
        var selectedTag = selectedItem.Tag?.ToString();
        if (string.IsNullOrWhiteSpace(selectedTag))
        {
            return;
        }

        // Set before saving so the command saves the newly chosen mode.
        ViewModel.TriggerMode = selectedTag;

        try
        {
            await ViewModel.SaveTriggerModeCommand.ExecuteAsync(null);
            // The combo is resynced on both success and failure because the command may leave
            // ViewModel.TriggerMode different from the item the user picked.
            SetTriggerModeComboSelection(ViewModel.TriggerMode);
            ShowToast(ViewModel.StatusMessage, InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to save trigger mode.");
            SetTriggerModeComboSelection(ViewModel.TriggerMode);
            ShowToast(LocalizationService.Get("PreferencesPage.Toast.SaveTriggerModeFailed"), InfoBarSeverity.Error);
        }
    }

    private async void OnTooltipToggled(object sender, RoutedEventArgs e)
    {
        if (_suppressEvents || sender is not ToggleSwitch toggleSwitch)
        {
            return;
        }

        try
        {
            // The view model is updated from the switch before the save command runs, so the
            // command sees the new value.
            ViewModel.TooltipEnabled = toggleSwitch.IsOn;
            await ViewModel.SaveTooltipEnabledCommand.ExecuteAsync(null);
            ShowToast(ViewModel.StatusMessage, InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to save tooltip preference.");
            ShowToast(LocalizationService.Get("PreferencesPage.Toast.SaveTooltipFailed"), InfoBarSeverity.Error);
        }
    }

    private async void OnStartWithWindowsToggled(object sender, RoutedEventArgs e)
    {
        if (_suppressEvents || sender is not ToggleSwitch toggleSwitch)
        {
            return;
        }

        try
        {
            // The registration can end up differing from the request, for example when policy
            // manages it. For that reason the view model and the stored setting both use
            // registration.IsEnabled, not the switch state.
            var requestedEnable = toggleSwitch.IsOn;
            // The path resolver is passed as a delegate; if no agent executable exists it throws
            // FileNotFoundException, which lands in the catch below.
            var registration = await AgentStartupRegistration.SetEnabledAsync(requestedEnable, ResolveAgentExecutablePath);
            ViewModel.StartWithWindows = registration.IsEnabled;
            await _settings.SaveSettingAsync("start_with_windows", registration.IsEnabled ? "true" : "false");
            ViewModel.StatusMessage = GetStartupStatusMessage(requestedEnable, registration);
            _logger.Information("StartWithWindows updated to {Enabled}", registration.IsEnabled);
            ShowToast(
                ViewModel.StatusMessage,
                InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to update startup registration.");
            // The error toast includes the exception message, such as the list of probed agent
            // paths.
            ShowToast(LocalizationService.Format("PreferencesPage.Toast.UpdateStartupFailed", ex.Message), InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Picks the message in this order: policy first, then the actual state, then what was
    /// requested. Example: requested true, IsEnabled false and not policy-managed gives
    /// StartupEnableBlocked.
    /// </summary>
    private static string GetStartupStatusMessage(bool requestedEnable, StartupRegistrationResult registration)
    {
        if (registration.IsManagedByPolicy)
        {
            return registration.IsEnabled
                ? LocalizationService.Get("PreferencesPage.Status.StartupEnabledByPolicy")
                : LocalizationService.Get("PreferencesPage.Status.StartupDisabledByPolicy");
        }

        if (registration.IsEnabled)
        {
            return LocalizationService.Get("PreferencesPage.Status.StartupEnabled");
        }

        return requestedEnable
            ? LocalizationService.Get("PreferencesPage.Status.StartupEnableBlocked")
            : LocalizationService.Get("PreferencesPage.Status.StartupDisabled");
    }

    private void ShowToast(string? message, InfoBarSeverity severity)
    {
        // A blank message leaves the current toast and timer untouched.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        ToastText.Text = message;
        ApplyToastStyle(severity);

        ToastBorder.Opacity = 1;
        // Stopping and restarting resets the countdown, so each new toast gets the full three
        // seconds even if one is already showing.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    /// <summary>
    /// Selects the first ComboBoxItem whose Tag matches exactly, comparing ordinally, so case
    /// matters; items that are not ComboBoxItem are skipped. With no match it falls back to index
    /// 0.
    /// </summary>
    private static void ApplyComboBoxSelection(ComboBox comboBox, string currentValue)
    {
        for (var index = 0; index < comboBox.Items.Count; index++)
        {
            if (comboBox.Items[index] is not ComboBoxItem item)
            {
                continue;
            }

            if (string.Equals(item.Tag?.ToString(), currentValue, StringComparison.Ordinal))
            {
                comboBox.SelectedIndex = index;
                return;
            }
        }

        comboBox.SelectedIndex = 0;
    }

    private void SetTriggerModeComboSelection(string currentValue)
    {
        // The previous value is restored instead of being set to false, so a call made while
        // suppression is already on leaves it on. The finally block restores it even if selection
        // throws.
        var previous = _suppressEvents;
        _suppressEvents = true;
        try
        {
            ApplyComboBoxSelection(TriggerModeComboBox, currentValue);
        }
        finally
        {
            _suppressEvents = previous;
        }
    }

    private void ApplyToastStyle(InfoBarSeverity severity)
    {
        // Each known severity sets the background, border, icon glyph and icon color; any other
        // value gets the default style.
        switch (severity)
        {
            case InfoBarSeverity.Success:
                ToastBorder.Background = new SolidColorBrush(Color.FromArgb(255, 20, 83, 45));
                ToastBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 34, 197, 94));
                ToastIcon.Glyph = "\uE73E";
                ToastIcon.Foreground = new SolidColorBrush(Color.FromArgb(255, 187, 247, 208));
                break;
            case InfoBarSeverity.Warning:
                ToastBorder.Background = new SolidColorBrush(Color.FromArgb(255, 120, 53, 15));
                ToastBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 251, 191, 36));
                ToastIcon.Glyph = "\uE7BA";
                ToastIcon.Foreground = new SolidColorBrush(Color.FromArgb(255, 253, 230, 138));
                break;
            case InfoBarSeverity.Error:
                ToastBorder.Background = new SolidColorBrush(Color.FromArgb(255, 127, 29, 29));
                ToastBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 248, 113, 113));
                ToastIcon.Glyph = "\uEA39";
                ToastIcon.Foreground = new SolidColorBrush(Color.FromArgb(255, 254, 202, 202));
                break;
            default:
                ToastBorder.Background = new SolidColorBrush(Color.FromArgb(255, 23, 32, 44));
                ToastBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 59, 130, 246));
                ToastIcon.Glyph = "\uE946";
                ToastIcon.Foreground = new SolidColorBrush(Color.FromArgb(255, 191, 219, 254));
                break;
        }
    }

    private static string ResolveAgentExecutablePath()
    {
        var candidates = GetAgentExecutableCandidatePaths();

        // Candidates are checked in list order and the first file that exists wins.
        var found = candidates.FirstOrDefault(File.Exists);
        if (!string.IsNullOrWhiteSpace(found))
        {
            return found;
        }

        // The exception message lists every probed path, one per line.
        throw new FileNotFoundException(
            LocalizationService.Format(
                "PreferencesPage.Error.AgentNotFound",
                Environment.NewLine,
                string.Join(Environment.NewLine, candidates)));
    }

    private static string[] GetAgentExecutableCandidatePaths()
    {
        // Paths next to the app's base directory: its parent folder, the folder itself, and a
        // sibling MouseSuite.Agent folder.
        var candidates = new List<string>
        {
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "MouseSuite.Agent.exe")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "MouseSuite.Agent.exe")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "MouseSuite.Agent", "MouseSuite.Agent.exe"))
        };

        var solutionRoot = FindSolutionRoot();
        if (solutionRoot is null)
        {
            // Duplicates are removed ignoring case, since different relative combinations can
            // resolve to the same full path.
            return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        // Adds project build-output locations for Debug and Release, each with and without the
        // win-x64 runtime folder.
        var agentProjectRoot = Path.Combine(solutionRoot, "MouseSuite.Agent");
        candidates.AddRange(
        [
            Path.GetFullPath(Path.Combine(agentProjectRoot, "bin", "x64", "Debug", "net9.0-windows10.0.19041.0", "win-x64", "MouseSuite.Agent.exe")),
            Path.GetFullPath(Path.Combine(agentProjectRoot, "bin", "x64", "Release", "net9.0-windows10.0.19041.0", "win-x64", "MouseSuite.Agent.exe")),
            Path.GetFullPath(Path.Combine(agentProjectRoot, "bin", "x64", "Debug", "net9.0-windows10.0.19041.0", "MouseSuite.Agent.exe")),
            Path.GetFullPath(Path.Combine(agentProjectRoot, "bin", "x64", "Release", "net9.0-windows10.0.19041.0", "MouseSuite.Agent.exe"))
        ]);

        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Walks up from the base directory, checking it first, to the nearest folder that contains a
    /// MouseSuite.Agent directory. Returns null once it passes the filesystem root.
    /// </summary>
    private static string? FindSolutionRoot()
    {
        var current = new DirectoryInfo(AppContext.BaseDirectory);
        while (current is not null)
        {
            var agentPath = Path.Combine(current.FullName, "MouseSuite.Agent");
            if (Directory.Exists(agentPath))
            {
                return current.FullName;
            }

            current = current.Parent;
        }

        return null;
    }
}
