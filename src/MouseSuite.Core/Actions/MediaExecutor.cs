/*
 * Turns a media command into one virtual-key press and release sent through KeyboardInput.Send. An
 * unknown command throws before anything is typed.
 */
using Serilog;

namespace MouseSuite.Core.Actions;

/// <summary>
/// Presses the media key of a command through the same input path as the keyboard executor.
/// </summary>
public sealed class MediaExecutor : IMediaActionExecutor
{
    /// <summary>
    /// Matched case-sensitively against the same four names as
    /// ActionPayloadValidator.MediaCommands. Every code here is also in KeyboardInput's
    /// extended-key set, so it is sent with that flag.
    /// </summary>
    private static readonly Dictionary<string, ushort> MediaKeys = new(StringComparer.Ordinal)
    {
        ["PLAY_PAUSE"] = 0xB3,
        ["PREV_TRACK"] = 0xB1,
        ["NEXT_TRACK"] = 0xB0,
        ["MUTE"] = 0xAD,
    };

    private readonly ILogger _logger;

    public MediaExecutor(ILogger logger)
    {
        _logger = logger.ForContext<MediaExecutor>();
    }

    public Task ExecuteAsync(MediaActionParams parameters, CancellationToken cancellationToken = default)
    {
        if (!MediaKeys.TryGetValue(parameters.Command, out var virtualKey))
        {
            throw new ActionPayloadValidationException($"Media command '{parameters.Command}' is not supported.");
        }

        // A KeySequence with no modifiers yields exactly two strokes: key down, then key up.
        KeyboardInput.Send(new KeySequence([], virtualKey).ToKeyStrokes());
        _logger.Information("Media key sent. Command={Command}", parameters.Command);
        return Task.CompletedTask;
    }
}
