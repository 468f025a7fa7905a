/*
 * Loads a native updater bridge from the app bundle's Frameworks folder and exposes it as an
 * IDesktopUpdateInstaller. Create always returns an instance, but loads the library only on macOS
 * 14 or later on Arm64 inside a Contents/MacOS folder; otherwise IsAvailable stays false and
 * native calls are skipped. Native code reports through one callback whose flags set IsBusy and
 * RestartPending and whose event kind picks RestartRequested or Changed. StartUpdate,
 * CompleteRestart and Dispose call into native code and require the Avalonia UI thread.
 */
using Avalonia.Threading;
using Belretor.Desktop.Localization;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Belretor.Desktop.Updates;

/// <summary>Host for the native Sparkle updater bundled with the macOS desktop app.</summary>
public sealed class SparkleUpdateInstaller : IDesktopUpdateInstaller
{
    /// <summary>
    /// These Cdecl delegate shapes must match the bridge's exported C functions, which Export binds
    /// at load time.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeCallback(int eventKind, int flags);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint NativeCreate(NativeCallback callback);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeAction(nint handle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeRestart(nint handle, int ready);

    /// <summary>
    /// Held in a field so the garbage collector keeps the delegate alive while native code holds
    /// its pointer.
    /// </summary>
    private NativeCallback? _callback;
    private NativeAction? _start;
    private NativeAction? _destroy;
    private NativeRestart? _complete;
    private nint _library;
    /// <summary>
    /// Native instance returned by create; zero means no working updater.
    /// </summary>
    private nint _handle;
    private bool _disposed;

    /// <summary>Whether the embedded native bridge loaded.</summary>
    public bool IsAvailable => !_disposed && _handle != nint.Zero;

    /// <summary>Whether Sparkle is checking, downloading, or waiting.</summary>
    public bool IsBusy { get; private set; }

    /// <summary>Whether Sparkle is waiting for the user to restart.</summary>
    public bool RestartPending { get; private set; }

    /// <summary>Raised when installer progress changes.</summary>
    public event Action? Changed;

    /// <summary>Raised when Sparkle needs current work saved before restarting.</summary>
    public event Action? RestartRequested;

    private SparkleUpdateInstaller()
    {
    }

    /// <summary>Loads Sparkle when Belretor.app has its embedded framework.</summary>
    public static SparkleUpdateInstaller Create()
    {
        var installer = new SparkleUpdateInstaller();
        if (!OperatingSystem.IsMacOSVersionAtLeast(14)
            || RuntimeInformation.ProcessArchitecture != Architecture.Arm64)
        {
            return installer;
        }

        var process = Environment.ProcessPath;
        var executableFolder = process is null ? null : Path.GetDirectoryName(process);
        var contents = executableFolder is null ? null : Path.GetDirectoryName(executableFolder);
        // Accepts only paths shaped like …/Contents/MacOS/<exe>, so a run outside an app bundle
        // keeps the updater off.
        if (Path.GetFileName(executableFolder) != "MacOS" || contents is null || Path.GetFileName(contents) != "Contents")
        {
            return installer;
        }

        var path = Path.Combine(contents, "Frameworks", "libBelretorSparkle.dylib");
        if (!File.Exists(path))
        {
            return installer;
        }

        try
        {
            installer._library = NativeLibrary.Load(path);
            var create = installer.Export<NativeCreate>("belretor_sparkle_create");
            installer._start = installer.Export<NativeAction>("belretor_sparkle_start");
            installer._complete = installer.Export<NativeRestart>("belretor_sparkle_complete_restart");
            installer._destroy = installer.Export<NativeAction>("belretor_sparkle_destroy");
            installer._callback = installer.OnNativeEvent;
            installer._handle = create(installer._callback);
            // A zero handle means native setup failed; the library is freed and the instance stays
            // unavailable.
            if (installer._handle == 0)
            {
                installer.ReleaseNativeLibrary();
            }
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // A missing file or export, or a library for another architecture, leaves an
            // unavailable instance instead of throwing.
            installer.ReleaseNativeLibrary();
        }
        return installer;
    }

    private T Export<T>(string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));

    private void OnNativeEvent(int eventKind, int flags)
    {
        try
        {
            // Callbacks arriving after Dispose, including any during destroy, are ignored.
            if (_disposed)
            {
                return;
            }
            // Flag value 1 marks busy and 2 a pending restart, so 3 sets both; event kind 2
            // requests a restart, and any other kind is a progress change.
            IsBusy = (flags & 1) != 0;
            RestartPending = (flags & 2) != 0;
            if (eventKind == 2)
            {
                RestartRequested?.Invoke();
            }
            else
            {
                Changed?.Invoke();
            }
        }
        catch (Exception exception)
        {
            // Sparkle's native callback must never let an exception escape across AppKit.
            Trace.TraceError("Updater callback failed: {0}", exception.GetType().Name);
        }
    }

    /// <summary>Starts or resumes Sparkle's standard update user interface.</summary>
    public void StartUpdate()
    {
        // Ignored while already busy; VerifyAccess throws InvalidOperationException off the UI
        // thread.
        if (!IsAvailable || IsBusy)
        {
            return;
        }
        Dispatcher.UIThread.VerifyAccess();
        _start!(_handle);
    }

    /// <summary>Lets Sparkle restart once the app confirms persistence is safe.</summary>
    public void CompleteRestart(bool ready)
    {
        if (!IsAvailable || !RestartPending)
        {
            return;
        }
        Dispatcher.UIThread.VerifyAccess();
        _complete!(_handle, ready ? 1 : 0);
    }

    /// <summary>Releases Sparkle and unloads the native bridge.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The thread check runs before _disposed is set, so a wrong-thread call throws and leaves
        // the instance usable.
        if (_handle != 0)
        {
            Dispatcher.UIThread.VerifyAccess();
        }
        _disposed = true;
        if (_handle != 0)
        {
            _destroy!(_handle);
        }
        _handle = 0;
        IsBusy = false;
        RestartPending = false;
        ReleaseNativeLibrary();
    }

    /// <summary>
    /// Resetting _library to zero means a later call frees nothing twice; the delegates are dropped
    /// along with the library they point into.
    /// </summary>
    private void ReleaseNativeLibrary()
    {
        if (_library != 0)
        {
            NativeLibrary.Free(_library);
        }
        _library = 0;
        _callback = null;
        _start = null;
        _destroy = null;
        _complete = null;
    }
}
