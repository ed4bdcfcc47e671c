/*
 * Drives InputCore directly with timestamps and cursor points instead of live input, recording
 * each raised event as text so that every test compares the exact sequence. The hold threshold is
 * 150 ms throughout. Further tests cover the device whitelist, radial menu hover geometry,
 * one-time seeding of profile 1's sectors, automatic profile switching by foreground program, and
 * parsing of USB HID identifiers.
 */
using System.Diagnostics;
using System.Drawing;
using Dapper;
using Microsoft.Data.Sqlite;
using MouseSuite.Core.AutoProfile;
using MouseSuite.Core.Input;
using MouseSuite.Core.Menu;
using MouseSuite.Core.Settings;

namespace MouseSuite.Tests;

public sealed class InputAndMenuTests
{
    /// <summary>
    /// Stopwatch ticks in 150 ms. With a frequency of 10,000,000 ticks per second, that is
    /// 1,500,000.
    /// </summary>
    private static readonly long ThresholdTicks = Stopwatch.Frequency * 150 / 1000;

    /// <summary>
    /// Each Gesture owns a fresh database and an AiKey InputCore, and turns every event into a line
    /// such as "fired AiKey 100,100".
    /// </summary>
    private sealed class Gesture : IDisposable
    {
        public readonly TestDatabase Db = new();
        public readonly InputCore Core;
        public readonly List<string> Events = [];

        public Gesture()
        {
            Core = new InputCore(new DeviceWhitelist(Db.Path, TestDatabase.Logger), new HoldThresholdTimer(150, TestDatabase.Logger), TriggerButton.AiKey, TestDatabase.Logger);
            Core.TriggerFired += (_, e) => Events.Add($"fired {e.TriggerButton} {e.CursorPosition.X},{e.CursorPosition.Y}");
            Core.TriggerReleased += (_, e) => Events.Add($"released {e.CursorPosition.X},{e.CursorPosition.Y}");
            Core.CursorMoved += (_, e) => Events.Add($"moved {e.CursorPosition.X},{e.CursorPosition.Y}");
            Core.PrimaryExecuteRequested += (_, e) => Events.Add($"execute {e.CursorPosition.X},{e.CursorPosition.Y}");
        }

        public void Dispose()
        {
            Core.Dispose();
            Db.Dispose();
        }
    }

    [Fact]
    public void HeldTriggerFiresTracksTheCursorAndReleases()
    {
        using var g = new Gesture();
        // The press time lies ten thresholds in the past, so hold checks can pass times relative
        // to it without waiting.
        var down = Stopwatch.GetTimestamp() - (10 * ThresholdTicks);
        g.Core.OnCursorMove(new Point(1, 1));
        g.Core.OnTriggerDown(down, new Point(100, 100));
        // Half a threshold after the press, OnHoldElapsed returns a positive value and nothing
        // fires. At the threshold it returns 0 and fires at the press point, not at the later
        // cursor.
        Assert.True(g.Core.OnHoldElapsed(down + (ThresholdTicks / 2)) > 0);
        Assert.Equal(0, g.Core.OnHoldElapsed(down + ThresholdTicks));
        g.Core.OnCursorMove(new Point(120, 90));
        Assert.False(g.Core.OnLeftButtonDown(new Point(120, 90)));
        g.Core.OnTriggerUp(new Point(120, 90));
        // This move after release raises nothing, just like the move before the press. Only the
        // move during the hold is reported.
        g.Core.OnCursorMove(new Point(200, 200));

        Assert.Equal(["fired AiKey 100,100", "moved 120,90", "released 120,90"], g.Events);
    }

    [Fact]
    public void ReleaseBeforeTheThresholdIsNoGesture()
    {
        using var g = new Gesture();
        var down = Stopwatch.GetTimestamp();
        g.Core.OnTriggerDown(down, new Point(5, 5));
        g.Core.OnTriggerUp(new Point(5, 5));

        // After an early release the pending hold check reports 0 and fires nothing.
        Assert.Equal(0, g.Core.OnHoldElapsed(down + ThresholdTicks));
        Assert.Empty(g.Events);
    }

