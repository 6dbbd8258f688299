/*
 * The app's start: one instance per machine (the notifier looks for the Global\TelroViaApp mutex),
 * the folders, the service and the language, then the main window. RestartElevated starts the
 * app again as administrator and closes this one.
 */
using System.Diagnostics;
using System.Windows;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia;

public partial class App : Application
{
    private Mutex? _single;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _single = new Mutex(true, @"Global\TelroViaApp", out var first);
        if (!first && !e.Args.Contains("--elevated")) { Shutdown(); return; }
        Paths.Init("TelroVia", Paths.DebugOverride());
        var svc = new AppService();
        L.Load(svc.Prefs.Language);
        Theme(svc.Prefs.LightTheme);
        MainWindow = new MainWindow(svc);
        MainWindow.Show();
    }

    /// <summary>The colours the styles and views look up, dark or light; the choice takes effect at start.</summary>
    private void Theme(bool light)
    {
        string[][] colours =
        [
            ["Bg", "#0F141C", "#F4F6FA"], ["Surface", "#161D28", "#FFFFFF"], ["Surface2", "#1E2734", "#EEF1F6"],
            ["Surface3", "#263142", "#E2E7EF"], ["DialogBg", "#B3000000", "#66000000"], ["Text", "#E8EDF5", "#161D28"],
            ["Muted", "#94A1B5", "#5B6678"], ["Faint", "#6B778A", "#8A94A5"], ["Line", "#263142", "#DDE3EC"],
            ["LineStrong", "#3A475B", "#C3CCD9"], ["Accent", "#3D8BFD", "#2F6FE0"], ["AccentSoft", "#1F3D8BFD", "#1F2F6FE0"],
            ["On", "#3CCB7F", "#1E9E5A"], ["OnSoft", "#1F3CCB7F", "#1F1E9E5A"], ["Off", "#F0506E", "#D93654"],
            ["OffSoft", "#1FF0506E", "#1FD93654"], ["Warn", "#F5B544", "#B97A0B"], ["WarnSoft", "#1FF5B544", "#1FB97A0B"],
            ["ErrText", "#FF7A90", "#C62845"], ["Idle", "#3A475B", "#C3CCD9"],
        ];
        foreach (var c in colours)
        {
            var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c[light ? 2 : 1]));
            b.Freeze();
            Resources[c[0]] = b;
        }
        // The usage bar's fill while it is not a warning.
        var brand = new System.Windows.Media.LinearGradientBrush(((System.Windows.Media.SolidColorBrush)Resources["Accent"]).Color,
            ((System.Windows.Media.SolidColorBrush)Resources["On"]).Color, 0);
        brand.Freeze();
        Resources["BrandGradient"] = brand;
    }

    /// <summary>Starts this program as administrator; when that is allowed, this one closes.</summary>
    public void RestartElevated()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--elevated") { UseShellExecute = true, Verb = "runas" });
        }
        catch (System.ComponentModel.Win32Exception) { return; }
        _single?.Dispose();
        _single = null;
        Shutdown();
    }
}
