/*
 * Shows a modal Windows Forms dialog that asks the signed-in user to allow a remote connection and
 * reports the answer as a Task<bool>. RequestConsentAsync starts a dedicated STA thread, builds a
 * ConsentForm on it and waits for the dialog to close. Only the "İzin Ver" button produces true.
 * The "Reddet" button, the form's own 60-second countdown, the waiting thread's 60-second limit
 * and any setup failure all produce false. On load the form tries to push itself in front of other
 * windows and flashes its taskbar button so the request gets noticed.
 */
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MerkezKontrol.Agent.Services;

public sealed class UserConsentService
{
    /// <summary>
    /// The returned task finishes with true only if the dialog closed with DialogResult.Yes. The
    /// call blocks a thread-pool thread for up to 60 seconds while it waits.
    /// </summary>
    public Task<bool> RequestConsentAsync(string requesterInfo)
    {
        return Task.Run(() =>
        {
            try
            {
                var result = false;
                // The dialog gets its own thread, so it does not depend on the caller having a UI
                // thread or message loop. result is shared between the two threads through the
                // closure.
                var thread = new Thread(() =>
                {
                    Application.EnableVisualStyles();
                    using var form = new ConsentForm(requesterInfo);
                    // ShowDialog runs the message loop until the form closes. result is assigned
                    // only after that, so it stays false while the dialog is still open.
                    result = form.ShowDialog() == DialogResult.Yes;
                });
                // Windows Forms requires a single-threaded apartment, and this must be set before
                // Start.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // The 60-second limit matches the form's own countdown. If Join returns before the
                // dialog thread ends, result is read while still false, so the request counts as
                // refused.
                thread.Join(TimeSpan.FromSeconds(60));
                return result;
            }
            catch
            {
                // This catch only covers work on the pool thread, such as creating or starting the
                // dialog thread, and turns any such failure into a refusal.
                return false;
            }
        });
    }

    /// <summary>
    /// Borderless, topmost 460×360 window with absolutely positioned controls. Its DialogResult is
    /// set by the two buttons or by the countdown, and RequestConsentAsync reads it.
    /// </summary>
    private sealed class ConsentForm : Form
    {
        private static readonly Color BgColor = Color.FromArgb(15, 23, 42);
        private static readonly Color CardBg = Color.FromArgb(30, 41, 59);
        private static readonly Color AccentColor = Color.FromArgb(59, 130, 246);
        private static readonly Color DangerColor = Color.FromArgb(239, 68, 68);
        private static readonly Color TextPrimary = Color.FromArgb(241, 245, 249);
        private static readonly Color TextSecondary = Color.FromArgb(148, 163, 184);
        private static readonly Color BorderColor = Color.FromArgb(51, 65, 85);

        // Win32 imports for forcing foreground
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        public ConsentForm(string requesterInfo)
        {
            Text = "Talvirio";
            Size = new Size(460, 360);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = BgColor;
            TopMost = true;
            ShowInTaskbar = true;
            DoubleBuffered = true;

            // Border wrapper
            var borderPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = BorderColor };
            // borderPanel has 1-pixel padding and BorderColor as its background, and innerPanel
            // fills the rest. The visible 1-pixel frame around the borderless form is borderPanel
            // showing through.
            var innerPanel = new Panel { Dock = DockStyle.Fill, BackColor = BgColor };

            // Icon area — custom painted
            var iconPanel = new Panel
            {
                Size = new Size(460, 56),
                Location = new Point(0, 20),
                BackColor = Color.Transparent,
            };
            iconPanel.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // With the panel 460 wide, cx is 230, so the 40×44 shield is drawn from x 210 to
                // 250, centred horizontally.
                var cx = iconPanel.Width / 2;
                DrawShieldIcon(e.Graphics, cx - 20, 4, 40, 44, AccentColor);
            };

            // Title
            var titleLabel = new Label
            {
                Text = "Uzak Bağlantı İzni",
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                ForeColor = TextPrimary,
                AutoSize = false,
                Size = new Size(460, 34),
                Location = new Point(0, 78),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
            };

