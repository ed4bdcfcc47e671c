using MouseSuite.App.Services;
using MouseSuite.Core.Actions;
using MouseSuite.Core.Settings;

namespace MouseSuite.Tests;

public sealed class ActionTests
{
    [Fact]
    public void PayloadsRoundTripThroughTheirStoredJson()
    {
        object[] payloads =
        [
            new ShortcutActionParams("Ctrl+Shift+S"),
            new UrlActionParams("https://example.com/a?b=1"),
            new AppLaunchActionParams(@"C:\Windows\notepad.exe", "readme.txt"),
            new MediaActionParams("NEXT_TRACK"),
            new MacroActionParams([new MacroStepDto("SHORTCUT", "Ctrl+C"), new MacroStepDto("DELAY", "200")]),
        ];
        // The types array runs parallel to payloads. It is written in mixed case and with padding
        // to show that Normalize trims and upper-cases the type before matching it.
        string[] types = ["SHORTCUT", "url", " App_Launch ", "MEDIA", "MACRO"];

        for (var i = 0; i < payloads.Length; i++)
        {
            var json = ActionPayloadNormalizer.SerializeCanonical(payloads[i]);
            var normalized = ActionPayloadNormalizer.Normalize(types[i], json);
            Assert.Equal(types[i].Trim().ToUpperInvariant(), normalized.ActionType);
            // strict: true also fails on members present on only one side, so the normalized
            // payload must carry exactly the serialized fields, nested macro steps included.
            Assert.Equivalent(payloads[i], normalized.TypedParams, strict: true);
            ActionPayloadValidator.Validate(normalized.ActionType, normalized.TypedParams);
        }

        // Pinning the exact text means any change to the snake_case field names or to the order of
        // macro steps shows up here.
        Assert.Equal("""{"key_sequence":"Ctrl+Shift+S"}""", ActionPayloadNormalizer.SerializeCanonical(payloads[0]));
        Assert.Equal("""{"steps":[{"type":"SHORTCUT","value":"Ctrl+C"},{"type":"DELAY","value":"200"}]}""", ActionPayloadNormalizer.SerializeCanonical(payloads[4]));
        // A media command the Settings Center's form accepts reads as the executor's name.
        Assert.Equal(new MediaActionParams("PREV_TRACK"), ActionPayloadNormalizer.Normalize("MEDIA", """{"command":" prev "}""").TypedParams);
    }

    /// <summary>
    /// Each case is refused for a different reason: an unknown type, text that is not JSON, JSON
    /// that is not an object, a field of the wrong JSON kind, and macro steps given as a string or
    /// as bare strings instead of step objects.
    /// </summary>
    [Theory]
    [InlineData("BEEP", "{}")]
    [InlineData("URL", "not json")]
    [InlineData("URL", "[]")]
    [InlineData("URL", """{"url":true}""")]
    [InlineData("MACRO", """{"steps":"Ctrl+C"}""")]
    [InlineData("MACRO", """{"steps":["Ctrl+C"]}""")]
    public void PayloadsThatDoNotFitTheirTypeAreRefused(string type, string json)
    {
        Assert.Throws<ActionPayloadNormalizationException>(() => ActionPayloadNormalizer.Normalize(type, json));
    }

    [Fact]
    public void MissingFieldsReadAsEmpty()
    {
        var normalized = ActionPayloadNormalizer.Normalize("SHORTCUT", null);
        Assert.Equal(new ShortcutActionParams(string.Empty), normalized.TypedParams);
    }

    /// <summary>
    /// These payloads parse but cannot run: an unknown key name, a URL with an ftp scheme or none,
    /// a program path of only whitespace, an unaccepted media command, an empty macro, an unknown
    /// step type, and delays that are negative or fractional.
    /// </summary>
    public static TheoryData<string, object> Unrunnable => new()
    {
        { "SHORTCUT", new ShortcutActionParams("Ctrl+Banana") },
        { "URL", new UrlActionParams("ftp://example.com") },
        { "URL", new UrlActionParams("example.com") },
        { "APP_LAUNCH", new AppLaunchActionParams(" ", "") },
        { "MEDIA", new MediaActionParams("STOP") },
        { "MACRO", new MacroActionParams([]) },
        { "MACRO", new MacroActionParams([new MacroStepDto("CLICK", "Left")]) },
        { "MACRO", new MacroActionParams([new MacroStepDto("DELAY", "-1")]) },
        { "MACRO", new MacroActionParams([new MacroStepDto("DELAY", "1.5")]) },
    };