    [Fact]
    public void LeftClickToExecuteKeepsTheMenuOpenUntilTheClickAndDismiss()
    {
        using var g = new Gesture();
        // In this mode releasing the trigger does not end the gesture: the next left press returns
        // true and raises execute at its point.
        g.Core.UpdateTriggerMode(InputCore.LeftClickToExecuteMode);
        var down = Stopwatch.GetTimestamp() - (10 * ThresholdTicks);
        g.Core.OnTriggerDown(down, new Point(0, 0));
        g.Core.OnHoldElapsed(down + ThresholdTicks);
        g.Core.OnTriggerUp(new Point(10, 0));
        g.Core.OnCursorMove(new Point(40, 0));

        Assert.True(g.Core.OnLeftButtonDown(new Point(40, 0)));
        g.Core.DismissActiveTriggerGesture();
        // After dismissal the matching left release still returns true once. A second release
        // returns false, and later moves and presses raise nothing.
        Assert.True(g.Core.OnLeftButtonUp());
        Assert.False(g.Core.OnLeftButtonUp());
        g.Core.OnCursorMove(new Point(50, 0));
        Assert.False(g.Core.OnLeftButtonDown(new Point(50, 0)));

        Assert.Equal(["fired AiKey 0,0", "released 10,0", "moved 40,0", "execute 40,0"], g.Events);
    }

    [Fact]
    public void DismissWhileHeldSilencesTheRelease()
    {
        using var g = new Gesture();
        var down = Stopwatch.GetTimestamp() - (10 * ThresholdTicks);
        g.Core.OnTriggerDown(down, new Point(0, 0));
        g.Core.OnHoldElapsed(down + ThresholdTicks);
        g.Core.DismissActiveTriggerGesture();
        g.Core.OnCursorMove(new Point(3, 3));
        g.Core.OnTriggerUp(new Point(3, 3));

        Assert.Equal(["fired AiKey 0,0"], g.Events);
    }

    [Fact]
    public async Task WhitelistedDevicesOnlyTriggerOnceTheListHasEntries()
    {
        using var g = new Gesture();
        var down = Stopwatch.GetTimestamp() - (10 * ThresholdTicks);
        // A first load on the fresh database precedes the raw insert, which uses its own
        // non-pooled connection closed at the end of the block.
        await new DeviceWhitelist(g.Db.Path, TestDatabase.Logger).LoadAsync();
        using (var connection = new SqliteConnection($"Data Source={g.Db.Path};Pooling=False"))
        {
            connection.Execute("INSERT INTO device_whitelist (vendor_id, product_id) VALUES (@vendorId, @productId)", new { vendorId = 0x1234, productId = 0x5678 });
        }

        var whitelist = new DeviceWhitelist(g.Db.Path, TestDatabase.Logger);
        // Before loading, the list is empty and any device is allowed.
        Assert.True(whitelist.IsAllowed(0x1111, 0x2222));
        await whitelist.LoadAsync();
        // Once loaded with one entry, only that exact vendor and product pair passes. A trigger
        // from the refused pair below never fires, even past the threshold.
        Assert.True(whitelist.IsAllowed(0x1234, 0x5678));
        Assert.False(whitelist.IsAllowed(0x1234, 0x0001));

        using var core = new InputCore(whitelist, new HoldThresholdTimer(150, TestDatabase.Logger), TriggerButton.Middle, TestDatabase.Logger);
        var fired = 0;
        core.TriggerFired += (_, _) => fired++;
        core.OnTriggerDown(down, Point.Empty, (0x1234, 0x0001));
        core.OnHoldElapsed(down + ThresholdTicks);
        Assert.Equal(0, fired);
        core.OnTriggerDown(down, Point.Empty, (0x1234, 0x5678));
        core.OnHoldElapsed(down + ThresholdTicks);
        Assert.Equal(1, fired);
    }

    [Fact]
    public void HoverIndexRunsClockwiseFromUpOutsideTheInnerRadius()
    {
        // Indexes run clockwise from straight up (0) in eight steps, where screen y grows
        // downward. Each probe lies 80 px out along its direction.
        var engine = new RadialMenuEngine(TestDatabase.Logger, 30, 160);
        var center = new Point(500, 500);
        Point[] directions = [new(0, -1), new(1, -1), new(1, 0), new(1, 1), new(0, 1), new(-1, 1), new(-1, 0), new(-1, -1)];

        for (var i = 0; i < directions.Length; i++)
        {
            Assert.Equal(i, engine.ResolveHoverIndex(center, new Point(center.X + (directions[i].X * 80), center.Y + (directions[i].Y * 80))));
        }

        Assert.Equal(-1, engine.ResolveHoverIndex(center, new Point(510, 480)));
        Assert.Equal(2, engine.ResolveHoverIndex(center, new Point(900, 500)));
        // (510,480) lies about 22 px out, inside radius 30, so it resolves to -1. (900,500) lies
        // 400 px out, beyond the 160 passed, yet still resolves to 2. UpdateHover returns true
        // when the index changes and false when a point stays in the same sector.
        Assert.True(engine.UpdateHover(center, new Point(500, 400)));
        Assert.False(engine.UpdateHover(center, new Point(505, 400)));
        Assert.Equal(0, engine.CurrentHoverIndex);
    }

