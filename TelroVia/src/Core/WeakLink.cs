/*
 * Judges the tethered link from a history of tunnel ping times and maps the verdict keys to
 * Persian text through FaReason. PhoneOf finds the adapter behind an uplink by interface index and
 * asks Recorder which phone it is. Two switches turn features off when a named flag file exists,
 * checked afresh on every read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace TelroVia.Core;

/// <summary>The tethered leg, watched through the tunnel pings.</summary>
public static class WeakLink {
    public const int SpacedMs = 15;
    public const int SpacedSeconds = 20;
    public const int WarmMs = 60;
    public const int WarmSeconds = 10;
    public const double WarmMaxSearch = 180;

    /// <summary>A person's off-switch: a flag file in the local app data folder.</summary>
    static bool Flag(string name) => File.Exists(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "TelroVia", name));
    public static bool SpacedAllowed => !Flag("no-spaced");
    public static bool WarmAllowed => !Flag("no-warm");

    /// <summary>Verdict on the last <paramref name="window"/> pings, <c>null</c> = fine. Any lost ping is "loss"; otherwise a ping more than 50 ms above the median of all pings is "spike". Loss wins when both occur.</summary>
    public static string Trouble(IReadOnlyList<double?> pings, int window = 10) {
        if (pings.Count == 0) return null;
        // Takes at most window pings from the end; Math.Max keeps the skip count at zero when the
        // history is shorter.
        var recent = pings.Skip(System.Math.Max(0, pings.Count - window)).ToList();
        if (recent.Any(p => p is null)) return "loss";
        // The median uses the whole history, nulls removed, with the upper middle value for even
        // counts: 20, 21, 22, 23, 24, 90 gives 23, and 90 exceeds 73, so spike.
        var valid = pings.Where(p => p is not null).Select(p => p!.Value).OrderBy(x => x).ToList();
        // With fewer than five answered pings no median is trusted and no verdict is given.
        if (valid.Count < 5) return null;
        double med = valid[valid.Count / 2];
        return recent.Any(p => p > med + 50) ? "spike" : null;
    }

    /// <summary>The phone behind an uplink, looked up by the adapter with the uplink's interface index.</summary>
    public static string PhoneOf(Uplink u) {
        if (u is null) return null;
        try {
            // An adapter without IPv4 properties never matches; no match passes a null description
            // on.
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Supports(NetworkInterfaceComponent.IPv4) && x.GetIPProperties().GetIPv4Properties()?.Index == u.IfIndex);
            // Because of the short-circuit &&, Metered is queried only for Wi-Fi uplinks.
            return Recorder.TetherOf(nic?.Description, u.Wifi, u.Wifi && Tweaks.Metered());
        } catch (System.Exception e) when (e is NetworkInformationException or System.InvalidOperationException or System.PlatformNotSupportedException) { return null; }
    }

    /// <summary>Persian names for the strike reasons; unknown reasons pass through.</summary>
    public static string FaReason(string why) => why switch {
        "loss" => "تونل بسته گم کرد",
        "spike" => "پینگ تونل ناگهان بالا رفت",
        _ => why,
    };
}
