using System;

namespace BraviVan.Launcher.Application;

/// <summary>Creates a named exclusive mutex scoped to the current user session.</summary>
public interface INamedMutexFactory
{
    /// <summary>Never waits and returns null when another live holder already owns the name.</summary>
    IDisposable? TryCreate(string name);
}
