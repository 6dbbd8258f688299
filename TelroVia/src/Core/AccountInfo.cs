/*
 * Describes a signed-in account as an immutable record: constructor fields hold names, identifier,
 * traffic, device and links, and init-only extras stay null, false or SubscriptionInfo.None unless
 * set.
 */
namespace TelroVia.Core;

public sealed record AccountInfo(
    string FirstName,
    string LastName,
    string Identifier,
    TrafficInfo Traffic,
    string DeviceName,
    string DashboardUrl,
    string RegisterUrl,
    string ForgotUrl)
{
    /// <summary>
    /// Trim drops the joining space when either name is empty; if both are empty the result is an
    /// empty string.
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();

    public bool EmailSupported { get; init; }
    public string? Email { get; init; }

    public SubscriptionInfo Subscription { get; init; } = SubscriptionInfo.None;

    public NoticeInfo? Notice { get; init; }

    public ReferralInfo? Referral { get; init; }

    public TrafficInfo? Download { get; init; }

    public long? AvatarVersion { get; init; }

    public bool HealthTester { get; init; }

    public string? HealthPending { get; init; }

    public NameWarning? NameWarning { get; init; }

    public PackageAlert? PackageAlert { get; init; }
}
