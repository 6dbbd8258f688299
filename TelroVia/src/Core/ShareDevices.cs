/*
 * Turns what is known about a device on the shared network into a kind id, a share method and
 * localised texts. Neighbour-table output (address|hardware address|state lines) and hosts-file
 * text are parsed into address lists limited to one subnet prefix. Host names and hardware
 * addresses from those lists feed Classify, which trusts the host name first, then the address
 * prefix, and the person's pick last. The resulting kind ids select names, icons and setup steps,
 * and MethodFor chooses cable or hotspot from the kind's Cable flag and whether a free port
 * exists. Localised texts are built through L.T or L.F on each read, so they follow the current
 * language.
 */
using System.Globalization;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>
/// One device kind the user can share with in the share list. <c>Cable</c> says whether this
/// kind can happen over a plugged network cable (a game device can; a phone cannot).
/// </summary>
public sealed record ShareKind(string Id, string Name, string Icon, bool Cable);

/// <summary>
/// All members are static and no field changes after start-up; besides the ids in Kinds,
/// "playstation" and "switch" come only from FromHost and FromMac.
/// </summary>
public static class ShareDevices
{
	/// <summary>
	/// MethodFor returns one of these two ids and IsMethod accepts only these; Steps treats
	/// anything other than Cable as the hotspot.
	/// </summary>
	public const string Cable = "cable";
	public const string Hotspot = "hotspot";

	// وای‌فای گوشی‌های اندرویدی نام مدلشان را نشان می‌دهند.
	private static readonly string[] AndroidNames =
	[
		"android", "galaxy", "redmi", "xiaomi", "poco", "huawei", "honor", "oppo", "vivo",
		"realme", "oneplus", "pixel", "nokia", "motorola", "moto-", "tecno", "infinix",
		"nothing-phone", "sm-", "mi-", "lenovo-tab",
	];

	// پیشوندهای سه‌بایتی آدرس فیزیکی دستگاه‌های سونی.
	private static readonly HashSet<string> SonyOui =
	[
		"00041F", "001315", "0015C1", "0019C5", "001D0D", "001FA7", "0022A6", "00248D",
		"00D9D1", "00E421", "04F778", "0C7043", "0CFE45", "280DFC", "2840DD", "2C9E00",
		"2CCC44", "50B03B", "54E6FD", "5C843C", "5C9666", "68286C", "70662A", "709E29",
		"78C881", "78E04D", "84E657", "904748", "98FA2E", "9C37CB", "A8E3EE", "B40AD8",
		"B41F4D", "BC3329", "BC60A7", "C0151B", "C84AA0", "C863F1", "D4F7D5", "E86E3A",
		"EC748C", "F46412", "F8461C", "F8D0AC", "FC0FE6", "FCCA40",
	];

	/// <summary>
	/// FromMac checks this set only after SonyOui misses, so a prefix present in both sets would
	/// give "playstation".
	/// </summary>
	private static readonly HashSet<string> NintendoOui =
	[
		"0009BF", "001656", "0017AB", "00191D", "0019FD", "001AE9", "001B7A", "001BEA",
		"001CBE", "001DBC", "001E35", "001EA9", "001F32", "001FC5", "002147", "0021BD",
		"00224C", "0022AA", "0022D7", "002331", "0023CC", "00241E", "002444", "0024F3",
		"0025A0", "002659", "002709", "0403D6", "08F78C", "182A7B", "1C4586", "200BCF",
		"201C3A", "28CF51", "2C10C1", "3089EC", "342FBD", "34AF2C", "387035", "38C6CE",
		"3CA9AB", "4044F7", "40D28A", "40F407", "483177", "48A5E7", "48F1EB", "4C306A",
		"50236D", "582F40", "58B03E", "58BDA3", "5C0CE6", "5C521E", "601AC7", "606BFF",
		"64B5C6", "702C09", "7048F7", "70F088", "748469", "74F9CA", "7820A5", "78818C",
		"78A2A0", "7CBB8A", "80D2E5", "84C065", "8C56C5", "8CCDE8", "904528", "9458CB",
		"948E6D", "98415C", "98B6E9", "98E255", "98E8FA", "9CE635", "A438CC", "A45C27",
		"A4C0E1", "A4C1E8", "ACFAE4", "B86870", "B87826", "B88AEC", "B8AE6E", "BC744B",
		"BC89A6", "BC9EBB", "BCCE25", "C0A4CF", "C84805", "C89143", "CC5B31", "CC9E00",
		"CCFB65", "D05509", "D4F057", "D86B83", "D86BF7", "DC68EB", "DCCD18", "E00C7F",
		"E0E751", "E0EFBF", "E0F6B5", "E84ECE", "E8A0CD", "E8DA20", "ECC40D",
	];

