/*
 * Drives a WPF setup window and a separate static uninstall routine. The install command checks
 * and normalizes the chosen folder, then copies the running program and its content into it. It
 * writes a launcher marker JSON and a selected-game file under Launcher, adds optional shortcuts
 * and a per-user uninstall registry entry, starts the installed exe with --game, and shuts the
 * installer down. Observable properties carry status, progress and errors to the view, and the
 * change hooks re-raise the computed CanInstall and HasError. Uninstall confirms with the user,
 * locks every chunk-updated game, and deletes only manifest files whose length and hash still
 * match, plus pack files. It then removes the shortcuts and the registry key.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using EvdeVia.Helpers;
using EvdeVia.Patching;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace EvdeVia.ViewModel;

public partial class InstallerViewModel : ObservableObject
{
    private const string DefaultInstallationRelativePath = "patch/GameInstallation.rar";
    /// <summary>
    /// These properties are expression-bodied, so GameProfile.Current is read again on every access
    /// rather than captured once.
    /// </summary>
    public static string GameName => GameProfile.Current.LauncherDisplayName;
    private static string DefaultInstallPath => GameProfile.Current.DefaultInstallDirectory;
    private static string DefaultDomain => GameProfile.Current.LegacyDomain;
    private static string ExeName => GameProfile.Current.LauncherExecutable;
    public string LogoPath => GameProfile.Current.LogoPath;

    /// <summary>
    /// The initial value is set on the backing field, so OnInstallPathChanged does not run for it;
    /// the constructor fills the disk-space text itself.
    /// </summary>
    [ObservableProperty] private string _installPath = DefaultInstallPath;
    [ObservableProperty] private string _diskSpaceInfo = "";
    [ObservableProperty] private bool _createDesktopShortcut = true;
    [ObservableProperty] private bool _createStartMenuShortcut = true;
    [ObservableProperty] private bool _isInstalling;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _installComplete;
    [ObservableProperty] private string _errorMessage = "";

    public string GameTitle => $"{GameName} - Setup";
    public string WelcomeText => $"Welcome to {GameName} Setup";
    /// <summary>
    /// HasError and CanInstall are computed and have no notifications of their own; the hooks below
    /// raise them whenever IsInstalling, InstallComplete or ErrorMessage changes.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    /// <summary>
    /// Install is offered only when idle, not yet finished and with no error shown; after a failure
    /// it stays off until the path is edited, which clears ErrorMessage.
    /// </summary>
    public bool CanInstall => !IsInstalling && !InstallComplete && string.IsNullOrEmpty(ErrorMessage);

    public InstallerViewModel()
    {
        UpdateDiskSpaceInfo();
    }

    private void UpdateDiskSpaceInfo()
    {
        try
        {
            // A rooted path such as C:\Games\X gives "C:\"; a relative or empty path gives an
            // empty root, and the text is blanked instead of querying a drive.
            string root = Path.GetPathRoot(InstallPath) ?? "";
            if (!string.IsNullOrEmpty(root))
            {
                var drive = new DriveInfo(root);
                // Bytes are divided by 1024³, so 53,687,091,200 free bytes show as "50.0 GB
                // available on C:\".
                double freeGb = drive.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0);
                DiskSpaceInfo = $"{freeGb:F1} GB available on {root}";
            }
            else
            {
                DiskSpaceInfo = "";
            }
        }
        catch
        {
            // A missing or not-ready drive makes DriveInfo throw, and any such failure ends up as
            // this fixed message instead of reaching the UI.
            DiskSpaceInfo = "Unable to determine disk space";
        }
    }

    /// <summary>
    /// Runs after each change to InstallPath, including the reassignments inside Install; clearing
    /// ErrorMessage re-enables the Install button for the new path.
    /// </summary>
    partial void OnInstallPathChanged(string value)
    {
        ErrorMessage = "";
        UpdateDiskSpaceInfo();
        OnPropertyChanged(nameof(CanInstall));
    }

    partial void OnIsInstallingChanged(bool value) => OnPropertyChanged(nameof(CanInstall));
    partial void OnInstallCompleteChanged(bool value) => OnPropertyChanged(nameof(CanInstall));
    partial void OnErrorMessageChanged(string value) { OnPropertyChanged(nameof(CanInstall)); OnPropertyChanged(nameof(HasError)); }

    [RelayCommand]
    private void Browse()
    {
        // The picker opens in the parent of the current path; when there is no parent, for example
        // for a drive root, it falls back to C:\.
        var dialog = new OpenFolderDialog
        {
            Title = $"Select {GameName} Installation Folder",
            DefaultDirectory = Path.GetDirectoryName(InstallPath) ?? "C:\\"
        };

        // ShowDialog returns a nullable bool, and only true means a folder was picked; cancelling
        // leaves InstallPath unchanged.
        if (dialog.ShowDialog() == true)
        {
            InstallPath = GameProfile.NormalizeInstallerDirectory(dialog.FolderName);
        }
    }

    [RelayCommand]
    private async Task Install()
    {
        // A second invocation while a run is active returns at once, before any state is touched.
        if (IsInstalling) return;

        IsInstalling = true;
        ErrorMessage = "";
        Progress = 0;

        try
        {
            // The access check comes before any disk work, so a refusal only sets ErrorMessage
            // through the catch block below.
            if (!GameProfile.IsGameAccessAllowed(GameProfile.Current.GameId))
                throw new InvalidOperationException("ZallavexWorld access is not currently enabled for this installation.");

            // Normalizing again covers paths typed into the box rather than picked with Browse;
            // validation must follow it and precede any directory creation.
            InstallPath = GameProfile.NormalizeInstallerDirectory(InstallPath);
            ValidateChunkInstallDirectory(InstallPath);

            // Create install directory
            StatusText = "Creating installation directory...";
            // Progress jumps through fixed milestones (10, 20, 50, 70, 85, 100) set by each stage;
            // it does not measure copied bytes.
            Progress = 10;
            Directory.CreateDirectory(InstallPath);
            Directory.CreateDirectory(Path.Combine(InstallPath, "Launcher"));

            // Copy launcher files
            StatusText = "Copying launcher files...";
            Progress = 20;

            // Uses Environment.ProcessPath, falls back to the main module path, and aborts the
            // install when neither yields a path.
            string currentExe = Environment.ProcessPath
                ?? Process.GetCurrentProcess().MainModule?.FileName
                ?? "";
            if (string.IsNullOrEmpty(currentExe))
                throw new Exception("Could not determine current executable path.");

            string targetExe = Path.Combine(InstallPath, ExeName);
            // The target exe path is checked against the install root before anything is written
            // to it.
            PathPolicy.RejectReparsePoints(Path.GetFullPath(InstallPath), targetExe);

            string sourceDir = Path.GetDirectoryName(Path.GetFullPath(currentExe))!;
            string targetDir = Path.GetFullPath(InstallPath);
            // AppContext.BaseDirectory ends with a separator while GetDirectoryName results do
            // not, so it is trimmed to make the string comparisons below meaningful.
            string baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string? executingAssemblyDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // Single-file mode is assumed when Assembly.Location is empty, as it is in a
            // single-file bundle, or when the exe folder differs from the base or assembly folder.
            // Example: Setup.exe in D:\Dl with the assembly and base directory also in D:\Dl gives
            // false.
            bool isSingleFileHost = string.IsNullOrEmpty(System.Reflection.Assembly.GetExecutingAssembly().Location)
                || !string.Equals(sourceDir, baseDir, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(executingAssemblyDir) && !string.Equals(sourceDir, executingAssemblyDir, StringComparison.OrdinalIgnoreCase));

            if (isSingleFileHost)
            {
                // File.Copy onto the same file would throw, so the copy is skipped when the
                // installer already runs from the target exe path; the copy takes the name
                // ExeName.
                if (!string.Equals(Path.GetFullPath(currentExe), Path.GetFullPath(targetExe), StringComparison.OrdinalIgnoreCase))
                    File.Copy(currentExe, targetExe, overwrite: true);

                // In single-file mode only the Resources folder is copied from the base directory
                // and, when it differs, from the assembly directory.
                CopyContentFromBaseDir(baseDir, targetDir);
                if (!string.IsNullOrEmpty(executingAssemblyDir)
                    && !string.Equals(executingAssemblyDir, baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    CopyContentFromBaseDir(executingAssemblyDir, targetDir);
                }
            }
            else if (!string.Equals(baseDir, targetDir, StringComparison.OrdinalIgnoreCase))
            {
                // In the multi-file case the whole base directory tree is copied, minus the names
                // CopyDirectory filters out; this is skipped when already running from the target
                // folder.
                CopyDirectory(baseDir, targetDir);
                // The copied exe keeps its original name, so D:\Dl\Setup.exe lands as
                // target\Setup.exe and is then moved to target\ExeName, replacing any older copy.
                string copiedExe = Path.Combine(targetDir, Path.GetFileName(currentExe));
                if (!string.Equals(copiedExe, targetExe, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(copiedExe))
                {
                    File.Move(copiedExe, targetExe, overwrite: true);
                }
            }

            // Write config
            StatusText = "Writing configuration...";
            Progress = 50;

            string launcherDir = Path.Combine(InstallPath, "Launcher");
            GameProfile profile = GameProfile.Current;
            string markerPath = Path.Combine(launcherDir, profile.InstallationMarkerFileName);
            PathPolicy.RejectReparsePoints(targetDir, markerPath);
            // Reading an existing marker first lets a reinstall keep its OriginalGameId; only a
            // first install detects the original game from the folder. Malformed JSON throws and
            // fails the install through the catch.
            var existing = File.Exists(markerPath)
                ? JsonSerializer.Deserialize<LauncherInstallation>(File.ReadAllText(markerPath))
                : null;
            File.WriteAllText(markerPath, JsonSerializer.Serialize(new LauncherInstallation
            {
                GameId = profile.InstallationIdentity,
                InstallDirectory = targetDir,
                OriginalGameId = existing is null ? GameProfile.DetectExistingGame(targetDir) : existing.OriginalGameId,
                ZallavexWorldRelativeDirectory = Path.GetRelativePath(targetDir, GameProfile.ResolveGameDirectory(targetDir, "zallavexworld"))
                    .Replace(Path.DirectorySeparatorChar, '/')
            }));
            string selectedGamePath = Path.Combine(launcherDir, "selected-game.txt");
            PathPolicy.RejectReparsePoints(targetDir, selectedGamePath);
            // The profile's GameId is written as plain text, replacing any previous selection.
            File.WriteAllText(selectedGamePath, profile.GameId);

            // Create shortcuts
            StatusText = "Creating shortcuts...";
            Progress = 70;

            // CreateShortcutFile swallows its own errors, so a shortcut that cannot be created
            // does not fail the install.
            if (CreateDesktopShortcut)
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcutPath = Path.Combine(desktopPath, $"{GameName}.lnk");
                CreateShortcutFile(shortcutPath, targetExe, InstallPath, $"Launch {GameName}");
            }

            if (CreateStartMenuShortcut)
            {
                string startMenuPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    "Programs", GameName);
                // Shortcuts go into a per-user Start Menu\Programs subfolder named after the game,
                // created if missing.
                Directory.CreateDirectory(startMenuPath);
                string shortcutPath = Path.Combine(startMenuPath, $"{GameName}.lnk");
                CreateShortcutFile(shortcutPath, targetExe, InstallPath, $"Launch {GameName}");
            }

            // Registry (uninstall entry)
            StatusText = "Registering application...";
            Progress = 85;

            try
            {
                // Written under HKCU, so no elevation is needed. UninstallString reruns the
                // installed exe with --uninstall, NoModify/NoRepair hide those buttons, and any
                // registry error is ignored so the install still completes.
                using var key = Registry.CurrentUser.CreateSubKey(
                    $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{GameName}");
                key.SetValue("DisplayName", $"{GameName} Launcher");
                key.SetValue("InstallLocation", InstallPath);
                key.SetValue("DisplayIcon", targetExe);
                key.SetValue("UninstallString", $"\"{targetExe}\" --uninstall");
                key.SetValue("Publisher", GameName);
                key.SetValue("NoModify", 1);
                key.SetValue("NoRepair", 1);
            }
            catch { }

            Progress = 100;
            StatusText = "Installation complete! Launching...";
            // Setting InstallComplete turns CanInstall off for good in this window; a later launch
            // failure still shows an error but leaves this flag true.
            InstallComplete = true;

            // Launch the launcher
            await Task.Delay(1000);
            var launchInfo = new ProcessStartInfo
            {
                FileName = targetExe,
                WorkingDirectory = InstallPath,
                UseShellExecute = false
            };
            // ArgumentList passes each argument separately, so a GameId containing spaces reaches
            // the launcher as a single argument.
            launchInfo.ArgumentList.Add("--game");
            launchInfo.ArgumentList.Add(GameProfile.Current.GameId);
            // Process.Start returns null when no new process was started, in which case one retry
            // is made through the shell.
            if (Process.Start(launchInfo) is null)
            {
                launchInfo.UseShellExecute = true;
                Process.Start(launchInfo);
            }

            // Close installer
            await Task.Delay(500);
            // Shutdown is marshalled onto the application's UI thread through its dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Application.Current.Shutdown();
            });
        }
        catch (Exception ex)
        {
            // Any failure in the steps above ends here; resetting IsInstalling while ErrorMessage
            // is set keeps CanInstall false until the path changes.
            ErrorMessage = ex.Message;
            StatusText = "Installation failed.";
            IsInstalling = false;
        }
    }

    /// <summary>
    /// Copies only the Resources subfolder, and only when it exists.
    /// </summary>
    private static void CopyContentFromBaseDir(string baseDir, string installDir)
    {
        string resources = Path.Combine(baseDir, "Resources");
        if (Directory.Exists(resources))
        {
            string destResources = Path.Combine(installDir, "Resources");
            CopyDirectory(resources, destResources);
        }
    }

    private static void CopyDirectory(string sourceDir, string destDir)
    {
        // Copying a folder onto itself is a no-op; this also stops the recursion when source and
        // destination coincide.
        if (string.Equals(Path.GetFullPath(sourceDir), Path.GetFullPath(destDir), StringComparison.OrdinalIgnoreCase))
            return;

        // The destination is checked before it is created, then again per file before each
        // overwrite.
        PathPolicy.RejectReparsePoints(destDir, destDir);
        Directory.CreateDirectory(destDir);
        foreach (string file in Directory.GetFiles(sourceDir))
        {
            // ZallavexWorld.json is skipped in every folder of the tree, not just the top level.
            if (string.Equals(Path.GetFileName(file), "ZallavexWorld.json", StringComparison.OrdinalIgnoreCase))
                continue;

            string destFile = Path.Combine(destDir, Path.GetFileName(file));
            PathPolicy.RejectReparsePoints(destDir, destFile);
            System.IO.File.Copy(file, destFile, overwrite: true);
        }
        foreach (string dir in Directory.GetDirectories(sourceDir))
        {
            string name = Path.GetFileName(dir);
            // Launcher, game and engine subtrees are not copied, and neither is any directory that
            // is a reparse point, so the recursion never follows links.
            if (string.Equals(name, "Launcher", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Game", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Games", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "ZallavexUE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "ZallavexWorld", StringComparison.OrdinalIgnoreCase)
                || (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
            {
                continue;
            }

            CopyDirectory(dir, Path.Combine(destDir, name));
        }
    }

    /// <summary>
    /// Creates a .lnk through the late-bound WScript.Shell COM object; a missing ProgID or any COM
    /// error returns silently, leaving no shortcut.
    /// </summary>
    private static void CreateShortcutFile(string shortcutPath, string targetPath, string workingDirectory, string description)
    {
        try
        {
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return;

            dynamic? shell = Activator.CreateInstance(shellType);
            if (shell == null) return;

            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = workingDirectory;
            shortcut.Description = description;
            // The icon is taken from the target exe itself.
            shortcut.IconLocation = targetPath;
            shortcut.Save();

            // The COM objects are released only on the success path; an exception skips these
            // calls.
            Marshal.ReleaseComObject(shortcut);
            Marshal.ReleaseComObject(shell);
        }
        catch
        {
        }
    }

    public static async Task RunUninstallAsync()
    {
        await UninstallChunkGameAsync();
    }

    private static void ValidateChunkInstallDirectory(string directory)
    {
        // Examples: "D:\" equals its own root and is rejected, while "D:\Games" passes this check.
        string path = PathPolicy.NormalizeRoot(Path.GetFullPath(directory), requireExisting: true);
        if (string.Equals(Path.TrimEndingDirectorySeparator(path),
            Path.TrimEndingDirectorySeparator(Path.GetPathRoot(path)!),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Choose a dedicated game folder, not a drive root.");
        }

        // The root and every reserved subfolder that install or uninstall will write into are
        // checked before use.
        PathPolicy.RejectReparsePoints(path, path);
        PathPolicy.RejectReparsePoints(path, Path.Combine(path, "Launcher"));
        PathPolicy.RejectReparsePoints(path, Path.Combine(path, "Game"));
        PathPolicy.RejectReparsePoints(path, Path.Combine(path, "Games"));
        PathPolicy.RejectReparsePoints(path, GameProfile.ResolveGameDirectory(path, "zallavexworld"));

        // Appending exactly one separator makes the prefix test respect folder boundaries: with
        // installer C:\Dl\, C:\Dl\Game is rejected but C:\Dl2\Game is not.
        string installerDirectory = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (path.StartsWith(installerDirectory, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose an installation folder outside the launcher download folder.");

        // A missing or empty folder always passes; a non-empty one must be recognized by the
        // current profile as an existing installation.
        if (Directory.Exists(path)
            && Directory.EnumerateFileSystemEntries(path).Any()
            && !GameProfile.Current.IsRecognizedInstallation(path))
        {
            throw new InvalidOperationException("Choose an empty folder or an existing Zallavex launcher, ZallavexWorld, or legacy Zallavex installation.");
        }
    }

    private static async Task UninstallChunkGameAsync()
    {
        GameProfile profile = GameProfile.Current;
        // Without the installation marker nothing is touched, and the user is told so.
        if (!profile.HasInstallationMarker())
        {
            MessageBox.Show("This folder is not a registered " + GameName + " installation. No files were removed.", "Uninstall",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Only games that use chunk updates are handled; the prompt lists each distinct game
        // directory once.
        var games = GameProfile.AvailableGames.Where(game => game.UsesChunkUpdates).ToArray();
        var result = MessageBox.Show("Remove the shared Zallavex UE installation and any Seasonal add-on files? " +
            "The legacy Zallavex installation is kept.\n\n" +
            string.Join("\n", games.Select(game => game.GameDirectory).Distinct(StringComparer.OrdinalIgnoreCase)) +
            "\n\nSaved games, game settings, modified files and additional files will be kept.",
            "Uninstall " + GameName, MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            await Task.Run(async () =>
            {
                var installLocks = new List<IDisposable>();
                try
                {
                    // Root locks are taken in a fixed ordinal-ignore-case order, then each game's
                    // update.lock in GameId order. FileShare.None makes opening fail while another
                    // process holds the file, and that error lands in the outer catch.
                    foreach (string installRoot in games.Select(game => game.GameDirectory).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
                        installLocks.Add(InstallRootLock.Acquire(installRoot));

                    foreach (GameProfile game in games.OrderBy(entry => entry.GameId, StringComparer.Ordinal))
                    {
                        PathPolicy.RejectReparsePoints(game.LauncherDirectory, game.GameDirectory);
                        PathPolicy.RejectReparsePoints(game.LauncherDirectory, game.StateDirectory);
                        Directory.CreateDirectory(game.StateDirectory);
                        string lockPath = PathPolicy.Resolve(game.StateDirectory, "update.lock");
                        installLocks.Add(new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
                    }
                    foreach (GameProfile game in games)
                    {
                        // Running-game and pending-update checks happen only after every lock is
                        // held, and either condition aborts before any file is deleted.
                        if (game.IsGameRunning())
                            throw new InvalidOperationException("Close " + game.DisplayName + " before uninstalling.");
                        if (ChunkUpdateService.HasPendingUpdate(game.StateDirectory))
                            throw new InvalidOperationException("An interrupted " + game.DisplayName + " update must be recovered first. Open the launcher and select that game to resume the update.");
                    }

                    // A first pass resolves every manifest path and collects pack files for all
                    // games, so a bad path throws before any game loses a file.
                    var installations = new List<(GameProfile Game, BuildManifest? Manifest, string[] PackFiles)>();
                    foreach (var game in games)
                    {
                        var manifest = await InstalledBuildStore.LoadAsync(game.StateDirectory, game.GameId);
                        if (manifest is not null)
                        {
                            foreach (ManifestFile file in manifest.Files)
                                PathPolicy.Resolve(game.GameDirectory, file.Path);
                        }

                        string chunkDirectory = PathPolicy.Resolve(game.StateDirectory, "chunks");
                        // Only .bin files whose base name is exactly 64 hex digits count as pack
                        // files; other files in chunks are kept.
                        string[] packFiles = Directory.Exists(chunkDirectory)
                            ? Directory.EnumerateFiles(chunkDirectory, "*.bin")
                                .Where(file => Path.GetFileNameWithoutExtension(file).Length == 64
                                    && Path.GetFileNameWithoutExtension(file).All(Uri.IsHexDigit)).ToArray()
                            : Array.Empty<string>();
                        foreach (string packFile in packFiles)
                            PathPolicy.RejectReparsePoints(game.StateDirectory, packFile);
                        installations.Add((game, manifest, packFiles));
                    }

                    foreach (var installation in installations)
                    {
                        var game = installation.Game;
                        if (installation.Manifest is not null)
                        {
                            foreach (ManifestFile file in installation.Manifest.Files)
                            {
                                string target = PathPolicy.Resolve(game.GameDirectory, file.Path);
                                // A file is deleted only when its length and SHA-256 still match
                                // the manifest, so edited or replaced files survive.
                                if (await FileIntegrity.MatchesAsync(target, file.Length, file.Sha256))
                                {
                                    PathPolicy.RejectReparsePoints(game.GameDirectory, target);
                                    File.Delete(target);
                                }
                            }
                            // The receipt is removed only when a manifest was loaded, after that
                            // game's matching files are gone.
                            File.Delete(PathPolicy.Resolve(game.StateDirectory, InstalledBuildStore.ReceiptFileName));
                        }

                        foreach (string packFile in installation.PackFiles)
                        {
                            PathPolicy.RejectReparsePoints(game.StateDirectory, packFile);
                            File.Delete(packFile);
                        }
                    }
                }
                finally
                {
                    // Every acquired lock is released, including when acquisition stopped partway.
                    foreach (IDisposable installLock in installLocks) installLock.Dispose();
                }
            });

            // Shortcuts and the registry key are removed only after the file work succeeds; the
            // Start Menu folder itself is left in place.
            string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), GameName + ".lnk");
            if (File.Exists(desktop)) File.Delete(desktop);
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", GameName, GameName + ".lnk");
            if (File.Exists(startMenu)) File.Delete(startMenu);
            Registry.CurrentUser.DeleteSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + GameName, throwOnMissingSubKey: false);

            MessageBox.Show("Managed game files were removed. Saved, modified and additional files were kept.\n\n" +
                "Launcher files remain in " + profile.LauncherDirectory + " and can be removed after this window closes.",
                "Uninstall complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure, including a lock held by another process, is shown to the user and not
            // rethrown.
            MessageBox.Show(ex.Message, "Uninstall could not finish", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
