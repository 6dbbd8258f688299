/*
 * Finds the computer's real internet connections, chooses which one carries the second copy of
 * game traffic, and builds the status the main screen shows. Candidates builds the list from
 * default routes and the adapters that are up. Pick ranks every connection except the main one,
 * and Describe turns the tunnel state, that list and the active or refused card into a Status.
 * KeepPhoneSecond lowers a phone's metric through PowerShell once per interface index and records
 * each index in the shared Handled set. Reach pings the server to judge the second line, and
 * ParseStats reads the tunnel's counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>
/// <para>Use the internet we already pay for. A gamer usually has more than one line: at home the
/// Wi-Fi or the cable, and at the same time a mobile connection from the operator. This finds
/// those connections, picks the second one and describes the state for the main screen.</para>
/// </summary>
public static partial class MultiLink
{
    public const int MaxDup = 500;
    public const int RotateSeconds = 15;
    /// <summary>The kind given to the second route when no second connection of its own is used.</summary>
    public const string RouteKind = "route";
    /// <summary>The metric a phone's interface is put on while another line is already up.</summary>
    public const int PhoneMetric = 500;
    private static bool _wcmDone;

    /// <summary>The group policy that decides whether Windows may be on more than one internet at
    /// the same time.</summary>
    public const string WcmKey = @"SOFTWARE\Policies\Microsoft\Windows\WcmSvc\GroupPolicy";
    public static readonly string[] WcmValues = { "fMinimizeConnections", "fSoftDisconnectConnections" };

    /// <summary>How much slower (median round trip, ms) the second internet may be than the main
    /// one before it is not used for the game.</summary>
    public const double MaxSlowerMs = 120;

    /// <summary>
    /// Imports the Windows RefreshPolicy function from userenv.dll; passing true asks Windows to
    /// apply computer policy again rather than user policy.
    /// </summary>
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool RefreshPolicy(bool bMachine);

    /// <summary>Once per run: sets the WcmValues policies to 0 so Windows keeps more than one
    /// internet connected, then has Windows apply computer policy again.</summary>
    private static void AllowTwoInternets()
    {
        if (_wcmDone || !OperatingSystem.IsWindows()) return;
        _wcmDone = true;
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(WcmKey);
            foreach (var v in WcmValues) k.SetValue(v, 0, Microsoft.Win32.RegistryValueKind.DWord);
            RefreshPolicy(true);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
    }

    /// <summary>
    /// An optional sink for messages; every call site invokes it with ?., so nothing happens while
    /// it is unset.
    /// </summary>
    public static Action<string>? Log { get; set; }

    /// <summary>Adapters that are virtual, tunnels or loopback and never count as an internet.</summary>
    internal static readonly Regex Virtual = new(
        @"Hyper-V|vEthernet|VMware|VirtualBox|TAP-|Wintun|WireGuard|AmneziaWG|TelroVia|eBooster|sing-box"
        + @"|FlClash|Clash|Meta|Loopback|Bluetooth|Teredo|ISATAP|Npcap|Tunnel|ZeroTier|Tailscale|OpenVPN|Kernel Debug",
        RegexOptions.IgnoreCase);

    /// <summary>Phone connections whose metric was already looked at.</summary>
    private static readonly HashSet<int> Handled = new();

    /// <summary>Game servers that are reached over another address of their own from the second internet.</summary>
    public static readonly Dictionary<string, (string, int)> Relays = new()
    {
        ["185.226.93.86"] = (ClientApi.Probe("185.226.92.162"), 27030),
    };

    /// <summary>
    /// True while a marker file named no-two-routes exists under LocalApplicationData\TelroVia; the
    /// disk is checked on every read, so creating or deleting the file takes effect without a
    /// restart.
    /// </summary>
    public static bool OneNetOff => File.Exists(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelroVia",
        "no-two-routes"));

    /// <summary>
    /// Same check for the no-multi-link marker file; it feeds On.
    /// </summary>
    public static bool TestOff => File.Exists(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelroVia",
        "no-multi-link"));

    /// <summary>
    /// Both conditions must hold: Enabled is set and the no-multi-link file is absent.
    /// </summary>
    public static bool On => Enabled && !TestOff;

    /// <summary>
    /// Volatile so that a change made on one thread is seen by reads on other threads.
    /// </summary>
    public static volatile bool Enabled = true;
    /// <summary>Which second internet was actually taken on the last tunnel start.
    /// "" until a tunnel has started at least once this session.</summary>
    public static volatile string Chosen = "";

    /// <summary>The connection kind of an adapter: a phone over USB, Wi-Fi, a network cable or other.</summary>
    public static string KindOf(string description, NetworkInterfaceType type) =>
        Regex.IsMatch(description, "Remote NDIS|RNDIS|Apple Mobile Device", RegexOptions.IgnoreCase) ? "usb"
        : type == NetworkInterfaceType.Wireless80211 ? "wifi"
        : type is NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.GigabitEthernet ? "ethernet"
        : "other";

    /// <summary>The second internet's connection kind, fixed up for display.</summary>
    public static string FaName(string kind) => kind switch
    {
        "usb" => L.T("گوشی با کابل USB"),
        "wifi" => L.T("وای\u200Cفای"),
        "ethernet" => L.T("کابل شبکه"),
        RouteKind => L.T("مسیر دوم"),
        _ => L.T("اینترنت دوم"),
    };

    /// <summary>
    /// Enumerates the connections again on every call; unlike Cards, it does not catch exceptions
    /// thrown by Candidates.
    /// </summary>
    public static Card? FindSecond(int? mainIfIndex) => Pick(mainIfIndex, Candidates());

    /// <summary>When a phone is connected next to another line, its metric is lowered so the main
    /// internet of the computer stays the Wi-Fi or the cable.</summary>
    public static void KeepPhoneSecond()
    {
        // Phone metrics are left alone while the feature is switched off.
        if (!On) return;
        List<Card> cards;
        // If the connections cannot be listed, the metrics are not touched.
        try { cards = Candidates(); }
        catch (Exception) { return; }

        // Two internets are allowed when at least two connections exist or any one of them is a
        // phone.
        if (cards.Count >= 2 || cards.Any(c => c.Kind == "usb")) AllowTwoInternets();
        // A phone is only pushed down when a non-phone line is up; with only a phone connected, it
        // stays the main route.
        if (!cards.Any(c => c.Kind != "usb")) return;

        // The phone whose Name equals Chosen, the one taken as the second internet, is skipped.
        foreach (var phone in cards.Where(c => c.Kind == "usb" && c.Name != Chosen))
        {
            // Handled is shared static state, so it is locked. Add returns false for an index
            // already seen, so each phone interface is tried once per process, even if its script
            // failed.
            lock (Handled)
            {
                if (!Handled.Add(phone.IfIndex)) continue;
            }
            var i = phone.IfIndex;
            // Reads the IPv4 metric and raises both families to PhoneMetric only when the metric
            // is lower; IPv6 errors are ignored. Example: metric 25 becomes 500 and prints
            // 'lowered'; metric 600 prints 'kept'.
            var script =
                $"$x=Get-NetIPInterface -InterfaceIndex {i} -AddressFamily IPv4 -ErrorAction Stop; if($x.InterfaceMetric -lt {PhoneMetric}){{"
                + $"Set-NetIPInterface -InterfaceIndex {i} -AddressFamily IPv4 -InterfaceMetric {PhoneMetric};"
                + $"Set-NetIPInterface -InterfaceIndex {i} -AddressFamily IPv6 -InterfaceMetric {PhoneMetric} -ErrorAction SilentlyContinue; 'lowered'}}else{{'kept'}}";
            // A message is logged only when the script reports that it changed the metric.
            if (WinNet.PowerShell(script, 20).Out.Contains("lowered"))
                Log?.Invoke("اینترنت گوشی («" + phone.Name + "») کنار اینترنت خانه وصل شد: اولویتش پایین آمد تا اینترنت اصلی کامپیوتر همان وای\u200Cفای یا کابل بماند و حجم گوشی فقط برای نسخه\u200Cی دوم بسته\u200Cهای بازی خرج شود");
        }
    }

    /// <summary>
    /// A null card or one of kind "other" gets the generic main or second label; every other kind
    /// gets its own display name.
    /// </summary>
    public static string NameOf(Card? c, bool main) => c is { Kind: not "other" }
        ? FaName(c.Kind) : (main ? L.T("اینترنت اصلی") : L.T("اینترنت دوم"));

    /// <summary>What the internet strip on the main screen shows and where it sits.</summary>
    public static Status Describe(bool tunnelUp, bool switchOn, IReadOnlyList<Card> cards,
        int? mainIfIndex, Card? active, Card? refused, bool relay)
    {
        // The Off status still carries the cards and the main index, so the screen can list the
        // connections.
        if (!tunnelUp || !switchOn) return Status.Nothing with { Cards = cards, MainIfIndex = mainIfIndex };
        // If no card matches mainIfIndex, the generic main label is used.
        var main = NameOf(cards.FirstOrDefault(c => c.IfIndex == mainIfIndex), true);

        // The route path carries nothing of its own to count.
        if (active?.Kind == RouteKind)
            return new Status(State.None, L.T("فقط یک اینترنت وصل است · بازی از دو مسیر می\u200Cرود"), main,
                null, false, cards, mainIfIndex);

        // A real second connection is carrying traffic: both names are shown, and the relay suffix
        // is added when a relay is in use.
        if (active != null)
        {
            var second = NameOf(active, false);
            return new Status(State.On,
                L.F("دو اینترنت هم\u200Cزمان روشن است · {0} + {1}", main, second)
                    + (relay ? L.T(" · از مسیر کمکی") : ""),
                main, second, relay, cards, mainIfIndex, active.IfIndex);
        }

        // When mainIfIndex is null, no card matches it, so every card counts as another
        // connection.
        var others = cards.Where(c => c.IfIndex != mainIfIndex).ToList();
        if (others.Count == 0)
            return new Status(State.None, L.T("فقط یک اینترنت وصل است · با اینترنت دوم لگ کمتر می\u200Cشود"), main,
                null, false, cards, mainIfIndex);

        // A refused card counts only while it is still among the other connections; a refusal for
        // a line that has gone away is ignored.
        if (refused != null && others.Any(c => c.IfIndex == refused.IfIndex))
        {
            var name = NameOf(refused, false);
            return new Status(State.Unreachable,
                L.F("اینترنت دوم ({0}) به سرور نمی\u200Cرسد؛ استفاده نمی\u200Cشود", name),
                main, name, false, cards, mainIfIndex, refused.IfIndex);
        }

        // Shows the card Pick would choose. Pick applies the same filter as others, which is
        // non-empty at this point, so pick is not null here.
        var pick = Pick(mainIfIndex, cards);
        return new Status(State.Ready, L.T("دو اینترنت آماده است · با باز شدن بازی روشن می\u200Cشود"), main,
            NameOf(pick, false), false, cards, mainIfIndex, pick?.IfIndex);
    }

    /// <summary>Every connection that actually has internet and is not pretending to.</summary>
    public static List<Card> Cards()
    {
        // Any failure gives an empty list, so the screen shows no connections instead of an error.
        try { return Candidates(); }
        catch (Exception) { return new(); }
    }

    /// <summary>Which connection a game would use given <paramref name="mainIfIndex"/> as the main:
    /// a phone cable beats Wi-Fi beats a network cable.
    /// Never returns the main connection itself; null when there is nothing else up.</summary>
    public static Card? Pick(int? mainIfIndex, IEnumerable<Card> cards) => cards
        .Where(c => c.IfIndex != mainIfIndex)
        .OrderBy(c => c.Kind switch { "usb" => 0, "wifi" => 1, "ethernet" => 2, _ => 3 })
        .FirstOrDefault();

    /// <summary>Adapters that are up, not virtual, own a default route and hold an IPv4 address.</summary>
    private static List<Card> Candidates()
    {
        var gateways = new HashSet<int>();
        try
        {
            foreach (var r in WinNet.Routes())
                if (r.Dest == "0.0.0.0" && r.Mask == "0.0.0.0" && r.NextHop != "0.0.0.0")
                    gateways.Add(r.IfIndex);
        }
        catch (Exception) { return new(); }

        var cards = new List<Card>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // A failure on one adapter skips only that adapter, and the loop goes on.
            try
            {
                // Adapters are dropped when they are not up or when their description or name
                // matches a virtual, tunnel or loopback pattern.
                if (nic.OperationalStatus != OperationalStatus.Up
                    || Virtual.IsMatch(nic.Description) || Virtual.IsMatch(nic.Name)) continue;
                var v4 = nic.GetIPProperties().GetIPv4Properties();
                // The IPv4 interface index is the key matched against the route table.
                if (v4 == null || !gateways.Contains(v4.Index)) continue;
                // Takes the first IPv4 address, skipping 169.254.x.x link-local addresses, which
                // an adapter assigns itself when it has no real lease.
                var src = nic.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                        && !a.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                    .Select(a => a.Address.ToString())
                    .FirstOrDefault();
                if (src == null) continue;
                cards.Add(new Card(v4.Index, src, nic.Name, KindOf(nic.Description, nic.NetworkInterfaceType)));
            }
            catch (Exception e) when (e is NetworkInformationException or InvalidOperationException
                or PlatformNotSupportedException) { }
        }
        return cards;
    }

    /// <summary>Pings the game server five times from the second internet (and from the main one
    /// when <paramref name="mainSrc"/> is given). Returns why the second internet is not usable,
    /// or null when it is.</summary>
    public static string? Reach(string server, string secondSrc, string? mainSrc,
        Func<string, string, double?>? ping = null, string? secondTarget = null)
    {
        // A caller may pass its own ping function; a null result counts as a lost reply.
        ping ??= (dst, src) => WinNet.IcmpPing(dst, src, 1.5);
        // Takes the upper median: for [10, 20, 30, 40], index 4/2 = 2 gives 30.
        static double Med(List<double> v) => v.OrderBy(x => x).ElementAt(v.Count / 2);

        var second = new List<double>();
        var main = new List<double>();
        // Each round pings the second line once and, when mainSrc is given, the main line once.
        for (var i = 0; i < 5; i++)
        {
            // The second line pings secondTarget when one is given, for example a relay address,
            // while the main line always pings the server itself.
            if (ping(secondTarget ?? server, secondSrc) is { } s) second.Add(s);
            if (mainSrc != null && ping(server, mainSrc) is { } m) main.Add(m);
        }

        // Zero replies rule the line out first, then fewer than 3 of 5.
        if (second.Count == 0)
            return "به این سرور نمی\u200Cرسد (هیچ جوابی نیامد؛ احتمالاً اپراتورش این سرور را بسته است)";
        if (second.Count < 3)
            return $"به این سرور خوب نمی\u200Cرسد ({second.Count} جواب از ۵)";
        // Speed is compared only when the main line answered. Example: a second median of 200
        // against a main median of 60 fails, because 200 > 60 + 120.
        if (main.Count > 0 && Med(second) > Med(main) + MaxSlowerMs)
            return $"برای بازی خیلی کند است ({Med(second):0} میلی\u200Cثانیه، اینترنت اصلی {Med(main):0})";
        return null;
    }

    /// <summary>
    /// Servers not listed in Relays give null.
    /// </summary>
    public static (string, int)? RelayFor(string server) =>
        Relays.TryGetValue(server, out var relay) ? relay : null;

    /// <summary>One connection that has a default route and an IPv4 address.</summary>
    public sealed record Card(int IfIndex, string Src, string Name, string Kind);

    /// <summary>What the internet strip on the main screen shows, as one value —
    /// <paramref name="Main"/> and <paramref name="Second"/> are display names, empty when there
    /// is no such internet yet.</summary>
    public sealed record Status(State State, string Text, string? Main, string? Second,
        bool Relay, IReadOnlyList<Card> Cards, int? MainIfIndex, int? SecondIfIndex = null, long UsedBytes = 0)
    {
        /// <summary>
        /// The Off status with empty text and no cards, returned whenever the tunnel or the switch
        /// is off.
        /// </summary>
        public static readonly Status Nothing = new(State.Off, "", null, null, false, Array.Empty<Card>(), null);
    }

    /// <summary>The tunnel's byte counters for the second connection.</summary>
    public sealed record Stats(long SentPackets, long SentBytes, long RecvPackets, long RecvBytes,
        long SendErrors);

    /// <summary>
    /// Describe returns Off when the tunnel or the switch is off, On when a second line is active,
    /// None when there is only one line or the route path is used, Unreachable when the other line
    /// was refused, and Ready otherwise.
    /// </summary>
    public enum State { Off, Ready, On, None, Unreachable }

    /// <summary>Reads the counter lines written by the tunnel client. Null unless the text
    /// reports errno=0; a counter that is missing reads 0.</summary>
    public static Stats? ParseStats(string text)
    {
        // Scans the lines for a "key=" prefix and returns the first value that parses; a missing
        // or unparsable key gives 0.
        long V(string k)
        {
            foreach (var line in text.Split('\n'))
                if (line.StartsWith(k + "=", StringComparison.Ordinal) && long.TryParse(line[(k.Length + 1)..], out var n))
                    return n;
            return 0;
        }
        // The whole text is checked for the substring errno=0 before any counter is read.
        if (!text.Contains("errno=0")) return null;
        var s = new Stats(V("sent_packets"), V("sent_bytes"), V("recv_packets"), V("recv_bytes"),
            V("send_errors"));
        return s;
    }
}
