/*
 * Translates between typed action payloads from the core library and the flat form models the
 * profile editor binds to, and converts macro steps in both directions. Typed parameters are
 * matched by their runtime type, and only the fields that type uses are filled. Media commands and
 * macro step types are normalized to upper-case names on the way through. The fixed media command
 * list ties a command string to a selection index. Parsing and formatting of macro editor text is
 * delegated to the core normalizer, with this class converting steps at either end.
 */
using System.Linq;
using MouseSuite.Core.Actions;

namespace MouseSuite.App.Profiles.Mapping;

public sealed class ActionFormMapper
{
    /// <summary>
    /// Order matters here, because positions in this array are the selection indexes returned and
    /// accepted by the media index methods below.
    /// </summary>
    private static readonly string[] MediaCommands =
    [
        "PLAY_PAUSE",
        "PREV_TRACK",
        "NEXT_TRACK",
        "MUTE"
    ];

    /// <summary>
    /// A null or unrecognised payload falls to the last arm and throws. The label is trimmed, and
    /// null becomes empty.
    /// </summary>
    public ActionFormModel ToFormModel(string? actionType, string? label, object? typedParams)
    {
        return typedParams switch
        {
            ShortcutActionParams shortcut => new ActionFormModel
            {
                ActionType = actionType,
                Label = label?.Trim() ?? string.Empty,
                ShortcutKeySequence = shortcut.KeySequence
            },
            UrlActionParams url => new ActionFormModel
            {
                ActionType = actionType,
                Label = label?.Trim() ?? string.Empty,
                Url = url.Url
            },
            AppLaunchActionParams app => new ActionFormModel
            {
                ActionType = actionType,
                Label = label?.Trim() ?? string.Empty,
                ExePath = app.ExePath,
                Args = app.Args ?? string.Empty
            },
            MediaActionParams media => new ActionFormModel
            {
                ActionType = actionType,
                Label = label?.Trim() ?? string.Empty,
                MediaCommand = NormalizeMediaCommand(media.Command)
            },
            MacroActionParams macro => new ActionFormModel
            {
                ActionType = actionType,
                Label = label?.Trim() ?? string.Empty,
                MacroSteps = macro.Steps.Select(ToFormModel).ToArray()
            },
            _ => throw new ActionFormPayloadException($"Unsupported typed payload '{typedParams?.GetType().Name ?? "null"}'.")
        };
    }

    public IReadOnlyList<MacroStepFormModel> ParseMacroEditorText(string? text)
    {
        var macroParams = ActionPayloadNormalizer.ParseMacroEditorText(text);
        return macroParams.Steps.Select(ToFormModel).ToArray();
    }

    public string FormatMacroEditorText(IReadOnlyList<MacroStepFormModel>? steps)
    {
        var macroParams = new MacroActionParams((steps ?? [])
            .Select(ToDto)
            .ToArray());
        return ActionPayloadNormalizer.FormatMacroEditorText(macroParams);
    }

    /// <summary>
    /// Unknown commands give IndexOf -1, which is clamped to 0, so they select PLAY_PAUSE. For
    /// example, " next " becomes NEXT_TRACK at index 2.
    /// </summary>
    public int GetMediaSelectionIndex(string? command)
    {
        var normalized = NormalizeMediaCommand(command);
        var index = Array.IndexOf(MediaCommands, normalized);
        return Math.Max(0, index);
    }

    /// <summary>
    /// Out-of-range indexes give an empty string, which the payload builder later rejects as a
    /// missing media command.
    /// </summary>
    public string GetMediaCommand(int selectedIndex)
    {
        if (selectedIndex < 0 || selectedIndex >= MediaCommands.Length)
        {
            return string.Empty;
        }

        return MediaCommands[selectedIndex];
    }

    public MacroActionParams ToMacroActionParams(IReadOnlyList<MacroStepFormModel>? steps)
    {
        return new MacroActionParams((steps ?? [])
            .Select(ToDto)
            .ToArray());
    }

    private static MacroStepFormModel ToFormModel(MacroStepDto step)
    {
        return new MacroStepFormModel(step.Type, step.Value);
    }

    private static MacroStepDto ToDto(MacroStepFormModel step)
    {
        return new MacroStepDto(NormalizeMacroStepType(step.Type), step.Value?.Trim() ?? string.Empty);
    }

    private static string NormalizeMediaCommand(string? command)
    {
        var normalized = (command ?? string.Empty).Trim().ToUpperInvariant();
        return normalized switch
        {
            "PREV" => "PREV_TRACK",
            "NEXT" => "NEXT_TRACK",
            _ => normalized
        };
    }

    /// <summary>
    /// Blank types default to SHORTCUT. Any other value is kept upper-cased, so "delay" becomes
    /// DELAY and unknown types pass through.
    /// </summary>
    private static string NormalizeMacroStepType(string? stepType)
    {
        var normalized = (stepType ?? string.Empty).Trim().ToUpperInvariant();
        return normalized switch
        {
            "" => "SHORTCUT",
            "SHORTCUT" => "SHORTCUT",
            "DELAY" => "DELAY",
            _ => normalized
        };
    }
}