	public static string Title => L.T("اشتراک‌گذاری با دستگاه‌های دیگر");
	/// <summary>
	/// Named also compares DeviceName's result against this value, so both must be read in the same
	/// language for that comparison to hold.
	/// </summary>
	public static string Unknown => L.T("دستگاه");

	/// <summary>
	/// Built anew on every read, so Kind and its callers get the "other" name in the current
	/// language; the Cable flags drive MethodFor and the cable fallback in Classify.
	/// </summary>
	public static ShareKind[] Kinds =>
	[
		new("ps5", "PlayStation 5", "brand-playstation", true),
		new("ps4", "PlayStation 4", "brand-playstation", true),
		new("xbox", "Xbox", "brand-xbox", true),
		new("pc", "PC", "brand-windows", true),
		new("android", "Android", "brand-android", false),
		new("iphone", "iPhone / iPad", "brand-apple", false),
		new("other", L.T("دستگاه دیگر"), "wifi", true),
	];

	/// <summary>
	/// Exact, case-sensitive id match; an unknown id gives null, which callers replace with
	/// Unknown.
	/// </summary>
	public static ShareKind? Kind(string id) => Kinds.FirstOrDefault(k => k.Id == id);
	public static bool IsMethod(string m) => m is Cable or Hotspot;

	/// <summary>
	/// With a free port a cable-capable device uses the cable (it is not on Wi-Fi and may have
	/// no Wi-Fi at all); anything else goes over the hotspot.
	/// </summary>
	public static string MethodFor(ShareKind k, bool freePort, string? picked)
	{
		// A hotspot pick is always kept, but a cable pick stands only where a cable can work.
		// Example: "android" (Cable false) with picked "cable" and a free port fails this test and
		// gets Hotspot.
		if (picked == Hotspot || (picked == Cable && k.Cable && freePort)) return picked;
		return k.Cable && freePort ? Cable : Hotspot;
	}

	/// <summary>
	/// Also names "playstation" and "switch" from Classify, which Kinds lacks; null, "other" and
	/// any other id get Unknown.
	/// </summary>
	public static string DeviceName(string? kind) => kind switch
	{
		"ps5" => "PlayStation 5",
		"ps4" => "PlayStation 4",
		"playstation" => "PlayStation",
		"xbox" => "Xbox",
		"switch" => "Nintendo Switch",
		"pc" => "PC",
		"android" => "Android",
		"iphone" => "iPhone / iPad",
		_ => Unknown,
	};

	public static string Icon(string? kind) => kind switch
	{
		"ps5" or "ps4" or "playstation" => "brand-playstation",
		"xbox" => "brand-xbox",
		"switch" => "brand-switch",
		"pc" => "brand-windows",
		"android" => "brand-android",
		"iphone" => "brand-apple",
		_ => "wifi",
	};

	// Names in-line in RTL strings.
	private static string Named(string? kind)
	{
		var n = DeviceName(kind);
		// An unknown kind becomes the localised generic phrase for some device instead of the
		// Unknown title, so sentences still read naturally.
		return n == Unknown ? L.T("یک دستگاه") : InLine(n);
	}

	/// <summary>Keeps a Latin brand on its LTR side (Fmt.Iso no-op in English).</summary>
	public static string InLine(string name) =>
		L.English || !name.Any(c => c < 128) ? name : Fmt.Iso(name);

	public static string Joined(string? kind) => Named(kind) + L.T(" وصل شد");

	public static string ConnectedLine(IReadOnlyList<SharedDevice> list)
	{
		var n = list.Count;
		// Example: three devices give Fa(3) plus the plural suffix; one device is named by its
		// kind; only list[0].Kind and the count are read.
		return n == 0 ? L.T("هنوز دستگاهی وصل نیست")
			: n == 1 ? Named(list[0].Kind) + L.T(" وصل است")
			: Fa(n) + L.T(" دستگاه وصل است");
	}

