/*
 * Settings load once per instance: HazirlaAsync caches the first Yukle task, so concurrent and
 * later callers await the same load. Each of the three settings is fetched separately, and a
 * failed fetch keeps or restores its default without stopping the others.
 */
using System.Net.Http.Json;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// Künye sorgulama ayarlarını (etkinlik, sorgu adresi, kaynak adı) sunucudan
/// bir kez yükler ve künye numarasından sorgu adresi üretir.
/// </summary>
public sealed class KunyeSorguAyari
{
    public const string YerTutucu = "{kunye}";
    public const string VarsayilanAdres = "https://sbu2.saglik.gov.tr/QR/QR.aspx?kno={kunye}";
    public const string VarsayilanKaynak = "SBÜ";

    private readonly ServerApiClient _api;
    private Task? _yukleme;

    public bool Etkin { get; private set; } = true;
    public string Adres { get; private set; } = VarsayilanAdres;
    public string KaynakAdi { get; private set; } = VarsayilanKaynak;

    public KunyeSorguAyari(ServerApiClient api) { _api = api; }

    public bool SorguVar => Etkin && !string.IsNullOrWhiteSpace(Adres);

    public Task HazirlaAsync() => _yukleme ??= Yukle();

    private async Task Yukle()
    {
        var http = _api.Create();
        try
        {
            var yanit = await http.GetStringAsync("api/Settings/KunyeEnabled");
            // Only a literal false, in any letter case, turns lookup off; any other reply or an
            // error leaves it on.
            Etkin = !yanit.Equals("false", StringComparison.OrdinalIgnoreCase);
        }
        catch { Etkin = true; }

        try
        {
            var adres = await http.GetStringAsync("api/Settings/KunyeSorguAdresi");
            // A successful empty reply leaves Adres empty, which makes SorguVar false and
            // AdresUret return an empty string.
            Adres = (adres ?? "").Trim();
        }
        catch { Adres = VarsayilanAdres; }

        try
        {
            var kaynak = ((await http.GetStringAsync("api/Settings/KunyeSorguKaynagi")) ?? "").Trim();
            if (kaynak.Length > 0) KaynakAdi = kaynak;
        }
        catch { }
    }

    public string AdresUret(string kunyeNo)
    {
        var temiz = Uri.EscapeDataString((kunyeNo ?? "").Trim());
        if (string.IsNullOrWhiteSpace(Adres)) return "";
        // For example, input ' 12 34 ' is trimmed and escaped to 12%2034, then appended here or
        // put in place of {kunye} below.
        if (!Adres.Contains(YerTutucu, StringComparison.OrdinalIgnoreCase)) return Adres + temiz;
        return Adres.Replace(YerTutucu, temiz, StringComparison.OrdinalIgnoreCase);
    }
}
