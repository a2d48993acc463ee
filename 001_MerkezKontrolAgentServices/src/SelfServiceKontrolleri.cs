using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MerkezKontrol.Agent.Services;

/// <summary>Yatay renk geçişli arka planı olan panel (portal başlığı).</summary>
public sealed class GradientPanel : Panel
{
    private readonly Color _bas, _son;

    public GradientPanel(Color bas, Color son)
    {
        _bas = bas;
        _son = son;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (Width <= 0 || Height <= 0) return;
        using var firca = new LinearGradientBrush(ClientRectangle, _bas, _son, LinearGradientMode.Horizontal);
        e.Graphics.FillRectangle(firca, ClientRectangle);
    }
}

/// <summary>Köşeleri yuvarlatılmış düz renkli düğme; üzerine gelince biraz açılır.</summary>
public sealed class RoundedButton : Button
{
    private readonly Color _renk;
    private readonly int _yaricap;
    private bool _uzerinde;

    public RoundedButton(Color renk, int yaricap)
    {
        _renk = renk;
        _yaricap = yaricap;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = renk;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
    }

    protected override void OnMouseEnter(EventArgs e) { _uzerinde = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _uzerinde = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? SystemColors.Control);
        var renk = !Enabled ? Color.FromArgb(160, 160, 160) : _uzerinde ? ControlPaint.Light(_renk, 0.2f) : _renk;
        int d = Math.Max(1, _yaricap * 2);
        using var yol = new GraphicsPath();
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        yol.AddArc(r.X, r.Y, d, d, 180, 90);
        yol.AddArc(r.Right - d, r.Y, d, d, 270, 90);
        yol.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        yol.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
        yol.CloseFigure();
        using (var firca = new SolidBrush(renk)) g.FillPath(firca, yol);
        TextRenderer.DrawText(g, Text, Font, r, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