	// --- Telling the device kind apart ---------------------------------------------------

	/// <summary>
	/// What the device is, from whatever was learned: its name over DHCP/mDNS, its hardware
	/// address (OUI) and, far weakest, the kind the person clicked. Empty means not known yet.
	/// A PlayStation address is narrowed to the PlayStation model the person picked. The pick
	/// only stands in when nothing else is known and the device is on the cable.
	/// </summary>
	public static string Classify(string host, string? mac, string? picked, bool cable)
	{
		// The host name wins over the hardware address: a host called "xbox-1" with a SonyOui
		// address yields "xbox".
		var kind = FromHost(host) ?? FromMac(mac) ?? "";

		// The pattern groups as picked is ("ps5" or "ps4"). A PlayStation address plus a "ps5"
		// pick therefore gives "ps5", but a host that already said "ps4" keeps "ps4", because kind
		// is then not "playstation".
		if (kind == "playstation" && picked is "ps5" or "ps4") return picked;
		// The pick is only a fallback. It needs no other evidence, a cable connection and a Kinds
		// entry with Cable true, so "android", "other" or an unknown id leave the result empty.
		return kind == "" && cable && picked is not null and not "other" &&
			Kind(picked) is { Cable: true } ? picked : kind;
	}

	/// <summary>The kind a device name gives away, if it gives one at all.</summary>
	public static string? FromHost(string? host)
	{
		if (string.IsNullOrWhiteSpace(host)) return null;
		// Matching uses substrings of the lower-cased name, so "MyPS5" and "ps5-den" both match.
		var h = host.Trim().ToLowerInvariant();
		// Order matters: "ps5" and "ps4" are tested before the generic "playstation", and "iphone"
		// before the Android list.
		if (h.Contains("ps5")) return "ps5";
		if (h.Contains("ps4")) return "ps4";
		if (h.Contains("playstation")) return "playstation";
		if (h.Contains("xbox")) return "xbox";
		if (h.Contains("nintendo") || h.Contains("switch")) return "switch";
		if (h.Contains("iphone") || h.Contains("ipad")) return "iphone";
		// Each AndroidNames entry is a substring test, so short entries such as "sm-" and "mi-"
		// match anywhere in the name.
		if (AndroidNames.Any(h.Contains)) return "android";
		// Only a leading "desktop-" or "laptop-" counts.
		if (h.StartsWith("desktop-", StringComparison.Ordinal) ||
			h.StartsWith("laptop-", StringComparison.Ordinal)) return "pc";
		return null;
	}

	/// <summary>The kind a hardware address gives away, if it gives one at all.</summary>
	public static string? FromMac(string? mac)
	{
		var m = NormalizeMac(mac);
		if (m is null) return null;
		// The first six hex digits form the three-byte vendor prefix that both sets are keyed by;
		// the upper-case normalised form matches their entries whatever separators the input used.
		var oui = m[..6];
		if (SonyOui.Contains(oui)) return "playstation";
		if (NintendoOui.Contains(oui)) return "switch";
		return null;
	}

	/// <summary>The 12-hex-digit upper-case form, or <c>null</c> for anything that is no address.</summary>
	public static string? NormalizeMac(string? mac)
	{
		if (mac is null) return null;
		// Every non-hex character is dropped, so "aa:bb:cc:dd:ee:ff" and "AA-BB-CC-DD-EE-FF" both
		// become "AABBCCDDEEFF"; only a result of exactly twelve digits can pass.
		var hex = new string(mac.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
		return hex.Length == 12 && hex != "000000000000" && hex != "FFFFFFFFFFFF" ? hex : null;
	}

	/// <summary>
	/// The names recorded for addresses in a hosts file of address/name lines, with any
	/// ".mshome.net" suffix cut off.
	/// </summary>
	public static Dictionary<string, string> ParseHostsIcs(string? text)
	{
		var map = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var raw in (text ?? "").Split('\n'))
		{
			// Splitting on '\n' and then trimming also strips the '\r' of Windows line ends.
			var line = raw.Trim();
			if (line.Length == 0 || line[0] == '#') continue;
			var p = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
			// Lines with fewer than two fields, or whose first field is not an IPv4 address, are
			// skipped.
			if (p.Length < 2 || !AwgConfFormat.IsIPv4(p[0])) continue;
			var name = p[1];
			// Example: a name "PS5-ABC.mshome.net" is stored as "PS5-ABC". The search ignores
			// case, and a name that starts with the suffix (dot 0) is kept whole.
			var dot = name.IndexOf(".mshome.net", StringComparison.OrdinalIgnoreCase);
			if (dot > 0) name = name[..dot];
			// Empty names and names longer than 63 characters are dropped.
			if (name.Length is <= 0 or > 63) continue;
			// The last line for an address wins.
			map[p[0]] = name;
		}
		return map;
	}

