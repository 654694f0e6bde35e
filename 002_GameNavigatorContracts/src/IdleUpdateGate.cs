/*
 * Decides whether a pending update may be applied now. It blocks while a supported game runs, and
 * also while a live answer session is within its thirty-minute lease; otherwise it allows the
 * update, giving a reason string for each outcome.
 */
namespace GameNavigator.Contracts;

public static class IdleUpdateGate
{
    public static readonly TimeSpan AnswerSessionLease = TimeSpan.FromMinutes(30);

    public static bool IsAnswerCommand(string command) => command is "game-context" or "visual-context" or "choice-context" or "readiness-context" or "target-knowledge";

    public static bool SupportedGameIsBusy(bool foregroundIsSupportedGame, bool supportedGameProcessRunning) => foregroundIsSupportedGame || supportedGameProcessRunning;

    public static IdleUpdateDecision Decide(IdleUpdateObservation observation)
    {
        _ = observation.ForegroundProcessName;
        if (observation.SupportedGameRunning)
            return new(false, "supported-game");
        if (observation.AnswerSessionStartedAt is { } started)
        {
            var age = observation.Now - started;
            // Age may be up to one minute negative, which covers a start time slightly ahead of
            // Now. For example, a session started 10 minutes ago with its process alive defers the
            // update, while one started 31 minutes ago, or one whose process is dead, lets the
            // update apply.
            if (observation.AnswerSessionProcessAlive && age >= TimeSpan.FromMinutes(-1) && age <= AnswerSessionLease)
                return new(false, "active-answer-session");
            return new(true, "deferral-elapsed");
        }

        return new(true, "idle");
    }
}

public sealed record IdleUpdateObservation(bool SupportedGameRunning, string ForegroundProcessName, bool AnswerSessionProcessAlive, DateTimeOffset? AnswerSessionStartedAt, DateTimeOffset Now);
public sealed record IdleUpdateDecision(bool Apply, string Reason);
