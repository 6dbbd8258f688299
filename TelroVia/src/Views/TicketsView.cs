/*
 * Shows the signed-in user's problem reports and a form for filing a new one, replacing the
 * children of one root panel for each page state. OnShown and the refresh action both call Load,
 * which fetches the list through the window's service and then renders it, shows a sign-in or
 * plans card, or shows an error line. The form controls are built once in the constructor, and
 * Render puts the same _form into a fresh card on each render, so typed text and picked pictures
 * survive a reload. Create checks the input locally, sends the report, maps server errors onto
 * fields, and on success clears the form and opens the new report's thread. One _busy flag keeps
 * Load and Create from overlapping.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TelroVia.Views;

using TelroVia.Controls;
using TelroVia.Ui;
using TelroVia.Core;

/// <summary>ثبت دستیک و گزارش مشکل (پشتیبانی).</summary>
public sealed class TicketsView : UserControl, IView
    {
        private readonly MainWindow _w;
        /// <summary>
        /// Holds the whole page; Load, Gate and Render each clear it and refill it for their state.
        /// </summary>
        private readonly DashPanel _root = new() { Auto = true };
        private readonly TextBox _title = Form.Field();
        private readonly FormInput _titleInput;
        private readonly TextBox _message;
        private readonly FormInput _messageInput;


public static string Intro => L.T("اگر در اتصال، لگ، خرید یا خود بازی مشکلی داری، این‌جا گزارش بده تا بررسی کنیم؛ می‌توانی عکس صفحه هم بفرستی.");
        /// <summary>
        /// Receives picture errors both from the AttachPicker and from ShowErrors under the
        /// "images" key.
        /// </summary>
        private readonly TextBlock _picsErr = Form.Err();
        private readonly AttachPicker _pics;
        private readonly StackPanel _form;
        private readonly Button _send;
        private readonly TextBlock _err = Form.Err();
        /// <summary>
        /// Shared by Load and Create, so a refresh pressed while a report is being sent returns at
        /// once, and the reverse.
        /// </summary>
        private bool _busy;

        public TicketsView(MainWindow w)
        {
            _w = w;
            _title.MaxLength = 120;
            _titleInput = new FormInput("title", L.T("عنوان"), _title, null, L.T("مثلاً: وسط مسابقه قطع شدم"));
            _message = new TextBox
            {
                Style = Build.StyleOf("Field"),
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 130,
                VerticalContentAlignment = VerticalAlignment.Top,
                Padding = new Thickness(12, 10, 12, 10),
                MaxLength = 4000,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            _messageInput = new FormInput("message", L.T("توضیحات"), _message, null, L.T("چه اتفاقی افتاد؟ با کدام بازی و چه اینترنتی؟ اگر پیام خطا دیدی، همان را بنویس."));
            // Editing a field clears that field's error straight away instead of waiting for the
            // next send.
            _title.TextChanged += (_, _) => _titleInput.Show(null);
            _message.TextChanged += (_, _) => _messageInput.Show(null);
            _pics = new AttachPicker(_picsErr) { Margin = new Thickness(0) };
            _form = new StackPanel { Margin = new Thickness(16) };
            _form.Children.Add(_titleInput.View);
            _form.Children.Add(_messageInput.View);
            var pics = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            pics.Children.Add(new TextBlock { Text = L.T("عکس از مشکل (اختیاری)"), FontWeight = FontWeights.SemiBold, FontSize = 13.5, Margin = new Thickness(0, 0, 0, 6) });
            pics.Children.Add(_pics);
            // The hint takes its formats from TicketImages.Formats and a fixed limit of 3
            // pictures, with the digits turned into Persian ones.
            pics.Children.Add(new TextBlock
            {
                Style = Build.StyleOf("Hint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
                Text = Fmt.PersianDigits(L.F("فقط {0} · حداکثر {1} عکس. عکس‌ها پیش از ارسال کوچک می‌شوند.", TicketImages.Formats, 3)),
            });
            pics.Children.Add(_picsErr);
            _form.Children.Add(pics);
            _form.Children.Add(_err);
            _send = new Button
            {
                Style = Build.StyleOf("BtnPrimary"), Content = Build.IconText("send", L.T("ارسال گزارش"), 20),
                Margin = new Thickness(0, 4, 0, 0),
            };
            // Create returns early while _busy is set, so repeated clicks during a send do
            // nothing.
            _send.Click += async (_, _) => await Create();
            _form.Children.Add(_send);
            _err.Margin = new Thickness(0, 0, 0, 8);
            Content = _root;
        }

        public string Title => L.T("گزارش مشکل");

        public IReadOnlyList<TopAction> Actions => [new TopAction("refresh", L.T("به‌روزرسانی"), () => Load())];

        /// <summary>
        /// OnShown is a void hook, so the task is awaited inside an async void method.
        /// </summary>
        public async void OnShown() => await Load();

        private async Task Load()
        {
            if (_busy)
            {
                return;
            }

            // Only an explicit false opens the sign-in card; when S is null the comparison is
            // false and loading goes ahead.
            if (_w.S?.SignedIn == false)
            {
                Gate(L.T("برای ثبت گزارش مشکل اول وارد حسابت شو."), L.T("ورود به حساب"), "login");
                return;
            }

            _busy = true;
            try
            {
                // The loading hint appears only when the page is empty, which is the first show;
                // on refresh the old list stays visible until the result arrives.
                if (_root.Children.Count == 0)
                {
                    _root.Children.Add(new TextBlock { Style = Build.StyleOf("Hint"), Text = L.T("در حال گرفتن گزارش‌ها…"), HorizontalAlignment = HorizontalAlignment.Center });
                }
                (TicketList? list, var error) = await _w.Svc.Tickets();
                // The service returns either a list or an error, and a null list means failure.
                if (list == null)
                {
                    // This server code means the account has no subscription, so the page becomes
                    // a card pointing to the plans view and showing the server's message.
                    if (error?.Code == "subscription_required")
                    {
                        NotSubscriber(error.Message);
                        return;
                    }

                    _root.Children.Clear();
                    _root.Children.Add(new TextBlock { Style = Build.StyleOf("Hint"), Text = error?.Message ?? L.T("گزارش‌ها گرفته نشد"), Foreground = Build.Res("ErrText") });
                    return;
                }
                // The service gets the fresh tickets before Render, which then asks the same
                // service, ticket by ticket, whether an answer is unread.
                _w.Svc.TicketsLoaded(list.Tickets);
                Render(list);
            }
            finally { _busy = false; }
        }

        /// <summary>کارت وضعیت به‌جای صفحه (مثل صفحهٔ اشتراک): ورود لازم است یا اشتراک اصلی.</summary>
        private void Gate(string text, string button, string view)
        {
            // Gate replaces everything, including any list or form, with a single card whose
            // button navigates to the given view key.
            _root.Children.Clear();
            StackPanel inner = new StackPanel { Margin = new Thickness(18, 16, 18, 18) };
            inner.Children.Add(Build.Title(L.T("گزارش مشکل")));
            inner.Children.Add(new TextBlock { Text = L.T("اگر در اتصال، لگ، خرید یا خود بازی مشکلی داری، این‌جا گزارش بده تا بررسی کنیم؛ می‌توانی عکس صفحه هم بفرستی."), Style = Build.StyleOf("RowSub"), Margin = new Thickness(0, 4, 0, 8) });
            inner.Children.Add(new TextBlock { Text = text, Style = Build.StyleOf("RowSub"), Margin = new Thickness(0, 0, 0, 12) });
            var action = new Button { Style = Build.StyleOf("BtnPrimary"), Content = button, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 160 };
            action.Click += (_, _) => _w.Go(view);
            inner.Children.Add(action);
            _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = inner });
        }

        private void NotSubscriber(string message) =>
            Gate(message, L.T("مشاهده‌ی اشتراک‌ها"), "plans");

        private void Render(TicketList list)
        {
            _root.Children.Clear();
            _root.Children.Add(new TextBlock { Text = L.T("اگر در اتصال، لگ، خرید یا خود بازی مشکلی داری، این‌جا گزارش بده تا بررسی کنیم؛ می‌توانی عکس صفحه هم بفرستی."), Style = Build.StyleOf("Hint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 0, 6, 14) });
            _root.Children.Add(new TextBlock { Text = L.T("گزارش تازه"), Style = Build.StyleOf("Section"), Margin = new Thickness(6, 0, 6, 8) });
            // The server decides whether a new report is allowed; when it is not, a hint takes the
            // form's place.
            if (list.CanCreate)
            {
                _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = Form.Detach(_form) });
            }
            else
            {
                _root.Children.Add(new TextBlock
                {
                    Style = Build.StyleOf("Hint"), Margin = new Thickness(6, 0, 6, 0),
                    Text = L.T("الان نمی‌توانی گزارش تازه ثبت کنی (حداکثر ۵ گزارش باز). اول جواب گزارش‌های بازت را بگیر یا ببندشان."),
                });
            }
            _root.Children.Add(new TextBlock { Text = L.F("گزارش‌های من ({0})", list.Tickets.Count), Style = Build.StyleOf("Section") });
            // With no tickets the method adds an empty-state placeholder and stops before building
            // the rows card.
            if (list.Tickets.Count == 0)
            {
                _root.Children.Add(Build.Empty("message", L.T("هنوز گزارشی ثبت نکرده‌ای.")));
                return;
            }
            StackPanel rows = new StackPanel();
            bool first = true;
            // Newest activity comes first, and a ticket with no LastMessageAt sorts by CreatedAt.
            // Example: A, created at 1 with its last message at 5, comes before B, created at 3
            // with no messages.
            foreach (TicketInfo ticket in list.Tickets.OrderByDescending(t => t.LastMessageAt ?? t.CreatedAt))
            {
                WrapPanel head = new WrapPanel();
                head.Children.Add(Build.Title(ticket.Subject));
                Border chip = Tickets.StatusChip(ticket.Status);
                chip.Margin = new Thickness(6, 0, 0, 0);
                head.Children.Add(chip);
                // Adds a "new" tag when the service reports an unread answer on this ticket.
                if (_w.Svc.AnswerUnread(ticket))
                {
                    Border tag = Build.Chip(Inbox.NewTag, "accent", double.PositiveInfinity);
                    tag.Margin = new Thickness(6, 0, 0, 0);
                    head.Children.Add(tag);
                }
                StackPanel subs = new StackPanel();
                subs.Children.Add(head);
                subs.Children.Add(Build.Sub(L.T("آخرین پیام ") + Fmt.WhenIso(ticket.LastMessageAt ?? ticket.CreatedAt, true)));
                // The click callback captures this id to open the ticket's thread.
                string id = ticket.Id;
                // Answered tickets get the message icon and the "On" tone, and all others the
                // inbox icon and "Muted"; first is true only for the top row.
                rows.Children.Add(Build.RowButton(Build.Row(ticket.Status == "answered" ? "message" : "inbox", subs, Build.Chevron(), first, ticket.Status == "answered" ? "On" : "Muted", 64), () => _w.OpenTicket(id)));
                first = false;
            }
            _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = rows });
        }

        /// <summary>خطاها را زیر فیلدهای مربوط می‌گذارد.</summary>
        private bool ShowErrors(IReadOnlyDictionary<string, string> errors)
        {
            // A missing key gives null, which clears that field, so passing an empty dictionary
            // resets all three displays.
            _titleInput.Show(errors.GetValueOrDefault("title"));
            _messageInput.Show(errors.GetValueOrDefault("message"));
            Form.ShowErr(_picsErr, errors.GetValueOrDefault("images"));
            // Focus goes to the title before the message, and a picture error moves focus nowhere.
            UIElement? target = errors.ContainsKey("title") ? _title : errors.ContainsKey("message") ? _message : null;
            if (target != null)
            {
                FormParts.FocusSoon(target);
            }
            // This is true for any key, so {"images": ...} returns true even though no text field
            // is marked.
            return errors.Count > 0;
        }

        private async Task Create()
        {
            if (_busy)
            {
                return;
            }

            // Clears errors from the previous attempt before any new check.
            ShowErrors(new Dictionary<string, string>());
            Form.ShowErr(_err, null);
            // Sending while the picker is still preparing a picture would leave that picture out,
            // so the user is asked to wait.
            if (_pics.Busy)
            {
                Form.ShowErr(_picsErr, L.T("عکس هنوز آماده نشده؛ چند لحظه صبر کن"));
                return;
            }

            if (ShowErrors(NewReport.Check(_title.Text, _message.Text)))
            {
                return;
            }

            _busy = true;
            // The button stays disabled until the finally block, which also runs on every early
            // return below.
            _send.IsEnabled = false;
            try
            {
                NewReport report = new NewReport(_title.Text, _message.Text, _pics.Images);
                (TicketThread? thread, ApiException? error) = await _w.Svc.CreateTicket(report);
                if (thread == null)
                {
                    if (error?.Code == "subscription_required")
                    {
                        NotSubscriber(error.Message);
                        return;
                    }
                    // A non-null warning means the window shows its own dialog, and no inline
                    // error is set.
                    NameWarning? warn = NameWarning.From(error);
                    if (warn != null)
                    {
                        _w.ShowNameWarning(warn);
                        return;
                    }
                    string? field = error?.Field;
                    // The server may name the field "subject", which is shown under the title box.
                    // error! holds because field can only be non-null when error is non-null.
                    if (field is "title" or "subject" or "message" or "images")
                    {
                        ShowErrors(new Dictionary<string, string> { [field == "subject" ? "title" : field] = error!.Message });
                        return;
                    }
                    // Errors that name no known field go to the general line above the send
                    // button.
                    Form.ShowErr(_err, error?.Message ?? L.T("ثبت گزارش ناموفق بود"));
                    return;
                }

                // در صورت موفقیت، فرم پاک می‌شود و کاربر به جزئیات گزارش می‌رود.
                _title.Text = "";
                // The fields are cleared only on success, so a failed send keeps the user's text
                // and pictures.
                _message.Text = "";
                ShowErrors(new Dictionary<string, string>());
                _pics.Clear();
                // The thank-you notice is awaited, so the thread opens only after it is dismissed.
                await _w.Notice(L.T("ممنون از بازخوردت!"), L.T("گزارش تو به ما کمک می‌کند ای بوستر را بهتر کنیم. جواب ما را همین‌جا در «گزارش مشکل» می‌بینی."));
                _w.OpenTicket(thread.Ticket.Id);
            }
            finally
            {
                _busy = false;
                _send.IsEnabled = true;
            }
        }
    }
