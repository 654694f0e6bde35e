using GameNavigator.Play;

namespace GameNavigator.Tests;

public class PlayTests
{
    [Fact]
    public void Smoke() => Assert.Equal("ready", PlayLaunchReadiness.Classify(true, true, true, true, false, TimeSpan.Zero, false));
}
