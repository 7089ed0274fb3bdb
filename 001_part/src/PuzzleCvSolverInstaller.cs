/*
 * One executable acts as installer, uninstaller and delayed cleanup helper, and Main picks the
 * role from its command-line switches. Install resolves and validates a folder and stops a running
 * companion from an earlier install there. It then extracts the embedded zip, sets a per-user
 * environment variable, writes an ownership marker with a fresh GUID and copies itself as
 * uninstall.exe. It also registers uninstall details, shortcuts and a Run entry, then starts the
 * companion and waits for it to report ready. Uninstall checks the marker, removes per-user
 * settings that still point at its folder, and launches a temp copy of itself with --cleanup and
 * the marker text; that copy waits, re-checks the marker and deletes only what the payload lists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

internal static partial class PuzzleCvSolverInstaller
{
    /// <summary>
    /// ProductName is both the message box title and the desktop and start menu shortcut file name,
    /// so RemoveApplicationShortcuts finds only desktop shortcuts carrying the current name.
    /// </summary>
    private const string ProductName = "FenmeRio Solver";
    private const string ProductVersion = "1.1.1";
    /// <summary>
    /// ProductKey is the first field of the marker; ReadAndValidateMarker rejects any marker whose
    /// first field differs, so changing it makes existing installs look foreign.
    /// </summary>
    private const string ProductKey = "PuzzleCvSolver";
    private const string InstallDirectoryName = "FenmeRio Solver";
    private const string CompanionFileName = "TorraDex.exe";
    private const string DolaGameSolverDirectoryVariable = "DOLA_GAME_SOLVER_DIR";
    /// <summary>
    /// The marker file holds four '|'-separated fields: product key, a per-install GUID in "N"
    /// format, the full install path, and the version.
    /// </summary>
    private const string MarkerName = ".puzzle-cv-solver-install";
    private const string ErrorLogName = "TorraDex-install-error.log";
    private const string PayloadResource = "PuzzleCvSolver.payload.zip";
    /// <summary>
    /// With a null new name, MoveFileEx queues the file for deletion at the next restart; Cleanup
    /// uses this for its own temp copy, which cannot delete itself while running.
    /// </summary>
    private const int MoveFileDelayUntilReboot = 0x00000004;
    /// <summary>
    /// The standard Windows values HWND_BROADCAST, WM_SETTINGCHANGE and SMTO_ABORTIFHUNG, used
    /// together by BroadcastEnvironmentChanged.
    /// </summary>
    private const int HwndBroadcast = 0xffff;
    private const int WmSettingChange = 0x001a;
    private const uint SmtoAbortIfHung = 0x0002;
    private const string UninstallRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PuzzleCvSolver";
    private const string StartupRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupValueName = "TorraDex";
    /// <summary>
    /// Total time StartCompanion keeps polling for a ready status before it fails the install.
    /// </summary>
    private const int CompanionStartTimeoutMs = 8000;

    /// <summary>
    /// The timeout variant lets a hung window delay the broadcast only for the given timeout
    /// instead of blocking.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr hWnd,
        uint message,
        UIntPtr wParam,
        string lParam,
        uint flags,
        uint timeout,
        out UIntPtr result);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

    /// <summary>
    /// A single-threaded apartment suits the shell COM object created in CreateShortcut and the
    /// Windows Forms message box.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // --silent is read first so every path, help included, honours it; switches match
        // case-insensitively anywhere in args.
        bool silent = args.Any(arg => EqualsIgnoreCase(arg, "--silent"));
        if (args.Any(arg => EqualsIgnoreCase(arg, "--help") || EqualsIgnoreCase(arg, "-h")))
        {
            Show("Usage:\n  TorraDex-setup.exe [--silent] [--install-dir <path>]\n  uninstall.exe --uninstall [--silent]", silent);
            return 0;
        }

        // Precedence is help, then cleanup, then uninstall, with install as the default. A cleanup
        // without --install-dir passes null, which ValidateInstallDirectory rejects, so Cleanup
        // returns 1.
        if (args.Any(arg => EqualsIgnoreCase(arg, "--cleanup")))
        {
            string cleanupDir = ReadOption(args, "--install-dir");
            string cleanupMarker = ReadOption(args, "--marker-token");
            return Cleanup(cleanupDir, cleanupMarker);
        }

        if (args.Any(arg => EqualsIgnoreCase(arg, "--uninstall")))
        {
            return Uninstall(silent);
        }

        // An --install-dir with no following value reads as null here, and Install then falls back
        // to the default folder.
        return Install(silent, ReadOption(args, "--install-dir"));
    }

    private static int Install(bool silent, string requestedInstallDir)
    {
        // A log left by an earlier run is removed so it cannot be mistaken for this run's failure.
        ClearErrorLog();
        // A requested folder wins; otherwise ResolveDefaultInstallDirectory returns the registered
        // location if it still has a valid marker, else LocalAppData\Programs\FenmeRio Solver.
        string installDir = string.IsNullOrWhiteSpace(requestedInstallDir) ? ResolveDefaultInstallDirectory() : requestedInstallDir;
        try
        {
            installDir = ValidateInstallDirectory(installDir);
            // Stopping the companion and checking locks happen only when the folder already holds
            // this product's marker, so executables in an unrelated folder are never launched with
            // --status or --quit.
            bool existingOwnedInstallation = HasOwnedInstallationMarker(installDir);
            bool companionWasRunning = existingOwnedInstallation && IsCompanionRunning(installDir);
            if (companionWasRunning)
            {
                StopCompanion(installDir);
            }
            if (existingOwnedInstallation)
            {
                // Throws IOException while node.exe or the companion is still locked, before any
                // file is overwritten, so extraction does not stop halfway through replacing a
                // live install.
                EnsureInstalledFilesAreNotInUse(installDir);
            }

            // CreateDirectory does nothing on an existing folder, so reinstalling over an install
            // keeps any extra files already there.
            Directory.CreateDirectory(installDir);
            ExtractPayload(installDir);
            // The variable is set before the marker is written; if a later step throws, the
            // variable still points at this folder.
            SetDolaGameSolverDirectory(installDir);

            // A new token on every install lets a pending Cleanup from an earlier uninstall notice
            // the reinstall and leave the folder alone.
            string markerToken = Guid.NewGuid().ToString("N");
            File.WriteAllText(
                Path.Combine(installDir, MarkerName),
                ProductKey + "|" + markerToken + "|" + installDir + "|" + ProductVersion
            );

            string uninstallPath = Path.Combine(installDir, "uninstall.exe");
            // The installer copies itself so the same code later runs with --uninstall from inside
            // the install folder, where Uninstall takes its folder from this copy's location.
            File.Copy(Assembly.GetExecutingAssembly().Location, uninstallPath, true);
            RegisterUninstall(installDir, uninstallPath);
            CreateApplicationShortcuts(installDir);
            RegisterStartup(installDir);
            // StartCompanion throws if the companion never reports ready; files, registry entries
            // and shortcuts are already in place by then, yet the run still reports failure.
            StartCompanion(installDir);
            Show(ProductName + " " + ProductVersion + " da cai dat.\n\nUng dung dang chay nen o khay he thong. Hay mo FenmeRio de su dung solver Dola.", silent);
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            // This case gets its own advice about the folder; any other exception reaches the
            // handler below, which also writes the full exception to the temp log.
            return Fail("Cannot write to the selected folder. Use the default AppData location, or run elevated to install under Program Files.", silent);
        }
        catch (Exception ex)
        {
            return Fail("Installation failed: " + Sanitize(ex.Message) + "\n\nNo Chrome profile, browser, cookie, or credential was changed.", silent, ex);
        }
    }

    private static int Uninstall(bool silent)
    {
        // The folder comes from where this executable runs, not from the registry, so an
        // uninstall.exe copied elsewhere is rejected unless that folder has a matching marker.
        string currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        try
        {
            // The exact marker text is handed to the cleanup process later; if the marker is
            // missing or malformed, nothing below runs.
            string marker = ReadAndValidateMarker(currentDir);
            StopCompanion(currentDir);
            EnsureInstalledFilesAreNotInUse(currentDir);
            // The environment variable and Run value go only when they still point at this folder,
            // while the uninstall registration and shortcuts are removed unconditionally.
            RemoveDolaGameSolverDirectoryIfOwned(currentDir);
            RemoveStartupIfOwned(currentDir);
            RemoveUninstallRegistration();
            RemoveApplicationShortcuts();
            // Shown before the cleanup starts, since the cleanup waits only about a second for
            // this process to exit and uninstall.exe stays locked while the message is open.
            Show("Uninstall started. The application folder will be removed after this window closes.", silent);

            // Cleanup runs from a uniquely named copy in the temp folder because uninstall.exe
            // inside the install folder is locked while it runs.
            string cleanupCopy = Path.Combine(Path.GetTempPath(), "PuzzleCvSolver-cleanup-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Assembly.GetExecutingAssembly().Location, cleanupCopy, true);
            Process.Start(new ProcessStartInfo
            {
                FileName = cleanupCopy,
                Arguments = "--cleanup --install-dir \"" + currentDir + "\" --marker-token \"" + marker + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // Returns without waiting; the cleanup process deletes the files once this process has
            // exited.
            return 0;
        }
        catch (Exception ex)
        {
            return Fail("Uninstall failed: " + Sanitize(ex.Message) + "\n\nClose FenmeRio jobs using solver and run uninstall again.", silent, ex);
        }
    }

    private static int Cleanup(string installDir, string expectedMarker)
    {
        try
        {
            // The pause gives the launching uninstall.exe time to exit and release its file before
            // deletion is tried.
            Thread.Sleep(1200);
            string actualMarker = ReadAndValidateMarker(installDir);
            // The marker passed in with --marker-token is the whole text that ReadAndValidateMarker
            // returned during uninstall, so the installed files are deleted only if the marker is
            // unchanged since then. A reinstall in between writes a new GUID, and the cleanup then
            // leaves the folder alone and returns 2.
            if (!string.Equals(actualMarker, expectedMarker, StringComparison.Ordinal))
            {
                // Return codes are 0 when files were deleted, 1 on any exception and 2 on a marker
                // mismatch.
                return 2;
            }
            DeleteInstalledFiles(installDir);
            return 0;
        }
        catch
        {
            // Any failure, such as a locked file, leaves the remaining files in place; there is no
            // retry.
            return 1;
        }
        finally
        {
            // In every outcome the temp copy asks Windows to delete it at the next restart, since
            // it is still running and cannot be removed now.
            MoveFileEx(Assembly.GetExecutingAssembly().Location, null, MoveFileDelayUntilReboot);
        }
    }

    private static void DeleteInstalledFiles(string installDir)
    {
        // Only what Install wrote is deleted: the payload, uninstall.exe and the marker, last. The
        // folders go once they are empty, so files of the user's own in a folder given with
        // --install-dir are kept, and the folder with them.
        using (Stream payloadStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResource))
        using (ZipArchive archive = new ZipArchive(payloadStream, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Paths come from the same embedded zip, so what is removed matches what this
                // build extracted, not files an older version may have added.
                string target = Path.Combine(installDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                // Walks up from the file's folder, removing each empty parent until reaching
                // installDir. Example: entry "runtime/lib/a.dll" under C:\Apps\Solver tries
                // runtime\lib, then runtime, and stops when the folder equals C:\Apps\Solver.
                for (string folder = Path.GetDirectoryName(target); folder.Length > installDir.Length; folder = Path.GetDirectoryName(folder))
                {
                    DeleteFolderIfEmpty(folder);
                }
            }
        }
        // File.Delete does not throw for a missing file. The marker goes last, so a failure before
        // this leaves the folder still recognised for another uninstall.
        File.Delete(Path.Combine(installDir, "uninstall.exe"));
        File.Delete(Path.Combine(installDir, MarkerName));
        // The install folder itself goes only if nothing else remains in it.
        DeleteFolderIfEmpty(installDir);
    }

    private static void DeleteFolderIfEmpty(string folder)
    {
        // Only empty folders are removed; a non-recursive Directory.Delete would throw on a folder
        // with contents anyway.
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
        {
            Directory.Delete(folder);
        }
    }

    /// <summary>
    /// Returns the full path, so a relative candidate such as "." resolves against the current
    /// directory.
    /// </summary>
    private static string ValidateInstallDirectory(string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            throw new InvalidOperationException("An install directory is required.");
        }

        string fullPath = Path.GetFullPath(candidate);
        string root = Path.GetPathRoot(fullPath);
        // Trimming separators makes "C:\" and its root compare equal as "C:", so a drive root is
        // rejected however it is written.
        string normalized = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(normalized, root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("A drive root cannot be used as the install directory.");
        }
        // Counts characters, not depth: "C:\Tmp" (6 characters) is rejected, while "C:\abcde" (8)
        // passes.
        if (fullPath.Length < 8)
        {
            throw new InvalidOperationException("The install directory is not specific enough.");
        }
        return fullPath;
    }

    private static void ExtractPayload(string installDir)
    {
        // The trailing separator keeps the prefix check exact. Without it, an entry resolving into
        // "...\FenmeRio SolverX\" would still pass a StartsWith test against "...\FenmeRio
        // Solver".
        string destinationRoot = installDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Assembly assembly = Assembly.GetExecutingAssembly();
        using (Stream payloadStream = assembly.GetManifestResourceStream(PayloadResource))
        {
            if (payloadStream == null)
            {
                throw new InvalidOperationException("The installer payload is missing.");
            }

            using (ZipArchive archive = new ZipArchive(payloadStream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entries with an empty Name are folder entries ending in '/'; they are
                    // skipped because each file's folder is created below.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        continue;
                    }

                    // GetFullPath collapses ".." segments, so an entry like "../x.dll" resolves
                    // outside the folder and is refused; entries processed before it stay
                    // extracted.
                    string target = Path.GetFullPath(Path.Combine(installDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!target.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Invalid path in installer payload.");
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Overwriting replaces a previous install's files in place.
                    entry.ExtractToFile(target, true);
                }
            }
        }
    }

    /// <summary>
    /// Requires exactly four fields, the product key first and a third field equal, ignoring case,
    /// to the validated full path; the GUID and version fields are not checked. The whole text is
    /// returned unchanged for Cleanup's ordinal comparison.
    /// </summary>
    private static string ReadAndValidateMarker(string installDir)
    {
        installDir = ValidateInstallDirectory(installDir);
        string markerPath = Path.Combine(installDir, MarkerName);
        if (!File.Exists(markerPath))
        {
            throw new InvalidOperationException("This is not a Puzzle CV Solver installation.");
        }
        string marker = File.ReadAllText(markerPath);
        string[] parts = marker.Split('|');
        // Comparing the stored path with the folder's full path means a marker copied into another
        // folder does not count.
        if (parts.Length != 4 || !string.Equals(parts[0], ProductKey, StringComparison.Ordinal) || !string.Equals(parts[2], installDir, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The installation marker is invalid.");
        }
        return marker;
    }

    /// <summary>
    /// Any failure, from an invalid folder to an unreadable or foreign marker, counts as not owned.
    /// </summary>
    private static bool HasOwnedInstallationMarker(string installDir)
    {
        try
        {
            ReadAndValidateMarker(installDir);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Registry errors are swallowed so the install falls back to the default folder.
    /// </summary>
    private static string ResolveDefaultInstallDirectory()
    {
        try
        {
            using (RegistryKey uninstallKey = Registry.CurrentUser.OpenSubKey(UninstallRegistryPath))
            {
                string previousInstallDir = uninstallKey == null ? null : uninstallKey.GetValue("InstallLocation") as string;
                // A registry entry whose folder has lost its marker is ignored.
                if (!string.IsNullOrWhiteSpace(previousInstallDir) && HasOwnedInstallationMarker(previousInstallDir))
                {
                    return previousInstallDir;
                }
            }
        }
        catch
        {
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            InstallDirectoryName
        );
    }

    /// <summary>
    /// runtime\node.exe is a path inside the payload; both files are checked only if they exist.
    /// </summary>
    private static void EnsureInstalledFilesAreNotInUse(string installDir)
    {
        EnsureFileIsNotInUse(Path.Combine(installDir, "runtime", "node.exe"));
        EnsureFileIsNotInUse(Path.Combine(installDir, CompanionFileName));
    }

    private static void EnsureFileIsNotInUse(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return;
        }
        // Opening for exclusive read-write throws IOException while another process holds the
        // file, such as a running executable; the stream is closed at once.
        using (new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
        }
    }

    /// <summary>
    /// Runs the companion with --status: exit code 0 within 5 seconds means running, while a
    /// timeout or any other code means not running. A timed-out process is not killed.
    /// </summary>
    private static bool IsCompanionRunning(string installDir)
    {
        string companionPath = Path.Combine(installDir, CompanionFileName);
        if (!File.Exists(companionPath))
        {
            return false;
        }
        using (Process process = Process.Start(new ProcessStartInfo
        {
            FileName = companionPath,
            Arguments = "--status",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        }))
        {
            return process.WaitForExit(5000) && process.ExitCode == 0;
        }
    }

    private static void StopCompanion(string installDir)
    {
        string companionPath = Path.Combine(installDir, CompanionFileName);
        // IsCompanionRunning already returns false for a missing file; this test only avoids
        // launching anything in that case.
        if (!File.Exists(companionPath) || !IsCompanionRunning(installDir))
        {
            return;
        }
        using (Process process = Process.Start(new ProcessStartInfo
        {
            FileName = companionPath,
            Arguments = "--quit",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        }))
        {
            // If the companion has not exited within 7 seconds or exits non-zero, install or
            // uninstall aborts before any file is touched.
            if (!process.WaitForExit(7000) || process.ExitCode != 0)
            {
                throw new InvalidOperationException("FenmeRio Solver is still running. Exit it from the tray and try again.");
            }
        }
    }

    private static void StartCompanion(string installDir)
    {
        string companionPath = Path.Combine(installDir, CompanionFileName);
        if (!File.Exists(companionPath))
        {
            throw new InvalidOperationException("The FenmeRio Solver background application is missing.");
        }
        // Started through the shell and hidden; the Process handle is disposed immediately without
        // waiting, since the companion keeps running.
        using (Process process = Process.Start(new ProcessStartInfo
        {
            FileName = companionPath,
            WorkingDirectory = installDir,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        }))
        {
        }
        // Polls every 100 ms, but each poll can take up to 5 seconds, so the wait can overrun the
        // timeout by one poll.
        Stopwatch timer = Stopwatch.StartNew();
        while (timer.ElapsedMilliseconds < CompanionStartTimeoutMs)
        {
            if (IsCompanionRunning(installDir))
            {
                return;
            }
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("The FenmeRio Solver background application did not reach ready state.");
    }

    private static void SetDolaGameSolverDirectory(string installDir)
    {
        // The user target writes the per-user environment; running programs keep their old copy,
        // so the broadcast asks them to reload.
        Environment.SetEnvironmentVariable(DolaGameSolverDirectoryVariable, installDir, EnvironmentVariableTarget.User);
        BroadcastEnvironmentChanged();
    }

    private static void RemoveDolaGameSolverDirectoryIfOwned(string installDir)
    {
        string current = Environment.GetEnvironmentVariable(DolaGameSolverDirectoryVariable, EnvironmentVariableTarget.User);
        // Setting null below deletes the user variable; it is cleared only if it still names this
        // folder.
        if (string.Equals(current, installDir, StringComparison.OrdinalIgnoreCase))
        {
            Environment.SetEnvironmentVariable(DolaGameSolverDirectoryVariable, null, EnvironmentVariableTarget.User);
            BroadcastEnvironmentChanged();
        }
    }

    private static void RegisterUninstall(string installDir, string uninstallPath)
    {
        // A per-user uninstall entry; ResolveDefaultInstallDirectory reads InstallLocation back on
        // the next install. The quoted uninstall path keeps spaces in the folder intact.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallRegistryPath))
        {
            key.SetValue("DisplayName", "FenmeRio Solver");
            key.SetValue("DisplayVersion", ProductVersion);
            key.SetValue("Publisher", "FenmeRio");
            key.SetValue("InstallLocation", installDir);
            key.SetValue("UninstallString", "\"" + uninstallPath + "\" --uninstall");
            key.SetValue("QuietUninstallString", "\"" + uninstallPath + "\" --uninstall --silent");
            key.SetValue("DisplayIcon", uninstallPath);
            // NoModify and NoRepair hide those buttons in the Windows uninstall list.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    private static void RegisterStartup(string installDir)
    {
        try
        {
            // CreateSubKey opens the existing Run key for writing; any failure is rewrapped so the
            // message names this step.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StartupRegistryPath))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("The per-user Run registry key is unavailable.");
                }
                key.SetValue(StartupValueName, BuildStartupCommand(installDir), RegistryValueKind.String);
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Cannot register FenmeRio Solver to start with Windows: " + Sanitize(ex.Message), ex);
        }
    }

    private static void RemoveStartupIfOwned(string installDir)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StartupRegistryPath, true))
        {
            if (key == null)
            {
                return;
            }
            string value = key.GetValue(StartupValueName) as string;
            string ownedCommand = BuildStartupCommand(installDir);
            // Matches only the exact command this folder's install writes, so a Run value for
            // another folder or a hand-edited one is kept.
            if (string.Equals(value, ownedCommand, StringComparison.OrdinalIgnoreCase))
            {
                key.DeleteValue(StartupValueName, false);
            }
        }
    }

    private static string BuildStartupCommand(string installDir)
    {
        return "\"" + Path.Combine(installDir, CompanionFileName) + "\"";
    }

    private static void RemoveUninstallRegistration()
    {
        // With false, a missing key does not throw.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallRegistryPath, false);
    }

    private static void CreateApplicationShortcuts(string installDir)
    {
        // The start menu folder is named after InstallDirectoryName; both shortcuts point directly
        // at the companion with no arguments.
        string startMenuEntry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", InstallDirectoryName);
        Directory.CreateDirectory(startMenuEntry);
        CreateShortcut(Path.Combine(startMenuEntry, ProductName + ".lnk"), installDir);
        CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ProductName + ".lnk"), installDir);
    }

    private static void CreateShortcut(string shortcutPath, string installDir)
    {
        object shellObject = new ShellLink();
        try
        {
            // Creating a ComImport class instantiates the COM object, and the cast queries it for
            // the interface; Save with true overwrites an existing shortcut file.
            IShellLinkW link = (IShellLinkW)shellObject;
            link.SetPath(Path.Combine(installDir, CompanionFileName));
            link.SetWorkingDirectory(installDir);
            link.SetDescription("FenmeRio background solver for Dola jobs");
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(shortcutPath, true);
        }
        finally
        {
            if (Marshal.IsComObject(shellObject))
            {
                // Releases the COM object immediately rather than leaving it to the finalizer.
                Marshal.FinalReleaseComObject(shellObject);
            }
        }
    }

    private static void RemoveApplicationShortcuts()
    {
        // Both the current folder name and "Puzzle CV Solver" are deleted recursively, including
        // anything else placed in them.
        string startMenuRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
        string[] startMenuEntries = new[]
        {
            Path.Combine(startMenuRoot, InstallDirectoryName),
            Path.Combine(startMenuRoot, "Puzzle CV Solver")
        };
        foreach (string startMenuEntry in startMenuEntries)
        {
            if (Directory.Exists(startMenuEntry))
            {
                Directory.Delete(startMenuEntry, true);
            }
        }
        string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ProductName + ".lnk");
        if (File.Exists(desktopShortcut))
        {
            File.Delete(desktopShortcut);
        }
    }

    private static void BroadcastEnvironmentChanged()
    {
        // Tells top-level windows the environment changed so programs started from them later see
        // the new value; each hung window can hold it up to 2000 ms, and the result is ignored.
        SendMessageTimeout(new IntPtr(HwndBroadcast), WmSettingChange, UIntPtr.Zero, "Environment", SmtoAbortIfHung, 2000, out _);
    }

    /// <summary>
    /// The Windows Shell's ShellLink class. Creating it asks COM for a new shortcut object, which
    /// is then used through IShellLinkW and IPersistFile.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    /// <summary>
    /// Methods are declared in vtable order for COM calls, so reordering or removing any member
    /// makes calls land on the wrong slot, even for methods never used.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int fileLength, IntPtr findData, uint flags);
        void GetIDList(out IntPtr itemIdList);
        void SetIDList(IntPtr itemIdList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder description, int descriptionLength);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder directory, int directoryLength);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder arguments, int argumentsLength);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCommand);
        void SetShowCmd(int showCommand);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder iconPath, int iconPathLength, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr windowHandle, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }

    /// <summary>
    /// The loop stops one short of the end, so a name given last with no value returns null; the
    /// first match wins.
    /// </summary>
    private static string ReadOption(string[] args, string name)
    {
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (EqualsIgnoreCase(args[i], name))
            {
                return args[i + 1];
            }
        }
        return null;
    }

    private static bool EqualsIgnoreCase(string left, string right)
    {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The temp log holds the one-line message plus the full exception text; write errors are
    /// ignored so the message is still shown and 1 returned.
    /// </summary>
    private static int Fail(string message, bool silent, Exception error = null)
    {
        try
        {
            string details = Sanitize(message);
            if (error != null)
            {
                details += Environment.NewLine + error;
            }
            File.WriteAllText(Path.Combine(Path.GetTempPath(), ErrorLogName), details);
        }
        catch
        {
        }
        Show(message, silent);
        return 1;
    }

    private static void ClearErrorLog()
    {
        try
        {
            string logPath = Path.Combine(Path.GetTempPath(), ErrorLogName);
            if (File.Exists(logPath))
            {
                File.Delete(logPath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// In silent mode nothing is shown, so errors only reach the temp log.
    /// </summary>
    private static void Show(string message, bool silent)
    {
        if (!silent)
        {
            System.Windows.Forms.MessageBox.Show(message, ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Line breaks become spaces so a message stays on one line, and null or empty becomes "unknown
    /// error".
    /// </summary>
    private static string Sanitize(string value)
    {
        return string.IsNullOrEmpty(value) ? "unknown error" : value.Replace("\r", " ").Replace("\n", " ");
    }
}
