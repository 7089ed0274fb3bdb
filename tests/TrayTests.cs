/*
 * Follows one tray's life through --status, which exits 3 with no tray running and 0 once one is
 * ready, so the installer's own tray is quit first.
 */
using System.Diagnostics;
using Xunit;

namespace TorraDex.Tests;

public class TrayTests
{
    [Fact]
    public void StatusFollowsOneTrayFromStartToQuit()
    {
        using var machine = new UserMachine();
        Assert.Equal(3, machine.Run(UserMachine.Tray, "--status"));
        // The installer lays out the folder that the tray checks, and starts a tray of its own.
        Assert.Equal(0, machine.Install());
        Assert.Equal(0, machine.Run(machine.InstalledTray, "--quit"));
        Assert.Equal(3, machine.Run(machine.InstalledTray, "--status"));

        using var tray = machine.Start(machine.InstalledTray);
        // Polled because a started tray takes time to become ready.
        Assert.True(UserMachine.WaitUntil(() => machine.Run(machine.InstalledTray, "--status") == 0, 10000), "the tray did not become ready");

        var secondStart = Stopwatch.StartNew();
        // A second start exits 0 at once and leaves the first tray running.
        Assert.Equal(0, machine.Run(machine.InstalledTray));
        Assert.True(secondStart.ElapsedMilliseconds < 5000, "a second start did not exit at once");
        Assert.Equal(0, machine.Run(machine.InstalledTray, "--status"));
        Assert.False(tray.HasExited);

        Assert.Equal(0, machine.Run(machine.InstalledTray, "--quit"));
        // Status already reports no tray before the process is seen to exit.
        Assert.Equal(3, machine.Run(machine.InstalledTray, "--status"));
        Assert.True(tray.WaitForExit(5000));
    }
}
