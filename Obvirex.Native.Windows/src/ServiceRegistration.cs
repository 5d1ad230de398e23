using System.Runtime.InteropServices;
using Obvirex.Core;

namespace Obvirex.Windows;

/// <summary>
/// Registers the tunnel's service as the WireGuard tunnel service requires: its own process as
/// LocalSystem, started after Nsi and TcpIp, with an unrestricted service SID.
/// </summary>
public static class ServiceRegistration
{
    /// <summary>
    /// Win32 access values: SC_MANAGER_ALL_ACCESS, SERVICE_ALL_ACCESS and DELETE.
    /// </summary>
    const uint ManagerAll = 0xF003F, ServiceAll = 0xF01FF, DeleteAccess = 0x10000;
    /// <summary>
    /// Win32 values: SERVICE_WIN32_OWN_PROCESS, SERVICE_DEMAND_START, SERVICE_ERROR_NORMAL,
    /// SERVICE_CONFIG_SERVICE_SID_INFO and SERVICE_SID_TYPE_UNRESTRICTED.
    /// </summary>
    const uint OwnProcess = 0x10, DemandStart = 3, ErrorNormal = 1, SidInfo = 5, SidUnrestricted = 1;

    public static void CreateAndStart()
    {
        var manager = OpenSCManagerW(null, null, ManagerAll);
        if (manager == 0) throw new ObvirexException("tunnel_start_failed");
        try
        {
            // Both paths are quoted so a folder name containing spaces still splits into the right
            // arguments.
            var command = $"\"{EmbeddedEngine.Executable}\" --service \"{PrivateFiles.Configuration}\"";
            // A null account runs the service as LocalSystem. The dependency list needs a double
            // null terminator: the explicit trailing \0 plus the marshaller's own.
            var service = CreateServiceW(manager, WireGuardTunnel.ServiceName, "Obvirex-i VPN", ServiceAll, OwnProcess,
                DemandStart, ErrorNormal, command, null, 0, "Nsi\0TcpIp\0", null, null);
            if (service == 0) throw new ObvirexException("tunnel_start_failed");
            try
            {
                // A service left behind by a failure here is removed by the stop that follows it.
                var sid = SidUnrestricted;
                // StartServiceW is attempted only after the SID type is set, because ||
                // short-circuits.
                if (!ChangeServiceConfig2W(service, SidInfo, ref sid) || !StartServiceW(service, 0, 0))
                    throw new ObvirexException("tunnel_start_failed");
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    public static void DeleteStopped()
    {
        var manager = OpenSCManagerW(null, null, ManagerAll);
        // The service is opened with DELETE access only. That is all DeleteService needs.
        var service = manager == 0 ? 0 : OpenServiceW(manager, WireGuardTunnel.ServiceName, DeleteAccess);
        try
        {
            if (service == 0 || !DeleteService(service)) throw new ObvirexException("tunnel_stop_failed");
        }
        finally
        {
            if (service != 0) CloseServiceHandle(service);
            if (manager != 0) CloseServiceHandle(manager);
        }
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint OpenServiceW(nint manager, string name, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint CreateServiceW(nint manager, string name, string displayName, uint access, uint type, uint start,
        uint errorControl, string binaryPath, string? loadOrderGroup, nint tagId, string dependencies, string? account, string? password);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool ChangeServiceConfig2W(nint service, uint infoLevel, ref uint info);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool StartServiceW(nint service, uint argumentCount, nint arguments);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool DeleteService(nint service);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CloseServiceHandle(nint handle);
}
