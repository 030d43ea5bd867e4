/*
 * Drives a WPF game launcher window: it loads saved settings, fetches a manifest and news from an
 * API, signs the user in, installs, updates, repairs, moves or removes the game files, launches
 * the game with a per-launch token, and keeps a system tray icon. User actions share one pattern:
 * check preconditions, call SetBusy(true) with a status, await a service, then in a finally block
 * call SetBusy(false) and RefreshUiState. RefreshUiState rebuilds every button's visibility and
 * enabled state from the shared fields _config, _manifest, _authToken, _isBusy, _isGameRunning and
 * _stickyStatusMessage, so a change to those fields shows only after a refresh. Startup must load
 * the config before the manifest, because the API base URL comes from the config.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Resources;
using MelreTor.Core.Models;
using MelreTor.Core.Services;
using MessageBox = System.Windows.MessageBox;

namespace MelreTor;

public partial class MainWindow : Window
{
    /// <summary>
    /// The four services are created once per window and reused for every request, disk check and
    /// config save.
    /// </summary>
    private readonly LauncherConfigService _configService = new();
    private readonly LauncherApiClient _apiClient = new();
    private readonly LauncherStateEvaluator _stateEvaluator = new();
    private readonly LauncherInstallService _installService = new();

    /// <summary>
    /// Starts as a default config so handlers that fire before InitializeForStartupAsync find an
    /// object; startup replaces it with the loaded one, and later code mutates and saves it in
    /// place.
    /// </summary>
    private LauncherConfig _config = new();
    /// <summary>
    /// Null until a manifest fetch succeeds, and most actions return early while it is null; a
    /// failed refresh keeps the previous manifest, because the assignment only runs when the await
    /// completes.
    /// </summary>
    private LauncherManifest? _manifest;
    /// <summary>
    /// An empty or whitespace token means logged out; RefreshUiState and SetBusy test it to decide
    /// which panel and inputs are active.
    /// </summary>
    private string _authToken = string.Empty;
    private string _loggedInEmail = string.Empty;
    /// <summary>
    /// True while an async operation owns the UI; together with _isGameRunning it disables most
    /// controls.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Holds the launched process so the Exited handler can dispose it; every path that sets or
    /// clears it also sets or clears _isGameRunning.
    /// </summary>
    private Process? _runningGameProcess;
    private bool _isGameRunning;

    private NotifyIcon? _trayIcon;
    /// <summary>
    /// Set only by the tray's exit item, so MainWindow_Closing skips the close-to-tray redirect.
    /// </summary>
    private bool _allowWindowClose;
    /// <summary>
    /// Makes MainWindow_StateChanged ignore the WindowState changes that RestoreLauncherWindow
    /// makes itself.
    /// </summary>
    private bool _isHandlingTrayRestore;
    /// <summary>
    /// Read by RefreshUiState; the resend button appears only when this is set and the user is
    /// logged out.
    /// </summary>
    private bool _showResendVerificationLink;
    /// <summary>
    /// Error text that stays on screen across refreshes. SetStatus stores messages here by default,
    /// while success paths pass sticky: false so that RefreshUiState can replace them with the
    /// evaluator's status.
    /// </summary>
    private string? _stickyStatusMessage;

    /// <summary>
    /// Base for the register, forgot-password and resend-verification pages opened in the browser.
    /// </summary>
    private const string AccountBaseUrl = "https://account.launcher.example/auth";

    public MainWindow()
    {
        // InitializeComponent must run before any handler touches the named controls.
        InitializeComponent();

        // Loaded covers the case where the window is shown without InitializeForStartupAsync
        // having completed first.
        Loaded += MainWindow_Loaded;
        StateChanged += MainWindow_StateChanged;
        Closing += MainWindow_Closing;
    }

    /// <summary>
    /// The app can call this before the window is shown. Loaded calls it again only while _manifest
    /// is still null, so if the manifest fetch failed before the window loaded, it is tried again
    /// then.
    /// </summary>
    public async Task InitializeForStartupAsync()
    {
        _config = _configService.Load();

        // EnsureTrayIcon returns early when the icon already exists, so repeated startup calls
        // still create a single icon.
        EnsureTrayIcon();

        // Both install directory boxes are filled from one config value; every path that changes
        // the directory later updates both boxes.
        EmailTextBox.Text = _config.SavedEmail;
        RememberMeCheckBox.IsChecked = _config.RememberMe;
        InstallDirectoryTextBox.Text = _config.InstallDirectory;
        ManageInstallDirectoryTextBox.Text = _config.InstallDirectory;
        // Checking the first box saves both boxes, so the second value is read before that save.
        var minimizeToTrayOnMinimize = _config.MinimizeToTrayOnMinimize;
        CloseToTrayOnCloseCheckBox.IsChecked = _config.CloseToTrayOnClose;
        MinimizeToTrayOnMinimizeCheckBox.IsChecked = minimizeToTrayOnMinimize;

        UpdateStaticUiText();
        // Awaited last, so the controls already show the saved settings while the network calls
        // run.
        await InitializeLauncherAsync();
    }

    private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        // Skips the network load when the startup call has already obtained a manifest.
        if (_manifest is null)
        {
            await InitializeForStartupAsync();
        }
    }

    private async Task InitializeLauncherAsync()
    {
        try
        {
            // The progress values 10, 40, 75 and 100 are fixed milestones, not measured progress.
            SetBusy(true, "Loading launcher data...");
            MainProgressBar.Value = 10;

            _manifest = await _apiClient.GetManifestAsync(_config.ApiBaseUrl);
            MainProgressBar.Value = 40;

            // News is fetched only after the manifest succeeds; a manifest failure jumps to the
            // catch and leaves the news list as it was.
            var news = await _apiClient.GetNewsAsync(_config.ApiBaseUrl);
            NewsListBox.ItemsSource = news;
            MainProgressBar.Value = 75;

            VersionTextBlock.Text =
                $"Launcher {_config.LauncherVersion}  |  Client {_manifest.Version}";

            MainProgressBar.Value = 100;
            // This non-sticky message is replaced almost at once: SetBusy(false) in the finally
            // block calls RefreshUiState, which writes the evaluator's StatusText because no
            // sticky message is set. A failure message is sticky, so it survives that refresh.
            SetStatus("Launcher data loaded.", sticky: false);
        }
        catch (Exception ex)
        {
            SetStatus($"Initialization failed: {ex.Message}");
        }
        finally
        {
            SetBusy(false);
            RefreshUiState();
        }
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The email is trimmed but the password is used as typed, so leading or trailing
            // spaces remain part of it.
            var email = EmailTextBox.Text.Trim();
            var password = PasswordBox.Password;
            // Hidden before validation, so an earlier unverified-account hint disappears on any
            // new attempt.
            HideResendVerificationLink();

            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                SetStatus("Email and password are required.");
                return;
            }

            SetBusy(true, "Logging in...");

            var login = await _apiClient.LoginAsync(_config.ApiBaseUrl, email, password);
            // The token is stored before GetMeAsync runs; if that call throws, the catch clears it
            // again, so a half-finished login never counts as logged in.
            _authToken = login.Token;

            var me = await _apiClient.GetMeAsync(_config.ApiBaseUrl, _authToken);
            _loggedInEmail = me.Email;

            // Unchecking Remember me wipes any previously saved email on the next successful
            // login.
            if (RememberMeCheckBox.IsChecked == true)
            {
                _config.RememberMe = true;
                _config.SavedEmail = email;
            }
            else
            {
                _config.RememberMe = false;
                _config.SavedEmail = string.Empty;
            }

            // The config is saved only after both API calls succeed, so a failed login never
            // changes the saved email or the Remember me setting.
            _configService.Save(_config);

            // The password is cleared only on success; a failed attempt leaves it in the box for a
            // retry.
            PasswordBox.Password = string.Empty;
            _stickyStatusMessage = null;
            SetStatus($"Logged in as {_loggedInEmail}", sticky: false);
        }
        catch (Exception ex)
        {
            _authToken = string.Empty;
            _loggedInEmail = string.Empty;

            var message = ex.Message ?? "Login failed.";

            // The unverified case is recognised from the exception message text, either the error
            // code or the phrase, compared case-insensitively; any other failure shows the raw
            // message.
            if (message.Contains("EMAIL_NOT_VERIFIED", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("not been verified", StringComparison.OrdinalIgnoreCase))
            {
                ShowResendVerificationLink();
                SetStatus("Login failed: account email is not verified.");
            }
            else
            {
                HideResendVerificationLink();
                SetStatus($"Login failed: {message}");
            }
        }
        finally
        {
            // Also runs after the early return for empty fields, so every exit leaves the busy
            // state and refreshes the controls.
            SetBusy(false);
            RefreshUiState();
        }
    }

    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // Logging out is refused while a game process is tracked.
        if (_isGameRunning)
        {
            SetStatus("Cannot log out while the game is running.");
            return;
        }

        _authToken = string.Empty;
        _loggedInEmail = string.Empty;
        PasswordBox.Password = string.Empty;
        HideResendVerificationLink();

        _stickyStatusMessage = null;
        SetStatus("Logged out.", sticky: false);
        // SetBusy enables the login inputs again now that the token is cleared.
        SetBusy(false);
    }

    private void CreateAccountLinkButton_Click(object sender, RoutedEventArgs e)
    {
        OpenBrowserUrl($"{AccountBaseUrl}/register");
    }

    private void ForgotPasswordLinkButton_Click(object sender, RoutedEventArgs e)
    {
        OpenBrowserUrl($"{AccountBaseUrl}/forgot-password");
    }

    private void ResendVerificationLinkButton_Click(object sender, RoutedEventArgs e)
    {
        // The email is URL-escaped so that characters such as + or @ survive as one query value.
        var email = Uri.EscapeDataString(EmailTextBox.Text.Trim());
        OpenBrowserUrl($"{AccountBaseUrl}/resend-verification?email={email}");
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        // The operation name only changes the messages; install, update and repair all run the
        // same download-and-install path.
        await RunInstallOrUpdateAsync("install");
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        await RunInstallOrUpdateAsync("update");
    }

    private async Task RunInstallOrUpdateAsync(string operationName)
    {
        try
        {
            if (_manifest is null)
            {
                SetStatus("Manifest is not loaded.");
                return;
            }

            if (string.IsNullOrWhiteSpace(_config.InstallDirectory))
            {
                SetStatus("Choose an install location first.");
                return;
            }

            // Disk space is checked before going busy, so a shortage returns with a sticky message
            // and refreshed disk text without disabling the UI.
            var diskCheck = _installService.CheckDiskSpace(_config.InstallDirectory, _manifest);
            if (!diskCheck.HasEnoughSpace)
            {
                SetStatus(diskCheck.Message);
                UpdateDiskSpaceUi();
                return;
            }

            SetBusy(true, $"{Capitalize(operationName)} in progress...");
            MainProgressBar.Value = 0;

            // Progress<T> is created on the UI thread, so its callback runs there and may touch
            // controls directly; it writes StatusTextBlock without SetStatus, which leaves the
            // sticky message alone.
            var progress = new Progress<InstallProgressInfo>(info =>
            {
                MainProgressBar.Value = info.Percent;
                StatusTextBlock.Text = info.Message;
                UpdateTrayText();
            });

            await _installService.DownloadAndInstallAsync(
                _manifest,
                _config.InstallDirectory,
                progress);

            // InstalledVersion is recorded only after the service returns without throwing; a
            // failure keeps the previously recorded version.
            _config.InstalledVersion = _manifest.Version;
            _configService.Save(_config);

            MainProgressBar.Value = 100;
            _stickyStatusMessage = null;
            // Capitalize turns "update" into "Update", which gives "Update complete.".
            SetStatus($"{Capitalize(operationName)} complete.", sticky: false);
        }
        catch (Exception ex)
        {
            SetStatus($"{Capitalize(operationName)} failed: {ex.Message}");
        }
        finally
        {
            SetBusy(false);
            RefreshUiState();
        }
    }

    private async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_manifest is null)
            {
                SetStatus("Manifest is not loaded.");
                return;
            }

            if (_isGameRunning)
            {
                SetStatus("Game is already running.");
                return;
            }

            if (string.IsNullOrWhiteSpace(_config.InstallDirectory))
            {
                SetStatus("Choose an install location first.");
                return;
            }

            // The login check comes last, so a missing manifest, a running game or a missing
            // install location is reported first.
            if (string.IsNullOrWhiteSpace(_authToken))
            {
                SetStatus("You must log in before launching the game.");
                return;
            }

            // These lines go to the launcher log file; LogLauncherMessage ignores any failure to
            // write them.
            LogLauncherMessage("Play clicked.");
            LogLauncherMessage($"InstallDirectory={_config.InstallDirectory}");
            LogLauncherMessage($"ManifestVersion={_manifest.Version}");
            LogLauncherMessage($"ExeRelativePath={_manifest.ExeRelativePath}");

            SetBusy(true, "Requesting launch session...");

            // A launch token is requested from the API for each launch, passing the auth token and
            // both version strings.
            var launchToken = await _apiClient.CreateLaunchSessionAsync(
                _config.ApiBaseUrl,
                _authToken,
                _config.LauncherVersion,
                _manifest.Version);

            // Only the token length is logged, and the argument line is logged with its value
            // masked, so the token itself never reaches the log file.
            LogLauncherMessage($"Launch session created successfully. TokenLength={launchToken.Length}");

            SetStatus("Launching game...", sticky: false);

            // For example, a token abc becomes the single argument -LaunchToken=abc.
            var args = $"-LaunchToken={launchToken}";
            LogLauncherMessage("Launching EXE with args: -LaunchToken=***");

            var process = _installService.LaunchInstalledGame(_config.InstallDirectory, _manifest, args);

            // A null process is turned into an exception so that the catch resets the running
            // state and reports the failure.
            if (process is null)
            {
                throw new InvalidOperationException("Game process could not be started.");
            }

            LogLauncherMessage($"Game process started. PID={process.Id}");

            _runningGameProcess = process;
            // _isGameRunning is set before SetBusy(false), so the refresh inside that call keeps
            // the controls disabled and does not overwrite the status text.
            _isGameRunning = true;

            // Process raises Exited only when EnableRaisingEvents is true; without it the launcher
            // would stay in the playing state.
            _runningGameProcess.EnableRaisingEvents = true;
            _runningGameProcess.Exited += RunningGameProcess_Exited;

            _stickyStatusMessage = null;
            SetBusy(false);
            SetStatus("Playing game", sticky: false);
            RefreshUiState();

            await Task.Delay(300);
            // This hides to the tray after launch, whatever MinimizeToTrayOnMinimize says, unless
            // the game already exited during the delay. The Exited handler brings the window back.
            if (_isGameRunning)
            {
                MinimizeToTray();
            }
        }
        catch (Exception ex)
        {
            // The full exception, including the stack trace, goes to the log, while the status
            // shows only its message.
            LogLauncherMessage($"Launch failed: {ex}");

            _runningGameProcess = null;
            _isGameRunning = false;

            SetBusy(false);
            SetStatus($"Launch failed: {ex.Message}");
            RefreshUiState();
        }
    }

    private void RunningGameProcess_Exited(object? sender, EventArgs e)
    {
        // Exited is raised on a thread-pool thread, so all of this work is posted to the UI
        // dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            // Releases the handle the launcher held; the game itself has already exited.
            _runningGameProcess?.Dispose();
            _runningGameProcess = null;
            _isGameRunning = false;

            // Brings the window back from the tray before resetting the status.
            RestoreLauncherWindow();
            _stickyStatusMessage = null;
            SetStatus("Ready to play.", sticky: false);
            RefreshUiState();
        });
    }

    private void ManageLauncherButton_Click(object sender, RoutedEventArgs e)
    {
        // The overlay's fields are reloaded from config each time it opens.
        ManageLauncherOverlay.Visibility = Visibility.Visible;

        ManageInstallDirectoryTextBox.Text = _config.InstallDirectory;
        CloseToTrayOnCloseCheckBox.IsChecked = _config.CloseToTrayOnClose;
        MinimizeToTrayOnMinimizeCheckBox.IsChecked = _config.MinimizeToTrayOnMinimize;

        UpdateDiskSpaceUi();
        UpdateManageVersionSummary();
    }

    private void CloseManageLauncherButton_Click(object sender, RoutedEventArgs e)
    {
        ManageLauncherOverlay.Visibility = Visibility.Collapsed;
    }

    private void ChangeInstallLocationButton_Click(object sender, RoutedEventArgs e)
    {
        ChooseInstallLocation(updateOnlyIfSelected: true);
    }

    private async void MoveInstallButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_manifest is null)
            {
                SetStatus("Manifest is not loaded.");
                return;
            }

            // A move needs an existing install, as decided by the service from config and
            // manifest.
            if (!_installService.IsInstalled(_config, _manifest))
            {
                SetStatus("Game is not currently installed.");
                return;
            }

            using var dialog = new FolderBrowserDialog
            {
                Description = "Select new Astral Frame Online install location",
                UseDescriptionForTitle = true,
                InitialDirectory = _config.InstallDirectory
            };

            // Cancelling the dialog returns silently, leaving the busy state and status untouched.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            var newDirectory = dialog.SelectedPath;

            // Space is checked on the destination, not on the current location.
            var diskCheck = _installService.CheckDiskSpace(newDirectory, _manifest);
            if (!diskCheck.HasEnoughSpace)
            {
                SetStatus(diskCheck.Message);
                return;
            }

            SetBusy(true, "Moving installation...");
            MainProgressBar.Value = 0;

            var progress = new Progress<InstallProgressInfo>(info =>
            {
                MainProgressBar.Value = info.Percent;
                StatusTextBlock.Text = info.Message;
                UpdateTrayText();
            });

            // The old directory is captured before the move. Config points at the new folder only
            // after the move completes, so a failed move keeps the old path.
            var oldDirectory = _config.InstallDirectory;

            await _installService.MoveInstalledGameAsync(oldDirectory, newDirectory, _manifest, progress);

            _config.InstallDirectory = newDirectory;
            _configService.Save(_config);

            InstallDirectoryTextBox.Text = _config.InstallDirectory;
            ManageInstallDirectoryTextBox.Text = _config.InstallDirectory;

            _stickyStatusMessage = null;
            SetStatus("Installation moved successfully.", sticky: false);
        }
        catch (Exception ex)
        {
            SetStatus($"Move installation failed: {ex.Message}");
        }
        finally
        {
            SetBusy(false);
            RefreshUiState();
        }
    }

    private async void RepairInstallButton_Click(object sender, RoutedEventArgs e)
    {
        // Repair reuses the install path with its own messages.
        await RunInstallOrUpdateAsync("repair");
    }

    private void UninstallButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_manifest is null)
            {
                SetStatus("Manifest is not loaded.");
                return;
            }

            // The dialog is modal, and after a Yes the uninstall runs synchronously on the UI
            // thread without SetBusy.
            var confirm = MessageBox.Show(
                "This will remove the installed game files from the current install location. Continue?",
                "Uninstall Game",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            _installService.UninstallGame(_config.InstallDirectory, _manifest);

            // InstalledVersion is cleared only if UninstallGame returns without throwing.
            _config.InstalledVersion = string.Empty;
            _configService.Save(_config);

            _stickyStatusMessage = null;
            SetStatus("Game uninstalled.", sticky: false);
            RefreshUiState();
        }
        catch (Exception ex)
        {
            SetStatus($"Uninstall failed: {ex.Message}");
        }
    }

    private void OpenInstallFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_manifest is null)
            {
                SetStatus("Manifest is not loaded.");
                return;
            }

            // Prefers the game's managed root and falls back to the base install directory that
            // the service derives; if neither exists, it reports this instead of opening the file
            // manager.
            var managedRoot = _installService.GetManagedGameRootDirectory(_config.InstallDirectory, _manifest.ExeRelativePath);

            if (!Directory.Exists(managedRoot))
            {
                managedRoot = _installService.GetEffectiveBaseInstallDirectory(_config.InstallDirectory, _manifest.ExeRelativePath);
            }

            if (!Directory.Exists(managedRoot))
            {
                SetStatus("Install folder does not exist.");
                return;
            }

            // The path is quoted so that a path with spaces reaches the file manager as one
            // argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{managedRoot}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            SetStatus($"Failed to open install folder: {ex.Message}");
        }
    }

    private void OpenLogsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The log path comes from the install service, so this opens the same folder that
            // LogLauncherMessage writes to.
            var logPath = LauncherInstallService.GetLogFilePath();
            var folder = Path.GetDirectoryName(logPath);

            if (string.IsNullOrWhiteSpace(folder))
            {
                SetStatus("Log folder could not be resolved.");
                return;
            }

            // Creating the folder first means opening it works even before any log line has been
            // written.
            Directory.CreateDirectory(folder);

            // With UseShellExecute, a directory path opens in the default file manager.
            Process.Start(new ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            SetStatus($"Failed to open log folder: {ex.Message}");
        }
    }

    private async void RefreshLauncherDataButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the sticky message lets the refreshed data's status replace any old error.
        _stickyStatusMessage = null;
        await InitializeLauncherAsync();
        RefreshUiState();
    }

    private void LauncherBehaviorCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Both settings are read from the checkboxes and saved together, whichever box changed.
        _config.CloseToTrayOnClose = CloseToTrayOnCloseCheckBox.IsChecked == true;
        _config.MinimizeToTrayOnMinimize = MinimizeToTrayOnMinimizeCheckBox.IsChecked == true;
        _configService.Save(_config);
    }

    private void ChooseInstallLocation(bool updateOnlyIfSelected)
    {
        // The dialog starts in Program Files when no directory is set yet, otherwise in the
        // current one.
        using var dialog = new FolderBrowserDialog
        {
            Description = "Select Astral Frame Online install folder",
            UseDescriptionForTitle = true,
            InitialDirectory = string.IsNullOrWhiteSpace(_config.InstallDirectory)
                ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                : _config.InstallDirectory
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        // Only the path changes; existing game files are not moved, unlike in
        // MoveInstallButton_Click.
        _config.InstallDirectory = dialog.SelectedPath;
        _configService.Save(_config);

        InstallDirectoryTextBox.Text = _config.InstallDirectory;
        ManageInstallDirectoryTextBox.Text = _config.InstallDirectory;
        UpdateDiskSpaceUi();

        _stickyStatusMessage = null;
        SetStatus("Install location updated.", sticky: false);
        RefreshUiState();
    }

    /// <summary>
    /// Reads state but changes only controls and tray text, so it can be called freely; most
    /// actions trigger it twice, once through SetBusy and once directly.
    /// </summary>
    private void RefreshUiState()
    {
        var isLoggedIn = !string.IsNullOrWhiteSpace(_authToken);
        // A running game is reported to the evaluator as busy.
        var state = _stateEvaluator.Evaluate(_config, _manifest, isLoggedIn, _isBusy || _isGameRunning);

        LoginPanel.Visibility = isLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        AuthenticatedPanel.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;

        // With no manifest both flags are false, so a logged-in user sees only the Install button.
        var isInstalled = _manifest != null && _installService.IsInstalled(_config, _manifest);
        var needsUpdate = _manifest != null && _installService.NeedsUpdate(_config, _manifest);

        // Visibility shows at most one of Install, Update and Play: not installed shows Install,
        // installed and outdated shows Update, and installed and current shows Play. All three are
        // hidden when logged out; enablement comes separately from the evaluator.
        InstallButton.Visibility = (!isInstalled && isLoggedIn) ? Visibility.Visible : Visibility.Collapsed;
        UpdateButton.Visibility = (isInstalled && needsUpdate && isLoggedIn) ? Visibility.Visible : Visibility.Collapsed;
        PlayButton.Visibility = (isInstalled && !needsUpdate && isLoggedIn) ? Visibility.Visible : Visibility.Collapsed;

        InstallButton.IsEnabled = state.CanInstall && !_isGameRunning;
        UpdateButton.IsEnabled = state.CanUpdate && !_isGameRunning;
        PlayButton.IsEnabled = state.CanPlay && !_isGameRunning;

        LoginButton.IsEnabled = !_isBusy && !_isGameRunning && !isLoggedIn;
        LogoutButton.IsEnabled = !_isBusy && !_isGameRunning && isLoggedIn;
        ManageLauncherButton.IsEnabled = !_isBusy && !_isGameRunning && isLoggedIn;

        var canUseAccountLinks = !_isBusy && !_isGameRunning && !isLoggedIn;
        CreateAccountLinkButton.IsEnabled = canUseAccountLinks;
        ForgotPasswordLinkButton.IsEnabled = canUseAccountLinks;
        ResendVerificationLinkButton.IsEnabled = canUseAccountLinks;

        // These management buttons depend only on _isBusy, not on a running game.
        ChangeInstallLocationButton.IsEnabled = !_isBusy;
        MoveInstallButton.IsEnabled = !_isBusy && state.CanMoveInstall;
        RepairInstallButton.IsEnabled = !_isBusy && state.CanRepair;
        UninstallButton.IsEnabled = !_isBusy && state.CanUninstall;
        OpenInstallFolderButton.IsEnabled = !_isBusy && isInstalled;

        // The logs stay reachable even while busy or playing.
        OpenLogsButton.IsEnabled = true;
        RefreshLauncherDataButton.IsEnabled = !_isBusy;

        ResendVerificationLinkButton.Visibility =
            (!isLoggedIn && _showResendVerificationLink)
                ? Visibility.Visible
                : Visibility.Collapsed;

        // While busy or playing, the status text set by the running operation is left alone;
        // otherwise a sticky message wins over the evaluator's status.
        if (!_isBusy && !_isGameRunning)
        {
            if (!string.IsNullOrWhiteSpace(_stickyStatusMessage))
            {
                StatusTextBlock.Text = _stickyStatusMessage;
            }
            else
            {
                StatusTextBlock.Text = state.StatusText;
            }
        }

        UpdateStaticUiText();
        UpdateDiskSpaceUi();
        UpdateManageVersionSummary();
        UpdateTrayText();
    }

    private void UpdateStaticUiText()
    {
        // Here, logged in requires both a token and a known email, which is stricter than the
        // token-only test in RefreshUiState.
        var isLoggedIn = !string.IsNullOrWhiteSpace(_authToken) && !string.IsNullOrWhiteSpace(_loggedInEmail);

        if (!isLoggedIn)
        {
            AccountStatusTextBlock.Text = "Not logged in";
            WelcomeTextBlock.Text = "Welcome, Player";
        }
        else
        {
            AccountStatusTextBlock.Text = $"Logged in as: {_loggedInEmail}";
            WelcomeTextBlock.Text = $"Welcome, {_loggedInEmail}";
        }

        if (_manifest is null)
        {
            AvailableVersionTextBlock.Text = "Available Version: ?";
            InstalledVersionTextBlock.Text = "Installed Version: none";
            InstallStateTextBlock.Text = "Manifest not loaded.";
            DiskSpaceTextBlock.Text = "Disk Space: Unknown";
            return;
        }

        AvailableVersionTextBlock.Text = $"Available Version: {_manifest.Version}";

        var isInstalled = _installService.IsInstalled(_config, _manifest);
        var needsUpdate = _installService.NeedsUpdate(_config, _manifest);

        // The installed version is shown only when the service reports an install and a version is
        // recorded; otherwise it reads "none".
        InstalledVersionTextBlock.Text = isInstalled && !string.IsNullOrWhiteSpace(_config.InstalledVersion)
        ? $"Installed Version: {_config.InstalledVersion}"
        : "Installed Version: none";

        // A running game takes precedence over the login state in this message.
        if (_isGameRunning)
        {
            InstallStateTextBlock.Text = "Game is currently running.";
            return;
        }

        if (!isLoggedIn)
        {
            InstallStateTextBlock.Text = "Log in to access launcher controls.";
            return;
        }

        if (!isInstalled)
        {
            InstallStateTextBlock.Text = "Game is not installed.";
        }
        else if (needsUpdate)
        {
            InstallStateTextBlock.Text = "Update required before play is enabled.";
        }
        else
        {
            InstallStateTextBlock.Text = "Game is installed and current.";
        }
    }

    private void UpdateDiskSpaceUi()
    {
        // Without a manifest or a directory there is nothing to compare, so both disk labels read
        // Unknown.
        if (_manifest is null || string.IsNullOrWhiteSpace(_config.InstallDirectory))
        {
            DiskSpaceTextBlock.Text = "Disk Space: Unknown";
            ManageDiskSpaceTextBlock.Text = "Disk Space: Unknown";
            return;
        }

        // The same text goes to the main and manage views; a shortage only switches the prefix to
        // a warning and blocks nothing here.
        var diskCheck = _installService.CheckDiskSpace(_config.InstallDirectory, _manifest);

        var text = diskCheck.HasEnoughSpace
            ? $"Disk Space: {FormatBytes(diskCheck.AvailableBytes)} free / {FormatBytes(diskCheck.RequiredBytes)} recommended"
            : $"Disk Space Warning: {FormatBytes(diskCheck.AvailableBytes)} free / {FormatBytes(diskCheck.RequiredBytes)} recommended";

        DiskSpaceTextBlock.Text = text;
        ManageDiskSpaceTextBlock.Text = text;
    }

    private void UpdateManageVersionSummary()
    {
        if (_manifest is null)
        {
            ManageVersionSummaryTextBlock.Text = "Version summary unavailable.";
            return;
        }

        // Follows the same rule as UpdateStaticUiText: "none" unless the game is installed and a
        // version is recorded.
        var installedVersion = _installService.IsInstalled(_config, _manifest)
            && !string.IsNullOrWhiteSpace(_config.InstalledVersion)
            ? _config.InstalledVersion
            : "none";

        ManageVersionSummaryTextBlock.Text =
            $"Launcher Version: {_config.LauncherVersion}\n" +
            $"Available Client Version: {_manifest.Version}\n" +
            $"Installed Client Version: {installedVersion}";
    }

    /// <summary>
    /// The login inputs are enabled only when idle and logged out; every call ends in
    /// RefreshUiState, so callers get a full refresh.
    /// </summary>
    private void SetBusy(bool isBusy, string? statusText = null)
    {
        _isBusy = isBusy;

        EmailTextBox.IsEnabled = !isBusy && string.IsNullOrWhiteSpace(_authToken);
        PasswordBox.IsEnabled = !isBusy && string.IsNullOrWhiteSpace(_authToken);
        RememberMeCheckBox.IsEnabled = !isBusy && string.IsNullOrWhiteSpace(_authToken);

        // A null or blank status keeps the current text, which RefreshUiState may then replace
        // when not busy.
        if (!string.IsNullOrWhiteSpace(statusText))
        {
            StatusTextBlock.Text = statusText;
        }

        RefreshUiState();
    }

    /// <summary>
    /// Messages stick by default, so errors survive later refreshes until a success path clears
    /// them; pass sticky: false for messages the evaluator's status may replace.
    /// </summary>
    private void SetStatus(string message, bool sticky = true)
    {
        _stickyStatusMessage = sticky ? message : null;
        StatusTextBlock.Text = message;
        UpdateTrayText();
    }

    private void ShowResendVerificationLink()
    {
        _showResendVerificationLink = true;
    }

    private void HideResendVerificationLink()
    {
        _showResendVerificationLink = false;
    }

    /// <summary>
    /// Opening a URL through the shell uses the default browser; a failure becomes a sticky status
    /// instead of an exception.
    /// </summary>
    private void OpenBrowserUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            SetStatus($"Failed to open browser link: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates the tray icon only once, and it is visible as soon as it exists, not only while the
    /// window is hidden.
    /// </summary>
    private void EnsureTrayIcon()
    {
        if (_trayIcon != null)
            return;

        _trayIcon = new NotifyIcon
        {
            Text = "Astral Frame Online Launcher",
            Visible = true
        };

        try
        {
            // A missing resource and a failed icon load both fall back to the generic application
            // icon.
            var iconInfo = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/Icons/AstralFrame.ico"));

            if (iconInfo != null)
            {
                _trayIcon.Icon = new System.Drawing.Icon(iconInfo.Stream);
            }
            else
            {
                _trayIcon.Icon = System.Drawing.SystemIcons.Application;
            }
        }
        catch
        {
            _trayIcon.Icon = System.Drawing.SystemIcons.Application;
        }

        var menu = new ContextMenuStrip();

        var showItem = new ToolStripMenuItem("Show Launcher");
        var hideItem = new ToolStripMenuItem("Hide to Tray");
        var exitItem = new ToolStripMenuItem("Exit Launcher");

        // Menu clicks arrive from WinForms, so each handler runs its action through the WPF
        // dispatcher.
        showItem.Click += (_, _) => Dispatcher.Invoke(RestoreLauncherWindow);
        hideItem.Click += (_, _) => Dispatcher.Invoke(MinimizeToTray);
        exitItem.Click += (_, _) => Dispatcher.Invoke(CloseLauncherCompletely);

        menu.Items.Add(showItem);
        menu.Items.Add(hideItem);
        menu.Items.Add(exitItem);

        _trayIcon.ContextMenuStrip = menu;
        // A double-click toggles the window: a visible, non-minimized window goes to the tray, and
        // any other state is restored.
        _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(() =>
        {
            if (IsVisible && WindowState != WindowState.Minimized)
            {
                MinimizeToTray();
            }
            else
            {
                RestoreLauncherWindow();
            }
        });
    }

    private void MinimizeToTray()
    {
        EnsureTrayIcon();

        // ShowInTaskbar is cleared before minimizing. Setting WindowState raises StateChanged, and
        // when MinimizeToTrayOnMinimize is on, MainWindow_StateChanged calls this method again
        // before Hide runs.
        ShowInTaskbar = false;
        WindowState = WindowState.Minimized;
        Hide();
        UpdateTrayText();
    }

    private void RestoreLauncherWindow()
    {
        // The flag is reset in finally, so a throw during Show cannot leave StateChanged ignored
        // for good.
        _isHandlingTrayRestore = true;
        try
        {
            ShowInTaskbar = true;

            if (!IsVisible)
                Show();

            Visibility = Visibility.Visible;
            WindowState = WindowState.Normal;
            Activate();
            Focus();
        }
        finally
        {
            _isHandlingTrayRestore = false;
        }

        UpdateTrayText();
    }

    private void UpdateTrayText()
    {
        if (_trayIcon == null)
            return;

        string text;

        if (_isGameRunning)
        {
            text = "Astral Frame Online - Playing";
        }
        else if (_isBusy)
        {
            text = "Astral Frame Online - Working";
        }
        else
        {
            text = "Astral Frame Online Launcher";
        }

        // Keeps the tooltip text at most 63 characters; the three fixed strings are all shorter.
        if (text.Length > 63)
        {
            text = text.Substring(0, 63);
        }

        _trayIcon.Text = text;
        _trayIcon.Visible = true;
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (_isHandlingTrayRestore)
            return;

        // Only a minimize with the setting on goes to the tray; otherwise the window minimizes
        // normally to the taskbar.
        if (WindowState == WindowState.Minimized && _config.MinimizeToTrayOnMinimize)
        {
            MinimizeToTray();
        }
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // After the tray's exit item, the close proceeds and the icon is removed.
        if (_allowWindowClose)
        {
            CleanupTrayIcon();
            return;
        }

        // Close-to-tray cancels the close and hides the window, so the process keeps running with
        // only the tray icon.
        if (_config.CloseToTrayOnClose)
        {
            e.Cancel = true;
            MinimizeToTray();
            return;
        }

        // The icon is removed on a real close so that it does not linger in the tray.
        CleanupTrayIcon();
    }

    private void CloseLauncherCompletely()
    {
        // Setting the flag before Close makes MainWindow_Closing let the close through; its own
        // CleanupTrayIcon call then finds _trayIcon null and does nothing.
        _allowWindowClose = true;
        CleanupTrayIcon();
        Close();
    }

    private void CleanupTrayIcon()
    {
        if (_trayIcon != null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }
    }

    /// <summary>
    /// Logging is best effort: any failure is swallowed, so a log problem never breaks the caller.
    /// </summary>
    private void LogLauncherMessage(string message)
    {
        try
        {
            var logFile = LauncherInstallService.GetLogFilePath();
            // Each line gets a local timestamp with milliseconds and the LauncherUI tag.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [LauncherUI] {message}{Environment.NewLine}";
            File.AppendAllText(logFile, line);
        }
        catch
        {
        }
    }

    private static string Capitalize(string value)
    {
        // Null, empty or whitespace input is returned unchanged.
        if (string.IsNullOrWhiteSpace(value))
            return value;

        // "install" becomes "Install", and a single character such as "x" becomes "X" because
        // value[1..] is empty.
        return char.ToUpperInvariant(value[0]) + value[1..];
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB: 1536 gives 1.5 KB, and
    /// 5368709120 gives 5 GB. Values under 1024, including 0 and negatives, stay in bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        var order = 0;

        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }

        // The "0.##" format drops trailing zeros, so 1.50 shows as 1.5 and 2.00 as 2.
        return $"{len:0.##} {sizes[order]}";
    }
}
