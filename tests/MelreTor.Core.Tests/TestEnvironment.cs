using System.Runtime.CompilerServices;

namespace MelreTor.Core.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Settings and logs live under LocalApplicationData, which follows XDG_DATA_HOME on Linux, so
    /// the tests point it at a fresh temporary folder before anything runs.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("melretor-data-").FullName);
    }

    public static string NewTempDirectory()
    {
        return Directory.CreateTempSubdirectory("melretor-test-").FullName;
    }
}
