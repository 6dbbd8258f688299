/*
 * Builds the video list page by rebuilding a root stack with one of four states: a sign-in prompt
 * for guests, a loading or error hint, an empty state, or a uniform grid of video cards. OnShown
 * first renders the service's cached list, then Load fetches a fresh one. On a 401, Load polls the
 * session and re-renders, and any other error becomes a message. Each card pairs a cover from the
 * public static Cover with a title block and a LikeButton that updates optimistically. The grid's
 * column count follows the control's width through SizeChanged.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;
using CardIcon = TelroVia.Controls.Icon;

namespace TelroVia.Views;

/// <summary>«ویدئوها» — لیست ویدئوها با پوستر، عنوان، زمان، لایک و شمار نظر؛ بدون ورود، دعوت به ورود نشان داده می‌شود.</summary>
public sealed class VideosView : UserControl, IView
{
    /// <summary>
    /// Main window that supplies the session (S), the service (Svc), navigation, toasts and the
    /// current-view check.
    /// </summary>
    private readonly MainWindow _w;
    private readonly StackPanel _root = new();
    /// <summary>
    /// Set only when cards are rendered, and reset to null at the start of every Render, so the
    /// SizeChanged handler never resizes a grid that was removed.
    /// </summary>
    private UniformGrid? _grid;
    /// <summary>
    /// Last load error text: cleared in OnShown, set by Load, and read by Render to choose the hint
    /// text and colour.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Guards against overlapping fetches, such as a refresh press while the OnShown load is still
    /// pending.
    /// </summary>
    private bool _loading;

    public VideosView(MainWindow w)
    {
        _w = w;
        Content = _root;
        // Only width changes recompute columns; Render also sets them from ActualWidth when it
        // builds the grid.
        SizeChanged += (_, e) =>
        {
            if (e.WidthChanged && _grid is not null) _grid.Columns = Videos.Columns(ActualWidth);
        };
    }

    public string Title => Videos.Title;

    /// <summary>
    /// Starts Load without awaiting it; a second press during a fetch returns early because of
    /// _loading.
    /// </summary>
    public IReadOnlyList<TopAction> Actions => [new("refresh", L.T("به‌روزرسانی"), () => _ = Load())];

    /// <summary>
    /// Renders the cached list at once so the page is not blank, then reloads; VideoList may be
    /// null, which shows the loading hint to a signed-in user.
    /// </summary>
    public async void OnShown()
    {
        _error = null;
        Render(_w.Svc.VideoList, markSeen: true);
        await Load();
    }

    private async Task Load()
    {
        var s = _w.S;
        // A guest or missing session does no fetch, so the sign-in prompt from the first Render
        // stays on screen.
        if (s is null || !s.SignedIn || _loading) return;
        _loading = true;
        try
        {
            var (list, err) = await _w.Svc.LoadVideos();
            // A 401 means the session is gone: Poll refreshes the account, then Render(null) shows
            // the sign-in prompt if the user is now signed out, or otherwise the loading hint.
            if (err is { Status: 401 })
            {
                await _w.Poll();   // نشست افتاده: بازنگری کاملِ حساب و برچسب، حالت مهمان برمی‌گردد
                Render(null);
                return;
            }
            // The error is kept only when no list came back; a returned list clears it even if err
            // is set.
            _error = list is null && err is not null ? Videos.Error(err) : null;
            // The view may have been left during the await, so it only redraws while still
            // current; _error is updated either way.
            if (ReferenceEquals(_w.CurrentView, this)) Render(list, markSeen: true);
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Rebuilds the whole page from scratch on every call; markSeen is passed only by OnShown and
    /// Load.
    /// </summary>
    private void Render(IReadOnlyList<VideoInfo>? list, bool markSeen = false)
    {
        _root.Children.Clear();
        _grid = null;
        // The pattern covers both a null session and a signed-out one.
        if (_w.S is not { SignedIn: true })
        {
            // دیدن و تماشای ویدئوها ورود می‌خواهد؛ بدون حساب، ایست در جای خالی صفحه.
            var box = new StackPanel { Margin = new Thickness(18, 16, 18, 18) };
            box.Children.Add(Build.Title(Videos.Title));
            box.Children.Add(new TextBlock
            {
                Text = L.T("ویدئوهای گیم‌پلی و کیفیت اتصال با ای بوستر. برای دیدن ویدئوها اول وارد حسابت شو."), Style = Build.StyleOf("RowSub"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12)
            });
            var signIn = new Button { Style = Build.StyleOf("BtnPrimary"), Content = L.T("ورود به حساب"), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 160 };
            // Passes the page key so that sign-in can return here.
            signIn.Click += (_, _) => _w.SignInThenReturn("videos");
            box.Children.Add(signIn);
            _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = box });
            return;
        }
        // No list yet: the error text is shown in ErrText colour if there is one, otherwise the
        // loading text in Muted.
        if (list is null)
        {
            _root.Children.Add(new TextBlock
            {
                Style = Build.StyleOf("Hint"), Margin = new Thickness(6, 4, 6, 0), TextWrapping = TextWrapping.Wrap,
                Text = _error ?? Videos.Loading,
                Foreground = _error is null ? Build.Res("Muted") : Build.Res("ErrText")
            });
            return;
        }
        if (_error is not null)
            _root.Children.Add(new TextBlock { Style = Build.StyleOf("Hint"), Margin = new Thickness(6, 0, 6, 10), TextWrapping = TextWrapping.Wrap, Text = _error, Foreground = Build.Res("ErrText") });
        if (list.Count == 0)
        {
            _root.Children.Add(Build.Empty("video", Videos.Empty));
            return;
        }
        // One timestamp is shared by all cards, so every IsNew check compares against the same
        // moment.
        var now = DateTimeOffset.UtcNow;
        // The -8 side margins cancel each card's 8 px side margins, so the outer cards line up
        // with the page edge.
        _grid = new UniformGrid { Columns = Videos.Columns(ActualWidth), Margin = new Thickness(-8, 0, -8, 0) };
        // IsNew reads Prefs.VideoSeen before VideosListed runs below, so the new badges reflect
        // the state from before this render marks the list as seen.
        foreach (var v in list) _grid.Children.Add(Card(v, Videos.IsNew(v, _w.Svc.Prefs.VideoSeen, now)));
        _root.Children.Add(_grid);
        // Records the listed videos only after a real list was drawn; the empty and null branches
        // return earlier.
        if (markSeen) _w.Svc.VideosListed(list);
    }

    /// <summary>
    /// Lays out a card as a cover button on top, then a row with the avatar docked left, the stats
    /// docked right and the title block filling the middle.
    /// </summary>
    private FrameworkElement Card(VideoInfo v, bool fresh)
    {
        var cover = Cover(_w.Svc, v, 12);
        var coverButton = new Button { Style = Build.StyleOf("RowButton"), Template = Plain, Content = cover, Cursor = Cursors.Hand };
        // The screen-reader name puts the new tag first when fresh, then the title and meta,
        // joined by the localized separator.
        AutomationProperties.SetName(coverButton, (fresh ? Videos.NewTag + L.T("، ") : "") + v.Title + L.T("، ") + Videos.Meta(v));
        coverButton.Click += (_, _) => _w.OpenVideo(v);
        // Hovering the cover shows the play mark, and leaving hides it again.
        coverButton.MouseEnter += (_, _) => PlayMark(cover, true);
        coverButton.MouseLeave += (_, _) => PlayMark(cover, false);

        var lines = new StackPanel();
        // With LineHeight 22 and MaxHeight 44, the title shows at most two lines before trimming.
        lines.Children.Add(new TextBlock
        {
            Text = v.Title, FlowDirection = L.FlowOf(v.Title), FontSize = 15, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, LineHeight = 22,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight, MaxHeight = 44
        });
        lines.Children.Add(new TextBlock { Text = Videos.Channel, Style = Build.StyleOf("RowSub"), Margin = new Thickness(0, 3, 0, 0) });
        var meta = new WrapPanel { Margin = new Thickness(0, 1, 0, 0) };
        meta.Children.Add(new TextBlock { Text = Videos.ListMeta(v), Style = Build.StyleOf("RowSub"), VerticalAlignment = VerticalAlignment.Center });
        if (fresh)
        {
            var chip = Build.Chip(Videos.NewTag, "accent", double.PositiveInfinity);
            chip.Margin = new Thickness(8, 0, 0, 0);
            meta.Children.Add(chip);
        }
        lines.Children.Add(meta);
        // It is not focusable, so keyboard focus stops once per card on the cover button, which
        // opens the same video.
        var titleBlock = new Button { Style = Build.StyleOf("RowButton"), Template = Plain, Content = lines, Cursor = Cursors.Hand, Focusable = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        titleBlock.Click += (_, _) => _w.OpenVideo(v);
        // Every card shows the app logo, not a per-channel image.
        var avatar = new AvatarCircle(36) { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0) };
        avatar.Show(Logo);

        var stats = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 0, 0, 0) };
        // Compact like button with no changed callback; a failure message becomes a warning toast.
        stats.Children.Add(LikeButton(v, true, liked => _w.Svc.LikeVideo(v, liked), null, m => _w.Toast(m, "warn")));
        stats.Children.Add(CommentCount(v.Comments));
        var meRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(avatar, Dock.Left);
        DockPanel.SetDock(stats, Dock.Right);
        meRow.Children.Add(avatar);
        meRow.Children.Add(stats);
        // Added last so the DockPanel's last-child fill gives the title the width left between
        // avatar and stats.
        meRow.Children.Add(titleBlock);

        return new StackPanel { Margin = new Thickness(8, 0, 8, 26), Children = { coverButton, meRow } };
    }

    /// <summary>قالب دکمهٔ بی‌ظاهر.</summary>
    static readonly ControlTemplate Plain = MakePlain();

    /// <summary>قالب دکمهٔ گرد (دکمهٔ لایک).</summary>
    static readonly ControlTemplate Round = MakeRound();

    /// <summary>
    /// A transparent rather than null background keeps the whole area clickable; binding the
    /// presenter's alignment to HorizontalContentAlignment lets the title block stretch. Sealing
    /// makes the shared static template read-only.
    /// </summary>
    static ControlTemplate MakePlain()
    {
        var t = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border));
        bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        bd.AppendChild(cp);
        t.VisualTree = bd; t.Seal();
        return t;
    }

    /// <summary>
    /// The border takes the button's background, border brush, thickness and padding, with a fixed
    /// 18 radius and centred content, so the compact and full like buttons can differ only in
    /// properties.
    /// </summary>
    static ControlTemplate MakeRound()
    {
        var t = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border));
        bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(18));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        bd.AppendChild(cp);
        t.VisualTree = bd; t.Seal();
        return t;
    }

    /// <summary>نشان برنامه برای آواتار کارت‌ها.</summary>
    public static readonly ImageSource Logo = LoadLogo();

    /// <summary>
    /// Freezing makes the shared static image read-only so that any number of avatars can reuse it.
    /// </summary>
    static ImageSource LoadLogo()
    {
        var img = new BitmapImage(new Uri("pack://application:,,,/TelroVia.Shared;component/Assets/logo-64.png"));
        img.Freeze();
        return img;
    }

    /// <summary>پوستر ویدئو با نسبت ۱۶ به ۹ پهنای خودش، نشان پخش در میانه (پنهان تا اشارهٔ موس)
    /// و زمان ویدئو پایین چپ آن.</summary>
    public static Border Cover(AppService svc, VideoInfo v, double radius)
    {
        // Forced left-to-right so the duration badge stays bottom-left even under a right-to-left
        // UI.
        var box = new Border { CornerRadius = new CornerRadius(radius), Background = Build.Res("Surface3"), FlowDirection = FlowDirection.LeftToRight };
        // Keeps height at 16:9 of width; for example, width 300 gives 300 × 9 / 16 = 168.75, which
        // rounds to 169.
        box.SizeChanged += (_, e) => { if (e.WidthChanged) box.Height = System.Math.Round(e.NewSize.Width * 9d / 16d); };
        var layers = new Grid();
        var play = new Border
        {
            Width = 54, Height = 54, CornerRadius = new CornerRadius(27), Background = new SolidColorBrush(Color.FromArgb(0xB0, 0x00, 0x00, 0x00)),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed,
            Child = new CardIcon { Kind = "play", Width = 24, Height = 24, Margin = new Thickness(4, 0, 0, 0) /* دید بصری در وسط، نه در ریشهٔ مثلث */ , HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            Tag = "play"
        };
        layers.Children.Add(play);
        // A zero or negative duration shows no badge.
        if (v.DurationSec > 0)
            layers.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xC8, 0, 0, 0)), CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 1, 6, 2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(8),
                Child = new TextBlock { Text = Videos.Clock(v.DurationSec), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White }
            });
        box.Child = layers;
        // Fire-and-forget: the Surface3 background stays as a placeholder until a poster arrives,
        // or for good if none does.
        _ = LoadCover(svc, box, v.Thumb);
        return box;
    }

    /// <summary>
    /// Does nothing unless the cover's child is the layer grid that Cover builds.
    /// </summary>
    static void PlayMark(Border cover, bool on)
    {
        if (cover.Child is Grid layers)
            foreach (var b in layers.Children.OfType<Border>().Where(b => Equals(b.Tag, "play")))
                b.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>دکمهٔ لایک/پس‌گرفتن لایک با شمارنده؛ حالت بی‌درنگ عوض می‌شود و اگر پاسخی نیامد برمی‌گردد.</summary>
    public static Button LikeButton(VideoInfo v, bool compact, Func<bool, Task<(VideoInfo?, ApiException?)>> toggle, Action<VideoInfo>? changed = null, Action<string>? failed = null)
    {
        // Local copies captured by the closures hold the button's state; v itself is not changed
        // here.
        var liked = v.Liked;
        var likes = v.Likes;
        // Blocks further clicks while a toggle request is in flight.
        var busy = false;
        var icon = new CardIcon { Kind = "heart", Width = compact ? 17 : 19, Height = compact ? 17 : 19, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        var count = new TextBlock { FontSize = compact ? 13 : 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        var b = new Button
        {
            Style = Build.StyleOf("RowButton"), Template = Round, Cursor = Cursors.Hand,
            Padding = compact ? new Thickness(10, 5, 10, 5) : new Thickness(16, 8, 16, 8),
            BorderThickness = new Thickness(compact ? 0 : 1),
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { icon, count } },
            HorizontalAlignment = HorizontalAlignment.Left
        };
        if (!compact) b.Background = Build.Res("Surface2");

        // Redraws the icon, count, border, tooltip and screen-reader name from liked and likes; it
        // runs at creation, after the optimistic change and after the reply.
        void Paint()
        {
            icon.Filled = liked;
            icon.Foreground = liked ? Build.Res("Off") : Build.Res(compact ? "Muted" : "Text");
            count.Foreground = liked ? Build.Res("Off") : Build.Res(compact ? "Muted" : "Text");
            count.Text = Videos.Fa(likes) + (compact ? "" : L.T(" لایک"));
            b.BorderBrush = liked ? Build.Res("Off") : Build.Res("LineStrong");
            var name = liked ? L.F("پس گرفتن لایک ({0} لایک)", Videos.Fa(likes)) : L.F("لایک ({0} لایک)", Videos.Fa(likes));
            b.ToolTip = liked ? L.T("پس گرفتن لایک") : L.T("لایک");
            AutomationProperties.SetName(b, name);
        }

        Paint();
        b.Click += async (_, e) =>
        {
            // Marks the click handled so it does not bubble on to ancestor elements.
            e.Handled = true;
            if (busy) return;
            busy = true;
            var want = !liked;
            // Optimistic step: 5 likes, not liked, becomes 6 and liked; Max keeps the count from
            // going below 0.
            likes = Math.Max(0, likes + (want ? 1 : -1));
            liked = want;
            Paint();
            try
            {
                var (updated, err) = await toggle(want);
                if (updated is not null)
                {
                    // Server values replace the optimistic guess.
                    likes = updated.Likes;
                    liked = updated.Liked;
                    changed?.Invoke(updated);
                }
                else
                {
                    // Reverts the optimistic step, so 6 goes back to 5 and liked returns to false.
                    likes = Math.Max(0, likes + (want ? -1 : 1));
                    liked = !want;
                    // A null result with no error reverts silently; failed is invoked only when
                    // err is set.
                    if (err is not null) failed?.Invoke(Videos.Error(err));
                }
                Paint();
            }
            finally { busy = false; }
        };
        return b;
    }

    private static StackPanel CommentCount(int n)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 4, 10, 0) };
        AutomationProperties.SetName(row, Videos.Fa(n) + L.T(" نظر"));
        row.Children.Add(new CardIcon { Kind = "message", Width = 16, Height = 16, Foreground = Build.Res("Muted"), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = Videos.Fa(n), Style = Build.StyleOf("RowSub"), VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// A null path, missing bytes or an image that fails to decode all leave the placeholder
    /// background; UniformToFill covers the 16:9 box and crops any overflow.
    /// </summary>
    private static async Task LoadCover(AppService svc, Border box, string? path)
    {
        if (path is null) return;
        var bytes = await svc.Image(path);
        var img = bytes is null ? null : Images.FromBytes(bytes, 720);
        if (img is null) return;
        box.Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
    }
}
