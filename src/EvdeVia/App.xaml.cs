/*
 * Starts the launcher and wires up its services. The constructor installs error dialogs, sets the
 * working directory to the executable's folder and records whether --uninstall was passed.
 * OnStartup applies the accent colors, then either uninstalls and exits, or runs the self-update
 * check, initializes world and seasonal access and calls InitializeGameServices. That method sets
 * _needsInstallation and, for an existing installation only, reads the server domain, extracts the
 * updater and builds AppHost. OnStartup then shows the installer window or starts the host and
 * shows the main window. GetService works only once AppHost is built, and OnExit stops and
 * disposes it.
 */
using EvdeVia.Helpers;
using EvdeVia.Services;
using EvdeVia.Services.Interfaces;
using EvdeVia.UI.Services;
using EvdeVia.View;
using EvdeVia.ViewModel;
using Microsoft.Extensions.Hosting;
using System.IO;
using System.Reflection;
using System.Windows;
using Wpf.Ui.Mvvm.Contracts;
using Wpf.Ui.Mvvm.Services;
using Wpf.Ui.Appearance;
using Accent = Wpf.Ui.Appearance.Accent;
using System.Windows.Media;
using System.Linq;
using System.IO.Compression;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Threading;

namespace EvdeVia
{
	/// <summary>
	/// Provides application-wide settings and dependency injection (DI) container configuration.
	/// </summary>
	public partial class App : Application
	{
        /// <summary>
        /// Empty until SetupURLs runs; the news HTTP client configuration reads it to build its
        /// base address.
        /// </summary>
        public static String DomainServer { get; private set; } = string.Empty;
        public static String SupportUrl { get; private set; } = string.Empty;
        public const string SupportLocalizationText = "If the problem persists, please contact Support";
        /// <summary>
        /// Null until InitializeGameServices builds it, and it stays null when installation is
        /// needed, so GetService and OnExit depend on that order.
        /// </summary>
        public static IHost? AppHost { get; private set; }

        /// <summary>
        /// Set by InitializeGameServices when the installation marker is absent; OnStartup then
        /// shows the installer instead of the main window.
        /// </summary>
        private bool _needsInstallation;
        private bool _uninstallRequested;
        private ApplicationViewModel? _applicationViewModel;

        private static bool IsValidInstallLocation()
        {
            return GameProfile.Current.HasInstallationMarker();
        }

        public static void SetupURLs()
        {
            try
            {
                // Line breaks are stripped, so a file whose domain ends in CRLF yields just the
                // domain; any read failure, such as a missing file, falls to the catch.
                DomainServer = File.ReadAllText(Path.Combine(GameProfile.Current.LegacyLauncherDirectory, "PatchServerDomain.txt")).Replace("\n", string.Empty).Replace("\r", string.Empty);
                SupportUrl = DomainServer + "/support";
            }
            catch
            {
                // Fixed fallback domain; in both branches SupportUrl has no scheme, only the
                // domain followed by /support.
                DomainServer = "www.zallavex.net";
                SupportUrl = DomainServer + "/support";
            }
        }

        public App()
        {
            // Marking the exception handled keeps the application running after an error on the UI
            // thread; exceptions thrown after an await in the async void OnStartup also arrive
            // here.
            DispatcherUnhandledException += (s, e) =>
            {
                MessageBox.Show(e.Exception.ToString(), "Launcher Error", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
            };
            // This handler only reports; it cannot stop the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                MessageBox.Show(e.ExceptionObject.ToString(), "Launcher Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
            };

            string? processPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(processPath))
            {
                var processDirectory = Path.GetDirectoryName(processPath);
                if (!string.IsNullOrEmpty(processDirectory))
                {
                    Environment.CurrentDirectory = processDirectory;
                }
            }

            string[] startupArgs = Environment.GetCommandLineArgs();
            // Only the first argument is checked, case-insensitively; --uninstall in any other
            // position is ignored.
            _uninstallRequested = startupArgs.Length > 1 && startupArgs[1].Equals("--uninstall", StringComparison.OrdinalIgnoreCase);
        }

