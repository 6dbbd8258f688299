/*
 * Lets the user pick screenshot files, checks each file's size and compresses it on a background
 * thread, and holds the resulting bytes for the message being written. Pick feeds the _images list
 * and the _working counter. Every change to either is followed by Sync, which rebuilds the
 * thumbnail strip, enables or disables the add button and rewrites the status note. A thumbnail's
 * remove button deletes its bytes and calls Sync again. Busy reports whether compressions are
 * still running, and Images hands out a copy of the list.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Views;

/// <summary>A support message may carry up to three screenshots. They are compressed before sending.</summary>
public sealed class AttachPicker : StackPanel
{
    private const int MaxPerMessage = 3;

    /// <summary>
    /// Error line owned by the surrounding form; each pick clears it first and then writes its
    /// limit and per-file errors there.
    /// </summary>
    private readonly TextBlock _err;
    private readonly TextBlock _note = new()
    {
        Style = Build.StyleOf("Hint"), VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 0, 0),
    };
    private readonly WrapPanel _thumbs = new() { Margin = new Thickness(0, 0, 0, 4) };
    private readonly Button _add;
    private readonly List<byte[]> _images = [];
    /// <summary>
    /// Number of files still being read and compressed. It counts against the three-image limit, so
    /// the button and the room check reserve slots for work that is still running.
    /// </summary>
    private int _working;

    public AttachPicker(TextBlock err)
    {
        _err = err;
        Margin = new Thickness(0, 0, 0, 14);
        _add = new Button { Style = Build.StyleOf("BtnSm"), Content = Build.IconText("image", L.T("افزودن عکس"), 18),
            HorizontalAlignment = HorizontalAlignment.Left };
        System.Windows.Automation.AutomationProperties.SetName(_add, L.T("افزودن عکس"));
        _add.Click += async (_, _) => await Pick();

        var row = new DockPanel();
        DockPanel.SetDock(_add, Dock.Left);
        row.Children.Add(_add);
        row.Children.Add(_note);
        Children.Add(_thumbs);
        Children.Add(row);
        // The first Sync hides the empty strip and sets the note and button state before any image
        // exists.
        Sync();
    }

    /// <summary>
    /// Returns a fresh copy, so callers can't change the picker's own list through it.
    /// </summary>
    public IReadOnlyList<byte[]> Images => [.. _images];

    /// <summary>
    /// True while at least one picked file is still being read or compressed.
    /// </summary>
    public bool Busy => _working > 0;

    public void Clear()
    {
        _images.Clear();
        Sync();
    }

    private void Sync()
    {
        // Thumbnails are rebuilt from scratch so each one's index and remove-button label match
        // the current list order.
        _thumbs.Children.Clear();
        for (var i = 0; i < _images.Count; i++)
        {
            _thumbs.Children.Add(Thumb(i));
        }

        _thumbs.Visibility = _images.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Files still in progress count as used slots. With two images and one in progress, 2 + 1
        // = 3 is not below 3, so the button is disabled.
        _add.IsEnabled = _images.Count + _working < MaxPerMessage;

        _note.Text = _working > 0
            ? L.T("در حال آماده‌سازی عکس…")
            : Fmt.PersianDigits(L.F("{0} از {1} عکس", _images.Count, MaxPerMessage))
                + (_images.Count == 0 ? L.T(" (اختیاری، مثلاً عکس صفحه‌ی بازی)") : "");
    }

    private Border Thumb(int index)
    {
        // The remove handler captures this array rather than the index. Arrays compare by
        // reference, so it still removes the right entry after the list has shifted.
        var data = _images[index];
        var frame = new Grid { Width = 84, Height = 84 };

        var img = new Border
        {
            Background = Build.Res("Surface2"), BorderBrush = Build.Res("Line"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            FlowDirection = FlowDirection.LeftToRight,
        };
        // Decode at thumbnail size so a batch of screenshots doesn't hold full-resolution bitmaps.
        var thumb = Ui.Images.FromBytes(data, 200);
        // A null result leaves the tile with its plain surface background.
        if (thumb is not null)
        {
            img.Background = new System.Windows.Media.ImageBrush(thumb) { Stretch = System.Windows.Media.Stretch.UniformToFill };
        }

        frame.Children.Add(img);

        var x = new Button
        {
            Style = Build.StyleOf("IconButton"), Width = 28, Height = 28,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 0, 0, 0)),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 4, 0),
            Content = new Controls.Icon { Kind = "x", Width = 16, Height = 16 },
            ToolTip = L.T("حذف عکس"),
        };
        // The accessible name carries the one-based position, so index 0 is announced as 1.
        System.Windows.Automation.AutomationProperties.SetName(x, L.T("حذف عکس ") + Fmt.PersianDigits((index + 1).ToString()));
        x.Click += (_, _) =>
        {
            _images.Remove(data);
            Sync();
        };
        frame.Children.Add(x);

        return new Border { Child = frame, Margin = new Thickness(0, 0, 8, 8) };
    }

    private async System.Threading.Tasks.Task Pick()
    {
        Form.ShowErr(_err, null);
        // Free slots exclude images already added and files still compressing. For example, one
        // added and one in progress leaves 3 - 1 - 1 = 1.
        var room = MaxPerMessage - _images.Count - _working;
        if (room <= 0)
        {
            Form.ShowErr(_err, Fmt.PersianDigits(L.F("حداکثر {0} عکس در هر پیام", MaxPerMessage)));
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = L.T("انتخاب عکس"),
            Filter = TicketImages.DialogFilter,
            Multiselect = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        // A cancelled or closed dialog returns false or null, so nothing is added.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        var chosen = dialog.FileNames.ToList();
        // Extra selections are cut to the first room paths in the order the dialog returned them,
        // and the error line says how many were kept.
        if (chosen.Count > room)
        {
            Form.ShowErr(_err, Fmt.PersianDigits(L.F("حداکثر {0} عکس در هر پیام؛ فقط {1} عکس اول اضافه شد",
                MaxPerMessage, room)));
            chosen = [.. chosen.Take(room)];
        }

        // Every chosen file reserves its slot before the first await, and Sync shows the preparing
        // note while the batch is processed.
        _working += chosen.Count;
        foreach (var path in chosen)
        {
            Sync();
            try
            {
                // The size check, read and compression run off the UI thread. Execution resumes on
                // the UI thread after the await, where the list and controls are touched.
                var bytes = await System.Threading.Tasks.Task.Run(() =>
                {
                    var info = new FileInfo(path);
                    // Files over 40 MiB (41,943,040 bytes) are rejected before reading. The
                    // FormatException carries the message shown to the user.
                    if (info.Length > 40L * 1024 * 1024)
                    {
                        throw new FormatException(L.T("این عکس خیلی بزرگ است"));
                    }

                    return TicketImages.Compress(File.ReadAllBytes(path));
                });
                // The limit is checked again at the moment of adding, so the list never grows past
                // three.
                if (_images.Count < MaxPerMessage)
                {
                    _images.Add(bytes);
                }
            }
            catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
            {
                // Only format, IO and access errors are caught, per file, and the loop goes on to
                // the next path. A size rejection shows its own message, and other read failures
                // show a generic one.
                Form.ShowErr(_err, L.F("«{0}»: {1}", Path.GetFileName(path),
                    ex is FormatException ? ex.Message : L.T("فایل خوانده نشد")));
            }
            finally
            {
                // Releases the reserved slot whether the file was added, rejected or failed, so
                // the counter and button state stay consistent.
                _working--;
                Sync();
            }
        }
    }
}
