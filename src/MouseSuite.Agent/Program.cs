/*
 * Starts the agent process by setting up a daily rolling file logger, handling two command-line
 * debug modes and making sure only one instance runs. It then registers the settings, input,
 * action-execution and radial-menu services as singletons and enters the WinUI loop through
 * Application.Start. Inside the start callback it creates a hidden keep-alive window and the
 * radial menu window, hands them to the process lifetime service, and starts a separate STA thread
 * for the tray. It also wires the input core's trigger, release, left-click and cursor events so
 * they show, hide or update the overlay through its dispatcher queue and run the hovered action
 * away from that thread. The overlay preview debug mode builds a smaller container and drives the
 * same window type through helpers that turn queued dispatcher work into awaitable
 * TaskCompletionSource results.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.Json;
using MouseSuite.Core.Actions;
using MouseSuite.Core.Input;
using MouseSuite.Core.AutoProfile;
using MouseSuite.Core.Menu;
using MouseSuite.Core.Settings;
using MouseSuite.UI;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.AppLifecycle;
using Windows.Graphics;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using System.Drawing;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT;
using WinRT.Interop;

namespace MouseSuite.Agent;

/// <summary>
/// 作用：Agent 进程入口，负责 Single Instance、DI 装配与 WinUI 启动。
/// </summary>
internal static class Program
{
    /// <summary>
    /// Set only after the guard reports ownership, and cleared by the ProcessExit handler so it is
    /// disposed at most once through that path.
    /// </summary>
    private static SingleInstanceGuard? _singleInstanceGuard;
    // Keep one invisible WinUI window alive so the Application instance stays initialized.
    private static Window? _keepAliveWindow;
    /// <summary>
    /// A 1x1 rectangle that CreateKeepAliveWindow applies twice, before and after activation.
    /// </summary>
    private static readonly RectInt32 KeepAliveWindowBounds = new(-32000, -32000, 1, 1);

    /// <summary>
    /// 作用：执行 Agent 启动、单实例检查以及 WinUI/Tray 线程初始化。
    /// </summary>
    // WinUI and COM need the entry thread to be single-threaded apartment.
    [STAThread]
    private static int Main(string[] args)
    {
        // On the normal path and the overlay preview path, no await in MainAsync suspends before
        // Application.Start, so Start runs on this STA thread. Only the --set-trigger-button path
        // really awaits, and that path then exits.
        return MainAsync(args).GetAwaiter().GetResult();
    }

    /// <summary>
    /// 作用：执行 Agent 启动 async 相关处理并返回结果。
    /// </summary>
    private static async Task<int> MainAsync(string[] args)
    {
        // Declared outside both try blocks so the second catch can still report the packaging
        // state and the log path.
        bool isPackaged = false;
        string logPath = string.Empty;

        try
        {
            // StartupTrace is used from the first line because the Serilog logger does not exist
            // yet.
            StartupTrace.Write("Process start.");
            // ResolveStartupLogPath falls back to the temp directory itself, so a missing app data
            // folder does not reach the catch below.
            logPath = ResolveStartupLogPath();
            StartupTrace.Write($"Resolved log path: {logPath}");
            // Bootstrap the file logger first so later startup failures are still captured on disk.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    path: logPath,
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1024L * 1024L * 1024L,
                    retainedFileCountLimit: 7,
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
            // Runs right after the logger is built so its output reaches the file sink.
            UsbAiKeyStartupDiagnostics.LogUsbA001Topology(Log.Logger);

            // Kept in the first stage so a failure here is reported as an early startup failure
            // with exit code 1.
            isPackaged = AgentStartupRegistration.IsPackaged();
        }
        catch (Exception ex)
        {
            // No logger can be relied on at this point, so the failure goes only to the startup
            // trace and a message box.
            StartupTrace.Write($"Fatal early startup failure: {ex.GetType().Name}: {ex.Message}");
            ShowFatalStartupMessage("Smart Ring failed to start", ex.Message);
            return 1;
        }

        try
        {
            Log.Information("MouseSuite.Agent startup beginning. IsPackaged={IsPackaged}", isPackaged);
            StartupTrace.Write($"Startup begin. IsPackaged={isPackaged}");
            StartupTrace.Write($"Entry thread apartment: {Thread.CurrentThread.GetApartmentState()}");
            // Initialized before any WinRT call below, including AppInstance and
            // Application.Start.
            ComWrappersSupport.InitializeComWrappers();
            StartupTrace.Write("WinRT COM wrappers initialized.");
            // A recognized debug command ends the process with exit code 0 even when its arguments
            // were rejected, because the handler returns true after logging the error.
            if (await TryHandleDebugCommandsAsync(args))
            {
                StartupTrace.Write("Handled debug command. Exiting.");
                return 0;
            }

            if (!isPackaged)
            {
                StartupTrace.Write("Unpackaged self-contained launch. Windows App SDK bootstrap is not required.");
            }

            // Null means the activation kind is unknown, which the context below treats as a
            // normal launch.
            AppActivationArguments? activationArguments = null;
            try
            {
                // A failure here is only logged, so startup continues without activation data.
                activationArguments = AppInstance.GetCurrent().GetActivatedEventArgs();
            }
            catch (Exception activationEx)
            {
                Log.Warning(activationEx, "Failed to read activation arguments.");
                StartupTrace.Write($"Failed to read activation arguments: {activationEx.GetType().Name}: {activationEx.Message}");
                activationArguments = null;
            }

            // IsStartupTaskActivation is true only when activation data was read and its Kind is
            // StartupTask.
            var activationContext = new AgentActivationContext
            {
                IsPackaged = isPackaged,
                IsStartupTaskActivation = activationArguments?.Kind == ExtendedActivationKind.StartupTask
            };

            // Single Instance check: exit when another instance already owns the guard.
            var guard = new SingleInstanceGuard();
            // A second launch disposes its own guard and exits with 0, so it ends without showing
            // any error.
            if (!guard.IsOwner)
            {
                guard.Dispose();
                StartupTrace.Write("Another instance owns the mutex. Exiting.");
                return 0;
            }

            _singleInstanceGuard = guard;
            // Exceptions thrown while disposing during process exit are swallowed, because nothing
            // else can handle them at that point.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try
                {
                    _singleInstanceGuard?.Dispose();
                    _singleInstanceGuard = null;
                }
                catch
                {
                }
            };

            // DI container: Register settings, input, actions and UI services
            var services = new ServiceCollection();

            // The same global Serilog logger instance is shared by every service below.
            services.AddSingleton<ILogger>(Log.Logger);
            services.AddSingleton(activationContext);
            // Factory lambdas run lazily on the first GetRequiredService call, and each singleton
            // is built once per provider.
            services.AddSingleton<ISettingsRepository>(sp =>
                new SettingsRepository(sp.GetRequiredService<ILogger>()));
            services.AddSingleton<IConfigurationChangeMonitor>(sp =>
                new DatabaseConfigurationChangeMonitor(sp.GetRequiredService<ILogger>()));
            // The whitelist reads the same database path that the action dispatcher gets below.
            services.AddSingleton(sp => new DeviceWhitelist(MouseSuiteAppDataPaths.DatabasePath, sp.GetRequiredService<ILogger>()));
            // The hold timer starts with the default threshold from TriggerSettingRules, not with
            // any stored value.
            services.AddSingleton<HoldThresholdTimer>(sp =>
                new HoldThresholdTimer(
                    holdThresholdMs: TriggerSettingRules.DefaultHoldThresholdMs,
                    logger: sp.GetRequiredService<ILogger>()));
            // The input core is always built with the AiKey trigger button here, which matches the
            // debug command that stores only AiKey.
            services.AddSingleton<IInputCore>(sp =>
                new InputCore(
                    deviceWhitelist: sp.GetRequiredService<DeviceWhitelist>(),
                    holdTimer: sp.GetRequiredService<HoldThresholdTimer>(),
                    triggerButton: TriggerButton.AiKey,
                    logger: sp.GetRequiredService<ILogger>()));
            services.AddSingleton<TriggerSettingsCoordinator>();
            // Each executor is registered as its concrete type, and its interface resolves that
            // same instance, so both lookups share one object.
            services.AddSingleton<KeyboardExecutor>(sp => new KeyboardExecutor(sp.GetRequiredService<ILogger>()));
            services.AddSingleton<IShortcutActionExecutor>(sp => sp.GetRequiredService<KeyboardExecutor>());
            services.AddSingleton<BrowserExecutor>(sp => new BrowserExecutor(sp.GetRequiredService<ILogger>()));
            services.AddSingleton<IUrlActionExecutor>(sp => sp.GetRequiredService<BrowserExecutor>());
            services.AddSingleton<ProcessExecutor>(sp => new ProcessExecutor(sp.GetRequiredService<ILogger>()));
            services.AddSingleton<IAppLaunchActionExecutor>(sp => sp.GetRequiredService<ProcessExecutor>());
            services.AddSingleton<MediaExecutor>(sp => new MediaExecutor(sp.GetRequiredService<ILogger>()));
            services.AddSingleton<IMediaActionExecutor>(sp => sp.GetRequiredService<MediaExecutor>());
            // The macro executor gets the shortcut executor interface, which resolves to the same
            // KeyboardExecutor singleton.
            services.AddSingleton<MacroExecutor>(sp =>
                new MacroExecutor(
                    shortcutExecutor: sp.GetRequiredService<IShortcutActionExecutor>(),
                    logger: sp.GetRequiredService<ILogger>()));
            services.AddSingleton<IMacroActionExecutor>(sp => sp.GetRequiredService<MacroExecutor>());
            // The dispatcher receives every executor plus the configuration change monitor, so any
            // profile action type can be routed through one object.
            services.AddSingleton<IActionDispatcher>(sp =>
                new ActionDispatcher(
                    databasePath: MouseSuiteAppDataPaths.DatabasePath,
                    logger: sp.GetRequiredService<ILogger>(),
                    shortcutExecutor: sp.GetRequiredService<IShortcutActionExecutor>(),
                    urlExecutor: sp.GetRequiredService<IUrlActionExecutor>(),
                    appLaunchExecutor: sp.GetRequiredService<IAppLaunchActionExecutor>(),
                    mediaExecutor: sp.GetRequiredService<IMediaActionExecutor>(),
                    macroExecutor: sp.GetRequiredService<IMacroActionExecutor>(),
                    configurationChangeMonitor: sp.GetRequiredService<IConfigurationChangeMonitor>()));
            // Uses the same inner and outer radii as the preview container in
            // RunOverlayPreviewDebugMode, so both modes lay out the same geometry.
            services.AddSingleton<RadialMenuEngine>(sp =>
                new RadialMenuEngine(
                    logger: sp.GetRequiredService<ILogger>(),
                    innerRadius: 30,
                    outerRadius: 160));

            services.AddSingleton<AgentLifecycle>();
            services.AddSingleton<AgentProcessLifetime>();
            services.AddSingleton<TrayContext>();
            services.AddSingleton<IAutoProfileWatcher>(sp => new AutoProfileWatcher(
                settingsRepository: sp.GetRequiredService<ISettingsRepository>(),
                logger: sp.GetRequiredService<ILogger>()));

            // Nothing is constructed yet; the services are created on first resolution inside the
            // Application.Start callback.
            var serviceProvider = services.BuildServiceProvider();
            StartupTrace.Write("Calling Microsoft.UI.Xaml.Application.Start().");

            // Application.Start blocks this thread until the application exits, and the callback
            // runs on the XAML thread it creates.
            Application.Start(_ =>
            {
                try
                {
                    StartupTrace.Write("Entered Application.Start callback.");
                    StartupTrace.Write($"XAML thread apartment: {Thread.CurrentThread.GetApartmentState()}");
                    // After this call, awaits made on the XAML thread resume through its
                    // DispatcherQueue.
                    SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
                    StartupTrace.Write("DispatcherQueueSynchronizationContext installed.");

                    // The application object is created before any Window, since both windows
                    // below are built after it.
                    new AgentApplication();
                    StartupTrace.Write("Created MouseSuite.Agent.AgentApplication.");
                    // Stored in a static field so the window stays referenced for the life of the
                    // process.
                    _keepAliveWindow = CreateKeepAliveWindow();
                    StartupTrace.Write("Created keep-alive Window.");

                    // A construction failure is traced with its HRESULT and then rethrown to the
                    // callback's outer catch, which logs it as fatal.
                    RadialMenuWindow radialWindow;
                    try
                    {
                        radialWindow = new RadialMenuWindow(
                            serviceProvider.GetRequiredService<RadialMenuEngine>(),
                            serviceProvider.GetRequiredService<ISettingsRepository>(),
                            serviceProvider.GetRequiredService<IConfigurationChangeMonitor>(),
                            serviceProvider.GetRequiredService<ILogger>());
                    }
                    catch (Exception radialEx)
                    {
                        StartupTrace.Write($"RadialMenuWindow creation failed: {radialEx.GetType().Name} HResult=0x{radialEx.HResult:X8}: {radialEx.Message}");
                        throw;
                    }
                    StartupTrace.Write("Created RadialMenuWindow.");
                    radialWindow.PrepareForBackgroundLifetime();
                    StartupTrace.Write("Prepared RadialMenuWindow background lifetime.");

                    // The cursor state below is shared between the CursorMoved handler on the
                    // input thread and the drain loop on this dispatcher. The position and pending
                    // flag are guarded by cursorUpdateSync, and cursorUpdateScheduled (0 or 1) is
                    // changed only with Interlocked.
                    var radialDispatcherQueue = radialWindow.DispatcherQueue;
                    var cursorUpdateSync = new object();
                    Point latestCursorPosition = Point.Empty;
                    bool hasPendingCursorPosition = false;
                    int cursorUpdateScheduled = 0;

                    // The lifetime service receives the dispatcher and both windows before the
                    // tray thread starts, so the tray can reach them from its first message.
                    serviceProvider.GetRequiredService<AgentProcessLifetime>().RegisterUiLifetime(
                        radialDispatcherQueue,
                        _keepAliveWindow,
                        radialWindow);

                    // The tray runs its own loop on another thread, so this callback returns and
                    // the XAML loop stays free.
                    StartTrayThread(serviceProvider);

                    var inputCore = serviceProvider.GetRequiredService<IInputCore>();
                    var triggerSettings = serviceProvider.GetRequiredService<TriggerSettingsCoordinator>();
                    // Runs on the input core's thread. It cancels any running render session,
                    // records when the show was requested, and queues ShowAt on the dispatcher.
                    inputCore.TriggerFired += (_, e) =>
                    {
                        radialWindow.CancelActiveRenderSession("SupersededByTriggerFired", false);

                        var overlayShowRequestedTimestamp = Stopwatch.GetTimestamp();
                        // A zero timestamp means no press time was recorded, so the latency log is
                        // skipped.
                        if (e.TriggerDownTimestamp > 0)
                        {
                            // Example: a trigger press recorded 12.3 ms before this point logs
                            // TriggerToShow=12.3ms.
                            var triggerToShowMs = Stopwatch.GetElapsedTime(e.TriggerDownTimestamp, overlayShowRequestedTimestamp).TotalMilliseconds;
                            Log.Information("[PERF] TriggerToShow={TriggerToShowMs:0.0}ms", triggerToShowMs);
                        }

                        Log.Information(
                            "RadialShown: TriggerButton={TriggerButton}, Cursor=({X},{Y})",
                            e.TriggerButton,
                            e.CursorPosition.X,
                            e.CursorPosition.Y);
                        // Dispatch to the WinUI thread to show the overlay window.
                        radialDispatcherQueue.TryEnqueue(() => radialWindow.ShowAt(
                            e.CursorPosition,
                            e.TriggerDownTimestamp,
                            overlayShowRequestedTimestamp));
                    };

                    // Reads the hover index when the trigger is released, before any hide is
                    // queued, so the selection reflects the menu as it stood at release.
                    inputCore.TriggerReleased += (_, e) =>
                    {
                        radialWindow.CancelActiveRenderSession("Hide", false);

                        var dispatcher = serviceProvider.GetRequiredService<IActionDispatcher>();
                        var menuEngine = serviceProvider.GetRequiredService<RadialMenuEngine>();
                        var settings = serviceProvider.GetRequiredService<ISettingsRepository>();
                        var hoverIndex = menuEngine.CurrentHoverIndex;
                        Log.Information(
                            "RadialHidden: TriggerMode={TriggerMode}, HoverIndex={HoverIndex}, Cursor=({X},{Y})",
                            triggerSettings.CurrentTriggerMode,
                            hoverIndex,
                            e.CursorPosition.X,
                            e.CursorPosition.Y);

                        // In LeftClickToExecute mode a release leaves the menu open; that mode
                        // runs actions only through PrimaryExecuteRequested.
                        if (string.Equals(
                            triggerSettings.CurrentTriggerMode,
                            "LeftClickToExecute",
                            StringComparison.Ordinal))
                        {
                            Log.Information(
                                "TriggerReleaseIgnored: TriggerMode={TriggerMode}, Cursor=({X},{Y})",
                                triggerSettings.CurrentTriggerMode,
                                e.CursorPosition.X,
                                e.CursorPosition.Y);
                            return;
                        }

                        // Every mode other than LeftClickToExecute hides the overlay, including
                        // unrecognized modes.
                        radialDispatcherQueue.TryEnqueue(radialWindow.Hide);

                        // An unrecognized mode hides the menu but runs nothing.
                        if (!string.Equals(
                            triggerSettings.CurrentTriggerMode,
                            "ReleaseToExecute",
                            StringComparison.Ordinal))
                        {
                            Log.Warning(
                                "Unsupported TriggerMode detected at runtime: {TriggerMode}",
                                triggerSettings.CurrentTriggerMode);
                            return;
                        }

                        // A negative hover index skips execution, so releasing without a sector
                        // selected only closes the menu.
                        if (hoverIndex < 0)
                        {
                            return;
                        }

                        // The profile id is read at release time, so a setting change takes effect
                        // on the next action.
                        var profileId = GetDefaultProfileId(settings);
                        // The action runs on the thread pool and is not awaited, so the input
                        // thread returns at once.
                        _ = Task.Run(() => dispatcher.ExecuteByIndexAsync(hoverIndex, profileId));
                    };

                    // This async lambda is an event handler, so the whole body after the mode
                    // check sits in try/catch to keep failures in the log.
                    inputCore.PrimaryExecuteRequested += async (_, e) =>
                    {
                        if (!string.Equals(
                            triggerSettings.CurrentTriggerMode,
                            "LeftClickToExecute",
                            StringComparison.Ordinal))
                        {
                            return;
                        }

                        try
                        {
                            var dispatcher = serviceProvider.GetRequiredService<IActionDispatcher>();
                            var settings = serviceProvider.GetRequiredService<ISettingsRepository>();
                            // Continuations run asynchronously so SetResult on the dispatcher does
                            // not run the rest of this handler on the UI thread.
                            var hoverIndexTask = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                            // The hover index is resolved on the dispatcher because it queries the
                            // window. If enqueuing fails, the task faults, and the catch below
                            // logs it.
                            if (!radialDispatcherQueue.TryEnqueue(() =>
                            {
                                try
                                {
                                    hoverIndexTask.SetResult(radialWindow.ResolveHoverIndexForCursor(e.CursorPosition));
                                }
                                catch (Exception ex)
                                {
                                    hoverIndexTask.SetException(ex);
                                }
                            }))
                            {
                                hoverIndexTask.SetException(
                                    new InvalidOperationException("Failed to resolve left-click execute hover index on the UI dispatcher."));
                            }

                            // Resumes on the thread pool, so the execution below does not occupy
                            // the UI thread.
                            var hoverIndex = await hoverIndexTask.Task.ConfigureAwait(false);

                            Log.Information(
                                "PrimaryExecuteObserved: TriggerMode={TriggerMode}, HoverIndex={HoverIndex}, Cursor=({X},{Y})",
                                triggerSettings.CurrentTriggerMode,
                                hoverIndex,
                                e.CursorPosition.X,
                                e.CursorPosition.Y);

                            // A click outside every sector only logs; the menu stays open and the
                            // gesture is not dismissed.
                            if (hoverIndex < 0)
                            {
                                return;
                            }

                            // Clear the active trigger gesture and hide the overlay before executing the action.
                            inputCore.DismissActiveTriggerGesture();
                            radialDispatcherQueue.TryEnqueue(radialWindow.Hide);
                            // Hiding is only queued, so the action may start before the overlay is
                            // actually gone.
                            var profileId = GetDefaultProfileId(settings);
                            await dispatcher.ExecuteByIndexAsync(hoverIndex, profileId).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Primary execute flow failed.");
                        }
                    };

                    // Coalesces cursor moves so at most one drain is queued at a time. Example: if
                    // moves A, B and C arrive before the queued drain runs, only C is drawn.
                    inputCore.CursorMoved += (_, e) =>
                    {
                        // Called directly on the input thread, before the update is coalesced.
                        radialWindow.RecordObservedCursorMove();
                        lock (cursorUpdateSync)
                        {
                            latestCursorPosition = e.CursorPosition;
                            hasPendingCursorPosition = true;
                        }

                        // Only the caller that flips the flag from 0 to 1 enqueues a drain; the
                        // others have already stored their position for that drain.
                        if (Interlocked.CompareExchange(ref cursorUpdateScheduled, 1, 0) != 0)
                        {
                            return;
                        }

                        if (!radialDispatcherQueue.TryEnqueue(() =>
                        {
                            // Keeps taking the newest stored position until none is pending, so
                            // moves that arrive during UpdateCursor are handled in the same
                            // dispatcher turn.
                            while (true)
                            {
                                Point cursorPosition;
                                lock (cursorUpdateSync)
                                {
                                    if (!hasPendingCursorPosition)
                                    {
                                        // The flag is cleared inside the lock. A move therefore
                                        // either sets the pending flag before this check and is
                                        // drained here, or finds the flag at 0 and schedules a new
                                        // drain.
                                        Interlocked.Exchange(ref cursorUpdateScheduled, 0);
                                        break;
                                    }

                                    cursorPosition = latestCursorPosition;
                                    hasPendingCursorPosition = false;
                                }

                                radialWindow.UpdateCursor(cursorPosition);
                            }
                        }))
                        {
                            // If enqueuing fails, the flag is cleared so a later move can try
                            // again; the stored position stays pending for that attempt.
                            Interlocked.Exchange(ref cursorUpdateScheduled, 0);
                        }
                    };

                    StartupTrace.Write("Application.Start callback completed.");
                }
                catch (Exception ex)
                {
                    // Logged as fatal and then rethrown, so the failure leaves Application.Start
                    // and reaches the outer catch.
                    Log.Fatal(ex, "Application.Start callback failed.");
                    StartupTrace.Write($"Application.Start callback failed: {ex.GetType().Name}: {ex.Message}");
                    throw;
                }
            });

            // Start returns only after the XAML loop has ended, and the process then reports exit
            // code 0.
            Log.Warning("Microsoft.UI.Xaml.Application.Start returned.");
            StartupTrace.Write("Microsoft.UI.Xaml.Application.Start returned.");
            return 0;
        }
        catch (Exception ex)
        {
            // The message box shows the log path so the user can find the file that holds the full
            // exception.
            Log.Fatal(ex, "MouseSuite.Agent failed during startup. IsPackaged={IsPackaged}", isPackaged);
            StartupTrace.Write($"Fatal startup failure: {ex.GetType().Name}: {ex.Message}");
            ShowFatalStartupMessage(
                "Smart Ring failed to start",
                $"The agent exited before it could enter the tray.{Environment.NewLine}{Environment.NewLine}Reason: {ex.Message}{Environment.NewLine}{Environment.NewLine}Log: {logPath}");
            return 1;
        }
        finally
        {
            // Runs for every outcome of the second stage, flushing buffered log events before the
            // process ends.
            StartupTrace.Write("Process exit.");
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// 作用：启动托盘线程并将托盘生命周期与 WinUI 应用解耦。
    /// </summary>
    private static void StartTrayThread(ServiceProvider serviceProvider)
    {
        // A tray crash is logged and the thread ends; the exception is not rethrown, so the XAML
        // loop is not brought down.
        var trayThread = new Thread(() =>
        {
            try
            {
                StartupTrace.Write("Tray thread entering Run().");
                serviceProvider.GetRequiredService<TrayContext>().Run();
                StartupTrace.Write("Tray thread exited Run().");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Tray thread crashed.");
                StartupTrace.Write($"Tray thread crashed: {ex.GetType().Name}: {ex.Message}");
            }
        });

        // The apartment must be set before Start, and the tray loop needs STA like the entry
        // thread.
        trayThread.SetApartmentState(ApartmentState.STA);
        trayThread.Name = "MouseSuite.TrayThread";
        // As a foreground thread, the runtime waits for it before a normal process exit, even
        // after Main returns.
        trayThread.IsBackground = false;
        trayThread.Start();
        StartupTrace.Write("Tray thread started.");
    }

    /// <summary>
    /// 作用：显示启动阶段的致命错误提示。
    /// </summary>
    private static void ShowFatalStartupMessage(string title, string message)
    {
        try
        {
            // There is no owner window (HWND.Null), and MB_SETFOREGROUND brings the dialog to the
            // front.
            PInvoke.MessageBox(
                HWND.Null,
                message,
                title,
                MESSAGEBOX_STYLE.MB_ICONHAND | MESSAGEBOX_STYLE.MB_SETFOREGROUND);
        }
        catch
        {
        }
    }

    /// <summary>
    /// 作用：解析启动阶段使用的日志路径，必要时回退到临时目录。
    /// </summary>
    private static string ResolveStartupLogPath()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists.
            var logsDirectory = MouseSuiteAppDataPaths.LogsDirectory;
            Directory.CreateDirectory(logsDirectory);
            // With daily rolling, Serilog inserts the date between the trailing underscore and the
            // extension.
            return Path.Combine(logsDirectory, "mousesuite_.log");
        }
        catch (Exception ex)
        {
            StartupTrace.Write($"Falling back to temp log path: {ex.GetType().Name}: {ex.Message}");
            // The temp file uses a different base name so fallback logs can be told apart from
            // normal ones.
            return Path.Combine(Path.GetTempPath(), "mousesuite_agent_fallback_.log");
        }
    }

    /// <summary>
    /// 作用：创建并激活 keep-alive 窗口，确保 WinUI 生命周期保持可用。
    /// </summary>
    private static Window CreateKeepAliveWindow()
    {
        // A 1x1 Grid gives the window content while keeping it as small as possible.
        var window = new Window
        {
            Content = new Grid
            {
                Width = 1,
                Height = 1
            }
        };

        // Goes from the XAML Window to its HWND, then to a WindowId, then to the AppWindow that
        // carries the presenter and bounds settings.
        var hwnd = WindowNative.GetWindowHandle(window);
        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
        var appWindow = AppWindow.GetFromWindowId(windowId);

        // No border, no title bar and no resizing, and it is hidden from the taskbar and Alt+Tab
        // through IsShownInSwitchers.
        var presenter = OverlappedPresenter.Create();
        presenter.IsResizable = false;
        presenter.SetBorderAndTitleBar(hasBorder: false, hasTitleBar: false);
        appWindow.SetPresenter(presenter);
        appWindow.IsShownInSwitchers = false;
        appWindow.MoveAndResize(KeepAliveWindowBounds);

        window.Activate();
        // The bounds are applied again after Activate so the final position and size are these,
        // whatever activation does.
        appWindow.MoveAndResize(KeepAliveWindowBounds);
        StartupTrace.Write($"KeepAliveWindow activated. Hwnd=0x{hwnd:X}");
        return window;
    }

    /// <summary>
    /// 作用：读取默认 Profile Id 并在缺失或非法时回退到 1。
    /// </summary>
    internal static int GetDefaultProfileId(ISettingsRepository settingsRepository)
    {
        // Falls back to 1 only when the stored text does not parse. Example: "3" gives 3, "abc"
        // gives 1, and a missing setting uses the default "1", which also gives 1. Zero or
        // negative numbers parse and are returned unchanged.
        return int.TryParse(
            settingsRepository.GetSetting("default_profile_id", "1"),
            out var profileId)
            ? profileId
            : 1;
    }

    /// <summary>
    /// 作用：处理命令行调试入口，如 trigger 切换或 overlay 预览模式。
    /// </summary>
    private static async Task<bool> TryHandleDebugCommandsAsync(string[] args)
    {
        // Example: "--e2e-overlay-preview 2 2000 out/state.json" is accepted. Any rejected preview
        // arguments are logged and still count as handled.
        if (args.Length >= 1 && string.Equals(args[0], "--e2e-overlay-preview", StringComparison.OrdinalIgnoreCase))
        {
            // Accepts exactly three or four arguments: the flag, hover index, duration and an
            // optional state file path.
            if (args.Length is < 3 or > 4)
            {
                Log.Error("Usage: MouseSuite.Agent.exe --e2e-overlay-preview <hoverIndex> <durationMs> [stateFilePath]");
                return true;
            }

            // The index must fall between 0 and RadialMenuEngine.SectorCount minus 1.
            if (!int.TryParse(args[1], out var hoverIndex) || hoverIndex is < 0 or >= RadialMenuEngine.SectorCount)
            {
                Log.Error(
                    "Invalid hover index for e2e overlay preview. HoverIndex={HoverIndex}. Expected range: 0-{MaxIndex}.",
                    args[1],
                    7);
                return true;
            }

            if (!int.TryParse(args[2], out var durationMs) || durationMs < 1500)
            {
                Log.Error(
                    "Invalid duration for e2e overlay preview. DurationMs={DurationMs}. Expected integer >= 1500.",
                    args[2]);
                return true;
            }

            var stateFilePath = args.Length == 4 ? args[3] : null;
            // This call blocks in its own Application.Start until the preview shuts down, then
            // returns true so Main exits.
            RunOverlayPreviewDebugMode(hoverIndex, durationMs, stateFilePath);
            return true;
        }

        // Only exactly two arguments with this flag reach the trigger command; every other
        // argument list starts the agent normally.
        if (args.Length != 2 || !string.Equals(args[0], "--set-trigger-button", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The parser fills the ref value only on success; a failed parse logs the error and ends
        // as handled.
        TriggerButton triggerButton = default;
        if (!TriggerSettingRules.TryParseTriggerButton(args[1], ref triggerButton))
        {
            Log.Error(
                "Unsupported trigger button debug value. Value={TriggerButtonValue}. Expected Button4, Button5, or AiKey.",
                args[1]);
            return true;
        }

        // The value saved is always AiKey; any other accepted request only produces the warning
        // below.
        var normalizedTriggerButton = TriggerSettingRules.FormatTriggerButton(TriggerButton.AiKey);

        // The repository is disposed at the end of the method, after FlushAsync has written the
        // setting.
        using var settingsRepository = new SettingsRepository(Log.Logger);
        await settingsRepository.InitializeAsync();
        if (triggerButton != TriggerButton.AiKey)
        {
            Log.Warning(
                "[AIKEY] Debug trigger_button request {RequestedTriggerButton} mapped to {NormalizedTriggerButton}.",
                triggerButton,
                TriggerButton.AiKey);
        }

        Log.Information(
            "SaveSetting: trigger_button={TriggerButtonSettingValue}, Source={Source}",
            normalizedTriggerButton,
            "CommandLine");
        await settingsRepository.SaveSettingAsync("trigger_button", normalizedTriggerButton);
        await settingsRepository.FlushAsync();
        Log.Information(
            "Debug command applied. trigger_button={TriggerButtonSettingValue}, DbPath={DbPath}",
            normalizedTriggerButton,
            MouseSuiteAppDataPaths.DatabasePath);
        return true;
    }

    /// <summary>
    /// 作用：启动 overlay preview 调试模式以生成视觉截图和状态文件。
    /// </summary>
    private static void RunOverlayPreviewDebugMode(int hoverIndex, int durationMs, string? stateFilePath)
    {
        // Registers only what the radial window needs; the input, whitelist and action services
        // are left out, so the preview never executes actions.
        var services = new ServiceCollection();
        services.AddSingleton<ILogger>(Log.Logger);
        services.AddSingleton<ISettingsRepository>(sp =>
            new SettingsRepository(sp.GetRequiredService<ILogger>()));
        services.AddSingleton<IConfigurationChangeMonitor>(sp =>
            new DatabaseConfigurationChangeMonitor(sp.GetRequiredService<ILogger>()));
        services.AddSingleton<RadialMenuEngine>(sp =>
            new RadialMenuEngine(
                logger: sp.GetRequiredService<ILogger>(),
                innerRadius: 30,
                outerRadius: 160));
        var serviceProvider = services.BuildServiceProvider();

        try
        {
            // Blocks until Application.Current.Exit is called from the shutdown work queued below;
            // the provider is disposed afterwards.
            Application.Start(callbackParams =>
            {
                var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
                SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(dispatcherQueue));

                _ = new AgentApplication();
                var keepAliveWindow = CreateKeepAliveWindow();
                var settingsRepository = serviceProvider.GetRequiredService<ISettingsRepository>();
                // Blocks the UI thread until the repository has initialized, so the window is
                // created with loaded settings.
                settingsRepository.InitializeAsync().GetAwaiter().GetResult();
                var radialWindow = new RadialMenuWindow(
                    serviceProvider.GetRequiredService<RadialMenuEngine>(),
                    settingsRepository,
                    serviceProvider.GetRequiredService<IConfigurationChangeMonitor>(),
                    serviceProvider.GetRequiredService<ILogger>());
                radialWindow.PrepareForBackgroundLifetime();

                // Example: a work area at (0,0) of 1920x1040 centers the preview at (960,520).
                var primaryArea = DisplayArea.Primary.WorkArea;
                var previewCenter = new Point(
                    primaryArea.X + (primaryArea.Width / 2),
                    primaryArea.Y + (primaryArea.Height / 2));

                // Runs the preview steps off the UI thread and reaches the window only through the
                // dispatcher helpers. The stopwatch includes every wait, so the total run time is
                // about durationMs.
                _ = Task.Run(async () =>
                {
                    var previewStopwatch = Stopwatch.StartNew();

                    try
                    {
                        await WaitForOverlayPreviewReadyAsync(dispatcherQueue, radialWindow).ConfigureAwait(false);
                        await InvokeOnDispatcherAsync(dispatcherQueue, () =>
                            radialWindow.ShowOverlayPreviewAt(
                                previewCenter,
                                hoverIndex))
                            .ConfigureAwait(false);
                        await WaitForOverlayPreviewPixelsAsync(dispatcherQueue, radialWindow).ConfigureAwait(false);

                        if (!string.IsNullOrWhiteSpace(stateFilePath))
                        {
                            // Example: a state path of out/state.json writes its snapshot to
                            // out/state.png.
                            var snapshotPath = Path.ChangeExtension(stateFilePath, ".png");
                            var previewState = await CaptureOverlayPreviewArtifactsAsync(
                                dispatcherQueue,
                                radialWindow,
                                snapshotPath).ConfigureAwait(false);

                            var directoryPath = Path.GetDirectoryName(stateFilePath);
                            if (!string.IsNullOrWhiteSpace(directoryPath))
                            {
                                Directory.CreateDirectory(directoryPath);
                            }

                            await File.WriteAllTextAsync(
                                stateFilePath,
                                JsonSerializer.Serialize(previewState)).ConfigureAwait(false);
                        }

                        previewStopwatch.Stop();
                        // Example: with durationMs 2000 and 700 ms already spent, the delay is
                        // 1300 ms; if the steps took 2500 ms, it is clamped to 0 and there is no
                        // delay.
                        var remainingDurationMs = Math.Max(
                            durationMs - (int)previewStopwatch.Elapsed.TotalMilliseconds,
                            0);
                        if (remainingDurationMs > 0)
                        {
                            await Task.Delay(remainingDurationMs).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Timeouts and dispatcher failures end up here, and shutdown still runs in
                        // the finally block.
                        Log.Error(ex, "E2E overlay preview debug mode failed.");
                    }
                    finally
                    {
                        // Shutdown is queued whatever the outcome. If closing a window throws,
                        // Exit is still called so Application.Start returns.
                        _ = dispatcherQueue.TryEnqueue(() =>
                        {
                            try
                            {
                                radialWindow.Hide();
                                radialWindow.Close();
                                keepAliveWindow.Close();
                                Application.Current?.Exit();
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "Failed to shut down e2e overlay preview debug mode cleanly.");
                                Application.Current?.Exit();
                            }
                        });
                    }
                });
            });
        }
        finally
        {
            serviceProvider.Dispose();
        }
    }

    /// <summary>
    /// 作用：在 dispatcher 线程捕获 overlay 预览状态以进行测试检查。
    /// </summary>
    private static Task<OverlayPreviewDebugState> CaptureOverlayPreviewStateAsync(
        DispatcherQueue dispatcherQueue,
        RadialMenuWindow radialWindow)
    {
        // Reads the window's debug state on the dispatcher thread and returns it as a task; a
        // failure to enqueue faults the task instead of leaving it pending.
        var completion = new TaskCompletionSource<OverlayPreviewDebugState>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var enqueued = dispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                completion.SetResult(radialWindow.CaptureOverlayPreviewDebugState());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });

        if (!enqueued)
        {
            completion.SetException(
                new InvalidOperationException("Failed to enqueue overlay preview state capture."));
        }

        return completion.Task;
    }

    /// <summary>
    /// 作用：等待 overlay 预览窗口准备好进行渲染操作。
    /// </summary>
    private static async Task WaitForOverlayPreviewReadyAsync(
        DispatcherQueue dispatcherQueue,
        RadialMenuWindow radialWindow)
    {
        // Polls every 100 ms for up to 5 seconds, and each check runs on the dispatcher. The
        // TimeoutException reaches the preview task's catch.
        var timeout = TimeSpan.FromSeconds(5);
        var startedAt = Stopwatch.StartNew();

        while (startedAt.Elapsed < timeout)
        {
            var ready = await QueryOnDispatcherAsync(
                dispatcherQueue,
                () => radialWindow.IsPreviewRenderReady).ConfigureAwait(false);
            if (ready)
            {
                return;
            }

            await Task.Delay(100).ConfigureAwait(false);
        }

        throw new TimeoutException("Timed out while waiting for the overlay preview XamlRoot to become ready.");
    }

    /// <summary>
    /// 作用：等待 overlay 预览窗口渲染完成当前请求的状态。
    /// </summary>
    private static async Task WaitForOverlayPreviewPixelsAsync(
        DispatcherQueue dispatcherQueue,
        RadialMenuWindow radialWindow)
    {
        // Uses the same polling as the ready wait, but checks that the latest requested preview
        // state has been drawn, so the snapshot is not taken too early.
        var timeout = TimeSpan.FromSeconds(5);
        var startedAt = Stopwatch.StartNew();

        while (startedAt.Elapsed < timeout)
        {
            var rendered = await QueryOnDispatcherAsync(
                dispatcherQueue,
                () => radialWindow.HasRenderedCurrentPreviewState).ConfigureAwait(false);
            if (rendered)
            {
                return;
            }

            await Task.Delay(100).ConfigureAwait(false);
        }

        throw new TimeoutException("Timed out while waiting for the overlay preview to finish rendering the latest requested state.");
    }

    /// <summary>
    /// 作用：在 dispatcher 线程异步执行操作（无返回值）。
    /// </summary>
    private static Task InvokeOnDispatcherAsync(
        DispatcherQueue dispatcherQueue,
        Action action)
    {
        // Completes when the action has run on the dispatcher, and carries any exception it
        // throws. Asynchronous continuations keep the awaiting code off the UI thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var enqueued = dispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                action();
                completion.SetResult();
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });

        if (!enqueued)
        {
            completion.SetException(
                new InvalidOperationException("Failed to enqueue work on the overlay preview dispatcher."));
        }

        return completion.Task;
    }

    /// <summary>
    /// 作用：在 dispatcher 线程异步执行查询（有返回值）。
    /// </summary>
    private static Task<T> QueryOnDispatcherAsync<T>(
        DispatcherQueue dispatcherQueue,
        Func<T> action)
    {
        // Works like InvokeOnDispatcherAsync but returns the value the function computes on the
        // dispatcher thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        var enqueued = dispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                completion.SetResult(action());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });

        if (!enqueued)
        {
            completion.SetException(
                new InvalidOperationException("Failed to enqueue a query on the overlay preview dispatcher."));
        }

        return completion.Task;
    }

    /// <summary>
    /// Saves the snapshot and reads the debug state in one dispatcher work item, so both reflect
    /// the same frame. The with-expression copies the state and adds the snapshot path.
    /// </summary>
    private static Task<OverlayPreviewDebugState> CaptureOverlayPreviewArtifactsAsync(
        DispatcherQueue dispatcherQueue,
        RadialMenuWindow radialWindow,
        string snapshotPath)
    {
        var completion = new TaskCompletionSource<OverlayPreviewDebugState>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var enqueued = dispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                radialWindow.SaveOverlayPreviewSnapshot(snapshotPath);
                var previewState = radialWindow.CaptureOverlayPreviewDebugState() with
                {
                    SnapshotPath = snapshotPath
                };
                completion.SetResult(previewState);
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });

        if (!enqueued)
        {
            completion.SetException(
                new InvalidOperationException("Failed to enqueue overlay preview artifact capture."));
        }

        return completion.Task;
    }
}
