/*
 * Holds the change lines for each release and decides whether to show them when the app starts. A
 * version string is first mapped through SameNotesAs, so patch releases reuse an earlier release's
 * list, and the resulting key then looks up Notes. ShouldShow compares the current version with
 * the last version recorded as shown. NotesFor returns the lines to display, and Title and Ok
 * supply the heading and button text. Notes is built on first read, so none of its lines are
 * produced until something asks for notes.
 */
using System.Collections.Generic;
using System.Linq;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>
/// Apart from the lazily built Notes dictionary, every member is a lookup over two fixed tables and
/// keeps no other state.
/// </summary>
public static class WhatsNew
{
    /// <summary>خلاصهٔ تغییرات هر نسخهٔ جدید — فقط چیزی که برای کاربر تازه است؛ جزئیات فنی اینجا نمی‌آیند</summary>
    static System.Collections.Generic.Dictionary<string, string[]>? _notes;

    /// <summary>
    /// Built on the first read through ??= and reused from _notes afterwards, so the 5.11.6 entry
    /// takes TwoNetGuide.WhatsNewLines as it stands at that moment. Keys use plain string equality
    /// against the exact version string passed in, so "5.13" would not find "5.13.0".
    /// </summary>
    static System.Collections.Generic.Dictionary<string, string[]> Notes => _notes ??= new()
    {
        ["5.13.0"] =
        [
            L.T("ظاهر تازه و خلوت‌تر؛ تم تیره یا روشن و زبان فارسی یا English را از «تنظیمات» انتخاب کن."),
            L.T("«دو اینترنت هم‌زمان» (بهترین حالت) کلیدش در صفحه‌ی اصلی است."),
            L.T("«فقط DNS»: دو کادر برای DNS اول و دوم، با دکمه‌ی پر کردن با DNS ای بوستر."),
            L.T("«حساب کاربری»: ثبت ایمیل، کد دعوت و ثبت اینترنت خانه برای DNS."),
            L.T("زمان باقی‌مانده‌ی اشتراک شمارش معکوس دارد و با «ارتقای پلن» ارزش باقی‌مانده‌ی پلن قبلی از پلن تازه کم می‌شود."),
            L.T("پیام‌های ای بوستر و جواب گزارش‌ها حتی وقتی برنامه بسته است به تو می‌رسند."),
        ],
        ["5.12.3"] =
        [
            L.T("وسط مسابقه، آپلود برنامه‌های دیگر همین کامپیوتر مهار می‌شود تا خط را پر نکند. از تنظیمات خاموش می‌شود."),
        ],
        ["5.11.6"] = TwoNetGuide.WhatsNewLines.ToArray(),
        ["5.11.0"] =
        [
            L.T("«کیفیت اینترنت تو»: همان اول، به پایداری و افت اینترنتت امتیاز می‌دهیم و بهترین حالت را پیشنهاد می‌کنیم؛ اگر اینترنتت پایدار است «فقط DNS»، وگرنه «خودکار»."),
            L.T("«گزارش مشکل» ساده‌تر شد: یک عنوان، توضیحات و عکس (JPG، PNG یا WebP)؛ برای هر بازی."),
            L.T("زنگوله‌ی اطلاعیه‌ها حالا تعداد اطلاعیه‌های نخوانده را نشان می‌دهد."),
            L.T("حالت «خودکار» حالا سرورهای هر لوکیشن را هم با هم می‌سنجد و به سروری وصل می‌شود که روی اینترنت تو بهتر بازی می‌کند."),
            L.T("اگر وای‌فای خاموش باشد یا کابل شبکه وصل نباشد، یا وصل باشی ولی اینترنت نرسد، همان بالای صفحه می‌بینی و با یک دکمه به تنظیمات شبکه می‌روی."),
            L.T("بعد از اتصال، بازی‌هایی که روی کامپیوترت داری با آیکون خودشان نشان داده می‌شوند و با «اجرا» از همین‌جا بازشان می‌کنی."),
            L.T("«ویدئوها» در منو: ویدئوهای گیم‌پلی و کیفیت اتصال همین‌جا در برنامه پخش می‌شوند؛ لایک‌ها و نظرها با سایت و اپ گوشی یکی است و ویدئوی تازه با عدد روی منو دیده می‌شود."),
            L.T("«گزارش مشکل» در منو عدد دارد: اگر به گزارشت جواب بدهیم، همان موقع می‌فهمی."),
            L.T("«دعوت از دوستان» در منو: می‌بینی چند نفر با کد یا لینک دعوتت ثبت‌نام کرده‌اند."),
            L.T("«حالت اتصال» حالا درست زیر انتخاب لوکیشن است."),
            L.T("«اشتراک‌گذاری با دستگاه‌های دیگر» در منو: دستگاهت را انتخاب کن (مثلاً PlayStation یا Xbox یا PC یا گوشی Android یا iPhone) و قدم‌به‌قدم وصلش کن؛ کنسول را می‌توانی با کابل شبکه هم وصل کنی، که پایدارتر از وای‌فای است."),
            $"{L.T("دستگاهی که وصل شود با لوگویش شناخته می‌شود: مثلاً می‌بینی «")}{ShareDevices.Joined("ps5")}{L.T("».")}",
            L.T("هر لوکیشن حالا نشان می‌دهد برای کدام اشتراک است؛ لوکیشن‌های ویژه‌ی اشتراک بالاتر کم‌رنگ و با قفل دیده می‌شوند و با زدنشان می‌بینی با کدام اشتراک باز می‌شوند."),
            L.T("پیش از خرید اشتراک، قوانین و مقررات را همین‌جا می‌خوانی و تیک «می‌پذیرم» را می‌زنی."),
            L.T("وقتی حجم یا زمان اشتراکت رو به پایان است یا تمام شد، خود برنامه خبرت می‌کند."),
            L.T("«راهنمای برنامه»: معرفی کوتاه و تصویری بخش‌های برنامه، در اولین باز کردن."),
            L.T("لوگوی تازه‌ی ای بوستر."),
        ],
        ["5.10.0"] =
        [
            L.T("آیفون و پلی‌استیشن هم با ای بوستر: کلید «اشتراک اتصال» را روشن کن و وصل شو؛ ای بوستر خودش هات‌اسپات کامپیوتر را روشن می‌کند و آیفون، پلی‌استیشن یا ایکس‌باکس با وصل شدن به همان وای‌فای از ای بوستر استفاده می‌کنند."),
            L.T("اگر کامپیوتر یا گوشی اندروید کنارت نیست، آیفون و کنسول با «DNS ای بوستر» هم کار می‌کنند؛ آدرس‌ها در «حساب من» سایت است."),
            L.T("«مسیر اتصال» با پنج حالت: خودکار (پیشنهادی)، مستقیم، از راه سرور ایران، فقط DNS و دانلود."),
            L.T("حالت «فقط DNS»: بدون اتصال، فقط DNS عوض می‌شود تا حریف زودتر پیدا شود."),
            L.T("حالت «دانلود» خودش سریع‌ترین مسیر دانلود را برای اینترنت تو پیدا می‌کند."),
            L.T("راهنمای کامل با عکس: gamers-guide.example/guide"),
        ],
        ["5.9.10"] =
        [
            L.T("زمان پیدا شدن حریف ثبت می‌شود تا بهترین ساعت و لوکیشن برای بازی پیدا شود."),
        ],
        ["5.9.9"] =
        [
            L.T("«خودکار» حالا بهترین لوکیشن را برای اینترنت خودت پیدا می‌کند: وقتی دکمه‌ی اتصال را می‌زنی، حدود یک دقیقه همه‌ی لوکیشن‌ها شبیه یک مسابقه سنجیده می‌شوند و بعد با یک دکمه به بهترینشان وصل می‌شوی. تا تمام نشده برنامه را نبند؛ اگر خواستی، «انصراف» را بزن."),
            L.T("اگر اینترنت کامپیوتر وصل نباشد، ای بوستر همین را می‌گوید، نه «اتصال برقرار نشد»."),
        ],
        ["5.9.6"] =
        [
            L.T("«برای کیفیت بهتر»: اگر تنظیمی از کامپیوترت (مثل صرفه‌جویی باتری، طرح انرژی «صرفه‌جویی» یا بلوتوث روشن روی وای‌فای ۲٫۴ گیگاهرتز) لگ مسابقه را بیشتر می‌کند، همان‌جا در صفحه‌ی اصلی می‌گوید و با یک دکمه تو را به همان تنظیم ویندوز می‌برد. «بعداً» سه روز پنهانش می‌کند."),
            L.T("هشدار ترافیک دیگر: وقتی برنامه‌ی دیگری روی اینترنت کامپیوتر دانلود یا به‌روزرسانی سنگین می‌زند، ای بوستر روی صفحه‌ی اصلی خبرت می‌کند تا قبل از مسابقه متوقفش کنی."),
            L.T("اگر برنامه‌ی دیگری (مثل یک برنامه‌ی تغییر مسیر اینترنت) اینترنت کامپیوتر را از مسیر خودش می‌برد و دکمه‌ی اتصال را بزنی، ای بوستر قبل از وصل شدن خبرت می‌کند: اگر اتصال خود ویندوز باشد قطعش می‌کند و وصل می‌شود، اگر برنامه‌ی دیگری باشد باید در همان برنامه خاموشش کنی (یا با «با این حال وصل شو» ادامه بدهی). آن برنامه با ای بوستر تداخل می‌دهد و پینگ را بالا می‌برد."),
        ],
        ["5.9.5"] =
        [
            L.T("ای بوستر دیگر فقط برای eFootball نیست؛ بازی‌های دیگر هم یکی‌یکی اضافه می‌شوند و فهرستشان را در صفحه‌ی اصلی، زیر «مسیر بازی»، می‌بینی."),
            L.T("در منو «درخواست بهینه‌سازی بازی» آمد: اسم بازی‌ای را که می‌خواهی بنویس تا ببینیم و اضافه‌اش کنیم. بخش «آموزش‌ها» از برنامه برداشته شد و در سایت می‌ماند."),
            L.T("بازی eFootball موقع جستجوی حریف اتصالت را می‌سنجد. سرورهای ای\u00A0بوستر حالا جواب این سنجش را کامل به بازی می‌رسانند تا اتصالت «باز» دیده شود، نه «محدود»."),
            L.T("روی ویندوز فایروال هم باید اجازه بدهد؛ برنامه یک بار می‌پرسد و هر وقت خواستی از تنظیمات › دسترسی‌ها می‌توانی این اجازه را بدهی یا پس بگیری."),
            L.T("اشتراک‌های نامحدود در برنامه با «حجم نامحدود» و تاریخ پایانشان نشان داده می‌شوند؛ با این اشتراک‌ها و حجم رایگان ثبت‌نام، آپدیت‌ها هم خودکار و سریع دانلود می‌شوند."),
            L.T("اشتراک «الماس» با رنگ و نشان خودش به فهرست اشتراک‌ها آمد."),
            L.T("دیگر لازم نیست برای دانلود آپدیت چیزی انتخاب کنی: برنامه خودش دانلود آپدیت بازی و Steam را تشخیص می‌دهد و آن را سریع دانلود می‌کند، با هر سروری که وصل باشی."),
            L.T("برنامه موقع هر اتصال راه اینترنت تو تا سرور را آزمایش می‌کند، هم به روش قبلی و هم مستقیم، و هر کدام پایدار بود همان را به کار می‌برد. در این چند ثانیه زیر دکمه نوشته می‌شود «در حال آزمایش مسیر… قطع نکن». اگر اینترنتت راه سرور را بعد از چند لحظه ببندد، وصل نمی‌شود و همین را می‌گوید."),
            L.T("اگر وقتی وصلی لوکیشن را عوض کنی، برنامه خودش قطع و به لوکیشن تازه وصل می‌شود؛ اگر آنجا وصل نشد، قطع می‌ماند."),
            L.T("کنار هر لوکیشن دکمه‌ی «تست» آمد: بدون اینکه اتصال فعلی‌ات عوض شود، پایداری راه و پینگ همان لوکیشن را می‌سنجد."),
        ],
        ["5.9.4"] =
        [
            L.T("حالت خودکار: برنامه خودش بهترین مسیر را انتخاب می‌کند و دانلودهای Steam را از سرور دانلود می‌برد تا از حجم بسته‌ی بازی‌ات کم نشود. همه به‌طور پیش‌فرض روی حالت خودکار هستند."),
            L.T("۵۰ مگ تست رایگان بسته‌ی دانلود برای هر حساب، تا ببینی با اینترنتت خوب کار می‌کند یا نه."),
            L.T("بسته‌ی دانلود برای دانلود بازی‌های دیگر از Steam هم کاربرد دارد."),
            L.T("هر نسخه‌ی تازه‌ی برنامه داخل خود برنامه خبر داده می‌شود."),
        ],
    };

