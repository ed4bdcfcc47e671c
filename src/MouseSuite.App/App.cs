/*
 * Starts the settings-center process. It builds a service container with a daily-rolling file
 * logger, keeps to a single instance, checks a policy setting, and then shows the main window. A
 * named global mutex and a process-name scan detect a running peer. When a second launch finds a
 * live peer, it drops a flag file and exits, while the running instance polls for that flag every
 * 500 ms and brings its window forward when it consumes it. Startup failures are logged and shown
 * in a plain text window, and process-wide exception hooks log crashes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using MouseSuite.Core.Settings;
using MouseSuite.App.Services;
using MouseSuite.App.ViewModels;
using Serilog;

namespace MouseSuite.App
{
    public partial class App : Application
    {
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so launches from
        /// different sessions collide on the same name.
        /// </summary>
        private const string SettingsMutexName = @"Global\MouseSuite_Settings";
        private const uint WindowsAppRuntimeMajorMinorVersionIdentifier = 0x00010008;
        private static readonly object BootstrapLock = new();
        private static bool _bootstrapInitialized;
        private readonly ILogger _logger;
        /// <summary>
        /// Held for the life of the App so the mutex handle stays open, and later launches see
        /// created == false while it exists.
        /// </summary>
        private Mutex? _mutex;
        private MainWindow? _window;
        /// <summary>
        /// The ??= in ShowStartupErrorWindow reuses this field, so repeated failures in one App
        /// update a single error window.
        /// </summary>
        private Window? _errorWindow;
        private DispatcherTimer? _bringToFrontTimer;

        /// <summary>
        /// Assigned in the constructor before any other member reads it; null! only silences the
        /// nullable warning.
        /// </summary>
        public static IServiceProvider Services { get; private set; } = null!;

        public App()
        {
            // The container must exist before the logger is resolved from it on the next line, and
            // MainWindow also reads Services.
            Services = ConfigureServices();
            _logger = Services.GetRequiredService<ILogger>().ForContext<App>();
            // Handlers are hooked before InitializeComponent so faults raised while loading the
            // XAML resources still reach the log.
            this.UnhandledException += OnApplicationUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            this.InitializeComponent();
        }

        /// <summary>
        /// This is an async void override, so an exception escaping it could not be observed by the
        /// caller; the whole body runs inside the try and failures end in the error window instead.
        /// </summary>
        protected override async void OnLaunched(LaunchActivatedEventArgs args)
        {
            try
            {
                _logger.Information(
                    "MouseSuite.App launching. ProcessId={ProcessId} ProcessPath={ProcessPath} BaseDirectory={BaseDirectory}",
                    Environment.ProcessId,
                    Environment.ProcessPath,
                    AppContext.BaseDirectory);

                // Runs before the settings are touched, so a launch that hands off to the running
                // instance exits without initializing the repository.
                if (TryExitForExistingInstance())
                {
                    _logger.Information("Existing settings-center instance detected; current launch will exit.");
                    Exit();
                    return;
                }

                var repository = Services.GetRequiredService<ISettingsRepository>();
                // The repository is initialized first because the policy check below reads from
                // it.
                await repository.InitializeAsync();
                if (!SettingsCenterAvailability.IsEnabled(repository))
                {
                    _logger.Information("Settings Center launch suppressed because it is disabled by policy.");
                    Exit();
                    return;
                }

                _logger.Information("Creating SettingsWindow");
                // If OnLaunched runs again, ??= reuses the existing window rather than opening
                // another.
                _window ??= new MainWindow();
                _window.BringToFront();
                _logger.Information("SettingsWindow activated");
                // Started only after _window is set, since each tick calls its BringToFront.
                StartBringToFrontListener();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Settings center startup failed");
                ShowStartupErrorWindow(ex);
            }
        }

        private static IServiceProvider ConfigureServices()
        {
            var services = new ServiceCollection();

            var logsDirectory = MouseSuiteAppDataPaths.LogsDirectory;
            // Created up front because the file sink writes into this folder; day rolling inserts
            // the date after the underscore, giving one file per day.
            Directory.CreateDirectory(logsDirectory);
            var logPath = Path.Combine(logsDirectory, "settings-center_.log");
            // Logs from Debug level up; each file is capped at 1 GiB (1024 × 1024 × 1024 bytes),
            // and only the newest 7 files are kept.
            var logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(
                    path: logPath,
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1024L * 1024L * 1024L,
                    retainedFileCountLimit: 7,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            services.AddSingleton<ILogger>(logger);
            // A factory registration, so the repository receives the same singleton logger
            // registered above.
            services.AddSingleton<ISettingsRepository>(serviceProvider =>
                new SettingsRepository(serviceProvider.GetRequiredService<ILogger>()));
            services.AddSingleton<SectorActionStore>();
            // Transient, so each resolve builds a fresh view model; each MainWindow gets its own.
            services.AddTransient<MainViewModel>();
            services.AddTransient<PreferencesViewModel>();
            services.AddTransient<ProfilesViewModel>();

            return services.BuildServiceProvider();
        }

        private static void EnsureBootstrapInitialized()
        {
            if (AgentStartupRegistration.IsPackaged())
            {
                return;
            }

            if (_bootstrapInitialized)
            {
                return;
            }

            lock (BootstrapLock)
            {
                if (_bootstrapInitialized)
                {
                    return;
                }

                Bootstrap.Initialize(WindowsAppRuntimeMajorMinorVersionIdentifier);
                AppDomain.CurrentDomain.ProcessExit += (_, _) => Bootstrap.Shutdown();
                _bootstrapInitialized = true;
            }
        }

        /// <summary>
        /// Returns true only when another live instance exists and the flag write succeeded. Every
        /// other path continues startup: a new mutex, a mutex that is immediately acquirable or
        /// abandoned, no peer process, or a failed write. With initiallyOwned true, ownership is
        /// taken only when the mutex is newly created.
        /// </summary>
        private bool TryExitForExistingInstance()
        {
            _mutex = new Mutex(true, SettingsMutexName, out var created);
            if (created)
            {
                _logger.Information("Acquired new settings-center mutex");
                return false;
            }

            _logger.Warning("Existing settings-center mutex detected; checking for handoff.");
            try
            {
                // The zero timeout succeeds only if the previous owner has already released the
                // mutex, in which case this process now owns it.
                if (_mutex.WaitOne(0))
                {
                    _logger.Warning("Existing mutex was immediately acquirable; continuing startup.");
                    return false;
                }
            }
            catch (AbandonedMutexException ex)
            {
                _logger.Warning(ex, "Abandoned settings-center mutex detected; continuing startup.");
                return false;
            }

            // A named mutex alone does not prove a peer is alive, so running processes with the
            // same name are checked as well.
            var otherProcessIds = FindOtherInstanceIds();
            if (otherProcessIds.Count > 0)
            {
                if (!TryWriteBringToFrontFlag())
                {
                    _logger.Warning("BringToFront flag write failed; continuing startup. OtherProcessIds={OtherProcessIds}", string.Join(",", otherProcessIds));
                    return false;
                }

                _logger.Information("BringToFront flag written for existing settings-center instance. OtherProcessIds={OtherProcessIds}", string.Join(",", otherProcessIds));
                return true;
            }

            _logger.Warning("Mutex existed but no other settings-center process was found; continuing startup.");
            return false;
        }

        /// <summary>
        /// Each Process object is disposed as it is scanned, and this process's own entry is
        /// filtered out by ID; for example, processes 100 (self) and 200 yield [200].
        /// </summary>
        private static List<int> FindOtherInstanceIds()
        {
            var currentProcessId = Environment.ProcessId;
            var otherIds = new List<int>();
            var processes = Process.GetProcessesByName("MouseSuite.App");
            foreach (var process in processes)
            {
                using (process)
                {
                    if (process.Id != currentProcessId)
                    {
                        otherIds.Add(process.Id);
                    }
                }
            }

            return otherIds;
        }

        private void StartBringToFrontListener()
        {
            // With 500 ms polling, a handoff waits up to about half a second before the window
            // comes forward.
            _bringToFrontTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            // Ticks run on the UI thread; the file check runs on the thread pool and the await
            // resumes on the UI thread, so BringToFront is called there.
            _bringToFrontTimer.Tick += async (_, _) =>
            {
                if (!await TryConsumeBringToFrontFlagAsync())
                {
                    return;
                }

                _logger.Information("BringToFront flag consumed; activating settings window.");
                _window?.BringToFront();
            };
            _bringToFrontTimer.Start();
            _logger.Information("BringToFront listener started");
        }

        /// <summary>
        /// Writes the UTC time in round-trip format, but the consumer only checks whether the file
        /// exists.
        /// </summary>
        private bool TryWriteBringToFrontFlag()
        {
            try
            {
                var flagPath = GetBringToFrontFlagPath();
                Directory.CreateDirectory(Path.GetDirectoryName(flagPath)!);
                File.WriteAllText(flagPath, DateTime.UtcNow.ToString("O"));
                _logger.Information("BringToFront flag written. FlagPath={FlagPath}", flagPath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to write BringToFront flag");
                return false;
            }
        }

        /// <summary>
        /// Deleting the flag on consume means one write produces one bring-to-front. Any IO error
        /// is logged and counted as no flag, so the timer simply tries again on the next tick.
        /// </summary>
        private async Task<bool> TryConsumeBringToFrontFlagAsync()
        {
            try
            {
                return await Task.Run(() =>
                {
                    var flagPath = GetBringToFrontFlagPath();
                    if (!File.Exists(flagPath))
                    {
                        return false;
                    }

                    File.Delete(flagPath);
                    return true;
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to consume BringToFront flag");
                return false;
            }
        }

        /// <summary>
        /// Writer and reader share this path, so the handoff works only when both processes resolve
        /// the same data directory.
        /// </summary>
        private static string GetBringToFrontFlagPath()
        {
            return MouseSuiteAppDataPaths.GetDataFilePath("settings_bring_to_front.flag");
        }

        /// <summary>
        /// Only logs; it does not stop termination when IsTerminating is true. The else branch
        /// covers thrown objects that are not Exception instances.
        /// </summary>
        private void OnUnhandledException(object? sender, System.UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                _logger.Fatal(ex, "Unhandled exception detected. IsTerminating={IsTerminating}", e.IsTerminating);
            }
            else
            {
                _logger.Fatal("Unhandled non-Exception object detected. IsTerminating={IsTerminating} ExceptionObject={ExceptionObject}", e.IsTerminating, e.ExceptionObject);
            }
        }

        private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            _logger.Error(e.Exception, "Unobserved task exception detected");
        }

        /// <summary>
        /// Logs only and leaves e.Handled unset, so WinUI's default handling still proceeds.
        /// </summary>
        private void OnApplicationUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            _logger.Fatal(e.Exception, "WinUI unhandled exception detected. Message={Message}", e.Message);
        }

        /// <summary>
        /// The text box is read-only but selectable, so the full exception text can be copied.
        /// </summary>
        private void ShowStartupErrorWindow(Exception ex)
        {
            _errorWindow ??= new Window();
            _errorWindow.Title = LocalizationService.Get("App.StartupFailed.Title");
            _errorWindow.Content = new Microsoft.UI.Xaml.Controls.ScrollViewer
            {
                Content = new Microsoft.UI.Xaml.Controls.TextBox
                {
                    IsReadOnly = true,
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    Text = LocalizationService.Format("App.StartupFailed.MessageFormat", Environment.NewLine, ex)
                }
            };
            _errorWindow.Activate();
        }
    }
}
