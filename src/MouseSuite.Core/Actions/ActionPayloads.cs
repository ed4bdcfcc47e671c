using System.Text.Json.Serialization;

namespace MouseSuite.Core.Actions;

// The typed parameters of the five action types, stored as JSON in actions.action_params under
// the names given here.

/// <summary>SHORTCUT: a key sequence such as <c>Ctrl+Shift+S</c>.</summary>
public sealed record ShortcutActionParams(
    [property: JsonPropertyName("key_sequence")] string KeySequence);

/// <summary>URL: an absolute http or https address opened with the shell.</summary>
public sealed record UrlActionParams(
    [property: JsonPropertyName("url")] string Url);

/// <summary>APP_LAUNCH: a program started with optional arguments.</summary>
public sealed record AppLaunchActionParams(
    [property: JsonPropertyName("exe_path")] string ExePath,
    [property: JsonPropertyName("args")] string? Args);

/// <summary>MEDIA: one of <c>PLAY_PAUSE</c>, <c>PREV_TRACK</c>, <c>NEXT_TRACK</c>, <c>MUTE</c>.</summary>
public sealed record MediaActionParams(
    [property: JsonPropertyName("command")] string Command);

/// <summary>MACRO: steps run in order.</summary>
public sealed record MacroActionParams(
    [property: JsonPropertyName("steps")] IReadOnlyList<MacroStepDto> Steps);

/// <summary>One macro step: <c>SHORTCUT</c> with a key sequence, or <c>DELAY</c> with milliseconds.</summary>
public sealed record MacroStepDto(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("value")] string Value);
