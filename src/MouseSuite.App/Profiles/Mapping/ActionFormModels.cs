/*
 * Flat, editor-facing shape of one action. Every field defaults to empty so the form binds without
 * null checks, and only the fields of the chosen action type carry data.
 */
namespace MouseSuite.App.Profiles.Mapping;

public sealed class ActionFormModel
{
    public string ActionType { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string ShortcutKeySequence { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string ExePath { get; init; } = string.Empty;
    public string Args { get; init; } = string.Empty;
    public string MediaCommand { get; init; } = string.Empty;
    public IReadOnlyList<MacroStepFormModel> MacroSteps { get; init; } = Array.Empty<MacroStepFormModel>();
}

public sealed record MacroStepFormModel(string Type, string Value);
