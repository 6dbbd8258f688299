/*
 * Immutable records for an on-screen notice and a selectable server, whose optional access data
 * drives a lock check separate from Locked.
 */
namespace TelroVia.Core;

public sealed record Toast(string Text, string Kind);

public sealed record ServerChoice(string Id, string Name, string Location, string Host, bool Online, double? PingMs, bool Imported, string CountryCode = "", bool Gate = false) {
    public bool Download { get; init; }
    public bool Locked { get; init; }
    public bool Auto { get; init; }
    public bool Manual { get; init; }
    public LocationAccess? Access { get; init; }
    /// <summary>
    /// False when Access is null; true only when Access.Locked is true.
    /// </summary>
    public bool TierLocked => Access is { Locked: true };
}
