/*
 * Runs the main window of a tunnel client: it loads a saved license, connects or disconnects
 * through ConnectionController, and hosts the WinSparkle updater. Controller and updater
 * notifications go through Post onto the window's dispatcher, and then into Apply, which redraws
 * every control from the current phase. WindowLoaded must finish its initial disconnect and set
 * ready before the connect button or Apply takes effect. Closing is two-pass: the first Closing
 * event is cancelled while the window disconnects and disposes its resources, then a queued Close
 * passes through. UpdateSettingsWindow is a small dialog built in code that mirrors the update
 * status and the automatic-check setting.
 */
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Obvirex.Core;
using Wpf = System.Windows;

namespace Obvirex.Windows;

public partial class MainWindow
{
    private readonly WindowsVault vault = new();
    /// <summary>
    /// Shared with ActivationClient and disposed only in WindowClosing, after the disconnect
    /// succeeds.
    /// </summary>
    private readonly HttpClient http = ActivationClient.CreateHttpClient();
    private readonly ConnectionController controller;
    /// <summary>
    /// Stays null until WindowLoaded builds it, and goes back to null if starting it throws after
    /// the window became ready.
    /// </summary>
    private WinSparkleClient? updater;
    private readonly bool preview;
    private readonly ConnectionGuidePreferences guidePreferences =
        new(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obvirex-i", "guide-seen"));
    /// <summary>
    /// Makes sure the first-run guide is considered at most once, even if Loaded fires again.
    /// </summary>
    private bool welcomeChecked;
    /// <summary>
    /// Set only after the initial disconnect succeeds (or by RenderPreview); until then, toggling
    /// the connection does nothing.
    /// </summary>
    private bool ready;
    private bool closing;
    /// <summary>
    /// Lets the second Close, queued by WindowClosing after cleanup, go through without being
    /// cancelled again.
    /// </summary>
    private bool allowClose;
    private bool updaterStarted;
    internal bool UpdaterReady => updaterStarted;
    internal bool AutomaticChecks => updaterStarted && updater?.AutomaticChecks == true;
    /// <summary>
    /// Change it only through SetUpdateStatus, so that UpdateStatusChanged fires and open settings
    /// dialogs refresh.
    /// </summary>
    internal string UpdateStatus { get; private set; } = "Se revisa al iniciar y cada 6 horas.";
    internal event Action? UpdateStatusChanged;

    public MainWindow(bool previewMode = false)
    {
        preview = previewMode;
        InitializeComponent();
        // Fits the window into the work area minus 24 units, never below 1. For example, a
        // 700-high work area gives MaxHeight 676, and a designed Height of 800 is cut to 676.
        MaxHeight = Math.Max(1, SystemParameters.WorkArea.Height - 24);
        MinHeight = Math.Min(MinHeight, MaxHeight);
        Height = Math.Min(Height, MaxHeight);
        controller = new ConnectionController(vault, new ActivationClient(http, vault), new WireGuardTunnel());
        controller.Changed += ConnectionStatusChanged;

        // ToString(3) shows major.minor.build, such as "Version 1.4.2".
        VersionText.Text = $"Version {typeof(UpdateSettings).Assembly.GetName().Version!.ToString(3)}";
        // Preview mode shows the static disconnected layout; WindowLoaded returns early for it, so
        // the vault and updater are never touched.
        if (preview)
        {
            PreviewNotice.Visibility = Visibility.Visible;
            LicenseLock.Visibility = Visibility.Collapsed;
            RenderPreview(ConnectionPhase.Disconnected);
        }
    }

    private void Post(Action action)
    {
        // Queues the action without awaiting it. Once dispatcher shutdown has started, late
        // callbacks are dropped instead of queued.
        if (!Dispatcher.HasShutdownStarted) Dispatcher.InvokeAsync(action);
    }

    private void ConnectionStatusChanged(ConnectionStatus status) => Post(() => Apply(status));

    private async void WindowLoaded(object? sender, RoutedEventArgs e)
    {
        if (preview) return;
        if (!welcomeChecked)
        {
            welcomeChecked = true;
            // The guide opens as a modal dialog, so loading the license waits until the user
            // closes it.
            if (!guidePreferences.HasSeen) ShowConnectionGuide();
        }
        try
        {
            LicenseBox.Password = vault.Read("license") ?? "";
            RefreshLicenseHint();
            // Settles the tunnel state before ready is set. If this or the vault read throws,
            // ready stays false and the catch shows the error.
            await controller.DisconnectAsync();
            ready = true;
            Apply(controller.Status);
            // Only the first callback, the reservation check, is passed straight through; every
            // other callback is wrapped in Post so it runs on the UI thread. The failure and
            // postpone callbacks release the reservation with CancelUpdateInstallationAsync,
            // unless the window is already closing.
            updater = new WinSparkleClient(
                controller.TryReserveUpdateInstallation,
                () => Post(() => Close()),
                () => Post(() => UpdatePendingPanel.Visibility = Visibility.Visible),
                () => Post(async () => { if (!closing) { await controller.CancelUpdateInstallationAsync(); SetUpdateStatus("No se pudo completar la actualizacion. Intenta nuevamente."); } }),
                () => Post(() => SetUpdateStatus("Hay una actualizacion disponible.")),
                () => Post(() => SetUpdateStatus("Obvirex-i esta actualizada.")),
                () => Post(async () => { if (closing) return; await controller.CancelUpdateInstallationAsync(); UpdatePendingPanel.Visibility = Visibility.Collapsed; SetUpdateStatus("Actualizacion pospuesta."); }));
            // Preload runs on a pool thread. closing is checked again afterwards because the user
            // may have started closing the window during the await.
            await Task.Run(WinSparkleClient.Preload);
            if (!closing) { updater.Start(true); updaterStarted = true; UpdateSettingsButton.IsEnabled = true; }
        }
        catch (Exception error)
        {
            // Before ready, the failure came from the license or disconnect step and is shown as
            // an error. After ready, it can only belong to the updater, so the updater is torn
            // down and just the status text reports it.
            if (!ready) ShowError(error);
            else
            {
                updater?.Dispose();
                updater = null;
                updaterStarted = false;
                SetUpdateStatus("El actualizador no esta disponible. Reinstala desde la descarga oficial.");
            }
        }
        finally
        {
            // Redraws so that UpdateSettingsButton and the other controls reflect the final
            // updaterStarted value.
            if (ready) Apply(controller.Status);
        }
    }

    private async void ToggleConnection(object sender, RoutedEventArgs e)
    {
        if (!ready || closing || controller.UpdateInstallationInProgress) return;
        ErrorPanel.Visibility = Visibility.Collapsed;
        try
        {
            // Failed counts as idle, so the same button retries the connection. Any other phase,
            // including Activating, disconnects, which is how "Cancelar" works.
            if (controller.Status.Phase is ConnectionPhase.Disconnected or ConnectionPhase.Failed)
                await controller.ConnectAsync(LicenseBox.Password, Environment.MachineName);
            else await controller.DisconnectAsync();
            // Re-reads the vault so the lock icon and hint follow whatever the connect or
            // disconnect left stored.
            RefreshLicenseHint();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { ShowError(error); }
    }

    private void Apply(ConnectionStatus status)
    {
        var isIdle = status.Phase is ConnectionPhase.Disconnected or ConnectionPhase.Failed;
        var isConnected = status.Phase == ConnectionPhase.Protected;
        var updating = controller.UpdateInstallationInProgress;
        // An update in progress overrides the phase text. Phases without a fixed label, such as
        // Activating, show the controller's own message.
        StatusText.Text = updating ? "Preparando actualizacion..." : status.Phase switch
        {
            ConnectionPhase.Disconnected => "Sin conexión",
            ConnectionPhase.Protected => "Conexión protegida",
            ConnectionPhase.Disconnecting => "Desconectando...",
            _ => status.Message
        };
        ConnectLabel.Text = isIdle ? "Conectar" : isConnected ? "Desconectar" : "Cancelar";
        // Of all the phases, only Disconnecting disables the button. Activating leaves it enabled
        // so it can act as "Cancelar".
        ConnectButton.IsEnabled = ready && !closing && !updating && status.Phase != ConnectionPhase.Disconnecting;
        LicenseBox.IsEnabled = isIdle && !closing && !updating;
        ForgetButton.IsEnabled = isIdle && !closing && !updating;
        UpdateSettingsButton.IsEnabled = updaterStarted && !closing && !updating;
        // The spinner shows for every phase that is neither idle nor Protected.
        BusyIndicator.Visibility = isIdle || isConnected ? Visibility.Collapsed : Visibility.Visible;
        ShieldCheck.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
        StatusDot.Fill = new SolidColorBrush(isConnected
            ? Color.FromRgb(0, 151, 105)
            : Color.FromArgb(140, 112, 131, 154));
        ShieldHalo.Fill = new SolidColorBrush(Color.FromArgb(isConnected ? (byte)26 : (byte)9, 7, 91, 232));
        // The panel is only shown here and never hidden. ToggleConnection hides it before each new
        // attempt.
        if (status.Phase == ConnectionPhase.Failed)
        {
            ErrorText.Text = status.Message;
            ErrorPanel.Visibility = Visibility.Visible;
        }
    }

    private void ShowError(Exception error)
    {
        ErrorText.Text = ConnectionController.SafeMessage(error);
        ErrorPanel.Visibility = Visibility.Visible;
    }

    private void RefreshLicenseHint()
    {
        // Preview always reports no saved license, whatever the vault holds.
        var saved = !preview && vault.Read("license") != null;
        LicenseLock.Visibility = saved ? Visibility.Visible : Visibility.Collapsed;
        LicenseHint.Text = saved
            ? "Guardada con la proteccion de tu cuenta de Windows."
            : "Solo necesitas ingresarla la primera vez.";
    }

    private void ForgetLicense(object sender, RoutedEventArgs e)
    {
        // Forgetting is allowed only while idle and with no update installation reserved, so the
        // license box and the vault cannot change mid-connection.
        if (controller.UpdateInstallationInProgress ||
            controller.Status.Phase is not (ConnectionPhase.Disconnected or ConnectionPhase.Failed)) return;
        try
        {
            vault.Remove("license");
            LicenseBox.Password = "";
            RefreshLicenseHint();
        }
        catch (Exception error) { ShowError(error); }
    }

    private void LicenseChanged(object sender, RoutedEventArgs e)
    {
        // Returns while the placeholder field is still unassigned, so early PasswordChanged events
        // do nothing.
        if (LicensePlaceholder == null) return;
        LicensePlaceholder.Visibility = LicenseBox.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LicenseKeyDown(object sender, KeyEventArgs e)
    {
        // Goes through the same handler as a click, and only while the button is enabled, so the
        // same guards apply.
        if (e.Key == Key.Enter && ConnectButton.IsEnabled) ToggleConnection(sender, e);
    }

    private void SetUpdateStatus(string message)
    {
        UpdateStatus = message;
        UpdateStatusChanged?.Invoke();
    }

    internal void CheckUpdates()
    {
        // Manual checks are ignored during shutdown or a reserved installation, and before the
        // updater exists.
        if (!closing && !controller.UpdateInstallationInProgress) updater?.Check();
    }

    /// <summary>
    /// Does nothing while updater is null.
    /// </summary>
    internal void SetAutomaticChecks(bool enabled) => updater?.SetAutomaticChecks(enabled);

    private void OpenUpdateSettings(object sender, RoutedEventArgs e)
    {
        new UpdateSettingsWindow(this).ShowDialog();
    }

    private void OpenConnectionGuide(object sender, RoutedEventArgs e) => ShowConnectionGuide();

    private void ShowConnectionGuide()
    {
        new ConnectionGuideWindow(this).ShowDialog();
        // Records the guide as seen after the dialog closes, whether it opened on first run or
        // from the button. Preview never writes the preference file.
        if (!preview) guidePreferences.MarkSeen();
        HowItWorksButton.Focus();
    }

    private async void DisconnectForUpdate(object sender, RoutedEventArgs e)
    {
        // Disabling the button prevents a second disconnect from starting while the first is still
        // in flight.
        DisconnectForUpdateButton.IsEnabled = false;
        try { await controller.DisconnectAsync(); }
        catch (Exception error) { ShowError(error); }
        finally { DisconnectForUpdateButton.IsEnabled = true; }
    }

    internal void RenderPreview(ConnectionPhase phase, bool updatePending = false)
    {
        // Preview state is set directly and bypasses the controller, so real windows reject this
        // call.
        if (!preview) throw new InvalidOperationException("Preview state is test-only");
        ready = true;
        // The message only appears for phases without a fixed label in Apply: Activating shows
        // "Conectando...", and Failed or other unlabeled phases show "Verificando conexion...".
        Apply(new(phase, phase == ConnectionPhase.Activating ? "Conectando..." : "Verificando conexion..."));
        UpdatePendingPanel.Visibility = updatePending ? Visibility.Visible : Visibility.Collapsed;
        PreviewNotice.Visibility = Visibility.Visible;
    }

    private async void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (allowClose) return;
        // Every close is cancelled until cleanup has finished. A repeated close while closing is
        // already true just stays cancelled.
        e.Cancel = true;
        if (closing) return;
        closing = true;
        ConnectButton.IsEnabled = false;
        try
        {
            if (!preview) await controller.DisconnectAsync();
            updater?.Dispose();
            http.Dispose();
            allowClose = true;
            // The close is queued rather than called here, so it runs after this handler returns,
            // and allowClose lets it through.
            Dispatcher.BeginInvoke(Close);
        }
        catch (Exception error)
        {
            // Resetting closing re-enables the controls through Apply, so the user can retry the
            // disconnect or reconnect.
            closing = false;
            ShowError(error);
            Apply(controller.Status);
            MessageBox.Show(
                "No se confirmo la desconexion. Obvirex-i permanecera abierta para volver a intentarlo.",
                "Obvirex-i");
        }
    }
}

/// <summary>
/// Settings dialog owned by the main window. It reads and writes update state only through
/// MainWindow's internal members.
/// </summary>
internal sealed class UpdateSettingsWindow : Wpf.Window
{
    private readonly MainWindow main;
    private readonly Wpf.Controls.TextBlock status;
    private readonly Wpf.Controls.CheckBox automatic;
    private bool refreshing;
    internal UpdateSettingsWindow(MainWindow main)
    {
        this.main = main; Owner = main; Title = "Actualizaciones de Obvirex-i"; Width = 420; SizeToContent = Wpf.SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = main.FontFamily; Background = main.Background; Foreground = main.Foreground;
        var root = new Wpf.Controls.StackPanel { Margin = new Thickness(24) };
        root.Children.Add(new Wpf.Controls.TextBlock { Text = "Actualizaciones de Obvirex-i", FontSize = 22, FontWeight = FontWeights.SemiBold });
        automatic = new Wpf.Controls.CheckBox { Content = "Buscar actualizaciones automaticamente", Margin = new Thickness(0, 20, 0, 12) };
        automatic.Checked += Toggle; automatic.Unchecked += Toggle; root.Children.Add(automatic);
        root.Children.Add(new Wpf.Controls.TextBlock { Text = "Se revisa al abrir y cada 6 horas. Los paquetes se verifican con firma. La instalacion espera a que la VPN este desconectada.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 16) });
        // The enabled state is captured once, when the dialog opens, and is not refreshed if the
        // updater starts later.
        var button = new Wpf.Controls.Button { Content = "Buscar actualizaciones...", IsEnabled = main.UpdaterReady }; button.Click += (_, _) => main.CheckUpdates(); root.Children.Add(button);
        status = new Wpf.Controls.TextBlock { Text = main.UpdateStatus, TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 14, 0, 0), Foreground = (Brush)FindResource("Muted") };
        root.Children.Add(status); Content = root;
        // Unsubscribing on Closed keeps the main window's event from holding on to, and updating,
        // a closed dialog.
        main.UpdateStatusChanged += RefreshStatus; Closed += (_, _) => main.UpdateStatusChanged -= RefreshStatus;
        // Each activation reloads the checkbox. The refreshing flag keeps that programmatic change
        // from calling SetAutomaticChecks through Toggle.
        Activated += (_, _) => { refreshing = true; automatic.IsChecked = main.AutomaticChecks; refreshing = false; };
    }
    private void RefreshStatus() => status.Text = main.UpdateStatus;
    private void Toggle(object sender, RoutedEventArgs args) { if (!refreshing) main.SetAutomaticChecks(automatic.IsChecked == true); }
}
