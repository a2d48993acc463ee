using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// Panel içi gezinme geçmişi: "Geri" önceki panel sayfasına, geçmiş yoksa verilen adrese döner.
/// </summary>
public sealed class GeziGecmisi : IDisposable
{
    private readonly NavigationManager _nav;
    private readonly List<string> _gecmis = new();
    private bool _geriGidiyor;

    public GeziGecmisi(NavigationManager nav)
    {
        _nav = nav;
        _nav.LocationChanged += Degisti;
    }

    private void Degisti(object? sender, LocationChangedEventArgs e)
    {
        if (_geriGidiyor) { _geriGidiyor = false; return; }
        _gecmis.Add(e.Location);
        if (_gecmis.Count > 50) _gecmis.RemoveAt(0);
    }

    public void Geri(string fallback)
    {
        // Son kayıt bulunulan sayfadır; ondan öncekine dönülür.
        if (_gecmis.Count >= 2)
        {
            _gecmis.RemoveAt(_gecmis.Count - 1);
            _geriGidiyor = true;
            _nav.NavigateTo(_gecmis[^1]);
            return;
        }
        _gecmis.Clear();
        _nav.NavigateTo(fallback);
    }

    public void Dispose() => _nav.LocationChanged -= Degisti;
}
