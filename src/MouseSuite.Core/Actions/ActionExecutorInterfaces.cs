namespace MouseSuite.Core.Actions;

/// <summary>Sends a keyboard shortcut.</summary>
public interface IShortcutActionExecutor
{
    Task ExecuteAsync(ShortcutActionParams parameters, CancellationToken cancellationToken = default);
}

/// <summary>Opens a URL.</summary>
public interface IUrlActionExecutor
{
    Task ExecuteAsync(UrlActionParams parameters, CancellationToken cancellationToken = default);
}

/// <summary>Starts a program.</summary>
public interface IAppLaunchActionExecutor
{
    Task ExecuteAsync(AppLaunchActionParams parameters, CancellationToken cancellationToken = default);
}

/// <summary>Presses a media key.</summary>
public interface IMediaActionExecutor
{
    Task ExecuteAsync(MediaActionParams parameters, CancellationToken cancellationToken = default);
}

/// <summary>Runs a macro's steps in order.</summary>
public interface IMacroActionExecutor
{
    Task ExecuteAsync(MacroActionParams parameters, CancellationToken cancellationToken = default);
}
