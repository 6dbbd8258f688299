/*
 * Turns server JSON into video and comment models and supplies the text shown on the videos page.
 * ParseList and ParseComments are the entry points. They call Parse and the recursive
 * ParseComment, which drop entries whose id, title or media path fails validation. The comment
 * walk passes one budget by reference, so a single reply caps the node count across the whole
 * tree. Total and Find then walk the parsed tree, and IsNew and Unseen combine a caller-supplied
 * seen check with publish time. The remaining members are stateless formatters that join
 * translated strings with Persian digits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>مدل و منطق صفحهٔ «ویدئوها»: فهرست، جزئیات، نظرها و برچسب‌های نمایش.</summary>
public static partial class Videos {
  public const int NewDays = 30;      // کمتر از ۳۰ روز از انتشار
  /// <summary>
  /// CommentMax limits typed comment length in CommentError, ListMax caps ParseList, and
  /// CommentsMax is the per-reply node budget in ParseComments.
  /// </summary>
  public const int CommentMax = 1000, ListMax = 200, CommentsMax = 1000, SeenMax = 300;
  /// <summary>
  /// The order defines the NextSpeed cycle: 1 → 1.25 → 1.5 → 2 → 0.5 → 0.75 → back to 1.
  /// </summary>
  public static readonly double[] Speeds = { 1, 1.25, 1.5, 2, .5, .75 };
  /// <summary>
  /// IdRe only checks for 36 characters drawn from hex digits and hyphens; it does not check where
  /// the hyphens are.
  /// </summary>
  public static bool IdOk(string? id) => id is not null && IdRe().IsMatch(id);
  /// <summary>مسیر امن رسانه: /media/ و بدون «..».</summary>
  public static bool MediaOk(string? path) => path is not null && MediaRe().IsMatch(path) && !path.Contains("..");

  /// <summary>یک شیء از پاسخ به مدل؛ بدقوام/بی‌شناسه → تهی.</summary>
  public static VideoInfo? Parse(JsonNode? o) {
    if (o is not JsonObject) return null;
    var id = JsonFile.Str(o, "id");
    var title = Clean(JsonFile.Str(o, "title"));
    var src = JsonFile.Str(o, "src");
    // A null title becomes "" in Clean, so a missing title is rejected here like an empty one.
    if (!IdOk(id) || title.Length == 0 || !MediaOk(src)) return null;
    var thumb = JsonFile.Str(o, "thumb");
    // Any kind other than "gameplay" becomes "quality", and an invalid thumb becomes null. A
    // missing durationSec gives -1, which Meta treats as unknown. Negative counts are clamped to
    // 0.
    return new VideoInfo(id!, title, (JsonFile.Str(o, "caption") ?? "").Replace("\r\n", "\n").Trim(),
        JsonFile.Str(o, "kind") == "gameplay" ? "gameplay" : "quality", src!, MediaOk(thumb) ? thumb! : null,
        o["durationSec"] == null ? -1 : (int)Math.Max(-1, JsonFile.Num(o, "durationSec") ?? -1),
        (int)Math.Max(0, JsonFile.Num(o, "width") ?? 0), (int)Math.Max(0, JsonFile.Num(o, "height") ?? 0),
        (long)Math.Max(0, JsonFile.Num(o, "bytes") ?? 0), JsonFile.Str(o, "publishedAt"),
        (int)Math.Max(0, JsonFile.Num(o, "likes") ?? 0), (int)Math.Max(0, JsonFile.Num(o, "comments") ?? 0),
        JsonFile.Bool(o, "liked") ?? false);
  }
  /// <summary>فهرست ویدئوها از پاسخ (حد ۲۰۰، بی‌تکرار).</summary>
  public static List<VideoInfo>? ParseList(JsonNode? r) {
    if (r?["videos"] is not JsonArray a) return null;
    var result = new List<VideoInfo>();
    var ids = new HashSet<string>();
    foreach (var node in a) {
      // The cap counts accepted entries only, so malformed items before the limit do not use up
      // slots.
      if (result.Count >= ListMax) break;
      // The id is recorded only after Parse succeeds, and the first occurrence of a duplicate
      // wins.
      if (Parse(node) is { } v && ids.Add(v.Id)) result.Add(v);
    }
    return result;
  }

  /// <summary>درختِ نظر: عمق ≤ ۸، تعداد ≤ بودجه. نویسندهٔ نظرِ حذف‌شده بی‌نام است.</summary>
  public static VideoComment? ParseComment(JsonNode? o, int level, ref int budget) {
    // Levels 0 through 8 are accepted, so a tree holds at most nine levels; deeper replies are
    // silently dropped.
    if (o is not JsonObject || level > 8 || budget <= 0) return null;
    var id = JsonFile.Str(o, "id");
    if (!IdOk(id)) return null;           // بی‌شناسه/نقص → همین شاخه رد می‌شود
    // The budget is spent only after the id passes and before the children are parsed. Nodes are
    // therefore counted in pre-order, and later siblings lose out first when the budget runs low.
    budget--;
    var deleted = JsonFile.Bool(o, "deleted") == true;
    // A deleted comment stays in the tree so its replies keep their place, but its author, body,
    // likes and liked flag are blanked.
    var author = deleted ? "" : Clean(JsonFile.Str(o, "author"));
    if (!deleted && author.Length == 0) author = L.T("کاربر");
    var replies = new List<VideoComment>();
    if (o["replies"] is JsonArray rs)
      foreach (var r in rs) { var c = ParseComment(r, level + 1, ref budget); if (c is not null) replies.Add(c); }
    // A server depth wins when present, clamped to 0–8; otherwise the recursion level is used.
    return new VideoComment(id!, JsonFile.Str(o, "parentId"),
        (int)Math.Clamp(JsonFile.Num(o, "depth") ?? level, 0, 8), author,
        !deleted && (JsonFile.Bool(o, "mine") ?? false), deleted,
        deleted ? "" : (JsonFile.Str(o, "body") ?? "").Replace("\r\n", "\n").Trim(),
        deleted ? 0 : (int)Math.Max(0, JsonFile.Num(o, "likes") ?? 0),
        !deleted && (JsonFile.Bool(o, "liked") ?? false), JsonFile.Str(o, "createdAt"), replies);
  }
  /// <summary>درختِ نظرها از پاسخ.</summary>
  public static List<VideoComment> ParseComments(JsonNode? r) {
    var tree = new List<VideoComment>();
    var budget = CommentsMax;
    if (r?["comments"] is JsonArray a)
      foreach (var node in a) if (ParseComment(node, 0, ref budget) is { } c) tree.Add(c);
    return tree;
  }
  /// <summary>پاسخِ ثبت.</summary>
  public static VideoComment? ParseCreated(JsonNode? r) { int b = 1; return ParseComment(r?["comment"], 0, ref b); }
  /// <summary>total دقیقِ سرور، یا شمارش نظرهای حذف‌نشدهٔ همهٔ درخت.</summary>
  public static int Total(JsonNode? r, IReadOnlyList<VideoComment> tree) {
    // Any non-null total field takes priority; if it cannot be read as a number, the result is 0
    // rather than a count.
    if (r?["total"] != null) return (int)Math.Max(0, JsonFile.Num(r, "total") ?? 0);
    var n = 0;
    var stack = new Stack<VideoComment>(tree);
    // Walks every depth with an explicit stack; visiting order does not matter because only
    // non-deleted nodes are counted.
    while (stack.Count > 0) { var c = stack.Pop(); if (!c.Deleted) n++; foreach (var r2 in c.Replies) stack.Push(r2); }
    return n;
  }
  public static VideoComment? Find(IReadOnlyList<VideoComment> tree, string id) {
    // Depth-first search, so the first match in pre-order is returned.
    foreach (var c in tree) { if (c.Id == id) return c; if (Find(c.Replies, id) is { } f) return f; }
    return null;
  }
  /// <summary>تازه = منتشرشده در ۳۰ روزِ گذشته و هنوز دیده‌نشده.</summary>
  public static bool IsNew(VideoInfo v, Func<string, bool> seen, DateTimeOffset now) {
    if (v is null || seen(v.Id)) return false;
    if (Iso(v.PublishedAt) is not { } at) return false;
    var age = now - at;
    // Example: 29 days old is new, while exactly 30 days is not. A date two hours in the future
    // gives an age of −2h, which is above −1 day, so it still counts as new.
    return age < TimeSpan.FromDays(NewDays) && age > TimeSpan.FromDays(-1);
  }
  /// <summary>شمارندهٔ بج ناوبری = تازه‌هایِ دیده‌نشده.</summary>
  public static int Unseen(IEnumerable<VideoInfo>? list, Func<string, bool> seen, DateTimeOffset now)
    => (list ?? []).Count(v => IsNew(v, seen, now));
  /// <summary>
  /// Strings without an offset are read as UTC. Unparseable or null input gives null, and IsNew
  /// then returns false.
  /// </summary>
  static DateTimeOffset? Iso(string? s)
    => DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;

  // ─── رشته‌های نمایش (ترجمه‌پذیر) ──────────────────────────────────────
  public static string Title => L.T("ویدئوها");
  public static string Empty => L.T("هنوز ویدئویی منتشر نشده.");
  public static string Loading => L.T("در حال گرفتن ویدئوها…");
  public static string NotReady => L.T("این بخش هنوز در سایت فعال نیست؛ کمی بعد دوباره سر بزن.");
  public static string NewTag => L.T("تازه");
  public static string CommentsTitle => L.T("نظرها");
  public static string NoComments => L.T("هنوز نظری نوشته نشده؛ اولین نظر را تو بنویس.");
  public static string WriteHint => L.T("نظرت را بنویس…");
  public static string Send => L.T("ارسال");
  public static string Reply => L.T("پاسخ");
  public static string Delete => L.T("حذف");
  public static string Deleted => L.T("این نظر حذف شد.");
  public static string DeleteAsk => L.T("این نظر حذف شود؟");
  public static string PlayFailed => L.T("پخش ویدئو ممکن نشد؛ اینترنت را بررسی کن و دوباره امتحان کن.");
  public static string FullScreen => L.T("تمام\u200Cصفحه");
  public static string ExitFullScreen => L.T("خروج از تمام\u200Cصفحه");
  public static string Speed => L.T("سرعت");
  public static string KindLabel(string kind) => kind == "gameplay" ? L.T("گیم\u200Cپلی") : L.T("کیفیت اتصال");
  public static string ReplyingTo(string author) => L.T("در پاسخ به ") + author;
  /// <summary>زمان پخش به ارقام فارسی («۰:۴۵»).</summary>
  public static string Clock(double sec) => Fmt.PersianDigits(Fmt.Dur(Math.Max(0, sec)));
  public static string Sep => L.T("، ");
  /// <summary>مشخصاتِ یک ردیفِ فهرست: نوع [— زمان].</summary>
  public static string Meta(VideoInfo v) => KindLabel(v.Kind) + (v.DurationSec > 0 ? Sep + Clock(v.DurationSec) : "");
  public static string More => L.T("…بیشتر");
  public static string Less => L.T("کمتر");
  public static string Others => L.T("ویدئوهای دیگر");
  /// <summary>توضیحِ بلند (بیش از ۱۶۰ حرف یا دست‌کم ۳ شکستِ خط) جمع می‌شود.</summary>
  public static bool CaptionFolds(string caption)
    => caption.Length > 160 || caption.Count(ch => ch == '\n') >= 3;
  /// <summary>تعدادِ ستون‌های فهرست از پهنِ واقعی (۱−۴).</summary>
  public static int Columns(double width) => Math.Clamp((int)(Math.Max(0, width) / 290), 1, 4);
  /// <summary>نامِ کانالِ ویدئو.</summary>
  public static string Channel => L.T("ای بوستر");
  /// <summary>نوار ردیفی فهرست: نوع · زمانِ نسبی.</summary>
  public static string ListMeta(VideoInfo v, DateTimeOffset? now = null) =>
      KindLabel(v.Kind) + (v.PublishedAt is { Length: > 0 } ? Sep + Fmt.PersianDigits(Fmt.Ago(v.PublishedAt, now)) : "");
  /// <summary>نوار سربرگ پخش: لایک · زمانِ نسبی · نوع.</summary>
  public static string PageMeta(VideoInfo v, DateTimeOffset? now = null) =>
      Fa(v.Likes) + L.T(" لایک") +
      (v.PublishedAt is { Length: > 0 } ? Sep + Fmt.PersianDigits(Fmt.Ago(v.PublishedAt, now)) : "") +
      Sep + KindLabel(v.Kind);
  /// <summary>شمارِ لایک و نظر.</summary>
  public static string Counts(VideoInfo v) => Fa(v.Likes) + L.T(" لایک") + Sep + Fa(v.Comments) + L.T(" نظر");
  public static string Fa(long n) => Fmt.PersianDigits(n.ToString(System.Globalization.CultureInfo.InvariantCulture));
  /// <summary>سرعت بعدیِ چرخه (۲×→۰٫۵×→…)؛ سرعتِ ناشناخته → ۱×.</summary>
  public static double NextSpeed(double now) {
    // Matches within 0.01. Example: 0.75 is index 5, and (5+1) % 6 = 0 gives 1. A value not in
    // Speeds resets to 1.
    foreach (var (s, i) in Speeds.Select((s, i) => (s, i))) if (Math.Abs(s - now) < .01) return Speeds[(i + 1) % Speeds.Length];
    return 1;
  }
  /// <summary>
  /// Whole speeds drop the decimals (2.0 → "2×"). Otherwise, when L.English is false, the dot
  /// becomes '٫' before the digits are converted (1.25 → "۱٫۲۵×").
  /// </summary>
  public static string SpeedText(double s)
    => Fmt.PersianDigits((Math.Abs(s - Math.Round(s)) < .01 ? Math.Round(s).ToString(System.Globalization.CultureInfo.InvariantCulture) : s.ToString(System.Globalization.CultureInfo.InvariantCulture)).Replace('.', L.English ? '.' : '٫')) + "×";
  /// <summary>پیامِ خطای نظر؛ متن معتبر → تهی.</summary>
  public static string? CommentError(string text) {
    // Counting text elements treats a combined character or emoji as one. Trimming first makes
    // whitespace-only input hit the empty message.
    var n = new System.Globalization.StringInfo((text ?? "").Trim()).LengthInTextElements;
    if (n == 0) return L.T("نظرت را بنویس");
    if (n > CommentMax) return (L.T("نظر حداکثر ") + Fa(CommentMax) + L.T(" حرف می\u200Cتواند باشد"));
    return null;
  }
  /// <summary>پیامِ خطای درخواست برای کاربر.</summary>
  public static string Error(ApiException? e) {
    if (e is null) return L.T("انجام نشد؛ دوباره امتحان کن.");
    var m = e?.Message;
    // A message containing Arabic-script characters is shown as is, ahead of the status checks,
    // unless it starts with the prefix tested here.
    if (m != null && System.Text.RegularExpressions.Regex.IsMatch(m, @"[\u0600-\u06FF]") && !m.StartsWith("خطا (", StringComparison.Ordinal)) return m;
    // Either a 429 status or the "rate_limited" code maps to the wait message.
    if (e.Status == 429 || e.Code == "rate_limited") return L.T("کمی صبر کن و دوباره بفرست.");
    if (e.Status == 404) return L.T("این ویدئو دیگر در دسترس نیست.");
    if (e.Status == 0) return L.T("اینترنت در دسترس نیست؛ دوباره امتحان کن.");
    return L.T("انجام نشد؛ دوباره امتحان کن.");
  }

  /// <summary>
  /// Control characters become spaces first, so the whitespace collapse then merges them with
  /// neighbouring spaces into single spaces.
  /// </summary>
  static string Clean(string? s) => s is null ? ""
    : Regex.Replace(Regex.Replace(s, @"[\x00-\x1f\x7f]", " "), @"\s+", " ").Trim();
  [GeneratedRegex("^[0-9a-fA-F-]{36}$")] private static partial Regex IdRe();
  /// <summary>
  /// The character class allows dots, so MediaOk rejects ".." separately.
  /// </summary>
  [GeneratedRegex("^/media/[A-Za-z0-9_./-]{1,200}$")] private static partial Regex MediaRe();
}
