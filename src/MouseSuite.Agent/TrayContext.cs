/*
 * Runs the agent's notification-area presence on one thread. Run starts the core lifecycle, and
 * only if that succeeds it creates a hidden window, adds the icon, may show a first-run balloon
 * and then pumps messages. The window procedure turns icon clicks into a popup menu, and the
 * chosen command is handled on the same thread, which blocks on async calls through
 * GetAwaiter().GetResult(). Exit stops the lifecycle, requests process shutdown, removes the icon
 * and destroys the window, and the WM_DESTROY that follows posts the quit message that ends Run's
 * loop. The handle in _window is shared by the icon data, the menu and the message boxes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using MouseSuite.Core.Input;
using MouseSuite.Core.Settings;
using Serilog;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Shell;
using Windows.Win32.UI.WindowsAndMessaging;

namespace MouseSuite.Agent;

/// <summary>
/// The tray: it starts the agent's core services, then owns a hidden window, the notification-area
/// icon with its menu, and the message loop of the tray thread until Exit.
/// </summary>
internal sealed unsafe class TrayContext
{
    private const string WindowClassName = "MouseSuite.TrayWindow";
    private const string TrayToolTip = "Smart Ring";
    private const string OnboardingShownKey = "tray_onboarding_shown";
    /// <summary>
    /// Together with the window handle, this identifies the icon in every NOTIFYICONDATAW that
    /// CreateIconData builds.
    /// </summary>
    private const uint TrayIconId = 1;
    /// <summary>
    /// Shell_NotifyIcon sends this message to the window for mouse events on the icon, and
    /// WindowProc matches on it.
    /// </summary>
    private const uint TrayCallbackMessage = 0x8001; // WM_APP + 1
    private const uint WmDestroy = 0x0002;
    private const uint WmLButtonUp = 0x0202;
    private const uint WmRButtonUp = 0x0205;
    private const int IdiApplication = 32512;

    /// <summary>
    /// These are the command ids TrackPopupMenu returns; none of them is zero, because zero is what
    /// it returns when the menu is dismissed.
    /// </summary>
    private const uint MenuSettingsCenter = 1;
    private const uint MenuShowTooltip = 2;
    private const uint MenuLaunchAtStartup = 3;
    private const uint MenuAbout = 4;
    private const uint MenuExit = 5;

    private readonly AgentLifecycle _lifecycle;
    private readonly AgentProcessLifetime _processLifetime;
    private readonly ISettingsRepository _settings;
    private readonly AgentActivationContext _activationContext;
    private readonly ILogger _logger;
    private readonly TrayStrings _strings = TrayLocalization.ForCulture();
    /// <summary>Kept in a field so the delegate Windows calls is never collected.</summary>
    private readonly WNDPROC _windowProc;
    /// <summary>
    /// It stays at its default until CreateWindow runs, so a message box shown after a failed
    /// startup has no owner window.
    /// </summary>
    private HWND _window;
    private HICON _icon;

    public TrayContext(
        AgentLifecycle lifecycle,
        AgentProcessLifetime processLifetime,
        ISettingsRepository settings,
        AgentActivationContext activationContext,
        ILogger logger)
    {
        _lifecycle = lifecycle;
        _processLifetime = processLifetime;
        _settings = settings;
        _activationContext = activationContext;
        _logger = logger.ForContext<TrayContext>();
        _windowProc = WindowProc;
    }

    /// <summary>Runs on the STA tray thread until Exit is chosen or startup fails.</summary>
    public void Run()
    {
        try
        {
            // This blocks the tray thread until the core services are up; no window or icon exists
            // yet, so a failure can only show a message and return.
            _lifecycle.StartAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Agent startup failed; exiting.");
            ShowMessage(_strings.StartupFailedTitle, string.Format(_strings.StartupFailedMessageFormat, ex.Message), MESSAGEBOX_STYLE.MB_ICONHAND);
            // Shutdown is requested before returning, so on this path Run never reaches the
            // message loop.
            _processLifetime.RequestShutdownAsync().GetAwaiter().GetResult();
            return;
        }

        CreateWindow();
        // Loads the stock application icon by resource ordinal, with no module handle.
        _icon = PInvoke.LoadIcon(HINSTANCE.Null, (PCWSTR)(char*)IdiApplication);
        AddIcon();
        ShowOnboardingOnFirstRun();

        // GetMessage returns false once WM_QUIT arrives, and WindowProc posts WM_QUIT when Exit
        // destroys the window.
        while (PInvoke.GetMessage(out var message, HWND.Null, 0, 0))
        {
            PInvoke.TranslateMessage(message);
            PInvoke.DispatchMessage(message);
        }

        _logger.Information("Tray message loop ended.");
    }

    private void CreateWindow()
    {
        // Pins the class name so its pointer stays valid while RegisterClassEx runs;
        // CreateWindowEx afterwards names the class by the same string.
        fixed (char* className = WindowClassName)
        {
            var windowClass = new WNDCLASSEXW
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                lpfnWndProc = _windowProc,
                hInstance = (HINSTANCE)Marshal.GetHINSTANCE(typeof(TrayContext).Module),
                lpszClassName = className
            };
            PInvoke.RegisterClassEx(windowClass);
        }

        // The window has zero size, lacks WS_VISIBLE and is never shown; it exists to receive the
        // icon's callback messages and to own the menu and message boxes.
        _window = PInvoke.CreateWindowEx(0, WindowClassName, TrayToolTip, WINDOW_STYLE.WS_OVERLAPPED, 0, 0, 0, 0, HWND.Null, null, null, null);
        if (_window.IsNull)
        {
            throw new InvalidOperationException($"Creating the tray window failed. Error={Marshal.GetLastWin32Error()}");
        }
    }

    private void AddIcon()
    {
        var data = CreateIconData(NOTIFY_ICON_DATA_FLAGS.NIF_MESSAGE | NOTIFY_ICON_DATA_FLAGS.NIF_ICON | NOTIFY_ICON_DATA_FLAGS.NIF_TIP);
        data.uCallbackMessage = TrayCallbackMessage;
        data.hIcon = _icon;
        data.szTip.Set(TrayToolTip);
        // A failure is only logged, and the message loop still runs, but no icon clicks can arrive
        // to open the menu.
        if (!PInvoke.Shell_NotifyIcon(NOTIFY_ICON_MESSAGE.NIM_ADD, data))
        {
            _logger.Warning("Adding the tray icon failed.");
        }
    }

    private void ShowBalloon(string title, string message)
    {
        // Only NIF_INFO is set, so NIM_MODIFY changes the balloon and leaves the icon and tooltip
        // as they were added; the result is not checked.
        var data = CreateIconData(NOTIFY_ICON_DATA_FLAGS.NIF_INFO);
        data.szInfoTitle.Set(title);
        data.szInfo.Set(message);
        data.dwInfoFlags = NOTIFY_ICON_INFOTIP_FLAGS.NIIF_INFO;
        PInvoke.Shell_NotifyIcon(NOTIFY_ICON_MESSAGE.NIM_MODIFY, data);
    }

    private NOTIFYICONDATAW CreateIconData(NOTIFY_ICON_DATA_FLAGS flags)
    {
        // cbSize is the full struct size, and the window handle with TrayIconId must match the
        // pair used with NIM_ADD for modify and delete to find the icon.
        return new NOTIFYICONDATAW
        {
            cbSize = (uint)sizeof(NOTIFYICONDATAW),
            hWnd = _window,
            uID = TrayIconId,
            uFlags = flags
        };
    }

    /// <summary>
    /// The first run that is not a startup-task activation shows the onboarding balloon, once.
    /// </summary>
    private void ShowOnboardingOnFirstRun()
    {
        // A startup-task launch neither shows the balloon nor sets the flag, so onboarding waits
        // for the first launch of another kind.
        if (_activationContext.IsStartupTaskActivation || _settings.GetSetting(OnboardingShownKey, "false") == "true")
        {
            return;
        }

        ShowBalloon(TrayToolTip, _strings.TrayOnboardingMessage);
        // The flag is saved after the balloon call, whose result is not checked, so it is set even
        // if no balloon appeared.
        _settings.SaveSettingAsync(OnboardingShownKey, "true").GetAwaiter().GetResult();
    }

    private LRESULT WindowProc(HWND hwnd, uint message, WPARAM wParam, LPARAM lParam)
    {
        try
        {
            // lParam carries the mouse message on the icon; releasing either the left or the right
            // button opens the same menu, and any other icon message falls through to
            // DefWindowProc.
            if (message == TrayCallbackMessage && (uint)(nint)lParam is WmRButtonUp or WmLButtonUp)
            {
                ShowMenu();
                return new LRESULT(0);
            }

            if (message == WmDestroy)
            {
                // Posting the quit message ends the loop in Run; in this class DestroyWindow is
                // called from Exit.
                PInvoke.PostQuitMessage(0);
                return new LRESULT(0);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged so that it does not unwind into the native caller, and the
            // message then gets default handling.
            _logger.Error(ex, "Tray message handling failed. Message=0x{Message:X4}", message);
        }

        return PInvoke.DefWindowProc(hwnd, message, wParam, lParam);
    }

    private void ShowMenu()
    {
        // The menu is rebuilt on each click so its check marks reflect the settings and startup
        // registration as they are now; the handle is released when the method returns.
        using var menu = PInvoke.CreatePopupMenu_SafeHandle();
        var tooltipEnabled = _settings.GetSetting("tooltip_enabled", "true") == "true";
        // A failed read yields null, and the item then shows unchecked.
        var startupEnabled = ReadStartupRegistration()?.IsEnabled == true;
        PInvoke.AppendMenu(menu, MENU_ITEM_FLAGS.MF_STRING, MenuSettingsCenter, _strings.SettingsCenterMenu);
        PInvoke.AppendMenu(menu, MENU_ITEM_FLAGS.MF_SEPARATOR, 0, null);
        PInvoke.AppendMenu(menu, MENU_ITEM_FLAGS.MF_STRING | (tooltipEnabled ? MENU_ITEM_FLAGS.MF_CHECKED : 0), MenuShowTooltip, _strings.ShowTooltipMenu);
        PInvoke.AppendMenu(menu, MENU_ITEM_FLAGS.MF_STRING | (startupEnabled ? MENU_ITEM_FLAGS.MF_CHECKED : 0), MenuLaunchAtStartup, _strings.LaunchAtStartupMenu);
        PInvoke.AppendMenu(menu, MENU_ITEM_FLAGS.MF_SEPARATOR, 0, null);
        PInvoke.AppendMenu(menu, MENU_ITEM_FLAGS.MF_STRING, MenuAbout, _strings.AboutMenu);
        PInvoke.AppendMenu(menu, MENU_ITEM_FLAGS.MF_STRING, MenuExit, _strings.ExitMenu);

        PInvoke.GetCursorPos(out var cursor);
        // The window must be in the foreground, or the menu does not close when clicked away from.
        PInvoke.SetForegroundWindow(_window);
        // With TPM_RETURNCMD the call returns the chosen id, or 0 when the menu is dismissed, and
        // 0 matches no case; TPM_NONOTIFY stops it from also sending WM_COMMAND.
        var command = (uint)PInvoke.TrackPopupMenu(
            (HMENU)menu.DangerousGetHandle(),
            TRACK_POPUP_MENU_FLAGS.TPM_RETURNCMD | TRACK_POPUP_MENU_FLAGS.TPM_NONOTIFY | TRACK_POPUP_MENU_FLAGS.TPM_RIGHTBUTTON,
            cursor.X,
            cursor.Y,
            0,
            _window,
            null).Value;

        switch (command)
        {
            case MenuSettingsCenter:
                OpenSettingsCenter();
                break;
            case MenuShowTooltip:
                // Writes the opposite of the value that was read when the menu opened.
                _settings.SaveSettingAsync("tooltip_enabled", tooltipEnabled ? "false" : "true").GetAwaiter().GetResult();
                break;
            case MenuLaunchAtStartup:
                ToggleLaunchAtStartup(startupEnabled);
                break;
            case MenuAbout:
                var version = typeof(TrayContext).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
                ShowMessage(_strings.AboutTitle, string.Format(_strings.AboutMessageFormat, version), MESSAGEBOX_STYLE.MB_ICONASTERISK);
                break;
            case MenuExit:
                Exit();
                break;
        }
    }

    /// <summary>
    /// Starts the Settings Center beside the agent, once a Smart Ring is present (the Settings
    /// Center enforces its own policy at start); each way it can fail shows its message.
    /// </summary>
    private void OpenSettingsCenter()
    {
        if (!IsSmartRingPresent())
        {
            ShowBalloon(_strings.SettingsUnavailableTitle, _strings.SettingsUnavailableMessage);
            return;
        }

        // The first candidate sits beside the agent and the second in a sibling MouseSuite.App
        // folder one level up; the first file that exists is used.
        string[] candidates =
        [
            Path.Combine(AppContext.BaseDirectory, "MouseSuite.App.exe"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "MouseSuite.App", "MouseSuite.App.exe")),
        ];
        var path = candidates.FirstOrDefault(File.Exists);
        if (path is null)
        {
            // The message lists every path that was tried, one per line.
            ShowMessage(_strings.SettingsNotFoundTitle, string.Format(_strings.SettingsNotFoundMessageFormat, Environment.NewLine, string.Join(Environment.NewLine, candidates)), MESSAGEBOX_STYLE.MB_ICONHAND);
            return;
        }

        // Disposing the Process object releases only its handle, and the started Settings Center
        // keeps running.
        using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path)! });
        if (process is null)
        {
            ShowMessage(_strings.SettingsLaunchFailedTitle, string.Format(_strings.SettingsLaunchFailedMessageFormat, Environment.NewLine, path), MESSAGEBOX_STYLE.MB_ICONHAND);
            return;
        }

        _logger.Information("Settings Center started. Path={Path}, ProcessId={ProcessId}", path, process.Id);
        // A second Settings Center hands over to the running one and exits with 0; only a failing
        // exit within the first moments is reported.
        if (process.WaitForExit(1500) && process.ExitCode != 0)
        {
            // This is shown only when the process has exited with a nonzero code within the 1.5 s
            // wait, which blocks the tray thread; a process still running after the wait is not
            // checked again.
            ShowMessage(_strings.SettingsClosedImmediatelyTitle, string.Format(_strings.SettingsClosedImmediatelyMessageFormat, path, Environment.NewLine, process.ExitCode), MESSAGEBOX_STYLE.MB_ICONHAND);
        }
    }

    private bool IsSmartRingPresent()
    {
        try
        {
            // Counts the HID interfaces in the probe's snapshot; any exception counts as no
            // device, and the Settings Center is then not started.
            return UsbAiKeyProbeInspector.CaptureA001Snapshot().HidInterfaces.Count > 0;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Looking for a Smart Ring device failed.");
            return false;
        }
    }

    private StartupRegistrationResult? ReadStartupRegistration()
    {
        try
        {
            // A null from the catch means the state is unknown, and ShowMenu treats it as not
            // enabled.
            return AgentStartupRegistration.GetStateAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Reading the startup registration failed.");
            return null;
        }
    }

    /// <summary>Registers or unregisters the agent's own path and stores the state read back, as the Preferences page does.</summary>
    private void ToggleLaunchAtStartup(bool currentlyEnabled)
    {
        // Requests the opposite of the state shown in the menu, using the running executable's
        // path; an exception here propagates to WindowProc's catch and is logged there.
        var result = AgentStartupRegistration.SetEnabledAsync(!currentlyEnabled, () => Environment.ProcessPath!).GetAwaiter().GetResult();
        // Stores the state that was read back, not the one requested, so a request that policy
        // overrides saves the actual state.
        _settings.SaveSettingAsync("start_with_windows", result.IsEnabled ? "true" : "false").GetAwaiter().GetResult();
        _logger.Information("Launch at startup set from the tray. Enabled={Enabled}, ManagedByPolicy={ManagedByPolicy}", result.IsEnabled, result.IsManagedByPolicy);
    }

    private void Exit()
    {
        _logger.Information("Exit chosen from the tray.");
        // The core services stop first, then process shutdown is requested, then the icon is
        // removed and the window destroyed; the window's WM_DESTROY posts the quit that ends Run's
        // loop.
        _lifecycle.StopAsync().GetAwaiter().GetResult();
        _processLifetime.RequestShutdownAsync().GetAwaiter().GetResult();
        // Flags are 0 because the data only has to identify the icon to delete it.
        PInvoke.Shell_NotifyIcon(NOTIFY_ICON_MESSAGE.NIM_DELETE, CreateIconData(0));
        PInvoke.DestroyWindow(_window);
    }

    private void ShowMessage(string title, string message, MESSAGEBOX_STYLE style)
    {
        // MessageBox is modal and blocks the tray thread until it is closed; MB_SETFOREGROUND
        // brings it to the front, since the agent has no visible window of its own.
        PInvoke.MessageBox(_window, message, title, style | MESSAGEBOX_STYLE.MB_SETFOREGROUND);
    }
}
