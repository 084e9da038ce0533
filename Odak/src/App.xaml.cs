/*
 * Runs the WPF application. Startup allows one instance per user session through a named mutex,
 * and a named event lets a second launch bring the running window out of the tray. Startup then
 * works in a fixed order: logging, license state, temp folders, the dependency-injection
 * container, title-bar theming, the theme, the pending installer key (which can restart the
 * process), the search history database, and finally the main window. License state becomes the
 * static `IsStandardEdition` flag and an 8-second cache of `LicenseLimits` that many static UI
 * properties read. On exit it stops indexing before saving settings, disposes the services, cleans
 * the temp folders and releases the mutex.
 */
using Microsoft.Extensions.DependencyInjection;
using Odak.Asr;
using Odak.Common;
using Odak.Configuration;
using Odak.Indexing;
using Odak.License;
using Odak.Models;
using Odak.Ocr;
using Odak.Search;
using Odak.UI;
using Odak.Updates;
using Odak.ViewModels;
using Odak.Views;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using Odak.Localization;

namespace Odak
{
    public partial class App : Application
    {
        /// <summary>
        /// Marked volatile so a token source set on one thread is seen by others reading
        /// `CurrentIndexingTokenSource` or cancelling it in `OnExit`.
        /// </summary>
        private static volatile CancellationTokenSource? _currentIndexingTokenSource;
        /// <summary>
        /// Null until `OnStartup` builds the container, so event handlers and `OnExit` reach it
        /// with `?.`.
        /// </summary>
        public static IServiceProvider? ServiceProvider { get; private set; } = null;
        /// <summary>
        /// Kept after startup so the title-bar class handlers and `OnExit` can read and save
        /// settings.
        /// </summary>
        private UserSettingsService? _userSettingsService;
        /// <summary>
        /// Disposed by hand in `OnExit` because it is registered as a ready-made instance, and
        /// Microsoft DI does not dispose instances it did not create.
        /// </summary>
        private Serilog.ILogger? _searchLoggerInstance;

        /// <summary>
        /// Per-user root for logs, indexes and the WebView2 data folder.
        /// </summary>
        public static readonly string AppDataFolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Odak");

        /// <summary>
        /// Files here are deleted once both their creation and last-write times are more than 24
        /// hours old; see `CleanupTempFiles`.
        /// </summary>
        public static readonly string TempFolderPath = Path.Combine(Path.GetTempPath(), "OdakTemp");
        /// <summary>
        /// Files here are deleted after 2 hours, and every subfolder is removed on exit regardless
        /// of age.
        /// </summary>
        public static readonly string PreviewTempFolderPath = Path.Combine(Path.GetTempPath(), "OdakPreview");
        public static readonly string WebView2DataFolderPath = Path.Combine(AppDataFolderPath, "WebView2");

        private static System.Threading.Mutex? s_mutex;
        private static bool s_mutexOwned;
        private static System.Threading.EventWaitHandle? s_showEvent;
        /// <summary>
        /// Named event in the session namespace; a second instance sets it to ask the first to
        /// restore its window.
        /// </summary>
        private const string ShowEventName = @"Local\Odak_ShowWindow_B7E2A4F1";
        /// <summary>
        /// Passed by `RestartApplication` so the new process waits for the old one's mutex instead
        /// of exiting at once.
        /// </summary>
        private const string RestartArg = "/restart";
        /// <summary>
        /// UI errors counted inside the current 10-second window of
        /// `OnDispatcherUnhandledException`.
        /// </summary>
        private static int s_uiErrorCount;
        private static System.Threading.Timer? s_tempCleanupTimer;
        /// <summary>
        /// 0/1 guard set with `Interlocked` so timer and startup/exit cleanups never run at the
        /// same time.
        /// </summary>
        private static int s_tempCleanupRunning;
        private static readonly TimeSpan TempCleanupInterval = TimeSpan.FromMinutes(30);
        /// <summary>
        /// 10 MiB size at which both Serilog file sinks roll to a new file.
        /// </summary>
        private const long MaxLogFileBytes = 10 * 1024 * 1024;
        /// <summary>
        /// `PrepareLogFile` trims a log only when it is larger than 5 MiB at startup, keeping its
        /// last 1 MiB (`LogKeepTailBytes`).
        /// </summary>
        private const long LogTrimThresholdBytes = 5 * 1024 * 1024;
        private const int LogKeepTailBytes = 1024 * 1024;
        public static bool IsWebView2Available { get; set; } = false;
        /// <summary>
        /// 1 while an indexing operation holds the global slot; read and written only through
        /// `Interlocked`.
        /// </summary>
        private static int _isIndexingOperationRunningFlag = 0;
        /// <summary>
        /// Starts at Error; `UpdateLogLevel` switches it at runtime without rebuilding the logger.
        /// </summary>
        private static readonly LoggingLevelSwitch _logLevelSwitch = new(LogEventLevel.Error);

        public static bool IsStandardEdition { get; private set; } = false;
        /// <summary>
        /// Creates the folder on every read and ignores failures, so callers always get a path even
        /// if it could not be created.
        /// </summary>
        public static string DefaultIndexRoot
        {
            get
            {
                var root = Path.Combine(AppDataFolderPath, "indeks");
                try { Directory.CreateDirectory(root); } catch { }
                return root;
            }
        }

