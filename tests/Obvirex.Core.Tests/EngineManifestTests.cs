using System.Security.Cryptography;
using System.Text.Json;

namespace Obvirex.Core.Tests;

public sealed class EngineManifestTests : IDisposable
{
    /// <summary>
    /// A new folder for each test instance, removed in Dispose.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("obvirex-engine-").FullName;

    public EngineManifestTests()
    {
        var manifest = new EngineManifest { SourceCommit = EngineManifest.Upstream, DriverVersion = EngineManifest.Driver };
        foreach (var name in EngineManifest.RequiredFiles)
        {
            File.WriteAllText(Path.Combine(folder, name), "contents of " + name);
            // Each required file is listed with the hex SHA-256 of its bytes, so the fixture
            // starts out valid.
            manifest.Files[name] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, name))));
        }
        Write(manifest);
    }

    void Write(EngineManifest manifest) => File.WriteAllText(Path.Combine(folder, "engine-manifest.json"), JsonSerializer.Serialize(manifest));

    [Fact]
    public void RightFilesAndHashesPass() => Assert.Equal(EngineManifest.Upstream, EngineManifest.Verify(folder).SourceCommit);

    [Theory]
    [InlineData("no manifest", "wireguard_missing")]
    [InlineData("missing file", "wireguard_missing")]
    [InlineData("changed file", "wireguard_signature")]
    [InlineData("other commit", "wireguard_signature")]
    [InlineData("extra entry", "wireguard_signature")]
    public void BrokenEngineFails(string fault, string code)
    {
        // Read before the fault so that Write keeps every other field.
        var manifest = JsonSerializer.Deserialize<EngineManifest>(File.ReadAllText(Path.Combine(folder, "engine-manifest.json")))!;
        // Absent files give wireguard_missing; any mismatch between manifest and folder gives
        // wireguard_signature.
        switch (fault)
        {
            case "no manifest": File.Delete(Path.Combine(folder, "engine-manifest.json")); break;
            case "missing file": File.Delete(Path.Combine(folder, "wireguard.dll")); break;
            case "changed file": File.AppendAllText(Path.Combine(folder, "tunnel.dll"), "!"); break;
            case "other commit": manifest.SourceCommit = new string('0', 40); Write(manifest); break;
            // The extra entry reuses a real hash, so it fails only because its name is not
            // required.
            case "extra entry": manifest.Files["extra.dll"] = manifest.Files["tunnel.dll"]; Write(manifest); break;
        }
        Assert.Equal(code, Assert.Throws<ObvirexException>(() => EngineManifest.Verify(folder)).Code);
    }

    public void Dispose() => Directory.Delete(folder, true);
}