    [Theory]
    [MemberData(nameof(Unrunnable))]
    public void ValidatorRefusesWhatTheExecutorsCannotRun(string type, object payload)
    {
        // Record.Exception returns null when nothing is thrown, and IsAssignableFrom fails on
        // null. So this asserts both that Validate throws and that the exception is an
        // InvalidOperationException or a subclass.
        Assert.IsAssignableFrom<InvalidOperationException>(
            Record.Exception(() => ActionPayloadValidator.Validate(type, payload)));
    }

    [Fact]
    public void MacroEditorTextRoundTrips()
    {
        // The input mixes case, blank lines, padding and \r\n endings. Each non-blank line is
        // trimmed, its type word upper-cased, and a line with no type word, such as Alt+Tab,
        // becomes a SHORTCUT step.
        var macro = ActionPayloadNormalizer.ParseMacroEditorText("shortcut Ctrl+C\n\n  DELAY 250 \r\nAlt+Tab");

        Assert.Equal(
            [new MacroStepDto("SHORTCUT", "Ctrl+C"), new MacroStepDto("DELAY", "250"), new MacroStepDto("SHORTCUT", "Alt+Tab")],
            macro.Steps);
        var text = ActionPayloadNormalizer.FormatMacroEditorText(macro);
        Assert.Equal(macro.Steps, ActionPayloadNormalizer.ParseMacroEditorText(text).Steps);
    }

    [Fact]
    public void KeySequencesParseIntoStrokesAroundTheKey()
    {
        Assert.True(KeySequence.TryParse(" ctrl + Shift+s", out var sequence));
        // Modifiers are pressed in written order and then the key, each code first with false.
        // They are then released in reverse with true, so Ctrl goes down first and up last.
        Assert.Equal(
            [new(0x11, false), new(0x10, false), new(0x53, false), new(0x53, true), new(0x10, true), new(0x11, true)],
            sequence!.ToKeyStrokes());
        Assert.True(KeySequence.TryParse("Win+D", out var winD));
        Assert.Equal(new ushort[] { 0x5B }, winD!.Modifiers);
        Assert.True(KeySequence.TryParse("Alt+F4", out var altF4));
        Assert.Equal(0x73, altF4!.Key);
        Assert.True(KeySequence.TryParse("Delete", out var delete));
        Assert.Equal(0x2E, delete!.Key);

        // Refused inputs are an empty string, a missing key, a repeated modifier, a modifier after
        // the key, F25 and an unknown modifier. The second argument names the input that parsed if
        // one slips through.
        foreach (var bad in new[] { "", "Ctrl+", "Ctrl+Ctrl+C", "C+Ctrl", "Ctrl+F25", "Hyper+C" })
        {
            Assert.False(KeySequence.TryParse(bad, out _), bad);
        }
    }

    [Fact]
    public async Task ProcessExecutorStartsTheProgramWithItsArguments()
    {
        using var db = new TestDatabase();
        var marker = Path.Combine(Path.GetDirectoryName(db.Path)!, "started.txt");
        var executor = new ProcessExecutor(TestDatabase.Logger);

        await executor.ExecuteAsync(new AppLaunchActionParams("/bin/sh", $"-c \"echo started > '{marker}'\""));

        // ExecuteAsync can return before the started program writes its file, so the test polls
        // for up to ten seconds in 50 ms steps.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!File.Exists(marker) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
        }

