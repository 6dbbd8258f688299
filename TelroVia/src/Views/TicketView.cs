/*
 * Shows one report's thread with a reply box and lets the user close the report. Open must set an
 * id first, because Load returns at once while the id is empty; Load then fetches the thread,
 * tells the service the answer was opened, and rebuilds the page. Send and Close each run their
 * request and then reload, so the page shows the server's current status. The _busy flag guards
 * Load, Send and Close against overlap, and _t keeps the last loaded thread, which also decides
 * the top actions.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TelroVia.Views;

using TelroVia.Controls;
using TelroVia.Ui;
using TelroVia.Core;

/// <summary>بخش پشتیبانی: ثبت یک دستیک و پیام‌های بعدی.</summary>
public sealed class TicketView : UserControl, IView
    {
        private readonly MainWindow _w;
        private readonly StackPanel _root = new StackPanel();
        private readonly TextBlock _err = Form.Err();
        /// <summary>
        /// Picture cache handed to TicketPictures.For for every message; it is cleared only when
        /// Open switches to another report.
        /// </summary>
        private readonly Dictionary<string, byte[]> _pictures = new Dictionary<string, byte[]>();
        private readonly TextBox _reply;
        private readonly AttachPicker _pics;
        private string _id = "";
        private TicketThread? _t;
        private bool _busy;

        public TicketView(MainWindow w)
        {
            _w = w;
            _reply = new TextBox
            {
                Style = Build.StyleOf("Field"),
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 110,
                VerticalContentAlignment = VerticalAlignment.Top,
                Padding = new Thickness(12, 10, 12, 10),
                MaxLength = 4000,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            _pics = new AttachPicker(_err);
            Content = _root;
        }

        public string Title => L.T("گزارش مشکل");

        /// <summary>
        /// Before the first load, or when the report is closed, only refresh is offered; otherwise
        /// a close action is added.
        /// </summary>
        public IReadOnlyList<TopAction> Actions =>
            _t?.Ticket == null || _t.Ticket.Status == "closed"
                ? [new TopAction("refresh", L.T("به‌روزرسانی"), () => Load())]
                : [new TopAction("refresh", L.T("به‌روزرسانی"), () => Load()), new TopAction("lock", L.T("بستن گزارش"), () => Close(), true)];

        public void Open(string id)
        {
            // Reopening the same id keeps the loaded thread, the draft reply and the picked
            // pictures.
            if (_id != id)
            {
                _t = null;
                _root.Children.Clear();
                _reply.Text = "";
                _pics.Clear();
                _pictures.Clear();
            }
            _id = id;
        }

        public async void OnShown() => await Load();

        private async Task Load()
        {
            if (_id == "" || _busy)
            {
                return;
            }

            _busy = true;
            try
            {
                // The loading hint is added only while no thread has been loaded, and Open has
                // already cleared the page for a new id.
                TextBlock? hint = null;
                if (_t == null)
                {
                    hint = new TextBlock { Style = Build.StyleOf("Hint"), Text = L.T("در حال گرفتن گزارش…"), HorizontalAlignment = HorizontalAlignment.Center };
                    _root.Children.Add(hint);
                }
                string id = _id;
                (TicketThread? t, ApiException? error) = await _w.Svc.Ticket(id);
                if (id != _id)
                {
                    _busy = false;
                    await Load();
                    return;
                }
                if (t == null)
                {
                    if (hint != null)
                    {
                        _root.Children.Remove(hint);
                    }
                    // On failure a toast appears and any thread already rendered stays on screen
                    // unchanged.
                    _w.Toast(error?.Message ?? L.T("گزارش گرفته نشد"), "error");
                    return;
                }

                _t = t;
                _w.Svc.AnswerOpened(t.Ticket);
                Render();
            }
            finally { _busy = false; }
        }

        private void Render()
        {
            // Render is called only after Load has set _t, so the thread cannot be null here.
            TicketThread t = _t!;
            _root.Children.Clear();

            var head = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };
            WrapPanel title = new WrapPanel();
            title.Children.Add(new TextBlock
            {
                Text = t.Ticket.Subject, FlowDirection = L.FlowOf(t.Ticket.Subject),
                FontSize = 17, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
            });
            Border chip = Tickets.StatusChip(t.Ticket.Status);
            chip.Margin = new Thickness(8, 0, 0, 0);
            title.Children.Add(chip);
            head.Children.Add(title);
            head.Children.Add(Build.Sub(L.T("ثبت ") + Fmt.WhenIso(t.Ticket.CreatedAt, true)));
            _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = head, Margin = new Thickness(0, 0, 0, 10) });

            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            foreach (TicketMessage message in t.Messages)
            {
                // Messages not from an admin are passed as the user's own.
                stack.Children.Add(Tickets.Bubble(message, !message.FromAdmin, null,
                    TicketPictures.For(_w, _id, message, _pictures)));
            }
            _root.Children.Add(stack);

            var form = new StackPanel { Margin = new Thickness(16) };
            // On a closed report the label warns that a new message reopens it.
            form.Children.Add(Form.Labeled(t.Ticket.Status == "closed" ? L.T("پیام تازه (گزارش دوباره باز می‌شود)") : L.T("پاسخ"), Form.Detach(_reply), Form.Detach(_err)));
            form.Children.Add(Form.Detach(_pics));
            var send = new Button
            {
                Style = Build.StyleOf("BtnPrimary"), Content = Build.IconText("send", L.T("ارسال"), 20),
            };
            send.Click += async (_, _) => await Send();
            form.Children.Add(send);
            _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = form });
            // The top bar is refreshed because the close action depends on the status just loaded.
            _w.RefreshActions(this);
        }

        private async Task Send()
        {
            if (_busy || _t == null)
            {
                return;
            }

            Form.ShowErr(_err, null);
            if (_pics.Busy)
            {
                Form.ShowErr(_err, L.T("عکس هنوز آماده نشده؛ چند لحظه صبر کن"));
                return;
            }

            string message = _reply.Text.Trim();
            IReadOnlyList<byte[]> images = _pics.Images;
            // The text is trimmed first. "a" alone fails, "a" with one picture passes, and an
            // empty text with pictures passes.
            if (message.Length > 4000 || (images.Count == 0 && message.Length < 2))
            {
                Form.ShowErr(_err, L.T("پیام را بنویس یا عکسی بفرست (حداکثر ۴۰۰۰ حرف)"));
                return;
            }

            _busy = true;
            try
            {
                (TicketInfo? reply, ApiException? error) = await _w.Svc.ReplyTicket(_id, message, images);
                if (reply == null)
                {
                    NameWarning? warn = NameWarning.From(error);
                    if (warn != null)
                    {
                        _w.ShowNameWarning(warn);
                        return;
                    }
                    Form.ShowErr(_err, error?.Message ?? L.T("ارسال نشد"));
                    return;
                }
                _reply.Text = "";
                _pics.Clear();
            }
            finally { _busy = false; }
            // Load runs after the finally block because it returns at once while _busy is still
            // set.
            await Load();
            _w.ScrollToEnd();
        }

        private async Task Close()
        {
            // The confirmation dialog appears only when nothing is running and a thread is loaded,
            // because the checks short-circuit.
            if (_busy || _t == null || !await _w.Confirm(L.T("گزارش بسته شود؟"), L.T("اگر بعداً پیام تازه‌ای بفرستی، دوباره باز می‌شود."), L.T("بستن")))
            {
                return;
            }
            _busy = true;
            try
            {
                (TicketInfo? ticket, ApiException? error) = await _w.Svc.CloseTicket(_id);
                if (ticket == null)
                {
                    _w.Toast(error?.Message ?? L.T("بسته نشد"), "error");
                }
                else
                {
                    _w.Toast(L.T("گزارش بسته شد"), "ok");
                }
            }
            finally { _busy = false; }
            // The page reloads whether or not the close succeeded, so the status and actions match
            // the server.
            await Load();
        }
    }
