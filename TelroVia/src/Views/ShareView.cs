/*
 * Builds the share tab entirely in code on a single DashPanel that Render clears and refills from
 * the window's current AppState (_w.S). The tab shows either a grid of device tiles or a detail
 * view for the chosen device. The detail view holds the method choice, the sharing switch, the
 * live status, connected devices and numbered steps. OnState rebuilds only when the signature from
 * Sig differs from the one saved by the last Render. User actions go to _w.Svc and then to
 * Refresh, which awaits _w.Poll before re-rendering so the new state is drawn. The _picking flag
 * lets the picker reappear even when a device is already chosen, and OnShown clears it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Views
{
    /// <summary>
    /// تب «اشتراک با دیگران»: انتخاب دستگاه، تنظیم روش اشتراک، دستگاه‌های وصل و مراحل.
    /// </summary>
    public sealed class ShareView : UserControl, IView
    {
        /// <summary>
        /// Owning window, which supplies the state (S), the service (Svc), polling, toasts and the
        /// power action.
        /// </summary>
        private readonly MainWindow _w;
        /// <summary>
        /// True after "change device" is pressed, which forces the picker even when ShareDevice is
        /// set. Picking a tile and OnShown both clear it.
        /// </summary>
        private bool _picking;
        /// <summary>
        /// Every Render clears this panel's children, so no control built for one render survives
        /// into the next.
        /// </summary>
        private readonly DashPanel _root = new DashPanel { Auto = true };
        /// <summary>
        /// Signature of the last render. Its initial empty value equals what Sig returns for a null
        /// state, so OnState does not render while S is null.
        /// </summary>
        private string _sig = "";

        /// <summary>
        /// Builds nothing here; the first OnShown or changed OnState produces the content.
        /// </summary>
        public ShareView(MainWindow w)
        {
            _w = w;
            Content = _root;
        }

        public string Title => ShareDevices.Title;

        /// <summary>
        /// با رفتن به این تب، اگر دستگاهی انتخاب شده باشد مستقیم تنظیم اشتراک نشان داده می‌شود
        /// و گرنه برگ انتخاب دستگاه. فهرست پورت‌های شبکه هم تازه می‌شود.
        /// </summary>
        public void OnShown()
        {
            // Cleared so that coming back to the tab shows the detail view when a device is
            // already chosen, not a picker left open earlier.
            _picking = false;
            // Ports are refreshed before Render, so the cable choice is drawn after the refresh
            // call.
            _w.Svc.Cable.RefreshPorts();
            Render();
        }

        /// <summary>
        /// صفحه فقط وقتی دوباره ساخته می‌شود که چیزی عوض شده باشد.
        /// </summary>
        public void OnState()
        {
            // Skips the full rebuild on every state tick unless some value read by the view
            // changed.
            if (Sig() != _sig) Render();
        }

        /// <summary>
        /// Joins every value that affects the drawn UI into one '|'-separated string, including the
        /// local _picking flag. For example, a port changing from "1:False" to "1:True" changes the
        /// string and triggers a re-render. Busy is included only as null or not null, so a change
        /// inside a non-null Busy does not re-render.
        /// </summary>
        private string Sig()
        {
            var s = _w.S;
            if (s is null) return "";
            var hi = s.ShareHotspot;
            var ci = s.ShareCable;
            return _picking + "|" + s.Admin + "|" + s.Sharing + "|" + s.ShareDevice + "|" + s.ShareMethod
                + "|" + s.Status.Up + "|" + s.Status.Sharing + "|" + (s.Status.Busy is not null)
                + "|" + s.PathPref + "|" + s.DnsOnly + "|" + s.DnsOnlyBusy
                + "|" + hi.Phase + "|" + hi.Ssid + "|" + hi.Password + "|" + hi.Error
                + "|" + ci.Phase + "|" + ci.Port + "|" + ci.Plugged + "|" + ci.Error
                + "|" + string.Join(",", s.SharePorts.Select(p => p.Index + ":" + p.Plugged))
                + "|" + string.Join(",", s.SharedDevices.Select(d => d.Address + ":" + d.Kind + ":" + d.Host));
        }

        private void Render()
        {
            // The signature is saved before building, so it always describes the state this render
            // used.
            _sig = Sig();
            _root.Children.Clear();
            var s = _w.S;
            // With no state the tab stays empty after the clear.
            if (s is null) return;

            // The picker is shown when no device is chosen or when the user asked to change it.
            if (s.ShareDevice is null || _picking)
            {
                Picker(s);
                return;
            }
            // The detail view receives the ShareKind that ShareDevices.Kind returns for the stored
            // device id.
            Detail(s, ShareDevices.Kind(s.ShareDevice));
        }

        // ---------------------------------------------------------------- انتخاب دستگاه

        private void Picker(AppState s)
        {
            // A single card holding a heading, a hint and a grid of device tiles.
            var stack = new StackPanel { Margin = new Thickness(18, 16, 18, 16) };
            stack.Children.Add(new TextBlock
            {
                Text = L.T("با چه دستگاهی می‌خواهی ای بوستر را به اشتراک بگذاری؟"),
                Style = Build.StyleOf("RowTitle"),
                FontSize = 17,
                TextWrapping = TextWrapping.Wrap,
            });
            stack.Children.Add(new TextBlock
            {
                Text = L.T("دستگاهت را انتخاب کن تا قدم‌به‌قدم بگوییم چطور وصلش کنی."),
                Style = Build.StyleOf("RowSub"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 14),
            });

            // Three fixed columns, one tile per entry in ShareDevices.Kinds. For example, five
            // kinds give two rows, and the second row holds two tiles.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
            foreach (var k in ShareDevices.Kinds) grid.Children.Add(Tile(k, k.Id == s.ShareDevice));
            stack.Children.Add(grid);

            _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = stack });
        }

        /// <summary>
        /// One clickable device tile. The current device gets a 2px Accent border instead of a 1px
        /// Line border.
        /// </summary>
        private Button Tile(ShareKind k, bool current)
        {
            var inner = new StackPanel { Margin = new Thickness(8, 16, 8, 14), HorizontalAlignment = HorizontalAlignment.Center };
            inner.Children.Add(new Icon
            {
                Kind = k.Icon,
                Width = 30,
                Height = 30,
                Foreground = Build.Res("Accent"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            inner.Children.Add(new TextBlock
            {
                Text = k.Name,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0),
                Foreground = Build.Res("Text"),
            });

            var card = new Border
            {
                Child = inner,
                CornerRadius = new CornerRadius(14),
                Background = Build.Res("Surface2"),
                BorderThickness = new Thickness(current ? 2 : 1),
                BorderBrush = Build.Res(current ? "Accent" : "Line"),
                MinHeight = 104,
            };
            var b = new Button
            {
                Style = Build.StyleOf("RowButton"),
                Content = card,
                Margin = new Thickness(5),
                Cursor = Cursors.Hand,
            };
            // The button's content is a Border, so screen readers get the device name set
            // explicitly.
            AutomationProperties.SetName(b, k.Name);
            b.Click += (_, _) =>
            {
                // Stores the device, clears _picking so the next Render shows the detail view,
                // then polls and renders. The task is discarded so the click handler returns at
                // once.
                _w.Svc.SetShareDevice(k.Id);
                _picking = false;
                _ = Refresh();
            };
            return b;
        }

        /// <summary>
        /// Awaits Poll so _w.S holds the updated state, then renders without comparing signatures.
        /// </summary>
        private async Task Refresh() { await _w.Poll(); Render(); }

        // ---------------------------------------------------------------- تنظیم اشتراک

        private void Detail(AppState s, ShareKind k)
        {
            // Builds three or four cards in order: header with method choice, sharing switch with
            // live status, connected devices (only while actually sharing), then steps and a
            // closing note.
            var st = s.Status;
            var method = s.ShareMethod;
            // Any listed port counts as ready, and zero ports disables the cable choice.
            bool portReady = s.SharePorts.Count > 0;

            var head = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };

            var titleRow = new DockPanel();
            var change = new Button
            {
                Style = Build.StyleOf("BtnSm"),
                Content = L.T("تغییر دستگاه"),
                MinWidth = 104,
                Margin = new Thickness(10, 0, 0, 0),
            };
            // Only the local flag changes, so this re-renders directly without polling.
            change.Click += (_, _) => { _picking = true; Render(); };
            // The button is docked right and the icon left before the title is added; as the last
            // DockPanel child, the title fills the remaining space.
            DockPanel.SetDock(change, Dock.Right);
            titleRow.Children.Add(change);

            var ico = new Icon
            {
                Kind = k.Icon,
                Width = 26,
                Height = 26,
                Foreground = Build.Res("Accent"),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(ico, Dock.Left);
            titleRow.Children.Add(ico);
            titleRow.Children.Add(new TextBlock
            {
                Text = L.T("اشتراک با ") + ShareDevices.InLine(k.Name),
                Style = Build.StyleOf("RowTitle"),
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center,
            });
            head.Children.Add(titleRow);

            // Devices that support a cable get two method cards; other devices only get a note
            // that they connect through this PC's hotspot.
            if (k.Cable)
            {
                var ways = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(-5, 12, -5, 0) };
                // The cable card is enabled only when a port exists. Its subtitle switches to a
                // no-free-port message, and Way shows the recommended chip only while the card is
                // enabled.
                ways.Children.Add(Way("cable", "cable",
                    L.T("با کابل شبکه"),
                    portReady ? L.T("پایدارتر، بدون وای‌فای") : L.T("پورت شبکه‌ی آزاد نداری"),
                    method == "cable",
                    portReady, recommended: true));
                ways.Children.Add(Way("hotspot", "wifi",
                    L.T("با هات‌اسپات (وای‌فای)"),
                    L.T("وقتی کابل یا پورت آزاد نداری"),
                    method == "hotspot",
                    enabled: true, recommended: false));
                head.Children.Add(ways);
                // Adds an extra explanation under the cards when there is no free port.
                if (!portReady)
                    head.Children.Add(Note(ShareDevices.NoFreePort, "Muted", new Thickness(0, 10, 0, 0)));
            }
            else
            {
                head.Children.Add(Note(
                    ShareDevices.InLine(k.Name) + L.T(" پورت شبکه ندارد؛ از هات‌اسپات همین کامپیوتر وصل می‌شود."),
                    "Muted", new Thickness(0, 10, 0, 0)));
            }

            _root.Children.Add(new Border
            {
                Style = Build.StyleOf("Card"),
                Child = head,
                Margin = new Thickness(0, 0, 0, 12),
            });

            // The switch reflects s.Sharing and is disabled without Administrator rights.
            var sw = new CheckBox
            {
                Style = Build.StyleOf("Switch"),
                IsChecked = s.Sharing,
                Margin = new Thickness(12, 0, 0, 0),
                IsEnabled = s.Admin,
            };
            AutomationProperties.SetName(sw, L.C("share", "اشتراک"));
            // After WPF toggles the switch, IsChecked is read and SetSharing runs on a pool
            // thread, keeping the UI responsive. If sharing was turned on while the connection is
            // not up, a warning toast follows. A refresh happens in every case.
            sw.Click += async (_, _) =>
            {
                bool on = sw.IsChecked == true;
                await Task.Run(() => _w.Svc.SetSharing(on));
                // Reads _w.S again after the await instead of the captured s, so the toast
                // decision uses the current status.
                if (on && _w.S is { Status: { } st2 } && !st2.Up)
                    _w.Toast(ShareDevices.OnWhileOff, "warn");
                await Refresh();
            };

            var top = new StackPanel();
            top.Children.Add(Build.Row("share", Build.TextPair(Build.Title(L.C("share", "اشتراک")), SwitchLine(s)),
                sw, true, "Accent", 64));

            // آدرس یا رمز فقط وقتی اشتراک روشن است
            var live = new StackPanel { Margin = new Thickness(16, 0, 16, 14) };
            // Order matters: the missing-admin error wins over status, and live status is built
            // only when sharing is on. Otherwise the panel stays empty and is not added.
            if (!s.Admin)
                live.Children.Add(Note(L.T("برنامه بدون دسترسی Administrator اجرا شده؛ اشتراک ممکن نیست."), "ErrText", new Thickness(0)));
            else if (s.Sharing)
                Now(s, st, method, live, k);
            if (live.Children.Count > 0) top.Children.Add(live);

            _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = top, Margin = new Thickness(0, 0, 0, 12) });

            // دستگاه‌های وصل
            if (s.Sharing && st.Up && st.Sharing)
            {
                _root.Children.Add(new TextBlock { Text = L.T("دستگاه‌های وصل"), Style = Build.StyleOf("Section") });
                // With no devices, a placeholder naming the chosen device replaces the list.
                if (s.SharedDevices.Count == 0)
                {
                    _root.Children.Add(new Border
                    {
                        Style = Build.StyleOf("Card"),
                        Margin = new Thickness(0, 0, 0, 12),
                        Child = Note(L.T("هنوز دستگاهی وصل نیست. وقتی ") + ShareDevices.InLine(k.Name)
                            + L.T(" وصل شود، همین‌جا نوشته می‌شود."),
                            "Muted", new Thickness(16, 14, 16, 14)),
                    });
                }
                else
                {
                    var list = new StackPanel();
                    for (int i = 0; i < s.SharedDevices.Count; i++)
                    {
                        var d = s.SharedDevices[i];
                        var title = Build.TitleWithChips(ShareDevices.DeviceName(d.Kind), Build.Chip(L.T("وصل است"), "live"));
                        // A device with an empty or null Host shows only its kind title; otherwise
                        // the host goes on a second line.
                        System.Windows.UIElement right = string.IsNullOrEmpty(d.Host)
                            ? title
                            : Build.TextPair(title, d.Host!);
                        list.Children.Add(Build.Row(ShareDevices.Icon(d.Kind), right, null, i == 0, "On", 56));
                    }
                    _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = list, Margin = new Thickness(0, 0, 0, 12) });
                }
            }

            // مراحل
            _root.Children.Add(new TextBlock { Text = L.T("مراحل"), Style = Build.StyleOf("Section") });
            var steps = new StackPanel { Margin = new Thickness(16, 14, 16, 8) };
            // Steps are numbered from 1 and formatted by ShareDevices.Fa, and the text depends on
            // both the device id and the chosen method.
            int n = 1;
            foreach (var t in ShareDevices.Steps(k.Id, method)) steps.Children.Add(Step(n++, t));
            _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = steps, Margin = new Thickness(0, 0, 0, 10) });
            // A closing note from ShareDevices.About follows the steps card.
            _root.Children.Add(Note(ShareDevices.About, "Muted", new Thickness(6, 0, 6, 12)));
        }

        /// <summary>
        /// The checks run in order, and the first match decides the subtitle. For example, with
        /// sharing on, the connection up and Status.Sharing false, the result is "on; from the next
        /// connection". Only when all three are true is the connected-devices line used.
        /// </summary>
        private static string SwitchLine(AppState s)
        {
            if (!s.Sharing) return L.T("خاموش");
            if (!s.Status.Up) return L.T("روشن؛ وقتی ای بوستر وصل شود کار می‌کند");
            if (!s.Status.Sharing) return L.T("روشن؛ از اتصال بعدی");
            return ShareDevices.ConnectedLine(s.SharedDevices);
        }

        /// <summary>
        /// بخش «الان» وسط کارت: رمز/آدرس روشن بودن (هات‌اسپات/کابل)، هشدار و دکمه‌های اصلاح.
        /// </summary>
        private void Now(AppState s, Status st, string method, StackPanel p, ShareKind k)
        {
            // اتصال برقرار نیست: هشدار و دکمهٔ روشن کردن (با حالت «فقط DNS» اگر انتخاب شده باشد)
            if (!st.Up)
            {
                // DNS mode is assumed when the path preference is "dns" or DNS-only is active; it
                // selects both the warning text and the button label.
                bool dns = s.PathPref == "dns" || s.DnsOnly;
                var warn = FormParts.Warn(ShareDevices.OffWarning(k.Id, dns));
                warn.Margin = new Thickness(0);
                p.Children.Add(warn);

                var fix = new Button
                {
                    Style = Build.StyleOf("BtnPrimary"),
                    Content = ShareDevices.OffAction(dns),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    MinWidth = 170,
                    Margin = new Thickness(0, 10, 0, 0),
                    IsEnabled = st.Busy is null && !s.DnsOnlyBusy,
                };
                // Disabled right away to block repeat clicks; the next render rebuilds the button
                // with a fresh enabled state.
                fix.Click += (_, _) => { fix.IsEnabled = false; _w.PowerFromElsewhere(dns); };
                p.Children.Add(fix);
                return;
            }

            // The connection is up but sharing is not yet in effect, so the user is offered an
            // immediate apply.
            if (!st.Sharing)
            {
                p.Children.Add(Note(L.T("برای اعمال، اتصال یک لحظه قطع و دوباره وصل می‌شود."), "Muted", new Thickness(0)));
                var apply = new Button
                {
                    Style = Build.StyleOf("BtnPrimary"),
                    Content = L.T("همین حالا اعمال کن"),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    MinWidth = 170,
                    Margin = new Thickness(0, 10, 0, 0),
                    IsEnabled = st.Busy is null,
                };
                apply.Click += async (_, _) =>
                {
                    apply.IsEnabled = false;
                    // A false result from ApplySharingNow shows a try-again toast. Refresh runs
                    // either way, and the rebuilt button is enabled again when Busy is null.
                    if (!_w.Svc.ApplySharingNow()) _w.Toast(L.T("الان نمی‌شود؛ کمی صبر کن و دوباره بزن"), "warn");
                    await Refresh();
                };
                p.Children.Add(apply);
                return;
            }

            // روش کابل: وضعیت پورت شبکه را می‌گوید
            if (method == "cable")
            {
                // Phase On reports the port name, in the On color when a cable is plugged and
                // Muted when not. Failed shows the error, or a default text when Error is null.
                // Any other phase shows a preparing message.
                var c = s.ShareCable;
                switch (c.Phase)
                {
                    case CableShare.Phase.On:
                        p.Children.Add(Note(c.Plugged
                            ? L.F("پورت شبکه‌ی «{0}» آماده است و کابل وصل است.", c.Port)
                            : L.F("پورت شبکه‌ی «{0}» آماده است؛ حالا کابل را به دستگاهت بزن.", c.Port),
                            c.Plugged ? "On" : "Muted", new Thickness(0)));
                        break;
                    case CableShare.Phase.Failed:
                        p.Children.Add(Note((c.Error ?? L.T("اشتراک با کابل روشن نشد"))
                            + L.T(". چند لحظه‌ی دیگر خودش دوباره تلاش می‌کند؛ اگر نشد، از هات‌اسپات استفاده کن."), "ErrText", new Thickness(0)));
                        break;
                    default:
                        p.Children.Add(Note(L.T("در حال آماده کردن پورت شبکه…"), "Muted", new Thickness(0)));
                        break;
                }
                return;
            }

            // Every method other than "cable" falls through to the hotspot status.
            var h = s.ShareHotspot;
            switch (h.Phase)
            {
                case HotspotShare.Phase.On:
                    // The name and the password each get a copy row only when non-empty.
                    if (!string.IsNullOrEmpty(h.Ssid))
                        p.Children.Add(CopyRow(L.T("نام هات‌اسپات"), h.Ssid!, L.T("نام کپی شد"), new Thickness(0)));
                    if (!string.IsNullOrEmpty(h.Password))
                        p.Children.Add(CopyRow(L.T("رمز"), h.Password!, L.T("رمز کپی شد"), new Thickness(0, 8, 0, 0)));
                    // The fallback note appears only when Ssid is null. An empty but non-null Ssid
                    // shows neither a row nor this note.
                    if (h.Ssid is null)
                        p.Children.Add(Note(L.T("هات‌اسپات روشن است؛ نام و رمزش را در تنظیمات هات‌اسپات ویندوز ببین."), "Muted", new Thickness(0)));
                    break;
                case HotspotShare.Phase.Failed:
                    // The error text is placed before the fixed "will retry" sentence, and a
                    // button to the Windows hotspot settings follows.
                    p.Children.Add(Note(L.F("{0}. چند لحظه‌ی دیگر خودش دوباره تلاش می‌کند.", h.Error), "ErrText", new Thickness(0)));
                    var go = new Button
                    {
                        Style = Build.StyleOf("Btn"),
                        Content = L.T("تنظیمات هات‌اسپات ویندوز"),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 8, 0, 0),
                    };
                    go.Click += (_, _) => OpenHotspotSettings();
                    p.Children.Add(go);
                    break;
                default:
                    p.Children.Add(Note(L.T("چند ثانیه صبر کن؛ ای بوستر هات‌اسپات را روشن می‌کند…"), "Muted", new Thickness(0)));
                    break;
            }
        }

        /// <summary>
        /// Opens the Windows Mobile hotspot settings page through the ms-settings URI with shell
        /// execute. Any exception is caught and turned into a toast describing the manual path.
        /// </summary>
        private void OpenHotspotSettings()
        {
            try { Process.Start(new ProcessStartInfo("ms-settings:network-mobilehotspot") { UseShellExecute = true }); }
            catch (Exception)
            {
                _w.Toast(L.T("تنظیمات هات‌اسپات باز نشد؛ از تنظیمات ویندوز ← شبکه و اینترنت ← Mobile hotspot بازش کن"), "warn");
            }
        }

        /// <summary>بلوک انتخاب روش اشتراک؛ روش جاری حاشیه و پس‌زمینهٔ آکسنت دارد.</summary>
        private Button Way(string method, string icon, string title, string sub, bool on, bool enabled, bool recommended)
        {
            // The icon and the current card use the Accent brush; other cards use Muted and
            // Surface2.
            var inner = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
            var line = new DockPanel();
            var ico = new Icon
            {
                Kind = icon,
                Width = 22,
                Height = 22,
                Foreground = Build.Res(on ? "Accent" : "Muted"),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(ico, Dock.Left);
            line.Children.Add(ico);
            // For example, the cable card with no free port is disabled, so it gets no chip even
            // though it is recommended.
            line.Children.Add(Build.TitleWithChips(title,
                recommended && enabled ? new[] { Build.Chip(L.T("پیشنهادی"), "accent") } : Array.Empty<Border>()));
            inner.Children.Add(line);
            inner.Children.Add(new TextBlock
            {
                Text = sub,
                Style = Build.StyleOf("RowSub"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(32, 2, 0, 0),
            });

            var card = new Border
            {
                Child = inner,
                CornerRadius = new CornerRadius(14),
                Background = Build.Res(on ? "AccentSoft" : "Surface2"),
                BorderThickness = new Thickness(on ? 2 : 1),
                BorderBrush = Build.Res(on ? "Accent" : "Line"),
            };
            var b = new Button
            {
                Style = Build.StyleOf("RowButton"),
                Content = card,
                Margin = new Thickness(5, 0, 5, 0),
                IsEnabled = enabled,
            };
            // A disabled card is drawn at half opacity in addition to ignoring clicks.
            b.Opacity = enabled ? 1 : 0.5;
            // The spoken name appends a "selected" suffix to the current method.
            AutomationProperties.SetName(b, title + (on ? L.T("، انتخاب شده") : ""));
            // Stores the method, then polls and re-renders so the highlight and the steps follow
            // the new method.
            b.Click += (_, _) => { _w.Svc.SetShareMethod(method); _ = Refresh(); };
            return b;
        }

        /// <summary>
        /// Shared helper for muted, error and status lines. It keeps the RowSub style but overrides
        /// its foreground with the given resource key.
        /// </summary>
        private static TextBlock Note(string text, string brush, Thickness margin) => new()
        {
            Text = text,
            Style = Build.StyleOf("RowSub"),
            Foreground = Build.Res(brush),
            TextWrapping = TextWrapping.Wrap,
            Margin = margin,
            LineHeight = 22,
        };

        /// <summary>
        /// One numbered step: a circle badge docked left, with the wrapped text filling the rest.
        /// </summary>
        private static DockPanel Step(int n, string text)
        {
            var p = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // A corner radius of 12 on a 24×24 box makes the badge a circle.
            var num = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                Background = Build.Res("AccentSoft"),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = ShareDevices.Fa(n),
                    FontSize = 12.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = Build.Res("Accent"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            DockPanel.SetDock(num, Dock.Left);
            p.Children.Add(num);
            p.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = Build.Res("Text"),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22,
                VerticalAlignment = VerticalAlignment.Center,
            });
            return p;
        }

        /// <summary>ردیف نمایش یک مقدار با دکمهٔ کپی کنار آن.</summary>
        private DockPanel CopyRow(string label, string value, string done, Thickness margin)
        {
            var row = new DockPanel { Margin = margin };
            var b = new Button
            {
                Style = Build.StyleOf("BtnSm"),
                Content = Build.IconText("copy", L.T("کپی")),
                MinWidth = 84,
                Margin = new Thickness(8, 0, 0, 0),
            };
            AutomationProperties.SetName(b, L.T("کپی ") + label);
            // Copies the value captured when the row was built and shows the given confirmation
            // text.
            b.Click += (_, _) => FormParts.Copy(_w, value, done);
            DockPanel.SetDock(b, Dock.Right);
            row.Children.Add(b);

            var lab = new TextBlock { Text = label, Foreground = Build.Res("Muted"), Width = 92, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(lab, Dock.Left);
            row.Children.Add(lab);
            row.Children.Add(new Border
            {
                Background = Build.Res("Surface2"),
                BorderBrush = Build.Res("Line"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 0, 12, 0),
                MinHeight = 38,
                Child = new TextBlock
                {
                    Text = value,
                    FlowDirection = FlowDirection.LeftToRight,
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    Foreground = Build.Res("Accent"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            });
            return row;
        }
    }
}
