using Microsoft.Win32;
using Windows.ApplicationModel;

namespace MouseSuite.Core.Settings;

/// <summary>
/// Registers the agent to start with Windows: through the package's StartupTask when the process
/// has package identity, otherwise through the current user's Run key.
/// </summary>
public static class AgentStartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "MouseSuite.Agent";

    /// <summary>
    /// True when the process has package identity. Asking throws without one, and off Windows;
    /// both read as unpackaged.
    /// </summary>
    public static bool IsPackaged()
    {
        try
        {
            return Package.Current is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Reads the current registration without changing it.</summary>
    public static async Task<StartupRegistrationResult> GetStateAsync()
    {
        if (IsPackaged())
        {
            return ToResult((await GetStartupTaskAsync()).State);
        }

        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        return new StartupRegistrationResult
        {
            IsEnabled = runKey?.GetValue(RunValueName) is string,
            IsManagedByPolicy = false
        };
    }

    /// <summary>
    /// Turns the registration on or off and reports the state read back afterwards.
    /// </summary>
    /// <param name="enable">Whether the agent should start with Windows.</param>
    /// <param name="resolveAgentExecutablePath">Gives the agent's path; called only for the Run key.</param>
    public static async Task<StartupRegistrationResult> SetEnabledAsync(bool enable, Func<string> resolveAgentExecutablePath)
    {
        if (IsPackaged())
        {
            var startupTask = await GetStartupTaskAsync();
            if (enable)
            {
                await startupTask.RequestEnableAsync();
            }
            else if (startupTask.State == StartupTaskState.Enabled)
            {
                startupTask.Disable();
            }

            return ToResult(startupTask.State);
        }

        using (var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true))
        {
            if (enable)
            {
                runKey.SetValue(RunValueName, $"\"{resolveAgentExecutablePath()}\"");
            }
            else
            {
                runKey.DeleteValue(RunValueName, throwOnMissingValue: false);
            }
        }

        return await GetStateAsync();
    }

    private static async Task<StartupTask> GetStartupTaskAsync()
    {
        var startupTasks = await StartupTask.GetForCurrentPackageAsync();
        return startupTasks.FirstOrDefault()
            ?? throw new InvalidOperationException("The package declares no StartupTask.");
    }

    private static StartupRegistrationResult ToResult(StartupTaskState state)
    {
        return new StartupRegistrationResult
        {
            IsEnabled = state is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy,
            IsManagedByPolicy = state is StartupTaskState.EnabledByPolicy or StartupTaskState.DisabledByPolicy
        };
    }
}
