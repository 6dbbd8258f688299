/*
 * Stand-in for the client's API server, which can't be had; in-memory; loopback only.
 * The Store is all the stand-in knows: users, sessions, codes, tickets, videos, payments... The
 * seed (servers, locations, plans, videos, games, announcements) is only the initial state; every
 * reply is built from the state as the calls have left it. Images are drawn here as small PNGs.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ApiStub;

public sealed class User {
    public string Id = "", First = "", Last = "", Phone = "", Hash = "", Salt = "", RefCode = "", Uuid = Guid.NewGuid().ToString();
    public string? Email, ReferredBy, HealthDone;
    public byte[]? Avatar;
    public long? AvatarVersion;
    public DateTime Created, TrialEnds;
    public long TrialBytes = 2L << 30, Used;
    public int Invited;
    public bool HealthTester;
    public JsonObject? NameWarning, Block;
    public readonly List<Device> Devices = [];
    public readonly List<(string Ip, DateTime At)> DnsIps = [];
}

public sealed class Device {
    public string Id = Guid.NewGuid().ToString("N"), InstallId = "", Name = "", Platform = "windows", AppVersion = "";
    public DateTime Created = DateTime.UtcNow, LastSeen = DateTime.UtcNow;
}

public sealed class Ticket {
    public string Id = Guid.NewGuid().ToString(), UserId = "", Subject = "", Status = "open";
    public DateTime Created = DateTime.UtcNow, Last = DateTime.UtcNow;
    public readonly List<Msg> Messages = [];
}

public sealed record Msg(string Id, bool FromAdmin, string Body, DateTime At, List<(string Id, byte[] Data, string Mime)> Images);

public sealed record Video(string Id, string Title, string Caption, string Kind, string Src, string Thumb, int Duration, int W, int H,
    DateTime Published) {
    public readonly HashSet<string> Likes = [];
}

public sealed class Comment {
    public string Id = Guid.NewGuid().ToString(), VideoId = "", UserId = "", Body = "";
    public string? ParentId;
    public DateTime At = DateTime.UtcNow;
    public bool Deleted;
    public readonly HashSet<string> Likes = [];
}

public sealed record Srv(string Id, string Name, string Location, string Cc, string Host, string Key) { public bool Online = true; }
public sealed record Loc(string Id, string Name, string Cc, string[] Servers, string? MinTier, bool Auto);
public sealed record Plan(string Id, string Slug, string Name, string Tier, long Price, long Bytes, int Days, int Discount, string Color,
    bool Unlimited, string Description);
/// <summary>A payment stays pending: billing through the stand-in never answers paid.</summary>
public sealed record Payment(string Id, string UserId, string PlanId, string PlanName, long Amount, DateTime At) { public string Status => "pending"; }
public sealed record GameReq(string Id, string UserId, string Name, DateTime At) { public string Status = "new"; }

public sealed class Store {
    public const int MaxDevices = 2, MaxDnsIps = 2, CodeSeconds = 60, VatPercent = 10, InvitePercent = 10;
    public readonly Dictionary<string, User> Users = [];
    public readonly Dictionary<string, (User U, Device D)> Sessions = [];
    public readonly Dictionary<string, (string Answer, DateTime Until)> Captchas = [];
    /// <summary>Codes by "purpose|destination": register|phone, reset|phone-or-email, email|address, captcha|captcha:id.</summary>
    public readonly Dictionary<string, (string Code, DateTime At, int Tries)> Codes = [];
    public readonly Dictionary<string, (JsonObject Form, string Phone)> Pendings = [];
    public readonly List<Ticket> Tickets = [];
    public readonly List<Video> Videos = [];
    public readonly List<Comment> Comments = [];
    public readonly List<Payment> Payments = [];
    public readonly List<GameReq> GameRequests = [];
    public readonly Dictionary<string, string> Addresses = [];
    public readonly Dictionary<string, (byte[] Data, string Mime)> Media = [];
    public readonly Dictionary<string, JsonObject> Releases = [];
    public readonly Dictionary<string, int> DiscountCodes = new(StringComparer.OrdinalIgnoreCase) { ["WELCOME10"] = 10, ["GAMER25"] = 25 };
    public readonly JsonObject Reports = new() { ["problems"] = new JsonArray(), ["matches"] = new JsonArray(), ["searches"] = new JsonArray(), ["health"] = new JsonArray() };
    public readonly List<JsonObject> Announcements = [];
    public readonly List<Srv> Servers = [];
    public readonly List<Loc> Locations = [];
    public readonly List<Plan> Plans = [];
    public readonly JsonArray Games, Gates, HealthTargets, DnsServers = new("198.51.100.53", "198.51.100.54");
    public readonly JsonObject Auto, Terms;
    public readonly DateTime SaleEnds = DateTime.UtcNow.AddDays(14);
    public readonly string HealthRun = "run-" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>Caller address prefix → ISP key and name, for /client/isp.</summary>
    public readonly List<(string Prefix, string Key, string Name)> Isps = [("127.", "tci", "مخابرات"), ("::1", "tci", "مخابرات"), ("10.", "mci", "همراه اول")];

    public Store() {
        foreach (var (id, name, loc, cc, host) in new[] {
                ("de-1", "Frankfurt 1", "Germany", "DE", "127.0.0.11"), ("de-2", "Frankfurt 2", "Germany", "DE", "127.0.0.12"),
                ("tr-1", "Istanbul 1", "Turkey", "TR", "127.0.0.21"), ("ae-1", "Dubai 1", "UAE", "AE", "127.0.0.31") })
            Servers.Add(new Srv(id, name, loc, cc, host, Key()));
        Locations.Add(new Loc("loc-de", "آلمان", "DE", ["de-1", "de-2"], null, true));
        Locations.Add(new Loc("loc-tr", "ترکیه", "TR", ["tr-1"], null, true));
        Locations.Add(new Loc("loc-ae", "امارات", "AE", ["ae-1"], "gold", false));
        Plans.Add(new Plan("p-silver", "silver", "نقره‌ای", "silver", 150_000, 30L << 30, 30, 0, "#9aa4b1", false, "۳۰ گیگ برای یک ماه"));
        Plans.Add(new Plan("p-gold", "gold", "طلایی", "gold", 290_000, 80L << 30, 30, 10, "#e0b44c", false, "۸۰ گیگ و لوکیشن‌های طلایی"));
        Plans.Add(new Plan("p-diamond", "diamond", "الماس", "diamond", 490_000, 1L << 50, 30, 0, "#6fc3ff", true, "نامحدود با همهٔ لوکیشن‌ها"));
        foreach (var p in Plans) Media["/media/plans/" + p.Slug + ".png"] = (Png.Solid(64, 64, p.Color), "image/png");
        var now = DateTime.UtcNow;
        foreach (var (title, kind, days) in new[] { ("پینگ eFootball با سرور آلمان", "quality", 2), ("یک مسابقهٔ کامل بدون لگ", "gameplay", 12), ("تنظیم وای‌فای برای بازی", "quality", 60) }) {
            var n = Videos.Count + 1;
            var id = Guid.NewGuid().ToString();
            var v = new Video(id, title, "ویدئوی نمونهٔ شمارهٔ " + n, kind, $"/media/videos/{id}.mp4", $"/media/videos/{id}.png",
                45 * n, 1280, 720, now.AddDays(-days));
            Videos.Add(v);
            Media[v.Src] = (RandomNumberGenerator.GetBytes(64 * 1024), "video/mp4");
            Media[v.Thumb] = (Png.Solid(160, 90, "#30405" + n), "image/png");
        }
        Games = (JsonArray)JsonNode.Parse("""
            [{"id":"efootball","name":"eFootball","windows":["eFootball.exe"],"android":["jp.konami.pesam"],"domains":["*.konami.net"]},
             {"id":"fc26","name":"EA SPORTS FC 26","windows":["FC26.exe"],"android":[],"domains":["*.ea.com"]},
             {"id":"cod","name":"Call of Duty","windows":["cod.exe"],"android":["com.activision.callofduty.shooter"],"domains":["*.callofduty.com"]}]
            """)!;
        Gates = (JsonArray)JsonNode.Parse("""
            [{"id":"g-de","kind":"gate","name":"دروازهٔ آلمان","countryCode":"DE","outbound":{"type":"vless","server":"127.0.0.41","server_port":443}},
             {"id":"dl-1","kind":"download","countryCode":"DE","outbound":{"type":"vmess","server":"127.0.0.42","server_port":8443}}]
            """)!;
        HealthTargets = [.. Servers.Select(s => (JsonNode)new JsonObject { ["key"] = s.Id, ["name"] = s.Name, ["host"] = s.Host, ["tcp"] = new JsonArray(443, 27016) })];
        Auto = JsonNode.Parse("""
            {"policy":2,"download":{"enabled":true,"startKbps":3000,"startSeconds":20,"quietKbps":200,"quietSeconds":30},"game":{"kinds":["location","gate"]}}
            """)!.AsObject();
        Auto["dns"] = new JsonObject { ["servers"] = DnsServers.DeepClone() };
        Terms = JsonNode.Parse("""
            {"terms":{"version":2,"updated":"1404-07-01","sections":[
              {"id":"use","title":"استفاده از سرویس","paragraphs":["سرویس فقط برای بهبود اتصال بازی است.","هر حساب برای استفادهٔ شخصی است."]},
              {"id":"pay","title":"پرداخت و بازگشت وجه","paragraphs":["مبلغ اشتراک پس از پرداخت موفق فعال می‌شود."]}]}}
            """)!.AsObject();
        Announcements.Add(new JsonObject { ["id"] = "a-welcome", ["kind"] = "info", ["title"] = "به ای بوستر خوش آمدی", ["body"] = "برای شروع یک لوکیشن انتخاب کن.", ["pinned"] = true, ["createdAt"] = Iso(now.AddDays(-3)) });
        Announcements.Add(new JsonObject { ["id"] = "a-maint", ["kind"] = "warning", ["title"] = "به‌روزرسانی سرورهای ترکیه", ["body"] = "امشب ساعت ۲ تا ۳ سرورهای ترکیه کوتاه قطع می‌شوند.", ["createdAt"] = Iso(now.AddHours(-5)),
            ["button"] = new JsonObject { ["label"] = "جزئیات", ["url"] = "https://status.example/tr" } });
        Releases["windows"] = new JsonObject { ["version"] = "1.0.0", ["url"] = "/download/eBooster-1.0.0.exe" };
        Releases["android"] = new JsonObject { ["version"] = "1.0.0", ["url"] = "/download/eBooster-1.0.0.apk" };
    }

    public static string Iso(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
    public static string? S(JsonNode? n, string key) => n?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    public static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    public static string Digits(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));
    public static string Hash(string password, string salt) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + "\n" + password)));

    /// <summary>Persian/Arabic digits to ASCII, spaces dropped.</summary>
    public static string Norm(string s) => string.Concat(s.Trim().Select(c => c is >= '۰' and <= '۹' ? (char)('0' + c - '۰') : c is >= '٠' and <= '٩' ? (char)('0' + c - '٠') : c))
        .Replace(" ", "");

    /// <summary>A mobile number in the forms the client accepts (0098…, +98…, 98…, 09… or ten digits from 9) as 09…, else null.</summary>
    public static string? Mobile(string s) => Regex.Match(Norm(s), @"^(?:\+98|0098|98|0)?(9\d{9})$") is { Success: true } m ? "0" + m.Groups[1].Value : null;

    public User? Find(string identifier) {
        var id = Mobile(identifier) ?? Norm(identifier);
        return Users.Values.FirstOrDefault(u => u.Phone == id || u.Email != null && string.Equals(u.Email, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A fresh code for a destination; the newest is what /_stub/last-code shows.</summary>
    public string NewCode(string purpose, string to) {
        var code = Digits(purpose == "captcha" ? 5 : 6);
        Codes[purpose + "|" + to] = (code, DateTime.UtcNow, 0);
        return code;
    }

    /// <summary>Checks and spends a code; five wrong tries spend it too.</summary>
    public void UseCode(string purpose, string to, string? code, string field = "code") {
        var key = purpose + "|" + to;
        if (!Codes.TryGetValue(key, out var c) || DateTime.UtcNow - c.At > TimeSpan.FromMinutes(10))
            throw new Fail(422, "code_expired", "کد منقضی شده؛ کد تازه بگیر", field);
        if (Norm(code ?? "") != c.Code) {
            if (c.Tries + 1 >= 5) Codes.Remove(key); else Codes[key] = c with { Tries = c.Tries + 1 };
            throw new Fail(422, "code_wrong", "کد درست نیست", field);
        }
        Codes.Remove(key);
    }

    public void CheckCaptcha(string? id, string? answer) {
        if (id is null || !Captchas.Remove(id, out var c) || c.Until < DateTime.UtcNow)
            throw new Fail(422, "captcha_expired", "کد امنیتی منقضی شده؛ کد تازه بگیر", "captcha");
        if (Norm(answer ?? "") != c.Answer) throw new Fail(422, "captcha_wrong", "کد امنیتی درست نیست", "captcha");
    }

    public string Status(User u) => u.Used >= u.TrialBytes ? "exhausted" : DateTime.UtcNow >= u.TrialEnds ? "expired" : "active";
    public bool HasPackage(User u) => Status(u) == "active";

    public JsonObject Traffic(User u) => new() {
        ["totalBytes"] = u.TrialBytes, ["usedBytes"] = Math.Min(u.Used, u.TrialBytes), ["remainingBytes"] = Math.Max(0, u.TrialBytes - u.Used),
        ["expiresAt"] = Iso(u.TrialEnds), ["status"] = Status(u), ["trial"] = true, ["unlimited"] = false, ["periodStartsAt"] = Iso(u.Created)
    };

    /// <summary>The package alert the account carries: low under a tenth left, or ended.</summary>
    public JsonObject? Alert(User u) {
        var st = Status(u);
        var kind = st != "active" ? st : u.TrialBytes - u.Used < u.TrialBytes / 10 ? "low" : null;
        if (kind is null) return null;
        return new JsonObject {
            ["id"] = $"{kind}-{u.Id}-{u.TrialEnds.Ticks}", ["kind"] = kind,
            ["title"] = kind switch { "low" => "حجم بسته‌ات رو به پایان است", "exhausted" => "حجم بسته‌ات تمام شد", _ => "مهلت بسته‌ات تمام شد" },
            ["message"] = "برای ادامهٔ بازی بدون قطعی، اشتراک بگیر."
        };
    }

    public static JsonObject BlockJson(JsonObject b) => new() {
        ["blocked"] = true, ["message"] = S(b, "message"), ["nameBlock"] = b["nameBlock"]?.DeepClone() ?? false,
        ["renameToken"] = S(b, "renameToken"), ["pending"] = b["pending"]?.DeepClone()
    };

    public JsonObject Account(User u, Device? d, string site) => new() {
        ["user"] = new JsonObject { ["id"] = u.Id, ["firstName"] = u.First, ["lastName"] = u.Last, ["identifier"] = u.Phone },
        ["traffic"] = Traffic(u),
        ["device"] = d is null ? null : new JsonObject { ["id"] = d.Id, ["name"] = d.Name },
        ["links"] = new JsonObject { ["dashboard"] = site + "/dashboard", ["register"] = site + "/register", ["forgot"] = site + "/forgot-password" },
        ["email"] = u.Email,
        ["subscription"] = new JsonObject { ["active"] = false, ["subscriber"] = false, ["planTier"] = null, ["planName"] = null, ["expiresAt"] = null },
        ["referral"] = new JsonObject { ["code"] = u.RefCode, ["url"] = site + "/r/" + u.RefCode, ["percent"] = InvitePercent, ["invited"] = u.Invited, ["discounts"] = 0 },
        ["avatar"] = u.AvatarVersion is { } v ? new JsonObject { ["version"] = v } : null,
        ["health"] = u.HealthTester ? new JsonObject { ["pending"] = u.HealthDone == HealthRun ? null : HealthRun } : null,
        ["nameWarning"] = u.NameWarning?.DeepClone(),
        ["packageAlert"] = Alert(u)
    };

    public JsonObject DeviceList(User u, Device? current) => new() {
        ["maxDevices"] = MaxDevices,
        ["devices"] = new JsonArray([.. u.Devices.Select(d => (JsonNode)new JsonObject {
            ["id"] = d.Id, ["name"] = d.Name, ["platform"] = d.Platform, ["appVersion"] = d.AppVersion,
            ["createdAt"] = Iso(d.Created), ["lastSeenAt"] = Iso(d.LastSeen), ["current"] = d == current })])
    };

    /// <summary>A new session; an install that already has a device row keeps it.</summary>
    public string SignIn(User u, JsonNode? device) {
        var install = S(device, "installId") ?? "";
        var d = u.Devices.FirstOrDefault(x => install.Length > 0 && x.InstallId == install);
        if (d is null) u.Devices.Add(d = new Device { InstallId = install });
        d.Name = S(device, "name") ?? d.Name;
        d.Platform = S(device, "platform") == "android" ? "android" : "windows";
        d.AppVersion = S(device, "appVersion") ?? "";
        d.LastSeen = DateTime.UtcNow;
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Sessions[token] = (u, d);
        return token;
    }

    public void RemoveDevice(User u, Device d) {
        u.Devices.Remove(d);
        foreach (var t in Sessions.Where(s => s.Value.D == d).Select(s => s.Key).ToList()) Sessions.Remove(t);
    }

    public JsonObject TicketJson(Ticket t) => new() {
        ["id"] = t.Id, ["subject"] = t.Subject, ["status"] = t.Status, ["createdAt"] = Iso(t.Created), ["lastMessageAt"] = Iso(t.Last)
    };

    public JsonObject Thread(Ticket t) => new() {
        ["ticket"] = TicketJson(t),
        ["messages"] = new JsonArray([.. t.Messages.Select(m => (JsonNode)new JsonObject {
            ["id"] = m.Id, ["fromAdmin"] = m.FromAdmin, ["author"] = m.FromAdmin ? "پشتیبانی" : "تو", ["body"] = m.Body, ["createdAt"] = Iso(m.At),
            ["images"] = new JsonArray([.. m.Images.Select(i => (JsonNode)new JsonObject { ["id"] = i.Id, ["mime"] = i.Mime, ["bytes"] = i.Data.Length })]) })])
    };

    public string Author(string userId) => Users.TryGetValue(userId, out var u) ? $"{u.First} {u.Last}".Trim() : "";

    public JsonObject CommentJson(Comment c, string me, int depth) => new() {
        ["id"] = c.Id, ["parentId"] = c.ParentId, ["depth"] = depth, ["deleted"] = c.Deleted,
        ["author"] = c.Deleted ? null : Author(c.UserId), ["mine"] = !c.Deleted && c.UserId == me,
        ["body"] = c.Deleted ? null : c.Body, ["likes"] = c.Deleted ? 0 : c.Likes.Count, ["liked"] = !c.Deleted && c.Likes.Contains(me),
        ["createdAt"] = Iso(c.At),
        ["replies"] = new JsonArray([.. Comments.Where(r => r.ParentId == c.Id).Select(r => (JsonNode)CommentJson(r, me, depth + 1))])
    };

    public int Depth(Comment c) => c.ParentId is null ? 0 : 1 + Depth(Comments.First(x => x.Id == c.ParentId));

    public JsonObject VideoJson(Video v, string me) => new() {
        ["id"] = v.Id, ["title"] = v.Title, ["caption"] = v.Caption, ["kind"] = v.Kind, ["src"] = v.Src, ["thumb"] = v.Thumb,
        ["durationSec"] = v.Duration, ["width"] = v.W, ["height"] = v.H, ["bytes"] = Media[v.Src].Data.Length, ["publishedAt"] = Iso(v.Published),
        ["likes"] = v.Likes.Count, ["comments"] = Comments.Count(c => c.VideoId == v.Id && !c.Deleted), ["liked"] = v.Likes.Contains(me)
    };

    /// <summary>One tunnel config for a server and a client key; the client's address is kept per key.</summary>
    public JsonObject Config(Srv s, string publicKey, string? role) {
        if (!Addresses.TryGetValue(publicKey, out var addr)) Addresses[publicKey] = addr = $"10.66.{1 + Addresses.Count / 250}.{2 + Addresses.Count % 250}";
        var seed = s.Id.Aggregate(7, (h, c) => h * 31 + c) & 0x7fff;
        return new JsonObject {
            ["serverId"] = s.Id, ["name"] = s.Name, ["server"] = s.Name, ["host"] = s.Host, ["publicKey"] = s.Key, ["address"] = addr,
            ["dns"] = "10.66.0.1", ["mtu"] = 1280, ["awgPort"] = 27016, ["altPorts"] = new JsonArray(443, 8443), ["role"] = role,
            ["awg"] = new JsonObject { ["Jc"] = "4", ["Jmin"] = "40", ["Jmax"] = "70", ["S1"] = (seed % 100).ToString(), ["S2"] = (seed % 90 + 5).ToString(),
                ["H1"] = (seed * 3 + 1).ToString(), ["H2"] = (seed * 5 + 2).ToString(), ["H3"] = (seed * 7 + 3).ToString(), ["H4"] = (seed * 11 + 4).ToString() },
            ["fec"] = new JsonObject { ["port"] = 29900, ["key"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(publicKey + s.Id)))[..16] }
        };
    }
}

/// <summary>Tiny PNG writer: solid tiles for seed images and the digit captcha.</summary>
public static class Png {
    static readonly string[] Font = ["111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
        "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111"];

    public static byte[] Solid(int w, int h, string hex) {
        var c = Convert.FromHexString(hex.TrimStart('#').PadRight(6, '0')[..6]);
        return Encode(w, h, 2, (x, y) => c);
    }

    /// <summary>The digits in a 3×5 font scaled by 8, on a noisy grey ground.</summary>
    public static byte[] Captcha(string digits, int w = 180, int h = 60) {
        var noise = RandomNumberGenerator.GetBytes(w * h);
        int left = (w - (digits.Length * 32 - 8)) / 2, top = (h - 40) / 2;
        return Encode(w, h, 0, (x, y) => {
            int cx = x - left, cy = y - top, i = cx / 32, col = cx % 32 / 8, row = cy / 8;
            bool ink = cx >= 0 && cy >= 0 && i < digits.Length && col < 3 && row < 5 && Font[digits[i] - '0'][row * 3 + col] == '1';
            return [(byte)(ink ? 30 + noise[y * w + x] % 40 : 190 + noise[y * w + x] % 60)];
        });
    }

    static byte[] Encode(int w, int h, int colorType, Func<int, int, byte[]> px) {
        using var raw = new MemoryStream();
        for (var y = 0; y < h; y++) {
            raw.WriteByte(0);
            for (var x = 0; x < w; x++) raw.Write(px(x, y));
        }
        using var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        ihdr[8] = 8; ihdr[9] = (byte)colorType;
        Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data) {
        var head = new byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        s.Write(head);
        s.Write(data);
        var crc = 0xFFFFFFFFu;
        foreach (var b in head.Skip(4).Concat(data)) {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        var tail = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(tail, ~crc);
        s.Write(tail);
    }
}
