/*
 * Parses a WireGuard-style configuration text and accepts only one fixed shape. That shape is two
 * sections, nine keys, a fixed gateway, DNS, MTU, routes and keepalive, 32-byte keys, and a single
 * portal code read from a comment line. Parse is the only way to build an instance. ForTunnel then
 * renders the stored values back as text, with the caller's resolved IP address in place of the
 * gateway hostname. Every rejection throws ObvirexException with configuration_invalid.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Obvirex.Core;

public sealed class VpnConfiguration
{
    public const string Gateway = "vpn.securenet.example";
    public const int Port = 51820;
    private readonly Dictionary<string, string> values;
    public string PortalCode { get; }
    private VpnConfiguration(Dictionary<string, string> values, string portalCode) { this.values = values; PortalCode = portalCode; }
    public static VpnConfiguration Parse(string raw)
    {
        // Input above 12,000 UTF-8 bytes, or containing any non-ASCII or NUL character, is
        // rejected before parsing.
        if (System.Text.Encoding.UTF8.GetByteCount(raw) > 12_000 || raw.Any(c => c > 127 || c == 0)) Invalid();
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var sections = new HashSet<string>();
        var portalCodes = new List<string>();
        var current = "";
        foreach (var value in raw.Replace("\r\n", "\n").Split('\n'))
        {
            var line = value.Trim();
            // The portal code is captured before comment lines are skipped, so it is read from a
            // comment anywhere in the text.
            if (line.StartsWith("# Codigo de acceso al portal: ", StringComparison.Ordinal))
                portalCodes.Add(line["# Codigo de acceso al portal: ".Length..]);
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[')
            {
                // Only [Interface] and [Peer] are allowed, each at most once.
                if (line is not "[Interface]" and not "[Peer]" || !sections.Add(line)) Invalid();
                current = line;
                continue;
            }
            var parts = line.Split('=', 2);
            // Keys are prefixed with their section, e.g. "[Peer]Endpoint". The split is at the
            // first '=', so "PresharedKey = abc=" keeps "abc=" as the value. A key before any
            // section, a line without '=' or a duplicate key is rejected.
            if (parts.Length != 2 || current.Length == 0 || !values.TryAdd(current + parts[0].Trim(), parts[1].Trim())) Invalid();
        }
        string[] required = ["[Interface]PrivateKey", "[Interface]Address", "[Interface]DNS", "[Interface]MTU",
            "[Peer]PublicKey", "[Peer]PresharedKey", "[Peer]Endpoint", "[Peer]AllowedIPs", "[Peer]PersistentKeepalive"];
        // Exactly the nine required keys, with no extras.
        if (!values.Keys.ToHashSet().SetEquals(required)) Invalid();
        // These values must match literally, except that spaces in AllowedIPs are ignored.
        if (values["[Peer]Endpoint"] != Gateway + ":" + Port || values["[Interface]DNS"] != "10.77.0.1" ||
            values["[Interface]MTU"] != "1380" || values["[Peer]PersistentKeepalive"] != "25" ||
            values["[Peer]AllowedIPs"].Replace(" ", "") != "0.0.0.0/0,::/0") Invalid();
        if (!Regex.IsMatch(values["[Interface]Address"], @"\A10\.77\.0\.([2-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-3])/32, fd77:7974:7461::[0-9]{1,3}/128\z"))
            Invalid();
        foreach (var key in new[] { "[Interface]PrivateKey", "[Peer]PublicKey", "[Peer]PresharedKey" })
            try { if (Convert.FromBase64String(values[key]).Length != 32) Invalid(); } catch (FormatException) { Invalid(); }
        // Exactly one portal code line is allowed, with 32 characters from letters, digits, '_'
        // and '-'.
        if (portalCodes.Count != 1 || !Regex.IsMatch(portalCodes[0], @"\A[A-Za-z0-9_-]{32}\z")) Invalid();
        return new VpnConfiguration(values, portalCodes[0]);
    }
    public string ForTunnel(IPAddress endpoint)
    {
        // Loopback and unspecified addresses are refused as tunnel endpoints.
        if (IPAddress.IsLoopback(endpoint) || endpoint.Equals(IPAddress.Any) || endpoint.Equals(IPAddress.IPv6Any)) Invalid();
        // IPv6 addresses are bracketed so the ":port" suffix stays unambiguous, e.g.
        // [2001:db8::1]:51820.
        var host = endpoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{endpoint}]" : endpoint.ToString();
        return $"[Interface]\nPrivateKey = {values["[Interface]PrivateKey"]}\nAddress = {values["[Interface]Address"]}\nDNS = 10.77.0.1\nMTU = 1380\n" +
               $"\n[Peer]\nPublicKey = {values["[Peer]PublicKey"]}\nPresharedKey = {values["[Peer]PresharedKey"]}\nEndpoint = {host}:{Port}\nAllowedIPs = 0.0.0.0/0, ::/0\nPersistentKeepalive = 25\n";
    }
    private static void Invalid() => throw new ObvirexException("configuration_invalid");
}
