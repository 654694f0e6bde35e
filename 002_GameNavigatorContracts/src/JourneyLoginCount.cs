using System.Text.Json.Serialization;

namespace GameNavigator.Contracts;

/// <summary>One aggregated login entrance and qualification state.</summary>
public sealed record JourneyLoginCount(
    [property: JsonPropertyName("entrance")] string Entrance,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("count")] long Count);
