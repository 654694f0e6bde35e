using System.Globalization;
using GameNavigator.Contracts;

namespace GameNavigator.Play;

internal static class PlayPairingCopy
{
    /// <summary>
    /// Picks the text for the culture's language, or for the current UI culture when it is null.
    /// </summary>
    internal static string Say(CultureInfo? culture, string simplified, string traditional, string en, string ja, string ko, string de, string fr) =>
        ReleaseManifestTrust.Choose(culture?.Name, simplified, traditional, en, ja, ko, de, fr);
}
