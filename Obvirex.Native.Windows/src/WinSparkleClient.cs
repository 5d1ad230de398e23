/*
 * Drives the WinSparkle native updater through its C API. Start pushes the registry path, app
 * details, feed, EdDSA key, check interval and managed callbacks into the DLL, then initializes it
 * and may run a silent check. The callbacks are kept in readonly delegate fields for the client's
 * lifetime, and each registered one catches managed exceptions itself. The static constructor
 * routes WinSparkle.dll loading through EmbeddedEngine.LoadVerifiedComponent, caching one handle
 * per process. Check and Dispose act only after Start has reached Init.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Obvirex.Core;

namespace Obvirex.Windows;

public sealed class WinSparkleClient(Func<bool> reserveInstallation, Action requestShutdown,
    Action installationBlocked, Action error, Action updateFound, Action noUpdate, Action updateCancelled) : IDisposable
{
    const string RegistryPath = @"Software\Obvirex-i\Windows\Updates";
    /// <summary>
    /// Returns 1 only when reserveInstallation returns true. A false result or an exception reports
    /// installationBlocked and returns 0, so WinSparkle is told the app cannot shut down.
    /// </summary>
    readonly CanShutdown canShutdown = () =>
    {
        try
        {
            if (reserveInstallation()) return 1;
        }
        catch
        {
        }
        Safe(installationBlocked);
        return 0;
    };
    readonly Callback shutdown = () => Safe(requestShutdown);
    readonly Callback blocked = () => Safe(installationBlocked);
    readonly Callback failed = () => Safe(error);
    readonly Callback found = () => Safe(updateFound);
    readonly Callback current = () => Safe(noUpdate);
    readonly Callback cancelled = () => Safe(updateCancelled);
    /// <summary>
    /// Reserves the installation and then vets the downloaded file before launching it. It returns
    /// 1 after a successful launch. Any failure returns -1: a refused reservation reports
    /// installationBlocked, and every other failure, including an exception from
    /// reserveInstallation, reports error.
    /// </summary>
    readonly Installer runInstaller = path =>
    {
        try
        {
            if (!reserveInstallation())
            {
                Safe(installationBlocked);
                return -1;
            }
            var version = FileVersionInfo.GetVersionInfo(path);
            var current = typeof(UpdateSettings).Assembly.GetName().Version!;
            if (!Path.IsPathFullyQualified(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                version.ProductName != "Obvirex-i" || !Version.TryParse(version.FileVersion, out var published) ||
                published <= new Version(current.Major, current.Minor, current.Build, Math.Max(0, current.Revision)))
                throw new InvalidOperationException("Installer is not a newer Obvirex release");
            // The installer is started with the silent, no-restart and no-startup-prompt switches
            // and is not waited for. Only the local Process object is disposed.
            using var process = Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path),
                ArgumentList = { "/SILENT", "/NORESTART", "/SP-" }
            }) ?? throw new InvalidOperationException("Installer launch failed");
            return 1;
        }
        catch
        {
            Safe(error);
            return -1;
        }
    };
    /// <summary>
    /// Set only after Native.Init, so a Start with networkChecks false leaves Check and Dispose
    /// inert, and a later Start repeats the configuration.
    /// </summary>
    bool initialized;

    public bool AutomaticChecks => Native.GetAutomaticChecks() == 1;

    /// <summary>
    /// Calling any import forces the resolver to load and verify WinSparkle.dll ahead of Start.
    /// </summary>
    public static void Preload()
    {
        _ = Native.GetInterval();
    }

    public void Start(bool networkChecks = true)
    {
        if (initialized) return;
        Native.SetRegistryPath(RegistryPath);
        Native.SetAppDetails("Obvirex Insurance Spa", "Obvirex-i Windows",
            typeof(UpdateSettings).Assembly.GetName().Version!.ToString(3));
        Native.SetFeed(UpdateSettings.FeedUrl);
        // Throws before any callback is registered or Init runs, so a rejected key leaves the
        // updater uninitialized.
        if (Native.SetEdPublicKey(UpdateSettings.PublicKey) != 1)
            throw new InvalidOperationException("Update signature trust could not be initialized");
        Native.SetInterval(UpdateSettings.IntervalSeconds);
        Native.SetCanShutdown(canShutdown);
        Native.SetShutdown(shutdown);
        Native.SetError(failed);
        Native.SetFound(found);
        Native.SetCurrent(current);
        Native.SetCancelled(cancelled);
        Native.SetInstaller(runInstaller);
        // Without network checks, settings and callbacks are registered but WinSparkle is never
        // initialized.
        if (!networkChecks) return;
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
        // Automatic checks are switched on only when no CheckForUpdates value exists under this
        // HKCU path. An existing value, including 0 written through SetAutomaticChecks(false), is
        // kept.
        if (key?.GetValue("CheckForUpdates") == null) Native.SetAutomaticChecks(1);
        Native.Init(); initialized = true;
        // Reads the setting back from WinSparkle, so the silent check honors a stored user choice.
        if (AutomaticChecks) Native.CheckWithoutUi();
    }

    public void Check() { if (initialized) Native.CheckWithUi(); }
    public void SetAutomaticChecks(bool enabled) => Native.SetAutomaticChecks(enabled ? 1 : 0);
    internal static int ConfiguredInterval => Native.GetInterval();
    /// <summary>
    /// Swallows every exception so that caller actions cannot throw back into native callback
    /// frames.
    /// </summary>
    static void Safe(Action action) { try { action(); } catch {} }

    public void Dispose()
    {
        // Cleanup runs at most once per Init because the flag is cleared first.
        if (initialized) { initialized = false; Native.Cleanup(); }
        // Keeps every delegate reachable until after Cleanup, since the native side holds only raw
        // function pointers to them.
        GC.KeepAlive(canShutdown);
        GC.KeepAlive(shutdown);
        GC.KeepAlive(blocked);
        GC.KeepAlive(failed);
        GC.KeepAlive(found);
        GC.KeepAlive(current);
        GC.KeepAlive(cancelled);
        GC.KeepAlive(runInstaller);
    }

    /// <summary>
    /// These Cdecl delegate shapes must match WinSparkle's callback signatures. Installer receives
    /// the installer path as a UTF-16 string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void Callback();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CanShutdown();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    delegate int Installer([MarshalAs(UnmanagedType.LPWStr)] string path);
    static class Native
    {
        const string Dll = "WinSparkle.dll";
        [DllImport(Dll, EntryPoint = "win_sparkle_set_registry_path", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetRegistryPath([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
        [DllImport(Dll, EntryPoint = "win_sparkle_set_appcast_url", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetFeed([MarshalAs(UnmanagedType.LPUTF8Str)] string url);
        [DllImport(Dll, EntryPoint = "win_sparkle_set_eddsa_public_key", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SetEdPublicKey([MarshalAs(UnmanagedType.LPUTF8Str)] string key);
        [DllImport(Dll, EntryPoint = "win_sparkle_set_app_details", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetAppDetails(string company, string app, string version);
        [DllImport(Dll, EntryPoint = "win_sparkle_set_update_check_interval", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetInterval(int seconds);
        [DllImport(Dll, EntryPoint = "win_sparkle_get_update_check_interval", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetInterval();
        [DllImport(Dll, EntryPoint = "win_sparkle_set_automatic_check_for_updates", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetAutomaticChecks(int enabled);
        [DllImport(Dll, EntryPoint = "win_sparkle_get_automatic_check_for_updates", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetAutomaticChecks();
        [DllImport(Dll, EntryPoint = "win_sparkle_set_can_shutdown_callback", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetCanShutdown(CanShutdown callback);
        [DllImport(Dll, EntryPoint = "win_sparkle_set_shutdown_request_callback", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetShutdown(Callback callback);
        [DllImport(Dll, EntryPoint = "win_sparkle_set_error_callback", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetError(Callback callback);
        [DllImport(Dll, EntryPoint = "win_sparkle_set_did_find_update_callback", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetFound(Callback callback);
        [DllImport(Dll, EntryPoint = "win_sparkle_set_did_not_find_update_callback", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetCurrent(Callback callback);
        [DllImport(Dll, EntryPoint = "win_sparkle_set_update_cancelled_callback", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetCancelled(Callback callback);
        [DllImport(Dll, EntryPoint = "win_sparkle_set_user_run_installer_callback", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetInstaller(Installer callback);
        [DllImport(Dll, EntryPoint = "win_sparkle_init", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Init();
        [DllImport(Dll, EntryPoint = "win_sparkle_cleanup", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Cleanup();
        [DllImport(Dll, EntryPoint = "win_sparkle_check_update_without_ui", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void CheckWithoutUi();
        [DllImport(Dll, EntryPoint = "win_sparkle_check_update_with_ui", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void CheckWithUi();
    }

    static readonly object LoadLock = new();
    static IntPtr module;

    static WinSparkleClient()
    {
        // Only WinSparkle.dll is resolved here. Returning IntPtr.Zero for any other name falls
        // back to default probing.
        NativeLibrary.SetDllImportResolver(typeof(WinSparkleClient).Assembly, (name, _, _) =>
        {
            if (name != "WinSparkle.dll") return IntPtr.Zero;
            // The lock makes concurrent first imports load the verified component once; later
            // requests return the cached handle.
            lock (LoadLock)
            {
                if (module == IntPtr.Zero)
                    module = EmbeddedEngine.LoadVerifiedComponent(name);
                return module;
            }
        });
    }
}
