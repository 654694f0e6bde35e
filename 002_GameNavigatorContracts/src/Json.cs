/*
 * Holds the serializer settings shared across this code: camelCase names, case-insensitive
 * reading, nulls left out on write, and enums written as camelCase strings while integers are
 * still accepted on read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameNavigator.Contracts;

/// <summary>Shared wire-format options.
/// JsonStringEnumConverter(CamelCase) is REQUIRED: a bare enum would serialize as an
/// integer and break every client on the other end.</summary>
public static class Json
{
    /// <summary>
    /// Each call builds a new instance; the two public fields below hold one each, differing only
    /// in indentation.
    /// </summary>
    private static JsonSerializerOptions Create(bool writeIndented = false) => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = writeIndented,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    public static readonly JsonSerializerOptions Options = Create();

    public static readonly JsonSerializerOptions Pretty = Create(writeIndented: true);

    public static string Serialize<T>(T value, bool pretty = false)
        => JsonSerializer.Serialize(value, pretty ? Pretty : Options);

    public static T? Deserialize<T>(string json)
        => JsonSerializer.Deserialize<T>(json, Options);

    public static T? Deserialize<T>(Stream stream)
        => JsonSerializer.Deserialize<T>(stream, Options);
}
