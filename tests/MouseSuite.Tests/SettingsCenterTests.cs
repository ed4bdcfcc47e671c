/*
 * Drives the settings-side view models and helpers against a real SettingsRepository and
 * SectorActionStore. These share one temporary database file through the Center fixture. Profile
 * tests add and delete profiles and check both the stored names and the sector rows. The
 * sector-editor test saves, reloads and clears an action. Further tests round-trip action forms
 * through the payload builder and parser, follow preference values from storage and external
 * changes, and pin each converter's mapping.
 */
using Microsoft.UI.Xaml;
using MouseSuite.App.Converters;
using MouseSuite.App.Profiles.Mapping;
using MouseSuite.App.Services;
using MouseSuite.App.ViewModels;
using MouseSuite.Core.Settings;

namespace MouseSuite.Tests;

public sealed class SettingsCenterTests
{
    /// <summary>
    /// Builds a settings repository, a sector store and a profiles view model on one fresh
    /// TestDatabase. The profiles view model and the store therefore see the same rows.
    /// </summary>
    private sealed class Center : IDisposable
    {
        public readonly TestDatabase Db = new();
        public readonly SettingsRepository Settings;
        public readonly SectorActionStore Store;
        public readonly ProfilesViewModel Profiles;

        public Center()
        {
            Settings = new SettingsRepository(TestDatabase.Logger, Db.Path);
            // The constructor cannot await, so it blocks. SettingsTests shows InitializeAsync
            // completing even when its caller blocks this way.
            Settings.InitializeAsync().GetAwaiter().GetResult();
            Store = new SectorActionStore(TestDatabase.Logger, Db.Path);
            Profiles = new ProfilesViewModel(Settings, Store, TestDatabase.Logger);
        }

        public void Dispose()
        {
            // The repository is disposed before Db removes the folder that holds its database
            // file.
            Settings.Dispose();
            Db.Dispose();
        }
    }

    [Fact]
    public async Task ProfilesAreAddedUnderNewIdsDeletedAndTheDefaultKept()
    {
        using var c = new Center();
        await c.Profiles.LoadProfilesCommand.ExecuteAsync(null);
        // Loading selects profile 1, which is the default.
        Assert.Equal(1, c.Profiles.SelectedProfile!.ProfileId);

        await c.Profiles.AddProfileCommand.ExecuteAsync(null);
        await c.Profiles.AddProfileCommand.ExecuteAsync(null);
        // Each add takes the next free id, and a new profile's name is stored under
        // profile_name_{id}, here "Profile 2".
        Assert.Equal([1, 2, 3], c.Profiles.Profiles.Select(p => p.ProfileId));
        Assert.Equal("Profile 2", c.Settings.GetSetting("profile_name_2", ""));
        // Gives profile 2 a stored sector action, so the delete below can be shown to remove its
        // rows as well.
        await c.Store.SaveAsync(2, 0, "URL", "Docs", """{"url":"https://example.com"}""");

        c.Profiles.SelectedProfile = c.Profiles.Profiles.Single(p => p.ProfileId == 2);
        await c.Profiles.DeleteProfileCommand.ExecuteAsync(null);
        // Remaining ids are not renumbered: deleting 2 leaves 1 and 3.
        Assert.Equal([1, 3], c.Profiles.Profiles.Select(p => p.ProfileId));
        Assert.Equal("missing", c.Settings.GetSetting("profile_name_2", "missing"));
        // Deleting removes both the profile's name setting and every sector action stored for it.
        Assert.Empty(await c.Store.LoadForProfileAsync(2));
        Assert.Equal(LocalizationService.Get("ProfilesPage.Status.ProfileDeleted"), c.Profiles.StatusMessage);

        c.Profiles.SelectedProfile = c.Profiles.Profiles.Single(p => p.IsDefault);
        await c.Profiles.DeleteProfileCommand.ExecuteAsync(null);
        // Deleting the default profile is refused, so the list stays [1, 3] and only the status
        // message changes.
        Assert.Equal([1, 3], c.Profiles.Profiles.Select(p => p.ProfileId));
        Assert.Equal(LocalizationService.Get("ProfilesPage.Status.CannotDeleteDefault"), c.Profiles.StatusMessage);
    }

