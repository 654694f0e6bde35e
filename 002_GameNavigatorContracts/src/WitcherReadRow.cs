/*
 * Immutable record of one screen capture reading with image properties and extracted text fields.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// All parameters are required, and equality compares every field.
/// </summary>
public sealed record WitcherReadRow(
    DateTimeOffset SeenAt,
    string CapturePath,
    string Brightness,
    int Width,
    int Height,
    string Hdr,
    string Fullscreen,
    string OcrLanguages,
    string EnglishOcr,
    string Quest,
    string Journal,
    string Objective,
    string Map,
    string Enemy,
    bool Linked);