    /// <summary>عنوان تازه‌های این نسخه</summary>
    public static string Title(string version) =>
        L.T("تازه‌های نسخه‌ی ") + Fmt.Version(version);

    /// <summary>
    /// Button text that closes the notes; unlike Title it does not depend on the version.
    /// </summary>
    public static string Ok => L.T("متوجه شدم");

    /// <summary>
    /// نسخه‌هایی که همان تازه‌هایِ نسخهٔ دیگری را نشان می‌دهند
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, string> SameNotesAs = new()
    {
        ["5.11.1"] = "5.11.0",
        ["5.11.2"] = "5.11.0",
        ["5.11.3"] = "5.11.0",
        ["5.11.4"] = "5.11.0",
        ["5.11.5"] = "5.11.0",
        ["5.11.7"] = "5.11.6",
        ["5.12.4"] = "5.12.3",
        ["5.12.5"] = "5.12.3",
        ["5.12.6"] = "5.12.3",
        ["5.12.7"] = "5.12.3",
        ["5.12.8"] = "5.12.3",
    };

    /// <summary>
    /// Returns the version whose notes are shared, or the version unchanged when SameNotesAs has no
    /// entry for it. For example, "5.12.6" gives "5.12.3", while "5.9.9" and an unlisted "5.13.1"
    /// stay as they are. The mapping is one step only, so a target missing from Notes would leave
    /// its versions with no notes. A null version would make GetValueOrDefault throw, which is why
    /// NotesFor tests for null first.
    /// </summary>
    static string NotesKey(string version) => SameNotesAs.GetValueOrDefault(version, version);

