namespace MerkezKontrol.Web.Services;

/// <summary>
/// Sunucunun 403 ile bildirdiği eksik yetkiler (sayfa başına); kabuktaki yetki şeridi bunları
/// gösterir. Sayfa değişince temizlenir.
/// </summary>
public sealed class YetkiEksikleri
{
    private readonly object _kilit = new();
    private readonly List<string> _eksikler = new();

    public event Action? Degisti;

    public IReadOnlyList<string> Eksikler { get { lock (_kilit) return _eksikler.ToList(); } }

    public void Ekle(IEnumerable<string> yetkiler)
    {
        var eklendi = false;
        lock (_kilit)
            foreach (var y in yetkiler.Where(y => !string.IsNullOrWhiteSpace(y)))
                if (!_eksikler.Contains(y)) { _eksikler.Add(y); eklendi = true; }
        if (eklendi) Degisti?.Invoke();
    }

    public void Temizle()
    {
        lock (_kilit)
        {
            if (_eksikler.Count == 0) return;
            _eksikler.Clear();
        }
        Degisti?.Invoke();
    }
}
