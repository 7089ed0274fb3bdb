using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;

namespace TorraDex.Tests;

/// <summary>
/// One user's machine for one test: a home of its own (Mono's registry and the Desktop are there),
/// a temp folder (the tray's named handles and the installer's error log are there) and a working
/// folder (Mono puts the Start Menu there), in which the built programs run through stubs/start as
/// processes, the way a user starts them.
/// </summary>
internal sealed class UserMachine : IDisposable
{
    public const string UninstallKey = "uninstall/puzzlecvsolver";
    public const string RunKey = "run";
    public static readonly string Installer = Built("Installer");
    public static readonly string Tray = Built("Tray");
    private static readonly string StartScript = Built("Start");

    public UserMachine()
    {
        Root = Directory.CreateTempSubdirectory("torradex-").FullName;
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Temp);
        Directory.CreateDirectory(WorkingDirectory);
    }

    public string Root { get; }
    public string Home => Path.Combine(Root, "home");
    public string Temp => Path.Combine(Root, "tmp");
    public string WorkingDirectory => Path.Combine(Root, "work");
    public string InstallDir => Path.Combine(Root, "FenmeRio Solver");
    public string InstalledTray => Path.Combine(InstallDir, "TorraDex.exe");
    public string Marker => File.ReadAllText(Path.Combine(InstallDir, ".puzzle-cv-solver-install"));
    public string ErrorLog => Path.Combine(Temp, "TorraDex-install-error.log");
    public string[] Shortcuts => new[]
    {
        Path.Combine(Home, "Desktop", "FenmeRio Solver.lnk"),
        Path.Combine(WorkingDirectory, "Programs", "FenmeRio Solver", "FenmeRio Solver.lnk"),
    };

    public Process Start(string program, params string[] arguments)
    {
        // The output is not redirected: a tray that the installer starts inherits it and would
        // hold a pipe open after the installer has exited.
        var startInfo = new ProcessStartInfo(StartScript) { WorkingDirectory = WorkingDirectory, UseShellExecute = false };
        startInfo.ArgumentList.Add(program);
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }
        startInfo.Environment["HOME"] = Home;
        startInfo.Environment["TMPDIR"] = Temp;
        return Process.Start(startInfo)!;
    }

    public int Run(string program, params string[] arguments)
    {
        using var process = Start(program, arguments);
        if (!process.WaitForExit(60000))
        {
            process.Kill(true);
            throw new TimeoutException(Path.GetFileName(program) + " " + string.Join(" ", arguments) + " did not exit.");
        }
        return process.ExitCode;
    }

    public int Install()
    {
        return Run(Installer, "--silent", "--install-dir", InstallDir);
    }

    /// <summary>
    /// A value under HKCU\Software\Microsoft\Windows\CurrentVersion as Mono's registry stores it,
    /// or null where the key or the value is missing.
    /// </summary>
    public string? RegistryValue(string key, string name)
    {
        var file = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", key, "values.xml");
        if (!File.Exists(file))
        {
            return null;
        }
        return XDocument.Load(file).Root!.Elements("value").FirstOrDefault(value => (string?)value.Attribute("name") == name)?.Value;
    }

    public static bool WaitUntil(Func<bool> condition, int milliseconds)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!condition())
        {
            if (stopwatch.ElapsedMilliseconds > milliseconds)
            {
                return false;
            }
            Thread.Sleep(100);
        }
        return true;
    }

    public void Dispose()
    {
        // Stops whatever tray this user's temp folder names, whoever started it.
        Run(Tray, "--quit");
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }

    private static string Built(string name)
    {
        return typeof(UserMachine).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == name).Value!;
    }
}
