namespace MerkezKontrol.Web.Services;

/// <summary>
/// Bildirim kuyruğu: sayfalar mesaj bırakır, kabuktaki &lt;Bildirim/&gt; sıradakini
/// (<see cref="Mesaj"/>, <see cref="Tur"/>, <see cref="Sira"/>) okuyup gösterir ve
/// <see cref="Kapat"/> ile düşürür; kuyrukta başkası varsa yeniden haber verilir.
/// </summary>
public sealed class BildirimService
{
    private sealed record Kayit(long Sira, string Tur, string Mesaj);

    private readonly object _kilit = new();
    private readonly Queue<Kayit> _kuyruk = new();
    private long _sonSira;
    private bool _duyuruyor, _tekrar;

    public event Action? Degisti;

    public string? Mesaj { get { lock (_kilit) return _kuyruk.TryPeek(out var k) ? k.Mesaj : null; } }
    public string Tur { get { lock (_kilit) return _kuyruk.TryPeek(out var k) ? k.Tur : ""; } }
    public long Sira { get { lock (_kilit) return _kuyruk.TryPeek(out var k) ? k.Sira : 0; } }

    public void Hata(string? mesaj) => Ekle("hata", mesaj);
    public void Basari(string? mesaj) => Ekle("basari", mesaj);
    public void Bilgi(string? mesaj) => Ekle("bilgi", mesaj);
    public void Uyari(string? mesaj) => Ekle("uyari", mesaj);

    /// <summary>Gösterilen kaydı düşürür; sıradaki varsa hemen duyurulur.</summary>
    public void Kapat(long sira)
    {
        bool kalan;
        lock (_kilit)
        {
            if (!_kuyruk.TryPeek(out var k) || k.Sira != sira) return;
            _kuyruk.Dequeue();
            kalan = _kuyruk.Count > 0;
        }
        if (kalan) Duyur();
    }

    private void Ekle(string tur, string? mesaj)
    {
        if (string.IsNullOrWhiteSpace(mesaj)) return;
        lock (_kilit) _kuyruk.Enqueue(new Kayit(++_sonSira, tur, mesaj));
        // Gösterici yokken biriken kayıtlar, sonraki duyuruda sırayla gösterilir.
        Duyur();
    }

    /// <summary>
    /// Gösterici, işlediği kaydı göstermeden önce Kapat'ı çağırır; o sırada gelen duyuru istekleri
    /// işleyici dönünce sırayla yapılır, böylece mesajlar kuyruk sırasıyla gösterilir.
    /// </summary>
    private void Duyur()
    {
        lock (_kilit)
        {
            if (_duyuruyor) { _tekrar = true; return; }
            _duyuruyor = true;
        }
        try
        {
            while (true)
            {
                Degisti?.Invoke();
                lock (_kilit)
                {
                    if (!_tekrar || _kuyruk.Count == 0) { _tekrar = false; _duyuruyor = false; return; }
                    _tekrar = false;
                }
            }
        }
        catch
        {
            lock (_kilit) { _tekrar = false; _duyuruyor = false; }
            throw;
        }
    }
}
