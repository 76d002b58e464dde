/*
 * Drives the launcher's main window. At startup it synchronizes the installation through the
 * distribution service while it also fetches public news and server status and the remote launcher
 * configuration. After the first fetches it starts background loops: content every 2 minutes,
 * configuration every 30 seconds, and the play gate every second. JUGAR is allowed only while the
 * access schedule built from the remote configuration is open and nothing is busy. Launching
 * retries a failed synchronization, starts the game through the coordinator and waits for it to
 * exit. One shared cancellation source, cancelled in Dispose, stops the loops, fetches and the
 * running launch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using BraviVan.Launcher.Application;
using BraviVan.Launcher.Domain;
using BraviVan.Launcher.Infrastructure;

namespace BraviVan.Launcher.Wpf;

public sealed class MainWindowViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly LauncherConfiguration _configuration;
    private readonly GameLaunchCoordinator _coordinator;
    private readonly ILauncherLog _log;
    private readonly LauncherDistributionService? _distribution;
    private readonly PublicLauncherContentClient? _publicContent;
    private readonly PublicLauncherConfigurationClient? _publicLauncherConfiguration;
    private readonly ILauncherProcessProbe _launcherProcessProbe;
    /// <summary>
    /// Every fetch, loop and launch uses this token. Dispose cancels it, which ends the periodic
    /// loops, and their filtered catches then swallow the cancellation.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private string _statusMessage = "Cliente preparado.";
    private string _progressDetail = "Sin operaciones pendientes.";
    private bool _isBusy;
    private double _progressValue;
    private bool _isProgressIndeterminate;
    private Brush _serverStatusBrush = Brushes.Gray;
    private string _serverStatus;
    private string _serverDetail = "Consultando la señal pública…";
    private string _onlinePlayers = "—";
    private string _contentFreshness = "Conectando";
    /// <summary>
    /// This semaphore holds one slot and is taken with WaitAsync(0), so a refresh that arrives
    /// while another is running is dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _publicContentRefresh = new(1, 1);
    /// <summary>
    /// A focus event within 5 seconds of the last accepted focus refresh does nothing.
    /// </summary>
    private readonly FocusRefreshThrottle _focusRefreshThrottle = new(TimeSpan.FromSeconds(5));
    private readonly SemaphoreSlim _launcherConfigurationRefresh = new(1, 1);
    private bool _distributionReady;
    private string _playGateMessage = "Consultando la apertura oficial…";
    private LauncherAccessSchedule? _accessSchedule;
    /// <summary>
    /// This is the Stopwatch timestamp taken when the schedule arrived. The schedule is asked about
    /// the monotonic time elapsed since then, not about the wall clock.
    /// </summary>
    private long _accessScheduleTimestamp;
    /// <summary>
    /// Holds the "revision|url" key of the remote background on screen. It is null while the
    /// embedded fallback is shown, so the next configuration downloads the image again.
    /// </summary>
    private string? _loadedBackgroundRevision;
    private ImageSource _launcherBackground = CreateFallbackBackground();
    /// <summary>
    /// This starts false, so JUGAR stays disabled until a fetched configuration opens the gate.
    /// </summary>
    private bool _isPlayAllowed;

    public MainWindowViewModel(
        LauncherConfiguration configuration,
        GameLaunchCoordinator coordinator,
        GameDisplayModeService displayModeService,
        GameLanguageService languageService,
        ILauncherLog log,
        LauncherDistributionService? distribution = null,
        PublicLauncherContentClient? publicContent = null,
        ILauncherProcessProbe? launcherProcessProbe = null,
        PublicLauncherConfigurationClient? publicLauncherConfiguration = null)
    {
        _configuration = configuration;
        _coordinator = coordinator;
        _log = log;
        _distribution = distribution;
        _publicContent = publicContent;
        _publicLauncherConfiguration = publicLauncherConfiguration;
        _launcherProcessProbe = launcherProcessProbe ?? new SystemLauncherProcessProbe();
        DisplaySettings = new DisplaySettingsViewModel(displayModeService, languageService, log);
        // News starts as one item from the local configuration. It is replaced only when remote
        // content returns at least one item.
        NewsItems = new ObservableCollection<LauncherNewsItemViewModel>
        {
            new(configuration.NewsTitle, configuration.NewsBody, "BRAVIVAN")
        };
        _serverStatus = configuration.ServerStatus;
        // CanExecute reads IsBusy and IsPlayAllowed. Both setters call RaiseCanExecuteChanged so
        // the button is re-evaluated when either changes.
        PlayCommand = new AsyncCommand(LaunchGameAsync, () => !IsBusy && IsPlayAllowed);
    }

    public string Channel => _configuration.Channel;
    public string Release => _configuration.Release;
    public ObservableCollection<LauncherNewsItemViewModel> NewsItems { get; }
    public DisplaySettingsViewModel DisplaySettings { get; }
    public string ServerStatus
    {
        get => _serverStatus;
        private set => SetField(ref _serverStatus, value);
    }

    public Brush ServerStatusBrush
    {
        get => _serverStatusBrush;
        private set => SetField(ref _serverStatusBrush, value);
    }

    public string ServerDetail
    {
        get => _serverDetail;
        private set => SetField(ref _serverDetail, value);
    }

    public string OnlinePlayers
    {
        get => _onlinePlayers;
        private set => SetField(ref _onlinePlayers, value);
    }

    public string ContentFreshness
    {
        get => _contentFreshness;
        private set => SetField(ref _contentFreshness, value);
    }

    public bool IsPlayAllowed
    {
        get => _isPlayAllowed;
        private set
        {
            // The one-second gate loop assigns this value on every tick. Returning early when it
            // is unchanged keeps the visibility notification and the command re-query to real
            // changes.
            if (!SetField(ref _isPlayAllowed, value))
                return;
            OnPropertyChanged(nameof(PlayGateVisibility));
            ((AsyncCommand)PlayCommand).RaiseCanExecuteChanged();
        }
    }

    public string PlayGateMessage
    {
        get => _playGateMessage;
        private set => SetField(ref _playGateMessage, value);
    }

    public Visibility PlayGateVisibility =>
        IsPlayAllowed ? Visibility.Collapsed : Visibility.Visible;

    public ImageSource LauncherBackground
    {
        get => _launcherBackground;
        private set => SetField(ref _launcherBackground, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? GameStarted;
    public event EventHandler? GameEnded;
    public ICommand PlayCommand { get; }

    public async Task InitializeAsync()
    {
        // The content fetch starts first and is not awaited yet, so it runs alongside the startup
        // synchronization. Awaiting it afterwards lets its exceptions reach the caller.
        var contentTask = InitializePublicContentAsync();
        await SynchronizeOnStartupAsync();
        await contentTask;
    }

    private async Task InitializePublicContentAsync()
    {
        var contentTask = _publicContent is null
            ? Task.CompletedTask
            : RefreshPublicContentAsync();
        // Configuration is refreshed even without a content client, because it alone decides the
        // play gate.
        var configurationTask = RefreshLauncherConfigurationAsync();
        await Task.WhenAll(contentTask, configurationTask);
        // The loops start only after both first fetches finish, and their tasks are discarded.
        // PeriodicTimer waits a full period before its first tick, so they do not repeat the
        // initial fetch at once.
        if (_publicContent is not null)
            _ = RefreshPublicContentLoopAsync();
        _ = RefreshLauncherConfigurationLoopAsync();
        _ = RefreshPlayGateLoopAsync();
    }

    private async Task SynchronizeOnStartupAsync()
    {
        if (_distribution is null)
        {
            // With no distribution service the installation counts as ready, and LaunchGameAsync
            // skips the retry.
            _distributionReady = true;
            return;
        }

        IsBusy = true;
        StatusMessage = "Buscando actualizaciones…";
        ResetProgress("Consultando y autenticando el manifiesto del canal.");
        try
        {
            // The result is false when a launcher self-update was started and shutdown was
            // requested. In that case the messages set inside SynchronizeDistributionAsync stay on
            // screen.
            _distributionReady = await SynchronizeDistributionAsync();
            if (_distributionReady)
            {
                StatusMessage = "Cliente y launcher al dia.";
                ProgressDetail = "La instalación coincide con la release activa.";
                ProgressValue = 100;
                IsProgressIndeterminate = false;
            }
        }
        catch (DistributionException error)
        {
            // Only DistributionException is handled here. Leaving _distributionReady false makes
            // the next JUGAR press retry the synchronization.
            _distributionReady = false;
            StatusMessage = "No pudimos actualizar al abrir. JUGAR volverá a intentarlo: " + error.Message;
            ProgressDetail = "La instalación anterior permanece disponible.";
            IsProgressIndeterminate = false;
            _log.Error("startup_distribution_failed", error.Message, error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshPublicContentLoopAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(2));
        try
        {
            // WaitForNextTickAsync throws when _lifetime is cancelled, and the filtered catch ends
            // the loop quietly only in that case. Any other exception from a refresh ends the
            // loop.
            while (await timer.WaitForNextTickAsync(_lifetime.Token))
                await RefreshPublicContentAsync();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
    }

    public async Task RefreshPublicContentAsync()
    {
        if (_publicContent is null)
            return;
        // A zero timeout returns false at once if a timer refresh and a focus refresh overlap, so
        // the second one is skipped.
        if (!await _publicContentRefresh.WaitAsync(0, _lifetime.Token))
            return;
        try
        {
            var content = await _publicContent.GetAsync(_lifetime.Token);
            if (content.News.Count > 0)
            {
                NewsItems.Clear();
                // At most three items are shown. The tag is the category and the publication date,
                // uppercased; the month name is formatted with the current culture.
                foreach (var item in content.News.Take(3))
                    NewsItems.Add(new LauncherNewsItemViewModel(
                        item.Title,
                        item.Summary,
                        $"{item.Category} · {item.PublishedAt:dd MMM yyyy}".ToUpperInvariant(),
                        item.ImageUrl,
                        item.Url));
            }

            ContentFreshness = content.Freshness switch
            {
                PublicContentFreshness.Current => "Datos actuales",
                PublicContentFreshness.Cached => "Últimos datos guardados · " + RelativeTime(content.RetrievedAt),
                _ => "Sin datos disponibles"
            };

            // Without a server block the status turns gray. The early return keeps the
            // ContentFreshness text set above.
            if (content.Server is null)
            {
                ApplyServerPresentation(ServerPresentation.Unknown);
                ServerDetail = "No pudimos consultar el estado. Si tu cliente está íntegro y compatible, todavía podés jugar.";
                OnlinePlayers = "—";
                return;
            }

            var presentation = GetServerPresentation(content.Server, content.Freshness);
            ApplyServerPresentation(presentation);
            var isOnline = presentation == ServerPresentation.Online;
            // A missing player count shows "—" instead of a number.
            OnlinePlayers = content.Server.OnlinePlayers?.ToString(CultureInfo.InvariantCulture) ?? "—";
            var serverFreshness = content.Server.ObservedAt is null
                ? ContentFreshness
                : "Observado " + RelativeTime(content.Server.ObservedAt.Value);
            // A server message takes priority. Otherwise an online server shows a fixed text, and
            // any other state shows the observed relative time, or the content freshness when no
            // observation time exists.
            ServerDetail = content.Server.Message ??
                (isOnline ? "Servidor operativo" : serverFreshness);
            // The server's own freshness string overrides the content-level label set above.
            if (content.Server.Freshness == "stale")
                ContentFreshness = "Datos guardados · " + serverFreshness;
            if (content.Server.Freshness == "unavailable")
                ContentFreshness = "Lectura del juego no disponible";
        }
        finally
        {
            // The release runs in finally, so a failed fetch does not block later refreshes.
            _publicContentRefresh.Release();
        }
    }

    public Task RefreshPublicContentOnFocusAsync()
    {
        // The throttle is checked before either refresh. A throttled focus event returns an
        // already completed task.
        if (!_focusRefreshThrottle.TryAcquire(DateTimeOffset.UtcNow))
            return Task.CompletedTask;
        return Task.WhenAll(RefreshPublicContentAsync(), RefreshLauncherConfigurationAsync());
    }

    private async Task RefreshLauncherConfigurationLoopAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        try
        {
            while (await timer.WaitForNextTickAsync(_lifetime.Token))
                await RefreshLauncherConfigurationAsync();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
    }

    private async Task RefreshPlayGateLoopAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            // The gate is recomputed every second, so the countdown advances and play opens at the
            // scheduled moment without a new fetch.
            while (await timer.WaitForNextTickAsync(_lifetime.Token))
                UpdatePlayGatePresentation();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
    }

    public async Task RefreshLauncherConfigurationAsync()
    {
        // Without a configuration client every call keeps play disabled. This check comes before
        // the semaphore.
        if (_publicLauncherConfiguration is null)
        {
            IsPlayAllowed = false;
            PlayGateMessage = "No pudimos verificar la apertura oficial. JUGAR permanece deshabilitado.";
            return;
        }
        if (!await _launcherConfigurationRefresh.WaitAsync(0, _lifetime.Token))
            return;
        try
        {
            var result = await _publicLauncherConfiguration.GetAsync(_lifetime.Token);
            if (result.Configuration is null)
            {
                // After a failed fetch, a pending countdown message is kept. If play was allowed,
                // or there is no schedule yet, play is locked, and a kept open schedule is dropped
                // so the gate loop stays closed until the next answer with a configuration.
                if (_accessSchedule is null || IsPlayAllowed)
                {
                    _accessSchedule = null;
                    IsPlayAllowed = false;
                    PlayGateMessage = "No pudimos verificar la apertura oficial. JUGAR permanece deshabilitado.";
                }
                return;
            }
            // A new schedule replaces the old one and restarts the elapsed clock from this fetch.
            // The gate is updated now instead of on the next loop tick.
            _accessSchedule = new LauncherAccessSchedule(result.Configuration);
            _accessScheduleTimestamp = Stopwatch.GetTimestamp();
            UpdatePlayGatePresentation();
            // The download is awaited while the semaphore is still held, so configuration
            // refreshes are skipped until the background finishes or fails.
            await ApplyRemoteBackgroundAsync(result.Configuration);
        }
        finally
        {
            _launcherConfigurationRefresh.Release();
        }
    }

    private async Task ApplyRemoteBackgroundAsync(LauncherOpeningConfiguration configuration)
    {
        // A configuration without a background reverts to the embedded art and clears the key, so
        // a later background is downloaded.
        if (configuration.Background is null)
        {
            LauncherBackground = CreateFallbackBackground();
            _loadedBackgroundRevision = null;
            return;
        }
        // The key joins the round-trip ("O") formatted revision and the URL. A change to either
        // triggers a download, and an identical key skips the download on every 30-second refresh.
        var revision = $"{configuration.Revision:O}|{configuration.Background.Url}";
        if (_loadedBackgroundRevision == revision)
            return;
        try
        {
            // The field is non-null here because the only caller returns early when it is null.
            var bytes = await _publicLauncherConfiguration!.DownloadBackgroundAsync(
                configuration.Background, _lifetime.Token);
            LauncherBackground = LauncherBackgroundImageLoader.Decode(bytes, configuration.Background);
            _loadedBackgroundRevision = revision;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception error)
        {
            LauncherBackground = CreateFallbackBackground();
            _loadedBackgroundRevision = null;
            _log.Error(
                "launcher_background_failed",
                "El background remoto no fue válido; se conservó el arte embebido.",
                error);
        }
    }

    private void UpdatePlayGatePresentation()
    {
        // Without a schedule (none fetched yet, or dropped after a failed fetch) play stays
        // locked, and the last gate message is kept.
        if (_accessSchedule is null)
        {
            IsPlayAllowed = false;
            return;
        }
        var elapsed = Stopwatch.GetElapsedTime(_accessScheduleTimestamp);
        var isOpen = _accessSchedule.IsOpen(elapsed);
        IsPlayAllowed = isOpen;
        if (isOpen)
        {
            PlayGateMessage = "La Open Beta está habilitada.";
            return;
        }

        var configuration = _accessSchedule.Configuration;
        // The opening time is always shown in the Windows "Argentina Standard Time" zone with
        // es-AR formatting, whatever the user's own zone is.
        var zone = TimeZoneInfo.FindSystemTimeZoneById("Argentina Standard Time");
        var localOpen = TimeZoneInfo.ConvertTime(configuration.PlayOpensAt, zone);
        var remaining = _accessSchedule.Remaining(elapsed);
        string countdown;
        // Countdown format: 1 day 2 h 5 min 30 s gives "1 d 02 h 05 min". 3 h 7 min gives "3 h 07
        // min". 42.2 min rounds up to "43 min". A negative remainder is clamped to "0 min".
        if (remaining.TotalDays >= 1)
        {
            countdown = $"{(int)remaining.TotalDays} d {remaining.Hours:00} h {remaining.Minutes:00} min";
        }
        else if (remaining.TotalHours >= 1)
        {
            countdown = $"{(int)remaining.TotalHours} h {remaining.Minutes:00} min";
        }
        else
        {
            countdown = $"{Math.Max(0, (int)Math.Ceiling(remaining.TotalMinutes))} min";
        }
        PlayGateMessage =
            $"{configuration.PreOpenMessage} Se habilita " +
            $"{localOpen.ToString("dddd d 'de' MMMM 'a las' HH:mm", CultureInfo.GetCultureInfo("es-AR"))} " +
            $"({countdown}).";
    }

    private static BitmapImage CreateFallbackBackground()
    {
        return new BitmapImage(new Uri(
            "pack://application:,,,/BraviVan.Launcher.Wpf;component/Assets/launcher-hero-branded.png",
            UriKind.Absolute));
    }

    internal static ServerPresentation GetServerPresentation(
        LauncherServerContent server,
        PublicContentFreshness contentFreshness)
    {
        // Cached content always counts as intermittent, whatever state it reports. "online" counts
        // as online only when the game engine is available. "degraded" counts as unknown only when
        // freshness is "unavailable" and there is no player count. Every other combination is
        // intermittent.
        if (contentFreshness == PublicContentFreshness.Cached)
            return ServerPresentation.Intermittent;
        return server.State switch
        {
            "online" when server.GameEngineAvailable => ServerPresentation.Online,
            "offline" => ServerPresentation.Down,
            "degraded" when server.Freshness == "unavailable" &&
                server.OnlinePlayers is null => ServerPresentation.Unknown,
            _ => ServerPresentation.Intermittent
        };
    }

    private void ApplyServerPresentation(ServerPresentation presentation)
    {
        (var status, var brush) = presentation switch
        {
            ServerPresentation.Online => ("SERVIDOR ONLINE", Brushes.LimeGreen),
            ServerPresentation.Intermittent => ("SERVIDOR INTERMITENTE", Brushes.Gold),
            ServerPresentation.Down => ("SERVIDOR OFFLINE", Brushes.Red),
            _ => ("ESTADO NO DISPONIBLE", Brushes.Gray)
        };
        ServerStatus = status;
        ServerStatusBrush = brush;
    }

    private static string RelativeTime(DateTimeOffset value)
    {
        // Values are truncated, so 90 minutes gives "hace 1 h". A future time gives a negative
        // elapsed value and falls into the first case.
        var elapsed = DateTimeOffset.UtcNow - value;
        if (elapsed < TimeSpan.FromMinutes(1)) return "hace menos de un minuto";
        if (elapsed < TimeSpan.FromHours(1)) return $"hace {(int)elapsed.TotalMinutes} min";
        if (elapsed < TimeSpan.FromDays(1)) return $"hace {(int)elapsed.TotalHours} h";
        return $"hace {(int)elapsed.TotalDays} d";
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // As with IsPlayAllowed, only a real change notifies the progress visibility and
            // re-queries the play command.
            if (!SetField(ref _isBusy, value))
                return;
            OnPropertyChanged(nameof(ProgressVisibility));
            ((AsyncCommand)PlayCommand).RaiseCanExecuteChanged();
        }
    }

    public Visibility ProgressVisibility =>
        IsBusy ? Visibility.Visible : Visibility.Collapsed;

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public string ProgressDetail
    {
        get => _progressDetail;
        private set => SetField(ref _progressDetail, value);
    }

    public double ProgressValue
    {
        get => _progressValue;
        private set => SetField(ref _progressValue, value);
    }

    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        private set => SetField(ref _isProgressIndeterminate, value);
    }

    private async Task LaunchGameAsync()
    {
        // The command's CanExecute can be stale by the time this runs. Re-checking here refreshes
        // the gate message and does not launch.
        if (!IsPlayAllowed)
        {
            UpdatePlayGatePresentation();
            return;
        }
        IsBusy = true;
        StatusMessage = "Iniciando cliente y verificando su ventana principal…";
        ResetProgress("Preparando el inicio seguro del juego.");
        RunningGameSession? session = null;
        try
        {
            // This retries a synchronization that failed at startup. A false result means a
            // launcher update is underway and the app is shutting down, so the launch is
            // abandoned; finally still clears IsBusy.
            if (_distribution is not null && !_distributionReady)
            {
                StatusMessage = "Reintentando actualización…";
                ResetProgress("Volviendo a consultar la release activa.");
                if (!await SynchronizeDistributionAsync())
                    return;
                _distributionReady = true;
            }

            StatusMessage = "Release íntegra. Iniciando cliente…";
            // session is set as soon as LaunchAsync returns, before GameStarted is raised. Any run
            // that raised GameStarted therefore also raises GameEnded in finally, even if waiting
            // for the exit fails.
            session = await _coordinator.LaunchAsync(_configuration, _lifetime.Token);
            StatusMessage = "Cliente iniciado. Esperando que termine el juego.";
            GameStarted?.Invoke(this, EventArgs.Empty);
            await session.WaitForExitAsync(_lifetime.Token);
            StatusMessage = "El juego terminó. Listo para volver a jugar.";
            _log.Information("client_process_exited", "El proceso del cliente terminó.");
        }
        catch (GameLaunchException error) when (error.Kind != LaunchFailureKind.Cancelled)
        {
            StatusMessage = error.Message;
            _log.Error("client_launch_failed", error.Message, error);
            MessageBox.Show(
                error.Message,
                "No se pudo iniciar el juego",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch (DistributionException error)
        {
            StatusMessage = error.Message;
            _log.Error("distribution_failed", error.Message, error);
            MessageBox.Show(
                error.Message,
                "No se pudo verificar la instalación",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            if (session is not null)
            {
                await session.DisposeAsync();
                GameEnded?.Invoke(this, EventArgs.Empty);
            }
            IsBusy = false;
        }
    }

    /// <summary>
    /// The bar resets to 0 and becomes indeterminate until real progress arrives.
    /// </summary>
    private void ResetProgress(string detail)
    {
        ProgressValue = 0;
        ProgressDetail = detail;
        IsProgressIndeterminate = true;
    }

    private async Task<bool> SynchronizeDistributionAsync()
    {
        if (_distribution is null) return true;
        // Progress<T> posts its callbacks to the synchronization context captured here. Math.Max
        // keeps the bar from moving backwards: a report of 40 followed by one of 35 stays at 40,
        // until ResetProgress sets it to 0 again.
        var progress = new Progress<DistributionProgress>(update =>
        {
            var presentation = DistributionProgressPresenter.Create(update);
            StatusMessage = presentation.Status;
            ProgressDetail = presentation.Detail;
            ProgressValue = Math.Max(ProgressValue, presentation.Percent);
            IsProgressIndeterminate = presentation.IsIndeterminate;
        });
        var result = await _distribution.SynchronizeAsync(progress, _lifetime.Token);
        if (result.LauncherUpdate is not null)
        {
            // The update is refused while another launcher process runs from the same base
            // directory; the current process id is excluded from that check.
            if (_launcherProcessProbe.IsAnyOtherRunningUnder(
                AppContext.BaseDirectory,
                Environment.ProcessId))
                throw new DistributionException(
                    "Hay otra ventana del launcher abierta. Cerrala y volvé a intentar la actualización.");
            StartMaintenance(result.LauncherUpdate);
            StatusMessage = "Instalando actualización del launcher…";
            ProgressDetail = "El launcher se reiniciará automáticamente.";
            ProgressValue = 100;
            IsProgressIndeterminate = false;
            // After the helper starts, the app shuts down and false is returned, so callers
            // neither mark the installation ready nor launch the game.
            System.Windows.Application.Current.Shutdown();
            return false;
        }
        StatusMessage = "Release " + result.ReleaseId + " íntegra.";
        ProgressDetail = "No quedan archivos pendientes.";
        ProgressValue = 100;
        IsProgressIndeterminate = false;
        return true;
    }

    public void Dispose()
    {
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    [SuppressMessage(
        "Interoperability",
        "CA1416:Validate platform compatibility",
        Justification = "The launcher UI targets Windows-only, and the helper is staged next to the Windows executable.")]
    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "The started process is intentionally independent and is not part of launcher lifetime.")]
    private static void StartMaintenance(LauncherUpdatePlan plan)
    {
        // The helper receives "--activate", this process's id, the staged directory and the
        // installation root. It is neither awaited nor disposed, so it keeps running after the
        // launcher exits.
        var helper = MaintenanceHelperStager.Stage(
            AppContext.BaseDirectory, plan.InstallationRoot);
        var startInfo = new ProcessStartInfo
        {
            FileName = helper,
            WorkingDirectory = Path.GetDirectoryName(helper),
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add("--activate");
        startInfo.ArgumentList.Add(
            Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add(plan.StagedDirectory);
        startInfo.ArgumentList.Add(plan.InstallationRoot);

        // A null process turns into a DistributionException before Shutdown is reached, so the
        // launcher stays open and reports the failure.
        if (Process.Start(startInfo) is null)
            throw new DistributionException(
                "No se pudo iniciar el helper de mantenimiento.");
    }

    /// <summary>
    /// Compares with the default equality comparer and returns whether the value changed. The
    /// property name comes from the calling property through CallerMemberName.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
