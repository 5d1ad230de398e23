/*
 * Verifies over HTTPS that a portal answers with an authenticated state, and holds the update feed
 * settings. PortalProbe logs in with the portal code when not yet logged in, then on each
 * VerifyAsync call fetches the state document. It returns true only if that document has the
 * expected fields. The login flag is shared between calls and is reset on a 401 or on Dispose.
 * UpdateSettings exposes feed constants and loads a public key from an embedded resource.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Obvirex.Core;

public sealed class PortalProbe : IConnectionProbe
{
    private readonly HttpClient http;
    private string code;
    /// <summary>
    /// Set after a successful login so later calls skip straight to the state request.
    /// </summary>
    private bool authenticated;
    public PortalProbe(string code, HttpClient? client = null)
    {
        this.code = code;
        // With the default handler, redirects and system proxies are ignored, and its cookie
        // container keeps the login session for the state requests.
        http = client ?? new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            UseCookies = true,
            CookieContainer = new CookieContainer(),
            ConnectTimeout = TimeSpan.FromSeconds(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(1)
        }) { Timeout = TimeSpan.FromSeconds(8) };
        http.BaseAddress = new Uri("https://dns.securenet.example/");
    }

    public async Task<bool> VerifyAsync(CancellationToken ct)
    {
        if (!authenticated)
        {
            // The login sends JSON shaped as {"code": value}.
            using var login = new HttpRequestMessage(HttpMethod.Post, "api/login") { Content = JsonContent.Create(new { code }) };
            login.Headers.Add("Origin", "https://dns.securenet.example");
            using var loginResponse = await http.SendAsync(login, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!loginResponse.IsSuccessStatusCode) return false;
            authenticated = true;
        }
        using var response = await http.GetAsync("api/state", HttpCompletionOption.ResponseHeadersRead, ct);
        // A 401 clears the flag so the next call logs in again, but this call still returns false.
        if (response.StatusCode == HttpStatusCode.Unauthorized) authenticated = false;
        if (!response.IsSuccessStatusCode) return false;
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = await stream.ReadAsync(buffer, ct)) is not 0)
        {
            // Caps the body at 2,000,000 bytes: if 1,999,000 are buffered and 8,192 more arrive,
            // the check fails and the probe returns false.
            if (output.Length + count > 2_000_000) return false;
            output.Write(buffer, 0, count);
        }
        using var document = JsonDocument.Parse(output.ToArray());
        var root = document.RootElement;
        // True only with a non-empty string csrf, an object peer, an array events and
        // licenseConfigured equal to true; any other type or a missing property gives false.
        return root.TryGetProperty("csrf", out var csrf) && csrf.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(csrf.GetString()) &&
               root.TryGetProperty("peer", out var peer) && peer.ValueKind == JsonValueKind.Object &&
               root.TryGetProperty("events", out var events) && events.ValueKind == JsonValueKind.Array &&
               root.TryGetProperty("licenseConfigured", out var licensed) && licensed.ValueKind == JsonValueKind.True;
    }

    public void Dispose()
    {
        // Clears the code and login state before disposing the client.
        code = "";
        authenticated = false;
        http.Dispose();
    }
}

public static class UpdateSettings
{
    public const string FeedUrl = "https://securenet.example/windows/updates/pilot.xml";
    /// <summary>
    /// 21,600 seconds is six hours.
    /// </summary>
    public const int IntervalSeconds = 21600;
    public static string PublicKey
    {
        get
        {
            using var stream = typeof(UpdateSettings).Assembly.GetManifestResourceStream("Obvirex.Updates.PublicKey")
                ?? throw new InvalidOperationException("Update trust key missing");
            using var reader = new StreamReader(stream);
            var value = reader.ReadToEnd().Trim();
            // The key must decode from Base64 to exactly 32 bytes. Bad Base64 throws
            // FormatException rather than the message below.
            if (Convert.FromBase64String(value).Length != 32) throw new InvalidOperationException("Update trust key invalid");
            return value;
        }
    }
}