            // Subtitle
            var subLabel = new Label
            {
                Text = $"IT departmanı ({requesterInfo}) bilgisayarınıza\nuzaktan bağlanmak istiyor.",
                Font = new Font("Segoe UI", 10f),
                ForeColor = TextSecondary,
                AutoSize = false,
                Size = new Size(460, 48),
                Location = new Point(0, 114),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
            };

            // Info box
            var infoCard = new Panel
            {
                Size = new Size(380, 60),
                Location = new Point(40, 172),
                BackColor = CardBg,
            };
            infoCard.Paint += (_, e) =>
            {
                using var pen = new Pen(BorderColor);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Width-1 and Height-1 keep the 1-pixel outline inside the panel, because
                // DrawRectangle covers one pixel more than the given width and height.
                e.Graphics.DrawRectangle(pen, 0, 0, infoCard.Width - 1, infoCard.Height - 1);
            };
            var infoLabel = new Label
            {
                Text = "KVKK kapsamında bu bağlantıyı onaylıyor musunuz?\nEkranınız IT yöneticisi tarafından görüntülenecektir.",
                Font = new Font("Segoe UI", 9f),
                ForeColor = TextSecondary,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
            };
            infoCard.Controls.Add(infoLabel);

            // Buttons
            var btnReddet = CreateButton("Reddet", DangerColor, Color.White);
            btnReddet.Size = new Size(170, 42);
            btnReddet.Location = new Point(40, 250);
            // Setting DialogResult before Close is what makes ShowDialog return No.
            btnReddet.Click += (_, _) => { DialogResult = DialogResult.No; Close(); };

            var btnOnayla = CreateButton("İzin Ver", AccentColor, Color.White);
            btnOnayla.Size = new Size(170, 42);
            btnOnayla.Location = new Point(250, 250);
            btnOnayla.Click += (_, _) => { DialogResult = DialogResult.Yes; Close(); };

            // Countdown timer
            var timerLabel = new Label
            {
                Size = new Size(460, 22),
                Location = new Point(0, 300),
                Text = "60 saniye içinde yanıt verilmezse bağlantı reddedilecektir.",
                Font = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(100, 116, 139),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
            };
            // countdown lives in the closure, so each Tick decrements the same value. The label
            // first reads 60, shows 59 after one second, and on the 60th tick the value reaches 0
            // and the form closes as refused.
            int countdown = 60;
            var timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += (_, _) =>
            {
                countdown--;
                timerLabel.Text = $"{countdown} saniye içinde yanıt verilmezse bağlantı reddedilecektir.";
                // The <= 0 test also covers any tick that arrives after the value has already
                // reached zero.
                if (countdown <= 0)
                {
                    DialogResult = DialogResult.No;
                    Close();
                }
            };
            timer.Start();

            innerPanel.Controls.Add(iconPanel);
            innerPanel.Controls.Add(titleLabel);
            innerPanel.Controls.Add(subLabel);
            innerPanel.Controls.Add(infoCard);
            innerPanel.Controls.Add(btnReddet);
            innerPanel.Controls.Add(btnOnayla);
            innerPanel.Controls.Add(timerLabel);

            borderPanel.Controls.Add(innerPanel);
            Controls.Add(borderPanel);

            // Drag support
            var dragging = false;
            var dragStart = Point.Empty;
            // dragStart holds the press point in innerPanel coordinates. Only clicks on
            // innerPanel's own background start a drag, not clicks on its child controls.
            innerPanel.MouseDown += (_, e) => { dragging = true; dragStart = e.Location; };
            // The form moves by the cursor's offset from the press point. For example, pressing at
            // (100,50) and moving to (110,55) shifts the window 10 right and 5 down. The cursor
            // then sits at the press point again, so each move applies only the new offset.
            innerPanel.MouseMove += (_, e) =>
            {
                if (dragging)
                    Location = new Point(Location.X + e.X - dragStart.X, Location.Y + e.Y - dragStart.Y);
            };
            innerPanel.MouseUp += (_, _) => dragging = false;

