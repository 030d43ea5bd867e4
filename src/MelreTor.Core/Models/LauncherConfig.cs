namespace MelreTor.Core.Models;

public sealed class LauncherConfig
{
    /// <summary>
    /// The launcher API server. Point it at another server in launcher-config.json.
    /// </summary>
    public string ApiBaseUrl { get; set; } = "https://api.launcher.example";

    public string LauncherVersion { get; set; } = "1.0.0";

    /// <summary>
    /// Empty until the user chooses a folder.
    /// </summary>
    public string InstallDirectory { get; set; } = string.Empty;

    public string InstalledVersion { get; set; } = string.Empty;

    public string SavedEmail { get; set; } = string.Empty;

    public bool RememberMe { get; set; }

    public bool CloseToTrayOnClose { get; set; }

    public bool MinimizeToTrayOnMinimize { get; set; }
}
