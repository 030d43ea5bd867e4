/*
 * Runs install, update, play, move and uninstall end to end against the shared server, wiring the
 * core services together in one place. Each test starts from InstallAsync, which fetches the
 * manifest, installs into its own fresh temporary folder and only then records the manifest
 * version in the config. LauncherStateEvaluator reads that config and manifest to decide what is
 * offered. Because each test installs separately, a manifest edited in one test does not leak into
 * another.
 */
using MelreTor.Core.Models;
using MelreTor.Core.Services;

namespace MelreTor.Core.Tests;

/// <summary>
/// Install, update, play, move and uninstall, with the core classes joined as MainWindow joins them.
/// </summary>
[Collection(StandInServerCollection.Name)]
public sealed class LauncherInstallJobsTests(StandInServerFixture server)
{
    private readonly LauncherApiClient _apiClient = new();
    private readonly LauncherInstallService _installService = new();
    private readonly LauncherStateEvaluator _stateEvaluator = new();

    private async Task<(LauncherManifest Manifest, LauncherConfig Config)> InstallAsync()
    {
        var manifest = await _apiClient.GetManifestAsync(server.BaseUrl);
        var config = new LauncherConfig { ApiBaseUrl = server.BaseUrl, InstallDirectory = TestEnvironment.NewTempDirectory() };
        await _installService.DownloadAndInstallAsync(manifest, config.InstallDirectory);
        // The caller sets InstalledVersion after the install returns, and NeedsUpdate reads it, as
        // the update test shows by lowering it to 0.9.0.
        config.InstalledVersion = manifest.Version;
        return (manifest, config);
    }

    [Fact]
    public async Task InstallPutsTheClientInPlaceAndABadChecksumLeavesNoInstall()
    {
        var (manifest, config) = await InstallAsync();
        Assert.True(_installService.IsInstalled(config, manifest));
        Assert.False(_installService.NeedsUpdate(config, manifest));
        Assert.True(File.Exists(Path.Combine(config.InstallDirectory, "StandInGame", "Binaries", "StandInGame.exe")));

        // This is a well-formed 64-character hex digest that differs from the served package's, so
        // only the hash comparison can fail. The download and size stay valid.
        manifest.Sha256 = new string('0', 64);
        // A separate folder keeps the earlier good install from making IsInstalled true.
        var badConfig = new LauncherConfig { InstallDirectory = TestEnvironment.NewTempDirectory() };
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _installService.DownloadAndInstallAsync(manifest, badConfig.InstallDirectory));
        Assert.Contains("SHA256 mismatch", error.Message);
        Assert.False(_installService.IsInstalled(badConfig, manifest));
        // The folder must be left completely empty, so a failed check may leave no partly
        // extracted files behind.
        Assert.Empty(Directory.GetFileSystemEntries(badConfig.InstallDirectory));
    }

    [Fact]
    public async Task AnOlderInstalledVersionIsOfferedAnUpdateThatBringsItCurrent()
    {
        var (manifest, config) = await InstallAsync();
        // Lowering the recorded version makes the install look outdated without a second package
        // being served.
        config.InstalledVersion = "0.9.0";

        Assert.True(_installService.NeedsUpdate(config, manifest));
        // As in LauncherStateEvaluatorTests, the third argument means logged in and the fourth
        // means no job is running.
        var outdated = _stateEvaluator.Evaluate(config, manifest, true, false);
        Assert.True(outdated.CanUpdate);
        Assert.False(outdated.CanPlay);
        Assert.Equal("Update required: " + manifest.Version, outdated.StatusText);

        // The update uses the same install call over the existing folder.
        await _installService.DownloadAndInstallAsync(manifest, config.InstallDirectory);
        config.InstalledVersion = manifest.Version;

        var current = _stateEvaluator.Evaluate(config, manifest, true, false);
        Assert.False(current.CanUpdate);
        Assert.True(current.CanPlay);
    }

    [Fact]
    public async Task PlayStartsTheClientWithTheLaunchToken()
    {
        var (manifest, config) = await InstallAsync();
        var login = await _apiClient.LoginAsync(server.BaseUrl, StandInServerFixture.Email, StandInServerFixture.Password);

        // The StandInServer checks only the bearer login token here; it ignores the two version
        // arguments.
        var launchToken = await _apiClient.CreateLaunchSessionAsync(
            config.ApiBaseUrl, login.Token, config.LauncherVersion, manifest.Version);
        // The packaged client is expected to write its arguments to launch-args.txt beside its
        // executable. Waiting for exit ensures that file is complete before it is read.
        using var process = _installService.LaunchInstalledGame(config.InstallDirectory, manifest, $"-LaunchToken={launchToken}");
        Assert.NotNull(process);
        await process.WaitForExitAsync();

        // The client's folder is taken from GetExpectedExePath, which combines the install folder
        // with the manifest's ExeRelativePath.
        var exeDirectory = Path.GetDirectoryName(_installService.GetExpectedExePath(config.InstallDirectory, manifest.ExeRelativePath))!;
        Assert.Equal($"-LaunchToken={launchToken}", File.ReadAllText(Path.Combine(exeDirectory, "launch-args.txt")).Trim());

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => _apiClient.CreateLaunchSessionAsync(
            config.ApiBaseUrl, "not-a-token", config.LauncherVersion, manifest.Version));
        Assert.StartsWith("INVALID_TOKEN: ", refused.Message);
    }

    [Fact]
    public async Task MoveCarriesTheInstallAcrossAndUninstallRemovesIt()
    {
        var (manifest, config) = await InstallAsync();
        var oldDirectory = config.InstallDirectory;
        var newDirectory = TestEnvironment.NewTempDirectory();

        await _installService.MoveInstalledGameAsync(oldDirectory, newDirectory, manifest);
        // The move takes folders, not the config, so the caller must point the config at the new
        // folder itself.
        config.InstallDirectory = newDirectory;

        Assert.True(_installService.IsInstalled(config, manifest));
        // The old copy of the client's top folder must be gone, which shows the game was moved
        // rather than copied.
        Assert.False(Directory.Exists(Path.Combine(oldDirectory, "StandInGame")));

        _installService.UninstallGame(config.InstallDirectory, manifest);
        Assert.False(_installService.IsInstalled(config, manifest));
    }
}
