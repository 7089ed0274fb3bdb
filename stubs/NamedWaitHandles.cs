// Stand-in for the Windows kernel's named mutex and events, with which TorraDexTray's processes find
// each other. Mono keeps named wait handles inside one process, so off Windows the build compiles
// this file into TorraDex.exe, and the tray's own lines bind to these classes in the global
// namespace before System.Threading's. Each name is a file in the temp folder, held with flock:
// every open handle holds a lock on it, so a name exists while a process has it open, and a process
// that dies releases its locks with it. Only the members that the tray calls are here.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

internal abstract class NamedWaitHandle : IDisposable
{
    private const int OpenReadWrite = 0x2;
    private const int OpenCreate = 0x40;
    private const int LockShared = 1;
    private const int LockExclusive = 2;
    private const int LockNonBlocking = 4;
    private const int OwnerReadWrite = 0x180; // 0600
    private int descriptor;

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int Open(string path, int flags, int mode);

    [DllImport("libc", EntryPoint = "close")]
    private static extern int Close(int descriptor);

    [DllImport("libc", EntryPoint = "flock")]
    private static extern int Flock(int descriptor, int operation);

    [DllImport("libc", EntryPoint = "pread")]
    private static extern IntPtr ReadAt(int descriptor, byte[] buffer, UIntPtr count, long offset);

    [DllImport("libc", EntryPoint = "pwrite")]
    private static extern IntPtr WriteAt(int descriptor, byte[] buffer, UIntPtr count, long offset);

    protected NamedWaitHandle(string name, bool create)
    {
        // "Local\" names are per session on Windows; here they are per temp folder.
        string path = Path.Combine(Path.GetTempPath(), name.Replace('\\', '.'));
        descriptor = Open(path, create ? OpenReadWrite | OpenCreate : OpenReadWrite, OwnerReadWrite);
        if (descriptor < 0)
        {
            throw new WaitHandleCannotBeOpenedException("No handle is named " + name + ".");
        }
    }

    /// <summary>
    /// Had only while no other handle has the name open, which makes this one the first.
    /// </summary>
    protected bool TryLockExclusive()
    {
        return Flock(descriptor, LockExclusive | LockNonBlocking) == 0;
    }

    /// <summary>
    /// Waits only while a first opener writes the initial state under its exclusive lock.
    /// </summary>
    protected void LockSharedUntilDisposed()
    {
        Flock(descriptor, LockShared);
    }

    protected byte[] ReadState()
    {
        byte[] state = new byte[2];
        ReadAt(descriptor, state, new UIntPtr(2), 0);
        return state;
    }

    protected void WriteState(params byte[] state)
    {
        WriteAt(descriptor, state, new UIntPtr((uint)state.Length), 0);
    }

    public void Dispose()
    {
        if (descriptor >= 0)
        {
            Close(descriptor);
            descriptor = -1;
        }
    }
}

internal sealed class Mutex : NamedWaitHandle
{
    /// <summary>
    /// createdNew tells whether the exclusive lock was had. It is kept until Dispose, so only one
    /// process at a time owns the name.
    /// </summary>
    public Mutex(bool initiallyOwned, string name, out bool createdNew)
        : base(name, true)
    {
        createdNew = TryLockExclusive();
    }
}

internal sealed class EventWaitHandle : NamedWaitHandle
{
    private const byte Signalled = 1;
    private const byte AutoReset = 1;

    /// <summary>
    /// The first opener writes the initial state as the file's first byte and the reset mode as
    /// its second, since a handle from OpenExisting must clear an auto-reset event as well.
    /// </summary>
    public EventWaitHandle(bool initialState, EventResetMode mode, string name)
        : base(name, true)
    {
        if (TryLockExclusive())
        {
            WriteState(initialState ? Signalled : (byte)0, mode == EventResetMode.AutoReset ? AutoReset : (byte)0);
        }
        LockSharedUntilDisposed();
    }

    private EventWaitHandle(string name)
        : base(name, false)
    {
    }

    /// <summary>
    /// A file that nobody holds is left from a process that has gone, so it counts as no event.
    /// </summary>
    public static EventWaitHandle OpenExisting(string name)
    {
        var handle = new EventWaitHandle(name);
        if (handle.TryLockExclusive())
        {
            handle.Dispose();
            throw new WaitHandleCannotBeOpenedException("No handle is named " + name + ".");
        }
        handle.LockSharedUntilDisposed();
        return handle;
    }

    public bool Set()
    {
        WriteState(Signalled);
        return true;
    }

    public bool Reset()
    {
        WriteState(0);
        return true;
    }

    /// <summary>
    /// The tray only tests the state with a zero timeout, so no wait is ever made.
    /// </summary>
    public bool WaitOne(int millisecondsTimeout)
    {
        byte[] state = ReadState();
        if (state[0] == Signalled && state[1] == AutoReset)
        {
            Reset();
        }
        return state[0] == Signalled;
    }
}