        /// <summary>
        /// Standard edition hides the OCR/ASR options (see `OcrUiVisibility`), so its indexing
        /// dialogs are shorter.
        /// </summary>
        public static double IndexCreateWindowHeight => IsStandardEdition ? 630 : 890;

        public static double IndexUpdateWindowHeight => IsStandardEdition ? 570 : 820;

        /// <summary>
        /// Goes through the cached `CurrentLimits`, so a license change shows here within about 8
        /// seconds or right away after `PrimeLimitsCache`.
        /// </summary>
        public static bool AutoUpdateUiEnabled => CurrentLimits.AutoUpdateAllowed;

        public static Visibility TrialAutoUpdateNoteVisibility =>
            CurrentLimits.AutoUpdateAllowed ? Visibility.Collapsed : Visibility.Visible;

        public static bool IsIndexingOperationRunning
        {
            // CompareExchange with 0,0 is used as an atomic read that changes nothing.
            get => Interlocked.CompareExchange(ref _isIndexingOperationRunningFlag, 0, 0) == 1;
            set => Interlocked.Exchange(ref _isIndexingOperationRunningFlag, value ? 1 : 0);
        }

        /// <summary>
        /// Atomically flips 0 to 1; only one caller gets true until someone sets
        /// `IsIndexingOperationRunning` to false. Example: two threads racing both see 0, but only
        /// one exchange succeeds, so the other returns false.
        /// </summary>
        public static bool TryBeginIndexingOperation() =>
            Interlocked.CompareExchange(ref _isIndexingOperationRunningFlag, 1, 0) == 0;

        public static CancellationTokenSource? CurrentIndexingTokenSource
        {
            get => _currentIndexingTokenSource;
            set => _currentIndexingTokenSource = value;
        }

        // Limitler sık çağrıldığı için 8 sn kısa TTL ile önbelleklenir.
        private static LicenseLimits _cachedLimits = LicenseLimits.Trial;
        /// <summary>
        /// `MinValue` marks the cache as never filled, so the first read always resolves.
        /// </summary>
        private static DateTime _limitsCheckedAt = DateTime.MinValue;
        private static readonly object _limitsSync = new();

        /// <summary>
        /// Returns the cached limits if they were resolved less than 8 seconds ago, otherwise
        /// resolves them again under the lock. Example: resolved at t=0, a read at t=5 s returns
        /// the cache and a read at t=9 s calls `ResolveLimitsCheap` again.
        /// </summary>
        public static LicenseLimits CurrentLimits
        {
            get
            {
                lock (_limitsSync)
                {
                    // The `MinValue` check keeps the first call from reusing the `Trial` default.
                    if ((DateTime.UtcNow - _limitsCheckedAt).TotalSeconds < 8 && _limitsCheckedAt != DateTime.MinValue)
                        return _cachedLimits;
                    _limitsCheckedAt = DateTime.UtcNow;
                    _cachedLimits = ResolveLimitsCheap();
                    return _cachedLimits;
                }
            }
        }

        public static Visibility OcrUiVisibility => IsStandardEdition ? Visibility.Collapsed : Visibility.Visible;
        public static Visibility AsrUiVisibility => IsStandardEdition ? Visibility.Collapsed : Visibility.Visible;

        public static string TrialHeaderText => IsStandardEdition
            ? Loc.T("App_TrialHeaderStandard")
            : Loc.T("App_TrialHeaderPro");

        /// <summary>
        /// Starts a new copy of the current executable with `/restart` and shuts this one down;
        /// returns false and keeps running if the path is unknown or the start throws.
        /// </summary>
        public static bool RestartApplication()
        {
            try
            {
                var exePath = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exePath)) return false;
                // The new process finds the mutex still held and waits up to 60 s in `OnStartup`
                // until this process releases it on exit.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exePath, RestartArg)
                {
                    UseShellExecute = false,
                    WorkingDirectory = AppContext.BaseDirectory
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Uygulama yeniden başlatılamadı.");
                return false;
            }

            Log.Information("Lisans etkinleştirildi, uygulama yeniden başlatılıyor.");
            // The mutex is released later in `OnExit`, which is what lets the waiting new process
            // continue.
            Current.Shutdown();
            return true;
        }

