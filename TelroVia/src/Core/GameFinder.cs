/*
 * Finds where known games are installed on a Windows PC by trying Steam libraries, Epic manifests,
 * Start Menu and desktop shortcuts, uninstall registry entries and running processes, in that
 * order, under one shared 25-second budget. Find indexes each game's own executable file names,
 * launchers excluded, to the games that list them. Every source passes candidate paths to Record
 * or Add, which keep only the first hit per game id and only files that exist. A source that
 * throws one of the handled errors is logged and skipped, and scanning stops early once every
 * target is found or the budget runs out.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace TelroVia.Core;

public static partial class GameFinder
{
    /// <summary>
    /// Filters with Launchers, whose OrdinalIgnoreCase comparer makes the exclusion
    /// case-insensitive.
    /// </summary>
    public static IEnumerable<string> OwnExes(GameInfo g) =>
        g.Windows.Where(e => !Launchers.Contains(e));

    // Launcher stub, updater و crash handlerها را هرگز به عنوان بازی حساب نکن.
    public static readonly HashSet<string> Launchers = new(StringComparer.OrdinalIgnoreCase)
    {
        "RiotClientServices.exe", "RiotClientUx.exe", "RiotClientUxRender.exe",
        "Battle.net.exe", "EADesktop.exe", "EABackgroundService.exe",
        "EALocalHostSvc.exe", "EACefSubProcess.exe", "EALauncher.exe",
        "EpicGamesLauncher.exe", "EpicWebHelper.exe",
        "EasyAntiCheat_EOS.exe", "EasyAntiCheat.exe", "BEService.exe",
        "upc.exe", "UbisoftConnect.exe", "UplayWebCore.exe", "UbisoftGameLauncher.exe", "UbisoftGameLauncher64.exe",
        "RockstarService.exe", "SocialClubHelper.exe",
        "XboxPcApp.exe", "GamingServices.exe", "GamingServicesNet.exe",
        "steam.exe", "steamwebhelper.exe", "steamservice.exe",
    };
    /// <summary>
    /// Find checks this before each source and inside its loops, and Exes returns nothing once it
    /// has passed.
    /// </summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Matches a quoted key, whitespace, then a quoted value, and allows backslash escapes inside
    /// each quoted part. Braces are ignored, so pairs match at any nesting depth.
    /// </summary>
    static readonly Regex VdfPair = new("\"((?:[^\"\\\\]|\\\\.)*)\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);

    /// <summary>
    /// Decomposes with FormD so accented letters split into a base letter plus marks, drops the
    /// marks, and keeps only lowercased ASCII letters and digits. For example, "Café: Élite 2"
    /// gives "cafeelite2". Null or empty input gives an empty key.
    /// </summary>
    public static string Key(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var sb = new StringBuilder();
        var s = name.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            char lc = char.ToLowerInvariant(c);
            if ((lc >= 'a' && lc <= 'z') || (lc >= '0' && lc <= '9')) sb.Append(lc);
        }
        return sb.ToString();
    }

    public static bool ShortcutIs(GameInfo g, string shortcutName, string targetExe)
    {
        var file = Path.GetFileName(targetExe);

        // Any of the game's non-launcher executables matches on its own.
        if (OwnExes(g).Contains(file, StringComparer.OrdinalIgnoreCase)) return true;

        // If the target is a listed launcher, the shortcut's own name must also contain the game's
        // key, and keys under 3 characters are refused. For example, a game "Hades" listing
        // steam.exe matches a shortcut "Hades II", because "hadesii" contains "hades".
        if (!g.Windows.Contains(file, StringComparer.OrdinalIgnoreCase)) return false;

        var have = Key(g.Name);
        return have.Length >= 3 && Key(shortcutName).Contains(have, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns, in text order, the value of every pair whose key equals key ignoring case, with
    /// doubled backslashes collapsed, so a stored D:\\Games becomes D:\Games.
    /// </summary>
    public static List<string> VdfValues(string text, string key) =>
        VdfPair.Matches(text)
               .Where(m => m.Groups[1].Value.Equals(key, StringComparison.OrdinalIgnoreCase))
               .Select(m => m.Groups[2].Value.Replace("\\\\", "\\"))
               .ToList();

    public static string SteamLaunch(string appId) => $"steam://rungameid/{appId}";

    // manifest نصب اپیک یک فایل .item است؛ و همین فرمت سمت ما عیناً میاد
    public static (string Root, string? Exe, string Launch)? EpicItem(string json)
    {
        try
        {
            // Bad JSON throws JsonException, which is caught below. A root that is not an object,
            // such as an array, gives null.
            var root = JsonNode.Parse(json) as JsonObject;
            if (root is null) return null;

            // Gives a value only for a non-empty JSON string; numbers, objects and missing keys
            // give null.
            string? S(string k) => root[k] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

            var loc = S("InstallLocation");
            if (loc is null || S("AppName") is not { } app) return null;

            // LaunchExecutable is relative to InstallLocation; forward slashes become backslashes
            // before combining.
            var exe = S("LaunchExecutable") is { } le ? Path.Combine(loc, le.Replace('/', '\\')) : null;

            var cat = S("CatalogNamespace");
            var item = S("CatalogItemId");
            // With both catalog ids, the target is namespace:item:app with each part URI-escaped
            // and the colons written as %3A, so "ns", "id", "App" gives ns%3Aid%3AApp. Without
            // both ids, only the escaped app name is used.
            var target = cat is null || item is null
                ? Uri.EscapeDataString(app)
                : $"{Uri.EscapeDataString(cat)}%3A{Uri.EscapeDataString(item)}%3A{Uri.EscapeDataString(app)}";

            return (loc, exe, $"com.epicgames.launcher://apps/{target}?action=launch&silent=true");
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    // «C:\...\Game.exe,0» → مسیر فایل
    public static string? IconPath(string? displayIcon)
    {
        if (string.IsNullOrWhiteSpace(displayIcon)) return null;

        var s = displayIcon.Trim();
        int comma = s.LastIndexOf(',');
        // Cuts a trailing ",index" only when the text after the last comma parses as an integer,
        // so C:\G\Game.exe,0 becomes C:\G\Game.exe. A comma elsewhere in the path, or at position
        // 0, is kept.
        if (comma > 0 && int.TryParse(s[(comma + 1)..].Trim(), out _)) s = s[..comma];

        // Quotes are trimmed only after the index is removed, then variables such as
        // %ProgramFiles% are expanded. Anything not ending in .exe, such as an .ico, gives null.
        s = Environment.ExpandEnvironmentVariables(s.Trim().Trim('"'));
        return s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? s : null;
    }

    public static List<FoundGame> Find(IReadOnlyList<GameInfo> games, Action<string>? log = null)
    {
        var clock = Stopwatch.StartNew();
        bool Expired() => clock.Elapsed > Budget;

        // Games with no executable names can never match, so they are left out, and Done compares
        // against this filtered count.
        var targets = games.Where(g => g.Windows.Count > 0).ToList();
        var found = new Dictionary<string, FoundGame>();
        bool Done() => found.Count == targets.Count || Expired();

        // One file name can map to several games, so a single exe found on disk can fill every
        // game that lists it.
        var byExe = new Dictionary<string, List<GameInfo>>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in targets)
            foreach (var exe in OwnExes(g))                       // فقط خود بازی ؛ لانچر هرگز
                (byExe.TryGetValue(exe, out var list) ? list : byExe[exe] = []).Add(g);

        void Add(GameInfo g, string exe, string launch, string source)
        {
            // The first hit wins and is never replaced, so the order of the sources below sets
            // priority. File.Exists drops stale manifest or registry paths.
            if (!found.ContainsKey(g.Id) && File.Exists(exe)) found[g.Id] = new FoundGame(g, exe, launch, source);
        }

        void Record(string exe, string launch, string source)
        {
            // Lookup is by file name only, so a Game.exe in any folder matches; the full path goes
            // into the result.
            if (byExe.TryGetValue(Path.GetFileName(exe), out var list))
                foreach (var g in list) Add(g, exe, launch, source);
        }

        // Skips the source when Done already holds. It turns the listed I/O, security, COM, cast
        // and argument errors into a log line so later sources still run; other exception types
        // leave Find.
        void Try(string name, Action a)
        {
            if (Done()) return;
            try { a(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or System.Runtime.InteropServices.COMException or InvalidCastException or ArgumentException)
            {
                log?.Invoke($"جست‌وجوی بازی‌ها ({name}): {ex.Message}");
            }
        }

        Try("Steam", () =>
        {
            foreach (var (appId, dir) in SteamApps())
            {
                if (Done()) return;
                foreach (var exe in Exes(dir, depth: 3, clock)) Record(exe, SteamLaunch(appId), "steam");
            }
        });

        Try("Epic", () =>
        {
            var manifests = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (!Directory.Exists(manifests)) return;

            foreach (var item in Directory.EnumerateFiles(manifests, "*.item"))
                if (EpicItem(File.ReadAllText(item)) is var (root, exe, launch))
                {
                    // The manifest's launch executable is recorded before the folder scan, so it
                    // takes priority for that game.
                    if (exe is not null) Record(exe, launch, "epic");
                    foreach (var e in Exes(root, depth: 3, clock)) Record(e, launch, "epic");
                }
        });

        Try("shortcuts", () =>
        {
            foreach (var root in ShortcutRoots())
            {
                if (!Directory.Exists(root)) continue;
                foreach (var lnk in Files(root, "*.lnk", depth: 4))
                {
                    if (Done()) return;
                    // Shortcuts that can't be resolved, or whose target isn't an .exe, are
                    // skipped.
                    if (Shortcut.Target(lnk) is not { } exe) continue;

                    var name = Path.GetFileNameWithoutExtension(lnk);
                    // Matching goes through ShortcutIs rather than byExe, so a shortcut to a
                    // launcher can still count when its name carries the game's name. The launch
                    // value is the .lnk path itself.
                    foreach (var g in targets)
                        if (ShortcutIs(g, name, exe)) Add(g, exe, lnk, "shortcut");
                }
            }
        });

        Try("installed", () =>
        {
            foreach (var (dn, icon, loc) in Installed())
            {
                if (Done()) return;

                // An icon path ending in .exe is tried as the game exe and also serves as its own
                // launch command.
                if (IconPath(icon) is { } ie) Record(ie, ie, "installed");

                var dnKey = Key(dn);
                // The folder-scan fallback needs an install location and a display-name key of at
                // least 3 characters.
                if (string.IsNullOrEmpty(loc) || dnKey.Length < 3) continue;

                // Scans the install folder once for each not-yet-found game whose key appears in
                // the display name, so one folder may be walked several times.
                foreach (var g in targets)
                    if (!found.ContainsKey(g.Id) && Key(g.Name) is { Length: >= 3 } key && dnKey.Contains(key, StringComparison.Ordinal))
                        foreach (var exe in Exes(loc, depth: 3, clock))
                            Record(exe, exe, "installed");
            }
        });

        Try("running", () =>
        {
            // Only processes whose name plus ".exe" is in the index are opened, and each Process
            // is disposed. Processes whose MainModule can't be read are skipped without logging.
            foreach (var p in Process.GetProcesses())
                using (p)
                    if (byExe.ContainsKey(p.ProcessName + ".exe"))
                        try { if (p.MainModule?.FileName is { } fn) Record(fn, fn, "running"); }
                        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        });

        // Results follow the input list's order, not the order of discovery.
        return games.Where(g => found.ContainsKey(g.Id)).Select(g => found[g.Id]).ToList();
    }

    /// <summary>
    /// Registry values give Steam install roots, each root's libraryfolders.vdf adds extra library
    /// paths, and each library's appmanifest files give the app id and install folder name. The
    /// method yields only folders that exist under steamapps\common.
    /// </summary>
    static IEnumerable<(string AppId, string Dir)> SteamApps()
    {
        var libs = new List<string>();

        // Missing keys or values are skipped. Slashes are normalized and GetFullPath is applied so
        // the same root found twice compares equal.
        foreach (var (hive, name, value) in new[]
        {
            (Registry.CurrentUser,  @"Software\Valve\Steam",            "SteamPath"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam","InstallPath"),
            (Registry.LocalMachine, @"SOFTWARE\Valve\Steam",            "InstallPath"),
        })
        using (var k = hive.OpenSubKey(name))
            if (k?.GetValue(value) is string p && p.Length > 0)
                libs.Add(Path.GetFullPath(p.Replace('/', '\\')));

        var roots = new List<string>();
        foreach (var raw in libs.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            roots.Add(raw);
            var vdf = Path.Combine(raw, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf)) roots.AddRange(VdfValues(File.ReadAllText(vdf), "path"));
        }

        // Trailing backslashes are trimmed before de-duplication, so D:\Steam\ and D:\Steam
        // collapse into one entry.
        foreach (var lib in roots.Select(l => l.TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var apps = Path.Combine(lib, "steamapps");
            if (!Directory.Exists(apps)) continue;

            foreach (var acf in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                var text = File.ReadAllText(acf);
                // Only the first appid and installdir pairs in the manifest are used.
                var appId = VdfValues(text, "appid").FirstOrDefault();
                var installdir = VdfValues(text, "installdir").FirstOrDefault();

                // باید کاملاً عدد باشد
                if (appId is null || !appId.All(char.IsAsciiDigit)
                    || string.IsNullOrEmpty(installdir) || installdir.IndexOfAny(Path.GetInvalidPathChars()) >= 0) continue;

                var dir = Path.Combine(apps, "common", installdir);
                if (Directory.Exists(dir)) yield return (appId, dir);
            }
        }
    }

    /// <summary>
    /// Yields the all-users and current-user Start Menu and desktop folders.
    /// </summary>
    static IEnumerable<string> ShortcutRoots()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    /// <summary>
    /// Reads the 64-bit, 32-bit and per-user uninstall lists; any value that isn't a string comes
    /// back null. Because this is an iterator, each registry key stays open while the caller
    /// handles its item.
    /// </summary>
    static IEnumerable<(string? DisplayName, string? DisplayIcon, string? InstallLocation)> Installed()
    {
        foreach (var (hive, path) in new[]
        {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        })
        using (var root = hive.OpenSubKey(path))
        {
            if (root is null) continue;

            foreach (var name in root.GetSubKeyNames())
                using (var k = root.OpenSubKey(name))
                    if (k is not null)
                        yield return (k.GetValue("DisplayName") as string,
                                      k.GetValue("DisplayIcon") as string,
                                      k.GetValue("InstallLocation") as string);
        }
    }

    /// <summary>
    /// The budget is checked only when this is called; the file enumeration it returns is lazy and
    /// is walked by the caller.
    /// </summary>
    static IEnumerable<string> Exes(string dir, int depth, Stopwatch clock) =>
        clock.Elapsed > Budget || !Directory.Exists(dir) ? [] : Files(dir, "*.exe", depth);

    // ReparsePoint → لینک‌های جانکشن/نمادین ندار
    static IEnumerable<string> Files(string dir, string pattern, int depth) =>
        Directory.EnumerateFiles(dir, pattern, new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = depth,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        });

    static partial class Shortcut
    {
        /// <summary>
        /// Only GetPath is declared because it is the one method called and it comes first in the
        /// interface's method table.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        interface IShellLinkW { void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr data, uint flags); }

        /// <summary>The shell's link object, created through COM.</summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        class ShellLink { }

        /// <summary>
        /// Loads the .lnk through IPersistFile, reads its target into a 1024-character buffer,
        /// expands environment variables, and returns the path only if it ends in .exe. Load or
        /// cast failures give null, and the COM object is released in finally whether or not
        /// loading succeeded.
        /// </summary>
        public static string? Target(string lnk)
        {
            object? link = null;
            try
            {
                link = new ShellLink();
                ((ComTypes.IPersistFile)link).Load(lnk, 0);

                var sb = new StringBuilder(1024);
                ((IShellLinkW)link).GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
                return Environment.ExpandEnvironmentVariables(sb.ToString()) is { } p && p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? p : null;
            }
            catch (Exception ex) when (ex is COMException or InvalidCastException or UnauthorizedAccessException or FileNotFoundException)
            {
                return null;
            }
            finally
            {
                if (link is not null) Marshal.ReleaseComObject(link);
            }
        }
    }
}
