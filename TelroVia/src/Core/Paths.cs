/*
 * The app's folders under LocalApplicationData\TelroVia (or a debug root), the folder the program
 * runs from, the external programs beside it, and the running version.
 */
using System.Reflection;

namespace TelroVia.Core;

public static class Paths
{
    private static string _root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelroVia");

    /// <summary>Points every folder below at <paramref name="overrideRoot"/>, or at LocalApplicationData\<paramref name="app"/>.</summary>
    public static void Init(string app, string? overrideRoot = null) =>
        _root = string.IsNullOrWhiteSpace(overrideRoot)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), app)
            : overrideRoot;

    /// <summary>A debug root set in TELROVIA_ROOT, else null.</summary>
    public static string? DebugOverride() => Environment.GetEnvironmentVariable("TELROVIA_ROOT") is { Length: > 0 } d ? d : null;

    public static string Local => _root;
    public static string Data => Path.Combine(_root, "data");
    public static string Run => Path.Combine(_root, "run");
    public static string Matches => Path.Combine(Data, "matches");
    public static string Prefs => Path.Combine(Data, "prefs.json");
    public static string LegacyBin => Path.Combine(_root, "bin");
    public static string AppDir => AppContext.BaseDirectory;

    /// <summary>The external programs that ship beside the app.</summary>
    public static readonly IReadOnlyList<string> Binaries = ["sing-box.exe", "amneziawg-go.exe", "speederv2.exe", "wintun.dll"];

    public static string Binary(string name) => Path.Combine(AppDir, "bin", name);

    public static string Version =>
        (Assembly.GetEntryAssembly() ?? typeof(Paths).Assembly).GetName().Version is { } v ? v.ToString(3) : "0.0.0";

    public static void EnsureDirs(params string[] more)
    {
        foreach (var d in new[] { Data, Run }.Concat(more)) Directory.CreateDirectory(d);
    }
}
