namespace GameNavigator.Play;

internal static class PlayLaunchReadiness
{
    /// <summary>
    /// How long Play may take to open its port after the install.
    /// </summary>
    internal static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long a healthy Play may take to connect; an initial registration gets twice as long.
    /// </summary>
    internal static readonly TimeSpan ConnectWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Returns "ready", "port-conflict", "exited", "pairing", "network" or "starting".
    /// </summary>
    internal static string Classify(bool processAlive, bool portOpen, bool healthOk, bool hasPairingCode,
        bool hasPairingHandoff, TimeSpan elapsedSinceInstall, bool initialRegistration)
    {
        var graceOver = elapsedSinceInstall >= StartupGrace;
        if (hasPairingCode || hasPairingHandoff) return "ready";
        if (portOpen && !healthOk && (!processAlive || graceOver)) return "port-conflict";
        if (!processAlive) return graceOver ? "exited" : "starting";
        if (healthOk) return elapsedSinceInstall < (initialRegistration ? ConnectWindow * 2 : ConnectWindow) ? "pairing" : "network";
        return "starting";
    }
}
