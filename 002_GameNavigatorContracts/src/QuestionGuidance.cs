namespace GameNavigator.Contracts;

// One exploration answer. Status is recommended/unknown/not-observed; an optional
// screenshot request may accompany the answer.
public sealed record QuestionGuidance(
    string Status, string Basis, string Summary, string ObservedObjective, IReadOnlyList<string> AnswerRules,
    GuidedScreenshotRequest? Screenshot = null);

// Binds a topic and screen to a visible-screen recogniser for a locale and scope.
public sealed record GuidedScreenshotRequest(
    string Topic, string Screen, string Recognizer, string Locale, string Scope, bool CanAnswerFromVisibleScreen);
