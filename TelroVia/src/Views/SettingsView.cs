/*
 * Shows the settings content owned by a HomeView and asks that HomeView to render again each time
 * it is shown.
 */
using System.Windows.Controls;
using TelroVia.Ui;

namespace TelroVia.Views;

public sealed class SettingsView : UserControl, IView
{
    private readonly HomeView _home;

    public SettingsView(HomeView home)
    {
        _home = home;
        // The element belongs to the HomeView; this view only hosts it.
        Content = home.Settings;

        // Explicit rather than inherited: it should not matter
        // what direction its parent happens to carry.
        FlowDirection = L.Flow;
    }

    public string Title => L.T("تنظیمات");

    public void OnShown() => _home.Render();
}
