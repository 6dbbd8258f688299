namespace TelroVia.Core;

/// <summary>Where an auto-find is: still searching, or done with a result.</summary>
public enum AutoFindStage { Searching, Ready }

/// <summary>Progress of an in-flight auto-find, for the UI (started.md §6).</summary>
public sealed record AutoFindInfo(AutoFindStage Stage, string Phase, int Done, int Total, double ElapsedSeconds,
                                  AutoFindResult? Result);

/// <summary>The outcome of auto mode: a server plus, on a ping-only server fallback, a pending mode.</summary>
/// <param name="ChoiceId">Tunnel id (or legacy id) of the winning candidate, for the verdicts.</param>
/// <param name="Reused">The previous connection already worked and still does — nothing was probed
/// (auto-find.md F4).</param>
public sealed record AutoFindResult(string ChoiceId, string Name, string CountryCode, string Reason,
                                   string Note, bool PingOnly = false, bool Reused = false);