        private void InitializeGameServices()
        {
            GameProfile.Current.RegisterExistingInstallation();
            _needsInstallation = !IsValidInstallLocation();

            // Without an installation nothing below runs: no URLs are set, no updater is extracted
            // and AppHost stays null.
            if (_needsInstallation)
            {
                return;
            }

            GameProfile.Current.InitializeLegacyInstallation();

            if (!GameProfile.Current.UsesChunkUpdates)
            {
                // Only launchers without chunk updates move the working directory to the game
                // folder, replacing the one set in the constructor.
                Environment.CurrentDirectory = GameProfile.Current.GameInstallDirectory;
            }

            if (GameProfile.Current.SupportsLegacyFeatures)
            {
                // The directory must exist first because GetLanguageInfo may write its default
                // language file there.
                Directory.CreateDirectory(GameProfile.Current.LegacyLauncherDirectory);
                LanguageMngr.GetLanguageInfo();
            }

            // Runs before the host is built, so DomainServer is already set when the news client
            // is configured.
            SetupURLs();

            if (!GameProfile.Current.UsesChunkUpdates)
            {
                // Extract launcher_update.exe from embedded resources.
                WriteResourceToFile("launcher_update.exe", Path.Combine(GameProfile.Current.LegacyLauncherDirectory, "launcher_update.exe"));
            }

            // Each view model is a singleton; where it is also registered as IHostedService
            // through a factory, the host starts that same instance rather than a second copy.
            AppHost = Host.CreateDefaultBuilder()
            .ConfigureServices((hostContext, services) =>
            {
                services.AddSingleton<MainWindow>();

                services.AddSingleton<ISnackbarService, SnackbarService>();
                services.AddSingleton<ApplicationViewModel>();
                services.AddSingleton<NewsViewModel>();
                services.AddSingleton<EasyLoginViewModel>();
                // EasyLoginViewModel is always resolvable but is started by the host only when the
                // profile supports easy login.
                if (GameProfile.Current.SupportsEasyLogin)
                {
                    services.AddSingleton<IHostedService>(p => p.GetRequiredService<EasyLoginViewModel>());
                }
                services.AddSingleton<SettingsViewModel>();
                services.AddSingleton<IHostedService>(p => p.GetRequiredService<SettingsViewModel>());
                services.AddSingleton<IDialogService, DialogService>();
                // Seven fixed cultures are offered, and the thread's current culture is passed as
                // the starting one.
                services.AddSingleton<LocalizationService>(p => new LocalizationService(new List<System.Globalization.CultureInfo>
                {
                    new System.Globalization.CultureInfo("en") ,
                    new System.Globalization.CultureInfo("de"),
                    new System.Globalization.CultureInfo("fr"),
                    new System.Globalization.CultureInfo("es"),
                    new System.Globalization.CultureInfo("zh"), // Chinese (generic)
                    new System.Globalization.CultureInfo("ko"), // Korean
                    new System.Globalization.CultureInfo("ja"), // Japanese
                }, Thread.CurrentThread.CurrentCulture));
                services.AddSingleton<INewsService, NewsService>();
                // The base address is set only when a domain is known.
                services.AddHttpClient<INewsService, NewsService>(client =>
                {
                    if (!string.IsNullOrWhiteSpace(DomainServer))
                    {
                        client.BaseAddress = new Uri("https://" + DomainServer);
                    }
                });
            })
                            .Build();
        }

