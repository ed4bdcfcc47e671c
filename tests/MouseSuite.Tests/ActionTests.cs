using MouseSuite.Core.Actions;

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
        string[] types = ["SHORTCUT", "url", " App_Launch ", "MEDIA", "MACRO"];

        for (var i = 0; i < payloads.Length; i++)
        {
            var json = ActionPayloadNormalizer.SerializeCanonical(payloads[i]);
            var normalized = ActionPayloadNormalizer.Normalize(types[i], json);
            Assert.Equal(types[i].Trim().ToUpperInvariant(), normalized.ActionType);
            Assert.Equivalent(payloads[i], normalized.TypedParams, strict: true);
            ActionPayloadValidator.Validate(normalized.ActionType, normalized.TypedParams);
        }

        Assert.Equal("""{"key_sequence":"Ctrl+Shift+S"}""", ActionPayloadNormalizer.SerializeCanonical(payloads[0]));
        Assert.Equal("""{"steps":[{"type":"SHORTCUT","value":"Ctrl+C"},{"type":"DELAY","value":"200"}]}""", ActionPayloadNormalizer.SerializeCanonical(payloads[4]));
    }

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
        Assert.IsAssignableFrom<InvalidOperationException>(
            Record.Exception(() => ActionPayloadValidator.Validate(type, payload)));
    }

    [Fact]
    public void MacroEditorTextRoundTrips()
    {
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
        Assert.Equal(
            [new(0x11, false), new(0x10, false), new(0x53, false), new(0x53, true), new(0x10, true), new(0x11, true)],
            sequence!.ToKeyStrokes());
        Assert.True(KeySequence.TryParse("Win+D", out var winD));
        Assert.Equal(new ushort[] { 0x5B }, winD!.Modifiers);
        Assert.True(KeySequence.TryParse("Alt+F4", out var altF4));
        Assert.Equal(0x73, altF4!.Key);
        Assert.True(KeySequence.TryParse("Delete", out var delete));
        Assert.Equal(0x2E, delete!.Key);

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

        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!File.Exists(marker) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
        }

        Assert.Equal("started", File.ReadAllText(marker).Trim());
    }
}
