/*
 * Checks what LauncherStateEvaluator offers and says for different configs and manifests. Evaluate
 * takes the config, a manifest that may be null, whether the user is logged in and whether a job
 * is busy. For these tests, an empty file at the manifest's exe path plus an InstalledVersion is
 * enough to count as installed.
 */
using MelreTor.Core.Models;
using MelreTor.Core.Services;

namespace MelreTor.Core.Tests;

public sealed class LauncherStateEvaluatorTests
{
    private readonly LauncherStateEvaluator _evaluator = new();

    /// <summary>
    /// The maintenance message is always set, but the tests expect it only when IsActive is true.
    /// </summary>
    private static LauncherManifest Manifest(bool maintenance = false) => new()
    {
        Version = "2.0.0",
        ExeRelativePath = "Game/Binaries/Game.exe",
        Maintenance = new LauncherMaintenance { IsActive = maintenance, Message = "Servers are down." }
    };

    private static LauncherConfig InstalledConfig(string version)
    {
        var directory = TestEnvironment.NewTempDirectory();
        // The file's path under the folder has to match ExeRelativePath in Manifest(), or the
        // install would not be found.
        var exePath = Path.Combine(directory, "Game", "Binaries", "Game.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exePath)!);
        File.WriteAllText(exePath, string.Empty);
        return new LauncherConfig { InstallDirectory = directory, InstalledVersion = version };
    }

    [Fact]
    public void OffersInstallThenPlayOnceInstalledAndCurrent()
    {
        var notInstalled = _evaluator.Evaluate(
            new LauncherConfig { InstallDirectory = TestEnvironment.NewTempDirectory() }, Manifest(), true, false);
        Assert.True(notInstalled.CanInstall);
        Assert.False(notInstalled.CanPlay);
        Assert.Equal("Game is not installed.", notInstalled.StatusText);

        var current = _evaluator.Evaluate(InstalledConfig("2.0.0"), Manifest(), true, false);
        Assert.False(current.CanInstall);
        Assert.False(current.CanUpdate);
        Assert.True(current.CanPlay);
        Assert.True(current.CanRepair);
        Assert.Equal("Ready to play.", current.StatusText);

        // A busy job blocks Play and Uninstall even when the install is current.
        var busy = _evaluator.Evaluate(InstalledConfig("2.0.0"), Manifest(), true, true);
        Assert.False(busy.CanPlay);
        Assert.False(busy.CanUninstall);
    }

    [Fact]
    public void MaintenanceKeepsItsMessageAndBlocksPlayForACurrentInstall()
    {
        // Active maintenance blocks Play but still offers Repair, and the status shows the
        // server's message.
        var state = _evaluator.Evaluate(InstalledConfig("2.0.0"), Manifest(maintenance: true), true, false);
        Assert.False(state.CanPlay);
        Assert.True(state.CanRepair);
        Assert.Equal("Servers are down.", state.StatusText);
    }

    [Fact]
    public void StatusTellsWhatIsMissingBeforeAnythingIsOffered()
    {
        // This config also lacks a folder, yet the manifest message wins, so a missing manifest is
        // reported first.
        var noManifest = _evaluator.Evaluate(new LauncherConfig(), null, true, false);
        Assert.Equal("Unable to load launcher manifest.", noManifest.StatusText);
        Assert.False(noManifest.CanInstall);

        // Even a current install offers no Play while logged out.
        var loggedOut = _evaluator.Evaluate(InstalledConfig("2.0.0"), Manifest(), false, false);
        Assert.Equal("Log in to continue.", loggedOut.StatusText);
        Assert.False(loggedOut.CanPlay);

        // A default LauncherConfig has an empty InstallDirectory, which gives the folder prompt
        // and no Install.
        var noFolder = _evaluator.Evaluate(new LauncherConfig(), Manifest(), true, false);
        Assert.Equal("Choose an install folder.", noFolder.StatusText);
        Assert.False(noFolder.CanInstall);
    }
}
