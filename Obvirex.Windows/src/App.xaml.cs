/*
 * Gates start-up through a fixed sequence of checks: no installer running, Windows build 22000 or
 * later on x64, membership in the Administrators role, and ownership of a single machine-wide
 * named mutex. Each failed check shows a Spanish message box and shuts the application down, and
 * the main window is created only after all of them pass.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;

namespace Obvirex.Windows;

public partial class App : Application
{
    /// <summary>
    /// Held from start-up until exit so that a second launch finds the name already taken; its
    /// handle is disposed in OnExit.
    /// </summary>
    private Mutex? mutex;
    private readonly bool previewMode;

    public App() : this(false)
    {
    }

    internal App(bool previewMode)
    {
        this.previewMode = previewMode;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Preview mode skips base start-up, every check and the main window.
        if (previewMode) return;
        base.OnStartup(e);
        if (WireGuardTunnel.IsInstallerRunning())
        {
            MessageBox.Show("Obvirex-i se esta actualizando. Espera a que termine la instalacion.", "Obvirex-i");
            Shutdown();
            return;
        }
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000) ||
            RuntimeInformation.OSArchitecture != Architecture.X64)
        {
            MessageBox.Show("Este piloto requiere Windows 11 x64.",
                "Obvirex-i");
            // Platform and permission failures exit with code 1, while an installer in progress or
            // a duplicate instance exits with the default code.
            Shutdown(1);
            return;
        }
        var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            MessageBox.Show("Windows debe autorizar Obvirex-i para administrar su tunel VPN.", "Obvirex-i");
            Shutdown(1);
            return;
        }
        try
        {
            // The Global\ prefix makes the name shared across all sessions; created is false when
            // the mutex already exists.
            mutex = new Mutex(true, @"Global\ObvirexI.Windows.Vpn", out bool created);
            if (!created)
            {
                MessageBox.Show("Obvirex-i ya esta abierta en este PC.", "Obvirex-i");
                Shutdown();
                return;
            }
            MainWindow = new MainWindow(false);
            MainWindow.Show();
        }
        catch
        {
            // Opening the mutex can throw, for example when the existing object belongs to another
            // session and cannot be accessed.
            MessageBox.Show("No pudimos iniciar Obvirex-i. Puede haber otra sesion activa.", "Obvirex-i");
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        mutex?.Dispose();
        base.OnExit(e);
    }
}
