/*
 * Backs a security dashboard page that loads update, disk-health and BitLocker summaries from the
 * server API, lets staff filter and select machines, and sends update and Defender actions to
 * agents through the hub connection. Results arrive later as hub events that patch the loaded
 * update rows or the per-agent Defender messages and then re-render. Bulk install and full scan
 * run only through OnayliEylem, which consumes the action stored in _onayEylem. The in-memory
 * lists are the single source for the filters, the selection checkboxes and the CSV export.
 */
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// Güvenlik Merkezi — Windows Update, Defender, disk sağlığı ve BitLocker durumunu
/// tek ekrandan izlemek, taramak ve kurmak.
///
/// Toplu kurulum ve tam tarama personel onayladıktan sonra ajana gidiyor.
/// Yeniden başlatma HİÇBİR ZAMAN otomatik tetiklenmiyor — çalışma saatinde
/// kendiliğinden yeniden başlayan makine, bu platformun asıl işleviyle çelişirdi.
/// </summary>
public partial class GuvenlikMerkezi : IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private HubConnectionService Hub { get; set; } = default!;
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private MakineAdresleri Adresler { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// Active tab. The code checks for "disk"; any other value makes CsvIndir export the update
    /// list.
    /// </summary>
    private string _sekme = "guncelleme";
    private bool _yukleniyor = true;
    private string _ara = "";
    private string _blAra = "";
    private bool _yalnizCevrimici;
    /// <summary>
    /// When false, disk requests send yalnizRiskli=true, so only at-risk disks are loaded.
    /// </summary>
    private bool _tumDiskler;

    private List<GuncellemeDto> _guncellemeler = new();
    private List<DiskDto> _diskler = new();
    private List<BitLockerOzetDto> _bitlocker = new();

    /// <summary>
    /// Selected agent ids, compared case-insensitively. Ids stay selected even when a filter hides
    /// their row, but bulk actions only reach rows that pass the current filter.
    /// </summary>
    private readonly HashSet<string> _secilenler = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last Defender message per agent id. A later start or result for the same agent overwrites
    /// the earlier one.
    /// </summary>
    private readonly Dictionary<string, string> _defenderSonuclari = new(StringComparer.OrdinalIgnoreCase);

    private GuncellemeDto? _basliklar;
    /// <summary>
    /// Null means no key list is open; an empty list means the request succeeded but returned
    /// nothing.
    /// </summary>
    private List<AnahtarDto>? _anahtarlar;
    private string _anahtarBaslik = "";

    /// <summary>Onay bekleyen toplu işlem: "kur" ya da "tam".</summary>
    private string? _onayEylem;

    /// <summary>
    /// Recomputed on every access, so the table, selection and export always reflect the current
    /// search text and online toggle. An empty or whitespace search keeps every row that passes the
    /// online filter.
    /// </summary>
    private List<GuncellemeDto> FiltreliGuncelleme => _guncellemeler
        .Where(g => !_yalnizCevrimici || g.Cevrimici)
        .Where(g => string.IsNullOrWhiteSpace(_ara)
                 || AramaMetni.Icerir(g.MachineName, _ara)
                 || AramaMetni.Icerir(g.TesisAdi, _ara)
                 || Adresler.Eslesir(g.AgentId, g.MachineName, _ara))
        .ToList();

    /// <summary>
    /// With no search text, this returns the loaded list itself rather than a copy.
    /// </summary>
    private List<BitLockerOzetDto> FiltreliBitLocker =>
        string.IsNullOrWhiteSpace(_blAra) ? _bitlocker
            : _bitlocker.Where(b => AramaMetni.Icerir(b.MachineName, _blAra) || AramaMetni.Icerir(b.TesisAdi, _blAra)
                                    || Adresler.Eslesir(b.AgentId, b.MachineName, _blAra)).ToList();

    /// <summary>
    /// False for an empty filtered list, so the header checkbox is not shown as checked when no
    /// rows are visible.
    /// </summary>
    private bool TumuSecili => FiltreliGuncelleme.Count > 0
                               && FiltreliGuncelleme.All(g => _secilenler.Contains(g.AgentId));

    protected override async Task OnInitializedAsync()
    {
        // Without the permission, the page subscribes to no events and loads no data.
        if (!Auth.HasPermission("agents.view")) return;
        // Kurulum dakikalar sürüyor; sonuç gelince satır kendiliğinden güncelleniyor.
        Hub.OnWindowsUpdateResult += GuncellemeSonucu;
        Hub.OnDefenderResult += DefenderSonucu;
        await Yukle();
    }

    public void Dispose()
    {
        Hub.OnWindowsUpdateResult -= GuncellemeSonucu;
        Hub.OnDefenderResult -= DefenderSonucu;
    }

    /// <summary>
    /// Handles a Windows Update result pushed by the agent. Pending and critical counts and the
    /// scan time change only on success, so a failed run keeps the last known counts. The action,
    /// time, message, reboot flag and installed count are always overwritten.
    /// </summary>
    private void GuncellemeSonucu(string agentId, string eylem, bool basarili, int bekleyen, int kritik, int kurulan, bool reboot, string mesaj)
    {
        // The search runs over a copy of the list. An unknown agent id changes no row, but a
        // notification is still shown.
        var satir = _guncellemeler.ToList().FirstOrDefault(g => g.AgentId == agentId);
        if (satir is not null)
        {
            if (basarili)
            {
                satir.Bekleyen = bekleyen;
                satir.Kritik = kritik;
                satir.Tarandi = DateTimeOffset.UtcNow;
            }
            satir.SonEylem = eylem;
            satir.SonEylemZamani = DateTimeOffset.UtcNow;
            satir.SonSonuc = mesaj;
            satir.YenidenBaslatmaGerekli = reboot;
            satir.Kurulan = kurulan;
        }
        // Uses the agent id as the display name when the row is not loaded.
        var ad = satir?.MachineName ?? agentId;
        // Moves the notification and re-render onto the component dispatcher, because the event is
        // raised from the hub connection.
        _ = InvokeAsync(() =>
        {
            if (basarili) Bildirim.Basari($"{ad}: {mesaj}");
            else Bildirim.Hata($"{ad}: {mesaj}");
            StateHasChanged();
        });
    }

    /// <summary>
    /// Unlike the update handler, this performs all work inside InvokeAsync, including the
    /// dictionary write.
    /// </summary>
    private void DefenderSonucu(string agentId, string eylem, bool basarili, string mesaj)
    {
        _ = InvokeAsync(() =>
        {
            _defenderSonuclari[agentId] = mesaj;
            var ad = _guncellemeler.FirstOrDefault(g => g.AgentId == agentId)?.MachineName ?? agentId;
            if (basarili) Bildirim.Basari($"{ad}: {mesaj}");
            else Bildirim.Hata($"{ad}: {mesaj}");
            StateHasChanged();
        });
    }

    /// <summary>
    /// Runs the requests one after another. One failure skips the remaining requests and leaves the
    /// older lists in place. The finally block ensures the loading flag always clears.
    /// </summary>
    private async Task Yukle()
    {
        _yukleniyor = true;
        try
        {
            var http = ApiClient.Create();
            _guncellemeler = await http.GetFromJsonAsync<List<GuncellemeDto>>("api/Guvenlik/guncelleme-durumlari") ?? new();
            // For example, _tumDiskler false gives (!false).ToString() = "True", which is
            // lowercased to "true" for the query.
            _diskler = await http.GetFromJsonAsync<List<DiskDto>>(
                "api/Guvenlik/disk-sagligi?yalnizRiskli=" + (!_tumDiskler).ToString().ToLowerInvariant()) ?? new();

            // Anahtar sayısı envanterle geliyor (bir önceki tarama); anahtarın
            // kendisi ise yalnız isteyince çekiliyor.
            if (Auth.HasPermission("bitlocker.keys"))
                _bitlocker = await http.GetFromJsonAsync<List<BitLockerOzetDto>>("api/Guvenlik/bitlocker-ozet") ?? new();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
        finally { _yukleniyor = false; }
    }

    /// <summary>
    /// Reloads only the disk list after the all-disks toggle changes, keeping the other lists as
    /// they are.
    /// </summary>
    private async Task DiskleriYukle()
    {
        try
        {
            _diskler = await ApiClient.Create().GetFromJsonAsync<List<DiskDto>>(
                "api/Guvenlik/disk-sagligi?yalnizRiskli=" + (!_tumDiskler).ToString().ToLowerInvariant()) ?? new();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    private void Sec(string agentId, bool secili)
    {
        if (secili) _secilenler.Add(agentId); else _secilenler.Remove(agentId);
    }

    /// <summary>
    /// A null value counts as unchecked. Only rows visible under the current filter are added or
    /// removed.
    /// </summary>
    private void TumunuSec(ChangeEventArgs e)
    {
        var on = (bool)(e.Value ?? false);
        foreach (var g in FiltreliGuncelleme)
            if (on) _secilenler.Add(g.AgentId); else _secilenler.Remove(g.AgentId);
    }

    // — İşlemler ——————————————————————————————————————————————————————

    private async Task Eylem(string agentId, string eylem)
    {
        try
        {
            // The row is updated optimistically only after the hub call returns without error. The
            // real outcome later replaces it through GuncellemeSonucu.
            await Hub.WindowsUpdateAction(agentId, eylem);
            Bildirim.Basari(eylem == "kur" ? "Kurulum başlatıldı; sonuç geldiğinde bildirilecek (dakikalar sürebilir)." : "Tarama başlatıldı.");
            var satir = _guncellemeler.FirstOrDefault(g => g.AgentId == agentId);
            if (satir is not null)
            {
                satir.SonEylem = eylem;
                satir.SonEylemZamani = DateTimeOffset.UtcNow;
                satir.SonSonuc = eylem == "kur" ? "Kurulum başlatıldı..." : "Tarama başlatıldı...";
            }
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    private async Task TopluEylem(string eylem)
    {
        // Selected but offline machines are skipped silently. The error appears only when none of
        // the selected machines are online.
        var hedefler = FiltreliGuncelleme.Where(g => _secilenler.Contains(g.AgentId) && g.Cevrimici).ToList();
        if (hedefler.Count == 0)
        {
            Bildirim.Hata("Seçilen bilgisayarların hiçbiri çevrimiçi değil.");
            return;
        }
        // Sends one at a time. A failure for one machine is reported and the loop continues with
        // the next.
        foreach (var g in hedefler)
        {
            try { await Hub.WindowsUpdateAction(g.AgentId, eylem); }
            catch (Exception ex) { Bildirim.Hata($"{g.MachineName}: {HataCevirici.Turkce(ex)}"); }
        }
        Bildirim.Basari($"{hedefler.Count} bilgisayarda {(eylem == "kur" ? "kurulum" : "tarama")} başlatıldı.");
    }

    private async Task DefenderEylem(string agentId, string eylem)
    {
        try
        {
            await Hub.DefenderAction(agentId, eylem);
            // Any action other than "imza" or "hizli" is shown as a full scan.
            _defenderSonuclari[agentId] = eylem switch
            {
                "imza"  => "İmza güncelleme başlatıldı...",
                "hizli" => "Hızlı tarama başlatıldı...",
                _       => "Tam tarama başlatıldı...",
            };
            Bildirim.Basari("İşlem başlatıldı; sonuç geldiğinde bildirilecek.");
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    private async Task TopluDefender(string eylem)
    {
        var hedefler = FiltreliGuncelleme.Where(g => _secilenler.Contains(g.AgentId) && g.Cevrimici).ToList();
        if (hedefler.Count == 0)
        {
            Bildirim.Hata("Seçilen bilgisayarların hiçbiri çevrimiçi değil.");
            return;
        }
        foreach (var g in hedefler)
        {
            try { await Hub.DefenderAction(g.AgentId, eylem); _defenderSonuclari[g.AgentId] = "Başlatıldı..."; }
            catch (Exception ex) { Bildirim.Hata($"{g.MachineName}: {HataCevirici.Turkce(ex)}"); }
        }
        Bildirim.Basari($"{hedefler.Count} bilgisayarda işlem başlatıldı.");
    }

    /// <summary>
    /// Clears the pending action before running it, so the confirmation is consumed once. Every
    /// value other than "kur" runs a full Defender scan.
    /// </summary>
    private async Task OnayliEylem()
    {
        var eylem = _onayEylem;
        _onayEylem = null;
        if (eylem is null) return;
        if (eylem == "kur") await TopluEylem("kur");
        else await TopluDefender("tam");
    }

    /// <summary>
    /// The dialog title is set before the request. On error, _anahtarlar is set to null so that no
    /// key list remains open.
    /// </summary>
    private async Task AnahtarGoster(BitLockerOzetDto b)
    {
        _anahtarBaslik = $"{b.MachineName} — BitLocker kurtarma anahtarı";
        try
        {
            // The agent id is escaped because it becomes a URL path segment.
            _anahtarlar = await ApiClient.Create().GetFromJsonAsync<List<AnahtarDto>>(
                $"api/Guvenlik/bitlocker/{Uri.EscapeDataString(b.AgentId)}") ?? new();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); _anahtarlar = null; }
    }

    /// <summary>
    /// Builds a summary tile. The three arguments are inserted unencoded into the markup.
    /// </summary>
    private MarkupString KutuHtml(string baslik, string deger, string renk) =>
        new($@"<div class='card' style='padding:14px 16px;'>
             <div style='font-size:.74rem; color:var(--text-muted); text-transform:uppercase; letter-spacing:.04em;'>{baslik}</div>
             <div style='font-size:1.6rem; font-weight:700; color:{renk}; line-height:1.2;'>{deger}</div>
           </div>");

    private async Task CsvIndir()
    {
        List<string> satirlar;
        string dosya;
        // The disk export uses the whole loaded disk list. The update export uses the filtered
        // view.
        if (_sekme == "disk")
        {
            satirlar = new() {
                "Bilgisayar;Tesis;Disk;Seri no;Durum;Arıza öngörüsü;Sağlık %"
            };
            satirlar.AddRange(_diskler.Select(d => $"{d.MachineName};{d.TesisAdi};{d.Model};{d.SeriNo};{d.Durum};{(d.ArizaOngorusu ? "EVET" : "")};{d.SaglikYuzdesi}"));
            dosya = "disk-sagligi";
        }
        else
        {
            satirlar = new() { "Bilgisayar;Tesis;Çevrimiçi;Son tarama;Bekleyen;Kritik;Son işlem;Sonuç;Yeniden başlatma" };
            satirlar.AddRange(FiltreliGuncelleme.Select(g =>
                $"{g.MachineName};{g.TesisAdi};{(g.Cevrimici ? "Evet" : "Hayır")};{g.Tarandi?.ToLocalTime().ToString("dd.MM.yyyy HH:mm")};{g.Bekleyen};{g.Kritik};{g.SonEylem};{g.SonSonuc?.Replace(";", ",")};{(g.YenidenBaslatmaGerekli ? "Bekliyor" : "")}"));
            dosya = "guncelleme-durumu";
        }
        // The file name is the base name plus a local yyyyMMdd-HHmm timestamp.
        await DosyaIndirme.CsvAsync(JS, $"{dosya}-{DateTime.Now:yyyyMMdd-HHmm}.csv", satirlar);
    }

    /// <summary>
    /// Row shape for the update-status response and for results patched in by hub events.
    /// </summary>
    private sealed class GuncellemeDto
    {
        public bool Cevrimici { get; set; }
        public DateTimeOffset LastSeen { get; set; }
        public DateTimeOffset? Tarandi { get; set; }
        /// <summary>
        /// Nullable; a null value is written as an empty field in the CSV.
        /// </summary>
        public int? Bekleyen { get; set; }
        public int? Kritik { get; set; }
        public DateTimeOffset? SonEylemZamani { get; set; }
        public int Kurulan { get; set; }
        public bool YenidenBaslatmaGerekli { get; set; }
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string TesisAdi { get; set; } = "";
        public string SonEylem { get; set; } = "";
        public string SonEylemKullanici { get; set; } = "";
        public string SonSonuc { get; set; } = "";
        public List<string> Basliklar { get; set; } = new();
    }

    /// <summary>
    /// Row shape for the disk-health response.
    /// </summary>
    private sealed class DiskDto
    {
        public bool ArizaOngorusu { get; set; }
        public int? SaglikYuzdesi { get; set; }
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string TesisAdi { get; set; } = "";
        public string Model { get; set; } = "";
        public string SeriNo { get; set; } = "";
        public string Durum { get; set; } = "";
    }

    /// <summary>
    /// Row shape for the BitLocker summary. The key count comes with this summary, and the keys
    /// themselves are fetched only through AnahtarGoster.
    /// </summary>
    private sealed class BitLockerOzetDto
    {
        public int AnahtarSayisi { get; set; }
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string TesisAdi { get; set; } = "";
    }

    /// <summary>
    /// One recovery key record returned by the per-agent BitLocker request.
    /// </summary>
    private sealed class AnahtarDto
    {
        public DateTimeOffset UpdatedAt { get; set; }
        public string Surucu { get; set; } = "";
        public string AnahtarId { get; set; } = "";
        public string Anahtar { get; set; } = "";
    }
}
