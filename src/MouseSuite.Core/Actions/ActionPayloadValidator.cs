/*
 * Checks a typed payload against what the executors can run, choosing the check by the payload's
 * runtime type. The action type string appears only in error text. Every rejection is an
 * ActionPayloadValidationException, and the macro check reuses the key-sequence check once per
 * SHORTCUT step.
 */
namespace MouseSuite.Core.Actions;

/// <summary>
/// Thrown when a payload is well formed but cannot be run; an <see cref="InvalidOperationException"/>
/// so that the editor shows it as it shows its own form errors.
/// </summary>
public sealed class ActionPayloadValidationException : InvalidOperationException
{
    public ActionPayloadValidationException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Rejects payloads that the executors cannot run.
/// </summary>
public static class ActionPayloadValidator
{
    /// <summary>The media commands <see cref="MediaExecutor"/> knows.</summary>
    public static readonly IReadOnlyList<string> MediaCommands = ["PLAY_PAUSE", "PREV_TRACK", "NEXT_TRACK", "MUTE"];

    /// <exception cref="ActionPayloadValidationException">The payload cannot be run.</exception>
    public static void Validate(string actionType, object typedParams)
    {
        // A null payload matches no case and falls to default, whose message shows an empty type
        // name.
        switch (typedParams)
        {
            case ShortcutActionParams shortcut:
                ValidateKeySequence(shortcut.KeySequence);
                break;
            case UrlActionParams url:
                // A relative path such as 'docs/page' fails the absolute TryCreate, and an ftp
                // address parses but fails the scheme test.
                if (!Uri.TryCreate(url.Url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    throw new ActionPayloadValidationException($"URL '{url.Url}' is not an absolute http or https address.");
                }
                break;
            case AppLaunchActionParams appLaunch:
                if (string.IsNullOrWhiteSpace(appLaunch.ExePath))
                {
                    throw new ActionPayloadValidationException("APP_LAUNCH requires an exe path.");
                }
                break;
            case MediaActionParams media:
                // Contains compares exactly, so 'play_pause' fails here. Output of Normalize is
                // already upper-cased, with 'prev' widened to PREV_TRACK.
                if (!MediaCommands.Contains(media.Command))
                {
                    throw new ActionPayloadValidationException($"Media command '{media.Command}' is not one of {string.Join(", ", MediaCommands)}.");
                }
                break;
            case MacroActionParams macro:
                ValidateMacro(macro);
                break;
            default:
                throw new ActionPayloadValidationException($"Action type '{actionType}' has no payload of type '{typedParams?.GetType().Name}'.");
        }
    }

    private static void ValidateKeySequence(string keySequence)
    {
        // For example, 'Ctrl+' fails because its last part is empty, and 'Ctrl+Ctrl+S' fails on
        // the repeated modifier.
        if (!KeySequence.TryParse(keySequence, out _))
        {
            throw new ActionPayloadValidationException($"Key sequence '{keySequence}' cannot be parsed.");
        }
    }

    private static void ValidateMacro(MacroActionParams macro)
    {
        if (macro.Steps.Count == 0)
        {
            throw new ActionPayloadValidationException("MACRO requires at least one step.");
        }

        foreach (var step in macro.Steps)
        {
            // Step types are matched case-sensitively. ReadSteps upper-cases them before they get
            // here.
            switch (step.Type)
            {
                case "SHORTCUT":
                    ValidateKeySequence(step.Value);
                    break;
                // A DELAY value that does not parse, or is negative, skips this guarded case and
                // reaches the next one. So '200' passes, while '-5' and '1.5' throw.
                case "DELAY" when int.TryParse(step.Value, out var delayMs) && delayMs >= 0:
                    break;
                case "DELAY":
                    throw new ActionPayloadValidationException($"DELAY '{step.Value}' is not a whole number of milliseconds of at least 0.");
                default:
                    throw new ActionPayloadValidationException($"Macro step type '{step.Type}' is not SHORTCUT or DELAY.");
            }
        }
    }
}
