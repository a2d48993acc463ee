/*
 * Builds a borderless, always-on-top message window with a header, a title, a scrollable body and
 * an "Okudum" button, coloured by a priority string. The constructor creates and positions all
 * controls and wires the resize, drag and Load handlers. On Load, ForceForeground and FlashWindow
 * call user32 directly to pull the window to the front and flash it. The window has no close box,
 * so clicking the button is the path that reports the message id through the callback and closes
 * the form.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Mesaj bildirimi penceresi — tray balloon yerine ekranın ortasında kalıcı mesaj kartı.
/// TopMost + Activate ile görünür kalır, kullanıcı "Okudum" diyene kadar kapanmaz.
/// Otomatik kapanma zamanlayıcısı yok.
/// </summary>
public sealed class MessageNotificationForm : Form
{
    /// <summary>
    /// Passed unchanged to _onRead when the button is clicked, so the caller can tell which message
    /// was read.
    /// </summary>
    private readonly int _messageId;
    /// <summary>
    /// May be null; the click handler then just closes the form. Only the button click invokes it,
    /// so a close by any other route reports nothing.
    /// </summary>
    private readonly Action<int>? _onRead;

    // ★ Mesaj penceresi genellikle serviste/SYSTEM kontext'inde açılır. Activate bazen
    // ★ windows foreground'u almaz — P/Invoke ile SetForegroundWindow + ShowWindow +
    // ★ AttachThreadInput gerekli. Ayrıca FlashWindowEx ile dikkat çekici "flash".

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    /// <summary>
    /// Each import returns a result that the code below ignores, so a failed call does not stop the
    /// window from opening.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    /// <summary>
    /// Sequential layout keeps the fields in the native struct's order, which FlashWindowEx reads
    /// by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    /// <summary>
    /// Priority matching is exact and case-sensitive: null, "info", "Warning" or any other string
    /// falls to the default blue accent.
    /// </summary>
    public MessageNotificationForm(int messageId, string title, string body, string? priority, Action<int>? onRead)
    {
        _messageId = messageId;
        _onRead = onRead;

        // Priority renkleri — normal=mavi, warning=amber, error/urgent=kırmızı, success=yeşil
        var accentColor = priority switch
        {
            "warning" => Color.FromArgb(245, 158, 11),
            "error" or "urgent" => Color.FromArgb(239, 68, 68),   // kırmızı
            "success" => Color.FromArgb(34, 197, 94),             // yeşil — BAŞARI
            _ => Color.FromArgb(59, 130, 246),                    // normal/info — mavi
        };

        Text = "Talvirio - Mesaj";
        Size = new Size(500, 400);
        StartPosition = FormStartPosition.CenterScreen;
        // With no border there is no title bar or close box, so dragging is wired to the header
        // controls further down.
        FormBorderStyle = FormBorderStyle.None;
        BackColor = BgColor;
        TopMost = true;  // ★ Pencere üste yapışık — başka pencereler üzerine çıkmasın
        ShowInTaskbar = true;
        DoubleBuffered = true;  // Flicker önleme

        Icon = SelfServiceTrayService.LoadAppIcon(0);
        // The 1-pixel padding lets this panel's BorderColor background show around innerPanel as a
        // thin frame.
        var cardPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(1),
            BackColor = BorderColor
        };

        var innerPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = BgColor
        };

        // ── Üst banner — IT Yönetimi ──
        var headerBar = new Panel
        {
            Size = new Size(500, 4),
            Location = new Point(0, 0),
            BackColor = accentColor
        };

        var headerStrip = new Panel
        {
            Size = new Size(500, 52),
            Location = new Point(0, 4),
            BackColor = Color.FromArgb(23, 37, 84)
        };

        // Mail simge — Kişiye değil mesaja yönelik zarf ikonu
        var mailIcon = new Panel
        {
            Size = new Size(44, 52),
            Location = new Point(16, 0),
            BackColor = Color.Transparent
        };
        mailIcon.Paint += (s, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            DrawMailIcon(e.Graphics, 8, 14, 28, 22, accentColor);
        };

        var headerTitle = new Label
        {
            Text = "IT Yönetimi",
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = TextPrimary,
            AutoSize = false,
            Size = new Size(400, 52),
            Location = new Point(60, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent
        };

        headerStrip.Controls.Add(mailIcon);
        headerStrip.Controls.Add(headerTitle);

        // ── Mesaj başlığı ──
        var titleLabel = new Label
        {
            Text = title,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = TextPrimary,
            AutoSize = false,
            Size = new Size(452, 40),
            Location = new Point(24, 64),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent
        };

        // ── Mesaj içeriği kartı ──
        var bodyCard = new Panel
        {
            Location = new Point(24, 108),
            Size = new Size(452, 220),
            BackColor = CardBg,
            Padding = new Padding(16, 12, 16, 12)
        };

        // The path is drawn on every repaint of bodyCard, giving its outline rounded corners.
        bodyCard.Paint += (s, e) =>
        {
            using var pen = new Pen(BorderColor);
            // One pixel is taken off width and height so the right and bottom strokes fall inside
            // the client area rather than being clipped.
            var r = new Rectangle(0, 0, bodyCard.Width - 1, bodyCard.Height - 1);
            // The value is the size of each arc's bounding box, so the visible corner radius is
            // half of it (4 px).
            var radius = 8;
            using var path = new GraphicsPath();
            path.AddArc(r.X, r.Y, radius, radius, 180, 90);
            path.AddArc(r.Right - radius, r.Y, radius, radius, 270, 90);
            path.AddArc(r.Right - radius, r.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(r.X, r.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.DrawPath(pen, path);
        };

        var messageLabel = new RichTextBox
        {
            Text = body,
            Font = new Font("Segoe UI", 10.5f),
            ForeColor = Color.FromArgb(203, 213, 225),
            BackColor = CardBg,
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            DetectUrls = false,
            WordWrap = true
        };
        bodyCard.Controls.Add(messageLabel);

        // ── Zaman ve buton ──
        var timestampLabel = new Label
        {
            Text = DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = Color.FromArgb(100, 116, 139),
            AutoSize = false,
            Size = new Size(200, 36),
            Location = new Point(24, 336),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent
        };

        // The accent colour is reused here, so an urgent message gets a red button and a plain one
        // a blue button.
        var okButton = CreateButton("Okudum", accentColor, Color.White);
        okButton.Size = new Size(140, 36);
        okButton.Location = new Point(336, 338);
        okButton.Click += (s, _) =>
        {
            _onRead?.Invoke(_messageId);
            Close();
        };

        // Resize handling — pencere boyutu değişince panel ve buton konumu güncelle
        Resize += (_, _) =>
        {
            // At the initial 500x400 size these formulas give bodyCard 452x220, the timestamp at
            // (24,336) and the button at (336,338), matching the values set above. The header
            // panels keep their fixed 500-pixel width.
            bodyCard.Size = new Size(Width - 48, Height - 180);
            timestampLabel.Location = new Point(24, Height - 64);
            okButton.Location = new Point(Width - 164, Height - 62);
        };

        // At the initial size none of these controls overlap: the bar spans y 0–4, the strip 4–56,
        // the title 64–104, the body 108–328 and the footer starts at 336.
        innerPanel.Controls.Add(headerBar);
        innerPanel.Controls.Add(headerStrip);
        innerPanel.Controls.Add(titleLabel);
        innerPanel.Controls.Add(bodyCard);
        innerPanel.Controls.Add(timestampLabel);
        innerPanel.Controls.Add(okButton);
        cardPanel.Controls.Add(innerPanel);
        Controls.Add(cardPanel);

        // Mouse ile sürükleme
        bool dragging = false;
        // Both locals are captured by all three sets of handlers, so a drag started on one header
        // control can continue through events on that same control.
        Point dragStart = Point.Empty;
        // dragStart is in the pressed control's client coordinates. Moving the form by the pointer's offset
        // from it keeps the grabbed point under the cursor.
        foreach (var dragControl in new Control[] { headerStrip, mailIcon, headerTitle })
        {
            dragControl.MouseDown += (_, e) => { dragging = true; dragStart = e.Location; };
            dragControl.MouseMove += (_, e) =>
            {
                if (dragging)
                    Location = new Point(Location.X + e.X - dragStart.X, Location.Y + e.Y - dragStart.Y);
            };
            dragControl.MouseUp += (_, _) => dragging = false;
        }

        // Load runs once the window handle exists, which the P/Invoke calls below need.
        Load += (_, _) =>
        {
            // ★ SYSTEM kontext'ten açılınca Activate bile focus'u almıyor — P/Invoke kullan
            try { ForceForeground(); FlashWindow(); } catch { /* user32 yoksa (Mono) pencere yine açılır */ }
        };
    }

    /// <summary>
    /// Pencereyi foreground'a zorla — SYSTEM kontext'inde normal Activate() yetmiyor.
    /// Attach Input + SetForegroundWindow + BringToFront üçlüsü.
    /// </summary>
    private void ForceForeground()
    {
        // Setting TopMost again before the native calls keeps the window above others even if it
        // was changed after construction.
        TopMost = true;
        ShowWindow(Handle, 9); // SW_RESTORE
        ShowWindow(Handle, 5); // SW_SHOW

        // Mevcut foreground thread'e input'u attach et
        var foregroundWnd = GetForegroundWindow();
        // Only the thread id is needed; the owning process id is discarded.
        var foregroundThread = GetWindowThreadProcessId(foregroundWnd, out _);
        var ourThread = GetCurrentThreadId();

        // Attaching input is skipped when this thread already owns the foreground window, since
        // there is no other thread to attach to.
        if (foregroundThread != ourThread)
        {
            // While the two threads share input state, SetForegroundWindow can take focus from the
            // other thread's window; the attachment is undone right after so the threads do not
            // stay linked.
            AttachThreadInput(ourThread, foregroundThread, true);
            SetForegroundWindow(Handle);
            BringToFront();
            Activate();
            AttachThreadInput(ourThread, foregroundThread, false);
        }
        else
        {
            SetForegroundWindow(Handle);
            BringToFront();
            Activate();
        }
    }

    /// <summary>
    /// Başlık çubuğu ve taskbar birlikte vurgulanır.
    /// </summary>
    private void FlashWindow()
    {
        // cbSize must hold the struct's marshalled size, computed rather than written as a
        // constant.
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = Handle,
            dwFlags = 0x0001 | 0x0002 | 0x0004 | 0x0008, // FLASHW_ALL | FLASHW_TIMERNOFG
            uCount = 5,
            dwTimeout = 0,  // Varsayılan imleç yanıp sönme hızı
        };
        // The call's return value is not used here.
        FlashWindowEx(ref info);
    }

    /// <summary>
    /// The rectangle is the envelope; the two lines run from its top corners to a point at 55% of
    /// its height. With the call's (8,14,28,22) that point is (22, 26.1).
    /// </summary>
    private static void DrawMailIcon(Graphics g, int x, int y, int w, int h, Color color)
    {
        // Round joins soften the points where the flap lines meet the rectangle's corners.
        using var pen = new Pen(color, 2f) { LineJoin = LineJoin.Round };
        var rect = new Rectangle(x, y, w, h);
        g.DrawRectangle(pen, rect);
        g.DrawLine(pen, x, y, x + w / 2f, y + h * 0.55f);
        g.DrawLine(pen, x + w, y, x + w / 2f, y + h * 0.55f);
    }

    private static Button CreateButton(string text, Color bgColor, Color fgColor)
    {
        var btn = new Button
        {
            Text = text,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = fgColor,
            BackColor = bgColor,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand
        };
        btn.FlatAppearance.BorderSize = 0;
        // The hover colour is the button colour darkened by 25 per channel, clamped at 0. For the
        // warning accent (245,158,11) this gives (220,133,0).
        btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(
            Math.Max(bgColor.R - 25, 0),
            Math.Max(bgColor.G - 25, 0),
            Math.Max(bgColor.B - 25, 0));
        return btn;
    }

    // Renkler
    private static readonly Color BgColor = Color.FromArgb(15, 23, 42);
    private static readonly Color CardBg = Color.FromArgb(30, 41, 59);
    private static readonly Color TextPrimary = Color.FromArgb(241, 245, 249);
    /// <summary>
    /// No code in this class reads this colour.
    /// </summary>
    private static readonly Color TextSecondary = Color.FromArgb(148, 163, 184);
    private static readonly Color BorderColor = Color.FromArgb(51, 65, 85);
}
