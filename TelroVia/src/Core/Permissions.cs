/*
 * Reports whether Windows location consent blocks reading the Wi‑Fi network name for a given
 * uplink interface. WifiLocation first resolves the interface index to a Wi‑Fi adapter. It then
 * checks three location consent registry keys and finally asks Wlan about that adapter.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace TelroVia.Core;

/// <summary>مجوز Location ویندوز که برای خواندن نام شبکهٔ Wi‑Fi لازم است.</summary>
public static class Permissions
{
    const string LocationKey = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location";

    /// <summary>۲۶۱۰۰ = Win11 24H2: در این نسخه و بالاتر، بدون مجوز Location نامِ شبکهٔ Wi‑Fi خوانده نمی‌شود.</summary>
    public static bool WifiNeedsLocation => Environment.OSVersion.Version.Build >= 26100;

    /// <summary>true = مجوز نامِ Wi‑Fi دارد، false = ندارد،
    /// null = نیاز ندارد (نسخهٔ قدیمی) یا اداپتر Wi‑Fi برای این اینترفیس پیدا نشد.</summary>
    public static bool? WifiLocation(int? uplinkIfIndex)
    {
        // Null when the build doesn't need location consent, no index is given, or the index isn't
        // a Wi‑Fi adapter's IPv4 interface.
        if (!WifiNeedsLocation || uplinkIfIndex is not int ifIndex || WifiAdapterId(ifIndex) is not { } adapter) return null;
        // A Deny at machine level, at user level, or under the user's NonPackaged key is enough to
        // report no permission.
        bool denied = Denied(Registry.LocalMachine, LocationKey)
            || Denied(Registry.CurrentUser, LocationKey)
            || Denied(Registry.CurrentUser, LocationKey + @"\NonPackaged");
        if (denied) return false;
        var wl = Wlan.LocationDenied(adapter);
        // Only an explicit true from Wlan counts as denied; false and null both yield true.
        return wl != true ? true : false;
    }

    static bool Denied(RegistryKey root, string path)
    {
        // A missing key or value, or a read that throws one of the listed errors, counts as not
        // denied.
        try { using var k = root.OpenSubKey(path); return string.Equals(k?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException) { return false; }
    }

    /// <summary>شناسهٔ اداپتر Wi‑Fi ای که شمارهٔ اینترفیس IPv4 آن همین است.</summary>
    internal static string? WifiAdapterId(int ifIndex)
    {
        try
        {
            // Returns the first matching adapter's Id, or null when none matches.
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 &&
                n.Supports(NetworkInterfaceComponent.IPv4) &&
                n.GetIPProperties().GetIPv4Properties() is { } p && p.Index == ifIndex)?.Id;
        }
        catch (Exception ex) when (ex is NetworkInformationException or NotSupportedException or InvalidOperationException) { return null; }
    }
}
