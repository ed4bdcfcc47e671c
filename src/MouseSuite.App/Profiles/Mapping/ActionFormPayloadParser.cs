/*
 * Reads a stored action type, label and parameter string back into a form model for editing. The
 * core normalizer converts the raw payload to typed parameters, and the shared mapper flattens
 * them. A final check makes sure the field the action type needs came through non-blank.
 */
using System;
using MouseSuite.Core.Actions;

namespace MouseSuite.App.Profiles.Mapping;

public sealed class ActionFormPayloadParser
{
    private readonly ActionFormMapper _mapper;

    public ActionFormPayloadParser(ActionFormMapper? mapper = null)
    {
        _mapper = mapper ?? new ActionFormMapper();
    }

    /// <summary>
    /// A blank action type short-circuits to a model carrying only the trimmed label, with no
    /// parsing.
    /// </summary>
    public ActionFormModel Parse(string? actionType, string? label, string? actionParams)
    {
        if (string.IsNullOrWhiteSpace(actionType))
        {
            return new ActionFormModel
            {
                Label = label?.Trim() ?? string.Empty
            };
        }

        try
        {
            var normalized = ActionPayloadNormalizer.Normalize(actionType, actionParams);
            var model = _mapper.ToFormModel(normalized.ActionType, label, normalized.TypedParams);
            ValidateParsedForm(model);
            return model;
        }
        catch (ActionPayloadNormalizationException ex)
        {
            // Only normalization errors are wrapped, with the action type added for context.
            // Exceptions thrown by the mapper or the form check already have the right type and
            // propagate unchanged.
            throw new ActionFormPayloadException($"Unable to parse action payload for '{actionType}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Matches exact upper-case type names; any other type passes without a check.
    /// </summary>
    private static void ValidateParsedForm(ActionFormModel form)
    {
        switch (form.ActionType)
        {
            case "SHORTCUT":
                if (string.IsNullOrWhiteSpace(form.ShortcutKeySequence))
                {
                    throw new ActionFormPayloadException("SHORTCUT payload is missing 'key_sequence'.");
                }
                break;
            case "URL":
                if (string.IsNullOrWhiteSpace(form.Url))
                {
                    throw new ActionFormPayloadException("URL payload is missing 'url'.");
                }
                break;
            case "APP_LAUNCH":
                if (string.IsNullOrWhiteSpace(form.ExePath))
                {
                    throw new ActionFormPayloadException("APP_LAUNCH payload is missing 'exe_path'.");
                }
                break;
            case "MEDIA":
                if (string.IsNullOrWhiteSpace(form.MediaCommand))
                {
                    throw new ActionFormPayloadException("MEDIA payload is missing 'command'.");
                }
                break;
            case "MACRO":
                if (form.MacroSteps.Count == 0)
                {
                    throw new ActionFormPayloadException("MACRO payload is missing 'steps'.");
                }
                break;
        }
    }
}
