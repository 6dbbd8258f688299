/*
 * Buying a plan: the invoice (the site's quote) with the terms to accept in the window's modal,
 * then the payment page in the browser, and the order awaited until the site says paid or failed.
 * The awaited order is kept in the prefs, so it is still checked after a restart; Changed tells
 * the plans view to redraw its waiting card.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelroVia.Core;

namespace TelroVia.Ui;

public sealed class PurchaseFlow
{
    public static string FailedText => L.T("پرداخت ناموفق بود یا لغو شد؛ اگر مبلغی کم شده، تا ۷۲ ساعت برمی\u200Cگردد.");

    private readonly MainWindow _w;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };

    public PurchaseFlow(MainWindow w)
    {
        _w = w;
        Waiting = w.Svc.Prefs.PendingPurchase is { } p && !p.Expired(DateTimeOffset.UtcNow) ? p : null;
        _timer.Tick += async (_, _) => await Check(false);
        if (Waiting != null) _timer.Start();
    }

    public event Action? Changed;
    /// <summary>The order being awaited, or null.</summary>
    public PendingPurchase? Waiting { get; private set; }
    public bool Failed { get; private set; }
    public bool Asking { get; private set; }
    /// <summary>A line about the awaited order (still pending after a check), or null.</summary>
    public string? Note { get; private set; }

    /// <summary>Quote → invoice and terms → payment page. busy gets the button's busy label (null
    /// when done), error the line under it.</summary>
    public async Task Buy(PlanInfo p, Action<string?> busy, Action<string?> error, string termsUrl)
    {
        error(null);
        busy(L.T("در حال آماده\u200Cسازی…"));
        try
        {
            var (quote, qe) = await _w.Svc.PayQuote(p.Id);
            if (quote == null) { error(qe?.Message ?? L.T("پیش\u200Cفاکتور گرفته نشد")); return; }
            var terms = await _w.Svc.Terms();
            var consent = new TermsConsent();
            var box = new StackPanel();
            foreach (var line in quote.Lines())
            {
                var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                var amount = new TextBlock { Text = line.Amount, FontWeight = line.Kind == "total" ? FontWeights.Bold : FontWeights.Normal };
                DockPanel.SetDock(amount, Dock.Right);
                row.Children.Add(amount);
                row.Children.Add(new TextBlock { Text = line.Label, Foreground = Build.Res("Muted") });
                box.Children.Add(row);
            }
            var tick = new CheckBox { Content = TermsConsent.Accept, Margin = new Thickness(0, 14, 0, 0), IsEnabled = terms != null };
            if (terms != null) consent.Arrived(terms);
            tick.Click += (_, _) => consent.Tick(tick.IsChecked == true);
            box.Children.Add(tick);
            box.Children.Add(Form.Link(terms == null ? TermsConsent.Failed + " " + TermsConsent.OnSite : TermsConsent.OnSite,
                () => AppService.OpenUrl(_w.Svc.MediaUrl(termsUrl) ?? termsUrl)));
            var ask = _w.Confirm(L.T("پیش\u200Cفاکتور"), quote.Facts(p.Name), L.T("پرداخت"));
            _w.ModalOk.Style = Build.StyleOf("BtnPrimary");
            _w.ModalOk.IsEnabled = false;
            consent.Changed += () => _w.ModalOk.IsEnabled = consent.CanPay;
            if (terms == null) _w.ModalOk.IsEnabled = true;
            _w.ModalExtra.Content = box;
            var ok = await ask;
            _w.ModalOk.IsEnabled = true;
            if (!ok) return;
            busy(L.T("در حال باز کردن درگاه…"));
            var (started, se) = await _w.Svc.PayStart(p.Id, consent.Version);
            if (started == null) { error(se?.Message ?? L.T("پرداخت شروع نشد")); return; }
            Waiting = new PendingPurchase(started.PaymentId, p.Id, p.Slug, p.Name, DateTimeOffset.UtcNow);
            _w.Svc.Prefs.PendingPurchase = Waiting;
            _w.Svc.Prefs.Save();
            Failed = false; Note = null;
            AppService.OpenUrl(started.Url);
            _timer.Start();
            Changed?.Invoke();
        }
        finally { busy(null); }
    }

    /// <summary>Asks the site about the awaited order: paid ends the wait, failed shows the failure.</summary>
    public async Task Check(bool asked)
    {
        if (Waiting is not { } w || Asking) return;
        if (w.Expired(DateTimeOffset.UtcNow)) { Close(); return; }
        Asking = true;
        Changed?.Invoke();
        try
        {
            var (pay, e) = await _w.Svc.Payment(w.PaymentId);
            if (pay?.Status == "paid")
            {
                Close();
                _w.Toast(L.F("پرداخت انجام شد؛ اشتراک {0} فعال است", pay.PlanName), "ok");
                await _w.Poll();
                return;
            }
            Failed = pay?.Status == "failed";
            Note = asked && !Failed ? e?.Message ?? L.T("پرداخت هنوز تأیید نشده؛ اگر پرداخت کرده\u200Cای، کمی بعد دوباره بررسی کن.") : Note;
            if (Failed) _timer.Stop();
        }
        finally { Asking = false; Changed?.Invoke(); }
    }

    /// <summary>Stops awaiting the order.</summary>
    public void Close()
    {
        _timer.Stop();
        Waiting = null; Failed = false; Note = null;
        _w.Svc.Prefs.PendingPurchase = null;
        _w.Svc.Prefs.Save();
        Changed?.Invoke();
    }
}
