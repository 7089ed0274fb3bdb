/*
 * Runs the built installer, tray and uninstaller as separate processes on a fresh UserMachine per
 * test, then checks the files, Mono registry values, shortcuts and exit codes they leave behind.
 * Disposing each machine quits any tray left running. The marker file's second pipe-separated
 * field is a 32-hex token: the tests compare it across installs and forge a different one to show
 * that cleanup acts only on an unchanged marker. The interactive test drives a real message window
 * with xdotool, so it needs a display.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace TorraDex.Tests;

public class InstallerTests
{
    [Fact]
    public void HelpExitsZero()
    {
        using var machine = new UserMachine();
        Assert.Equal(0, machine.Run(UserMachine.Installer, "--help", "--silent"));
    }

    [Fact]
    public void InstallLaysOutTheFolderRegistersAndStartsTheTray()
    {
        using var machine = new UserMachine();
        Assert.Equal(0, machine.Install());

        foreach (var entry in new[] { "TorraDex.exe", "VERSION", "watch-autosolver.mjs", "local-game-autosolver.mjs", "screen-game-autosolver.mjs", "runtime/node.exe", "uninstall.exe" })
        {
            Assert.True(File.Exists(Path.Combine(machine.InstallDir, entry)), entry + " is missing");
        }
        // The marker must be exactly four fields: the fixed name, a 32-character lowercase hex
        // token, the install folder escaped so its space matches literally, and the version.
        Assert.Matches("^PuzzleCvSolver\\|[0-9a-f]{32}\\|" + Regex.Escape(machine.InstallDir) + "\\|1\\.1\\.1$", machine.Marker);
        var uninstaller = Path.Combine(machine.InstallDir, "uninstall.exe");
        Assert.Equal(machine.InstallDir, machine.RegistryValue(UserMachine.UninstallKey, "InstallLocation"));
        // The path is quoted because the install folder's name holds a space.
        Assert.Equal("\"" + uninstaller + "\" --uninstall", machine.RegistryValue(UserMachine.UninstallKey, "UninstallString"));
        Assert.Equal("\"" + machine.InstalledTray + "\"", machine.RegistryValue(UserMachine.RunKey, "TorraDex"));
        foreach (var shortcut in machine.Shortcuts)
        {
            Assert.Contains(machine.InstalledTray, File.ReadAllText(shortcut));
        }
        // --status exits 0 only while a tray runs, which shows the installer started one.
        Assert.Equal(0, machine.Run(machine.InstalledTray, "--status"));
    }

    [Fact]
    public void ReinstallWhileTheTrayRunsStopsItWritesANewTokenAndStartsItAgain()
    {
        using var machine = new UserMachine();
        Assert.Equal(0, machine.Install());
        var firstMarker = machine.Marker;

        Assert.Equal(0, machine.Install());

        // Index 1 is the token, and a second install must replace it.
        Assert.NotEqual(firstMarker.Split('|')[1], machine.Marker.Split('|')[1]);
        Assert.Equal(0, machine.Run(machine.InstalledTray, "--status"));
    }

    [Theory]
    [InlineData("/abcd", "The install directory is not specific enough.")]
    [InlineData("/", "A drive root cannot be used as the install directory.")]
    public void InstallRefusesAFolderThatIsTooShortOrADriveRoot(string folder, string reason)
    {
        using var machine = new UserMachine();
        // Both folders are refused with exit 1 before anything is written: no folder, no Mono
        // registry under the home, no shortcuts, and the reason is logged in the temp folder.
        Assert.Equal(1, machine.Run(UserMachine.Installer, "--silent", "--install-dir", folder));

        Assert.False(Directory.Exists("/abcd"));
        Assert.False(Directory.Exists(Path.Combine(machine.Home, ".mono")));
        Assert.All(machine.Shortcuts, shortcut => Assert.False(File.Exists(shortcut)));
        Assert.Contains(reason, File.ReadAllText(machine.ErrorLog));
    }

    [Fact]
    public void UninstallStopsTheTrayRemovesTheRegistrationAndTheFolder()
    {
        using var machine = new UserMachine();
        Assert.Equal(0, machine.Install());
        var uninstaller = Path.Combine(machine.InstallDir, "uninstall.exe");
        // A copy outside any marked folder, used last to show the uninstaller refuses to act
        // there.
        var unmarkedCopy = Path.Combine(machine.Root, "not installed here", "uninstall.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(unmarkedCopy)!);
        File.Copy(uninstaller, unmarkedCopy);

        Assert.Equal(0, machine.Run(uninstaller, "--uninstall", "--silent"));

        // The built tray is asked here because the installed one is being removed, and status
        // reads the handles in this user's temp folder whichever copy asks; exit 3 means no tray
        // is running.
        Assert.Equal(3, machine.Run(UserMachine.Tray, "--status"));
        Assert.Null(machine.RegistryValue(UserMachine.UninstallKey, "InstallLocation"));
        Assert.Null(machine.RegistryValue(UserMachine.RunKey, "TorraDex"));
        Assert.All(machine.Shortcuts, shortcut => Assert.False(File.Exists(shortcut)));
        // Polled for up to five seconds, since the folder may still exist when the uninstaller
        // exits.
        Assert.True(UserMachine.WaitUntil(() => !Directory.Exists(machine.InstallDir), 5000), "the install folder is still there");

        Assert.Equal(1, machine.Run(unmarkedCopy, "--uninstall", "--silent"));
    }

    [Fact]
    public void InteractiveUninstallRemovesOnlyTheInstalledFilesOnceItsMessageIsClosed()
    {
        using var machine = new UserMachine();
        // Created before the install, so the uninstall must leave it alone.
        var ownFile = Path.Combine(machine.InstallDir, "notes.txt");
        Directory.CreateDirectory(machine.InstallDir);
        File.WriteAllText(ownFile, "the user's own");
        Assert.Equal(0, machine.Install());

        using var uninstall = machine.Start(Path.Combine(machine.InstallDir, "uninstall.exe"), "--uninstall");
        // The message is the one window with the product's name as its whole title.
        Xdotool("search --sync --name \"^FenmeRio Solver$\"");
        // Gives a premature delete time to happen; the tray must still be there while the message
        // stays open.
        Thread.Sleep(3000);
        Assert.True(File.Exists(machine.InstalledTray), "the folder was emptied while the message was open");
        // %1 is the first window found, and Return presses its default button.
        Xdotool("search --name \"^FenmeRio Solver$\" key --window %1 Return");
        Assert.True(uninstall.WaitForExit(5000), "OK did not close the message");

        // The folder stays, holding only the user's file.
        Assert.True(UserMachine.WaitUntil(() => Directory.GetFileSystemEntries(machine.InstallDir).SequenceEqual(new[] { ownFile }), 5000), "the folder holds more or less than the user's own file");
    }

    private static void Xdotool(string arguments)
    {
        using var xdotool = Process.Start("xdotool", arguments)!;
        Assert.True(xdotool.WaitForExit(20000) && xdotool.ExitCode == 0, "xdotool " + arguments);
    }

    [Fact]
    public void CleanupDeletesTheFolderOnlyWhileItsMarkerIsUnchanged()
    {
        using var machine = new UserMachine();
        Assert.Equal(0, machine.Install());
        // Keeps every other field and swaps only the token, so the marker no longer matches the
        // folder's.
        var staleMarker = machine.Marker.Replace(machine.Marker.Split('|')[1], new string('0', 32));

        // Exit 2 with the folder kept; the real marker then removes it with exit 0.
        Assert.Equal(2, machine.Run(UserMachine.Installer, "--cleanup", "--install-dir", machine.InstallDir, "--marker-token", staleMarker));
        Assert.True(Directory.Exists(machine.InstallDir));

        Assert.Equal(0, machine.Run(UserMachine.Installer, "--cleanup", "--install-dir", machine.InstallDir, "--marker-token", machine.Marker));
        Assert.False(Directory.Exists(machine.InstallDir));
    }
}
