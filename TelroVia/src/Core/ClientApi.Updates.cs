/*
 * Reads app data that needs no session: the newest build for this platform, plans, and
 * announcements filtered by platform and the running version, plus a helper that compares version
 * strings.
 */
namespace TelroVia.Core;

public partial class ClientApi
{
    public async Task<LatestInfo?> Latest(CancellationToken ct = default)
    {
        try
        {
            // The reply is keyed by platform. An entry without a version or a url gives null, and
            // so does an ApiException.
            var p = (await Send(HttpMethod.Get, "/api/v1/app/latest", ct: ct).ConfigureAwait(false))?[Platform];
            var version = JsonFile.Str(p, "version");
            var url = JsonFile.Str(p, "url");
            return version is null || url is null ? null : new LatestInfo(version, url);
        }
        catch (ApiException)
        {
            return null;
        }
    }

    public async Task<PlansInfo?> Plans(CancellationToken ct = default) =>
        PlansInfo.Parse(await Send(HttpMethod.Get, "/api/v1/plans", ct: ct).ConfigureAwait(false));

    public async Task<List<AnnouncementInfo>> Announcements(CancellationToken ct = default) =>
        AnnouncementInfo.ParseList(await Send(HttpMethod.Get,
            "/api/v1/announcements?platform=windows&version=" + Uri.EscapeDataString(Paths.Version), ct: ct)
            .ConfigureAwait(false));

    /// <summary>
    /// Both strings must parse as System.Version. For example, "1.10" is newer than "1.9", but "v2"
    /// or null on either side gives false.
    /// </summary>
    public static bool Newer(string? candidate, string? current) =>
        Version.TryParse(candidate, out var a) && Version.TryParse(current, out var b) && a > b;
}
