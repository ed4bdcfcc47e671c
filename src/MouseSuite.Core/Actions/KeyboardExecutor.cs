using Serilog;

namespace MouseSuite.Core.Actions;

/// <summary>
/// Sends a key sequence such as <c>Ctrl+Shift+S</c>: modifiers down, the key down and up,
/// modifiers up.
/// </summary>
public sealed class KeyboardExecutor : IShortcutActionExecutor
{
    private readonly ILogger _logger;

    public KeyboardExecutor(ILogger logger)
    {
        _logger = logger.ForContext<KeyboardExecutor>();
    }

    public Task ExecuteAsync(ShortcutActionParams parameters, CancellationToken cancellationToken = default)
    {
        if (!KeySequence.TryParse(parameters.KeySequence, out var sequence))
        {
            throw new ActionPayloadValidationException($"Key sequence '{parameters.KeySequence}' cannot be parsed.");
        }

        KeyboardInput.Send(sequence!.ToKeyStrokes());
        _logger.Information("Shortcut sent. KeySequence={KeySequence}", parameters.KeySequence);
        return Task.CompletedTask;
    }
}
