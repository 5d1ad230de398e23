using System.Runtime.InteropServices;
using Obvirex.Core;

namespace Obvirex.Windows;

/// <summary>
/// The engine folder is the one the program runs from: the app, the tunnel service program and
/// the native DLLs are installed there side by side with engine-manifest.json.
/// </summary>
public static class EmbeddedEngine
{
    static string Folder => AppContext.BaseDirectory;
    public static string Executable => Path.Combine(Folder, "Obvirex.TunnelService.exe");

    public static void Verify() => EngineManifest.Verify(Folder);

    /// <summary>
    /// Loads by full path after the check, so no DLL from the search path stands in for the one
    /// the manifest hashed.
    /// </summary>
    public static IntPtr LoadVerifiedComponent(string name)
    {
        Verify();
        return NativeLibrary.Load(Path.Combine(Folder, name));
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.Bool)]
    delegate bool TunnelService([MarshalAs(UnmanagedType.LPWStr)] string configuration);

    /// <summary>
    /// Runs the WireGuard tunnel service of tunnel.dll on the configuration; the call returns when
    /// the service stops.
    /// </summary>
    public static int RunService(string profilePath)
    {
        var export = NativeLibrary.GetExport(LoadVerifiedComponent("tunnel.dll"), "WireGuardTunnelService");
        return Marshal.GetDelegateForFunctionPointer<TunnelService>(export)(profilePath) ? 0 : 1;
    }
}