    [Fact]
    public async Task ProfileOneIsSeededOnceWithThePetalDefaults()
    {
        using var db = new TestDatabase();
        using (var repository = new SettingsRepository(TestDatabase.Logger, db.Path))
        {
            await repository.InitializeAsync();
        }

        using var connection = new SqliteConnection($"Data Source={db.Path};Pooling=False");
        // Sector 3 is deleted between two initializations. The second initialization does not
        // recreate it, so seeding runs once rather than filling gaps.
        connection.Execute("DELETE FROM sectors WHERE sector_index = 3");
        using (var again = new SettingsRepository(TestDatabase.Logger, db.Path))
        {
            await again.InitializeAsync();
        }

        var labels = connection.Query<string>("SELECT a.action_label FROM sectors s JOIN actions a ON a.action_id = s.action_id WHERE s.profile_id = 1 AND s.is_user_customized = 0 ORDER BY s.sector_index").ToList();
        Assert.Equal(Enumerable.Range(0, 8).Where(i => i != 3).Select(RadialMenuVisualConfiguration.GetLocalizedDefaultLabel), labels);
    }

    [Fact]
    public async Task AutoProfileFollowsTheForegroundProgramsSetting()
    {
        using var db = new TestDatabase();
        using var repository = new SettingsRepository(TestDatabase.Logger, db.Path);
        await repository.InitializeAsync();
        // Rules are keyed by auto_profile_ plus the lower-case process name, and lookup ignores
        // case: "Photoshop" finds auto_profile_photoshop. A program with no rule returns null.
        await repository.SaveSettingAsync("auto_profile_photoshop", "2");
        await repository.SaveSettingAsync("auto_profile_code", "3");
        var watcher = new AutoProfileWatcher(repository, TestDatabase.Logger);

        Assert.Null(await watcher.ApplyForegroundProcessAsync("explorer"));
        Assert.Equal("1", repository.GetSetting("default_profile_id", "?"));
        Assert.Equal(2, await watcher.ApplyForegroundProcessAsync("Photoshop"));
        Assert.Equal("2", repository.GetSetting("default_profile_id", "?"));
        Assert.Equal(3, await watcher.ApplyForegroundProcessAsync("Code"));
        // A program without a rule gives back the profile from before the first automatic switch.
        Assert.Null(await watcher.ApplyForegroundProcessAsync("explorer"));
        Assert.Equal("1", repository.GetSetting("default_profile_id", "?"));
    }

    [Theory]
    [InlineData(@"HID\VID_1234&PID_5678&MI_01&COL04\7&1a2b&0&0003", "MI_01", "COL04", UsbAiKeyProbeRole.Col04Input)]
    [InlineData(@"\\?\hid#vid_1234&pid_5678&mi_01&col05#7&1a2b&0&0004#{4d1e55b2-f16f-11cf-88cb-001111000030}", "MI_01", "COL05", UsbAiKeyProbeRole.Col05Feature)]
    [InlineData(@"USB\VID_1234&PID_5678\5&2c3d&0&2", null, null, UsbAiKeyProbeRole.None)]
    public void ProbeTokensAreTakenFromInstanceIdsAndPaths(string text, string? interfaceToken, string? collectionToken, UsbAiKeyProbeRole role)
    {
        // Tokens come from both the backslash instance-id form and the lower-case device-path
        // form, and they come back upper-case. A USB id without MI_ or COL parts gives null for
        // both and role None.
        Assert.Equal(interfaceToken, UsbAiKeyProbeInspector.ParseInterfaceToken(text));
        Assert.Equal(collectionToken, UsbAiKeyProbeInspector.ParseCollectionToken(text));
        Assert.Equal(role, UsbAiKeyProbeInspector.ResolveProbeRole(collectionToken));
    }
}
