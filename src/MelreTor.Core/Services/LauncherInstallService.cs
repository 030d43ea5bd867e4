/*
 * Installs, moves, uninstalls and launches a game client described by a LauncherManifest, reports
 * progress through IProgress and appends lines to a per-user log file. Every path first goes
 * through GetEffectiveBaseInstallDirectory, which turns the folder the user chose into a base
 * folder. That base holds three "managed artifacts": the package's top-level folder, a bootstrap
 * exe beside it and an Engine folder. These three are deleted, copied and moved as one set. An
 * install downloads into a unique temp folder, checks the size and SHA-256, extracts to a staging
 * folder, and only then replaces the managed artifacts in the base. A move copies into temp before
 * it touches either location. The only state is a static HttpClient shared by all instances.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using MelreTor.Core.Models;

namespace MelreTor.Core.Services;

/// <summary>
/// Percent only grows during one operation: the download fills 5 to 60, and later steps report
/// fixed values up to 100.
/// </summary>
public sealed record InstallProgressInfo(int Percent, string Message);
/// <summary>
/// Message is empty when there is enough space, and holds the reason otherwise.
/// </summary>
public sealed record DiskSpaceCheckResult(bool HasEnoughSpace, long AvailableBytes, long RequiredBytes, string Message);

public sealed class LauncherInstallService
{
    private static readonly HttpClient HttpClient = new();

    /// <summary>
    /// "Installed" means only that the expected exe file exists under the effective base; the
    /// installed version is not checked here. The result is false for a blank directory or a null
    /// manifest.
    /// </summary>
    public bool IsInstalled(LauncherConfig config, LauncherManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(config.InstallDirectory) || manifest == null)
        {
            return false;
        }

        string installedRoot = GetEffectiveBaseInstallDirectory(config.InstallDirectory, manifest.ExeRelativePath);
        return File.Exists(GetExpectedExePath(installedRoot, manifest.ExeRelativePath));
    }

    /// <summary>
    /// Returns false when nothing is installed, so an install and an update are never offered
    /// together. Any difference in the version string, ignoring case, counts as an update, with no
    /// ordering. For example "1.0.2" against "1.0.10" is true, and "V1" against "v1" is false.
    /// </summary>
    public bool NeedsUpdate(LauncherConfig config, LauncherManifest manifest)
    {
        if (manifest == null)
        {
            return false;
        }

        if (!IsInstalled(config, manifest))
        {
            return false;
        }

        return !string.Equals(config.InstalledVersion, manifest.Version, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: directory D:\Games\Client with exe path Client/Bin/run.exe resolves the base to
    /// D:\Games and returns D:\Games\Client\Bin\run.exe. The leading separator is trimmed because
    /// Path.Combine would otherwise treat the second part as rooted and drop the base.
    /// </summary>
    public string GetExpectedExePath(string installDirectory, string exeRelativePath)
    {
        string resolvedBase = GetEffectiveBaseInstallDirectory(installDirectory, exeRelativePath);
        string normalized = exeRelativePath
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);

        return Path.Combine(resolvedBase, normalized);
    }

    /// <summary>
    /// Accepts either the parent folder or the package's top-level folder itself as the chosen
    /// directory. A blank directory, or an exe path with no folder segment, is returned unchanged
    /// and not made absolute. Otherwise the full path is used, and if its last segment equals the
    /// top-level name (ignoring case) its parent is returned. So D:\Games\Client with
    /// Client/run.exe gives D:\Games, while D:\Games stays D:\Games. At a drive root, GetParent
    /// returns null and the full path is kept.
    /// </summary>
    public string GetEffectiveBaseInstallDirectory(string installDirectory, string exeRelativePath)
    {
        if (string.IsNullOrWhiteSpace(installDirectory))
        {
            return installDirectory;
        }

        string topLevel = GetTopLevelPackageRootName(exeRelativePath);
        if (string.IsNullOrWhiteSpace(topLevel))
        {
            return installDirectory;
        }

        string fullInstallDir = Path.GetFullPath(installDirectory);
        string currentLeaf = Path.GetFileName(fullInstallDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        if (string.Equals(currentLeaf, topLevel, StringComparison.OrdinalIgnoreCase))
        {
            return Directory.GetParent(fullInstallDir)?.FullName ?? fullInstallDir;
        }

        return fullInstallDir;
    }

    /// <summary>
    /// Gives base\topLevel, or the base itself when the exe path has no folder segment.
    /// </summary>
    public string GetManagedGameRootDirectory(string installDirectory, string exeRelativePath)
    {
        string baseDir = GetEffectiveBaseInstallDirectory(installDirectory, exeRelativePath);
        string topLevel = GetTopLevelPackageRootName(exeRelativePath);

        if (!string.IsNullOrWhiteSpace(topLevel))
        {
            return Path.Combine(baseDir, topLevel);
        }

        return baseDir;
    }

    /// <summary>
    /// Engine is always a direct child of the base, whatever the exe path looks like.
    /// </summary>
    public string GetManagedEngineDirectory(string installDirectory, string exeRelativePath)
    {
        string baseDir = GetEffectiveBaseInstallDirectory(installDirectory, exeRelativePath);
        return Path.Combine(baseDir, "Engine");
    }

    /// <summary>
    /// The bootstrap exe is named after the top-level folder and sits next to it, for example
    /// base\Client.exe. A fixed default name is used when there is no top-level folder.
    /// </summary>
    public string GetManagedBootstrapExePath(string installDirectory, string exeRelativePath)
    {
        string baseDir = GetEffectiveBaseInstallDirectory(installDirectory, exeRelativePath);
        string topLevel = GetTopLevelPackageRootName(exeRelativePath);

        if (string.IsNullOrWhiteSpace(topLevel))
        {
            return Path.Combine(baseDir, "AstralFrameOnline.exe");
        }

        return Path.Combine(baseDir, $"{topLevel}.exe");
    }

    /// <summary>
    /// Three times the package size: a 2 GB package requires 6 GB. Without a size, a flat 6 GiB is
    /// required.
    /// </summary>
    public long EstimateRequiredSpaceBytes(LauncherManifest manifest)
    {
        if (manifest.PackageSizeBytes > 0)
        {
            return manifest.PackageSizeBytes * 3;
        }

        return 6L * 1024 * 1024 * 1024;
    }

    /// <summary>
    /// Measures free space on the drive root of the resolved base. It never throws: any exception,
    /// such as a drive that is not ready, becomes a failed result with zero bytes available.
    /// </summary>
    public DiskSpaceCheckResult CheckDiskSpace(string installDirectory, LauncherManifest manifest)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(GetEffectiveBaseInstallDirectory(installDirectory, manifest.ExeRelativePath)));
            if (string.IsNullOrWhiteSpace(root))
            {
                return new DiskSpaceCheckResult(false, 0, EstimateRequiredSpaceBytes(manifest), "Unable to determine drive root.");
            }

            DriveInfo drive = new(root);
            long available = drive.AvailableFreeSpace;
            long required = EstimateRequiredSpaceBytes(manifest);

            return new DiskSpaceCheckResult(
                available >= required,
                available,
                required,
                available >= required ? string.Empty : "Not enough free space for install/update.");
        }
        catch (Exception ex)
        {
            return new DiskSpaceCheckResult(false, 0, EstimateRequiredSpaceBytes(manifest), "Disk space check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// All checks (inputs, disk space, download, size, hash, staged exe) run before anything in the
    /// install folder is changed. Any earlier failure leaves the existing files as they were.
    /// </summary>
    public async Task DownloadAndInstallAsync(
        LauncherManifest manifest,
        string installDirectory,
        IProgress<InstallProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (manifest == null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        if (string.IsNullOrWhiteSpace(manifest.PackageUrl))
        {
            throw new InvalidOperationException("Manifest package URL is missing.");
        }

        if (string.IsNullOrWhiteSpace(manifest.ExeRelativePath))
        {
            throw new InvalidOperationException("Manifest exeRelativePath is missing.");
        }

        if (string.IsNullOrWhiteSpace(installDirectory))
        {
            throw new InvalidOperationException("Install directory is missing.");
        }

        string baseInstallDirectory = GetEffectiveBaseInstallDirectory(installDirectory, manifest.ExeRelativePath);
        // The base is created up front so the later copy always has a target, even on a first
        // install into a new folder.
        Directory.CreateDirectory(baseInstallDirectory);

        DiskSpaceCheckResult diskCheck = CheckDiskSpace(baseInstallDirectory, manifest);
        if (!diskCheck.HasEnoughSpace)
        {
            throw new InvalidOperationException(diskCheck.Message);
        }

        // A new GUID folder (the "N" format gives 32 hex digits, no hyphens) keeps parallel or
        // leftover runs from sharing a zip or a staging tree.
        string tempRoot = Path.Combine(Path.GetTempPath(), "MelreTor", Guid.NewGuid().ToString("N"));
        string stagingDirectory = Path.Combine(tempRoot, "staging");
        string tempZipPath = Path.Combine(tempRoot, "client-package.zip");

        Directory.CreateDirectory(tempRoot);
        Directory.CreateDirectory(stagingDirectory);

        try
        {
            Log("==== Begin install/update ====");
            Log($"InstallDirectory={installDirectory}");
            Log($"EffectiveBaseInstallDirectory={baseInstallDirectory}");
            Log($"Manifest.Version={manifest.Version}");
            Log($"Manifest.PackageUrl={manifest.PackageUrl}");
            Log($"Manifest.ExeRelativePath={manifest.ExeRelativePath}");

            progress?.Report(new InstallProgressInfo(5, "Starting download..."));

            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk in
            // chunks rather than being held in memory. A non-2xx status throws here and is logged
            // by the outer catch.
            using (HttpResponseMessage response = await HttpClient.GetAsync(
                manifest.PackageUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken))
            {
                response.EnsureSuccessStatusCode();

                // The Content-Length header takes precedence over the manifest size. When both are
                // missing or zero, progress shows a fixed 35 with only the byte count.
                long expectedSize = response.Content.Headers.ContentLength ?? manifest.PackageSizeBytes;
                Log($"Expected package size={expectedSize}");

                using Stream sourceStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using FileStream destinationStream = new(
                    tempZipPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 81920,
                    useAsync: true);

                // 80 KiB chunks, the same size as the FileStream buffer.
                byte[] buffer = new byte[81920];
                long totalRead = 0;

                while (true)
                {
                    int bytesRead = await sourceStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    await destinationStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                    totalRead += bytesRead;

                    if (expectedSize > 0)
                    {
                        // Maps download progress onto 5 to 60. Example: 50 MB of 100 MB gives 5 +
                        // Math.Round(27.5), which is 5 + 28 (rounding to even) = 33. The clamp
                        // keeps the value in range if more bytes arrive than were declared.
                        int percent = 5 + (int)Math.Round((double)totalRead / expectedSize * 55d);
                        percent = Math.Clamp(percent, 5, 60);
                        progress?.Report(new InstallProgressInfo(
                            percent,
                            $"Downloading... {FormatBytes(totalRead)} / {FormatBytes(expectedSize)}"));
                    }
                    else
                    {
                        progress?.Report(new InstallProgressInfo(
                            35,
                            $"Downloading... {FormatBytes(totalRead)}"));
                    }
                }
            }

            // Checked after the using block has closed both streams, so the file length is final
            // and the file is free to be read for hashing.
            FileInfo downloadedZip = new(tempZipPath);
            if (!downloadedZip.Exists || downloadedZip.Length == 0)
            {
                throw new InvalidOperationException("Downloaded package file is empty.");
            }

            Log($"Downloaded zip path={tempZipPath}");
            Log($"Downloaded zip size={downloadedZip.Length}");

            // Skipped when the manifest size is zero; otherwise even a single-byte difference
            // aborts the install.
            if (manifest.PackageSizeBytes > 0 && downloadedZip.Length != manifest.PackageSizeBytes)
            {
                throw new InvalidOperationException(
                    $"Downloaded package size mismatch. Expected {manifest.PackageSizeBytes} bytes, got {downloadedZip.Length} bytes.");
            }

            progress?.Report(new InstallProgressInfo(70, "Verifying package..."));

            // The hash check runs only when the manifest supplies one. ComputeSha256Async returns
            // lowercase hex, hence the comparison that ignores case.
            if (!string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                string actualHash = await ComputeSha256Async(tempZipPath, cancellationToken);
                Log($"Expected SHA256={manifest.Sha256}");
                Log($"Actual   SHA256={actualHash}");

                if (!string.Equals(actualHash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Package SHA256 mismatch. Expected {manifest.Sha256}, got {actualHash}.");
                }
            }

            progress?.Report(new InstallProgressInfo(80, "Extracting package to staging..."));
            Log($"Extracting zip to staging directory: {stagingDirectory}");
            // The staging folder is new and empty, so overwriteFiles only matters for duplicate
            // entries inside the archive.
            ZipFile.ExtractToDirectory(tempZipPath, stagingDirectory, overwriteFiles: true);

            // Confirms the package really contains the exe before the existing install is deleted.
            string stagedExePath = GetExpectedExePath(stagingDirectory, manifest.ExeRelativePath);
            Log($"Staged EXE path={stagedExePath}");

            if (!File.Exists(stagedExePath))
            {
                throw new FileNotFoundException("Staged executable was not found after extraction.", stagedExePath);
            }

            progress?.Report(new InstallProgressInfo(88, "Preparing install folder..."));
            // The first step that changes the install folder. It removes only the managed
            // artifacts; other files in the base stay.
            DeleteManagedInstallArtifacts(baseInstallDirectory, manifest.ExeRelativePath);

            progress?.Report(new InstallProgressInfo(92, "Copying files into install folder..."));
            // Copies everything from staging, including any files outside the managed set, and
            // overwrites files of the same name.
            CopyDirectoryContents(stagingDirectory, baseInstallDirectory);
            Log("Copied staged files into install directory.");

            progress?.Report(new InstallProgressInfo(97, "Validating installed files..."));
            string installedExePath = GetExpectedExePath(baseInstallDirectory, manifest.ExeRelativePath);
            Log($"Installed EXE path={installedExePath}");

            if (!File.Exists(installedExePath))
            {
                throw new FileNotFoundException("Installed executable was not found after copy.", installedExePath);
            }

            progress?.Report(new InstallProgressInfo(100, "Install complete."));
            Log("Install/update completed successfully.");
        }
        catch (Exception ex)
        {
            // Logs the full exception, then the bare throw passes it on to the caller with its
            // original stack trace.
            Log($"Install/update failed: {ex}");
            throw;
        }
        finally
        {
            // Removing temp happens on both success and failure. A cleanup error is only logged,
            // so it never replaces the install's own result or exception.
            try
            {
                if (Directory.Exists(tempRoot))
                {
                    Directory.Delete(tempRoot, true);
                }
            }
            catch (Exception ex)
            {
                Log($"Temp cleanup failed: {ex}");
            }
        }
    }

    /// <summary>
    /// All the work runs synchronously on the caller's thread, and the returned Task is already
    /// complete. The bases are compared after resolving and ignoring case, so picking the top-level
    /// folder instead of its parent counts as the same location.
    /// </summary>
    public Task MoveInstalledGameAsync(
        string currentInstallDirectory,
        string newInstallDirectory,
        LauncherManifest manifest,
        IProgress<InstallProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        string currentBase = GetEffectiveBaseInstallDirectory(currentInstallDirectory, manifest.ExeRelativePath);
        string newBase = GetEffectiveBaseInstallDirectory(newInstallDirectory, manifest.ExeRelativePath);

        if (string.Equals(currentBase, newBase, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("New install location is the same as the current install location.");
        }

        string currentExePath = GetExpectedExePath(currentBase, manifest.ExeRelativePath);
        if (!File.Exists(currentExePath))
        {
            throw new InvalidOperationException("Current installation could not be validated.");
        }

        DiskSpaceCheckResult diskCheck = CheckDiskSpace(newBase, manifest);
        if (!diskCheck.HasEnoughSpace)
        {
            throw new InvalidOperationException(diskCheck.Message);
        }

        // Copying through temp means the source is fully read before anything at the destination
        // is deleted.
        string tempRoot = Path.Combine(Path.GetTempPath(), "MelreTorMove", Guid.NewGuid().ToString("N"));
        string stagingDirectory = Path.Combine(tempRoot, "staging");
        Directory.CreateDirectory(stagingDirectory);

        try
        {
            progress?.Report(new InstallProgressInfo(10, "Preparing move..."));
            Directory.CreateDirectory(newBase);

            progress?.Report(new InstallProgressInfo(25, "Staging current installation..."));
            CopyManagedInstallArtifacts(currentBase, stagingDirectory, manifest.ExeRelativePath);

            progress?.Report(new InstallProgressInfo(55, "Preparing destination..."));
            DeleteManagedInstallArtifacts(newBase, manifest.ExeRelativePath);

            progress?.Report(new InstallProgressInfo(75, "Copying to new location..."));
            CopyDirectoryContents(stagingDirectory, newBase);

            progress?.Report(new InstallProgressInfo(90, "Validating moved installation..."));
            string movedExePath = GetExpectedExePath(newBase, manifest.ExeRelativePath);
            if (!File.Exists(movedExePath))
            {
                throw new FileNotFoundException("Moved executable was not found after copy.", movedExePath);
            }

            progress?.Report(new InstallProgressInfo(95, "Cleaning old installation..."));
            // The old artifacts are removed only after the moved exe has been found at the new
            // location.
            DeleteManagedInstallArtifacts(currentBase, manifest.ExeRelativePath);

            progress?.Report(new InstallProgressInfo(100, "Move complete."));
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempRoot))
                {
                    Directory.Delete(tempRoot, true);
                }
            }
            catch
            {
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes only the managed artifacts. The base folder and any other files in it remain.
    /// </summary>
    public void UninstallGame(string installDirectory, LauncherManifest manifest)
    {
        string effectiveBase = GetEffectiveBaseInstallDirectory(installDirectory, manifest.ExeRelativePath);
        DeleteManagedInstallArtifacts(effectiveBase, manifest.ExeRelativePath);
    }

    /// <summary>
    /// UseShellExecute lets the operating system shell start the exe, with the exe's own folder as
    /// the working directory. Process.Start may return null, which is passed straight to the
    /// caller.
    /// </summary>
    public Process? LaunchInstalledGame(string installDirectory, LauncherManifest manifest, string? arguments = null)
    {
        if (manifest == null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        string exePath = GetExpectedExePath(installDirectory, manifest.ExeRelativePath);
        if (!File.Exists(exePath))
        {
            throw new FileNotFoundException("Installed executable was not found.", exePath);
        }

        ProcessStartInfo startInfo = new()
        {
            FileName = exePath,
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? installDirectory,
            Arguments = arguments ?? string.Empty,
            UseShellExecute = true
        };

        Log($"Launching game. EXE={exePath} Args={startInfo.Arguments}");
        return Process.Start(startInfo);
    }

    /// <summary>
    /// The log lives under the user's local application data, and its folder is created on every
    /// call.
    /// </summary>
    public static string GetLogFilePath()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelreTor",
            "Logs");

        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "launcher.log");
    }

    /// <summary>
    /// Example: "/Client/Bin/run.exe" normalises to Client\Bin\run.exe and returns "Client".
    /// "run.exe" has no separator, so IndexOf gives -1 and the result is empty.
    /// </summary>
    private static string GetTopLevelPackageRootName(string exeRelativePath)
    {
        string normalized = exeRelativePath
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar)
            .Trim(Path.DirectorySeparatorChar);

        int firstSep = normalized.IndexOf(Path.DirectorySeparatorChar);
        if (firstSep <= 0)
        {
            return string.Empty;
        }

        return normalized[..firstSep];
    }

    /// <summary>
    /// Items that do not exist are skipped. With no top-level name, only Engine is removed.
    /// </summary>
    private static void DeleteManagedInstallArtifacts(string baseInstallDirectory, string exeRelativePath)
    {
        string topLevel = GetTopLevelPackageRootName(exeRelativePath);

        if (!string.IsNullOrWhiteSpace(topLevel))
        {
            string rootGameDir = Path.Combine(baseInstallDirectory, topLevel);
            if (Directory.Exists(rootGameDir))
            {
                Directory.Delete(rootGameDir, true);
            }

            string rootBootstrapExe = Path.Combine(baseInstallDirectory, topLevel + ".exe");
            if (File.Exists(rootBootstrapExe))
            {
                File.Delete(rootBootstrapExe);
            }
        }

        string engineDir = Path.Combine(baseInstallDirectory, "Engine");
        if (Directory.Exists(engineDir))
        {
            Directory.Delete(engineDir, true);
        }
    }

    /// <summary>
    /// Mirrors DeleteManagedInstallArtifacts, and the staging tree gets the same layout as a base.
    /// This lets CopyDirectoryContents later place it straight into a new base.
    /// </summary>
    private static void CopyManagedInstallArtifacts(string baseInstallDirectory, string stagingDirectory, string exeRelativePath)
    {
        string topLevel = GetTopLevelPackageRootName(exeRelativePath);
        Directory.CreateDirectory(stagingDirectory);

        if (!string.IsNullOrWhiteSpace(topLevel))
        {
            string rootGameDir = Path.Combine(baseInstallDirectory, topLevel);
            if (Directory.Exists(rootGameDir))
            {
                CopyDirectoryContents(rootGameDir, Path.Combine(stagingDirectory, topLevel));
            }

            string rootBootstrapExe = Path.Combine(baseInstallDirectory, topLevel + ".exe");
            if (File.Exists(rootBootstrapExe))
            {
                File.Copy(rootBootstrapExe, Path.Combine(stagingDirectory, Path.GetFileName(rootBootstrapExe)), overwrite: true);
            }
        }

        string engineDir = Path.Combine(baseInstallDirectory, "Engine");
        if (Directory.Exists(engineDir))
        {
            CopyDirectoryContents(engineDir, Path.Combine(stagingDirectory, "Engine"));
        }
    }

    /// <summary>
    /// Directories are created first so that empty ones are copied too. Relative paths keep the
    /// structure. Existing destination files are overwritten, and files found only at the
    /// destination are kept.
    /// </summary>
    private static void CopyDirectoryContents(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);

        foreach (string directory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(sourceDirectory, directory);
            Directory.CreateDirectory(Path.Combine(destinationDirectory, relative));
        }

        foreach (string file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(sourceDirectory, file);
            string destinationFile = Path.Combine(destinationDirectory, relative);

            string? destinationParent = Path.GetDirectoryName(destinationFile);
            if (!string.IsNullOrWhiteSpace(destinationParent))
            {
                Directory.CreateDirectory(destinationParent);
            }

            File.Copy(file, destinationFile, overwrite: true);
        }
    }

    /// <summary>
    /// Opened with FileShare.Read so other readers are not blocked while the hash is computed.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
    {
        using FileStream stream = new(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            useAsync: true);

        using SHA256 sha = SHA256.Create();
        byte[] hash = await sha.ComputeHashAsync(stream, cancellationToken);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Any logging failure is swallowed, so logging can never abort an install or a move.
    /// Timestamps use local time with milliseconds.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            string logPath = GetLogFilePath();
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
            File.AppendAllText(logPath, line);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is TB. Example: 1536 gives "1.5
    /// KB", and 5368709120 gives "5 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int index = 0;

        while (value >= 1024 && index < suffixes.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return $"{value:0.##} {suffixes[index]}";
    }
}