        public bool WriteResourceToFile(string resourceName, string fileName)
        {
            try
            {
                // Manifest resource names join the default namespace, folder and file name, for
                // example EvdeVia.Resources.launcher_update.exe.
                var resourcePath = "EvdeVia.Resources." + resourceName;

                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath);

                if (stream == null)
                    return false;

                if (File.Exists(fileName))
                {
                    using var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                    // Bytes are compared only when the lengths match: a 1000-byte resource against
                    // a 1000-byte file that differs in one byte is read in full and then
                    // rewritten, while a length mismatch goes straight to the overwrite.
                    if (stream.Length == fileStream.Length)
                    {
                        var fileBytes = new byte[fileStream.Length];
                        var resourceBytes = new byte[stream.Length];
                        fileStream.Read(fileBytes, 0, (int)fileStream.Length);
                        stream.Read(resourceBytes, 0, (int)stream.Length);
                        
                        if (fileBytes.SequenceEqual(resourceBytes))
                            return true;

                        // Reading moved the resource stream to its end; without rewinding, CopyTo
                        // would write an empty file.
                        stream.Seek(0, SeekOrigin.Begin);
                    }
                }

                // FileMode.Create truncates an existing file before the copy.
                using var output = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                stream.CopyTo(output);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets registered service.
        /// </summary>
        /// <typeparam name="T">Type of the service to get.</typeparam>
        /// <returns>Instance of the service or <see langword="null" />.</returns>
        public static T? GetService<T>() where T : class
        {
            // Throws NullReferenceException if AppHost has not been built, for example when
            // installation is needed; returns null for an unregistered type.
            return AppHost!.Services.GetService(typeof(T)) as T;
        }

        public static object? GetService(Type type)
        {
            return AppHost!.Services.GetService(type);
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            var resources = Current.Resources;
            var accentColor = Color.FromRgb(139, 92, 246);
            var accentDarker = Color.FromRgb(76, 29, 149);
            var accentBrighter = Color.FromRgb(167, 139, 250);

            // Applies the accent for the dark theme and also stores the color and its darker and
            // brighter variants as resources, so XAML can reference them by key.
            Accent.Apply(accentColor, ThemeType.Dark, false);
            resources["AccentColor"] = accentColor;
            resources["AccentColorDarker"] = accentDarker;
            resources["AccentColorBrighter"] = accentBrighter;

            // Uninstall runs before any update or service setup, and the application exits once it
            // completes.
            if (_uninstallRequested)
            {
                await ViewModel.InstallerViewModel.RunUninstallAsync().ConfigureAwait(true);
                Shutdown();
                return;
            }

            // While no main window exists, explicit shutdown stops a window opened and closed
            // during these steps from ending the application.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // A true result ends this process here.
            if (await WorldLauncherSelfUpdate.TryApplyAsync(e.Args).ConfigureAwait(true))
            {
                Shutdown();
                return;
            }

            var launcherDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            // Both access initializers run concurrently and must both finish before game services
            // are set up.
            await Task.WhenAll(
                LauncherWorldAccess.InitializeAsync(launcherDir),
                LauncherSeasonalAccess.InitializeAsync(launcherDir)).ConfigureAwait(true);
            InitializeGameServices();

            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            await LauncherThemeAssetUpdates.TryUpdateAsync().ConfigureAwait(true);
            // Restored so that closing the last window, whether installer or main window, ends the
            // application.
            ShutdownMode = ShutdownMode.OnLastWindowClose;

            if (_needsInstallation)
            {
                // The installer path never starts AppHost, which is null here.
                new InstallerWindow().Show();
                base.OnStartup(e);
                return;
            }

            // Starting the host also starts the hosted view models before the saved theme is read.
            await AppHost!.StartAsync().ConfigureAwait(true);
            _applicationViewModel = AppHost.Services.GetRequiredService<ApplicationViewModel>();

            var settingsVM = App.GetService<SettingsViewModel>();
            if (settingsVM?.AppSettings != null)
            {
                // Skipped when the settings view model or its settings are null, leaving the
                // accent theme applied above.
                ThemeService.ApplyTheme(settingsVM.AppSettings.ThemeMode);
            }

            var mainWindow = AppHost!.Services.GetRequiredService<MainWindow>();
            // The window binds to the same singleton ApplicationViewModel that OnExit uses to stop
            // monitoring.
            mainWindow.DataContext = _applicationViewModel;
            mainWindow.Show();

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // AppHost is null on the uninstall, self-update and installer paths, so only a built
            // host is stopped and disposed.
            if (AppHost != null)
            {
                _applicationViewModel?.StopWorldAccessMonitoring();
                // Blocks the UI thread until the hosted services have stopped, because OnExit
                // cannot await.
                AppHost.StopAsync().GetAwaiter().GetResult();
                AppHost.Dispose();
            }

            base.OnExit(e);
        }
    }
}
