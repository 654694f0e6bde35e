namespace GameNavigator.Play;

internal static class PlayStartupTiming
{
    /// <summary>
    /// True when Play has never run from this data folder: the folder is missing or empty.
    /// </summary>
    internal static bool NeedsInitialRegistration(string playDataRoot) =>
        !Directory.Exists(playDataRoot) || !Directory.EnumerateFileSystemEntries(playDataRoot).Any();
}
