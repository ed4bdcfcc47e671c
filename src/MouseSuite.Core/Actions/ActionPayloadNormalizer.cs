using System.Text.Encodings.Web;
using System.Text.Json;

namespace MouseSuite.Core.Actions;

/// <summary>An action type in upper case and its typed parameters.</summary>
public sealed record NormalizedActionPayload(string ActionType, object TypedParams);

/// <summary>
/// Turns stored action rows into typed payloads and back. A missing or null string field reads as
/// empty; whether a field may be empty is for the validator and the form code to say.
/// </summary>
public static class ActionPayloadNormalizer
{
    private const string ShortcutStep = "SHORTCUT";
    private const string DelayStep = "DELAY";

    /// <summary>The one JSON form that is stored: compact, field names as declared, '+' unescaped.</summary>
    private static readonly JsonSerializerOptions CanonicalOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Parses <paramref name="actionParams"/> as the payload of <paramref name="actionType"/>, whose
    /// case and surrounding space are ignored. Blank parameters read as an empty object.
    /// </summary>
    /// <exception cref="ActionPayloadNormalizationException">The type is unknown or the JSON does not fit it.</exception>
    public static NormalizedActionPayload Normalize(string? actionType, string? actionParams)
    {
        var type = (actionType ?? string.Empty).Trim().ToUpperInvariant();
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(actionParams) ? "{}" : actionParams);
            root = document.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            throw new ActionPayloadNormalizationException($"Action parameters are not valid JSON: {ex.Message}", ex);
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new ActionPayloadNormalizationException("Action parameters must be a JSON object.");
        }

        object typed = type switch
        {
            "SHORTCUT" => new ShortcutActionParams(ReadString(root, "key_sequence")),
            "URL" => new UrlActionParams(ReadString(root, "url")),
            "APP_LAUNCH" => new AppLaunchActionParams(ReadString(root, "exe_path"), ReadString(root, "args")),
            "MEDIA" => new MediaActionParams(NormalizeMediaCommand(ReadString(root, "command"))),
            "MACRO" => new MacroActionParams(ReadSteps(root)),
            _ => throw new ActionPayloadNormalizationException($"Unknown action type '{actionType}'.")
        };

        return new NormalizedActionPayload(type, typed);
    }

    /// <summary>Writes a typed payload in its stored JSON form.</summary>
    public static string SerializeCanonical(object payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return JsonSerializer.Serialize(payload, payload.GetType(), CanonicalOptions);
    }

    /// <summary>
    /// Reads the macro editor's text: one step a line, <c>DELAY 200</c> or <c>SHORTCUT Ctrl+C</c>;
    /// a line that starts with neither word is a shortcut, and blank lines are skipped.
    /// </summary>
    public static MacroActionParams ParseMacroEditorText(string? text)
    {
        var steps = new List<MacroStepDto>();
        foreach (var rawLine in (text ?? string.Empty).Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var separator = line.IndexOfAny([' ', '\t']);
            var firstWord = (separator < 0 ? line : line[..separator]).ToUpperInvariant();
            if (firstWord is ShortcutStep or DelayStep)
            {
                steps.Add(new MacroStepDto(firstWord, separator < 0 ? string.Empty : line[separator..].Trim()));
            }
            else
            {
                steps.Add(new MacroStepDto(ShortcutStep, line));
            }
        }

        return new MacroActionParams(steps);
    }

    /// <summary>Writes a macro as the editor shows it, the inverse of <see cref="ParseMacroEditorText"/>.</summary>
    public static string FormatMacroEditorText(MacroActionParams macro)
    {
        return string.Join(Environment.NewLine, macro.Steps.Select(step => $"{step.Type} {step.Value}".TrimEnd()));
    }

    private static string ReadString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()!,
            JsonValueKind.Null => string.Empty,
            // A delay written as a number keeps its digits.
            JsonValueKind.Number => value.GetRawText(),
            _ => throw new ActionPayloadNormalizationException($"Field '{name}' must be a string.")
        };
    }

    /// <summary>
    /// Reads a media command as the Settings Center's form does: trimmed, in upper case, with
    /// <c>PREV</c> and <c>NEXT</c> widened to <c>PREV_TRACK</c> and <c>NEXT_TRACK</c>.
    /// </summary>
    private static string NormalizeMediaCommand(string command) => command.Trim().ToUpperInvariant() switch
    {
        "PREV" => "PREV_TRACK",
        "NEXT" => "NEXT_TRACK",
        var normalized => normalized
    };

    private static IReadOnlyList<MacroStepDto> ReadSteps(JsonElement root)
    {
        if (!root.TryGetProperty("steps", out var steps) || steps.ValueKind == JsonValueKind.Null)
        {
            return [];
        }

        if (steps.ValueKind != JsonValueKind.Array)
        {
            throw new ActionPayloadNormalizationException("Field 'steps' must be an array.");
        }

        return steps.EnumerateArray()
            .Select(step => step.ValueKind == JsonValueKind.Object
                ? new MacroStepDto(ReadString(step, "type").Trim().ToUpperInvariant(), ReadString(step, "value"))
                : throw new ActionPayloadNormalizationException("Each entry of 'steps' must be an object."))
            .ToArray();
    }
}
