using System;

namespace GameNavigator.Contracts;
/// <summary>An error reported by a live client, for admin diagnostics.</summary>
public sealed record AdminClientErrorRow(DateTimeOffset At, string Product, string Step, string Code, string Version, string AccountKind, string Network, long BytesReceived);