    [Fact]
    public async Task SectorEditorSavesLoadsBackRefusesBadFormsAndClears()
    {
        using var c = new Center();
        await c.Profiles.LoadProfilesCommand.ExecuteAsync(null);
        await c.Profiles.AddProfileCommand.ExecuteAsync(null);
        c.Profiles.SelectedProfile = c.Profiles.Profiles.Single(p => p.ProfileId == 2);
        // Fills Sectors for the selected profile. The same sector object is then read after each
        // later reload, so reloads update it in place.
        await c.Profiles.ReloadSectorsAsync();
        var editor = new SectorEditorViewModel(c.Store, TestDatabase.Logger);
        var sector = c.Profiles.Sectors[5];

        editor.Load(sector);
        // An unassigned sector loads into the editor as a SHORTCUT with an empty label and no
        // error.
        Assert.Equal(("SHORTCUT", "", ""), (editor.ActionType, editor.Label, editor.ErrorMessage));
        // The action type is picked by its position in ActionTypes, not by name.
        editor.ActionTypeIndex = SectorEditorViewModel.ActionTypes.ToList().IndexOf("MACRO");
        editor.Label = "Copy twice";
        editor.MacroText = "Ctrl+C\nDELAY 50\nCtrl+C";
        Assert.True(await editor.SaveAsync(2));
        await c.Profiles.ReloadSectorsAsync();
        Assert.Equal(("Copy twice", "MACRO"), (sector.ActionLabel, sector.ActionType));

        var reloaded = new SectorEditorViewModel(c.Store, TestDatabase.Logger);
        reloaded.Load(sector);
        Assert.Equal(("MACRO", "Copy twice"), (reloaded.ActionType, reloaded.Label));
        // Reloading rewrites the macro text. Each line other than a DELAY line gains a "SHORTCUT "
        // prefix, and the lines are joined with Environment.NewLine. For example, "Ctrl+C" becomes
        // "SHORTCUT Ctrl+C", while "DELAY 50" is kept as written.
        Assert.Equal(editor.MacroText.Split('\n').Select(line => line.StartsWith("DELAY") ? line : "SHORTCUT " + line), reloaded.MacroText.Split(Environment.NewLine));

        reloaded.ActionTypeIndex = SectorEditorViewModel.ActionTypes.ToList().IndexOf("URL");
        reloaded.Url = "ftp://example.com";
        // A non-http URL makes SaveAsync return false and leaves an error that mentions http.
        Assert.False(await reloaded.SaveAsync(2));
        Assert.Contains("http", reloaded.ErrorMessage);
        await c.Profiles.ReloadSectorsAsync();
        // The refused save wrote nothing, so the stored action is still the macro.
        Assert.Equal("MACRO", sector.ActionType);

        await reloaded.ClearAsync(2);
        await c.Profiles.ReloadSectorsAsync();
        // Clearing resets the sector to the "Unassigned" label with an empty action type.
        Assert.Equal(("Unassigned", ""), (sector.ActionLabel, sector.ActionType));
    }

    /// <summary>
    /// One form for each action type. The lower-case "shortcut" type and the empty and lower-case
    /// macro step kinds check that the builder and parser accept them.
    /// </summary>
    public static TheoryData<ActionFormModel> Forms => new()
    {
        new ActionFormModel { ActionType = "shortcut", Label = "Save", ShortcutKeySequence = "Ctrl+S" },
        new ActionFormModel { ActionType = "URL", Label = "Docs", Url = "https://example.com" },
        new ActionFormModel { ActionType = "APP_LAUNCH", Label = "Notes", ExePath = @"C:\Windows\notepad.exe", Args = "a.txt" },
        new ActionFormModel { ActionType = "MEDIA", Label = "Next", MediaCommand = "NEXT_TRACK" },
        new ActionFormModel { ActionType = "MACRO", Label = "Copy", MacroSteps = [new MacroStepFormModel("", "Ctrl+C"), new MacroStepFormModel("delay", "100")] },
    };

    [Theory]
    [MemberData(nameof(Forms))]
    public void FormsBuildToPayloadsThatParseBack(ActionFormModel form)
    {
        var payload = new ActionFormPayloadBuilder().Build(form);
        var parsed = new ActionFormPayloadParser().Parse(form.ActionType, form.Label, payload);

        // The parser returns the type in upper case, whatever case the form used.
        Assert.Equal(form.ActionType.ToUpperInvariant(), parsed.ActionType);
        Assert.Equal((form.Label, form.ShortcutKeySequence, form.Url, form.ExePath, form.Args, form.MediaCommand), (parsed.Label, parsed.ShortcutKeySequence, parsed.Url, parsed.ExePath, parsed.Args, parsed.MediaCommand));
        // Macro steps are compared only by count, since step text may be normalised on the way
        // through.
        Assert.Equal(form.MacroSteps.Count, parsed.MacroSteps.Count);
    }

