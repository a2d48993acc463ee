using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// Devre başına oturum: sunucunun (api/Auth) verdiği çerez ham metin olarak tutulur ve her
/// istekte Cookie başlığıyla geri gönderilir. Yetkiler sunucunun döndürdüğü listedir; "*" hepsidir.
/// </summary>
public sealed class AuthStateService
{
    public sealed class Kullanici
    {
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Email { get; set; } = "";
        public List<string> Roles { get; set; } = new();
        public List<string> Permissions { get; set; } = new();
        public bool TwoFactorRequired { get; set; }
        public bool TwoFactorSetupRequired { get; set; }
        public string? TwoFactorTicket { get; set; }
        public bool ParolaDegistirmeli { get; set; }
    }

    public sealed class IkiAdimliKurulum
    {
        public string Secret { get; set; } = "";
        public string Okunakli { get; set; } = "";
        public string QrPng { get; set; } = "";
        public string Kullanici { get; set; } = "";
    }

    public sealed class IkiAdimliSonuc
    {
        public List<string> RecoveryCodes { get; set; } = new();
        public bool OturumAcildi { get; set; }
        public Kullanici? LoggedIn { get; set; }
    }

    private sealed class KurulumYaniti
    {
        public string? Secret { get; set; }
        public string? ManualCode { get; set; }
        public string? QrPngDataUrl { get; set; }
        public string? Username { get; set; }
    }

    private readonly IHttpClientFactory _http;
    private readonly LocalStorageService _depo;
    private readonly NavigationManager _nav;
    private HashSet<string> _yetkiler = new();
    private Kullanici? _bekleyen;

    public AuthStateService(IHttpClientFactory http, LocalStorageService depo, NavigationManager nav)
    {
        _http = http;
        _depo = depo;
        _nav = nav;
    }

    public Kullanici? CurrentUser { get; private set; }
    public string? AuthCookie { get; private set; }
    /// <summary>Tarayıcının adresi (sayfadaki izden çözülür); sunucuya X-Istemci-Adresi ile bildirilir.</summary>
    public string? IstemciAdresi { get; set; }
    public string? LastLoginError { get; private set; }
    public bool IsAuthenticated { get; private set; }
    /// <summary>Sunucu kayıtlı çerezi açıkça reddetti (401/403); ağ hatasında false kalır.</summary>
    public bool OturumReddedildi { get; private set; }
    public bool MisafirMi { get; private set; }
    public string? IkiAdimliBilet { get; private set; }
    public bool IkiAdimliKurulumGerekli { get; private set; }
    public bool ParolaDegistirmeli { get; private set; }
    /// <summary>Kayıtlı çerezle geri yükleme denendi; kabuk bundan önce giriş sayfasına yönlendirmez.</summary>
    public bool OturumHazir { get; private set; }

    public event Action? Degisti;

    public bool HasPermission(string izin) =>
        IsAuthenticated && (_yetkiler.Contains(izin) || _yetkiler.Contains("*"));

    public void SetCookie(string cerez) => AuthCookie = cerez;

    public void OturumHazirIsaretle()
    {
        OturumHazir = true;
        Degisti?.Invoke();
    }

    public void ParolaDegisti()
    {
        ParolaDegistirmeli = false;
        Degisti?.Invoke();
    }

    /// <summary>İki adımlı kurulumdan sonra kurtarma kodları gösterildi: bekleyen oturum açılır.</summary>
    public void IkiAdimliOturumuBaslat()
    {
        if (_bekleyen is null) return;
        Uygula(_bekleyen);
        _bekleyen = null;
    }

