using System.Diagnostics;
using Serilog;

namespace MouseSuite.Core.Actions;

/// <summary>Starts a program with its arguments, in the program's own folder.</summary>
public sealed class ProcessExecutor : IAppLaunchActionExecutor
{
    private readonly ILogger _logger;

    public ProcessExecutor(ILogger logger)
    {
        _logger = logger.ForContext<ProcessExecutor>();
    }

    public Task ExecuteAsync(AppLaunchActionParams parameters, CancellationToken cancellationToken = default)
    {
        // The shell resolves shortcuts and documents as well as programs.
        var startInfo = new ProcessStartInfo(parameters.ExePath, parameters.Args ?? string.Empty)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(parameters.ExePath) ?? string.Empty
        };
        using var process = Process.Start(startInfo);
        _logger.Information("Application launched. ExePath={ExePath}, ProcessId={ProcessId}", parameters.ExePath, process?.Id);
        return Task.CompletedTask;
    }
}
