/*
 * Writes launcher log entries as one JSON object per line, appended to a daily-named file.
 * Information, Debug and Error all funnel into Write, which serializes the entry and appends it
 * under a per-instance lock.
 */
using System.Text.Json;
using BraviVan.Launcher.Application;

namespace BraviVan.Launcher.Infrastructure;

public sealed class LocalFileLauncherLog : ILauncherLog
{
    private readonly string _path;
    private readonly object _sync = new();

    public LocalFileLauncherLog(string? baseDirectory = null)
    {
        var directory = baseDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BraviVan",
            "Launcher",
            "logs");
        Directory.CreateDirectory(directory);
        // The date is taken once at construction, so an instance keeps writing to the same file
        // for its whole lifetime.
        _path = Path.Combine(directory, $"launcher-{DateTimeOffset.UtcNow:yyyyMMdd}.jsonl");
    }

    public void Information(string eventName, string message) =>
        Write("information", eventName, message, null);

    public void Debug(string eventName, string message,
        IReadOnlyDictionary<string, string?>? additionalProperties = null) =>
        Write("debug", eventName, message, null, additionalProperties);

    /// <summary>
    /// Only the exception's type name is recorded, not its message or stack trace.
    /// </summary>
    public void Error(string eventName, string message, Exception? exception = null) =>
        Write("error", eventName, message, exception?.GetType().Name);

    private void Write(string level, string eventName, string message, string? exceptionType,
        IReadOnlyDictionary<string, string?>? additionalProperties = null)
    {
        // ExceptionType and Properties are included even when null.
        var line = JsonSerializer.Serialize(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Level = level,
            Event = eventName,
            Message = message,
            ExceptionType = exceptionType,
            Properties = additionalProperties
        });
        // Serializes appends within this instance, so lines from concurrent callers do not
        // interleave.
        lock (_sync)
        {
            File.AppendAllText(_path, line + Environment.NewLine);
        }
    }
}
