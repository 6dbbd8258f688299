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
        MainWindow = new MainWindow(svc);
        MainWindow.Show();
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
