namespace Obvirex.Core.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void GuideIsSeenOnlyAfterMarkSeen()
    {
        var folder = Directory.CreateTempSubdirectory("obvirex-guide-").FullName;
        try
        {
            var preferences = new ConnectionGuidePreferences(Path.Combine(folder, "Obvirex-i", "guide-seen"));
            Assert.False(preferences.HasSeen);
            preferences.MarkSeen();
            Assert.True(preferences.HasSeen);
            // MarkSeen must have created the Obvirex-i folder, or this write would throw;
            // hand-written "1\n" still reads as unseen.
            File.WriteAllText(Path.Combine(folder, "Obvirex-i", "guide-seen"), "1\n");
            Assert.False(preferences.HasSeen);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void UpdateKeyIsA32ByteEd25519Key() => Assert.Equal(32, Convert.FromBase64String(UpdateSettings.PublicKey).Length);
}
