/*
 * Turns the launcher config, the manifest and the login and busy flags into button enable flags
 * and one status line. The install state comes from LauncherInstallService. The status text is set
 * in two passes: first from the maintenance state, then overridden by the most pressing unmet
 * condition.
 */
using MelreTor.Core.Models;

namespace MelreTor.Core.Services;

public sealed class LauncherUiState
{
    public bool CanInstall { get; set; }
    public bool CanUpdate { get; set; }
    public bool CanPlay { get; set; }
    public bool CanRepair { get; set; }
    public bool CanMoveInstall { get; set; }
    public bool CanUninstall { get; set; }
    public string StatusText { get; set; } = string.Empty;
}

public sealed class LauncherStateEvaluator
{
    public LauncherUiState Evaluate(LauncherConfig config, LauncherManifest? manifest, bool isAuthenticated, bool isBusy)
    {
        LauncherUiState state = new();

        // Without a manifest, every action stays disabled.
        if (manifest == null)
        {
            state.StatusText = "Unable to load launcher manifest.";
            state.CanInstall = false;
            state.CanUpdate = false;
            state.CanPlay = false;
            state.CanRepair = false;
            state.CanMoveInstall = false;
            state.CanUninstall = false;
            return state;
        }

        if (manifest.Maintenance?.IsActive == true)
        {
            state.StatusText = string.IsNullOrWhiteSpace(manifest.Maintenance.Message)
                ? "Maintenance is active."
                : manifest.Maintenance.Message;
        }
        else
        {
            state.StatusText = "Ready.";
        }

        // A new service is created on each call; it holds no instance state, so this has no
        // lasting effect.
        LauncherInstallService installService = new();
        bool installed = installService.IsInstalled(config, manifest);
        bool needsUpdate = installService.NeedsUpdate(config, manifest);
        bool hasInstallDir = !string.IsNullOrWhiteSpace(config.InstallDirectory);

        // Every action needs the launcher not to be busy and the user to be logged in. Install and
        // update never apply at the same time, because NeedsUpdate is false when nothing is
        // installed.
        state.CanInstall = !isBusy && isAuthenticated && hasInstallDir && !installed;
        state.CanUpdate = !isBusy && isAuthenticated && installed && needsUpdate;
        // Play is also blocked by a pending update or active maintenance; update, repair and the
        // rest are not blocked by maintenance.
        state.CanPlay = !isBusy && isAuthenticated && installed && !needsUpdate && manifest.Maintenance?.IsActive != true;
        state.CanRepair = !isBusy && isAuthenticated && installed;
        state.CanMoveInstall = !isBusy && isAuthenticated && installed;
        state.CanUninstall = !isBusy && isAuthenticated && installed;

        // Only the first matching condition sets the text. When maintenance is active and nothing
        // else is missing, no branch matches, so the maintenance message set earlier stays.
        if (!isAuthenticated)
        {
            state.StatusText = "Log in to continue.";
        }
        else if (!hasInstallDir)
        {
            state.StatusText = "Choose an install folder.";
        }
        else if (!installed)
        {
            state.StatusText = "Game is not installed.";
        }
        else if (needsUpdate)
        {
            state.StatusText = "Update required: " + manifest.Version;
        }
        else if (manifest.Maintenance?.IsActive != true)
        {
            state.StatusText = "Ready to play.";
        }

        return state;
    }
}
