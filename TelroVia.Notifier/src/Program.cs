/*
 * Runs once per launch: with --open it brings the main app's window forward or starts it.
 * Otherwise it reads preferences, fetches inbox items, filters them against saved state and a busy
 * check, shows each new item as a toast and saves the state. Exceptions are logged rather than
 * thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TelroVia.Core;

namespace TelroVia.Notifier;

internal static class Program {
    [DllImport("shell32.dll")] private static extern int SHQueryUserNotificationState(out int state);

    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);

    [STAThread]
    private static void Main(string[] args) {
        // Any exception from either path goes to Trace, so the process exits quietly.
        try {
            if (args.Contains("--open")) Open();
            else Check().GetAwaiter().GetResult();
        }
        catch (Exception e) { Trace(e); }
    }

    private static void Trace(Exception e) {
        try {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelroVia", "logs");
            Directory.CreateDirectory(dir);
            // WriteAllText replaces the file, so the log holds only the latest exception.
            File.WriteAllText(Path.Combine(dir, "notify.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {e.GetType().Name}: {e.Message}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        }
    }

    private static async Task Check() {
        Paths.Init("TelroVia", Paths.DebugOverride());
        var (prefOn, seen) = Notify.ReadPrefs(JsonFile.Read(Paths.Prefs));
        if (!prefOn || AppRunning()) return;
        var items = await Notify.Fetch(ApiBase(), Notify.Token(), Paths.Version).ConfigureAwait(false);
        if (items is null || AppRunning()) return; // یکوقت در همین چند ثانیه بالا آمده
        var state = NotifyState.Load(Notify.StateFile);
        // appRunning is false because both checks above already returned if the app was up.
        var (fresh, _) = Notify.Decide(items, state, appRunning: false, busy: Busy(), seen);
        if (fresh.Count > 0) {
            Toaster.Register(AppContext.BaseDirectory);
            // Marking each Id lets the save below remember shown items.
            foreach (var it in fresh) { Toaster.Show(Notify.ToastXml(it)); state.Mark(it.Id); }
        }
        state.Save(Notify.StateFile);
    }

    /// <summary>
    /// Uses the assembly's "ApiBase" metadata when present and not blank.
    /// </summary>
    private static string ApiBase()
        => Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "ApiBase")?.Value is { } v && !string.IsNullOrWhiteSpace(v)
            ? v
            : "https://api.example";

    private static bool AppRunning() {
        const string name = @"Global\TelroViaApp";
        try {
            // The Global\ prefix finds the mutex across sessions; it is only tested for existence,
            // then disposed.
            if (!Mutex.TryOpenExisting(name, out var m)) return false;
            m.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException) { return true; } // از جلسهٔ دیگری باز شده ولی ما اجازه نداریم ببینیمش
    }

    // QUNS_BUSY / RUNNING_D3D_FULL_SCREEN / PRESENTATION_MODE
    private static bool Busy() {
        // A return of 0 means the query succeeded. If it fails, the user counts as busy only when
        // the game process is running.
        bool q = SHQueryUserNotificationState(out int s) == 0 && s is 2 or 3 or 4;
        return q || Process.GetProcessesByName("eFootball").Length > 0; // بازی‌ای که رسماً تمام‌صفحه نیست هم نباید قطع شود
    }

    private static void Open() {
        if (AppRunning()) {
            foreach (var p in Process.GetProcessesByName("eBooster")) {
                var h = p.MainWindowHandle;
                // A zero handle means no main window, so that process is skipped.
                if (h == 0) continue;
                ShowWindowAsync(h, 9); // SW_RESTORE
                SetForegroundWindow(h);
            }
            return;
        }
        var exe = Path.Combine(AppContext.BaseDirectory, "eBooster.exe");
        // If the app is not running and its executable is missing, nothing happens.
        if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
    }
}
