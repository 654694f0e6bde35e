/*
 * Tests the Play launch readiness classifier, the check for first-time registration, the choice of
 * localized pairing text, the stage markers in the embedded updater script, and how setup failures
 * and updater results are classified and worded.
 */
using System.Globalization;
using GameNavigator.Play;
using GameNavigator.Setup;

namespace GameNavigator.Tests;

public class SetupTests
{
    /// <summary>
    /// Arguments run alive, port, health, handoff, elapsed seconds, initial, with a fixed false in
    /// fourth position. A handoff gives ready at once. A taken port from a dead process is
    /// port-conflict at 0 s. A live, listening process without health turns from starting at 10 s
    /// to port-conflict at 20 s. Nothing running turns from starting to exited by 20 s. Healthy
    /// without handoff is pairing at 100 s and network at 130 s. When initial is true, pairing
    /// lasts past 130 s and becomes network by 250 s.
    /// </summary>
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

    /// <summary>
    /// A missing folder and an empty one both need registration; once installed-version.txt exists,
    /// the folder no longer does.
    /// </summary>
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
        // Say takes the seven strings in the order zh, zh-Hant, en, ja, ko, de, fr; zh-TW selects
        // the Traditional string.
        Assert.Equal("ja", PlayPairingCopy.Say(CultureInfo.GetCultureInfo("ja-JP"), "zh", "zh-Hant", "en", "ja", "ko", "de", "fr"));
        Assert.Equal("zh-Hant", PlayPairingCopy.Say(CultureInfo.GetCultureInfo("zh-TW"), "zh", "zh-Hant", "en", "ja", "ko", "de", "fr"));
        // A null culture falls back to CurrentUICulture, so it is changed for the call and
        // restored in finally.
        var before = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de-DE");
        try { Assert.Equal("de", PlayPairingCopy.Say(null, "zh", "zh-Hant", "en", "ja", "ko", "de", "fr")); }
        finally { CultureInfo.CurrentUICulture = before; }
    }

    [Fact]
    public void UpdaterScriptIsEmbeddedWithEveryStage()
    {
        // The updater script is read from the "Updater" manifest resource of the setup assembly,
        // and each stage must appear as a quoted 'GNSTAGE:' marker.
        using var resource = typeof(SetupFailureCopy).Assembly.GetManifestResourceStream("Updater");
        Assert.NotNull(resource);
        var script = new StreamReader(resource).ReadToEnd();
        foreach (var stage in new[] { "extract", "replace", "startup", "firewall-skipped", "install", "launch", "port-busy", "launch-exited" })
            Assert.Contains("'GNSTAGE:" + stage + "'", script);
        Assert.Contains("Installation failed", script);
    }

    [Fact]
    public void FailuresAreClassifiedByTypeCodeAndTheMostSpecificPhrase()
    {
        // Inner exceptions are inspected. The same HResult gives DiskFull on an IOException but
        // only Installation on an InvalidOperationException.
        Assert.Equal(SetupFailureKind.DiskFull, SetupFailureCopy.Classify(new Exception("outer", new IOException("full", unchecked((int)0x80070070)))));
        Assert.Equal(SetupFailureKind.Installation, SetupFailureCopy.Classify(new InvalidOperationException("full") { HResult = unchecked((int)0x80070070) }));
        Assert.Equal(SetupFailureKind.AccessDenied, SetupFailureCopy.Classify(new UnauthorizedAccessException()));
        // A phrase in the message can outweigh the type. "curl.exe" wins over an inner
        // InvalidDataException, "Installation failed" with an inner integrity error gives
        // PackageHash, and an inner "Download ended" message overrides a SetupLaunchException's
        // own Updater kind.
        Assert.Equal(SetupFailureKind.Curl, SetupFailureCopy.Classify(new IOException("setup needs curl.exe", new InvalidDataException("integrity"))));
        Assert.Equal(SetupFailureKind.PackageHash, SetupFailureCopy.Classify(new IOException("Installation failed", new InvalidDataException("integrity"))));
        Assert.Equal(SetupFailureKind.PackageShort, SetupFailureCopy.Classify(new SetupLaunchException(SetupFailureKind.Updater, new IOException("Download ended before the end"))));
        Assert.Equal(SetupFailureKind.Verification, SetupFailureCopy.Classify(new InvalidDataException("bad zip")));
        Assert.Equal(SetupFailureKind.Network, SetupFailureCopy.Classify(new System.Net.Http.HttpRequestException("refused")));
        Assert.Equal(SetupFailureKind.DownloadTimeout, SetupFailureCopy.Classify(new IOException("x", new SetupDownloadTimeoutException())));
        Assert.StartsWith("Access was denied", SetupFailureCopy.Message(new UnauthorizedAccessException(), "en"));
        // The wording follows the language tag, here ja-JP, and the "setup-step:curl" marker
        // selects the curl message.
        Assert.StartsWith("このパソコンに Windows 付属の curl.exe", SetupFailureCopy.Message(new IOException("setup-step:curl"), "ja-JP"));
    }

    [Fact]
    public void UpdaterResultReadsExitCodeAndOutput()
    {
        // Exit code 0 means no failure, unless the output says the runtime is unchanged. A
        // non-zero code is Updater unless the output names an integrity failure or carries the
        // Chinese sentence in the last row, which gives Continued.
        Assert.Null(SetupFailureCopy.UpdaterResult(0, "GNSTAGE:launch"));
        Assert.Equal(SetupFailureKind.Updater, Kind(SetupFailureCopy.UpdaterResult(1, "Installation failed: locked")));
        Assert.Equal(SetupFailureKind.Updater, Kind(SetupFailureCopy.UpdaterResult(2, "")));
        Assert.Equal(SetupFailureKind.PackageHash, Kind(SetupFailureCopy.UpdaterResult(1, "Play package integrity check failed. The installed Play will open.")));
        Assert.Equal(SetupFailureKind.Continued, Kind(SetupFailureCopy.UpdaterResult(0, "the installed play runtime is unchanged")));
        Assert.Equal(SetupFailureKind.Continued, Kind(SetupFailureCopy.UpdaterResult(1, "Installation failed. 已经装好的 Play 会继续打开")));
    }

    /// <summary>
    /// Fails unless the result is a SetupLaunchException, then returns its Kind.
    /// </summary>
    static SetupFailureKind? Kind(Exception? error) => Assert.IsType<SetupLaunchException>(error).Kind;
}
