/*
 * Backs a settings panel for the game's display mode and language. Open loads the current values
 * from the two services, Save writes both and closes the panel, and Cancel closes it without
 * writing. PropertyChanged notifications keep bindings current. IsWindowed and IsFullscreen are
 * radio-style views over a private SelectedMode. A failed read falls back to Windowed or Spanish
 * and shows a hint. A failed save keeps the panel open with an error, so the user can retry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using BraviVan.Launcher.Application;
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Wpf;

public sealed class DisplaySettingsViewModel : INotifyPropertyChanged
{
    private readonly GameDisplayModeService _displayModeService;
    private readonly GameLanguageService _languageService;
    private readonly ILauncherLog _log;
    private bool _isOpen;
    /// <summary>
    /// These initial values match the fallbacks Open uses when a read fails.
    /// </summary>
    private GameDisplayMode _selectedMode = GameDisplayMode.Windowed;
    private GameLanguage _selectedLanguage = GameLanguage.Spanish;
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Fixed list of four choices, each pairing a GameLanguage value with the label shown to the
    /// user.
    /// </summary>
    public IReadOnlyList<GameLanguageOption> LanguageOptions { get; } =
    [
        new(GameLanguage.Spanish, "Español"),
        new(GameLanguage.English, "Inglés"),
        new(GameLanguage.Portuguese, "Portugués"),
        new(GameLanguage.Catalan, "Català")
    ];

    public DisplaySettingsViewModel(
        GameDisplayModeService displayModeService,
        GameLanguageService languageService,
        ILauncherLog log)
    {
        _displayModeService = displayModeService;
        _languageService = languageService;
        _log = log;
        SaveCommand = new RelayCommand(Save);
        CancelCommand = new RelayCommand(Cancel);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    public bool IsOpen
    {
        get => _isOpen;
        // The setter is private, so only Open, Cancel and Save can show or hide the panel.
        private set => SetField(ref _isOpen, value);
    }

    public bool IsWindowed
    {
        get => SelectedMode == GameDisplayMode.Windowed;
        // A false value is ignored, because a mode is only ever chosen by setting one of the two
        // flags to true. Setting IsFullscreen to true changes SelectedMode, which then raises
        // change notifications for both flags.
        set
        {
            if (value)
                SelectedMode = GameDisplayMode.Windowed;
        }
    }

    public bool IsFullscreen
    {
        get => SelectedMode == GameDisplayMode.Fullscreen;
        set
        {
            if (value)
                SelectedMode = GameDisplayMode.Fullscreen;
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            // HasError derives from ErrorMessage, so its notification is raised only when the
            // message actually changes.
            if (SetField(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public GameLanguage SelectedLanguage
    {
        get => _selectedLanguage;
        set => SetField(ref _selectedLanguage, value);
    }

    /// <summary>
    /// The two reads are attempted independently, so a failure reading the display mode does not
    /// stop the language from loading. Either failure, or both, produces the same single message.
    /// </summary>
    public void Open()
    {
        // Clears any message left over from an earlier save attempt.
        ErrorMessage = string.Empty;
        var hadReadFailure = false;

        try
        {
            SelectedMode = _displayModeService.GetEffectiveMode();
            _log.Information(
                "display_mode_read",
                $"Modo de pantalla local leído ({SelectedMode}).");
        }
        catch (Exception exception)
        {
            SelectedMode = GameDisplayMode.Windowed;
            hadReadFailure = true;
            _log.Error(
                "display_mode_read_failed",
                "No se pudo leer el modo de pantalla local.",
                exception);
        }

        try
        {
            SelectedLanguage = _languageService.GetEffectiveLanguage();
            _log.Information("game_language_read", $"Idioma local leído ({SelectedLanguage}).");
        }
        catch (Exception exception)
        {
            SelectedLanguage = GameLanguage.Spanish;
            hadReadFailure = true;
            _log.Error("game_language_read_failed", "No se pudo leer el idioma local.", exception);
        }

        if (hadReadFailure)
        {
            ErrorMessage =
                "No pudimos leer la configuración actual. " +
                "Podés elegir las opciones y volver a guardarlas.";
        }
        // Set last so the panel appears with its values and any message already in place.
        IsOpen = true;
    }

    /// <summary>
    /// Nothing is written to the services here; the in-memory selections remain, but the next Open
    /// reloads them.
    /// </summary>
    public void Cancel()
    {
        ErrorMessage = string.Empty;
        IsOpen = false;
    }

    /// <summary>
    /// The language is saved before the display mode. If the language save throws, the display mode
    /// is not attempted. If only the display-mode save throws, the language stays written while the
    /// error is shown.
    /// </summary>
    private void Save()
    {
        try
        {
            _languageService.Save(SelectedLanguage);
            _displayModeService.Save(SelectedMode);
            _log.Information(
                "display_mode_saved",
                $"Modo de pantalla local guardado ({SelectedMode}).");
            _log.Information("game_language_saved", $"Idioma local guardado ({SelectedLanguage}).");
            ErrorMessage = string.Empty;
            IsOpen = false;
        }
        catch (Exception exception)
        {
            ErrorMessage =
                "No pudimos guardar la configuración. " +
                "Verificá los permisos de tu usuario y volvé a intentar.";
            _log.Error(
                "local_settings_save_failed",
                "No se pudo guardar la configuración local.",
                exception);
        }
    }

    /// <summary>
    /// Raises the IsWindowed and IsFullscreen notifications only when the mode really changes, so
    /// bound radio buttons update together.
    /// </summary>
    private GameDisplayMode SelectedMode
    {
        get => _selectedMode;
        set
        {
            if (!SetField(ref _selectedMode, value)) return;
            OnPropertyChanged(nameof(IsWindowed));
            OnPropertyChanged(nameof(IsFullscreen));
        }
    }

    /// <summary>
    /// Returns whether the field changed; equal values leave it untouched and raise nothing. The
    /// caller's property name is filled in automatically.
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

public sealed record GameLanguageOption(GameLanguage Value, string Label);
