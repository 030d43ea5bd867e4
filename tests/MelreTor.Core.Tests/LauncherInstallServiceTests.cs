/*
 * Calls CheckDiskSpace on a fresh temporary folder with a small package and an impossibly large
 * one. The expected RequiredBytes show that it asks for three times the package size: 1024 bytes
 * needs 3072.
 */
using MelreTor.Core.Models;
using MelreTor.Core.Services;

namespace MelreTor.Core.Tests;

public sealed class LauncherInstallServiceTests
{
    private readonly LauncherInstallService _installService = new();

    [Fact]
    public void CheckDiskSpaceReportsAShortfall()
    {
        var directory = TestEnvironment.NewTempDirectory();
        var small = new LauncherManifest { PackageSizeBytes = 1024, ExeRelativePath = "Game/Game.exe" };
        // long.MaxValue / 4 is about 2.3e18, and tripled it is about 6.9e18. That still fits in a
        // long (max about 9.2e18) yet exceeds any real disk, so it gives a shortfall without
        // overflowing.
        var huge = new LauncherManifest { PackageSizeBytes = long.MaxValue / 4, ExeRelativePath = "Game/Game.exe" };

        var enough = _installService.CheckDiskSpace(directory, small);
        Assert.True(enough.HasEnoughSpace);
        Assert.Equal(3072, enough.RequiredBytes);
        // This assumes the drive holding the temporary folder has some free space.
        Assert.True(enough.AvailableBytes > 0);

        var shortfall = _installService.CheckDiskSpace(directory, huge);
        Assert.False(shortfall.HasEnoughSpace);
        Assert.Equal(huge.PackageSizeBytes * 3, shortfall.RequiredBytes);
        Assert.Equal("Not enough free space for install/update.", shortfall.Message);
    }
}
