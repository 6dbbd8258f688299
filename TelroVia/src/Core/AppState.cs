/*
 * Holds one snapshot as a positional record plus init-only properties. The positional members must
 * be given when the record is constructed. Every init-only property either has an initializer or
 * falls to its type's default, so a state built from the positional arguments alone is complete. A
 * new snapshot comes from a constructor call or a with expression. A with expression copies member
 * references, so lists and dictionaries are shared with the earlier snapshot rather than
 * duplicated.
 */

namespace TelroVia.Core;

/// <summary>
/// Everything the control loop knows, as one immutable value. The UI renders this and only this.
/// </summary>
public sealed record AppState(
    Status Status,
    string? Busy,
    LiveInfo? Live,
    List<Toast> Toasts,
    int Matches,
    List<Pad> Pads,
    long LogSeq,
    bool Admin,

    // what the app knows without leaving the box — the last fetch, stale or not
    UsageInfo? Usage,
    AccountInfo? Account,
    bool SignedIn,
    string? Identifier,
    string? ImportedName,
    List<ServerChoice> Servers,
    string? Active,
    LatestInfo? Update,

    // whether the chosen activation is an imported config (not the site's)
    bool Imported)
{
    // ---- announcements + access state -----------------------------------------------------------------------
    /// <summary>Every current announcement bulletin; empty when there are none.</summary>
    public IReadOnlyList<AnnouncementInfo> Announcements { get; init; } = Array.Empty<AnnouncementInfo>();
    /// <summary>A standing block of the current account; non-null while one stands.</summary>
    public AccountBlock? Block { get; init; }
    public bool BlockAtLogin { get; init; }
    /// <summary>Training videos newer than the user has seen.</summary>
    public int NewVideos { get; init; }
    /// <summary>Help questions newer than the watermark.</summary>
    public int NewAnswers { get; init; }

    /// <summary>Windows' wifi-location switch, read as Windows currently has it.</summary>
    public bool? WifiLocation { get; init; }
    /// <summary><c>null</c> if it could not be asked.</summary>
    public bool? OpenNat { get; init; }

    public long SubscriptionAsks { get; init; }
    public PackageAlert? SubscriptionAlert { get; init; }
    public long LocationLockAsks { get; init; }
    public ServerChoice? LocationLock { get; init; }
    public ServerChoice? ActiveChoice { get; init; }
    /// <summary>The session's path preference; <c>"auto"</c> unless set.</summary>
    public string PathPref { get; init; } = "auto";
    /// <summary>DNS-only plan.</summary>
    public bool DnsOnly { get; init; }
    /// <summary>When the DNS-only plan is on. <c>0</c> while it is off.</summary>
    public long DnsOnlySince { get; init; }
    /// <summary>
    /// Kept apart from the positional Busy string, which covers the whole app; this is a plain bool
    /// that starts false.
    /// </summary>
    public bool DnsOnlyBusy { get; init; }
    public string? DnsOnlyNote { get; init; }

    // ---- two network cards at once --------------------------------------------------------------------------
    public MultiLink.Status Multi { get; init; } = MultiLink.Status.Nothing;
    /// <summary>
    /// Unlike the other flags here, this one starts true, so a state that never sets it reports
    /// two-network use as on.
    /// </summary>
    public bool TwoNet { get; init; } = true;

    // ---- internet sharing -----------------------------------------------------------------------------------
    public bool Sharing { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, as the other list properties do, so the UI can
    /// enumerate it without a null check. Changing it means assigning a new list in an initializer
    /// or with expression.
    /// </summary>
    public IReadOnlyList<SharedDevice> SharedDevices { get; init; } = Array.Empty<SharedDevice>();
    /// <summary>
    /// Starts in the Off phase with its other three fields null, so the hotspot view always has a
    /// value to draw.
    /// </summary>
    public HotspotShare.Info ShareHotspot { get; init; } = new HotspotShare.Info(HotspotShare.Phase.Off, null, null, null);
    /// <summary>
    /// The cable share follows the same pattern: the Off phase, nulls, and false for its third
    /// argument.
    /// </summary>
    public CableShare.Info ShareCable { get; init; } = new CableShare.Info(CableShare.Phase.Off, null, false, null);
    public IReadOnlyList<CableShare.Port> SharePorts { get; init; } = Array.Empty<CableShare.Port>();
    public string? ShareDevice { get; init; }
    // "hotspot" or "bonding"
    public string ShareMethod { get; init; } = "hotspot";
    public string DnsOnlyAddresses { get; init; } = "203.0.113.10";
    /// <summary>
    /// Starts as an empty string rather than null, unlike the nullable strings in the positional
    /// list.
    /// </summary>
    public string DnsBoxes { get; init; } = "";
    // the system's network cards for the Networks dialog
    public IReadOnlyList<MultiLink.Card> Nets { get; init; } = Array.Empty<MultiLink.Card>();
    public bool AutoSession { get; init; }
    /// <summary>
    /// Has no initializer, so it holds its type's default until a snapshot sets it.
    /// </summary>
    public AutoDecision AutoPreview { get; init; }
    // automatic platform switching
    public bool SteamOnDownload { get; init; }
    public bool GameOnDownload { get; init; }

    // ---- server location test -------------------------------------------------------------------------------
    // keyed by region key — absent = never measured
    public IReadOnlyDictionary<string, LocationTestView> LocationTests { get; init; } = new Dictionary<string, LocationTestView>();

    // ---- health tips ----------------------------------------------------------------------------------------
    public IReadOnlyList<HealthTips.Tip> Tips { get; init; } = Array.Empty<HealthTips.Tip>();
    // the other adapter's rate while two are up
    public int? OtherMbps { get; init; }

    // ---- the view of the network and the internet separately ------------------------------------------------
    public NetView Net { get; init; } = new NetView(false, null);
    /// <summary>
    /// A fresh state reports the internet as Ok and the network view as NetView(false, null) until
    /// these are set.
    /// </summary>
    public InternetView Internet { get; init; } = InternetView.Ok;
    public AutoFindInfo? AutoFind { get; init; }
}