        /// <summary>Kurulumda kurulan edisyonu okur (Edition=standart → <see cref="IsStandardEdition"/>).</summary>
        private static string ReadEditionMarker()
        {
            try
            {
                // Read from the install folder, not from per-user data, so every user of the
                // machine sees the same edition.
                var marker = Path.Combine(AppContext.BaseDirectory, "edition.ini");
                if (!File.Exists(marker)) return "";
                foreach (var line in File.ReadAllLines(marker))
                {
                    var trimmed = line.Trim();
                    // The value is trimmed and lower-cased, so `Edition= Standart ` yields
                    // `standart`; a missing file, an unreadable file or no such line yields an
                    // empty string.
                    if (trimmed.StartsWith("Edition=", StringComparison.OrdinalIgnoreCase))
                        return trimmed.Substring("Edition=".Length).Trim().ToLowerInvariant();
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Recomputes the limits immediately and restarts the 8-second window, so a license change
        /// does not wait for the old cache to expire.
        /// </summary>
        private static void PrimeLimitsCache()
        {
            lock (_limitsSync)
            {
                _limitsCheckedAt = DateTime.UtcNow;
                _cachedLimits = ResolveLimitsCheap();
            }
        }

        /// <summary>Kurulum sihirbazında girilen ve ProgramData'ya bırakılan lisans anahtarı varsa etkinleştirir.</summary>
        private static async Task<bool> ApplyPendingInstallerKeyAsync()
        {
            // A shared machine-wide location under ProgramData, so the key placed there at install
            // time is found by whichever user starts the app first.
            var pendingFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Odak", "pending_license.txt");
            if (!File.Exists(pendingFile)) return false;

            var key = string.Empty;
            try { key = File.ReadAllText(pendingFile).Trim(); }
            catch (Exception ex)
            {
                Log.Warning(ex, "Kurulumda girilen lisans anahtarı okunamadı.");
            }

            // Deleted even when it could not be read, so a bad file is handled only once and never
            // asked about again.
            try { File.Delete(pendingFile); }
            catch (Exception ex)
            {
                Log.Warning(ex, "Bekleyen lisans dosyası silinemedi: {Path}", pendingFile);
            }

            // An existing active key always wins; an empty or unreadable file changes nothing.
            if (key.Length == 0 || LicenseKeyService.ActiveKey != null) return false;

            var (ok, msg) = await LicenseKeyService.ActivateAsync(key);
            Log.Information("Kurulumda girilen lisans anahtarı: {Result}", ok ? "etkinleştirildi" : msg);
            if (ok)
            {
                ThemedMessageBox.Show(
                    Loc.T("License_RestartingForActivation"),
                    "Odak", MessageBoxButton.OK, MessageBoxImage.Information);
                // True tells `OnStartup` to restart the process so the new license is loaded from
                // scratch.
                return true;
            }

            ThemedMessageBox.Show(
                Loc.F("License_InstallerKeyFailed", msg),
                "Odak", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// Runs at startup and on each `LicenseChanged` event. Standard is chosen when the
        /// installer marker says `standart`, when there is neither a marker nor a licensed edition,
        /// or when the license edition is `standart`. Example: marker empty and no license gives
        /// Standard; marker empty and a non-standard license gives Pro.
        /// </summary>
        private static void ApplyLicenseState()
        {
            var marker = ReadEditionMarker();
            var licEd = LicenseKeyService.ActiveEdition;
            IsStandardEdition = marker == "standart"
                || (marker.Length == 0 && licEd == null)
                || licEd == "standart";
            // Refreshes the cached limits at once, so UI reads after a license change do not get
            // the old values for up to 8 seconds.
            PrimeLimitsCache();
        }

        /// <summary>
        /// Without an active licensed edition the result is always `Trial`, whatever the marker
        /// says. With a license, a `standart` marker or `standart` edition gives `StandardFull`,
        /// and anything else gives `Full`. Any exception falls back to `Trial`.
        /// </summary>
        private static LicenseLimits ResolveLimitsCheap()
        {
            try
            {
                var licEd = LicenseKeyService.ActiveEdition;
                if (licEd == null)
                    return LicenseLimits.Trial;
                var marker = ReadEditionMarker();
                if (marker == "standart" || licEd == "standart")
                    return LicenseLimits.StandardFull;
                return LicenseLimits.Full;
            }
            catch
            {
                return LicenseLimits.Trial;
            }
        }

        /// <summary>
        /// Hooks the three global exception sources before any window exists, so startup failures
        /// are caught too.
        /// </summary>
        public App()
        {
            Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            CrashGuard.Initialize(AppDataFolderPath, msg => Log.Warning(msg));
        }

        /// <summary>
        /// `async void` because WPF calls it as an override. The body after the mutex check is
        /// wrapped in one try/catch so an exception after an await is logged and shown, not lost.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            bool mutexCreatedNew;
            // `/restart` means a previous instance may still be shutting down and should be waited
            // for instead of being signalled.
            var forceReopen = e.Args.Any(a => a.Equals(RestartArg, StringComparison.OrdinalIgnoreCase));
            try
            {
                // Yeniden başlatmada önceki örneğin kapanması beklenebilsin diye OS mutex'i.
                s_mutex = new System.Threading.Mutex(true, @"Local\{B7E2A4F1-93DC-4A2E-B8F0-521D6C3E89A7}", out mutexCreatedNew);
                // Only a relaunch waits; a normal second launch gives up at once and signals the
                // running instance.
                if (!mutexCreatedNew && forceReopen)
                {
                    // If the old process ended while still holding the mutex,
                    // `AbandonedMutexException` still hands ownership to this thread, so it counts
                    // as acquired.
                    try { mutexCreatedNew = s_mutex.WaitOne(TimeSpan.FromSeconds(60)); }
                    catch (AbandonedMutexException) { mutexCreatedNew = true; }
                }
            }
            catch (Exception)
            {
                // If the mutex cannot be created, the app runs anyway as if it were the only
                // instance, but with no mutex to release later.
                s_mutex = null;
                mutexCreatedNew = true;
            }
            // `OnExit` releases only a mutex this process owns, because `ReleaseMutex` throws for
            // a thread that does not hold it.
            s_mutexOwned = mutexCreatedNew && s_mutex != null;

            // Another instance is running: wake its listener thread and quit without showing
            // anything.
            if (!mutexCreatedNew)
            {
                try
                {
                    using var evt = System.Threading.EventWaitHandle.OpenExisting(ShowEventName);
                    evt.Set();
                }
                catch { }

                s_mutex?.Dispose();
                s_mutex = null;

                Shutdown();
                return;
            }

            try
            {
                // Auto-reset, so each `Set` from a later launch wakes the listener exactly once.
                s_showEvent = new System.Threading.EventWaitHandle(
                    false,
                    System.Threading.EventResetMode.AutoReset,
                    ShowEventName);

                // Dedicated background thread that blocks on the event. It does not keep the
                // process alive, and it stops when `WaitOne` throws.
                new System.Threading.Thread(() =>
                {
                    while (true)
                    {
                        try { s_showEvent!.WaitOne(); }
                        catch { break; }

                        try
                        {
                            // The restore is posted to the dispatcher because window methods must
                            // run on the UI thread.
                            Application.Current?.Dispatcher.BeginInvoke(() =>
                            {
                                (Application.Current?.MainWindow as MainWindow)?.RestoreFromTray();
                            });
                        }
                        catch { }
                    }
                })
                { IsBackground = true, Name = "OdakShowSignalListener" }.Start();
            }
            catch (Exception) { }

            // Set up before anything else logs, so license and startup messages reach
            // `system.log`.
            InitSystemLogger();

            base.OnStartup(e);

            try
            {
                // The key must be loaded before `ApplyLicenseState` reads the active edition; the
                // subscription then keeps `IsStandardEdition` and the limits current after later
                // changes.
                LicenseKeyService.Load();
                LicenseKeyService.LicenseChanged += ApplyLicenseState;
                ApplyLicenseState();
                LicenseKeyService.VerifyInBackgroundAsync();

                // Startup cleanup includes the shards folder; the timer started below skips it.
                CleanupTempFiles();
                EnsureDirectory(TempFolderPath);
                EnsureDirectory(PreviewTempFolderPath);
                StartTempCleanupTimer();

                EnsureDirectory(AppDataFolderPath);
                EnsureDirectory(Path.Combine(AppDataFolderPath, "logs"));
                EnsureDirectory(Path.Combine(AppDataFolderPath, "indeks"));

                var services = new ServiceCollection();
                ConfigureServices(services);
                // The settings service is needed right after this for theming, language and log
                // level, so the provider must exist first.
                ServiceProvider = services.BuildServiceProvider();

                _userSettingsService = ServiceProvider.GetRequiredService<UserSettingsService>();

                // Başlık çubuğu teması tüm pencereler için sınıf düzeyinde bir kez kaydedilen handler ile uygulanır.
                EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.SizeChangedEvent,
                    new SizeChangedEventHandler((s, ev) =>
                    {
                        // A window whose previous size was 0×0 is being laid out for the first
                        // time, so the theme is applied once before it appears.
                        if (s is Window w && ev.PreviousSize.Width == 0 && ev.PreviousSize.Height == 0)
                        {
                            var theme = _userSettingsService?.Settings.Theme ?? AppTheme.System;
                            Odak.UI.TitleBarHelper.ApplyFromTheme(w, theme);
                        }
                    }));

                // Pencere Loaded olduktan sonra da titlebar'i tazelenir.
                EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                    new RoutedEventHandler((s, ev) =>
                    {
                        if (s is Window w)
                        {
                            var theme = _userSettingsService?.Settings.Theme ?? AppTheme.System;
                            Odak.UI.TitleBarHelper.ApplyFromTheme(w, theme);
                        }
                    }));

                // Applies the saved verbose-logging choice and language before any view is
                // created.
                UpdateLogLevel(_userSettingsService.Settings);
                Loc.Instance.SetLanguage(_userSettingsService.Settings.Language);

                // Language and verbose logging take effect immediately when changed; other setting
                // changes are not handled here.
                _userSettingsService.Settings.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(_userSettingsService.Settings.Language))
                        Loc.Instance.SetLanguage(_userSettingsService.Settings.Language);
                    else if (e.PropertyName == nameof(_userSettingsService.Settings.EnableVerboseLogging))
                        UpdateLogLevel(_userSettingsService.Settings);
                };

                AppLog.Audit("=== Odak açıldı. Sürüm: {Version} {Edition} | Lisans: {Mode} | Bilgisayar: {Machine} | Veri klasörü: {DataDir} ===",
                    typeof(App).Assembly.GetName().Version?.ToString() ?? "?",
                    IsStandardEdition ? "Standart" : "Pro",
                    CurrentLimits.IsTrialMode ? "Kısıtlı" : "Tam",
                    Environment.MachineName,
                    AppDataFolderPath);

                try
                {
                    // Resolved once so `OnExit` can dispose the same instance and flush
                    // `arama.log`.
                    _searchLoggerInstance = ServiceProvider.GetRequiredService<Serilog.ILogger>();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Arama logger başlatılamadı.");
                }

                ServiceProvider.GetRequiredService<ThemeService>().ApplyTheme();

                // Uykudan uyanınca tüm ağ indeks okuyucularını tazele.
                Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;

                // Uygulama yeniden etkinleştiğinde ağ okuyucuları tazelenir.
                Activated += OnAppActivated;

                // After a successful activation and restart, the rest of startup is skipped; if
                // the restart fails, startup continues with the new license already active.
                if (await ApplyPendingInstallerKeyAsync()
                    && RestartApplication())
                    return;

                try
                {
                    // A database failure is logged but does not stop the main window from opening.
                    await ServiceProvider.GetRequiredService<SearchHistoryService>().InitializeDatabaseAsync();
                    _ = Task.Run(TempFileCleanup.CleanupArchiveTemp);
                    _ = Task.Run(TempFileCleanup.CleanupAsrTemp);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Arama geçmişi DB hatası.");
                }

                // Registered as a singleton, so this is the same window the show-event listener
                // finds through `MainWindow`.
                var mainWindow = ServiceProvider.GetRequiredService<MainWindow>();

                // Otomatik güncelleme açık ve izinliyse Windows başlangıcına eklenir.
                StartupHelper.SetStartup(_userSettingsService.Settings.AutoUpdateEnabled && CurrentLimits.AutoUpdateAllowed);

                // Set and saved only on the first run.
                if (!_userSettingsService.Settings.StartupInitialized)
                {
                    _userSettingsService.Settings.StartupInitialized = true;
                    _userSettingsService.SaveSettings();
                }

                // Starts hidden in the tray only for a `/tray` launch with auto-update both
                // enabled and allowed by the license; otherwise the window is shown normally.
                bool startMinimized = e.Args.Any(a => a.Equals("/tray", StringComparison.OrdinalIgnoreCase))
                                      && _userSettingsService.Settings.AutoUpdateEnabled
                                      && CurrentLimits.AutoUpdateAllowed;
                if (startMinimized)
                {
                    mainWindow.MinimizeToTray();
                }
                else
                {
                    mainWindow.Show();
                }
            }
            catch (Exception ex)
            {
                // Any startup failure ends the app after the user has been pointed to
                // `system.log`.
                Log.Fatal(ex, "Uygulama başlatılırken kritik hata.");
                var logPath = Path.Combine(AppDataFolderPath, "logs", "system.log");
                ThemedMessageBox.Show(
                    Loc.F("App_StartupErrorFormat", ex.Message, logPath),
                    Loc.T("App_CriticalErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <summary>
        /// Sistem uykudan uyandığında ağ indeks okuyucularının yenilenmesini başlatır.
        /// </summary>
        private void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            // Only a resume from sleep triggers a refresh; suspend and status changes are ignored.
            if (e.Mode != Microsoft.Win32.PowerModes.Resume) return;
            _ = RefreshNetworkReadersAfterResumeAsync();
        }

        /// <summary>
        /// Kısa bir beklemeden sonra tüm ağ indeks okuyucularını zorla yeniden açar.
        /// </summary>
        private static async Task RefreshNetworkReadersAfterResumeAsync()
        {
            // Works only when the index service is the Lucene implementation; otherwise there is
            // nothing to refresh.
            var idxService = ServiceProvider?.GetService<IIndexService>();
            if (idxService is not LuceneIndexService lucene) return;

            try
            {
                // Waits 8 seconds after resume before forcing the readers to reopen.
                await Task.Delay(TimeSpan.FromSeconds(8));
                await lucene.RefreshNetworkReadersAsync(force: true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Uykudan uyanınca ağ indeks okuyucuları yenilenemedi.");
            }
        }

        /// <summary>
        /// Time of the last refresh triggered by activation; `MinValue` lets the first activation
        /// always refresh.
        /// </summary>
        private DateTime _lastActivationRefreshUtc = DateTime.MinValue;

        /// <summary>
        /// Uygulama etkinleştiğinde ağ okuyucularını tazeler. 30 sn bekleme süresi
        /// sık alt-tab geçişlerinde gereksiz I/O'yu önler.
        /// </summary>
        private void OnAppActivated(object? sender, EventArgs e)
        {
            var now = DateTime.UtcNow;
            // Example: refreshes at t=0, skips an activation at t=10 s, and refreshes again at
            // t=31 s.
            if (now - _lastActivationRefreshUtc < TimeSpan.FromSeconds(30)) return;
            _lastActivationRefreshUtc = now;

            var idxService = ServiceProvider?.GetService<IIndexService>();
            if (idxService is not LuceneIndexService lucene) return;

            // Runs on the thread pool so activation never blocks the UI; failures are logged only
            // at Debug level.
            _ = Task.Run(async () =>
            {
                try { await lucene.RefreshNetworkReadersAsync(force: false); }
                catch (Exception ex) { Log.Debug(ex, "Ağ indeks okuyucuları yenilenemedi."); }
            });
        }

        /// <summary>
        /// Shuts down in a fixed order: stop work producers, wait for indexing writes, save state,
        /// dispose services, flush logs, clean temp files, then release the single-instance
        /// handles.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // `SystemEvents` is static and keeps a reference to this handler until it is removed.
            try { Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
            try
            {
                using var me = System.Diagnostics.Process.GetCurrentProcess();
                AppLog.Audit("=== Odak kapatılıyor. Çalışma süresi: {Uptime} ===",
                    AppLog.Duration(DateTime.Now - me.StartTime));
            }
            catch { }
            // Jobs and the shared token are cancelled before waiting below, so indexing can reach
            // a stopping point within the 20 s.
            try { ServiceProvider?.GetService<IndexingJobService>()?.CancelAll(); } catch { }
            try { _currentIndexingTokenSource?.Cancel(); } catch { }
            try { ServiceProvider?.GetService<AutoUpdateService>()?.Stop(); }
            catch (Exception ex) { Log.Warning(ex, "Çıkışta otomatik güncelleme durdurulamadı."); }

            // Yazma tarafı önce durdurulur; en fazla 20 sn beklenir.
            try
            {
                // Closes the app even if the indexing writer does not stop in time; the timeout is
                // only recorded in the audit log.
                if (ServiceProvider?.GetService<IIndexService>() is LuceneIndexService luceneCleanup
                    && !luceneCleanup.ShutdownAndWait(TimeSpan.FromSeconds(20)))
                    AppLog.Audit("Çıkış: İndeksleme 20 sn içinde durmadı, kapanışa devam ediliyor.");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Çıkışta indeksleme işlemi beklenemedi.");
            }

            try
            {
                // Saved after indexing has stopped, so the stored index list and settings match
                // the final state.
                ServiceProvider?.GetService<IndexSettingsService>()?.SaveIndexes();
                _userSettingsService?.SaveSettings();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Çıkışta kaydetme hatası.");
            }

            // Disposes container-created singletons such as the index service; the
            // instance-registered search logger is handled on the next line.
            try { (ServiceProvider as IDisposable)?.Dispose(); }
            catch (Exception ex) { Log.Warning(ex, "Çıkışta servisler serbest bırakılamadı."); }

            (_searchLoggerInstance as IDisposable)?.Dispose();
            // After this, static `Log` calls write nowhere, so later cleanup failures are silently
            // ignored.
            Log.CloseAndFlush();

            // Arka plan zamanlayıcısını durdur ve kalan geçici ya da önizleme dosyalarını sil.
            try { s_tempCleanupTimer?.Dispose(); } catch { }
            // Runs with shards included. If a timer callback is still running, the guard makes
            // this call return at once.
            CleanupTempFiles();
            try
            {
                // Preview subfolders are removed regardless of age, because no preview can be open
                // once the app exits.
                if (Directory.Exists(PreviewTempFolderPath))
                    foreach (var dir in Directory.GetDirectories(PreviewTempFolderPath))
                    {
                        try { Directory.Delete(dir, recursive: true); } catch { }
                    }
            }
            catch { }

            try { s_showEvent?.Dispose(); } catch { }
            s_showEvent = null;

            // Released here so a `/restart` copy waiting in `OnStartup` can take the mutex.
            if (s_mutex != null && s_mutexOwned)
            {
                try { s_mutex.ReleaseMutex(); }
                catch { }
                finally { s_mutex.Dispose(); s_mutex = null; }
            }

            AppDomain.CurrentDomain.UnhandledException -= OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            base.OnExit(e);
        }

        private static DateTime _uiErrorWindowStart = DateTime.MinValue;

        /// <summary>
        /// Runs on the UI thread for exceptions that escape dispatcher work.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // 10 sn içinde 3'ten fazla hata ya da bellek yetersizliği uygulamayı kapatır;
            // diğer hatalar loglanır ve uygulama devam eder.
            e.Handled = true;

            var now = DateTime.UtcNow;
            // The window starts at the first error after a quiet spell longer than 10 s. Example:
            // errors at 0, 2, 4 and 6 s give counts 1 to 4, so the fourth is fatal; an error at 12
            // s opens a new window with count 1.
            if ((now - _uiErrorWindowStart).TotalSeconds > 10)
            {
                _uiErrorWindowStart = now;
                s_uiErrorCount = 0;
            }
            s_uiErrorCount++;

            // Out-of-memory is always fatal, whatever the count.
            bool fatal = e.Exception is OutOfMemoryException || s_uiErrorCount > 3;
            var logPath = Path.Combine(AppDataFolderPath, "logs", "system.log");

            if (fatal)
            {
                Log.Fatal(e.Exception, "UI thread'inde kurtarılamaz hata veya hata döngüsü. Uygulama kapatılıyor.");
                ThemedMessageBox.Show(
                    Loc.F("App_FatalUiErrorFormat", logPath, e.Exception.Message),
                    Loc.T("App_CriticalErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Current.Shutdown();
            }
            else
            {
                Log.Error(e.Exception, "UI thread'inde yakalanmamış exception (uygulama devam ediyor).");
                // Her hatada modal göstermemek için yalnızca ilk hata kullanıcıya gösterilir.
                if (s_uiErrorCount == 1)
                {
                    ThemedMessageBox.Show(
                        Loc.F("App_UiErrorFormat", logPath, e.Exception.Message),
                        Loc.T("App_UiErrorTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
        }

        // Bir arka thread'den çıkan exception'da uygulama zaten ölür.
        // Yine de burada çağırıp loglarız.
        private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Logs at Fatal whether or not the runtime is terminating.
            Log.Fatal(e.ExceptionObject as Exception,
                "Arka plan thread'inde yakalanmamış exception. IsTerminating: {Term}",
                e.IsTerminating);
            // When the process is ending, flushing makes sure the fatal entry reaches `system.log`
            // first.
            if (e.IsTerminating)
                Log.CloseAndFlush();
        }

        private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            // Marking the exception observed stops the runtime from treating it as unhandled; it
            // is only logged.
            e.SetObserved();
            Log.Error(e.Exception, "Gözlemlenmemiş Task exception.");
        }

        /// <summary>
        /// Failures are swallowed, so a missing folder shows up later when something writes to it.
        /// </summary>
        private static void EnsureDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Açık uygulamada her 30 dk geçici ve önizleme dosyalarını boşaltır.</summary>
        private static void StartTempCleanupTimer()
        {
            // Disposes any earlier timer so a second call does not leave two timers running.
            s_tempCleanupTimer?.Dispose();
            // First run comes 30 minutes after start, then every 30 minutes, always skipping the
            // shards folder.
            s_tempCleanupTimer = new System.Threading.Timer(_ => CleanupTempFiles(false), null, TempCleanupInterval, TempCleanupInterval);
        }

        /// <summary>24 saatten eski geçici dosyaları ve 2 saatten eski önizleme dosyalarını siler.
        /// <paramref name="includeShardWork"/> false ise "shards" klasörü atlanır.
        /// </summary>
        private static void CleanupTempFiles(bool includeShardWork = true)
        {
            // A second caller returns right away without waiting, so that call simply does no
            // cleanup.
            if (Interlocked.Exchange(ref s_tempCleanupRunning, 1) == 1) return;
            try
            {
                CleanupDirectory(TempFolderPath, maxAgeHours: 24,
                    skipDir: includeShardWork ? null : Path.Combine(TempFolderPath, "shards"));
                CleanupDirectory(PreviewTempFolderPath, maxAgeHours: 2);
            }
            finally
            {
                // Cleared in `finally` so an exception cannot leave cleanup blocked for good.
                Volatile.Write(ref s_tempCleanupRunning, 0);
            }
        }

        private static void CleanupDirectory(string dir, double maxAgeHours, string? skipDir = null)
        {
            if (!Directory.Exists(dir)) return;
            // Example: with 24 hours, a file whose newer timestamp is 30 hours old is deleted, and
            // one rewritten an hour ago is kept.
            var cutoff = DateTime.UtcNow.AddHours(-maxAgeHours);
            CleanupDirectoryRecursive(dir, cutoff, true, skipDir);
        }

        private static void CleanupDirectoryRecursive(string dir, DateTime cutoff, bool isRoot, string? skipDir = null)
        {
            // Compared without trailing separators and ignoring case, so `...\shards\` and
            // `...\SHARDS` match; the skipped folder and everything under it are left alone.
            if (skipDir != null && string.Equals(Path.TrimEndingDirectorySeparator(dir),
                    Path.TrimEndingDirectorySeparator(skipDir), StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                foreach (var file in Directory.GetFiles(dir))
                {
                    try
                    {
                        var fi = new FileInfo(file);
                        // Uses the newer of creation and last-write time, so a file copied in
                        // recently with an old write time still counts as new.
                        var t = fi.CreationTimeUtc > fi.LastWriteTimeUtc ? fi.CreationTimeUtc : fi.LastWriteTimeUtc;
                        // Each file is in its own try, so a locked file is skipped without
                        // stopping the rest.
                        if (t < cutoff)
                            fi.Delete();
                    }
                    catch { }
                }

                // Subfolders are cleaned before the emptiness check below, so a folder emptied by
                // this pass can be removed in the same run.
                foreach (var sub in Directory.GetDirectories(dir))
                    CleanupDirectoryRecursive(sub, cutoff, isRoot: false, skipDir);

                // Boş alt dizin yalnızca eskiyse silinir.
                if (!isRoot && Directory.GetCreationTimeUtc(dir) < cutoff &&
                    Directory.GetFileSystemEntries(dir).Length == 0)
                {
                    // The root is never deleted because `isRoot` is true only at the top call.
                    Directory.Delete(dir);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Lifetimes matter here: services and the main window are singletons, while most view
        /// models and dialogs are transient, so each dialog gets a fresh view model.
        /// </summary>
        private void ConfigureServices(IServiceCollection services)
        {
            services.AddLogging(builder =>
            {
                // Sends `ILogger<T>` output to Serilog; `dispose: true` lets the provider's
                // disposal in `OnExit` dispose the logger as well.
                builder.AddSerilog(dispose: true);
            });

            Serilog.Core.Logger logger;
            try
            {
                // A separate log with message-only lines, kept apart from `system.log`.
                var logPath = Path.Combine(AppDataFolderPath, "logs", "arama.log");
                // Trims or clears old data before the sink opens the file.
                PrepareLogFile(logPath);

                logger = new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .WriteTo.File(
                        logPath,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} {Message:lj}{NewLine}",
                        fileSizeLimitBytes: MaxLogFileBytes,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: 3)
                    .CreateLogger();
            }
            catch
            {
                // If the file sink cannot be built, messages go to the debugger output only, so
                // resolving the logger never fails.
                logger = new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .CreateLogger();
            }

            // Registered as a ready-made instance, which the container does not dispose; `OnExit`
            // does.
            services.AddSingleton<Serilog.ILogger>(logger);

            services.AddSingleton<AutoUpdateService>();
            services.AddSingleton<IndexingJobService>();
            services.AddSingleton<UserSettingsService>();
            services.AddSingleton<IIndexService, LuceneIndexService>();
            services.AddSingleton<IndexSettingsService>();
            services.AddSingleton<SearchHistoryService>();
            services.AddSingleton<ThemeService>();
            services.AddSingleton<CsvExportService>();

            services.AddSingleton<OcrService>();
            services.AddSingleton<AsrService>();
            services.AddTransient<AsrViewModel>();
            services.AddSingleton<MainViewModel>();
            services.AddTransient<IndexManagementViewModel>();
            services.AddTransient<SettingsViewModel>();
            services.AddTransient<IndexCreationViewModel>();
            services.AddTransient<OcrViewModel>();

            services.AddSingleton<UpdateService>();

            // A factory is used because the window gets its view model through `DataContext`, not
            // a constructor.
            services.AddSingleton<MainWindow>(provider =>
            {
                var vm = provider.GetRequiredService<MainViewModel>();
                return new MainWindow { DataContext = vm };
            });

            services.AddTransient<IndexManagementWindow>(provider =>
            {
                var vm = provider.GetRequiredService<IndexManagementViewModel>();
                return new IndexManagementWindow { DataContext = vm };
            });

            // Each settings window, and each `ViewSettingsWindow` below, gets its own transient
            // `SettingsViewModel`.
            services.AddTransient<SettingsWindow>(provider =>
            {
                var vm = provider.GetRequiredService<SettingsViewModel>();
                return new SettingsWindow(vm);
            });

            services.AddTransient<IndexCreationWindow>(provider =>
            {
                var vm = provider.GetRequiredService<IndexCreationViewModel>();
                return new IndexCreationWindow { ViewModel = vm };
            });

            services.AddTransient<ViewSettingsWindow>(provider =>
            {
                return new ViewSettingsWindow(provider.GetRequiredService<SettingsViewModel>());
            });

            services.AddTransient<SelectFileTypesWindow>();
            services.AddTransient<HelpWindow>();
            services.AddTransient<AboutWindow>();
        }

        // Eski _*.log parçaları silinir; aktif dosya eşiği aşarsa yalnızca son kısmı tutulur.
        private static void PrepareLogFile(string path)
        {
            try
            {
                // Deletes rolled parts named `<base>_*.log` left by earlier runs, so at most one
                // active file is kept between launches.
                var dir = Path.GetDirectoryName(path)!;
                var baseName = Path.GetFileNameWithoutExtension(path);
                foreach (var file in Directory.GetFiles(dir, baseName + "_*.log"))
                {
                    try { File.Delete(file); }
                    catch { }
                }

                var info = new FileInfo(path);
                // Files up to 5 MiB are left untouched.
                if (!info.Exists || info.Length <= LogTrimThresholdBytes) return;

                var tail = new byte[LogKeepTailBytes];
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Reads only the final 1 MiB; this is safe because the file is known to be
                    // over 5 MiB here.
                    stream.Seek(-LogKeepTailBytes, SeekOrigin.End);
                    stream.ReadExactly(tail); 
                }

                // Drops the first, probably partial, line of the tail. If there is no newline,
                // `IndexOf` gives -1, so the offset is 0 and the whole tail is kept.
                var firstLineEnd = Array.IndexOf(tail, (byte)'\n') + 1;
                // Rewrites the file with just the kept tail; any error leaves it as it was.
                File.WriteAllBytes(path, tail.AsSpan(firstLineEnd).ToArray());
            }
            catch { }
        }

        /// <summary>
        /// `Odak.Audit` events are written at Information even while the switch stays at Error.
        /// </summary>
        private static void InitSystemLogger()
        {
            try
            {
                var logDir = Path.Combine(AppDataFolderPath, "logs");
                EnsureDirectory(logDir);
                var path = Path.Combine(logDir, "system.log");

                // Trimmed before the logger takes the file, so this run starts with at most about
                // 1 MiB of old entries.
                PrepareLogFile(path);
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.ControlledBy(_logLevelSwitch)
                    .MinimumLevel.Override("Odak.Audit", LogEventLevel.Information)
                    .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .WriteTo.File(
                        path,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: MaxLogFileBytes,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: 3)
                    .CreateLogger();
            }
            catch (Exception)
            {
                // Fallback with the same level rules but only the debugger sink, so `Log` calls
                // still work when the file cannot be opened.
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.ControlledBy(_logLevelSwitch)
                    .MinimumLevel.Override("Odak.Audit", LogEventLevel.Information)
                    .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .CreateLogger();
            }
        }

        private static void UpdateLogLevel(UserSettings settings)
        {
            // Only two levels are used: everything when verbose logging is on, otherwise errors
            // and above.
            _logLevelSwitch.MinimumLevel = settings.EnableVerboseLogging
                ? LogEventLevel.Verbose
                : LogEventLevel.Error;
        }
    }
}
