/*
 * Builds the launcher's services from a JSON configuration file at startup, hands them to the main
 * window's view model and shows that window; if any step throws, it shows the message in an error
 * box and exits with code 1. The configuration path comes from the command line, and the log
 * directory depends on the configured channel. The distribution service is created only when the
 * configuration has a Distribution section, and the public content and configuration clients only
 * when it has a PublicApiBaseUrl; otherwise the view model receives null for them. One operation
 * lock instance is shared by the launch coordinator and the distribution service. The display-mode
 * and language services are likewise shared by the coordinator and the view model. Every
 * HttpClient created here is kept in a field so OnExit can dispose it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using BraviVan.Launcher.Application;
using BraviVan.Launcher.Domain;
using BraviVan.Launcher.Infrastructure;

namespace BraviVan.Launcher.Wpf;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Each client stays null when its feature is not configured, which is why OnExit disposes them
    /// with null-conditional calls.
    /// </summary>
    private HttpClient? _httpClient;
    private HttpClient? _publicApiHttpClient;
    private HttpClient? _launcherConfigurationHttpClient;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Bad command-line arguments, configuration load errors and constructor failures all land
        // in the catch below.
        try
        {
            var configuration = JsonLauncherConfigurationLoader.Load(
                ResolveConfigurationPath(e.Args));
            var log = new LocalFileLauncherLog(ResolveLogDirectory(configuration));
            // This single instance is passed to both the launch coordinator and the distribution
            // service, so they use the same lock object.
            var operationLock = new FileInstallationOperationLock();
            var gameProcessProbe = new SystemGameProcessProbe();
            var launcherProcessProbe = new SystemLauncherProcessProbe();
            var displayModeService = new GameDisplayModeService(
                new WindowsRegistryGameDisplayModeStore());
            var languageService = new GameLanguageService(new WindowsRegistryGameLanguageStore());
            var launchCoordinator = new GameLaunchCoordinator(
                new SystemNamedMutexFactory(),
                new SystemGameProcessStarter(),
                operationLock,
                displayModeService,
                languageService,
                log);
            LauncherDistributionService? distributionService = null;
            if (configuration.Distribution is not null)
            {
                _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                distributionService = new LauncherDistributionService(
                    configuration.Distribution,
                    _httpClient,
                    log,
                    operationLock,
                    gameProcessProbe,
                    configuration.Channel);
            }
            PublicLauncherContentClient? publicContentClient = null;
            PublicLauncherConfigurationClient? publicConfigurationClient = null;
            if (configuration.PublicApiBaseUrl is not null)
            {
                // Content requests get their own client with a 5-second timeout, while the
                // configuration client below keeps 30 seconds; separate instances are needed
                // because HttpClient.Timeout applies to the whole client.
                _publicApiHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                publicContentClient = new PublicLauncherContentClient(
                    _publicApiHttpClient,
                    configuration.PublicApiBaseUrl,
                    log);
                _launcherConfigurationHttpClient = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(30)
                };
                publicConfigurationClient = new PublicLauncherConfigurationClient(
                    _launcherConfigurationHttpClient,
                    configuration.PublicApiBaseUrl,
                    log);
            }
            var window = new MainWindow(new MainWindowViewModel(
                configuration,
                launchCoordinator,
                displayModeService,
                languageService,
                log,
                distributionService,
                publicContentClient,
                launcherProcessProbe,
                publicConfigurationClient));
            MainWindow = window;
            // Closing the main window ends the application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                exception.Message,
                "No se pudo iniciar BraviVan Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _httpClient?.Dispose();
        _publicApiHttpClient?.Dispose();
        _launcherConfigurationHttpClient?.Dispose();
        base.OnExit(e);
    }

    private static string ResolveConfigurationPath(string[] args)
    {
        if (args.Length == 2 && string.Equals(args[0], "--config", StringComparison.OrdinalIgnoreCase))
            return args[1];
        if (args.Length != 0)
            throw new ArgumentException("Uso: BraviVan.Launcher.Wpf.exe [--config <archivo>]");
        return Path.Combine(AppContext.BaseDirectory, "launcher.settings.local.json");
    }

    /// <summary>
    /// Only the channel spelled exactly "staging" (ordinal, case-sensitive) gets a directory; any
    /// other channel passes null to the log. Staging logs go under InstallationRoot\Logs, or
    /// without a Distribution section two levels above the base directory: base "C:\X\app\bin\"
    /// resolves to "C:\X\Logs".
    /// </summary>
    private static string? ResolveLogDirectory(LauncherConfiguration configuration)
    {
        if (!string.Equals(configuration.Channel, "staging", StringComparison.Ordinal))
            return null;
        return Path.Combine(
            configuration.Distribution?.InstallationRoot
                ?? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..")),
            "Logs");
    }
}
