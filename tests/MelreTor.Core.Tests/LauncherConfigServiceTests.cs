/*
 * Round-trips every LauncherConfig field through LauncherConfigService's file. It then checks that
 * an unparseable file, and after that a missing file, both load as defaults. Beforehand,
 * TestEnvironment's module initializer has already pointed XDG_DATA_HOME at a fresh temporary
 * folder.
 */
using MelreTor.Core.Models;
using MelreTor.Core.Services;

namespace MelreTor.Core.Tests;

public sealed class LauncherConfigServiceTests
{
    [Fact]
    public void SavedSettingsAreLoadedBackAndABrokenFileGivesDefaults()
    {
        var service = new LauncherConfigService();
        // This confirms that the file lives under the temporary XDG_DATA_HOME, so the test never
        // touches the user's real settings. The ! relies on the module initializer having set the
        // variable.
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, service.ConfigFilePath);

        service.Save(new LauncherConfig
        {
            ApiBaseUrl = "http://localhost:5080",
            InstallDirectory = "/games",
            InstalledVersion = "1.2.3",
            SavedEmail = "player@example.com",
            RememberMe = true,
            CloseToTrayOnClose = true,
            MinimizeToTrayOnMinimize = true
        });

        var loaded = service.Load();
        Assert.Equal("http://localhost:5080", loaded.ApiBaseUrl);
        Assert.Equal("/games", loaded.InstallDirectory);
        Assert.Equal("1.2.3", loaded.InstalledVersion);
        Assert.Equal("player@example.com", loaded.SavedEmail);
        Assert.True(loaded.RememberMe);
        Assert.True(loaded.CloseToTrayOnClose);
        Assert.True(loaded.MinimizeToTrayOnMinimize);

        // A corrupt file has to give a fresh LauncherConfig from Load instead of an exception; the
        // default ApiBaseUrl, the empty folder and RememberMe false show this.
        File.WriteAllText(service.ConfigFilePath, "{ not json");
        var defaults = service.Load();
        Assert.Equal(new LauncherConfig().ApiBaseUrl, defaults.ApiBaseUrl);
        Assert.Equal(string.Empty, defaults.InstallDirectory);
        Assert.False(defaults.RememberMe);

        // With no file at all, Load must also fall back to defaults.
        File.Delete(service.ConfigFilePath);
        Assert.Equal(string.Empty, service.Load().SavedEmail);
    }
}