    [Fact]
    public void MissingFieldsAreRefusedByTheBuilderAndTheParser()
    {
        var builder = new ActionFormPayloadBuilder();
        var parser = new ActionFormPayloadParser();

        // The builder reports the first missing required field by name.
        Assert.Equal("SHORTCUT requires field 'ShortcutKeySequence'.", Assert.Throws<ActionFormPayloadException>(() => builder.Build(new ActionFormModel { ActionType = "SHORTCUT" })).Message);
        Assert.Equal("MACRO requires at least one step.", Assert.Throws<ActionFormPayloadException>(() => builder.Build(new ActionFormModel { ActionType = "MACRO" })).Message);
        // An unknown action type is refused as well.
        Assert.Throws<ActionFormPayloadException>(() => builder.Build(new ActionFormModel { ActionType = "BEEP" }));
        Assert.Equal("URL payload is missing 'url'.", Assert.Throws<ActionFormPayloadException>(() => parser.Parse("URL", "x", "{}")).Message);
        // Malformed JSON surfaces as an ActionFormPayloadException that wraps the Core
        // normalization exception.
        Assert.IsType<MouseSuite.Core.Actions.ActionPayloadNormalizationException>(Assert.Throws<ActionFormPayloadException>(() => parser.Parse("URL", "x", "{oops")).InnerException);
        // With a null action type the label is trimmed and returned, and the payload "ignored" is
        // not parsed even though it is not JSON.
        Assert.Equal("kept", parser.Parse(null, " kept ", "ignored").Label);
    }

    [Fact]
    public async Task PreferencesLoadStoredValuesAndFollowExternalChanges()
    {
        using var c = new Center();
        await c.Settings.SaveSettingAsync("hold_threshold_ms", "9000");
        await c.Settings.SaveSettingAsync("animation_duration_ms", "320");
        await c.Settings.SaveSettingAsync("tooltip_enabled", "True");
        var preferences = new PreferencesViewModel(c.Settings, TestDatabase.Logger);

        preferences.LoadSettingsCommand.Execute(null);
        // The stored 9000 comes back clamped to 2000, the top of the hold-threshold range.
        Assert.Equal((2000, 320, false, true), (preferences.HoldThresholdMs, preferences.AnimationDurationMs, preferences.TooltipEnabled, preferences.StartWithWindows));

        preferences.ApplyExternalSetting("hold_threshold_ms", "250");
        preferences.ApplyExternalSetting("animation_duration_ms", "fast");
        preferences.ApplyExternalSetting("tooltip_enabled", "true");
        preferences.ApplyExternalSetting("start_with_windows", "false");
        // External values are applied as they arrive. "250" is accepted, "fast" is not a number so
        // 320 is kept, and the two boolean strings are applied.
        Assert.Equal((250, 320, true, false), (preferences.HoldThresholdMs, preferences.AnimationDurationMs, preferences.TooltipEnabled, preferences.StartWithWindows));

        await preferences.SaveHoldThresholdCommand.ExecuteAsync(null);
        // Saving writes the current in-memory threshold, not the value loaded earlier.
        Assert.Equal("250", c.Settings.GetSetting("hold_threshold_ms", ""));
        Assert.Equal("Hold threshold set to 250 ms.", preferences.StatusMessage);
    }

    [Fact]
    public void ConvertersFollowTheirRules()
    {
        Assert.Equal(Visibility.Visible, new BoolToVisibilityConverter().Convert(true, typeof(Visibility), null!, ""));
        // Only a boxed true gives Visible, so the string "true" collapses.
        Assert.Equal(Visibility.Collapsed, new BoolToVisibilityConverter().Convert("true", typeof(Visibility), null!, ""));
        Assert.Equal(false, new BoolToVisibilityConverter().ConvertBack(Visibility.Collapsed, typeof(bool), null!, ""));
        Assert.Equal("Default", new DefaultBadgeTextConverter().Convert(false, typeof(string), null!, ""));
        var label = new SectorActionLabelConverter();
        Assert.Equal("Click to add an action", label.Convert("Unassigned", typeof(string), null!, ""));
        Assert.Equal("Click to add an action", label.Convert("  ", typeof(string), null!, ""));
        Assert.Equal("Copy", label.Convert("Copy", typeof(string), null!, ""));
        Assert.Equal("App", new SectorActionTypeToDisplayNameConverter().Convert("app_launch", typeof(string), null!, ""));
        // A non-string input gives an empty display name.
        Assert.Equal(string.Empty, new SectorActionTypeToDisplayNameConverter().Convert(5, typeof(string), null!, ""));
        Assert.Equal(Visibility.Collapsed, new SectorActionTypeToVisibilityConverter().Convert(" ", typeof(Visibility), null!, ""));
        Assert.Equal(Visibility.Visible, new SectorActionTypeToVisibilityConverter().Convert("URL", typeof(Visibility), null!, ""));
        var glyph = new SectorIndexToGlyphConverter();
        // Indexes 0 to 7 map to arrows going clockwise from up. Anything else, including 8 and the
        // string "0", gives a dot.
        Assert.Equal(["↑", "↗", "→", "↘", "↓", "↙", "←", "↖", "•", "•"], new object[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, "0" }.Select(value => glyph.Convert(value, typeof(string), null!, "")));
        // Direction names follow the same clockwise numbering, and index 8 has no name.
        Assert.Equal(["Up", "Right", "Up left", ""], new[] { 0, 2, 7, 8 }.Select(LocalizationService.GetDirectionName));
    }
}
