/*
 * Drives the maintenance program's --activate command, which takes the id of a process, a staged
 * launcher folder and the installation root. Each test starts with Launcher/current holding
 * old.txt. A good activation moves that tree to previous, puts the staged tree in current and
 * starts the launcher executable there, while bad arguments must leave current untouched.
 */
using System.Diagnostics;
using BraviVan.Launcher.Maintenance;

namespace BraviVan.Launcher.Tests;

public sealed class MaintenanceTests : IDisposable
{
    private readonly TempDirectory _temp = new();

    public MaintenanceTests()
    {
        Directory.CreateDirectory(_temp.Combine("Launcher", "current"));
        File.WriteAllText(_temp.Combine("Launcher", "current", "old.txt"), "old");
    }

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task ActivationSwapsInTheStagedTreeAndStartsIt()
    {
        var staged = _temp.Combine("Staging", "launcher-r2", "launcher");
        Directory.CreateDirectory(staged);
        var launcher = Path.Combine(staged, "BraviVan.Launcher.Wpf.exe");
        // The launcher is a shell script that creates a file named started in its working folder,
        // which shows it ran from current.
        File.WriteAllText(launcher, "#!/bin/sh\ntouch started\n");
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Assert.Equal(0, Program.Main(["--activate", ExitedProcessId(), staged, _temp.Path]));

        Assert.True(File.Exists(_temp.Combine("Launcher", "current", "BraviVan.Launcher.Wpf.exe")));
        Assert.True(File.Exists(_temp.Combine("Launcher", "previous", "old.txt")));
        // The started launcher is not awaited, so the test polls up to 100 times at 50 ms, about
        // five seconds.
        for (var attempt = 0; attempt < 100 && !File.Exists(_temp.Combine("Launcher", "current", "started")); attempt++)
            await Task.Delay(50);
        Assert.True(File.Exists(_temp.Combine("Launcher", "current", "started")));
    }

    [Fact]
    public void MissingStagedTreeOrOtherArgumentsLeaveCurrentAsItWas()
    {
        // A missing staged folder and a non-numeric process id each give a non-zero exit code.
        Assert.NotEqual(0, Program.Main(["--activate", ExitedProcessId(), _temp.Combine("none"), _temp.Path]));
        Assert.NotEqual(0, Program.Main(["--activate", "x", _temp.Combine("none"), _temp.Path]));

        Assert.True(File.Exists(_temp.Combine("Launcher", "current", "old.txt")));
    }

    /// <summary>
    /// Runs the true command and waits for it, yielding the id of a process that has already
    /// exited.
    /// </summary>
    private static string ExitedProcessId()
    {
        using var process = Process.Start("true");
        process.WaitForExit();
        return process.Id.ToString();
    }
}