	/// <summary>
	/// The peers in this subnet from the neighbour table — ascending, each with the hardware
	/// address the table knows (or <c>null</c>). The gateway (.1) and the broadcast (.255)
	/// addresses are left out.
	/// </summary>
	public static IReadOnlyList<(string Ip, string? Mac)> ParseNeighbours(string? output, string prefix)
	{
		// The prefix must end just before the last octet, because the sort below parses whatever
		// follows it as a number.
		var found = new Dictionary<string, string?>(StringComparer.Ordinal);
		foreach (var line in (output ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			var p = line.Split('|');
			var ip = p[0].Trim();
			// Keeps only this subnet, excluding the .1 and .255 hosts and anything that is not a
			// valid IPv4 address.
			if (!ip.StartsWith(prefix, StringComparison.Ordinal) || ip == prefix + "1" || ip == prefix + "255" ||
				!AwgConfFormat.IsIPv4(ip)) continue;
			var mac = p.Length > 1 ? NormalizeMac(p[1]) : null;
			// For a repeated address the first hardware address found stays, but a null one is
			// replaced by a later row, even by another null.
			if (!found.TryGetValue(ip, out var known) || known is null) found[ip] = mac;
		}
		// Sorting by the numeric last octet puts .9 before .10, where an ordinal sort would put
		// .10 first.
		var hosts = found.Keys.OrderBy(
			ip => int.Parse(ip[prefix.Length..], CultureInfo.InvariantCulture)).ToList();
		return hosts.Select(ip => (ip, found[ip])).ToList();
	}

	/// <summary>A probe result counts as alive when the address answered at all, even by refusing.</summary>
	public static bool Alive(bool? probe) => probe != null;

	/// <summary>A neighbour as a device: its recorded name, hardware address and kind; Self when
	/// the name is this computer's.</summary>
	public static SharedDevice ToDevice(string ip, string? mac, bool live, IReadOnlyDictionary<string, string> names, bool cable, string? picked)
	{
		var host = names.GetValueOrDefault(ip) ?? "";
		return new(ip, mac ?? "", host, Classify(host, mac, picked, cable))
			{ Self = host.Length > 0 && host.Split('.')[0].Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) };
	}

	/// <summary>The addresses the neighbour table holds as permanent, each once.</summary>
	public static IReadOnlyList<string> PermanentOnes(string? output, string prefix) =>
		Rows(output, prefix).Where(r => r.State == "Permanent")
			.Select(r => r.Ip).Distinct().ToList();

	/// <summary>
	/// The peers with a known hardware address, each with whether it is live: <c>true</c> when
	/// the table says "Reachable", <c>false</c> when the address is only remembered. A permanent
	/// entry is kept only when <paramref name="answers"/> says it still answers, and then counts
	/// as live. One line per hardware address, live ones preferred, ascending by address.
	/// </summary>
	public static IReadOnlyList<(string Ip, string? Mac, bool Live)> LiveNeighbours(
		string? output, string prefix, Func<string, bool> answers)
	{
		var rows = new List<(string Ip, string? Mac, bool Live)>();
		foreach (var row in Rows(output, prefix))
		{
			// Per address, the first row that carries a hardware address is kept; rows without one
			// neither count nor block later rows for that address.
			if (row.Mac is null || rows.Any(l => l.Ip == row.Ip)) continue;
			if (row.State == "Permanent")
			{
				// answers runs only for permanent rows not yet added, and a false answer drops the
				// row entirely instead of listing it as not live.
				if (answers(row.Ip)) rows.Add((row.Ip, row.Mac, true));
				continue;
			}
			// Any state other than "Reachable", including an empty one, is listed with Live false.
			rows.Add((row.Ip, row.Mac, row.State == "Reachable"));
		}

		// One line per hardware address, the live entry first.
		var dedup = rows
			.OrderByDescending(l => l.Live)
			.GroupBy(l => l.Mac ?? l.Ip)
			.Select(g => g.First());

		var list = new List<(string Ip, string? Mac, bool Live)>();
		// The descending sort on Live keeps table order within equal values, so each hardware
		// address keeps its first live row. Example: .20 Stale and .21 Reachable sharing one
		// address leave only .21, which is then placed by its numeric last octet.
		list.AddRange(dedup.OrderBy(l => int.Parse(l.Ip[prefix.Length..], CultureInfo.InvariantCulture)));
		return list;
	}

