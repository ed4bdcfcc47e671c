using System.Diagnostics;
using Serilog;

namespace MouseSuite.Core.Actions;

/// <summary>Opens a URL with the shell, so the user's default browser shows it.</summary>
public sealed class BrowserExecutor : IUrlActionExecutor
{
    private readonly ILogger _logger;

    public BrowserExecutor(ILogger logger)
    {
        _logger = logger.ForContext<BrowserExecutor>();
    }

    public Task ExecuteAsync(UrlActionParams parameters, CancellationToken cancellationToken = default)
    {
        using var process = Process.Start(new ProcessStartInfo(parameters.Url) { UseShellExecute = true });
        _logger.Information("URL opened. Url={Url}", parameters.Url);
        return Task.CompletedTask;
    }
}
