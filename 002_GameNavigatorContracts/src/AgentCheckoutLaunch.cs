namespace GameNavigator.Contracts;

/// <summary>
/// One attempt to present a confirmable checkout to the player by opening their browser:
/// whether the checkout was actually presented and the checkout it concerned.
/// </summary>
public sealed record AgentCheckoutLaunch(
    bool Ok,
    string Outcome,
    string? Message,
    AgentCheckoutStatus? Purchase,
    bool BrowserOpened,
    string? BrowserNote);