	/// <summary>
	/// Lazily yields each line of this subnet as (address, normalised hardware address or null,
	/// trimmed state or empty). The state checks in callers are exact and case-sensitive.
	/// </summary>
	private static IEnumerable<(string Ip, string? Mac, string State)> Rows(string? output, string prefix)
	{
		foreach (var line in (output ?? "").Split(['\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			var p = line.Split('|');
			var ip = p[0].Trim();
			if (!ip.StartsWith(prefix, StringComparison.Ordinal) || ip == prefix + "1" || ip == prefix + "255" ||
				!AwgConfFormat.IsIPv4(ip)) continue;
			yield return (ip, p.Length > 1 ? NormalizeMac(p[1]) : null,
				p.Length > 2 ? p[2].Trim() : "");
		}
	}

	public static string About => L.T("از دستگاه دیگر فقط بازی‌ها و شبکه‌ی PlayStation و Xbox از سرور ای بوستر می‌روند؛ یوتیوب، مرورگر و بقیه مستقیم با اینترنت خودت. با قطع شدن ای بوستر یا بستن برنامه، اشتراک هم خاموش می‌شود.");

	public static string OffWarning(string kind, bool dnsOnly)
	{
		// "pc" and "other" get their own wording; other ids use the Kinds name, and an id missing
		// from Kinds falls back to Unknown.
		var what = kind == "pc" ? L.T("کامپیوتر دیگرت") : kind == "other" ? L.T("دستگاهت") : InLine(Kind(kind)?.Name ?? Unknown);
		return dnsOnly
			? L.F("اشتراک در حالت «فقط DNS» کار نمی‌کند، چون اتصالی نیست. «حالت اتصال» را روی «خودکار» بگذار و ای بوستر را روشن کن تا {0} از ای بوستر استفاده کند.", what)
			: L.F("ای بوستر خاموش است؛ تا دکمه‌ی پاور را نزنی، {0} از ای بوستر استفاده نمی‌کند.", what);
	}

	/// <summary>
	/// Labels the action that matches OffWarning's message for the same dnsOnly value.
	/// </summary>
	public static string OffAction(bool dnsOnly) =>
		dnsOnly ? L.T("«خودکار» و روشن کردن ای بوستر") : L.T("روشن کردن ای بوستر");

	public static string OnWhileOff => L.T("اشتراک روشن شد؛ حالا ای بوستر را روشن کن تا کار کند");
	public static string HomeOffLine => L.T("روشن؛ ای بوستر خاموش است، دکمه‌ی پاور را بزن");

	public static string NoFreePort => L.T("این کامپیوتر پورت شبکه‌ی آزاد ندارد (پورتش به مودم وصل است یا اصلاً پورت ندارد). اگر کامپیوتر را با وای‌فای به مودم وصل کنی، پورت آزاد می‌شود؛ یک تبدیل USB به شبکه (USB LAN) هم کار می‌کند. تا آن موقع از هات‌اسپات استفاده کن.");

	/// <summary>
	/// The steps, in words, for joining a device of the given kind by the given method.
	/// </summary>
	public static IReadOnlyList<string> Steps(string kind, string method)
	{
		// The name comes from Kinds, so the "playstation" and "switch" ids get Unknown here.
		var name = InLine(Kind(kind)?.Name ?? Unknown);
		var you = kind == "pc" ? L.T("کامپیوتر دیگر") : kind == "other" ? L.T("دستگاهت") : name;
		// The last step quotes the exact status text that Joined produces, so the person can
		// recognise it on this screen; "pc" and "other" pass null to get the generic phrase.
		var sees = L.F("وقتی همین‌جا نوشت «{0}»، بازی را باز کن.", Joined(kind is "pc" or "other" ? null : kind));

		// Any method other than Cable, including an unknown string, gets the hotspot steps.
		if (method == Cable)
		{
			var one = L.F("یک سر کابل شبکه را به پورت شبکه‌ی همین کامپیوتر (Ethernet) و سر دیگرش را به {0} بزن.", you);
			var turnOn = L.T("کلید «اشتراک» بالای همین صفحه را روشن کن و ای بوستر را وصل کن.");
			// Kinds without a case here, such as "other", "android" or unknown ids, get the
			// generic wired instructions.
			var set = kind switch
			{
				"ps5" => L.F("در {0} برو به Settings → Network → Settings → Set Up Internet Connection. با وصل بودن کابل، خودش از کابل استفاده می‌کند؛ اگر گزینه‌ی Set Up Wired LAN را دیدی، بزنش و همه را Automatic بگذار.", name),
				"ps4" => L.F("در {0} این‌ها را به ترتیب بزن: Settings → Network → Set Up Internet Connection → Use a LAN Cable → Easy", name),
				"xbox" => L.T("در Xbox برو به Settings → General → Network settings. با وصل بودن کابل، خودش از کابل استفاده می‌کند."),
				"pc" => L.T("در آن کامپیوتر کاری لازم نیست؛ اینترنت را خودش از همین کامپیوتر می‌گیرد. اگر نگرفت، در تنظیمات شبکه‌ی آن، کارت شبکه‌ی سیمی را روی Automatic بگذار."),
				_ => L.T("در تنظیمات شبکه‌ی دستگاه، اتصال سیمی (LAN یا Wired) را روی Automatic بگذار."),
			};
			var connected = kind switch
			{
				"ps5" => L.T("برای امتحان: Settings → Network → Connection Status → Test Internet Connection را بزن."),
				"ps4" => L.T("در پایان، Test Internet Connection را بزن."),
				"xbox" => L.T("Test network connection را بزن."),
				_ => L.T("یک صفحه‌ی وب را در آن باز کن تا ببینی اینترنت دارد."),
			};
			// Cable gives five steps, in this order: plug in, switch on, device settings, test,
			// wait for the joined text.
			return [one, turnOn, set, connected, sees];
		}

		var turnOnHotspot = L.T("کلید «اشتراک» بالای همین صفحه را روشن کن و ای بوستر را وصل کن. ای بوستر خودش هات‌اسپات ویندوز را روشن می‌کند و نام و رمزش را همین‌جا می‌نویسد.");
		var join = kind switch
		{
			"ps5" => L.F("در {0} برو به Settings → Network → Settings → Set Up Internet Connection، بعد نام هات‌اسپات را انتخاب کن و رمز را بزن.", name),
			"ps4" => L.F("در {0} برو به Settings → Network → Set Up Internet Connection → Use Wi-Fi → Easy، بعد نام هات‌اسپات را انتخاب کن و رمز را بزن.", name),
			"xbox" => L.T("در Xbox برو به Settings → General → Network settings → Set up wireless network، بعد نام هات‌اسپات را انتخاب کن و رمز را بزن."),
			"pc" => L.T("در آن کامپیوتر روی آیکون وای‌فای پایین صفحه بزن، نام هات‌اسپات را انتخاب کن، Connect را بزن و رمز را بنویس."),
			"android" => L.T("در گوشی Android برو به Settings → Wi-Fi (در بعضی گوشی‌ها Connections → Wi-Fi)، بعد نام هات‌اسپات را انتخاب کن و رمز را بزن."),
			"iphone" => L.T("در iPhone یا iPad برو به Settings → Wi-Fi، بعد نام هات‌اسپات را انتخاب کن و رمز را بزن."),
			_ => L.T("در تنظیمات وای‌فای دستگاه، نام هات‌اسپات را انتخاب کن و رمز را بزن."),
		};
		// Hotspot gives four steps: switch on, join the hotspot, reset any manual proxy or DNS,
		// wait for the joined text.
		return [turnOnHotspot, join, L.T("تنظیم دیگری لازم نیست؛ اگر قبلاً پراکسی یا DNS دستی گذاشته‌ای، آن‌ها را روی Automatic برگردان."), sees];
	}

	/// <summary>
	/// Formats with the invariant culture first, so Fmt.PersianDigits always receives plain ASCII
	/// digits.
	/// </summary>
	public static string Fa(int n) => Fmt.PersianDigits(n.ToString(CultureInfo.InvariantCulture));
}
