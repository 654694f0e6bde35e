/*
 * Defines the JSON shape of a pack statement: identity, game, version, channel, sequence,
 * supported builds, and each file's path, SHA-256 hash and byte size.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameNavigator.Contracts;

/// <summary>
/// One file entry; the JsonPropertyName attributes fix the snake_case wire keys, so renaming
/// properties leaves the JSON unchanged.
/// </summary>
public sealed record PackSignedFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size_bytes")] long SizeBytes);

/// <summary>
/// Top-level statement that lists files by path, hash and size, with the wire keys fixed the same
/// way.
/// </summary>
public sealed record PackStatement(
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("pack_id")] string PackId,
    [property: JsonPropertyName("game_id")] string GameId,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("builds")] string[] Builds,
    [property: JsonPropertyName("files")] PackSignedFile[] Files);
