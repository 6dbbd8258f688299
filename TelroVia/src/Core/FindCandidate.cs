namespace TelroVia.Core;

/// <summary>One auto-find candidate: told to the probe (id/name) and returned with its RTT —
/// the app reruns the test pool after the sweep.</summary>
public sealed record FindCandidate(string Id, string Name, string CountryCode, double? PingMs);