    /// <summary>تازه‌های یک نسخه — null یعنی برای این نسخه تازه‌ای ثبت نشده</summary>
    public static System.Collections.Generic.IReadOnlyList<string>? NotesFor(string version) =>
        version != null && Notes.TryGetValue(NotesKey(version), out var lines) ? lines : null;

    /// <summary>
    /// باید نمایش داده شود: نسخهٔ دیگری از قبل دیده شده (همیشه؛ پس به‌روزرسانی برنامه هم می‌رسد)
    /// یا نصب تازه‌ای است که داده قدیمی برنامه دارد — نصب کاملاً جدید سابقه ندارد و چیزی نمی‌بیند
    /// </summary>
    public static bool ShouldShow(string? shown, string current, bool olderData)
    {
        // Returns false when the notes would repeat what the user already saw: either the same
        // version, or two versions that share one notes key. Because && binds tighter than ||, the
        // key comparison runs only when shown is non-null, so NotesKey never receives null.
        // Example: shown "5.12.3" and current "5.12.7" both map to "5.12.3", so nothing is shown.
        // Shown "5.11.0" and current "5.12.4" map to different keys, so the check moves on.
        if (current == shown || shown != null && NotesKey(current) == NotesKey(shown)) return false;
        // No version was ever recorded as shown and there is no older data, so this is a first
        // install and gets no notes. With olderData true, the same null shown falls through to the
        // next check.
        if (shown == null && !olderData) return false;
        // Any other earlier version, older or newer than current, reaches this line. The notes
        // appear only if current, or the version it maps to, has an entry in Notes.
        return NotesFor(current) != null;
    }
}
