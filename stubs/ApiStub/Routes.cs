/*
 * Stand-in for the client's API server, which can't be had; in-memory; loopback only.
 * Every /api/v1 path the client calls, in the shapes its parsers read, plus the stand-in-only
 * /_stub paths listed at the top of Server.cs. Billing answers unpaid: a pay start only records a
 * pending payment, and nothing here ever marks one paid.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ApiStub;

public static class Routes {
    const string C = "/api/v1/client";
    const int MaxImage = 1024 * 1024;

    public static void Map(WebApplication app, Store st) {
        void On(string method, string pattern, Func<Ctx, object?> h) => app.On(st, method, pattern, h);
        JsonObject Ok() => new() { ["ok"] = true };

        // ---- sign-in, sign-up, password ----
        On("POST", C + "/captcha", c => {
            foreach (var old in st.Captchas.Where(k => k.Value.Until < DateTime.UtcNow).Select(k => k.Key).ToList()) st.Captchas.Remove(old);
            var id = Guid.NewGuid().ToString("N");
            var answer = st.NewCode("captcha", "captcha:" + id);
            st.Captchas[id] = (answer, DateTime.UtcNow.AddMinutes(5));
            return new JsonObject { ["id"] = id, ["image"] = "data:image/png;base64," + Convert.ToBase64String(Png.Captcha(answer)),
                ["width"] = 180, ["height"] = 60, ["expiresIn"] = 300 };
        });
        On("POST", C + "/register/start", c => {
            Name(c, "firstName"); Name(c, "lastName");
            var phone = Phone(c.Str("phone"));
            var email = c.Str("email") is { Length: > 0 } e ? Email(e) : null;
            Password(c.Str("password"));
            var referrer = c.Str("ref") is { Length: > 0 } r
                ? st.Users.Values.FirstOrDefault(u => u.RefCode == r.Trim().ToUpperInvariant()) ?? throw new Fail(422, "bad_ref", "کد دعوت پیدا نشد", "ref") : null;
            st.CheckCaptcha(c.Str("captchaId"), c.Str("captcha"));
            if (st.Find(phone) is not null) throw new Fail(409, "phone_taken", "با این شماره قبلاً ثبت‌نام شده؛ وارد شو", "phone");
            if (email is not null && st.Find(email) is not null) throw new Fail(409, "email_taken", "این ایمیل برای حساب دیگری است", "email");
            var pid = Guid.NewGuid().ToString("N");
            st.Pendings[pid] = ((JsonObject)c.Body!.DeepClone(), phone);
            st.NewCode("register", phone);
            return new JsonObject { ["pendingId"] = pid, ["channel"] = "sms", ["maskedIdentifier"] = phone[..4] + "***" + phone[^3..], ["resendIn"] = Store.CodeSeconds };
        });
        On("POST", C + "/register/resend", c => {
            Resend(st, "register", Pending(c).Phone);
            return new JsonObject { ["resendIn"] = Store.CodeSeconds };
        });
        On("POST", C + "/register/verify", c => {
            var (form, phone) = Pending(c);
            st.UseCode("register", phone, c.Str("code"));
            st.Pendings.Remove(c.Str("pendingId")!);
            if (st.Find(phone) is not null) throw new Fail(409, "phone_taken", "با این شماره قبلاً ثبت‌نام شده؛ وارد شو", "phone");
            var now = DateTime.UtcNow;
            var u = new User {
                Id = "u" + (st.Users.Count + 1), First = Clean(Store.S(form, "firstName")), Last = Clean(Store.S(form, "lastName")), Phone = phone,
                Email = Store.S(form, "email") is { Length: > 0 } e ? e.Trim().ToLowerInvariant() : null, Salt = Store.Key(), Created = now,
                TrialEnds = now.AddDays(7), RefCode = "EB" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(3))
            };
            u.Hash = Store.Hash(Store.S(form, "password")!, u.Salt);
            if (Store.S(form, "ref") is { Length: > 0 } r && st.Users.Values.FirstOrDefault(x => x.RefCode == r.Trim().ToUpperInvariant()) is { } by) {
                by.Invited++;
                u.ReferredBy = by.Id;
            }
            st.Users[u.Id] = u;
            return Session(c, u);
        });
        On("POST", C + "/login", c => {
            var u = st.Find(c.Need("identifier", "شماره موبایل یا ایمیل را بنویس"));
            if (u is null || Store.Hash(c.Str("password") ?? "", u.Salt) != u.Hash)
                throw new Fail(401, "invalid_credentials", "شماره، ایمیل یا رمز عبور درست نیست");
            if (u.Block is { } b) throw new Fail(403, "account_blocked", Store.S(b, "message") ?? "حساب مسدود است", null, Store.BlockJson(b));
            var install = Store.S(c.Body?["device"], "installId") ?? "";
            if (!u.Devices.Any(d => install.Length > 0 && d.InstallId == install)) {
                if (c.Str("replaceDeviceId") is { } rep)
                    st.RemoveDevice(u, u.Devices.FirstOrDefault(d => d.Id == rep) ?? throw new Fail(404, "device_not_found", "آن دستگاه دیگر در حساب نیست"));
                if (u.Devices.Count >= Store.MaxDevices)
                    throw new Fail(403, "device_limit", $"این حساب روی {Store.MaxDevices} دستگاه فعال است", null, st.DeviceList(u, null));
            }
            return Session(c, u);
        });
        On("POST", C + "/logout", c => {
            var (u, d) = c.Auth(evenBlocked: true);
            st.RemoveDevice(u, d);
            return Ok();
        });
        On("POST", C + "/password/forgot", c => {
            var id = c.Need("identifier", "شماره موبایل یا ایمیل را بنویس");
            st.CheckCaptcha(c.Str("captchaId"), c.Str("captcha"));
            var u = st.Find(id) ?? throw new Fail(404, "not_found", "حسابی با این مشخصات پیدا نشد", "identifier");
            var email = Store.Norm(id).Contains('@');
            Resend(st, "reset", email ? u.Email! : u.Phone);
            return new JsonObject { ["channel"] = email ? "email" : "sms", ["resendIn"] = Store.CodeSeconds };
        });
        On("POST", C + "/password/reset", c => {
            var id = c.Need("identifier", "شماره موبایل یا ایمیل را بنویس");
            var u = st.Find(id) ?? throw new Fail(404, "not_found", "حسابی با این مشخصات پیدا نشد", "identifier");
            var pw = Password(c.Str("password"));
            st.UseCode("reset", Store.Norm(id).Contains('@') ? u.Email! : u.Phone, c.Str("code"));
            u.Salt = Store.Key();
            u.Hash = Store.Hash(pw, u.Salt);
            foreach (var t in st.Sessions.Where(s => s.Value.U == u).Select(s => s.Key).ToList()) st.Sessions.Remove(t);
            return Ok();
        });

        // ---- account ----
        On("GET", C + "/account", c => { var (u, d) = c.Auth(); return st.Account(u, d, c.Site); });
        On("POST", C + "/account/name", c => {
            var u = c.User;
            if (u.NameWarning is null) throw new Fail(403, "name_change_closed", "تغییر نام فقط با هشدار نام باز است");
            var (first, last) = (Name(c, "firstName"), Name(c, "lastName"));
            (u.First, u.Last, u.NameWarning) = (first, last, null);
            return new JsonObject { ["user"] = new JsonObject { ["firstName"] = u.First, ["lastName"] = u.Last } };
        });
        On("POST", C + "/blocked-name", c => {
            var token = c.Str("token") ?? "";
            var u = st.Users.Values.FirstOrDefault(x => token.Length > 0 && Store.S(x.Block, "renameToken") == token && x.Block?["nameBlock"]?.GetValue<bool>() == true)
                ?? throw new Fail(404, "not_found", "این درخواست دیگر معتبر نیست؛ دوباره وارد شو");
            u.Block!["pending"] = new JsonObject { ["firstName"] = Name(c, "firstName"), ["lastName"] = Name(c, "lastName"), ["at"] = Store.Iso(DateTime.UtcNow) };
            return Store.BlockJson(u.Block);
        });
        On("GET", C + "/avatar", c => c.User.Avatar is { } a ? Results.Bytes(a, "image/jpeg") : throw new Fail(404, "not_found", "عکسی نیست"));
        On("PUT", C + "/avatar", c => {
            var u = c.User;
            var img = Decode(c.Str("image"), "image");
            if (Mime(img) != "image/jpeg") throw new Fail(422, "bad_image", "عکس باید JPEG باشد", "image");
            (u.Avatar, u.AvatarVersion) = (img, (u.AvatarVersion ?? 0) + 1);
            return new JsonObject { ["avatar"] = new JsonObject { ["version"] = u.AvatarVersion } };
        });
        On("DELETE", C + "/avatar", c => {
            var u = c.User;
            (u.Avatar, u.AvatarVersion) = (null, null);
            return new JsonObject { ["avatar"] = null };
        });
        On("POST", C + "/account/email/start", c => {
            var u = c.User;
            var email = Email(c.Str("email"));
            if (st.Find(email) is { } other && other != u) throw new Fail(409, "email_taken", "این ایمیل برای حساب دیگری است", "email");
            Resend(st, "email", email);
            return new JsonObject { ["sent"] = true, ["channel"] = "email", ["resendIn"] = Store.CodeSeconds };
        });
        On("POST", C + "/account/email/verify", c => {
            var u = c.User;
            var email = Email(c.Str("email"));
            st.UseCode("email", email, c.Str("code"));
            u.Email = email;
            return new JsonObject { ["email"] = email };
        });
        On("GET", C + "/devices", c => { var (u, d) = c.Auth(); return st.DeviceList(u, d); });
        On("DELETE", C + "/devices/{id}", c => {
            var (u, d) = c.Auth();
            st.RemoveDevice(u, u.Devices.FirstOrDefault(x => x.Id == c.Id()) ?? throw new Fail(404, "not_found", "این دستگاه در حساب نیست"));
            return st.DeviceList(u, d);
        });

        // ---- plans and payment (never paid) ----
        On("GET", "/api/v1/plans", c => new JsonObject {
            ["purchaseEnabled"] = true, ["termsUrl"] = "/terms", ["vatPercent"] = Store.VatPercent,
            ["plans"] = new JsonArray([.. st.Plans.Select(p => (JsonNode)new JsonObject {
                ["id"] = p.Id, ["slug"] = p.Slug, ["name"] = p.Name, ["tier"] = p.Tier, ["priceToman"] = p.Price, ["trafficBytes"] = p.Bytes,
                ["days"] = p.Days, ["description"] = p.Description, ["imageUrl"] = "/media/plans/" + p.Slug + ".png", ["discountPercent"] = p.Discount,
                ["finalPriceToman"] = p.Price - p.Price * p.Discount / 100, ["discountEndsAt"] = p.Discount > 0 ? Store.Iso(st.SaleEnds) : null,
                ["kind"] = "game", ["unlimited"] = p.Unlimited, ["color"] = p.Color })])
        });
        On("GET", "/api/v1/terms", c => st.Terms.DeepClone());
        On("GET", C + "/pay/quote", c => Quote(st, c.User, PlanOf(st, c.Q("planId")), c.Q("code")));
        On("POST", C + "/pay/start", c => {
            var u = c.User;
            var q = Quote(st, u, PlanOf(st, c.Str("planId")), c.Str("code"));
            var version = st.Terms["terms"]!["version"]!.GetValue<int>();
            // A client that could not load the terms sends no version; only a given, stale one is refused.
            if (c.Body?["termsVersion"] is JsonValue tv && (!tv.TryGetValue<int>(out var v) || v != version))
                throw new Fail(409, "terms_required", "اول قوانین تازه را بخوان و بپذیر", "terms", new JsonObject { ["termsVersion"] = version });
            var pay = new Payment(Guid.NewGuid().ToString("N"), u.Id, q["planId"]!.GetValue<string>(), q["planName"]!.GetValue<string>(),
                q["totalToman"]!.GetValue<long>(), DateTime.UtcNow);
            st.Payments.Add(pay);
            return new JsonObject { ["paymentId"] = pay.Id, ["url"] = "https://gateway.invalid/pay/" + pay.Id, ["amountToman"] = pay.Amount };
        });
        On("GET", C + "/pay/{id}", c => {
            var u = c.User;
            var p = st.Payments.FirstOrDefault(x => x.Id == c.Id() && x.UserId == u.Id) ?? throw new Fail(404, "not_found", "پرداخت پیدا نشد");
            return new JsonObject { ["payment"] = new JsonObject { ["id"] = p.Id, ["status"] = p.Status, ["planName"] = p.PlanName,
                ["amountToman"] = p.Amount, ["refNumber"] = null, ["createdAt"] = Store.Iso(p.At) } };
        });

        // ---- servers, locations, configs, gates, policy ----
        On("GET", C + "/locations", c => {
            c.Auth();
            var all = c.Q("locked") == "1";
            return new JsonObject { ["locations"] = new JsonArray([.. st.Locations.Where(l => all || l.MinTier is null).Select(l => {
                var members = st.Servers.Where(s => l.Servers.Contains(s.Id)).ToList();
                var access = new JsonObject { ["minTier"] = l.MinTier, ["locked"] = l.MinTier is not null };
                return (JsonNode)new JsonObject { ["id"] = l.Id, ["name"] = l.Name, ["countryCode"] = l.Cc, ["host"] = members[0].Host,
                    ["online"] = members.Any(s => s.Online), ["servers"] = new JsonArray([.. members.Select(s => (JsonNode)s.Id)]),
                    ["access"] = access, ["auto"] = l.Auto };
            })]) };
        });
        On("GET", C + "/servers", c => {
            c.Auth();
            return new JsonObject { ["servers"] = new JsonArray([.. st.Servers.Select(s => (JsonNode)new JsonObject {
                ["id"] = s.Id, ["name"] = s.Name, ["location"] = s.Location, ["countryCode"] = s.Cc, ["host"] = s.Host, ["online"] = s.Online })]) };
        });
        On("POST", C + "/servers/{id}/config", c => {
            var u = c.User;
            var s = st.Servers.FirstOrDefault(x => x.Id == c.Id()) ?? throw new Fail(404, "not_found", "این سرور دیگر نیست");
            if (st.Locations.FirstOrDefault(l => l.Servers.Contains(s.Id)) is { MinTier: { } tier }) Locked(tier);
            Refuse(st, u);
            if (!s.Online) throw new Fail(503, "server_offline", "این سرور الان در دسترس نیست");
            return st.Config(s, PublicKey(c), null);
        });
        On("POST", C + "/locations/{id}/configs", c => {
            var u = c.User;
            var l = st.Locations.FirstOrDefault(x => x.Id == c.Id()) ?? throw new Fail(404, "not_found", "این لوکیشن دیگر نیست");
            if (l.MinTier is { } tier) Locked(tier);
            Refuse(st, u);
            var key = PublicKey(c);
            var up = st.Servers.Where(s => l.Servers.Contains(s.Id) && s.Online).ToList();
            if (up.Count == 0) throw new Fail(503, "server_offline", "سرورهای این لوکیشن الان در دسترس نیستند");
            return new JsonObject { ["configs"] = new JsonArray([.. up.Select((s, i) => (JsonNode)st.Config(s, key, i == 0 ? "primary" : "backup"))]),
                ["primaryRetrySeconds"] = 300 };
        });
        On("GET", C + "/gates", c => {
            var u = c.User;
            return new JsonObject { ["enabled"] = st.HasPackage(u), ["gates"] = new JsonArray([.. st.Gates.Select(g => {
                var o = g!.DeepClone().AsObject();
                o["outbound"]!["uuid"] = u.Uuid;
                return (JsonNode)o;
            })]) };
        });
        On("GET", C + "/auto", c => { c.Auth(); return st.Auto.DeepClone(); });
        On("GET", C + "/games", c => { c.Auth(); return new JsonObject { ["games"] = st.Games.DeepClone() }; });
        On("GET", C + "/isp", c => {
            c.Auth();
            var hit = st.Isps.FirstOrDefault(i => c.Ip?.StartsWith(i.Prefix, StringComparison.Ordinal) == true);
            return new JsonObject { ["isp"] = new JsonObject { ["key"] = hit.Key ?? "unknown", ["name"] = hit.Name ?? "" }, ["ip"] = c.Ip };
        });
        JsonObject DnsList(Ctx c, User u) => new() {
            ["servers"] = st.DnsServers.DeepClone(), ["current"] = c.Ip, ["max"] = Store.MaxDnsIps,
            ["ips"] = new JsonArray([.. u.DnsIps.Select(i => (JsonNode)new JsonObject { ["ip"] = i.Ip, ["createdAt"] = Store.Iso(i.At) })])
        };
        On("GET", C + "/dns/ips", c => DnsList(c, c.User));
        On("POST", C + "/dns/ips", c => {
            var u = c.User;
            if (!st.HasPackage(u)) throw new Fail(403, "no_package", "برای DNS بستهٔ فعال لازم است");
            var ip = c.Ip ?? throw new Fail(400, "no_ip", "آی‌پی تو معلوم نیست");
            if (!u.DnsIps.Any(i => i.Ip == ip)) {
                if (u.DnsIps.Count >= Store.MaxDnsIps) throw new Fail(409, "dns_ip_limit", "حداکثر دو آی‌پی ثبت می‌شود؛ یکی را حذف کن");
                u.DnsIps.Add((ip, DateTime.UtcNow));
            }
            return DnsList(c, u);
        });
        On("DELETE", C + "/dns/ips", c => {
            var u = c.User;
            if (u.DnsIps.RemoveAll(i => i.Ip == c.Str("ip")) == 0) throw new Fail(404, "not_found", "این آی‌پی ثبت نشده", "ip");
            return DnsList(c, u);
        });
        On("GET", C + "/health", c => {
            if (!c.User.HealthTester) throw new Fail(403, "not_tester", "این حساب آزمایشگر سلامت نیست");
            return new JsonObject { ["run"] = new JsonObject { ["id"] = st.HealthRun }, ["targets"] = st.HealthTargets.DeepClone() };
        });
        On("POST", C + "/health", c => {
            var u = c.User;
            if (!u.HealthTester) throw new Fail(403, "not_tester", "این حساب آزمایشگر سلامت نیست");
            if (c.Str("runId") != st.HealthRun) throw new Fail(409, "stale_run", "این دور تست دیگر باز نیست", "runId");
            if (c.Body?["results"] is not JsonArray) throw new Fail(400, "bad_request", "نتیجه‌ها نیامد", "results");
            Keep(st, "health", u, c.Body!);
            u.HealthDone = st.HealthRun;
            return Ok();
        });

        // ---- reports ----
        On("POST", C + "/problems", c => {
            var u = c.User;
            if (c.Body?["reports"] is not JsonArray a || a.Any(r => Store.S(r, "kind") is not ("connect" or "lost") || Store.S(r, "at") is null))
                throw new Fail(400, "bad_request", "گزارش‌ها درست نیستند", "reports");
            foreach (var r in a) Keep(st, "problems", u, r!);
            return new JsonObject { ["accepted"] = a.Count };
        });
        On("POST", C + "/matches", c => {
            var u = c.User;
            if (c.Body?["matches"] is not JsonArray a || a.Any(m => m is not JsonObject)) throw new Fail(400, "bad_request", "گزارش‌ها درست نیستند", "matches");
            if (a.Count > 100) throw new Fail(413, "too_large", "گزارش‌ها بیش از اندازه‌اند");
            foreach (var m in a) Keep(st, "matches", u, m!);
            return new JsonObject { ["accepted"] = a.Count };
        });
        On("POST", C + "/searches", c => {
            var u = c.User;
            if (c.Body?["searches"] is not JsonArray a) throw new Fail(400, "bad_request", "گزارش‌ها درست نیستند", "searches");
            if (a.Any(s => Store.S(s, "outcome") is not ("found" or "cancelled") || s?["seconds"] is not JsonValue))
                throw new Fail(422, "invalid", "گزارش جست‌وجو ناقص است", "searches");
            foreach (var s in a) Keep(st, "searches", u, s!);
            return new JsonObject { ["accepted"] = a.Count };
        });

        // ---- game requests ----
        On("GET", C + "/game-requests", c => {
            var u = c.User;
            return new JsonObject { ["requests"] = new JsonArray([.. st.GameRequests.Where(g => g.UserId == u.Id).OrderByDescending(g => g.At).Select(GameJson)]) };
        });
        On("POST", C + "/game-requests", c => {
            var u = c.User;
            var name = Clean(c.Str("name"));
            if (name.Length is < 2 or > 60) throw new Fail(422, "invalid", "اسم بازی باید بین ۲ تا ۶۰ حرف باشد", "name");
            if (st.GameRequests.Count(g => g.UserId == u.Id && g.At > DateTime.UtcNow.AddDays(-1)) >= 10)
                throw new Fail(429, "rate_limited", "امروز به اندازهٔ کافی درخواست فرستادی", null, null, 3600);
            var g = new GameReq(Guid.NewGuid().ToString("N"), u.Id, name, DateTime.UtcNow);
            st.GameRequests.Add(g);
            return new JsonObject { ["request"] = GameJson(g) };
        });

        // ---- videos and comments ----
        Video VideoOf(Ctx c) => st.Videos.FirstOrDefault(v => v.Id == c.Id()) ?? throw new Fail(404, "not_found", "این ویدئو دیگر نیست");
        Comment CommentOf(Ctx c, Video v) => st.Comments.FirstOrDefault(x => x.Id == c.Id("cid") && x.VideoId == v.Id) ?? throw new Fail(404, "not_found", "این نظر دیگر نیست");
        JsonObject Likes(HashSet<string> set, string me, bool on) {
            if (on) set.Add(me); else set.Remove(me);
            return new JsonObject { ["liked"] = on, ["likes"] = set.Count };
        }
        On("GET", C + "/videos", c => {
            var u = c.User;
            return new JsonObject { ["videos"] = new JsonArray([.. st.Videos.OrderByDescending(v => v.Published).Select(v => (JsonNode)st.VideoJson(v, u.Id))]) };
        });
        On("POST", C + "/videos/{id}/like", c => Likes(VideoOf(c).Likes, c.User.Id, true));
        On("DELETE", C + "/videos/{id}/like", c => Likes(VideoOf(c).Likes, c.User.Id, false));
        On("GET", C + "/videos/{id}/comments", c => {
            var u = c.User;
            var v = VideoOf(c);
            return new JsonObject {
                ["comments"] = new JsonArray([.. st.Comments.Where(x => x.VideoId == v.Id && x.ParentId is null).OrderByDescending(x => x.At).Select(x => (JsonNode)st.CommentJson(x, u.Id, 0))]),
                ["total"] = st.Comments.Count(x => x.VideoId == v.Id && !x.Deleted)
            };
        });
        On("POST", C + "/videos/{id}/comments", c => {
            var u = c.User;
            var v = VideoOf(c);
            var body = (c.Str("body") ?? "").Replace("\r\n", "\n").Trim();
            if (body.Length == 0) throw new Fail(422, "required", "نظرت را بنویس", "body");
            if (new System.Globalization.StringInfo(body).LengthInTextElements > 1000) throw new Fail(422, "too_long", "نظر حداکثر ۱۰۰۰ حرف می‌تواند باشد", "body");
            var parent = c.Str("parentId") is { } pid
                ? st.Comments.FirstOrDefault(x => x.Id == pid && x.VideoId == v.Id && !x.Deleted) ?? throw new Fail(404, "not_found", "نظری که به آن پاسخ دادی دیگر نیست", "parentId") : null;
            var depth = parent is null ? 0 : st.Depth(parent) + 1;
            if (depth > 8) throw new Fail(422, "too_deep", "به این نظر دیگر نمی‌شود پاسخ داد", "parentId");
            var cm = new Comment { VideoId = v.Id, UserId = u.Id, Body = body, ParentId = parent?.Id };
            st.Comments.Add(cm);
            return new JsonObject { ["comment"] = st.CommentJson(cm, u.Id, depth) };
        });
        On("DELETE", C + "/videos/{id}/comments/{cid}", c => {
            var u = c.User;
            var v = VideoOf(c);
            var cm = CommentOf(c, v);
            if (cm.UserId != u.Id || cm.Deleted) throw new Fail(403, "forbidden", "فقط نظر خودت را می‌توانی حذف کنی");
            (cm.Deleted, cm.Body) = (true, "");
            cm.Likes.Clear();
            // A deleted comment stays only while it holds replies; its emptied parents go with it.
            for (var x = cm; x is { Deleted: true } && !st.Comments.Any(r => r.ParentId == x.Id);) {
                st.Comments.Remove(x);
                x = st.Comments.FirstOrDefault(p => p.Id == x.ParentId);
            }
            return new JsonObject { ["ok"] = true, ["total"] = st.Comments.Count(x => x.VideoId == v.Id && !x.Deleted) };
        });
        On("POST", C + "/videos/{id}/comments/{cid}/like", c => {
            var me = c.User.Id;
            var cm = CommentOf(c, VideoOf(c));
            return cm.Deleted ? throw new Fail(404, "not_found", "این نظر حذف شده") : Likes(cm.Likes, me, true);
        });
        On("DELETE", C + "/videos/{id}/comments/{cid}/like", c => {
            var me = c.User.Id;
            return Likes(CommentOf(c, VideoOf(c)).Likes, me, false);
        });
        On("GET", "/media/{**path}", c => st.Media.TryGetValue("/media/" + c.Id("path"), out var m)
            ? Results.Bytes(m.Data, m.Mime, enableRangeProcessing: true) : throw new Fail(404, "not_found", "فایل پیدا نشد"));

        // ---- tickets ----
        Ticket TicketOf(Ctx c, User u) => st.Tickets.FirstOrDefault(t => t.Id == c.Id() && t.UserId == u.Id) ?? throw new Fail(404, "not_found", "این گزارش پیدا نشد");
        On("GET", C + "/tickets", c => {
            var u = c.User;
            return new JsonObject { ["canCreate"] = st.HasPackage(u),
                ["tickets"] = new JsonArray([.. st.Tickets.Where(t => t.UserId == u.Id).OrderByDescending(t => t.Last).Select(t => (JsonNode)st.TicketJson(t))]) };
        });
        On("POST", C + "/tickets", c => {
            var u = c.User;
            if (u.NameWarning is { } w) throw new Fail(403, "name_warning", Store.S(w, "message") ?? "اول نامت را اصلاح کن", null, new JsonObject { ["nameWarning"] = w.DeepClone() });
            if (!st.HasPackage(u)) throw new Fail(403, "subscription_required", "برای ثبت گزارش، بستهٔ فعال لازم است");
            var title = Clean(c.Str("title") ?? c.Str("subject"));
            if (title.Length is < 3 or > 120) throw new Fail(422, "invalid", "عنوان باید ۳ تا ۱۲۰ حرف باشد", "title");
            var t = new Ticket { UserId = u.Id, Subject = title };
            t.Messages.Add(Message(c, false));
            st.Tickets.Add(t);
            return st.Thread(t);
        });
        On("GET", C + "/tickets/{id}", c => st.Thread(TicketOf(c, c.User)));
        On("POST", C + "/tickets/{id}/messages", c => {
            var t = TicketOf(c, c.User);
            t.Messages.Add(Message(c, false));
            (t.Status, t.Last) = ("open", DateTime.UtcNow);
            return new JsonObject { ["ticket"] = st.TicketJson(t) };
        });
        On("POST", C + "/tickets/{id}/close", c => {
            var t = TicketOf(c, c.User);
            t.Status = "closed";
            return new JsonObject { ["ticket"] = st.TicketJson(t) };
        });
        On("GET", C + "/tickets/{id}/images/{image}", c => {
            var img = TicketOf(c, c.User).Messages.SelectMany(m => m.Images).FirstOrDefault(i => i.Id == c.Id("image"));
            return img.Data is null ? throw new Fail(404, "not_found", "عکس پیدا نشد") : Results.Bytes(img.Data, img.Mime);
        });

        // ---- public: announcements, latest build ----
        On("GET", "/api/v1/announcements", c => {
            var platform = c.Q("platform") ?? "windows";
            Version.TryParse(c.Q("version"), out var ver);
            bool Fits(JsonObject a) =>
                (a["platforms"] is not JsonArray p || p.Any(x => x?.GetValue<string>() == platform))
                && (ver is null || !Version.TryParse(Store.S(a, "minVersion"), out var min) || ver >= min)
                && (ver is null || !Version.TryParse(Store.S(a, "maxVersion"), out var max) || ver <= max);
            return new JsonObject { ["announcements"] = new JsonArray([.. st.Announcements.Where(Fits)
                .OrderByDescending(a => a["pinned"]?.GetValue<bool>() == true).ThenByDescending(a => Store.S(a, "createdAt"))
                .Select(a => {
                    var o = a.DeepClone().AsObject();
                    o.Remove("platforms"); o.Remove("minVersion"); o.Remove("maxVersion");
                    return (JsonNode)o;
                })]) };
        });
        JsonObject Latest() => new(st.Releases.Select(r => KeyValuePair.Create(r.Key, (JsonNode?)r.Value.DeepClone())));
        On("GET", "/api/v1/app/latest", c => Latest());

        // ---- stand-in only (see Server.cs) ----
        On("GET", "/_stub/last-code", c => {
            var to = c.Q("to") ?? "";
            var hit = st.Codes.Where(k => k.Key.EndsWith("|" + to, StringComparison.OrdinalIgnoreCase)).OrderByDescending(k => k.Value.At).FirstOrDefault();
            return hit.Key is null ? throw new Fail(404, "not_found", "no code for " + to)
                : new JsonObject { ["to"] = to, ["code"] = hit.Value.Code, ["purpose"] = hit.Key.Split('|')[0], ["at"] = Store.Iso(hit.Value.At) };
        });
        On("POST", "/_stub/users/{id}", c => {
            var u = st.Find(c.Id()) ?? throw new Fail(404, "not_found", "no user " + c.Id());
            var b = c.Body as JsonObject ?? [];
            if (b["usedBytes"] is JsonValue used) u.Used = used.GetValue<long>();
            if (Store.S(b, "trialEnds") is { } ends) u.TrialEnds = DateTime.Parse(ends, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
            if (b["healthTester"] is JsonValue ht) u.HealthTester = ht.GetValue<bool>();
            if (b.ContainsKey("nameWarning"))
                u.NameWarning = b["nameWarning"] is JsonObject nw ? new JsonObject { ["at"] = Store.Iso(DateTime.UtcNow), ["title"] = Store.S(nw, "title"), ["message"] = Store.S(nw, "message") } : null;
            if (b.ContainsKey("block"))
                u.Block = b["block"] is JsonObject bl ? new JsonObject { ["message"] = Store.S(bl, "message") ?? "حساب مسدود است",
                    ["nameBlock"] = bl["nameBlock"]?.GetValue<bool>() == true, ["renameToken"] = Guid.NewGuid().ToString("N"), ["pending"] = null } : null;
            return st.Account(u, null, c.Site);
        });
        On("POST", "/_stub/tickets/{id}/answer", c => {
            var t = st.Tickets.FirstOrDefault(x => x.Id == c.Id()) ?? throw new Fail(404, "not_found", "no ticket");
            t.Messages.Add(Message(c, true));
            (t.Status, t.Last) = ("answered", DateTime.UtcNow);
            return new JsonObject { ["ticket"] = st.TicketJson(t) };
        });
        On("POST", "/_stub/announcements", c => {
            var a = (c.Body as JsonObject)?.DeepClone().AsObject() ?? throw new Fail(400, "bad_request", "an object is needed");
            a["id"] ??= "a-" + Guid.NewGuid().ToString("N")[..8];
            a["createdAt"] ??= Store.Iso(DateTime.UtcNow);
            st.Announcements.RemoveAll(x => Store.S(x, "id") == Store.S(a, "id"));
            st.Announcements.Add(a);
            return a.DeepClone();
        });
        On("POST", "/_stub/release", c => {
            st.Releases[c.Need("platform", "platform")] = new JsonObject { ["version"] = c.Need("version", "version"), ["url"] = c.Need("url", "url") };
            return Latest();
        });
        On("GET", "/_stub/reports", c => st.Reports.DeepClone());

        // ---- the speed test's two endpoints (the client's SpeedBase points here): N bytes down, a body read up ----
        app.MapGet("/__down", (long bytes) => Results.Stream(async s => {
            var block = new byte[64 * 1024];
            for (var left = bytes; left > 0; left -= block.Length) await s.WriteAsync(block.AsMemory(0, (int)Math.Min(left, block.Length)));
        }, "application/octet-stream"));
        app.MapPost("/__up", async (HttpRequest r) => {
            var (block, read, n) = (new byte[64 * 1024], 0L, 0);
            while ((n = await r.Body.ReadAsync(block)) > 0) read += n;
            return Results.Text(new JsonObject { ["bytes"] = read }.ToJsonString(), "application/json");
        });
    }

    static JsonObject Session(Ctx c, User u) {
        var token = c.St.SignIn(u, c.Body?["device"]);
        return new JsonObject { ["token"] = token, ["account"] = c.St.Account(u, c.St.Sessions[token].D, c.Site) };
    }

    static (JsonObject Form, string Phone) Pending(Ctx c) =>
        c.St.Pendings.TryGetValue(c.Str("pendingId") ?? "", out var p) ? p : throw new Fail(404, "pending_not_found", "ثبت‌نام پیدا نشد؛ از اول شروع کن");

    /// <summary>A new code unless the last one for the same destination is younger than the resend wait.</summary>
    static void Resend(Store st, string purpose, string to) {
        if (st.Codes.TryGetValue(purpose + "|" + to, out var k) && DateTime.UtcNow - k.At < TimeSpan.FromSeconds(Store.CodeSeconds)) {
            var wait = (int)Math.Ceiling(Store.CodeSeconds - (DateTime.UtcNow - k.At).TotalSeconds);
            throw new Fail(429, "rate_limited", $"{wait} ثانیهٔ دیگر دوباره امتحان کن", null, null, wait);
        }
        st.NewCode(purpose, to);
    }

    static string Clean(string? s) => Regex.Replace(s ?? "", @"[\x00-\x1f\x7f\s]+", " ").Trim();

    static string Name(Ctx c, string key) {
        var s = Clean(c.Str(key));
        if (s.Length == 0) throw new Fail(422, "required", key == "firstName" ? "نام را بنویس" : "نام خانوادگی را بنویس", key);
        if (s.Length is < 2 or > 40 || !s.All(ch => char.IsLetter(ch) || ch is ' ' or '\u200C' or '-' or '\''))
            throw new Fail(422, "invalid_name", "نام باید ۲ تا ۴۰ حرف و فقط از حروف فارسی یا انگلیسی باشد", key);
        return s;
    }

    static string Phone(string? raw) =>
        Store.Mobile(raw ?? "") ?? throw new Fail(422, "invalid_phone", "شمارهٔ موبایل را درست بنویس (مثل ۰۹۱۲۱۲۳۴۵۶۷)", "phone");

    static string Email(string? raw) {
        var e = (raw ?? "").Trim().ToLowerInvariant();
        return Regex.IsMatch(e, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") && e.Length <= 200 ? e : throw new Fail(422, "invalid_email", "ایمیل درست نیست", "email");
    }

    static string Password(string? pw) =>
        pw is { Length: >= 8 and <= 128 } ? pw : throw new Fail(422, "weak_password", "رمز عبور دست‌کم ۸ حرف باشد", "password");

    static string PublicKey(Ctx c) {
        var k = c.Str("publicKey") ?? "";
        return Convert.TryFromBase64String(k, new byte[32], out var n) && n == 32 && k.Length == 44 ? k : throw new Fail(422, "bad_key", "کلید عمومی درست نیست", "publicKey");
    }

    static void Locked(string tier) => throw new Fail(403, "location_locked", "این لوکیشن برای اشتراک فعلی‌ات باز نیست", null, new JsonObject { ["minTier"] = tier });

    static void Refuse(Store st, User u) {
        var s = st.Status(u);
        if (s != "active") throw new Fail(403, s == "exhausted" ? "traffic_exhausted" : "traffic_expired",
            s == "exhausted" ? "حجم بسته‌ات تمام شده" : "مهلت بسته‌ات تمام شده", null, new JsonObject { ["packageAlert"] = st.Alert(u) });
    }

    static void Keep(Store st, string list, User u, JsonNode item) =>
        ((JsonArray)st.Reports[list]!).Add(new JsonObject { ["userId"] = u.Id, ["at"] = Store.Iso(DateTime.UtcNow), ["report"] = item.DeepClone() });

    static JsonNode GameJson(GameReq g) => new JsonObject { ["id"] = g.Id, ["name"] = g.Name, ["status"] = g.Status, ["createdAt"] = Store.Iso(g.At) };

    static Plan PlanOf(Store st, string? id) => st.Plans.FirstOrDefault(p => p.Id == id) ?? throw new Fail(404, "not_found", "این اشتراک پیدا نشد", "planId");

    /// <summary>Price after the plan's sale, the invite discount (first purchase of an invited user), a code, then VAT.</summary>
    static JsonObject Quote(Store st, User u, Plan p, string? code) {
        int codePct = 0;
        if (!string.IsNullOrWhiteSpace(code) && !st.DiscountCodes.TryGetValue(code.Trim(), out codePct))
            throw new Fail(422, "bad_code", "کد تخفیف معتبر نیست", "code");
        int invite = u.ReferredBy is not null ? Store.InvitePercent : 0;
        long list = p.Price, planOff = list * p.Discount / 100, inviteOff = (list - planOff) * invite / 100,
            codeOff = (list - planOff - inviteOff) * codePct / 100, sub = list - planOff - inviteOff - codeOff, vat = sub * Store.VatPercent / 100;
        return new JsonObject {
            ["planId"] = p.Id, ["planName"] = p.Name, ["trafficBytes"] = p.Bytes, ["days"] = p.Days, ["unlimited"] = p.Unlimited,
            ["listPriceToman"] = list, ["planDiscountPercent"] = p.Discount, ["planDiscountToman"] = planOff,
            ["discountPercent"] = invite, ["discountToman"] = inviteOff,
            ["code"] = codePct > 0 ? code!.Trim().ToUpperInvariant() : null, ["codePercent"] = codePct, ["codeDiscountToman"] = codeOff,
            ["codeNote"] = codePct > 0 ? $"{codePct}٪ تخفیف با کد" : null,
            ["subtotalToman"] = sub, ["vatPercent"] = Store.VatPercent, ["vatToman"] = vat, ["totalToman"] = sub + vat
        };
    }

    static string? Mime(byte[] b) => b is [0xFF, 0xD8, 0xFF, ..] ? "image/jpeg" : b is [0x89, 0x50, 0x4E, 0x47, ..] ? "image/png" : null;

    static byte[] Decode(string? b64, string field) {
        byte[] b;
        try { b = Convert.FromBase64String(b64 ?? ""); }
        catch (FormatException) { throw new Fail(422, "bad_image", "عکس خوانده نشد", field); }
        if (b.Length == 0 || Mime(b) is null) throw new Fail(422, "bad_image", "فقط عکس JPEG یا PNG", field);
        return b.Length <= MaxImage ? b : throw new Fail(413, "image_too_large", "هر عکس حداکثر یک مگابایت", field);
    }

    /// <summary>A ticket message from the body: "message" of 1–4000 characters and up to three pictures.</summary>
    static Msg Message(Ctx c, bool admin) {
        var text = (c.Str("message") ?? "").Replace("\r\n", "\n").Trim();
        if (text.Length is 0 or > 4000) throw new Fail(422, "invalid", "توضیحات باید ۱ تا ۴۰۰۰ حرف باشد", "message");
        var images = new List<(string, byte[], string)>();
        if (c.Body?["images"] is JsonArray a) {
            if (a.Count > 3) throw new Fail(422, "too_many_images", "حداکثر ۳ عکس", "images");
            foreach (var n in a) {
                var b = Decode(n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null, "images");
                images.Add((Guid.NewGuid().ToString("N"), b, Mime(b)!));
            }
        }
        return new Msg(Guid.NewGuid().ToString("N"), admin, text, DateTime.UtcNow, images);
    }
}
