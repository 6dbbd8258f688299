/*
 * Decides which network adapters belong to another VPN and, for dial-up sessions among them,
 * disconnects them through the system rasdial tool. Find gathers each adapter's name, description,
 * type and status, plus whether its IPv4 index carries a default-style route. It hands those Card
 * records to Classify, which filters them into Other records. Callers show the Persian warning
 * texts, pick the confirm label with Ok and, if the user agrees, pass the same list to
 * DisconnectWindows, which acts only on entries marked Windows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>Finds other VPN clients that sit on the default route or as dial-up sessions next to TelroVia.</summary>
public static class VpnDetect {
    /// <summary>Our own tunnel adapters, never reported.</summary>
    static bool Ours(string name) => name.Equals(Engine.AwgIf, System.StringComparison.OrdinalIgnoreCase) || name.Equals(Engine.TunIf, System.StringComparison.OrdinalIgnoreCase) || name.Equals(Engine.LegacyTunIf, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Plain Ethernet or Wi-Fi adapter types.</summary>
    static bool Plain(NetworkInterfaceType t) => t is NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet;

    /// <summary>Pure logic on the adapter list: up, non-loopback, not ours and not ignored. PPP sessions are always reported; other adapters only when they carry a default route and look like a tunnel, a VPN, or are not plain Ethernet/Wi-Fi.</summary>
    public static List<Other> Classify(IEnumerable<Card> cards) {
        List<Other> others = [];
        foreach (var c in cards) {
            if (!c.Up || Ours(c.Name) || c.Type == NetworkInterfaceType.Loopback) continue;
            // Both patterns are matched against name and description joined by a space, so a
            // keyword in either field counts; Ignored is tested first, so an adapter matching both
            // lists is never reported.
            string id = c.Name + " " + c.Description;
            if (Ignored.IsMatch(id)) continue;
            // Dial-up sessions are reported by connection name with Windows set, because rasdial
            // later needs that name; unlike other adapters they need no default route.
            if (c.Type == NetworkInterfaceType.Ppp) { others.Add(new Other(c.Name, true)); continue; }
            // For other adapters both conditions must hold: a Wi-Fi card with a default route but
            // no VPN keyword fails looksLikeVpn, and a tunnel adapter without a default route fails
            // Default.
            bool looksLikeVpn = c.Type == NetworkInterfaceType.Tunnel || Vpnish.IsMatch(id) || !Plain(c.Type);
            if (!c.Default || !looksLikeVpn) continue;
            // The description is shown when present; a blank or whitespace-only description falls
            // back to the adapter name.
            others.Add(new Other(string.IsNullOrWhiteSpace(c.Description) ? c.Name : c.Description, false));
        }
        return others;
    }

    /// <summary>Live read of the box: interfaces via .NET, default routes (0.0.0.0/0 and 0.0.0.0/1) from the Windows route table.</summary>
    public static List<Other> Find() {
        // Any of the caught network errors yields an empty list, so a failed read looks the same
        // as finding no other VPN.
        try {
            HashSet<int> wide = [.. WinNet.Routes().Where(r => r is { Dest: "0.0.0.0", Mask: "0.0.0.0" or "128.0.0.0" }).Select(r => r.IfIndex)];
            List<Card> all = [];
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                all.Add(new(n.Name, n.Description, n.NetworkInterfaceType, n.OperationalStatus == OperationalStatus.Up, n.Supports(NetworkInterfaceComponent.IPv4) && n.GetIPProperties().GetIPv4Properties()?.Index is int i && wide.Contains(i)));
            return Classify(all);
        } catch (System.Exception e) when (e is NetworkInformationException or System.NotSupportedException or System.InvalidOperationException) { return []; }
    }

    /// <summary>Disconnects each Windows dial-up session found with <c>rasdial</c>; false if any of them failed.</summary>
    public static bool DisconnectWindows(IEnumerable<Other> found) {
        // Starts true, so input with no Windows sessions reports success; a failure clears it, but
        // the loop still tries the remaining sessions.
        bool ok = true;
        foreach (var o in found.Where(o => o.Windows)) {
            try {
                // The executable comes from the system directory, and the session name is a
                // separate argument, so names with spaces need no quoting.
                using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(System.Environment.SystemDirectory, "rasdial.exe")) { ArgumentList = { o.Name, "/DISCONNECT" }, CreateNoWindow = true, UseShellExecute = false });
                // A null process, a run longer than 15 seconds or a nonzero exit code each count
                // as failure.
                if (p == null || !p.WaitForExit(15000) || p.ExitCode != 0) ok = false;
            } catch (System.Exception e) when (e is System.ComponentModel.Win32Exception or System.InvalidOperationException) { ok = false; }
        }
        return ok;
    }

    /// <summary>
    /// Matched case-insensitively against name plus description; a hit makes a default-route
    /// adapter reportable in Classify.
    /// </summary>
    static readonly Regex Vpnish = new(@"WireGuard|OpenVPN|TAP-|Wintun|Tunnel|\bTUN\b|AnyConnect|NordLynx|NordVPN|Proton|Surfshark|ExpressVPN|Mullvad|Forti|GlobalProtect|Palo Alto|SoftEther|WARP|Cloudflare|Tailscale|ZeroTier|Hiddify|v2ray|Xray|Clash|sing-?box|sing-?tun|Nekoray|Psiphon|Outline|VPN|Amnezia|Windscribe|Hotspot Shield|Lantern|Pritunl|Check Point|SonicWALL|Juniper|Pulse Secure", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// An adapter matching this list is dropped in Classify before the PPP and VPN tests.
    /// </summary>
    static readonly Regex Ignored = new("Teredo|ISATAP|6to4|IP-HTTPS|Loopback|Bluetooth|Hyper-V|vEthernet|VMware|VirtualBox|Host-Only|WSL|Docker|Npcap|Kernel Debug", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Texts for the warning dialog, each passed through L.T on every read.
    /// </summary>
    public static string Title => L.T("اتصال به VPN باعث اختلال در عملکرد می\u200Cشود");
    public static string Text => L.T("اتصال به VPN را قطع کنید.");
    public static string GoOn => L.T("با این حال وصل شو");
    public static string DisconnectAndGo => L.T("قطعش کن و وصل شو");
    public static string Cancel => L.T("انصراف");
    /// <summary>Offers the disconnect only when every VPN found is a Windows session.</summary>
    public static string Ok(IReadOnlyList<Other> found) => found.All(o => o.Windows) ? DisconnectAndGo : GoOn;

    /// <summary>One VPN found; <c>Windows</c> marks a dial-up session.</summary>
    public sealed record Other(string Name, bool Windows);

    /// <summary>
    /// Default says whether the adapter's IPv4 index has a default-style route from Find; Up
    /// mirrors the operational status.
    /// </summary>
    public sealed record Card(string Name, string Description, NetworkInterfaceType Type, bool Up, bool Default);
}