    public async Task<bool> TryRestoreSessionAsync()
    {
        OturumReddedildi = false;
        if (string.IsNullOrEmpty(AuthCookie)) return false;
        try
        {
            using var yanit = await Istemci().GetAsync("api/Auth/me");
            if (yanit.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                OturumReddedildi = true;
                return false;
            }
            if (!yanit.IsSuccessStatusCode) return false;
            var k = await yanit.Content.ReadFromJsonAsync<Kullanici>();
            if (k is null) return false;
            Uygula(k);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> LoginAsync(string kullaniciAdi, string parola, bool beniHatirla)
    {
        LastLoginError = null;
        IkiAdimliBilet = null;
        IkiAdimliKurulumGerekli = false;
        try
        {
            using var yanit = await Istemci(false).PostAsJsonAsync("api/Auth/login",
                new { username = kullaniciAdi, password = parola, beniHatirla });
            if (!yanit.IsSuccessStatusCode)
            {
                LastLoginError = await ApiYanit.HataMesaji(yanit);
                return false;
            }
            var k = await yanit.Content.ReadFromJsonAsync<Kullanici>();
            if (k is null) return false;
            if (k.TwoFactorRequired)
            {
                // Çerez yok; doğrulama ya da kurulum adımı bileti kullanır.
                IkiAdimliBilet = k.TwoFactorTicket;
                IkiAdimliKurulumGerekli = k.TwoFactorSetupRequired;
                return false;
            }
            CerezAl(yanit);
            Uygula(k);
            return true;
        }
        catch (Exception ex)
        {
            LastLoginError = ex.Turkce();
            return false;
        }
    }

    public async Task<bool> IkiAdimliDogrulaAsync(string kod)
    {
        LastLoginError = null;
        try
        {
            using var yanit = await Istemci(false).PostAsJsonAsync("api/Auth/login-2fa",
                new { ticket = IkiAdimliBilet ?? "", code = kod });
            if (!yanit.IsSuccessStatusCode)
            {
                LastLoginError = await ApiYanit.HataMesaji(yanit);
                return false;
            }
            var k = await yanit.Content.ReadFromJsonAsync<Kullanici>();
            if (k is null) return false;
            CerezAl(yanit);
            IkiAdimliBilet = null;
            Uygula(k);
            return true;
        }
        catch (Exception ex)
        {
            LastLoginError = ex.Turkce();
            return false;
        }
    }

    public Task<IkiAdimliKurulum?> IkiAdimliKurulumGetirAsync(string? parola = null) =>
        KurulumAsync("api/Auth/2fa/setup", new { ticket = IkiAdimliBilet, password = parola });

    public Task<IkiAdimliKurulum?> IkinciCihazKareKoduAsync(string parola) =>
        KurulumAsync("api/Auth/2fa/ikinci-cihaz", new { password = parola });

    public async Task<IkiAdimliSonuc?> IkiAdimliEtkinlestirAsync(string secret, string kod, string? parola = null)
    {
        LastLoginError = null;
        try
        {
            using var yanit = await Istemci().PostAsJsonAsync("api/Auth/2fa/enable",
                new { ticket = IkiAdimliBilet, secret, code = kod, password = parola });
            if (!yanit.IsSuccessStatusCode)
            {
                LastLoginError = await ApiYanit.HataMesaji(yanit);
                return null;
            }
            var s = await yanit.Content.ReadFromJsonAsync<IkiAdimliSonuc>();
            if (s is null) return null;
            if (s.OturumAcildi)
            {
                // Girişin kurulum adımı: oturum kurtarma kodları gösterildikten sonra açılır.
                CerezAl(yanit);
                IkiAdimliBilet = null;
                _bekleyen = s.LoggedIn;
            }
            return s;
        }
        catch (Exception ex)
        {
            LastLoginError = ex.Turkce();
            return null;
        }
    }

    public async Task LogoutAsync()
    {
        try { using var _ = await Istemci().PostAsync("api/Auth/logout", null); } catch { }
        try { await _depo.RemoveAsync("auth_cookie"); } catch { }
        Temizle();
        // Yeni devre: sayfalarda kalan durum da silinir.
        _nav.NavigateTo("/login", forceLoad: true);
    }

    public async Task<MisafirDurumu?> MisafirGirisAsync(string token)
    {
        try
        {
            using var yanit = await Istemci(false).PostAsync("api/Misafir/giris/" + Uri.EscapeDataString(token ?? ""), null);
            if (!yanit.IsSuccessStatusCode)
                return new MisafirDurumu { Gecerli = false, Mesaj = await ApiYanit.HataMesaji(yanit) ?? "Bağlantı geçersiz." };
            var durum = await yanit.Content.ReadFromJsonAsync<MisafirDurumu>();
            if (durum?.Gecerli != true) return durum;
            CerezAl(yanit);
            MisafirMi = true;
            IsAuthenticated = true;
            CurrentUser = new Kullanici { Username = "misafir", DisplayName = durum.MisafirAdi ?? "Misafir" };
            Degisti?.Invoke();
            return durum;
        }
        catch (Exception ex)
        {
            return new MisafirDurumu { Gecerli = false, Mesaj = ex.Turkce() };
        }
    }

    public async Task MisafirKapatAsync(string sebep)
    {
        try { using var _ = await Istemci().PostAsync("api/Misafir/kapat?sebep=" + Uri.EscapeDataString(sebep ?? ""), null); }
        finally { Temizle(); }
    }

    private async Task<IkiAdimliKurulum?> KurulumAsync(string yol, object govde)
    {
        LastLoginError = null;
        try
        {
            using var yanit = await Istemci().PostAsJsonAsync(yol, govde);
            if (!yanit.IsSuccessStatusCode)
            {
                LastLoginError = await ApiYanit.HataMesaji(yanit);
                return null;
            }
            var k = await yanit.Content.ReadFromJsonAsync<KurulumYaniti>();
            return k is null ? null : new IkiAdimliKurulum
            {
                Secret = k.Secret ?? "",
                Okunakli = k.ManualCode ?? "",
                QrPng = k.QrPngDataUrl ?? "",
                Kullanici = k.Username ?? ""
            };
        }
        catch (Exception ex)
        {
            LastLoginError = ex.Turkce();
            return null;
        }
    }

    private HttpClient Istemci(bool cerezli = true)
    {
        var c = _http.CreateClient("ServerApi");
        if (cerezli && !string.IsNullOrEmpty(AuthCookie))
            c.DefaultRequestHeaders.TryAddWithoutValidation("Cookie", AuthCookie);
        if (!string.IsNullOrEmpty(IstemciAdresi))
            c.DefaultRequestHeaders.TryAddWithoutValidation("X-Istemci-Adresi", IstemciAdresi);
        return c;
    }

    /// <summary>Set-Cookie başlıklarındaki ad=değer çiftleri tek Cookie metnine toplanır; silme çerezleri atlanır.</summary>
    private void CerezAl(HttpResponseMessage yanit)
    {
        if (!yanit.Headers.TryGetValues("Set-Cookie", out var basliklar)) return;
        var ciftler = basliklar.Select(b => b.Split(';')[0].Trim())
            .Where(c => c.Contains('=') && c[(c.IndexOf('=') + 1)..].Length > 0)
            .ToList();
        if (ciftler.Count > 0) AuthCookie = string.Join("; ", ciftler);
    }

    private void Uygula(Kullanici k)
    {
        CurrentUser = k;
        _yetkiler = new HashSet<string>(k.Permissions ?? new());
        ParolaDegistirmeli = k.ParolaDegistirmeli;
        IsAuthenticated = true;
        OturumReddedildi = false;
        Degisti?.Invoke();
    }

    private void Temizle()
    {
        CurrentUser = null;
        AuthCookie = null;
        _yetkiler = new();
        _bekleyen = null;
        IsAuthenticated = false;
        MisafirMi = false;
        IkiAdimliBilet = null;
        ParolaDegistirmeli = false;
        Degisti?.Invoke();
    }
}
