using System.Text.Json.Serialization;

namespace GameNavigator.Contracts;

/// <summary>Research snapshot returned after the installer has rederived and
/// consumed its visual-intent match. Paths are carried as display evidence only.</summary>
public sealed record ObserverModStageReceipt(
    [property: JsonPropertyName("stagedId")] string StagedId,
    [property: JsonPropertyName("gameId")] string GameId,
    [property: JsonPropertyName("installPath")] string InstallPath,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("sizeBytes")] long SizeBytes);
