/*
 * The ping card's result: the ping, the download and upload speeds, and a line saying whether it
 * went through the tunnel and, for a saved result, when it was taken.
 */
using System.Windows;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Views;

public partial class HomeView
{
    /// <summary>Shows a test result; fresh is a test just run, otherwise the last saved one. No result shows only the hint.</summary>
    void ShowPing(PingResult? r, bool fresh)
    {
        if (r == null)
        {
            PingValue.Visibility = Visibility.Collapsed;
            SpeedRow.Visibility = Visibility.Collapsed;
            PingSub.Text = L.T("پینگ و سرعت اینترنتت را تا سرور بسنج");
            return;
        }
        SetPingValue(r.Ms != null ? Fmt.R(r.Ms.Value) + " ms" : L.T("بدون پاسخ"), r.Ms == null);
        SpeedRow.Visibility = r.Down != null || r.Up != null ? Visibility.Visible : Visibility.Collapsed;
        DownValue.Text = r.Down != null ? Fmt.Mbps(r.Down.Value) : "—";
        UpValue.Text = r.Up != null ? Fmt.Mbps(r.Up.Value) : "—";
        var how = r.SpeedThroughTunnel ? L.T("از تونل") : L.T("بدون تونل");
        PingSub.Text = fresh ? how : how + Fmt.Sep + Fmt.When(r.Ts, true);
    }
}
