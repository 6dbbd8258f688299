/*
 * Holds one immutable traffic snapshot: counters, expiry and status come from the constructor,
 * optional flags come from init, and derived properties combine them.
 */
namespace TelroVia.Core;

/// <summary>
/// Traffic snapshot carried inside <see cref="AccountInfo"/>.
/// </summary>
public sealed record TrafficInfo(
    long TotalBytes,
    long UsedBytes,
    long RemainingBytes,
    string? ExpiresAt,
    string Status,
    bool Unlimited = false)
{
    /// <summary>
    /// Zero counters with status "none", so Active is false.
    /// </summary>
    public static readonly TrafficInfo None = new(0, 0, 0, null, "none");

    public bool Active => Status == "active";

    public bool Trial { get; init; }

    /// <summary>
    /// Separate from the positional Unlimited; NoTrafficLimit accepts either flag.
    /// </summary>
    public bool UnlimitedTraffic { get; init; }

    public bool Shared { get; init; }

    public string? PeriodStartsAt { get; init; }

    /// <summary>
    /// True for unlimited plans and for plans whose total traffic is at or
    /// above the 1 PiB sentinel.
    /// </summary>
    public bool NoTrafficLimit => Unlimited || UnlimitedTraffic || TotalBytes >= 1125899906842624L;
}
