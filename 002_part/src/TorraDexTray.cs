/*
 * Runs a single-instance tray process. It checks that the install directory holds the required
 * solver scripts and a bundled node.exe, stores that directory in a per-user environment variable,
 * and then stays in the notification area until it is asked to exit. Other launches of the same
 * executable talk to the running instance through two named kernel events: a manual-reset ready
 * event that stays signaled while the tray loop runs, and an auto-reset quit event that a timer
 * polls inside the message loop. The --status and --quit switches only read or signal these events
 * and never touch the mutex.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class TorraDexTray
{
    private const string ProductName = "FenmeRio Solver";
    private const string SolverDirectoryVariable = "DOLA_GAME_SOLVER_DIR";
    /// <summary>
    /// The Local\ prefix scopes the mutex and both events to the current session, so instances in
    /// other sessions do not see each other.
    /// </summary>
    private const string MutexName = @"Local\TorraDex.Singleton";
    private const string ReadyEventName = @"Local\TorraDex.Ready";
    private const string QuitEventName = @"Local\TorraDex.Quit";
    /// <summary>
    /// Returned when the install check or the environment registration fails; the other paths
    /// return 0, 2 or 3.
    /// </summary>
    private const int ExitRuntimeBroken = 70;
    /// <summary>
    /// Broadcast handle, settings-change message and abort-if-hung flag, used together in
    /// BroadcastEnvironmentChanged to tell top-level windows that environment settings changed.
    /// </summary>
    private const int HwndBroadcast = 0xffff;
    private const int WmSettingChange = 0x001A;
    private const uint SmtoAbortIfHung = 0x0002;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr hWnd,
        uint message,
        UIntPtr wParam,
        string lParam,
        uint flags,
        uint timeout,
        out UIntPtr result);

    [STAThread]
    private static int Main(string[] args)
    {
        // Exits 0 when an instance has its ready event signaled, and 3 when there is no instance
        // or the event has been cleared.
        if (args.Any(arg => EqualsIgnoreCase(arg, "--status")))
        {
            if (!IsReady())
            {
                return 3;
            }

            return 0;
        }

        if (args.Any(arg => EqualsIgnoreCase(arg, "--quit")))
        {
            return RequestQuit();
        }

        if (args.Any(arg => EqualsIgnoreCase(arg, "--help") || EqualsIgnoreCase(arg, "-h")))
        {
            MessageBox.Show(
                "FenmeRio Solver chay nen o khay he thong.\n\nMo FenmeRio sau khi bieu tuong Solver da xuat hien.",
                ProductName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return 0;
        }

        bool ownsMutex;
        // With initiallyOwned true, the first process to create the name owns it. A later launch
        // gets ownsMutex false and exits 0 without a message, which leaves the running instance
        // alone.
        using (var mutex = new Mutex(true, MutexName, out ownsMutex))
        {
            if (!ownsMutex)
            {
                return 0;
            }

            var installDir = Path.GetDirectoryName(typeof(TorraDexTray).Assembly.Location);
            var installError = ValidateInstall(installDir);
            if (installError != null)
            {
                MessageBox.Show(
                    installError + "\n\nHay cai lai FenmeRio Solver.",
                    ProductName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return ExitRuntimeBroken;
            }

            try
            {
                // Writes to the per-user environment store, so processes started later can read
                // it. This call does not change this process's own environment block.
                Environment.SetEnvironmentVariable(
                    SolverDirectoryVariable,
                    installDir,
                    EnvironmentVariableTarget.User);
                BroadcastEnvironmentChanged();
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    "Khong dang ky duoc FenmeRio Solver: " + Sanitize(exception.Message),
                    ProductName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return ExitRuntimeBroken;
            }

            // Creating an event by name opens it if it already exists. The ready event is
            // manual-reset, so status polls see it stay set. The quit event is auto-reset, so a
            // single Set is consumed by one successful WaitOne.
            using (var readyEvent = new EventWaitHandle(
                false,
                EventResetMode.ManualReset,
                ReadyEventName))
            using (var quitEvent = new EventWaitHandle(
                false,
                EventResetMode.AutoReset,
                QuitEventName))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Signaled before the version is read and the context is built. The finally block
                // clears it again whether Run returns or throws.
                readyEvent.Set();
                try
                {
                    Application.Run(new SolverApplicationContext(
                        installDir,
                        ReadVersion(installDir),
                        readyEvent,
                        quitEvent));
                }
                finally
                {
                    readyEvent.Reset();
                }
            }

            // Keeps the mutex reachable until the message loop has ended.
            GC.KeepAlive(mutex);
        }

        return 0;
    }

    /// <summary>
    /// Returns a message naming the first missing entry in list order, or null when all entries
    /// exist. For example, if only runtime\node.exe is absent, the message ends with that relative
    /// path. Only existence is checked, not contents.
    /// </summary>
    private static string ValidateInstall(string installDir)
    {
        var requiredEntries = new[]
        {
            "watch-autosolver.mjs",
            "local-game-autosolver.mjs",
            "screen-game-autosolver.mjs",
            Path.Combine("runtime", "node.exe"),
        };

        var missing = requiredEntries.FirstOrDefault(
            relativePath => !File.Exists(Path.Combine(installDir, relativePath)));
        if (missing != null)
        {
            return "Thieu thanh phan bat buoc: " + missing;
        }

        return null;
    }

    /// <summary>
    /// Returns the trimmed text of VERSION, or "unknown" when the file is missing, unreadable or
    /// blank.
    /// </summary>
    private static string ReadVersion(string installDir)
    {
        try
        {
            var versionFile = Path.Combine(installDir, "VERSION");
            var version = File.ReadAllText(versionFile).Trim();
            return string.IsNullOrWhiteSpace(version) ? "unknown" : version;
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// WaitOne(0) tests the signal without blocking, and on a manual-reset event the test does not
    /// clear it. A missing event counts as not ready.
    /// </summary>
    private static bool IsReady()
    {
        try
        {
            using (var ready = EventWaitHandle.OpenExisting(ReadyEventName))
            {
                return ready.WaitOne(0);
            }
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns 0 when no instance exists, or when its ready event clears within about 5 seconds of
    /// polling every 100 ms. Returns 2 if the instance still reports ready after that.
    /// </summary>
    private static int RequestQuit()
    {
        try
        {
            using (var quit = EventWaitHandle.OpenExisting(QuitEventName))
            {
                quit.Set();
            }
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return 0;
        }

        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < 5000)
        {
            if (!IsReady())
            {
                return 0;
            }

            Thread.Sleep(100);
        }

        return 2;
    }

    /// <summary>
    /// Each window gets 2000 ms and hung windows are skipped, so an unresponsive window cannot
    /// stall startup for long. The return value and the result are ignored.
    /// </summary>
    private static void BroadcastEnvironmentChanged()
    {
        UIntPtr result;
        SendMessageTimeout(
            new IntPtr(HwndBroadcast),
            WmSettingChange,
            UIntPtr.Zero,
            "Environment",
            SmtoAbortIfHung,
            2000,
            out result);
    }

    private static bool EqualsIgnoreCase(string left, string right)
    {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns line breaks into spaces so exception text stays on one line in the dialog, and uses a
    /// fixed phrase for null or empty messages.
    /// </summary>
    private static string Sanitize(string value)
    {
        return string.IsNullOrEmpty(value) ? "unknown error" : value.Replace("\r", " ").Replace("\n", " ");
    }

    /// <summary>
    /// Owns the tray icon and the quit-polling timer for the life of the message loop. It holds the
    /// two event handles but does not dispose them; Main's using blocks close them after Run
    /// returns.
    /// </summary>
    private sealed class SolverApplicationContext : ApplicationContext
    {
        private readonly string installDir;
        private readonly string version;
        private readonly EventWaitHandle readyEvent;
        private readonly EventWaitHandle quitEvent;
        private readonly NotifyIcon notifyIcon;
        private readonly System.Windows.Forms.Timer quitTimer;

        internal SolverApplicationContext(
            string installDir,
            string version,
            EventWaitHandle readyEvent,
            EventWaitHandle quitEvent)
        {
            this.installDir = installDir;
            this.version = version;
            this.readyEvent = readyEvent;
            this.quitEvent = quitEvent;

            var statusItem = new MenuItem("Trang thai", ShowStatus);
            var openDirItem = new MenuItem("Mo thu muc cai dat", OpenInstallDirectory);
            var exitItem = new MenuItem("Thoat", ExitRequested);
            var menu = new ContextMenu(new[] { statusItem, openDirItem, new MenuItem("-"), exitItem });

            notifyIcon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = "FenmeRio Solver - San sang",
                ContextMenu = menu,
                Visible = true,
                BalloonTipTitle = ProductName,
                BalloonTipText = "Solver da san sang. FenmeRio se dieu phoi solver khi job Dola chay.",
                BalloonTipIcon = ToolTipIcon.Info,
            };
            notifyIcon.DoubleClick += ShowStatus;
            notifyIcon.ShowBalloonTip(2500);

            // Polls the quit event every 250 ms on the UI thread. A request from another process
            // is therefore handled without a separate waiting thread, and ExitThread runs on the
            // loop's own thread.
            quitTimer = new System.Windows.Forms.Timer { Interval = 250 };
            quitTimer.Tick += CheckQuitRequested;
            quitTimer.Start();
        }

        private void ShowStatus(object sender, EventArgs args)
        {
            MessageBox.Show(
                "Trang thai: San sang\nPhien ban: " + version + "\n\nFenmeRio se tu goi solver dung profile Dola khi job can xu ly.",
                ProductName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Starting a directory path with shell execute opens it in the file browser. Failures are
        /// shown in a dialog rather than thrown, so the tray keeps running.
        /// </summary>
        private void OpenInstallDirectory(object sender, EventArgs args)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = installDir,
                    UseShellExecute = true,
                });
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    "Khong mo duoc thu muc cai dat: " + TorraDexTray.Sanitize(exception.Message),
                    ProductName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void ExitRequested(object sender, EventArgs args)
        {
            ExitThread();
        }

        private void CheckQuitRequested(object sender, EventArgs args)
        {
            if (quitEvent.WaitOne(0))
            {
                ExitThread();
            }
        }

        /// <summary>
        /// Both exit paths, the menu item and the quit event, end here. The timer is stopped so no
        /// further tick fires, the icon is hidden so it leaves the tray at once, and the ready
        /// event is cleared so a --quit caller that is polling sees the instance as gone.
        /// </summary>
        protected override void ExitThreadCore()
        {
            quitTimer.Stop();
            notifyIcon.Visible = false;
            readyEvent.Reset();
            notifyIcon.Dispose();
            quitTimer.Dispose();
            base.ExitThreadCore();
        }
    }
}
