using System.Collections.Generic;

namespace GameNavigator.Contracts;
/// <summary>Product-analytics pane: funnel slots per environment.</summary>
public sealed record OnboardingFunnel(
    IReadOnlyList<OnboardingFunnelStep> Steps,
    IReadOnlyList<OnboardingEventRow> Recent,
    IReadOnlyList<OnboardingInstallStop>? Stops = null,
    int UnkeyedEvents = 0,
    int UnkeyedPlayLaunches = 0,
    bool IncludesRehearsal = false);
