using System.Globalization;
using MouseSuite.Core.Input;
using MouseSuite.Core.Settings;
using Serilog;

namespace MouseSuite.Agent;

/// <summary>
/// Applies trigger-related settings changes to the current agent process.
/// </summary>
internal sealed class TriggerSettingsCoordinator
{
    private readonly ISettingsRepository _settings;
    private readonly HoldThresholdTimer _holdThresholdTimer;
    private readonly IInputCore _inputCore;
    private readonly ILogger _logger;
    private bool _started;

    /// <summary>
    /// Gets the currently applied hold threshold in milliseconds.
    /// </summary>
    public int CurrentHoldThresholdMs { get; private set; } = TriggerSettingRules.DefaultHoldThresholdMs;

    /// <summary>
    /// Gets the currently applied physical mouse trigger button.
    /// </summary>
    public TriggerButton CurrentTriggerButton { get; private set; } = TriggerButton.RightButton;

    /// <summary>
    /// Gets the currently applied trigger execution mode.
    /// </summary>
    public string CurrentTriggerMode { get; private set; } = "ReleaseToExecute";

    /// <summary>
    /// Initializes a new instance of the <see cref="TriggerSettingsCoordinator"/> class.
    /// </summary>
    /// <param name="settings">The settings repository.</param>
    /// <param name="holdThresholdTimer">The hold threshold timer.</param>
    /// <param name="inputCore">The runtime input core.</param>
    /// <param name="logger">The logger instance.</param>
    public TriggerSettingsCoordinator(
        ISettingsRepository settings,
        HoldThresholdTimer holdThresholdTimer,
        IInputCore inputCore,
        ILogger logger)
    {
        _settings = settings;
        _holdThresholdTimer = holdThresholdTimer;
        _inputCore = inputCore;
        _logger = logger.ForContext<TriggerSettingsCoordinator>();
    }

    /// <summary>
    /// Applies the persisted trigger settings and begins listening for subsequent changes.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token for startup work.</param>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Repeat calls are ignored so the change handler is never subscribed twice.
        if (_started)
        {
            return;
        }

        // Each stored value is normalized and written back if it differs, so these awaits can
        // persist corrections before the handler is attached.
        await ApplyHoldThresholdAsync(
            _settings.GetSetting("hold_threshold_ms", TriggerSettingRules.DefaultHoldThresholdMs.ToString(CultureInfo.InvariantCulture)),
            cancellationToken);
        await ApplyTriggerButtonAsync(
            _settings.GetSetting("trigger_button", TriggerSettingRules.FormatTriggerButton(TriggerButton.RightButton)),
            cancellationToken);
        await ApplyTriggerModeAsync(
            _settings.GetSetting("trigger_mode", "ReleaseToExecute"),
            cancellationToken);
        // Subscribing only after the initial apply means the write-backs above are not re-handled
        // through SettingsChanged, provided the repository raises the event synchronously during
        // save.
        _settings.SettingsChanged += OnSettingsChanged;
        _started = true;

