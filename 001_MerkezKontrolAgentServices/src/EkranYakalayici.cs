using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services;

/// <summary>Seçili (yoksa birincil) ekranı GDI ile yakalar, <see cref="KaroFarki"/> ile paketler ve kare kare gönderir.</summary>
public sealed class EkranYakalayici : IDisposable
{
    private readonly string _agentId;
    private readonly KaroFarki _karo = new();
    private Rectangle _alan;

    public EkranYakalayici(string agentId) => _agentId = agentId;

    /// <summary>Yakalanan monitörün sırası (Screen.AllScreens); yoksa birincil ekran.</summary>
    public int Ekran { get; set; } = -1;
    public Rectangle Alan => _alan;

    public void Initialize()
    {
        var ekran = Screen.AllScreens.ElementAtOrDefault(Ekran) ?? Screen.PrimaryScreen ?? throw new InvalidOperationException("Ekran bulunamadı");
        _alan = ekran.Bounds;
        if (_alan.Width <= 0 || _alan.Height <= 0) throw new InvalidOperationException("Ekran boyutu okunamadı");
    }

    public List<MonitorInfo> GetMonitors() =>
        Screen.AllScreens.Select((s, i) => new MonitorInfo
        {
            Index = i,
            Name = s.DeviceName,
            Width = s.Bounds.Width,
            Height = s.Bounds.Height,
            X = s.Bounds.X,
            Y = s.Bounds.Y,
            IsPrimary = s.Primary
        }).ToList();

    public void AnahtarKareIste() => _karo.AnahtarKareIste();

    public async Task StreamAsync(Func<ScreenFrame, Task> send, int quality, CancellationToken ct)
    {
        var aralik = TimeSpan.FromMilliseconds(100);
        while (!ct.IsCancellationRequested)
        {
            var basla = DateTime.UtcNow;
            var paket = Yakala(Math.Max(10, Math.Min(quality, 95)));
            await send(new ScreenFrame { AgentId = _agentId, Paket = paket });
            var kalan = aralik - (DateTime.UtcNow - basla);
            if (kalan > TimeSpan.Zero) await Task.Delay(kalan, ct);
        }
    }

    private byte[] Yakala(int kalite)
    {
        using var bmp = new Bitmap(_alan.Width, _alan.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
            g.CopyFromScreen(_alan.Location, Point.Empty, _alan.Size);
        var veri = bmp.LockBits(new Rectangle(Point.Empty, _alan.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try { return _karo.Paketle(veri.Scan0, veri.Stride, veri.Width, veri.Height, kalite); }
        finally { bmp.UnlockBits(veri); }
    }

    public void Dispose() => _karo.Dispose();
}
