/*
 * Immutable records for feedback, game adaptation requests and their receipts, and public contact
 * messages; every trailing optional field defaults to null, so callers may omit it.
 */
namespace GameNavigator.Contracts;

public sealed record FeedbackRequest(
    string Category,
    string Message,
    string? GameId = null,
    string? DeviceId = null,
    string? GameTitle = null);

public sealed record GameAdaptationRequest(string GameTitle, string? Note = null, string? Website = null);

public sealed record GameAdaptationRequestReceipt(string FeedbackId, bool WillNotify, string Message);

public sealed record PublicContactRequest(string Email, string Message, string? Website = null);
