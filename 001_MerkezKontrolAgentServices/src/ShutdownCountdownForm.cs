/*
 * Shows a borderless, always-on-top countdown before a policy shutdown and calls the supplied
 * onShutdown action once the deadline passes. The constructor fixes the deadline, lays out the
 * card and creates a one-second WinForms timer. On Load, the window is pulled to the foreground
 * and the timer is started. Each tick either refreshes the minutes:seconds label or, past the
 * deadline, runs FireShutdown, which stops the timer, invokes the action at most once and closes
 * the form. The postpone button moves the deadline while rights remain and disables itself when
 * they run out.
 */
using System.Drawing;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR.Client;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Otomatik Bilgisayar Kapatma geri sayım dialogu — koyu tema.
/// Geri sayım sonunda kapatır; erteleme hakkı varsa ertelenebilir.
/// </summary>
public sealed class ShutdownCountdownForm : Form
{
    private static readonly Color BgColor = Color.FromArgb(0x0F, 0x17, 0x2A);
    private static readonly Color CardBg = Color.FromArgb(0x1E, 0x29, 0x3B);
    private static readonly Color TextPrimary = Color.FromArgb(0xF1, 0xF5, 0xF9);
    private static readonly Color TextSecondary = Color.FromArgb(0x94, 0xA3, 0xB8);
    private static readonly Color Accent = Color.FromArgb(0xEF, 0x44, 0x44);

    private readonly int _postponeMinutes;
    private int _remainingPostpones;
    /// <summary>
    /// Absolute local time compared with DateTime.Now on each tick, so the countdown stays correct
    /// even when ticks arrive late.
    /// </summary>
    private DateTime _deadline;
    /// <summary>
    /// Ensures the shutdown action runs only once even if another tick lands before Close
    /// completes.
    /// </summary>
    private bool _fired;
    private readonly Label _countdownLabel;
    private readonly Button _postponeBtn;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Runs on the UI thread from the timer tick, and any exception it throws is swallowed.
    /// </summary>
    private readonly Action _onShutdown;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    public ShutdownCountdownForm(int warningMinutes, int postponeMinutes, int maxPostpones, Action onShutdown)
    {
        // Inputs are clamped so that warning and postpone times are at least one minute and the
        // postpone count is at least zero, e.g. warningMinutes 0 still gives a one-minute
        // countdown.
        _postponeMinutes = Math.Max(1, postponeMinutes);
        _remainingPostpones = Math.Max(0, maxPostpones);
        _onShutdown = onShutdown;
        _deadline = DateTime.Now.AddMinutes(Math.Max(1, warningMinutes));

        Text = "Talvirio - Otomatik Kapatma";
        Size = new Size(480, 300);
        StartPosition = FormStartPosition.CenterScreen;
        // Çerçevesiz
        FormBorderStyle = FormBorderStyle.None;
        BackColor = BgColor;
        TopMost = true;
        ShowInTaskbar = true;
        DoubleBuffered = true;

        // Uygulama ikonu — hem taskbar'da hem form başlığında simgesel olsun.
        try { Icon = SelfServiceTrayService.LoadAppIcon(0); } catch { }

        // Koyu tema kartı
        var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = Accent };
        // The accent-coloured root with 1-pixel padding shows around this card as a thin border.
        var card = new Panel { Dock = DockStyle.Fill, BackColor = BgColor };
        // Children sit at fixed pixel positions for the 480x300 form, with 24 px margins and 432
        // px widths, so resizing the form means moving these too.
        var topBar = new Panel { Size = new Size(480, 4), Location = new Point(0, 0), BackColor = Accent };
        var title = new Label { Text = "Otomatik Bilgisayar Kapatma", Font = new Font("Segoe UI", 15F, FontStyle.Bold), ForeColor = TextPrimary, AutoSize = false, Size = new Size(432, 40), Location = new Point(24, 28), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };
        var desc = new Label { Text = "Bu bilgisayar mesai sonu politikası gereği kapatılacaktır.\nLütfen açık işlerinizi kaydedin.", Font = new Font("Segoe UI", 10F), ForeColor = TextSecondary, AutoSize = false, Size = new Size(432, 48), Location = new Point(24, 74), TextAlign = ContentAlignment.TopCenter, BackColor = Color.Transparent };
        _countdownLabel = new Label { Font = new Font("Segoe UI", 30F, FontStyle.Bold), ForeColor = Accent, AutoSize = false, Size = new Size(432, 56), Location = new Point(24, 126), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };

        _postponeBtn = new Button { Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.FromArgb(0x3B, 0x82, 0xF6), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Size = new Size(432, 42), Location = new Point(24, 196) };
        _postponeBtn.FlatAppearance.BorderSize = 0;
        _postponeBtn.Click += (_, _) => Postpone();

        card.Controls.Add(topBar);
        card.Controls.Add(title);
        card.Controls.Add(desc);
        card.Controls.Add(_countdownLabel);
        card.Controls.Add(_postponeBtn);
        root.Controls.Add(card);
        Controls.Add(root);

        // A WinForms timer ticks on the UI thread, so Tick can update controls directly. It is
        // started only in Load, once the window handle exists.
        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += (_, _) => Tick();

        // Fills the button and label before the first display, since the first tick comes a second
        // later.
        UpdatePostponeButton();
        UpdateCountdown();

        Load += (_, _) =>
        {
            ForceForeground();
            _timer.Start();
        };
        // Stops the timer on any close, including the one from FireShutdown, so no tick fires
        // afterwards.
        FormClosing += (_, _) => { _timer.Stop(); };
    }

    private void Postpone()
    {
        // The deadline becomes now plus the postpone time, unless that is earlier than the current
        // deadline, and is not added to what remains. For
        // example, 3 min left with a 10 min postpone gives 10 min from the click.
        if (_remainingPostpones <= 0) return;
        _remainingPostpones--;
        var postponed = DateTime.Now.AddMinutes(_postponeMinutes);
        // A right is used up even when the deadline does not move, e.g. 15 min left with a 10 min
        // postpone keeps the 15 min.
        if (postponed > _deadline) _deadline = postponed;
        UpdatePostponeButton();
        UpdateCountdown();
        ForceForeground();
    }

    private void UpdatePostponeButton()
    {
        if (_remainingPostpones > 0)
        {
            _postponeBtn.Enabled = true;
            _postponeBtn.Text = $"{_postponeMinutes} dk Ertele  (kalan hak: {_remainingPostpones})";
            _postponeBtn.BackColor = Color.FromArgb(0x3B, 0x82, 0xF6);
        }
        else
        {
            _postponeBtn.Enabled = false;
            _postponeBtn.Text = "Erteleme hakkı kalmadı";
            _postponeBtn.BackColor = Color.FromArgb(0x47, 0x55, 0x69);
        }
    }

    private void Tick()
    {
        // Checked before the label update, so the last tick fires the shutdown instead of drawing
        // 00:00.
        if (DateTime.Now >= _deadline)
        {
            FireShutdown();
            return;
        }
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        var remaining = _deadline - DateTime.Now;
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        // Minutes are whole total minutes and can exceed 59, e.g. 75 min 5 s shows 75:05, and a
        // passed deadline shows 00:00.
        _countdownLabel.Text = $"{(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}";
    }

    private void FireShutdown()
    {
        if (_fired) return;
        _fired = true;
        _timer.Stop();
        // If the action throws, the form still closes and the shutdown is not retried.
        try { _onShutdown(); }
        catch { }
        try { Close(); } catch { }
    }

    /// <summary>
    /// Restores, shows and raises the window. When another thread owns the foreground window, this
    /// thread's input is attached to that thread around SetForegroundWindow so Windows permits the
    /// focus change, then detached again.
    /// </summary>
    private void ForceForeground()
    {
        try
        {
            TopMost = true;
            ShowWindow(Handle, 9);   // SW_RESTORE
            ShowWindow(Handle, 5);   // SW_SHOW
            var fgWnd = GetForegroundWindow();
            // Only the owning thread id is needed; the process id is discarded.
            uint fgThread = GetWindowThreadProcessId(fgWnd, out _);
            uint myThread = GetCurrentThreadId();
            if (fgThread != myThread)
            {
                AttachThreadInput(myThread, fgThread, true);
                SetForegroundWindow(Handle);
                BringToFront();
                Activate();
                AttachThreadInput(myThread, fgThread, false);
            }
            else
            {
                SetForegroundWindow(Handle);
                BringToFront();
                Activate();
            }
        }
        catch { }
    }
}
