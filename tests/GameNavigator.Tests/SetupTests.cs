using System.Globalization;
using GameNavigator.Play;
using GameNavigator.Setup;

namespace GameNavigator.Tests;

public class SetupTests
{
    [Theory]
    [InlineData(false, false, false, true, 0, false, "ready")]
    [InlineData(false, true, false, false, 0, false, "port-conflict")]
    [InlineData(true, true, false, false, 20, false, "port-conflict")]
    [InlineData(false, false, false, false, 20, false, "exited")]
    [InlineData(false, false, false, false, 10, false, "starting")]
    [InlineData(true, true, false, false, 10, false, "starting")]
    [InlineData(true, true, true, false, 100, false, "pairing")]
    [InlineData(true, true, true, false, 130, false, "network")]
    [InlineData(true, true, true, false, 130, true, "pairing")]
    [InlineData(true, true, true, false, 250, true, "network")]
    public void ReadinessStages(bool alive, bool port, bool health, bool handoff, int seconds, bool initial, string stage) =>
        Assert.Equal(stage, PlayLaunchReadiness.Classify(alive, port, health, false, handoff, TimeSpan.FromSeconds(seconds), initial));

    [Fact]
    public void InitialRegistrationOnlyForAMissingOrEmptyFolder()
    {
        var root = Directory.CreateTempSubdirectory("play-data-").FullName;
        try
        {
            Assert.True(PlayStartupTiming.NeedsInitialRegistration(Path.Combine(root, "missing")));
            Assert.True(PlayStartupTiming.NeedsInitialRegistration(root));
            File.WriteAllText(Path.Combine(root, "installed-version.txt"), "1.0.0");
            Assert.False(PlayStartupTiming.NeedsInitialRegistration(root));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void PairingCopyFollowsTheCultureOrTheDisplayLanguage()
    {
        Assert.Equal("ja", PlayPairingCopy.Say(CultureInfo.GetCultureInfo("ja-JP"), "zh", "zh-Hant", "en", "ja", "ko", "de", "fr"));
        Assert.Equal("zh-Hant", PlayPairingCopy.Say(CultureInfo.GetCultureInfo("zh-TW"), "zh", "zh-Hant", "en", "ja", "ko", "de", "fr"));
        var before = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de-DE");
        try { Assert.Equal("de", PlayPairingCopy.Say(null, "zh", "zh-Hant", "en", "ja", "ko", "de", "fr")); }
        finally { CultureInfo.CurrentUICulture = before; }
    }

    [Fact]
    public void UpdaterScriptIsEmbeddedWithEveryStage()
    {
        using var resource = typeof(SetupFailureCopy).Assembly.GetManifestResourceStream("Updater");
        Assert.NotNull(resource);
        var script = new StreamReader(resource).ReadToEnd();
        foreach (var stage in new[] { "extract", "replace", "startup", "firewall-skipped", "install", "launch", "port-busy", "launch-exited" })
            Assert.Contains("'GNSTAGE:" + stage + "'", script);
        Assert.Contains("Installation failed", script);
    }
}
