/*
 * Persists the game's display mode as a DWORD under a fixed current-user registry key, mapping 0
 * to windowed and 1 to fullscreen. Read returns null when the key or the value is absent, and
 * throws InvalidDataException for a wrong value type or an unknown number. Write creates the key
 * if it is missing.
 */
using Microsoft.Win32;
using BraviVan.Launcher.Application;
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Infrastructure;

public sealed class WindowsRegistryGameDisplayModeStore : IGameDisplayModeStore
{
    internal const string KeyPath = @"Software\Webzen\Mu\Config";
    internal const string ValueName = "WindowMode";

    public GameDisplayMode? Read()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
        if (key is null) return null;

        object? value = key.GetValue(
            ValueName,
            defaultValue: null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);

        // GetValueKind is queried only once the value exists, so Parse gets both the stored object
        // and its registry type.
        return value is null
            ? null
            : Parse(value, key.GetValueKind(ValueName));
    }

    public void Write(GameDisplayMode mode)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true)
            ?? throw new UnauthorizedAccessException("No se pudo abrir la configuración local de MU para escritura.");

        key.SetValue(ValueName, ToRegistryValue(mode), RegistryValueKind.DWord);
    }

    internal static GameDisplayMode Parse(object value, RegistryValueKind kind)
    {
        // A DWORD read back arrives boxed as int. A REG_SZ holding "1", or a QWORD, fails here
        // rather than being converted.
        if (kind != RegistryValueKind.DWord || value is not int rawMode)
        {
            throw new InvalidDataException("WindowMode debe ser un valor REG_DWORD.");
        }

        return rawMode switch
        {
            0 => GameDisplayMode.Windowed,
            1 => GameDisplayMode.Fullscreen,
            _ => throw new InvalidDataException("WindowMode contiene un valor no reconocido.")
        };
    }

    /// <summary>
    /// This is the inverse of Parse. An undefined number cast to GameDisplayMode throws instead of
    /// being written.
    /// </summary>
    internal static int ToRegistryValue(GameDisplayMode mode) => mode switch
    {
        GameDisplayMode.Windowed => 0,
        GameDisplayMode.Fullscreen => 1,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Modo de pantalla no reconocido.")
    };
}
