/*
 * Activates a license for this device against a remote API, then brings up and watches a VPN
 * tunnel. ActivationClient posts an activation job, polls it until it leaves queued or running,
 * and validates every response envelope before returning the job. ConnectionController runs
 * connect, disconnect, monitoring and update reservation through one semaphore. ConnectAsync loads
 * or creates the per-license device identity, activates, parses the configuration, resolves the
 * gateway, starts the tunnel and retries verification until a deadline, then hands off to
 * MonitorAsync. A single session token source links these steps, so a cancel, a lost verification
 * or a disconnect tears the tunnel down through StopInternalAsync.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Obvirex.Core;

/// <summary>
/// Job as returned by the API. profile_id and error_code are mapped by name, and the other
/// properties bind through the client's case-insensitive serializer options.
/// </summary>
public sealed class ActivationJob
{
    public Guid Id { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("profile_id")] public string ProfileId { get; set; } = "";
    public string Action { get; set; } = "";
    public string Status { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("error_code")] public string? ErrorCode { get; set; }
    public string? Configuration { get; set; }
    public int? Revision { get; set; }
}

public sealed class ActivationClient
{
    /// <summary>
    /// The base address ends with a slash, so relative paths such as activations/{id} are appended
    /// to it instead of replacing its last segment.
    /// </summary>
    public static readonly Uri Origin = new("https://api.protect-net.example/v1/vpn-client/");
    private readonly HttpClient http; private readonly ISecureStore store;
    /// <summary>
    /// Case-insensitive matching lets lowercase JSON keys such as status or data bind to the
    /// PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public ActivationClient(HttpClient http, ISecureStore store) { this.http = http; this.store = store; }

    public static HttpClient CreateHttpClient()
    {
        // Redirects and cookies are turned off, so a 3xx response reaches RequestAsync as a
        // non-success status and becomes an error code instead of being followed. Pooled
        // connections are recycled every two minutes.
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, ConnectTimeout = TimeSpan.FromSeconds(8), PooledConnectionLifetime = TimeSpan.FromMinutes(2) };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
    }

    /// <summary>
    /// Returns only a completed job that carries a configuration. Expired, failed or empty results
    /// become ObvirexException codes.
    /// </summary>
    public async Task<ActivationJob> ActivateAsync(string license, DeviceIdentity identity, string deviceName,
        CancellationToken ct)
    {
        // The first request is a POST because it has a body. Later polls pass a null body and so
        // become GETs on the job's own path.
        var job = await RequestAsync("activations", license, identity,
            new { device_id = identity.Id, device_name = deviceName, platform = "windows" }, ct);
        // The server prepares the configuration in the background, so the job is polled about
        // once a second until it ends; the caller's token cancels the wait.
        while (job.Status is "queued" or "running")
        {
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
            job = await RequestAsync($"activations/{job.Id}", license, identity, null, ct);
        }
        if (job.Status == "expired") throw new ObvirexException("expired");
        // A failed job without an error code is reported as unavailable.
        if (job.Status == "failed") throw new ObvirexException(job.ErrorCode ?? "unavailable");
        if (string.IsNullOrEmpty(job.Configuration)) throw new ObvirexException("invalid_response");
        return job;
    }

    /// <summary>
    /// Sends one authenticated request and returns a validated job, or throws with an error code.
    /// </summary>
    private async Task<ActivationJob> RequestAsync(string path, string license, DeviceIdentity identity, object? body,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, new Uri(Origin, path));
        // Every request carries the license as the bearer token and the device secret in a
        // separate header.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", license);
        request.Headers.Add("X-Obvirex-Device-Key", identity.Secret);
        request.Headers.UserAgent.ParseAdd("Obvirex-i-Windows/0.1.0");
        if (body is not null) request.Content = JsonContent.Create(body);
        // With ResponseHeadersRead, HttpClient's own timeout stops applying once the headers
        // arrive. This linked source also bounds the body read, and either it or the caller's
        // token cancels.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var data = new MemoryStream();
        var buffer = new byte[4096]; int read;
        // The body is read in 4 KB chunks and rejected as soon as it would exceed 32 KB. For
        // example, eight full chunks total exactly 32768 bytes and are kept, but any further byte
        // throws.
        while ((read = await stream.ReadAsync(buffer, timeout.Token)) is not 0)
        {
            if (data.Length + read > 32 * 1024) throw new ObvirexException("invalid_response");
            data.Write(buffer, 0, read);
        }
        Envelope? envelope;
        // On a success status, a body that is not JSON is rejected here instead of being treated
        // as a missing job.
        try { envelope = JsonSerializer.Deserialize<Envelope>(data.ToArray(), Json); }
        catch (JsonException) { if (response.IsSuccessStatusCode) throw new ObvirexException("invalid_response"); envelope = null; }
        // The body is parsed before the status check so a server error code in the envelope wins.
        // Without one, or with an error body that is not JSON (a proxy page, an empty 422), 422
        // maps to platform_not_available and every other failure to unavailable.
        if (!response.IsSuccessStatusCode)
            throw new ObvirexException(envelope?.Code ?? (response.StatusCode == HttpStatusCode.UnprocessableEntity ? "platform_not_available" : "unavailable"));
        var job = envelope?.Data;
        // Checks the job's shape: a nonzero Id, a profile ID of 1 to 64 ASCII letters, digits or
        // hyphens, one of five known statuses and one of two actions. A JSON null body or a
        // missing data field also ends here as invalid_response.
        if (job == null || job.Id == Guid.Empty || job.ProfileId.Length is < 1 or > 64 || job.ProfileId.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-') || job.Status is not ("queued" or "running" or "completed" or "expired" or "failed") || job.Action is not ("create" or "download"))
            throw new ObvirexException("invalid_response");
        return job;
    }
    /// <summary>
    /// Response wrapper: Data holds the job, and Code holds the server's error code, which is read
    /// only on non-success statuses.
    /// </summary>
    private sealed class Envelope { public ActivationJob? Data { get; set; } public string? Code { get; set; } }
}

/// <summary>
/// Durations used by ConnectionController: the total time allowed to verify a new tunnel, the pause
/// between attempts, the monitor period, and how long monitoring tolerates failed checks.
/// </summary>
public sealed record ConnectionTiming(TimeSpan StartupTimeout, TimeSpan VerifyRetry, TimeSpan MonitorInterval,
    TimeSpan VerificationGrace)
{
    public static ConnectionTiming Default { get; } = new(TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(25));
}

/// <summary>
/// Each public entry point and each monitor step takes gate, so only one of them changes session,
/// probe or Status at a time. Cancelling the session happens without gate, which lets a running
/// connect be interrupted.
/// </summary>
public sealed class ConnectionController
{
    private readonly ISecureStore store; private readonly ActivationClient api; private readonly ITunnel tunnel;
    private readonly Func<VpnConfiguration, IConnectionProbe> probeFactory;
    private readonly Func<CancellationToken, Task<IPAddress>> resolve;
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// session is set from the start of a connect until a successful StopInternalAsync. Its token
    /// cancels activation, startup and the monitor.
    /// </summary>
    private CancellationTokenSource? session; private IConnectionProbe? probe; private Task? monitor;
    private readonly ConnectionTiming timing;
    /// <summary>
    /// Set only after StopInternalAsync confirms the tunnel stopped. A new controller starts false,
    /// so an update can be reserved only after at least one confirmed stop.
    /// </summary>
    private bool confirmedStopped;
    public bool UpdateInstallationInProgress { get; private set; }

    public ConnectionStatus Status { get; private set; } = new(ConnectionPhase.Disconnected, "Sin conexion");
    public event Action<ConnectionStatus>? Changed;

    public ConnectionController(ISecureStore store, ActivationClient api, ITunnel tunnel,
        Func<VpnConfiguration, IConnectionProbe>? probeFactory = null,
        Func<CancellationToken, Task<IPAddress>>? resolve = null,
        ConnectionTiming? timing = null)
    {
        this.store = store;
        this.api = api;
        this.tunnel = tunnel;
        // By default a probe is built from the parsed configuration's portal code, once per
        // connect.
        this.probeFactory = probeFactory ?? (config => new PortalProbe(config.PortalCode));
        this.resolve = resolve ?? ResolveGateway;
        this.timing = timing ?? ConnectionTiming.Default;
        // Zero or negative durations are rejected, because they would make the retry and monitor
        // loops run without any pause.
        if (new[] { this.timing.StartupTimeout, this.timing.VerifyRetry, this.timing.MonitorInterval, this.timing.VerificationGrace }.Any(t => t <= TimeSpan.Zero))
            throw new ArgumentOutOfRangeException(nameof(timing));
    }

    /// <summary>
    /// Changed handlers run synchronously on the caller, usually while gate is held.
    /// </summary>
    private void Set(ConnectionPhase phase, string message)
    { Status = new ConnectionStatus(phase, message); Changed?.Invoke(Status); }

    public async Task ConnectAsync(string license, string deviceName, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            // A reserved update installation blocks new connections until
            // CancelUpdateInstallationAsync clears it.
            if (UpdateInstallationInProgress) return;
            // An active session is left alone unless it ended in Failed. A failed session is torn
            // down first, so the retry starts from a stopped tunnel.
            if (session != null)
            {
                if (Status.Phase != ConnectionPhase.Failed) return;
                await StopInternalAsync();
            }
            license = Credentials.Validate(license);
            confirmedStopped = false;
            session = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var token = session.Token;
            Set(ConnectionPhase.Activating, "Validando tu licencia...");
            await tunnel.CheckRequirementsAsync(token);
            // Stops any leftover tunnel before activating, so the start below begins from a
            // stopped state.
            await tunnel.StopAsync(token);
            // The device identity is stored under a key derived from the license by
            // Credentials.Digest, so each license keeps its own device Id and secret across
            // connects.
            var identityKey = "device-" + Credentials.Digest(license); var identityJson = store.Read(identityKey); var identityStored = identityJson != null;
            var identity = identityJson == null ? new DeviceIdentity() : JsonSerializer.Deserialize<DeviceIdentity>(identityJson);
            // A stored identity must have a nonzero Id and a 64-character lowercase hex secret. A
            // newly created one gets the same check before it is saved.
            if (identity == null || identity.Id == Guid.Empty || !Regex.IsMatch(identity.Secret, "\\A[0-9a-f]{64}\\z")) throw new ObvirexException("credentials_corrupt");
            if (!identityStored) store.Save(identityKey, JsonSerializer.Serialize(identity));
            var job = await api.ActivateAsync(license, identity, deviceName, token);
            var configuration = VpnConfiguration.Parse(job.Configuration);
            // The license is saved only after activation and configuration parsing have both
            // succeeded.
            store.Save("license", license);
            Set(ConnectionPhase.Starting, "Preparando la proteccion...");
            var gateway = await resolve(token);
            // Checked again because an injected resolver may finish without observing the token.
            token.ThrowIfCancellationRequested();
            await tunnel.StartAsync(configuration, gateway, token);
            probe = probeFactory(configuration);
            Set(ConnectionPhase.Verifying, "Verificando trafico protegido...");
            var started = Stopwatch.StartNew(); var verified = false;
            // Verification repeats every VerifyRetry until StartupTimeout runs out. With the
            // defaults that is at most about 60 attempts in 30 seconds, and fewer when each check
            // takes time.
            while (started.Elapsed < timing.StartupTimeout)
            {
                token.ThrowIfCancellationRequested();
                if (await VerifyAsync(token)) { verified = true; break; }
                await Task.Delay(timing.VerifyRetry, token);
            }
            if (!verified) throw new ObvirexException("tunnel_unverified");
            Set(ConnectionPhase.Protected, "Conexion protegida");
            // The monitor runs unawaited on the session token, and StopInternalAsync ends it by
            // cancelling that token.
            monitor = MonitorAsync(token);
        }
        catch (Exception e)
        {
            // Records whether the user asked for cancellation before the session is cancelled
            // here, so a timeout inside an operation can be told apart from a user cancel.
            bool userCancelled = session?.IsCancellationRequested == true || ct.IsCancellationRequested; session?.Cancel();
            // A cancellation the user did not ask for, such as an HTTP timeout, is reported as
            // unavailable. A user cancel keeps its exception and ends in Disconnected.
            var failure = e is OperationCanceledException && !userCancelled ? new ObvirexException("unavailable") : e;
            try { await StopInternalAsync(); }
            catch { Set(ConnectionPhase.Failed, new ObvirexException("tunnel_stop_failed").Message); throw new ObvirexException("tunnel_stop_failed"); }
            Set(failure is OperationCanceledException ? ConnectionPhase.Disconnected : ConnectionPhase.Failed, failure is OperationCanceledException ? "Sin conexion" : SafeMessage(failure));
            // Throws the replacement if one was made; otherwise rethrows the original with its
            // stack trace.
            if (failure != e) throw failure;
            throw;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Only signals the session token. Cleanup happens in ConnectAsync's catch once the cancelled
    /// step throws.
    /// </summary>
    public void CancelPending() => session?.Cancel();

    public async Task DisconnectAsync()
    {
        // Cancelling before waiting on gate makes an in-progress connect or monitor step give up
        // gate sooner.
        session?.Cancel(); await gate.WaitAsync();
        try { Set(ConnectionPhase.Disconnecting, "Desconectando..."); await StopInternalAsync(); Set(ConnectionPhase.Disconnected, "Sin conexion"); }
        catch { Set(ConnectionPhase.Failed, new ObvirexException("tunnel_stop_failed").Message); throw; }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Callers hold gate. The probe and session are released only after the tunnel reports stopped;
    /// if the stop fails, they stay set and confirmedStopped stays false.
    /// </summary>
    private async Task StopInternalAsync()
    {
        confirmedStopped = false;
        session?.Cancel();
        // Uses its own 30-second token instead of the session's, because the session was just
        // cancelled.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await tunnel.StopAsync(timeout.Token);
        if (!tunnel.IsStopped()) throw new ObvirexException("tunnel_stop_failed");
        probe?.Dispose(); probe = null;
        session?.Dispose();
        session = null;
        confirmedStopped = true;
    }

    public bool TryReserveUpdateInstallation()
    {
        // Never waits: if gate is busy, the reservation fails and the caller can try again.
        if (!gate.Wait(0)) return false;
        try
        {
            // Requires a confirmed stop, no session, a Disconnected status and a stopped tunnel. A
            // repeat call while already reserved returns true without raising Changed again.
            if (!confirmedStopped || session != null || Status.Phase != ConnectionPhase.Disconnected || !tunnel.IsStopped()) return false;
            if (!UpdateInstallationInProgress)
            {
                UpdateInstallationInProgress = true;
                Set(ConnectionPhase.Disconnected, "Preparando actualizacion...");
            }
            return true;
        }
        catch { return false; }
        finally { gate.Release(); }
    }

    public async Task CancelUpdateInstallationAsync()
    {
        await gate.WaitAsync();
        try
        {
            UpdateInstallationInProgress = false;
            // The message is reset only while the phase is still Disconnected.
            if (Status.Phase == ConnectionPhase.Disconnected) Set(ConnectionPhase.Disconnected, "Sin conexion");
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// True only when the tunnel is running and the probe confirms traffic. Any error counts as
    /// false, but a cancelled token propagates as cancellation.
    /// </summary>
    private async Task<bool> VerifyAsync(CancellationToken ct)
    {
        try
        {
            // The && operator stops at the first false, so the probe is never called while the
            // tunnel is down.
            var verified = await tunnel.IsRunningAsync(ct) && probe != null && await probe.VerifyAsync(ct);
            ct.ThrowIfCancellationRequested();
            return verified;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return false; }
    }

    /// <summary>
    /// Checks every MonitorInterval and stops the tunnel once checks have failed for at least
    /// VerificationGrace since the last success. With the defaults, a tunnel that keeps failing is
    /// stopped around the fifth check, just past 25 seconds.
    /// </summary>
    private async Task MonitorAsync(CancellationToken ct)
    {
        var lastVerified = Stopwatch.StartNew();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(timing.MonitorInterval, ct);
                // Verification runs outside gate, so a slow probe does not hold up DisconnectAsync
                // or TryReserveUpdateInstallation.
                var verified = await VerifyAsync(ct);
                await gate.WaitAsync(ct);
                try
                {
                    // Checked again after acquiring gate, because a disconnect may have cancelled
                    // the session during the wait.
                    ct.ThrowIfCancellationRequested();
                    if (verified)
                    {
                        lastVerified.Restart();
                        Set(ConnectionPhase.Protected, "Conexion protegida");
                        continue;
                    }
                    Set(ConnectionPhase.Verifying, "Comprobando conexion...");
                    if (lastVerified.Elapsed < timing.VerificationGrace) continue;
                    // The phase becomes Failed and the monitor ends either way. A failed stop
                    // leaves session set, which lets ConnectAsync retry from Failed.
                    try { await StopInternalAsync(); Set(ConnectionPhase.Failed, new ObvirexException("tunnel_unverified").Message); }
                    catch { Set(ConnectionPhase.Failed, new ObvirexException("tunnel_stop_failed").Message); }
                    return;
                }
                finally { gate.Release(); }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Only ObvirexException messages reach the user. Any other exception gets a generic text.
    /// </summary>
    public static string SafeMessage(Exception e) => e is ObvirexException ? e.Message
        : "No pudimos completar la conexion. Revisa tu red e intentalo de nuevo.";

    /// <summary>
    /// Prefers the first IPv4 address, then the first IPv6 one. Lookups slower than 8 seconds,
    /// errors and empty results all become gateway_dns, while cancellation by the token propagates.
    /// </summary>
    private static async Task<IPAddress> ResolveGateway(CancellationToken ct)
    {
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(VpnConfiguration.Gateway, ct).WaitAsync(TimeSpan.FromSeconds(8), ct);
            return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6)
                ?? throw new ObvirexException("gateway_dns");
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        { throw new ObvirexException("gateway_dns"); }
    }
}
