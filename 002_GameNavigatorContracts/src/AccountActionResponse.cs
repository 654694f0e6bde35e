/*
 * Immutable result of an account action: a success flag plus a message.
 */
namespace GameNavigator.Contracts;

public sealed record AccountActionResponse(
    bool Ok,
    string Message);
