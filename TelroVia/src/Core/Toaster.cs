/*
 * Shows a Windows toast. Register gives the app's AppUserModelID a display name and icon under
 * HKCU so Windows accepts toasts from it; Show hands the toast XML to the WinRT toast manager
 * through PowerShell, since this build has no WinRT projection.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace TelroVia.Core;

public static class Toaster
{
    public const string AppId = "TelroVia.eBooster";

    public static void Register(string dir)
    {
        using var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + AppId);
        k.SetValue("DisplayName", "eBooster");
        var icon = Path.Combine(dir, "eBooster.exe");
        if (File.Exists(icon)) k.SetValue("IconUri", icon);
    }

    public static void Show(string xml)
    {
        var script = "[Windows.UI.Notifications.ToastNotificationManager,Windows.UI.Notifications,ContentType=WindowsRuntime]|Out-Null;"
            + "[Windows.Data.Xml.Dom.XmlDocument,Windows.Data.Xml.Dom.XmlDocument,ContentType=WindowsRuntime]|Out-Null;"
            + "$x=New-Object Windows.Data.Xml.Dom.XmlDocument;$x.LoadXml('" + xml.Replace("'", "''") + "');"
            + "[Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier('" + AppId + "').Show([Windows.UI.Notifications.ToastNotification]::new($x))";
        var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand "
            + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) { CreateNoWindow = true, UseShellExecute = false };
        using var p = Process.Start(psi);
        p?.WaitForExit(15000);
    }
}