        // LeftClickToExecuteEnabled is derived by ordinal comparison, so with the mode forced
        // below it always logs false.
        _logger.Information(
            "SettingsApplied: HoldThresholdMs={HoldThresholdMs}, TriggerButton={TriggerButton}, TriggerMode={TriggerMode}, LeftClickToExecuteEnabled={LeftClickToExecuteEnabled}",
            CurrentHoldThresholdMs,
            CurrentTriggerButton,
            CurrentTriggerMode,
            string.Equals(CurrentTriggerMode, "LeftClickToExecute", StringComparison.Ordinal));
    }

    /// <summary>
    /// Stops listening for trigger setting changes.
    /// </summary>
    public Task StopAsync()
    {
        // Stop before Start, or a second Stop, is a no-op and leaves the flag unchanged.
        if (!_started)
        {
            return Task.CompletedTask;
        }

        _settings.SettingsChanged -= OnSettingsChanged;
        _started = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Handles runtime trigger-related setting changes.
    /// </summary>
    /// <param name="sender">The settings repository.</param>
    /// <param name="e">The setting change details.</param>
    private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
    {
        // Keys not listed here are ignored; the string cases must match the keys used at startup.
        switch (e.Key)
        {
            case "hold_threshold_ms":
                // Fire-and-forget: a failing save is not observed here, and the save writes the
                // same key, which raises this handler again with the already-normalized value and
                // so stops after one extra pass.
                _ = ApplyHoldThresholdAsync(e.Value, CancellationToken.None);
                break;
            case "trigger_button":
                _ = ApplyTriggerButtonAsync(e.Value, CancellationToken.None);
                break;
            case "trigger_mode":
                _ = ApplyTriggerModeAsync(e.Value, CancellationToken.None);
                break;
        }
    }

    /// <summary>
    /// Normalizes and applies the configured hold threshold.
    /// </summary>
    /// <param name="thresholdValue">The configured threshold value.</param>
    /// <param name="cancellationToken">The cancellation token for persistence work.</param>
    private async Task ApplyHoldThresholdAsync(string? thresholdValue, CancellationToken cancellationToken)
    {
        // Parsing never fails here; invalid, empty or null input is turned into a threshold by the
        // rules class.
        var normalizedThresholdMs = TriggerSettingRules.ParseHoldThreshold(thresholdValue);
        // Invariant formatting makes the round-trip comparison below stable across locales, e.g.
        // 150 becomes "150".
        var normalizedValue = normalizedThresholdMs.ToString(CultureInfo.InvariantCulture);
        CurrentHoldThresholdMs = normalizedThresholdMs;
        // The live timer is updated before any persistence so the new value takes effect even if
        // saving throws.
        _holdThresholdTimer.ThresholdMs = normalizedThresholdMs;

        // Any textual difference counts as invalid, including equivalent forms such as " 150" or
        // "0150", which get rewritten as "150".
        if (!string.Equals(thresholdValue, normalizedValue, StringComparison.Ordinal))
        {
            _logger.Warning(
                "Invalid hold_threshold_ms detected. ConfiguredValue={ConfiguredValue}, NormalizedValue={NormalizedValue}",
                thresholdValue,
                normalizedThresholdMs);

            await _settings.SaveSettingAsync("hold_threshold_ms", normalizedValue, cancellationToken);
        }
        else
        {
            _logger.Information("SettingsApplied: HoldThresholdMs={HoldThresholdMs}", normalizedThresholdMs);
        }
    }

    /// <summary>
    /// Normalizes and applies the configured trigger button.
    /// </summary>
    /// <param name="triggerButtonValue">The configured trigger button value.</param>
    /// <param name="cancellationToken">The cancellation token for persistence work.</param>
    private async Task ApplyTriggerButtonAsync(string? triggerButtonValue, CancellationToken cancellationToken)
    {
        // The parsed value is only logged; the applied button is always AiKey whatever is stored,
        // as the input core is built for it.
        var parsed = TriggerSettingRules.ParseTriggerButton(triggerButtonValue);
        var normalized = TriggerButton.AiKey;
        var normalizedValue = TriggerSettingRules.FormatTriggerButton(normalized);
        CurrentTriggerButton = normalized;
        _inputCore.UpdateTriggerButton(normalized);
        _logger.Information("SettingsApplied: trigger_button={TriggerButtonSettingValue}", normalizedValue);

        // A null stored value never matches, so it is saved as the formatted AiKey value.
        if (string.Equals(triggerButtonValue, normalizedValue, StringComparison.Ordinal))
        {
            _logger.Information("SettingsApplied: TriggerButton={TriggerButton}", normalized);
        }
        else
        {
            // Blank values are logged as "<empty>" so the log line still shows that something was
            // replaced.
            var configuredValue = string.IsNullOrWhiteSpace(triggerButtonValue) ? "<empty>" : triggerButtonValue;
            _logger.Warning(
                "[AIKEY] Legacy trigger_button={ConfiguredValue} mapped to {NormalizedValue}. ParsedTriggerButton={ParsedTriggerButton}",
                configuredValue,
                normalizedValue,
                parsed);
            await _settings.SaveSettingAsync("trigger_button", normalizedValue, cancellationToken);
        }
    }

    /// <summary>
    /// Normalizes and applies the configured trigger execution mode.
    /// </summary>
    /// <param name="triggerMode">The configured trigger mode.</param>
    /// <param name="cancellationToken">The cancellation token for persistence work.</param>
    private async Task ApplyTriggerModeAsync(string? triggerMode, CancellationToken cancellationToken)
    {
        // Mode is fixed to release-to-execute; any other stored mode, including null, is
        // overwritten.
        var normalizedMode = "ReleaseToExecute";
        CurrentTriggerMode = normalizedMode;
        _inputCore.UpdateTriggerMode(normalizedMode);
        if (string.Equals(triggerMode, normalizedMode, StringComparison.Ordinal))
        {
            _logger.Information(
                "SettingsApplied: TriggerMode={TriggerMode}, LeftClickToExecuteEnabled={LeftClickToExecuteEnabled}",
                normalizedMode,
                false);
            return;
        }

        _logger.Information(
            "Release-to-execute build forcing trigger_mode. ConfiguredValue={ConfiguredValue}, AppliedValue={AppliedValue}",
            triggerMode,
            normalizedMode);

        // Persisting the forced mode makes the stored value match, so later starts take the quiet
        // branch.
        await _settings.SaveSettingAsync("trigger_mode", normalizedMode, cancellationToken);
    }
}