            Load += (_, _) =>
            {
                // This runs in Load, when Handle exists. Any exception from the Win32 calls is
                // swallowed so the dialog still appears.
                try { ForceForeground(); FlashWindow(); } catch { /* user32 yoksa (Mono) pencere yine açılır */ }
            };
        }

        /// <summary>
        /// Windows normally lets a process take the foreground only in limited cases. Attaching
        /// this thread's input to the foreground window's thread lets SetForegroundWindow succeed
        /// from a background process.
        /// </summary>
        private void ForceForeground()
        {
            // Method 1: TopMost toggle
            TopMost = true;
            BringToFront();
            Activate();

            // Method 2: SetForegroundWindow with thread attach
            var foreLock = GetForegroundWindow();
            var foreThread = GetWindowThreadProcessId(foreLock, out _);
            var ourThread = GetCurrentThreadId();

            // Attaching a thread to itself is not needed, so the attach is only done when another
            // thread owns the foreground window.
            if (foreThread != ourThread)
            {
                AttachThreadInput(ourThread, foreThread, true);
                SetForegroundWindow(Handle);
                BringToFront();
                Activate();
                // Detaching right after the switch keeps the two threads' input queues from
                // staying merged.
                AttachThreadInput(ourThread, foreThread, false);
            }
            else
            {
                SetForegroundWindow(Handle);
            }
        }

        private void FlashWindow()
        {
            var info = new FLASHWINFO
            {
                cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
                hwnd = Handle,
                dwFlags = 0x0F, // FLASHW_ALL | FLASHW_TIMERNOFG
                uCount = 5,
                dwTimeout = 0,
            };
            FlashWindowEx(ref info);
        }

        /// <summary>
        /// Builds a six-point shield outline inside the box (x, y, w, h), fills it with a
        /// translucent tint of color, draws a 2-pixel border and puts a white check mark on top.
        /// With x=210, y=4, w=40, h=44, the points are the top centre (230,4), the shoulders at
        /// y≈10.6, the sides down to y≈28.2 and the bottom tip (230,48).
        /// </summary>
        private static void DrawShieldIcon(Graphics g, int x, int y, int w, int h, Color color)
        {
            using var path = new GraphicsPath();
            float cx = x + w / 2f;
            int bot = y + h;
            // Each AddLine segment joins to the previous one's end, so four calls plus CloseFigure
            // make one closed shape.
            path.AddLine(cx, y, x + w, y + h * 0.15f);
            path.AddLine(x + w, y + h * 0.55f, cx, bot);
            path.AddLine(cx, bot, x, y + h * 0.55f);
            path.AddLine(x, y + h * 0.15f, cx, y);
            path.CloseFigure();

            // Fill
            using var fillBrush = new SolidBrush(Color.FromArgb(40, color));
            g.FillPath(fillBrush, path);

            // Border
            using var pen = new Pen(color, 2f);
            g.DrawPath(pen, path);

            // Check mark
            using var checkPen = new Pen(Color.White, 2.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            // For the sample box above, the check runs from (224,22.48) down to (229.2,28.64) and
            // up to (237.2,18.08), just above the shield's middle.
            var chk = new PointF[]
            {
                new(cx - w * 0.15f, y + h * 0.42f),
                new(cx - w * 0.02f, y + h * 0.56f),
                new(cx + w * 0.18f, y + h * 0.32f),
            };
            g.DrawLines(checkPen, chk);
        }

        private static Button CreateButton(string text, Color bgColor, Color fgColor)
        {
            var btn = new Button
            {
                Text = text,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = fgColor,
                BackColor = bgColor,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
            };
            btn.FlatAppearance.BorderSize = 0;
            // The hover colour darkens each channel by 25, clamped at 0. For example, DangerColor
            // (239,68,68) becomes (214,43,43).
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(
                Math.Max(bgColor.R - 25, 0),
                Math.Max(bgColor.G - 25, 0),
                Math.Max(bgColor.B - 25, 0));
            return btn;
        }
    }
}
