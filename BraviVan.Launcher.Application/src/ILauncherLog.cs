using System;

namespace BraviVan.Launcher.Application;

/// <summary>Bounded diagnostics without secret or identity material.</summary>
public interface ILauncherLog
{
    /// <summary>Records an informational event.</summary>
    void Information(string eventName, string message);

    /// <summary>Records a diagnostic event with optional extra properties.</summary>
    void Debug(string eventName, string message, IReadOnlyDictionary<string, string?>? additionalProperties = null);

    /// <summary>Records a failure with an optional safe exception type/message summary.</summary>
    void Error(string eventName, string message, Exception? exception = null);
}
