using Serilog;

namespace MouseSuite.Core.Actions;

/// <summary>
/// Runs a macro's steps in order: <c>SHORTCUT</c> through the shortcut executor, <c>DELAY</c> by
/// waiting that many milliseconds.
/// </summary>
public sealed class MacroExecutor : IMacroActionExecutor
{
    private readonly IShortcutActionExecutor _shortcutExecutor;
    private readonly ILogger _logger;

    public MacroExecutor(IShortcutActionExecutor shortcutExecutor, ILogger logger)
    {
        _shortcutExecutor = shortcutExecutor;
        _logger = logger.ForContext<MacroExecutor>();
    }

    public async Task ExecuteAsync(MacroActionParams parameters, CancellationToken cancellationToken = default)
    {
        // Validated first, so that a bad step later in the list stops the macro before it starts.
        ActionPayloadValidator.Validate("MACRO", parameters);
        foreach (var step in parameters.Steps)
        {
            if (step.Type == "DELAY")
            {
                await Task.Delay(int.Parse(step.Value), cancellationToken);
            }
            else
            {
                await _shortcutExecutor.ExecuteAsync(new ShortcutActionParams(step.Value), cancellationToken);
            }
        }

        _logger.Information("Macro ran. StepCount={StepCount}", parameters.Steps.Count);
    }
}
