/*
 * Builds the plans screen from data fetched through the main window's service. Load guards against
 * overlapping fetches and hands the result to Render, which rebuilds the whole card list from
 * scratch each time. Render stacks the current subscription, the download add-on and the
 * pending-payment card, then one metallic card per plan, a tax note and a terms summary. The
 * pending-payment card lives in a separate persistent control that redraws on every change of the
 * shared purchase flow, so it outlives refreshes. Each plan card registers its buy action by plan
 * id, and the waiting card uses that to retry a failed payment.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TelroVia.Controls;
using TelroVia.Ui;
using TelroVia.Core;

namespace TelroVia.Views;

/// <summary>Plans catalogue: one list of cards; each plan with its picture, description and
/// strike-through sale prices.</summary>
public sealed class PlansView : UserControl, IView
{
    private readonly MainWindow _w;
    /// <summary>
    /// Set only while a fetch is in flight, so a refresh clicked during a load is dropped rather
    /// than started twice.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// The container every Render clears and refills; only _waiting is carried across renders.
    /// </summary>
    private readonly DashPanel _root = new() { Auto = true };

    // persistent surface for the awaited plan's payment: outside _root, so the
    // catalogue refresh never discards it
    private readonly ContentControl _waiting = new() { Focusable = false };

    // plan id -> its buy action, so a failed payment can be tried again
    private readonly Dictionary<string, Func<Task>> _buy = new();

    public PlansView(MainWindow w)
    {
        // The main window supplies the service, the signed-in state and the shared purchase flow
        // used throughout.
        _w = w;
        Content = _root;

        // redraw the waiting card whenever the purchase flow changes
        _w.Purchase.Changed += RenderWaiting;
    }

    public string Title => L.T("اشتراک\u200Cها");
    /// <summary>
    /// The refresh action discards the returned task; Load's own guard keeps repeated clicks from
    /// overlapping.
    /// </summary>
    public IReadOnlyList<TopAction> Actions => [
        new TopAction("refresh", L.T("به\u200Cروزرسانی"), () => _ = Load()),
    ];

    public async void OnShown() => await Load();

    private async Task Load()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            // The placeholder is added only when the panel is empty, i.e. on the first load; later
            // refreshes keep the old cards visible until Render replaces them.
            if (_root.Children.Count == 0)
                _root.Children.Add(new TextBlock
                {
                    Style = Build.StyleOf("Hint"),
                    Text = L.T("در حال گرفتن اشتراک\u200Cها از سایت…"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
            // A null info means nothing could be fetched; stale means info is an earlier copy
            // shown because the site could not be reached.
            var (info, stale, error) = await _w.Svc.LoadPlans();
            Render(info, stale, error);
        }
        finally { _loading = false; }
    }

    private void Render(PlansInfo? info, bool stale, string? error)
    {
        _root.Children.Clear();
        // Buy actions are rebuilt with the cards below, so after a refresh the map holds entries
        // only for plans in the latest catalogue.
        _buy.Clear();
        _root.Children.Add(Current());
        var download = DownloadCard();
        if (download is not null) _root.Children.Add(download);
        // The same _waiting instance is re-added on every render rather than rebuilt, which keeps
        // a pending payment on screen across refreshes; it is detached first because a WPF element
        // can sit in only one parent.
        _root.Children.Add(Form.Detach(_waiting));
        // Redraw now so the card reflects the flow's current state, not whatever it held before
        // the clear.
        RenderWaiting();

        // With no catalogue at all, the screen still shows the account cards and the pending
        // payment, then an error line and nothing else.
        if (info is null)
        {
            _root.Children.Add(new TextBlock
            {
                Style = Build.StyleOf("Hint"),
                Text = error ?? L.T("اشتراک\u200Cها گرفته نشد"),
                Foreground = Build.Res("ErrText"),
            });
            return;
        }

        if (stale)
            _root.Children.Add(new TextBlock
            {
                Style = Build.StyleOf("Hint"),
                Text = L.T("سایت در دسترس نیست؛ آخرین فهرستی که دیده شده:"),
                Margin = new Thickness(6, 0, 6, 8),
            });

        // Materialised once so the emptiness check, the loop and the tax-note condition all see
        // the same list.
        var plans = info.Plans.ToList();
        if (plans.Count == 0)
            _root.Children.Add(Build.Empty("package", L.T("هنوز اشتراکی برای فروش تعریف نشده.")));

        // One timestamp is shared by every card so all sale checks and prices are judged at the
        // same instant.
        var now = DateTimeOffset.UtcNow;
        foreach (var p in plans)
            _root.Children.Add(PlanCard(p, info.PurchaseEnabled, now, info.TermsUrl));

        // The tax note appears only when a positive rate is set and at least one plan is listed.
        if (info.VatPercent > 0 && plans.Count > 0)
            _root.Children.Add(new TextBlock
            {
                Style = Build.StyleOf("Hint"),
                Text = L.F("قیمت\u200Cها بدون مالیات بر ارزش افزوده است؛ {0} مالیات موقع پرداخت اضافه می\u200Cشود.", PayQuote.Percent(info.VatPercent)),
                Margin = new Thickness(6, 0, 6, 14),
            });

        _root.Children.Add(Terms(info.TermsUrl, info.PurchaseEnabled));
    }

    /// <summary>What the account has right now.</summary>
    private Border Current()
    {
        // Either link may be null; sub is then null and falls through to the last branch below.
        var sub = _w.S?.Account?.Subscription;
        var body = new StackPanel();
        string heading, line;

        // Matches only a known, signed-out state; with no state object at all the code goes on to
        // the subscription checks and, with sub null, ends in the never-bought branch.
        if (_w.S is { SignedIn: false })
        {
            heading = L.T("اشتراک");
            line = L.T("برای خرید و دیدن اشتراکت وارد حسابت شو. هر حساب تازه بسته\u200Cی رایگان هدیه دارد.");
        }
        else if (sub is { Active: true })
        {
            // The plan's own name wins; the tier's display name is the fallback when none is
            // given.
            heading = L.F("اشتراک فعال: {0}", sub.PlanName ?? Tiers.Name(sub.PlanTier));
            var until = sub.ExpiresAt is not null ? L.F("تا {0}", Fmt.WhenIso(sub.ExpiresAt)) : L.T("فعال");
            // The unlimited label is prefixed only when the traffic record is itself active and
            // has no limit, giving for example the unlimited text, a dot, then the expiry date.
            line = _w.S?.Account?.Traffic is { Active: true, NoTrafficLimit: true }
                ? PlanText.Unlimited + " · " + until
                : until;
        }
        else if (sub is { Subscriber: true })
        {
            heading = L.T("اشتراکت تمام شده");
            line = L.T("برای ادامه یکی از اشتراک\u200Cهای زیر را بگیر.");
        }
        else
        {
            heading = L.T("هنوز اشتراکی نخریده\u200Cای");
            line = L.T("با بسته\u200Cی رایگان ثبت\u200Cنام کار می\u200Cکنی؛ برای حجم بیشتر یا نامحدود یکی از اشتراک\u200Cها را انتخاب کن.");
        }

        body.Children.Add(Build.Title(heading));
        body.Children.Add(Build.Sub(line));
        // the mark follows the tier of the active plan
        var tier = sub is { Active: true } ? sub.PlanTier : null;
        var row = Build.Row(Tiers.IconOf(tier), body, null, true, "Muted");
        // Reaches into the row as built: its child is a DockPanel whose first child is the Icon,
        // which is recoloured with the tier's brush.
        if (tier is not null) ((Icon)((DockPanel)row.Child).Children[0]).Foreground = Tiers.Brush(tier);
        return new Border
        {
            Style = Build.StyleOf("Card"),
            Child = row,
            Margin = new Thickness(0, 0, 0, 14),
        };
    }

    /// <summary>The download add-on as it stands. Null while signed out or when the
    /// account has none.</summary>
    private Border? DownloadCard()
    {
        // Signed-out users and accounts without a download record get no card, and Render then
        // simply skips it.
        if (_w.S is not { SignedIn: true } || _w.S.Account?.Download is not { } d) return null;

        var body = new StackPanel();
        body.Children.Add(Build.Title(DownloadServer.Title(d)));
        string line;
        if (d.Status == "active")
        {
            // For a capped add-on the remaining amount shows only when a positive total is known;
            // otherwise this part is empty.
            var left = d.NoTrafficLimit
                ? PlanText.Unlimited
                : d.TotalBytes > 0 ? L.F("{0} از {1} باقی\u200Cمانده", Fmt.Size(d.RemainingBytes), Fmt.Size(d.TotalBytes)) : "";
            // The date part is left out when no expiry is set or the add-on is flagged unlimited.
            var date = d.ExpiresAt is not null && !d.Unlimited ? PlanText.Until(d) : "";
            // Empty parts are dropped before joining, so with both present the result is
            // remaining-amount, a dot, then date, and with neither it is empty.
            line = string.Join(" · ", new[] { left, date }.Where(x => x.Length > 0));
            // The active note always follows, on its own line only when a summary line exists
            // above it.
            line = (line.Length > 0 ? line + "\n" : "") + DownloadServer.ActiveNote(d);
        }
        else
        {
            // Any status other than active is described entirely by the message text.
            line = DownloadServer.Message(d);
        }
        body.Children.Add(Build.Sub(line));

        return new Border
        {
            Style = Build.StyleOf("Card"),
            Child = Build.Row("download", body, null, true, "Muted"),
            Margin = new Thickness(0, 0, 0, 14),
        };
    }

    /// <summary>One plan card with a metallic look.</summary>
    private Border PlanCard(PlanInfo p, bool purchaseEnabled, DateTimeOffset now, string termsUrl)
    {
        // The look is derived from the plan's colour and tier, and supplies the ink, fill, sheen
        // and whether the metal counts as dark.
        var m = Metal.Of(p.Color, p.Tier);
        var ink = m.Ink();

        var stack = new StackPanel { Margin = new Thickness(18, 16, 18, 18) };
        // Set as the inherited text foreground, so texts in the card without their own brush still
        // read on the metal.
        TextElement.SetForeground(stack, ink);

        // plan picture; hidden until it loads (and when there is none)
        var image = new Image
        {
            Stretch = Stretch.Uniform,
            MaxHeight = 190,
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 0, 0, 14),
        };
        var shot = new Border
        {
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            Child = image,
        };
        stack.Children.Add(shot);
        // Fire-and-forget; the image stays collapsed unless LoadImage succeeds, so a plan without
        // a picture leaves no gap.
        if (p.ImageUrl is { } imgUrl)
            _ = LoadImage(image, imgUrl);

        // name header, with the tier or add-on badge beside it
        var header = new DockPanel();
        // Download add-ons get the download badge, diamond plans the gem badge, every other tier
        // just its name as text.
        var chip = new Border
        {
            Background = m.Ink(26), BorderBrush = m.Ink(102), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999), Padding = new Thickness(10, 2, 10, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = p.IsDownload
                ? Badge("download", L.T("بسته\u200Cی دانلود"), ink)
                : p.Tier == "diamond"
                    ? Badge("gem", Tiers.Name(p.Tier), ink)
                    : new TextBlock { Text = Tiers.Name(p.Tier), Foreground = ink, FontSize = 12, FontWeight = FontWeights.Bold },
        };
        // The chip is docked right and added before the name, so the name fills whatever width
        // remains.
        DockPanel.SetDock(chip, Dock.Right);
        header.Children.Add(chip);
        header.Children.Add(new TextBlock
        {
            Text = p.Name,
            FlowDirection = L.FlowOf(p.Name),
            FontSize = 19,
            FontWeight = FontWeights.ExtraBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        stack.Children.Add(header);

        // price block: strike-through regular price + effective sale price + timer
        var sale = p.SaleAt(now);
        if (sale > 0)
        {
            var priceRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            var regular = new TextBlock
            {
                Text = Fmt.Toman(p.PriceToman),
                FontSize = 15,
                Foreground = ink,
                TextDecorations = TextDecorations.Strikethrough,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };
            // a screen reader names the regular amount
            AutomationProperties.SetName(regular, L.T("قیمت بدون تخفیف ") + Fmt.Toman(p.PriceToman));
            priceRow.Children.Add(regular);
            priceRow.Children.Add(MetalChip(L.F("{0} تخفیف", PayQuote.Percent(sale)), m));
            stack.Children.Add(priceRow);
        }
        // The effective price always shows; its top margin is tighter when the sale row sits
        // directly above it.
        stack.Children.Add(new TextBlock
        {
            Text = Fmt.Toman(p.PriceAt(now)),
            FontSize = 26,
            FontWeight = FontWeights.ExtraBold,
            Foreground = ink,
            Margin = new Thickness(0, sale > 0 ? 2 : 10, 0, 2),
        });
        // The end time is shown only while a sale is running and an end is known.
        if (sale > 0 && p.DiscountEndsAt is { } ends)
            stack.Children.Add(new TextBlock
            {
                Text = L.F("تخفیف تا {0}", Fmt.Tehran(ends)),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = ink,
                Margin = new Thickness(0, 0, 0, 2),
            });

        // facts: traffic as MB/GB/TB, duration in days
        var facts = new WrapPanel { Margin = new Thickness(0, 4, 0, 10) };
        // an unlimited plan shows no traffic figure, only what it delivers
        if (p.Unlimited)
        {
            facts.Children.Add(Fact("infinity", PlanText.Unlimited, ink));
            facts.Children.Add(Fact("download", DownloadServer.Name, ink));
        }
        else facts.Children.Add(Fact("traffic", Fmt.Traffic(p.TrafficBytes), ink));
        // Days are formatted with the invariant culture before digit conversion, so the result
        // does not depend on the machine's locale.
        facts.Children.Add(Fact("calendar", Fmt.PersianDigits(p.Days.ToString(System.Globalization.CultureInfo.InvariantCulture)) + L.T(" روز"), ink));
        stack.Children.Add(facts);

        // An empty description adds nothing, keeping the buy row close to the facts.
        if (p.Description.Length > 0)
            stack.Children.Add(new TextBlock
            {
                Text = p.Description,
                FlowDirection = L.FlowOf(p.Description),
                TextWrapping = TextWrapping.Wrap,
                Foreground = ink,
                FontSize = 13.5,
                LineHeight = 22,
                Margin = new Thickness(0, 0, 0, 14),
            });

        // buy row: button + (waiting note or error)
        var buy = new System.Windows.Controls.Button
        {
            Style = Build.StyleOf("BtnPrimary"),
            Content = BuyLabel(null),
            IsEnabled = purchaseEnabled,
            MinWidth = 140,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // the button's fill and text follow whether the metal is dark
        var fill = new SolidColorBrush(m.Dark ? Metal.Ink : Colors.White);
        // A dark metal gets a Metal.Ink fill with white text; a light one gets a white fill with
        // Metal.Ink text, so the button contrasts with the card either way.
        buy.Background = fill;
        buy.BorderBrush = fill;
        buy.Foreground = new SolidColorBrush(m.Dark ? Colors.White : Metal.Ink);
        // Opacity stands in for a hover effect here, since background and border are set directly
        // on the button.
        buy.MouseEnter += (_, _) => buy.Opacity = .88;
        buy.MouseLeave += (_, _) => buy.Opacity = 1;
        AutomationProperties.SetName(buy, L.F("خرید اشتراک {0}", p.Name));
        var err = Form.Err();
        // The click and the stored retry call Buy with the same button and error line, so a retry
        // from the waiting card also updates this card's label and error.
        buy.Click += async (_, _) => await Buy(p, buy, err, ink, purchaseEnabled, termsUrl);
        // Keyed by plan id; a repeated id would leave only the last card's action in the map.
        _buy[p.Id] = () => Buy(p, buy, err, ink, purchaseEnabled, termsUrl);
        var bottom = new StackPanel { Orientation = Orientation.Horizontal };
        bottom.Children.Add(buy);
        // while purchases are off, say the plan is coming soon
        if (!purchaseEnabled)
        {
            var soon = MetalChip(L.T("به\u200Cزودی"), m);
            soon.Margin = new Thickness(10, 0, 0, 0);
            bottom.Children.Add(soon);
        }
        stack.Children.Add(bottom);
        stack.Children.Add(err);

        // The card's style may set its corner radius, which is why the sheen is matched again once
        // the card is loaded.
        var card = new Border
        {
            Style = Build.StyleOf("Card"),
            Margin = new Thickness(0, 0, 0, 14),
            Background = m.Fill(),
            BorderBrush = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)),
        };
        // sheen over the card, matched to its corners once loaded
        var layers = new Grid();
        // Added first, so the sheen is drawn beneath the card's content in the grid.
        layers.Children.Add(Metal.Sheen(m, card.CornerRadius));
        layers.Children.Add(stack);
        card.Child = layers;
        card.Loaded += (_, _) =>
        {
            // Copies the radius in effect after loading, so the sheen clips to the same rounded
            // shape as the card.
            if (layers.Children[0] is Border sheen) sheen.CornerRadius = card.CornerRadius;
        };
        return card;
    }

    /// <summary>A small badge/chip: an icon plus text.</summary>
    private static StackPanel Badge(string icon, string text, Brush brush) => new()
    {
        Orientation = Orientation.Horizontal,
        Children =
        {
            new Icon { Kind = icon, Width = 14, Height = 14, Foreground = brush, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = text, Foreground = brush, FontSize = 12, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center },
        },
    };

    /// <summary>Button content: either the busy text or the normal "Buy" label.</summary>
    private static object BuyLabel(string? busy) =>
        busy is not null ? busy : Build.IconText("lock", L.T("خرید"), 18);

    /// <summary>Render the waiting-for-payment state (shown after a Buy click).
    /// Written into a surface outside <see cref="_root"/> so the catalogue refresh
    /// never discards it; stays while the open order is awaited and shows the failure
    /// when it fails.</summary>
    private void RenderWaiting()
    {
        // The flow is shared with the main window; this method runs on every change it raises, as
        // well as from Render.
        var flow = _w.Purchase;
        // No awaited order means the surface is emptied, and it takes no space in the list.
        if (flow.Waiting is not { } p)
        {
            // nothing to show: release the card
            _waiting.Content = null;
            return;
        }

        // The whole card is rebuilt on every change, so every field below reflects the flow's
        // current state.
        var stack = new StackPanel { Margin = new Thickness(16, 14, 16, 16) };
        var head = new DockPanel();
        // the lock belongs with the wait; once it failed, say so instead
        var mark = new Icon
        {
            Kind = flow.Failed ? "alert-circle" : "lock",
            Width = 22, Height = 22,
            Foreground = Build.Res(flow.Failed ? "Off" : "Accent"),
            Margin = new Thickness(0, 1, 12, 0), VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(mark, Dock.Left);
        head.Children.Add(mark);

        var msg = new StackPanel();
        msg.Children.Add(new TextBlock
        {
            Text = flow.Failed ? L.T("پرداخت انجام نشد") : L.F("در انتظار پرداخت: اشتراک {0}", p.PlanName),
            FontSize = 15.5, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
        });
        var info = new TextBlock
        {
            Text = flow.Failed
                ? PurchaseFlow.FailedText
                : L.T("صفحه\u200Cی پرداخت در مرورگر باز شد. بعد از پرداخت به اپ برگرد."),
            Style = Build.StyleOf("RowSub"), LineHeight = 22,
            Margin = new Thickness(0, 4, 0, 0),
        };
        if (flow.Failed)
            info.Foreground = Build.Res("ErrText");
        // Polite live setting, so a screen reader reads the status change without breaking into
        // other speech.
        AutomationProperties.SetLiveSetting(info, AutomationLiveSetting.Polite);
        msg.Children.Add(info);
        // a line to read while the order is awaited
        if (!flow.Failed && flow.Note is { } note)
        {
            var warn = new TextBlock
            {
                Text = note, FontSize = 13, Foreground = Build.Res("Warn"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
            };
            AutomationProperties.SetLiveSetting(warn, AutomationLiveSetting.Assertive);
            msg.Children.Add(warn);
            // have a screen reader announce the note
            FormParts.Announce(warn);
        }
        head.Children.Add(msg);
        stack.Children.Add(head);

        var btns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(34, 12, 0, 0),
        };
        var check = new System.Windows.Controls.Button
        {
            Style = Build.StyleOf("BtnPrimary"), MinWidth = 130,
            Margin = new Thickness(0, 0, 8, 0),
        };
        // On failure the primary button becomes a retry; otherwise it checks the payment.
        if (flow.Failed)
        {
            // trying again takes the plan button's path, which creates a new order
            check.Content = Build.IconText("refresh", L.T("تلاش دوباره"), 18);
            check.Click += async (_, _) =>
            {
                // The action is looked up before the flow is closed; a plan missing from the
                // latest catalogue has none, and the click then only closes the flow.
                var again = _buy.GetValueOrDefault(p.PlanId);
                flow.Close();
                if (again is not null) await again();
            };
        }
        else
        {
            // While a check is under way the button shows busy text and is disabled, so checks are
            // not stacked.
            check.Content = flow.Asking ? L.T("در حال بررسی…") : Build.IconText("refresh", L.T("بررسی پرداخت"), 18);
            check.IsEnabled = !flow.Asking;
            check.Click += async (_, _) => await flow.Check(true);
        }
        var cancel = new System.Windows.Controls.Button { Style = Build.StyleOf("Btn"), Content = L.T("بستن") };
        // Closing hands control back to the flow; the card goes away only when its change event
        // reports no awaited order.
        cancel.Click += (_, _) => flow.Close();
        btns.Children.Add(check);
        btns.Children.Add(cancel);
        stack.Children.Add(btns);

        // A failed payment and a pending one get different border tints.
        _waiting.Content = new Border
        {
            Style = Build.StyleOf("Card"),
            Margin = new Thickness(0, 0, 0, 14),
            Child = stack,
            BorderBrush = new SolidColorBrush(
                flow.Failed ? Color.FromArgb(0x73, 0xEF, 0x44, 0x44)
                            : Color.FromArgb(0x73, 0x2F, 0xC8, 0xD8)),
        };
    }

    /// <summary>Starts the purchase of a plan through <see cref="PurchaseFlow"/>; the
    /// busy label goes on the button and any error under it. The wait itself is shown
    /// in <see cref="_waiting"/>, outside the refreshable catalogue.</summary>
    private Task Buy(PlanInfo p, System.Windows.Controls.Button button, TextBlock err, Brush ink, bool purchaseEnabled, string termsUrl) =>
        _w.Purchase.Buy(p, text =>
        {
            // A non-null text is the busy label; null restores the normal label.
            button.Content = BuyLabel(text);
            // The button re-enables only when no step is busy and purchases are on for this
            // catalogue.
            button.IsEnabled = text is null && purchaseEnabled;
        }, message =>
        {
            // The error is tinted with the card's ink and set bold so it stays readable on the
            // metal.
            Form.ShowErr(err, message);
            err.Foreground = ink;
            err.FontWeight = FontWeights.Bold;
        }, termsUrl);

    /// <summary>
    /// Shares the tier chip's look, used for the discount percentage and the coming-soon mark.
    /// </summary>
    private static Border MetalChip(string text, Metal.Look m) => new()
    {
        Background = m.Ink(26),
        BorderBrush = m.Ink(102),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(10, 2, 10, 2),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, Foreground = m.Ink(), FontSize = 12, FontWeight = FontWeights.Bold },
    };

    private static StackPanel Fact(string icon, string text, Brush ink) => new()
    {
        Orientation = Orientation.Horizontal,
        Margin = new Thickness(0, 0, 18, 0),
        Children =
        {
            new Icon { Kind = icon, Width = 17, Height = 17, Foreground = ink, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center },
        },
    };

    /// <summary>
    /// If no data arrives or it cannot be decoded, the method just returns and the image stays
    /// collapsed.
    /// </summary>
    private async Task LoadImage(Image image, string url)
    {
        var data = await _w.Svc.Image(url);
        if (data is null) return;
        var src = Images.FromBytes(data, 900);
        if (src is null) return;
        image.Source = src;
        image.Visibility = Visibility.Visible;
    }

    /// <summary>A summary of the purchase rules, with a link to the full terms.</summary>
    private Border Terms(string termsUrl, bool purchaseEnabled)
    {
        var stack = new StackPanel { Margin = new Thickness(18, 14, 18, 16) };
        stack.Children.Add(new TextBlock
        {
            Text = L.T("قوانین خرید اشتراک (خلاصه)"),
            FontWeight = FontWeights.Bold,
            FontSize = 14.5,
            Margin = new Thickness(0, 0, 0, 8),
        });
        // The last rule depends on whether purchases are enabled, matching the state of the buy
        // buttons.
        string[] rules =
        [
            L.T("ای بوستر یک بوستر برای بازی\u200Cهای آنلاین است، نه اینترنت عمومی. با هر نوع سوءاستفاده، حساب کاربری مسدود می\u200Cشود."),
            L.T("اگر اینترنت کشور قطعی سراسری داشته باشد، سرویس ما هم قطع می\u200Cشود؛ به\u200Cمحض بازگشت شرایط عادی، ادامه\u200Cی اشتراکت را داری."),
            purchaseEnabled
                ? L.T("پرداخت از درگاه امن بانکی انجام می\u200Cشود و اشتراک بلافاصله بعد از پرداخت موفق فعال می\u200Cشود.")
                : L.T("خرید فعلاً ممکن نیست (به\u200Cزودی)."),
        ];
        foreach (var r in rules)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var dot = new TextBlock { Text = "•", Foreground = Build.Res("Accent"), FontSize = 15, Margin = new Thickness(0, 0, 8, 0) };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            row.Children.Add(new TextBlock { Text = r, TextWrapping = TextWrapping.Wrap, Foreground = Build.Res("Muted"), FontSize = 13.5, LineHeight = 22 });
            stack.Children.Add(row);
        }

        var full = new System.Windows.Controls.Button
        {
            Style = Build.StyleOf("BtnSm"),
            Content = Build.IconText("external", L.T("قوانین و مقررات خرید اشتراک"), 16),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // Opens the catalogue's own terms address when the service can resolve it; otherwise it
        // falls back to the subscription section of the site's terms page.
        full.Click += (_, _) => AppService.OpenUrl(_w.Svc.MediaUrl(termsUrl) ?? _w.Svc.SiteUrl("/terms#subscription"));
        stack.Children.Add(full);

        return new Border { Style = Build.StyleOf("Card"), Child = stack };
    }
}
