/*
 * Supplies the WinForms look of the manager: a shared colour palette, double-buffered panels, a
 * scroll host that moves one content control under its own vertical scrollbar, a rounded panel
 * clipped to its outline, and two logo controls that draw an embedded image or fall back to vector
 * shapes. ManagerAssets loads those images from manifest resources once per process and hands them
 * to the logo controls when they paint. ManagerLog appends timestamped lines to a dated UTF-8 file
 * under a machine-wide data folder, or a per-user folder if that cannot be created. Asset loading
 * and logging return null or swallow failures rather than throwing into the UI.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;

namespace ZenriZa.HyperV.Agent.Manager;

/// <summary>
/// Shared palette used by the custom controls; RoundedPanel takes its default border colour from
/// Border.
/// </summary>
internal static class UiTheme
{
    public static readonly Color Primary = Color.FromArgb(59, 130, 246);
    public static readonly Color PrimaryHover = Color.FromArgb(37, 99, 235);
    public static readonly Color PageBackground = Color.FromArgb(245, 247, 251);
    public static readonly Color TextPrimary = Color.FromArgb(23, 35, 60);
    public static readonly Color TextSecondary = Color.FromArgb(102, 117, 143);
    public static readonly Color Border = Color.FromArgb(221, 229, 240);
    public static readonly Color SelectionBackground = Color.FromArgb(238, 245, 255);
    public static readonly Color HoverBackground = Color.FromArgb(247, 250, 255);
    public static readonly Color Success = Color.FromArgb(22, 163, 106);
    public static readonly Color SuccessSoft = Color.FromArgb(236, 248, 242);
    public static readonly Color Warning = Color.FromArgb(180, 83, 9);
    public static readonly Color WarningSoft = Color.FromArgb(255, 247, 237);
}

/// <summary>
/// Double buffering with whole-area repaint on resize keeps custom-painted children from
/// flickering.
/// </summary>
internal sealed class BufferedPanel : Panel
{
    public BufferedPanel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
    }
}

/// <summary>
/// Scroll host for a single content control that it places itself rather than using AutoScroll: the
/// content is kept as wide as the client area minus padding and the visible scrollbar, and
/// scrolling moves the content's Location up by the scrollbar value.
/// </summary>
internal sealed class SmoothScrollPanel : Panel
{
    private readonly VScrollBar scrollbar;
    private Control? content;
    /// <summary>
    /// Re-entrancy guard: changing the content width or the scrollbar visibility raises SizeChanged
    /// or Resize, which would call UpdateScrollMetrics again in the middle of a pass.
    /// </summary>
    private bool updating;

    public SmoothScrollPanel()
    {
        DoubleBuffered = true;
        // TabStop and the Selectable style let the panel take focus so it receives the navigation
        // keys handled in OnKeyDown.
        TabStop = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        scrollbar = new VScrollBar
        {
            Dock = DockStyle.Right,
            Width = 18,
            SmallChange = 84,
            LargeChange = 220,
            Visible = false
        };
        // Every value change, whether from keys, the wheel or dragging the thumb, moves the
        // content to match.
        scrollbar.ValueChanged += (_, _) => PositionContent();
        Controls.Add(scrollbar);
    }

    /// <summary>
    /// Only one content control is hosted; the previous one is unhooked from SizeChanged and
    /// removed before the new one is added.
    /// </summary>
    public void SetContent(Control value)
    {
        if (content is not null)
        {
            content.SizeChanged -= ContentSizeChanged;
            Controls.Remove(content);
        }

        content = value;
        // Docking is cleared because the panel sets the content's Location and Width itself.
        content.Dock = DockStyle.None;
        content.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        content.SizeChanged += ContentSizeChanged;
        AttachWheelForwarding(content);
        Controls.Add(content);
        UpdateScrollMetrics();
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        UpdateScrollMetrics();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // An event over the content was already forwarded by the control under the pointer.
        if (GetChildAtPoint(e.Location, GetChildAtPointSkip.Invisible) != content)
        {
            ScrollByWheel(e.Delta);
        }
        base.OnMouseWheel(e);
    }

    /// <summary>
    /// Reporting the arrow, page, Home and End keys as input keys makes them reach OnKeyDown
    /// instead of being used for focus navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
    {
        var navigationKey = keyData is Keys.PageUp or Keys.PageDown or Keys.End or Keys.Home or Keys.Up or Keys.Down;
        return navigationKey || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // With no scrollbar there is nothing to scroll, so every key goes to the base handling
        // unmarked.
        if (!scrollbar.Visible)
        {
            base.OnKeyDown(e);
            return;
        }

        switch (e.KeyCode)
        {
            case Keys.Down:
                SetScrollValue(scrollbar.Value + scrollbar.SmallChange);
                break;
            case Keys.Up:
                SetScrollValue(scrollbar.Value - scrollbar.SmallChange);
                break;
            case Keys.PageDown:
                SetScrollValue(scrollbar.Value + scrollbar.LargeChange);
                break;
            case Keys.PageUp:
                SetScrollValue(scrollbar.Value - scrollbar.LargeChange);
                break;
            case Keys.Home:
                SetScrollValue(0);
                break;
            case Keys.End:
                SetScrollValue(MaximumScrollValue());
                break;
            default:
                base.OnKeyDown(e);
                return;
        }

        // Only the six navigation keys reach this point, so only they are marked handled.
        e.Handled = true;
    }

    private void ContentSizeChanged(object? sender, EventArgs eventArgs)
    {
        UpdateScrollMetrics();
    }

    /// <summary>
    /// Works in two passes: it fits the width for the current scrollbar state and lays out the
    /// content to learn its height, then, if the scrollbar must appear or disappear, refits the
    /// width and lays out again, since a narrower content can wrap taller. Example with no padding:
    /// client 600 by 400 and content that lays out 500 high needs the bar, so the content is
    /// narrowed to 582.
    /// </summary>
    private void UpdateScrollMetrics()
    {
        // A zero-sized client area, as when the window is minimised, would give meaningless
        // widths, so metrics are left as they are.
        if (content is null || updating || ClientSize.Width <= 0 || ClientSize.Height <= 0)
        {
            return;
        }

        updating = true;
        try
        {
            var width = Math.Max(1, ClientSize.Width - Padding.Horizontal - (scrollbar.Visible ? scrollbar.Width : 0));
            if (content.Width != width)
            {
                content.Width = width;
            }

            // Layout is forced so the content's Height reflects its new width before it is
            // compared with the visible height.
            content.PerformLayout();
            var needsScroll = content.Height + Padding.Vertical > ClientSize.Height;
            if (scrollbar.Visible != needsScroll)
            {
                scrollbar.Visible = needsScroll;
                width = Math.Max(1, ClientSize.Width - Padding.Horizontal - (needsScroll ? scrollbar.Width : 0));
                if (content.Width != width)
                {
                    content.Width = width;
                }

                content.PerformLayout();
            }

            if (!needsScroll)
            {
                // Hiding the bar also resets the scroll so the content returns to the top.
                scrollbar.Value = 0;
            }
            else
            {
                scrollbar.SmallChange = 84;
                // A page equals the visible height. With no padding, content 1000 high in a 400
                // high client gives Maximum 999, LargeChange 400 and a largest value of 600, which
                // puts the content's bottom edge at the bottom of the view.
                scrollbar.LargeChange = Math.Max(1, ClientSize.Height - Padding.Vertical);
                scrollbar.Maximum = Math.Max(0, content.Height + Padding.Vertical - 1);
                // Growing the view or shrinking the content can leave the current value past the
                // new end, so it is pulled back.
                if (scrollbar.Value > MaximumScrollValue())
                {
                    scrollbar.Value = MaximumScrollValue();
                }
            }

            PositionContent();
        }
        finally
        {
            updating = false;
        }
    }

    /// <summary>
    /// A scrollbar can only reach Maximum minus LargeChange plus 1 by user action; this repeats
    /// that rule and never goes below Minimum when the content is shorter than a page.
    /// </summary>
    private int MaximumScrollValue()
    {
        return Math.Max(scrollbar.Minimum, scrollbar.Maximum - scrollbar.LargeChange + 1);
    }

    private void SetScrollValue(int value)
    {
        if (!scrollbar.Visible)
        {
            return;
        }

        // Keyboard and wheel targets are clamped so they cannot scroll past either end.
        scrollbar.Value = Math.Clamp(value, scrollbar.Minimum, MaximumScrollValue());
    }

    private void ScrollByWheel(int delta)
    {
        if (!scrollbar.Visible || delta == 0)
        {
            return;
        }

        // One notch per 120 units of delta, but at least one, so small deltas from precision
        // touchpads still move; each notch moves 96 pixels. Example: a delta of -240 (two notches
        // down) adds 192 to the value.
        var notches = Math.Max(1, Math.Abs(delta) / 120);
        SetScrollValue(scrollbar.Value - Math.Sign(delta) * notches * 96);
    }

    private void AttachWheelForwarding(Control? control)
    {
        if (control is null)
        {
            return;
        }

        // Child controls take the wheel events while the pointer is over them. Forwarding lets the
        // panel scroll from anywhere on the content. Only the innermost control under the pointer
        // forwards: an event that bubbles on to its hooked parents finds that child there and
        // does not scroll the panel again.
        control.MouseWheel += (_, args) =>
        {
            if (control.GetChildAtPoint(args.Location, GetChildAtPointSkip.Invisible) is null)
            {
                ScrollByWheel(args.Delta);
            }
        };
        // Controls added to the content later get hooked too, and the loop below hooks the
        // descendants that already exist.
        control.ControlAdded += (_, args) => AttachWheelForwarding(args.Control);
        foreach (Control child in control.Controls)
        {
            AttachWheelForwarding(child);
        }
    }

    private void PositionContent()
    {
        if (content is null)
        {
            return;
        }

        // The content starts at the top padding and moves up by the scroll value.
        content.Location = new Point(Padding.Left, Padding.Top - scrollbar.Value);
    }
}

/// <summary>
/// Paints a rounded fill and border and sets Region to the same outline, so the corners, and child
/// controls there, are clipped.
/// </summary>
internal sealed class RoundedPanel : Panel
{
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int CornerRadius { get; set; } = 10;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color BorderColor { get; set; } = UiTheme.Border;

    public RoundedPanel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The painted outline is one pixel smaller than the control so the one-pixel border falls
        // inside the client area; the clipping region below uses the full size.
        using var path = CreatePath(new Rectangle(0, 0, Width - 1, Height - 1), CornerRadius);
        using var fillBrush = new SolidBrush(BackColor);
        using var borderPen = new Pen(BorderColor);
        e.Graphics.FillPath(fillBrush, path);
        e.Graphics.DrawPath(borderPen, path);
        base.OnPaint(e);
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        if (Width > 1 && Height > 1)
        {
            using var path = CreatePath(new Rectangle(0, 0, Width, Height), CornerRadius);
            // The new region is assigned before the old one is disposed, so the control never
            // points at a disposed region.
            var previousRegion = Region;
            Region = new Region(path);
            previousRegion?.Dispose();
        }
    }

    private static GraphicsPath CreatePath(Rectangle bounds, int radius)
    {
        // The corner diameter is twice the radius, at least 2, but no larger than the shorter
        // side. Example: radius 10 on a 300 by 15 panel gives min(20, 15) = 15.
        var diameter = Math.Min(Math.Max(2, radius * 2), Math.Min(bounds.Width, bounds.Height));
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180F, 90F);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270F, 90F);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0F, 90F);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90F, 90F);
        path.CloseFigure();
        return path;
    }
}

/// <summary>
/// Draws the logo mark scaled into the largest centred square less 2 pixels, or, without the image,
/// three polygons in a centred 26-pixel box: a light top face and mid and dark side faces.
/// </summary>
internal sealed class BrandMark : Control
{
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        var mark = ManagerAssets.LogoMark;
        if (mark is not null)
        {
            var size = Math.Min(Width, Height) - 2;
            var target = new Rectangle((Width - size) / 2, (Height - size) / 2, size, size);
            e.Graphics.DrawImage(mark, target);
            return;
        }

        var left = (Width - 26) / 2;
        var top = (Height - 26) / 2;
        using var middleBrush = new SolidBrush(Color.FromArgb(96, 165, 250));
        using var darkBrush = new SolidBrush(Color.FromArgb(37, 99, 235));
        using var lightBrush = new SolidBrush(Color.FromArgb(191, 219, 254));
        e.Graphics.FillPolygon(lightBrush, [new Point(left + 13, top), new Point(left + 25, top + 7), new Point(left + 13, top + 14), new Point(left + 1, top + 7)]);
        e.Graphics.FillPolygon(middleBrush, [new Point(left + 1, top + 7), new Point(left + 13, top + 14), new Point(left + 13, top + 26), new Point(left + 1, top + 19)]);
        e.Graphics.FillPolygon(darkBrush, [new Point(left + 25, top + 7), new Point(left + 13, top + 14), new Point(left + 13, top + 26), new Point(left + 25, top + 19)]);
    }
}

/// <summary>
/// Draws the illustration at most 82 pixels square, centred horizontally 8 pixels from the top, or,
/// without it, a flat ellipse base, a six-point shield, a highlight triangle and the text HV
/// centred on the shield.
/// </summary>
internal sealed class ShieldIllustration : Control
{
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        var illustration = ManagerAssets.LogoIllustration;
        if (illustration is not null)
        {
            var size = Math.Min(82, Math.Min(Width - 20, Height - 12));
            var x = (Width - size) / 2;
            var y = 8;
            e.Graphics.DrawImage(illustration, new Rectangle(x, y, size, size));
            return;
        }

        var center = new Point(Width / 2, 54);
        using var basePen = new Pen(Color.FromArgb(191, 219, 254), 2F);
        using var baseBrush = new SolidBrush(Color.FromArgb(238, 245, 255));
        e.Graphics.FillEllipse(baseBrush, center.X - 68, center.Y + 22, 136, 22);
        e.Graphics.DrawEllipse(basePen, center.X - 68, center.Y + 22, 136, 22);
        using var shieldBrush = new SolidBrush(Color.FromArgb(59, 130, 246));
        using var highlightBrush = new SolidBrush(Color.FromArgb(147, 197, 253));
        var shield = new[]
        {
            new Point(center.X, center.Y - 38),
            new Point(center.X + 32, center.Y - 24),
            new Point(center.X + 26, center.Y + 12),
            new Point(center.X, center.Y + 30),
            new Point(center.X - 26, center.Y + 12),
            new Point(center.X - 32, center.Y - 24)
        };
        e.Graphics.FillPolygon(shieldBrush, shield);
        e.Graphics.FillPolygon(highlightBrush, [new Point(center.X, center.Y - 32), new Point(center.X + 23, center.Y - 21), new Point(center.X, center.Y + 20)]);
        using var textBrush = new SolidBrush(Color.White);
        using var textFont = new Font("Segoe UI", 18F, FontStyle.Bold);
        var textSize = e.Graphics.MeasureString("HV", textFont);
        e.Graphics.DrawString("HV", textFont, textBrush, center.X - textSize.Width / 2F, center.Y - 10);
    }
}

/// <summary>
/// Each image is loaded once through Lazy; a null result from a missing or unreadable resource is
/// cached as well, so it is not retried.
/// </summary>
internal static class ManagerAssets
{
    private static readonly Lazy<Image?> LogoMarkLazy = new(() => LoadEmbeddedImage("PelnoNix-192.png"));
    /// <summary>
    /// The illustration falls back to the smaller image when the larger one cannot be loaded.
    /// </summary>
    private static readonly Lazy<Image?> LogoIllustrationLazy = new(() => LoadEmbeddedImage("PelnoNix-512.png") ?? LoadEmbeddedImage("PelnoNix-192.png"));

    public static Image? LogoMark => LogoMarkLazy.Value;

    public static Image? LogoIllustration => LogoIllustrationLazy.Value;

    /// <summary>
    /// Tries the icon associated with the running executable first, then an .ico file in the Assets
    /// folder beside the application, and returns null if neither can be read.
    /// </summary>
    public static Icon? LoadApplicationIcon()
    {
        try
        {
            var associatedIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (associatedIcon is not null)
            {
                return associatedIcon;
            }
        }
        catch
        {
        }

        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "PelnoNix.ico");
        if (!File.Exists(iconPath))
        {
            return null;
        }

        try
        {
            return new Icon(iconPath);
        }
        catch
        {
            return null;
        }
    }

    private static Image? LoadEmbeddedImage(string fileName)
    {
        try
        {
            var assembly = typeof(ManagerAssets).Assembly;
            // Matching on the ".Assets." suffix, ignoring case, finds the resource whatever
            // namespace prefix the build gave it; the first match wins.
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(".Assets." + fileName, StringComparison.OrdinalIgnoreCase));
            if (resourceName is null)
            {
                return null;
            }

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                return null;
            }

            // GDI+ needs the source stream for the whole life of an image from FromStream, so a
            // Bitmap copy is returned and the stream can be disposed.
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }
        catch
        {
            return null;
        }
    }
}

internal static class ManagerLog
{
    private static readonly object Sync = new();
    /// <summary>
    /// Cached after the first directory that could be created, so later writes skip the folder
    /// checks.
    /// </summary>
    private static string? directory;

    /// <summary>
    /// Rebuilt on every call from the local date, so writes after midnight go to a new day's file.
    /// </summary>
    public static string CurrentLogPath =>
        Path.Combine(GetDirectory(), "ZenriZa-Agent-Manager-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");

    public static void Info(string message)
    {
        Write("INFO", message, null);
    }

    public static void Error(string operation, Exception exception)
    {
        Write("ERROR", operation, exception);
    }

    /// <summary>
    /// Each entry is a bracketed round-trip timestamp with offset, the level and the message,
    /// followed by the exception's text on the next lines when one is given.
    /// </summary>
    private static void Write(string level, string message, Exception? exception)
    {
        try
        {
            var builder = new StringBuilder()
                .Append('[')
                .Append(DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture))
                .Append("] ")
                .Append(level)
                .Append(' ')
                .Append(message)
                .AppendLine();
            if (exception is not null)
            {
                builder.Append(exception).AppendLine();
            }

            // The lock serialises appends from threads in this process so entries do not
            // interleave.
            lock (Sync)
            {
                // UTF8Encoding(false) writes no byte-order mark, so appended chunks do not insert
                // marks into the file.
                File.AppendAllText(CurrentLogPath, builder.ToString(), new UTF8Encoding(false));
            }
        }
        catch
        {
        }
    }

    private static string GetDirectory()
    {
        if (directory is not null)
        {
            return directory;
        }

        // The machine-wide application data folder is tried first; if it cannot be created the
        // per-user folder is used, and if that also fails the exception leaves this method with
        // nothing cached, so the next call tries again.
        var commonDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenriZa", "AgentManager", "logs");
        try
        {
            Directory.CreateDirectory(commonDirectory);
            return directory = commonDirectory;
        }
        catch
        {
            var localDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenriZa", "AgentManager", "logs");
            Directory.CreateDirectory(localDirectory);
            directory = localDirectory;
            return localDirectory;
        }
    }
}
