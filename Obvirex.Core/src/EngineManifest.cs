/*
 * Checks that an installed engine folder matches its manifest before it is used. Verify reads
 * engine-manifest.json from the folder and checks its commit and driver fields. It then compares
 * the SHA-256 of each required file against the hash the manifest lists for that file. Absent or
 * oversized inputs raise wireguard_missing, and content mismatches raise wireguard_signature.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvirex.Core;

public sealed class EngineManifest
{
    /// <summary>
    /// The manifest's sourceCommit and driverVersion must equal these strings exactly.
    /// </summary>
    public const string Upstream = "6ece77bc487c8aa697e3c092197621c4f3e5ccb8", Driver = "1.1";
    public static readonly IReadOnlyList<string> RequiredFiles =
        Array.AsReadOnly(["tunnel.dll", "wireguard.dll", "Obvirex.TunnelService.exe", "Obvirex.TunnelService.dll", "Obvirex.TunnelService.deps.json", "Obvirex.TunnelService.runtimeconfig.json", "Obvirex.Native.Windows.dll",
            "Obvirex.Core.dll", "WinSparkle.dll"]);
    [JsonPropertyName("sourceCommit")] public string SourceCommit { get; set; } = "";
    [JsonPropertyName("driverVersion")] public string DriverVersion { get; set; } = "";
    [JsonPropertyName("files")] public Dictionary<string, string> Files { get; set; } = new();
    public static EngineManifest Verify(string root)
    {
        var path = Path.Combine(root, "engine-manifest.json");
        // The 65,536-byte cap stops an oversized manifest from being read into memory.
        if (!File.Exists(path) || new FileInfo(path).Length > 65536) throw new ObvirexException("wireguard_missing");
        EngineManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<EngineManifest>(File.ReadAllBytes(path)); }
        catch (JsonException) { throw new ObvirexException("wireguard_signature"); }
        // The listed names must equal RequiredFiles under ordinal comparison, with none missing
        // and none extra, so every later lookup by name finds an entry.
        if (manifest is null || manifest.SourceCommit != Upstream || manifest.DriverVersion != Driver || manifest.Files is null ||
            !manifest.Files.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(RequiredFiles)) throw new ObvirexException("wireguard_signature");
        foreach (var name in RequiredFiles)
        {
            var file = Path.Combine(root, name);
            if (!File.Exists(file)) throw new ObvirexException("wireguard_missing");
            var expected = manifest.Files[name];
            // A SHA-256 digest is 32 bytes, so a valid entry is exactly 64 hex characters in
            // either case.
            if (string.IsNullOrEmpty(expected) || expected.Length != 64 || expected.Any(c => !char.IsAsciiHexDigit(c)))
                throw new ObvirexException("wireguard_signature");
            using var stream = File.OpenRead(file);
            // FixedTimeEquals returns false on a length mismatch and compares without exiting
            // early.
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), Convert.FromHexString(expected)))
                throw new ObvirexException("wireguard_signature");
        }
        return manifest;
    }
}
