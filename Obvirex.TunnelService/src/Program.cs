/*
 * Runs the embedded tunnel service when started as SYSTEM with "--service" and a profile path, or
 * stops the tunnel when an administrator passes only "--stop"; any other arguments or caller, a
 * non-Windows host, or an exception give exit code 1.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Obvirex.Windows;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (!OperatingSystem.IsWindows())
        {
            return 1;
        }

        try
        {
            // The list pattern matches exactly two arguments.
            if (args is ["--service", var profilePath] &&
                WindowsIdentity.GetCurrent().IsSystem)
            {
                return EmbeddedEngine.RunService(profilePath);
            }

            if (args is ["--stop"] &&
                new WindowsPrincipal(WindowsIdentity.GetCurrent())
                    .IsInRole(WindowsBuiltInRole.Administrator))
            {
                // Gives the stop call a 30-second cancellation token.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await new WireGuardTunnel().StopAsync(cts.Token);
                return 0;
            }
        }
        catch
        {
            return 1;
        }

        return 1;
    }
}
