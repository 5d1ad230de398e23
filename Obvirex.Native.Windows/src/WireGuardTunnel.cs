/*
 * Runs a WireGuard tunnel as the Windows service named from TunnelName. The code acts only on a
 * service whose registered command line is exactly the embedded engine, --service and the private
 * configuration file. Start requires that no setup mutex exists and that the engine verifies,
 * refuses an existing service, writes the configuration, registers and starts the service, and
 * confirms ownership. Stop waits for the service to reach Stopped, deletes it, polls until its
 * registry key is gone, then deletes the configuration. OwnedServiceExists is the shared gate for
 * every status query.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;
using Obvirex.Core;

namespace Obvirex.Windows;

public sealed class WireGuardTunnel : ITunnel
{
    internal const string TunnelName = "ObvirexI", ServiceName = "WireGuardTunnel$" + TunnelName;
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint CommandLineToArgvW(string command, out int count);
    [DllImport("kernel32.dll")]
    static extern nint LocalFree(nint pointer);

    public async Task CheckRequirementsAsync(CancellationToken ct)
    {
        if (IsInstallerRunning()) throw new ObvirexException("tunnel_start_failed");
        // Verification runs on the thread pool and is awaited for at most 15 seconds, after which
        // WaitAsync throws TimeoutException.
        await Task.Run(EmbeddedEngine.Verify, ct).WaitAsync(TimeSpan.FromSeconds(15), ct);
    }

    /// <summary>
    /// Returns false when no service key exists and true when the key's command line matches. Any
    /// other ImagePath throws tunnel_stop_failed, so a foreign service with this name is never
    /// treated as owned.
    /// </summary>
    static bool OwnedServiceExists()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName);
        if (key == null) return false;
        // The raw, unexpanded value is compared, so an ImagePath written with environment
        // variables does not match.
        if (key.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string path)
            throw new ObvirexException("tunnel_stop_failed");
        var argv = CommandLineToArgvW(path, out var count);
        if (argv == IntPtr.Zero) throw new ObvirexException("tunnel_stop_failed");
        try
        {
            var arguments = Enumerable.Range(0, count)
                .Select(i => Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, i * IntPtr.Size)))
                .ToArray();
            // The engine and configuration paths compare case-insensitively. The flag must match
            // exactly.
            if (count != 3 || !string.Equals(arguments[0], EmbeddedEngine.Executable, StringComparison.OrdinalIgnoreCase) ||
                arguments[1] != "--service" || !string.Equals(arguments[2], PrivateFiles.Configuration, StringComparison.OrdinalIgnoreCase))
                throw new ObvirexException("tunnel_stop_failed");
        }
        finally
        {
            // CommandLineToArgvW returns one LocalAlloc block holding every argument, freed here
            // even when validation throws.
            LocalFree(argv);
        }
        return true;
    }

    public async Task StartAsync(VpnConfiguration config, IPAddress endpoint, CancellationToken ct)
    {
        await CheckRequirementsAsync(ct);
        if (OwnedServiceExists()) throw new ObvirexException("tunnel_start_failed");
        await PrivateFiles.WriteAsync(config.ForTunnel(endpoint), ct);
        // Checked again because setup may have started while the configuration was being written.
        if (IsInstallerRunning()) throw new ObvirexException("tunnel_start_failed");
        ServiceRegistration.CreateAndStart();
        if (!OwnedServiceExists()) throw new ObvirexException("tunnel_start_failed");
    }

    public async Task StopAsync(CancellationToken ct)
    {
        if (OwnedServiceExists())
        {
            using var service = new ServiceController(ServiceName);
            // Stop is requested only when the service is neither stopped nor already stopping.
            if (service.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)) service.Stop();
            while (service.Status != ServiceControllerStatus.Stopped)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(200, ct);
                service.Refresh();
            }
            ServiceRegistration.DeleteStopped();
            // Deletion may finish after DeleteStopped returns, so the registry key is polled every
            // 200 ms until it disappears.
            while (OwnedServiceExists())
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(200, ct);
            }
        }
        // Runs even when no owned service existed, clearing a leftover configuration.
        PrivateFiles.Delete();
    }

    public Task<bool> IsRunningAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!OwnedServiceExists()) return Task.FromResult(false);
        using var service = new ServiceController(ServiceName);
        return Task.FromResult(service.Status == ServiceControllerStatus.Running);
    }

    public bool IsStopped()
    {
        if (!OwnedServiceExists()) return true;
        using var service = new ServiceController(ServiceName);
        return service.Status == ServiceControllerStatus.Stopped;
    }

    public static bool IsInstallerRunning()
    {
        try
        {
            // Only the mutex's existence matters. Any failure to open it, such as an access error,
            // is treated as setup running.
            if (!Mutex.TryOpenExisting(@"Global\ObvirexI.Windows.Setup", out var mutex)) return false;
            mutex.Dispose();
            return true;
        }
        catch
        {
            return true;
        }
    }
}
