/*
 * Covers SettingsRepository on a real temporary file. It checks that a saved value is raised as a
 * change event and read back, both by a second repository already open on the file and by a third
 * opened afterwards. It also checks that initialisation finishes even when its caller blocks under
 * a context that never runs posted work. Another test checks how profiles are listed from their
 * name settings. TriggerSettingRules tests pin how hold thresholds are clamped and how trigger
 * button names are parsed.
 */
using MouseSuite.Core.Settings;

namespace MouseSuite.Tests;

public sealed class SettingsTests
{
    [Fact]
    public async Task SavedSettingIsReadBackAndRaisedInAnotherRepositoryOnTheSameFile()
    {
        using var db = new TestDatabase();
        using var writer = new SettingsRepository(TestDatabase.Logger, db.Path);
        // Two repositories open the same file, so the reader can only learn of the write through
        // the file.
        using var reader = new SettingsRepository(TestDatabase.Logger, db.Path);
        await writer.InitializeAsync();
        await reader.InitializeAsync();
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // the reader's event handler.
        var raised = new TaskCompletionSource<SettingsChangedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        reader.SettingsChanged += (_, e) => raised.TrySetResult(e);
        var raisedInWriter = new List<string>();
        writer.SettingsChanged += (_, e) => raisedInWriter.Add(e.Key);

        await writer.SaveSettingAsync("hold_threshold_ms", "300");

        // The writer's own event has already been raised by the time SaveSettingAsync completes,
        // so the list is checked without waiting.
        Assert.Equal(["hold_threshold_ms"], raisedInWriter);
        // The reader's event arrives later, so the wait is bounded at five seconds instead of
        // hanging the run.
        var change = await raised.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(("hold_threshold_ms", "300"), (change.Key, change.Value));
        Assert.Equal("300", reader.GetSetting("hold_threshold_ms", "150"));
        using var third = new SettingsRepository(TestDatabase.Logger, db.Path);
        await third.InitializeAsync();
        // A repository opened after the save reads the stored value, and an unknown key still
        // returns the caller's fallback.
        Assert.Equal("300", third.GetSetting("hold_threshold_ms", "150"));
        Assert.Equal("fallback", third.GetSetting("missing", "fallback"));
    }

    [Fact]
    public void InitializeCompletesWhileItsCallerBlocksTheThreadThatRunsPostedWork()
    {
        using var db = new TestDatabase();
        using var repository = new SettingsRepository(TestDatabase.Logger, db.Path);
        Exception? failure = null;
        // As the overlay preview does: the UI thread blocks on the task under its own context.
        var caller = new Thread(() =>
        {
            // Under this context, any continuation that resumes on the captured context never
            // runs. GetResult would then block the thread forever, and the 10 s Join below would
            // fail.
            SynchronizationContext.SetSynchronizationContext(new BlockedThreadContext());
            try
            {
                repository.InitializeAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        })
        { IsBackground = true };

        caller.Start();

        Assert.True(caller.Join(TimeSpan.FromSeconds(10)), "InitializeAsync waited for the blocked thread.");
        Assert.Null(failure);
        // Initialisation seeds default_profile_id with 1.
        Assert.Equal("1", repository.GetSetting("default_profile_id", "0"));
    }

    [Fact]
    public async Task ProfilesAreListedByIdWithTheDefaultMarked()
    {
        using var db = new TestDatabase();
        using var repository = new SettingsRepository(TestDatabase.Logger, db.Path);
        await repository.InitializeAsync();
        await repository.SaveSettingAsync("profile_name_3", "Gaming");
        await repository.SaveSettingAsync("profile_name_2", "Work");
        await repository.SaveSettingAsync("default_profile_id", "2");

        var profiles = await repository.GetProfilesAsync();

        // Profile 1 is listed as "Default" without a stored name. The list comes back ordered by
        // id although 3 was saved before 2, and the default flag follows default_profile_id.
        Assert.Equal([(1, "Default", false), (2, "Work", true), (3, "Gaming", false)],
            profiles.Select(p => (p.ProfileId, p.ProfileName, p.IsDefault)));
    }

    [Theory]
    [InlineData(null, 150)]
    [InlineData("abc", 150)]
    [InlineData("99", 100)]
    [InlineData("100", 100)]
    [InlineData("2000", 2000)]
    [InlineData("2001", 2000)]
    public void HoldThresholdIsParsedIntoItsRange(string? stored, int expected)
    {
        // A missing or non-numeric value gives 150, and numbers are clamped to [100, 2000]. For
        // example, 99 gives 100 and 2001 gives 2000.
        Assert.Equal(expected, TriggerSettingRules.ParseHoldThreshold(stored));
    }

    [Fact]
    public void TriggerButtonsAreNamesParsedIgnoringCase()
    {
        TriggerButton parsed = TriggerButton.Middle;
        // Names match regardless of case. Numeric strings and unknown names are refused, and the
        // ref value is then left as it was.
        Assert.True(TriggerSettingRules.TryParseTriggerButton("aikey", ref parsed));
        Assert.Equal(TriggerButton.AiKey, parsed);
        Assert.False(TriggerSettingRules.TryParseTriggerButton("2", ref parsed));
        Assert.False(TriggerSettingRules.TryParseTriggerButton("Button6", ref parsed));
        Assert.Equal(TriggerButton.AiKey, parsed);
        // Formatting and parsing round-trip a button, and a null name parses to RightButton.
        Assert.Equal(TriggerButton.Button5, TriggerSettingRules.ParseTriggerButton(TriggerSettingRules.FormatTriggerButton(TriggerButton.Button5)));
        Assert.Equal(TriggerButton.RightButton, TriggerSettingRules.ParseTriggerButton(null));
    }

    /// <summary>Posted work would run on the thread that owns it, which is blocked, so none runs.</summary>
    private sealed class BlockedThreadContext : SynchronizationContext
    {
        /// <summary>
        /// Drops the callback, so nothing posted to this context ever runs.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state)
        {
        }
    }
}
