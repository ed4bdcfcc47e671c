/*
 * Turns a filled-in action form into the canonical serialized payload string. The action type is
 * trimmed and upper-cased to pick a per-type builder. That builder requires its field, builds the
 * typed parameters and runs the core validator before serialization. Any missing or unsupported
 * input surfaces as an ActionFormPayloadException. Macro steps go through the shared mapper first,
 * so their types and values are normalized before they are checked.
 */
using System;
using MouseSuite.Core.Actions;

namespace MouseSuite.App.Profiles.Mapping;

public sealed class ActionFormPayloadBuilder
{
    private readonly ActionFormMapper _mapper;

    /// <summary>
    /// Without a mapper argument, a new default one is created.
    /// </summary>
    public ActionFormPayloadBuilder(ActionFormMapper? mapper = null)
    {
        _mapper = mapper ?? new ActionFormMapper();
    }

    public string Build(ActionFormModel form)
    {
        ArgumentNullException.ThrowIfNull(form);

        var actionType = NormalizeActionType(form.ActionType);
        object payload = actionType switch
        {
            "SHORTCUT" => BuildShortcut(form),
            "URL" => BuildUrl(form),
            "APP_LAUNCH" => BuildAppLaunch(form),
            "MEDIA" => BuildMedia(form),
            "MACRO" => BuildMacro(form),
            _ => throw new ActionFormPayloadException($"Unsupported action type '{form.ActionType}'.")
        };

        return ActionPayloadNormalizer.SerializeCanonical(payload);
    }

    private static ShortcutActionParams BuildShortcut(ActionFormModel form)
    {
        var keySequence = RequireValue("SHORTCUT", nameof(form.ShortcutKeySequence), form.ShortcutKeySequence);
        var typed = new ShortcutActionParams(keySequence);
        ActionPayloadValidator.Validate("SHORTCUT", typed);
        return typed;
    }

    private static UrlActionParams BuildUrl(ActionFormModel form)
    {
        var url = RequireValue("URL", nameof(form.Url), form.Url);
        var typed = new UrlActionParams(url);
        ActionPayloadValidator.Validate("URL", typed);
        return typed;
    }

    private static AppLaunchActionParams BuildAppLaunch(ActionFormModel form)
    {
        var exePath = RequireValue("APP_LAUNCH", nameof(form.ExePath), form.ExePath);
        // Args are optional, so they are only trimmed and never required.
        var args = form.Args.Trim();
        var typed = new AppLaunchActionParams(exePath, args);
        ActionPayloadValidator.Validate("APP_LAUNCH", typed);
        return typed;
    }

    private static MediaActionParams BuildMedia(ActionFormModel form)
    {
        var command = RequireValue("MEDIA", nameof(form.MediaCommand), form.MediaCommand);
        var typed = new MediaActionParams(command);
        ActionPayloadValidator.Validate("MEDIA", typed);
        return typed;
    }

    /// <summary>
    /// Steps are normalized by the mapper first. A step ("delay", " 150 ") is therefore checked as
    /// ("DELAY", "150") and passes, while a DELAY value of "1.5" fails integer parsing and throws.
    /// </summary>
    private MacroActionParams BuildMacro(ActionFormModel form)
    {
        var typed = _mapper.ToMacroActionParams(form.MacroSteps);
        if (typed.Steps.Count == 0)
        {
            throw new ActionFormPayloadException("MACRO requires at least one step.");
        }

        foreach (var step in typed.Steps)
        {
            if (string.IsNullOrWhiteSpace(step.Value))
            {
                throw new ActionFormPayloadException($"MACRO step '{step.Type}' requires a non-empty value.");
            }

            if (string.Equals(step.Type, "DELAY", StringComparison.Ordinal)
                && !int.TryParse(step.Value, out _))
            {
                throw new ActionFormPayloadException($"MACRO DELAY step value '{step.Value}' is not a valid integer.");
            }
        }

        ActionPayloadValidator.Validate("MACRO", typed);
        return typed;
    }

    /// <summary>
    /// Blank input throws. Otherwise the type is compared in upper case, so " url " selects the URL
    /// builder.
    /// </summary>
    private static string NormalizeActionType(string? actionType)
    {
        if (string.IsNullOrWhiteSpace(actionType))
        {
            throw new ActionFormPayloadException("ActionType is required.");
        }

        return actionType.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Trims the value and rejects an empty result, so whitespace-only input counts as missing. The
    /// error names the action type and the form property.
    /// </summary>
    private static string RequireValue(string actionType, string fieldName, string? value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
        {
            throw new ActionFormPayloadException($"{actionType} requires field '{fieldName}'.");
        }

        return normalized;
    }
}