        Assert.Equal("started", File.ReadAllText(marker).Trim());
    }

    /// <summary>
    /// One object stands in for every executor interface, so a single Calls list keeps the order in
    /// which the dispatcher reached them across types.
    /// </summary>
    private sealed class RecordingExecutors : IShortcutActionExecutor, IUrlActionExecutor, IAppLaunchActionExecutor, IMediaActionExecutor, IMacroActionExecutor
    {
        public List<object> Calls { get; } = [];

        public bool Fail { get; set; }

        public Task ExecuteAsync(ShortcutActionParams parameters, CancellationToken cancellationToken = default) => Record(parameters);
        public Task ExecuteAsync(UrlActionParams parameters, CancellationToken cancellationToken = default) => Record(parameters);
        public Task ExecuteAsync(AppLaunchActionParams parameters, CancellationToken cancellationToken = default) => Record(parameters);
        public Task ExecuteAsync(MediaActionParams parameters, CancellationToken cancellationToken = default) => Record(parameters);
        public Task ExecuteAsync(MacroActionParams parameters, CancellationToken cancellationToken = default) => Record(parameters);

        private Task Record(object parameters)
        {
            Calls.Add(parameters);
            return Fail ? Task.FromException(new InvalidOperationException("executor failed")) : Task.CompletedTask;
        }
    }

    [Fact]
    public async Task DispatcherRunsEachSavedSectorThroughItsExecutorAndSeesEdits()
    {
        using var db = new TestDatabase();
        using var settings = new SettingsRepository(TestDatabase.Logger, db.Path);
        await settings.InitializeAsync();
        var store = new SectorActionStore(TestDatabase.Logger, db.Path);
        var macro = new MacroActionParams([new MacroStepDto("SHORTCUT", "Ctrl+C"), new MacroStepDto("DELAY", "10")]);
        object[] payloads = [new ShortcutActionParams("Ctrl+S"), new UrlActionParams("https://example.com"), new AppLaunchActionParams("/bin/true", ""), new MediaActionParams("MUTE"), macro];
        string[] types = ["SHORTCUT", "URL", "APP_LAUNCH", "MEDIA", "MACRO"];
        for (var i = 0; i < payloads.Length; i++)
        {
            await store.SaveAsync(2, i, types[i], types[i], ActionPayloadNormalizer.SerializeCanonical(payloads[i]));
        }

        // Sectors 5 to 7 must reach no executor: 5 is saved and then cleared, 6 has a type no
        // executor handles, and 7 is never saved. That is why eight runs give five calls.
        await store.SaveAsync(2, 5, "URL", "Cleared", """{"url":"https://example.com"}""");
        await store.ClearAsync(2, 5);
        await store.SaveAsync(2, 6, "BEEP", "Unknown", "{}");
        var executors = new RecordingExecutors();
        using var monitor = new DatabaseConfigurationChangeMonitor(TestDatabase.Logger, db.Path);
        var dispatcher = new ActionDispatcher(db.Path, TestDatabase.Logger, executors, executors, executors, executors, executors, monitor);

        for (var i = 0; i < 8; i++)
        {
            await dispatcher.ExecuteByIndexAsync(i, 2);
        }

        Assert.Equal(5, executors.Calls.Count);
        for (var i = 0; i < payloads.Length; i++)
        {
            Assert.Equivalent(payloads[i], executors.Calls[i], strict: true);
        }

        // An edit saved elsewhere is run on a later release, once the monitor has seen it.
        await store.SaveAsync(2, 0, "MEDIA", "Edited", """{"command":"PLAY_PAUSE"}""");
        var deadline = DateTime.UtcNow.AddSeconds(5);
        // The dispatcher sees the edit only after the change monitor picks it up. Sector 0 is
        // therefore re-run for up to five seconds until the last recorded call is the new media
        // payload.
        while (executors.Calls[^1] is not MediaActionParams { Command: "PLAY_PAUSE" } && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
            await dispatcher.ExecuteByIndexAsync(0, 2);
        }

        Assert.Equal(new MediaActionParams("PLAY_PAUSE"), executors.Calls[^1]);
        // With the executors failing, the await below must still complete without throwing, or the
        // test fails. The dispatcher absorbs the executor's failure.
        executors.Fail = true;
        await dispatcher.ExecuteByIndexAsync(0, 2);
    }
}
