using System.Drawing;
using System.Windows.Forms;

namespace MerkezKontrol.Agent.Services;

/// <summary>Yönetici ile kullanıcı arasındaki sohbet penceresi (OpenChat / ChatMessageToAgent / CloseChat).</summary>
public sealed class SohbetPenceresi : Form
{
    private readonly string _yonetici;
    private readonly Action<string> _gonder;
    private readonly Action _kapandi;
    private readonly TextBox _gecmis, _yazi;
    private bool _sunucuKapatti;

    public SohbetPenceresi(string yonetici, Action<string> gonder, Action kapandi)
    {
        _yonetici = string.IsNullOrWhiteSpace(yonetici) ? "Yönetici" : yonetici;
        _gonder = gonder;
        _kapandi = kapandi;
        Text = $"{_yonetici} ile sohbet";
        Icon = SelfServiceTrayService.LoadAppIcon(0);
        ClientSize = new Size(420, 380);
        StartPosition = FormStartPosition.Manual;
        var alan = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 800, 600);
        Location = new Point(alan.Right - Width - 12, alan.Bottom - Height - 12);
        TopMost = true;
        Font = new Font("Segoe UI", 9.5f);

        _gecmis = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White };
        _yazi = new TextBox { Dock = DockStyle.Fill };
        var gonderDugmesi = new Button { Text = "Gönder", Dock = DockStyle.Right, Width = 80 };
        var alt = new Panel { Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(0, 3, 0, 0) };
        alt.Controls.Add(_yazi);
        alt.Controls.Add(gonderDugmesi);
        Controls.Add(_gecmis);
        Controls.Add(alt);
        AcceptButton = gonderDugmesi;
        gonderDugmesi.Click += (_, _) => Gonder();
        Satir($"{_yonetici} sohbet başlattı.");
    }

    private void Gonder()
    {
        var m = _yazi.Text.Trim();
        if (m.Length == 0) return;
        _yazi.Clear();
        Satir("Siz: " + m);
        _gonder(m);
    }

    // Windows dışında (Mono) kaydırma, tepsinin de UI iş parçacığı varken X olayını bekleyip donar: orada en yeni satır üste yazılır, metin kaydırılmaz.
    private void Satir(string s)
    {
        var satir = $"[{DateTime.Now:HH:mm}] {s}{Environment.NewLine}";
        if (OperatingSystem.IsWindows()) _gecmis.AppendText(satir); else _gecmis.Text = satir + _gecmis.Text;
    }

    public void MesajGeldi(string mesaj) => UiDe(() => { Satir($"{_yonetici}: {mesaj}"); Activate(); });

    public void Kapat() => UiDe(() => { _sunucuKapatti = true; Close(); });

    private void UiDe(Action is_)
    {
        if (IsDisposed) return;
        try { BeginInvoke(is_); } catch (ObjectDisposedException) { }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (!_sunucuKapatti) _kapandi();
        base.OnFormClosed(e);
    }
}
