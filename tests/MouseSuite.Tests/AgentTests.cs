/*
 * Checks the agent's start-up pieces against a real settings database. TriggerSettingsCoordinator
 * reads the stored trigger settings, corrects them into allowed values and writes the corrections
 * back. While running, it also pushes them into the hold timer and input core. AgentLifecycle
 * configures and starts the input core and then the profile watcher, and it halts at the first
 * failure. Smaller tests cover the tray's language choice and the single-instance guard.
 */
using System.Globalization;
using MouseSuite.Agent;
using MouseSuite.Core.AutoProfile;
using MouseSuite.Core.Input;
using MouseSuite.Core.Settings;

namespace MouseSuite.Tests;

public sealed class AgentTests
{
    /// <summary>
    /// Corrections are written back asynchronously, so this polls every 20 ms for up to five
    /// seconds. It then asserts once, which reports the last value seen if time ran out.
    /// </summary>
    private static async Task WaitForSettingAsync(ISettingsRepository settings, string key, string expected)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (settings.GetSetting(key, string.Empty) != expected && DateTime.UtcNow < deadline)
        {
            await Task.Delay(20);
        }

        Assert.Equal(expected, settings.GetSetting(key, string.Empty));
    }

    [Fact]
    public async Task CoordinatorNormalizesStoredTriggerSettingsAppliesAiKeyAndFollowsChanges()
    {
        using var db = new TestDatabase();
        using var settings = new SettingsRepository(TestDatabase.Logger, db.Path);
        await settings.InitializeAsync();
        await settings.SaveSettingAsync("hold_threshold_ms", "5000");
        await settings.SaveSettingAsync("trigger_button", "Button4");
        await settings.SaveSettingAsync("trigger_mode", "LeftClickToExecute");
        var timer = new HoldThresholdTimer(150, TestDatabase.Logger);
        using var inputCore = new InputCore(new DeviceWhitelist(db.Path, TestDatabase.Logger), timer, TriggerButton.Middle, TestDatabase.Logger);
        var coordinator = new TriggerSettingsCoordinator(settings, timer, inputCore, TestDatabase.Logger);

        await coordinator.StartAsync();

        // From the stored values, 5000 ms is capped at 2000, Button4 becomes AiKey and
        // LeftClickToExecute becomes ReleaseToExecute. The same values reach the timer and the
        // input core.
        Assert.Equal(("2000", "AiKey", "ReleaseToExecute"), (settings.GetSetting("hold_threshold_ms", ""), settings.GetSetting("trigger_button", ""), settings.GetSetting("trigger_mode", "")));
        Assert.Equal((2000, TriggerButton.AiKey, TriggerButton.AiKey), (timer.ThresholdMs, coordinator.CurrentTriggerButton, inputCore.CurrentTriggerButton));

        await settings.SaveSettingAsync("hold_threshold_ms", "300");
        // An in-range value takes effect by the time SaveSettingAsync returns, with no polling
        // needed.
        Assert.Equal(300, timer.ThresholdMs);
        await settings.SaveSettingAsync("hold_threshold_ms", "20");
        // 20 ms is raised to 100, so the range shown runs from 100 to 2000 ms. Likewise a saved
        // Middle is turned back into AiKey.
        await WaitForSettingAsync(settings, "hold_threshold_ms", "100");
        Assert.Equal(100, coordinator.CurrentHoldThresholdMs);
        await settings.SaveSettingAsync("trigger_button", "Middle");
        await WaitForSettingAsync(settings, "trigger_button", "AiKey");
        Assert.Equal(TriggerButton.AiKey, inputCore.CurrentTriggerButton);

        await coordinator.StopAsync();
        await settings.SaveSettingAsync("hold_threshold_ms", "700");
        // After StopAsync changes are no longer followed: the timer keeps 100 although 700 was
        // saved.
        Assert.Equal(100, timer.ThresholdMs);
    }

    /// <summary>
    /// Records each call as text so the lifecycle's order can be asserted. Its events are never
    /// raised, so the accessors do nothing.
    /// </summary>
    private sealed class RecordingInputCore(List<string> calls) : IInputCore
    {
        public event EventHandler<TriggerFiredEventArgs>? TriggerFired { add { } remove { } }
        public event EventHandler<InputCursorEventArgs>? TriggerReleased { add { } remove { } }
        public event EventHandler<InputCursorEventArgs>? PrimaryExecuteRequested { add { } remove { } }
        public event EventHandler<InputCursorEventArgs>? CursorMoved { add { } remove { } }
        public Task StartAsync(CancellationToken cancellationToken = default) { calls.Add("input start"); return Task.CompletedTask; }
        public Task StopAsync() { calls.Add("input stop"); return Task.CompletedTask; }
        public void UpdateTriggerButton(TriggerButton triggerButton) => calls.Add($"button {triggerButton}");
        public void UpdateTriggerMode(string triggerMode) => calls.Add($"mode {triggerMode}");
        public void DismissActiveTriggerGesture() { }
    }

    private sealed class RecordingWatcher(List<string> calls) : IAutoProfileWatcher
    {
        public Task StartAsync(CancellationToken cancellationToken = default) { calls.Add("watcher start"); return Task.CompletedTask; }
    }

    [Fact]
    public async Task LifecycleStartsInOrderAndStops()
    {
        using var db = new TestDatabase();
        using var settings = new SettingsRepository(TestDatabase.Logger, db.Path);
        var calls = new List<string>();
        var inputCore = new RecordingInputCore(calls);
        var coordinator = new TriggerSettingsCoordinator(settings, new HoldThresholdTimer(150, TestDatabase.Logger), inputCore, TestDatabase.Logger);
        using var lifecycle = new AgentLifecycle(settings, new DeviceWhitelist(db.Path, TestDatabase.Logger), inputCore, coordinator, new RecordingWatcher(calls), TestDatabase.Logger);

        await lifecycle.StartAsync();
        await lifecycle.StopAsync();

        // Button and mode are pushed before the input core starts, and the watcher starts last.
        // Stopping records only the input core, and the corrected button is also written to the
        // settings.
        Assert.Equal(["button AiKey", "mode ReleaseToExecute", "input start", "watcher start", "input stop"], calls);
        Assert.Equal("AiKey", settings.GetSetting("trigger_button", ""));
    }

    [Fact]
    public async Task LifecycleStopsStartingAtTheFirstFailure()
    {
        using var db = new TestDatabase();
        using var settings = new SettingsRepository(TestDatabase.Logger, db.Path);
        var calls = new List<string>();
        var inputCore = new RecordingInputCore(calls);
        var coordinator = new TriggerSettingsCoordinator(settings, new HoldThresholdTimer(150, TestDatabase.Logger), inputCore, TestDatabase.Logger);
        // A whitelist whose folder is a file cannot be loaded.
        File.WriteAllText(db.Path, string.Empty);
        // The whitelist path sits under a plain file, so loading it throws. The settings use their
        // own file so that the failure comes from the whitelist.
        var brokenWhitelist = new DeviceWhitelist(Path.Combine(db.Path, "whitelist.db"), TestDatabase.Logger);
        using var otherSettings = new SettingsRepository(TestDatabase.Logger, db.Path + ".settings");
        using var lifecycle = new AgentLifecycle(otherSettings, brokenWhitelist, inputCore, coordinator, new RecordingWatcher(calls), TestDatabase.Logger);

        await Assert.ThrowsAnyAsync<Exception>(lifecycle.StartAsync);
        // No calls means the failure halted start-up before the input core was configured or
        // started and before the watcher.
        Assert.Empty(calls);
    }

    [Theory]
    [InlineData("en-US", "English")]
    [InlineData("fr-FR", "English")]
    [InlineData("zh-TW", "TraditionalChinese")]
    [InlineData("zh-HK", "TraditionalChinese")]
    [InlineData("zh-Hant", "TraditionalChinese")]
    [InlineData("zh-CN", "SimplifiedChinese")]
    [InlineData("zh-SG", "SimplifiedChinese")]
    public void TrayLanguageFollowsTheCulture(string culture, string expected)
    {
        // Taiwan, Hong Kong and the Hant script give Traditional Chinese, and mainland China and
        // Singapore give Simplified. Other cultures, and the invariant one below, fall back to
        // English.
        Assert.Equal(expected, TrayLocalization.ResolveLanguage(new CultureInfo(culture)).ToString());
        Assert.Equal("Exit", TrayLocalization.ForCulture(CultureInfo.InvariantCulture).ExitMenu);
    }

    [Fact]
    public void SingleInstanceGuardRefusesASecondOwnerUntilTheFirstIsDisposed()
    {
        using (var first = new SingleInstanceGuard())
        {
            Assert.True(first.IsOwner);
            using var second = new SingleInstanceGuard();
            // While the first guard is alive a second does not own the instance. Once the first is
            // disposed, a new guard does.
            Assert.False(second.IsOwner);
        }

        using var third = new SingleInstanceGuard();
        Assert.True(third.IsOwner);
    }
}
