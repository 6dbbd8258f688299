/*
 * Defines a match event record that converts to and from JSON, and a live-state record whose
 * shared Idle instance has Active false and every other field at its default.
 */
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>One Events[] entry: T = seconds from START, Kind ∈ accepted|peer|tether|otg|kspeed|saver|port|band|network, Detail free text.</summary>
public sealed record MatchEvent(double T, string Kind, string Detail)
{
    public JsonObject ToJson() => new() { ["t"] = T, ["kind"] = Kind, ["detail"] = Detail };
    /// <summary>
    /// Returns null unless the node is an object whose t and kind both read back non-null; detail
    /// is passed on as read.
    /// </summary>
    public static MatchEvent? FromJson(JsonNode? n)
        => n is JsonObject && JsonFile.Num(n, "t") is { } t && JsonFile.Str(n, "kind") is { } k ? new MatchEvent(t, k, JsonFile.Str(n, "detail")) : null;
}

/// <summary>What the hand writes to <see cref="FileLayout.Live"/> while a peer is attached — read back by the analyzer's
/// resume hook and by `status --json`. Idle is never written; its absence (file gone) is the idle signal.</summary>
public sealed record LiveInfo(bool Active, string? File = null, double Start = 0, double Elapsed = 0, string? Target = null,
                              Sample? Last = null, string? LastFile = null)
{
    public static readonly LiveInfo Idle = new(false);
}
