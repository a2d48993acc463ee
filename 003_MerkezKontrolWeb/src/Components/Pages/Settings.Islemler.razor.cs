/*
 * Operations and settings logic for the settings page. Most action methods follow one pattern: set
 * a busy flag, clear the message, POST to a server endpoint through ApiYanit.Dogrula, read a
 * result DTO, and write a Turkish summary into a message field. Exceptions are turned into text by
 * HataCevirici.Turkce rather than rethrown. Setting values live in _settings as strings, with
 * _orijinal as the snapshot taken at load; SaveSettings sends only the keys Degisiklikler returns.
 * Backup, log cleanup and the SMTP tests call SaveSettings first so the server acts on what is on
 * screen, and several actions call LoadSettings afterwards.
 */
using Microsoft.AspNetCore.Components;
using MerkezKontrol.Web.Services;
using MerkezKontrol.Web.Components.Layout;
using MerkezKontrol.Shared;
using Microsoft.JSInterop;
using System.Net.Http.Json;
using System.Text.Json;

namespace MerkezKontrol.Web.Components.Pages;

public partial class Settings : ComponentBase
{
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Reports the counts from DenemeSonucDto, with 0 for a missing result or field; for example
    /// Denenen 5 and Gonderilen 3 give "5 kayıt denendi, 3 gönderildi.". The queue list is reloaded
    /// only when the post succeeded.
    /// </summary>
    private async Task MailKuyrugunuDene()
    {
        _kuyrukCalisiyor = true; _kuyrukMesaji = "";
        try
        {
            var r = await ApiYanit.Dogrula(ApiClient.Create().PostAsync("api/Settings/mail-kuyrugu/dene", null));
            var sonuc = await r.Content.ReadFromJsonAsync<DenemeSonucDto>();
            _kuyrukMesaji = $"{sonuc?.Denenen ?? 0} kayıt denendi, {sonuc?.Gonderilen ?? 0} gönderildi.";
            await MailKuyrugunuYukle();
        }
        catch (Exception ex) { _kuyrukMesaji = HataCevirici.Turkce(ex); }
        finally { _kuyrukCalisiyor = false; }
    }

    private async Task CevrimdisiKontrol()
    {
        _cevrimdisiCalisiyor = true; _cevrimdisiMesaji = "";
        try
        {
            // Dogrula wraps the request task, so a failure reported by it lands in the catch block
            // and becomes the message.
            var r = await ApiYanit.Dogrula(ApiClient.Create().PostAsync("api/Settings/cevrimdisi/kontrol", null));
            var sonuc = await r.Content.ReadFromJsonAsync<CevrimdisiSonucDto>();
            _cevrimdisiMesaji = sonuc?.Mesaj ?? "";
        }
        catch (Exception ex) { _cevrimdisiMesaji = HataCevirici.Turkce(ex); }
        finally { _cevrimdisiCalisiyor = false; }
    }

    private async Task TalepSlaKontrol()
    {
        _slaCalisiyor = true; _slaMesaji = "";
        try
        {
            var r = await ApiYanit.Dogrula(ApiClient.Create().PostAsync("api/Settings/talep-sla/kontrol", null));
            var sonuc = await r.Content.ReadFromJsonAsync<SlaSonucDto>();
            // The first count is requests past their target time and the second is how many of
            // them were notified; a null result shows 0 for both.
            _slaMesaji = $"{sonuc?.Asan ?? 0} talep hedef süreyi aşmış, {sonuc?.Bildirilen ?? 0} tanesi için bildirim gönderildi.";
        }
        catch (Exception ex) { _slaMesaji = HataCevirici.Turkce(ex); }
        finally { _slaCalisiyor = false; }
    }

    private async Task YedekTatbikat()
    {
        _tatbikatCalisiyor = true; _tatbikatMesaji = "";
        try
        {
            var r = await ApiYanit.Dogrula(ApiClient.Create().PostAsync("api/Settings/yedek-tatbikat/calistir", null));
            var sonuc = await r.Content.ReadFromJsonAsync<TatbikatSonucDto>();
            _tatbikatBasarili = sonuc?.Basarili ?? false;
            // A null result leaves an empty message, because null concatenated with "" is "". A
            // Saniye of 12 appends " (12 sn)", while 0 or less appends nothing.
            _tatbikatMesaji = sonuc?.Mesaj + (sonuc != null && sonuc.Saniye > 0 ? $" ({sonuc.Saniye} sn)" : "");
            // Reloads every setting from the server, which also replaces _orijinal, so unsaved
            // edits on screen are discarded after a drill.
            await LoadSettings();
        }
        catch (Exception ex) { _tatbikatBasarili = false; _tatbikatMesaji = HataCevirici.Turkce(ex); }
        finally { _tatbikatCalisiyor = false; }
    }

    private async Task YonetimRaporuGonder()
    {
        _raporGonderiliyor = true; _raporMesaji = "";
        try
        {
            var r = await ApiYanit.Dogrula(ApiClient.Create().PostAsync("api/Settings/yonetim-raporu/gonder", null));
            var sonuc = await r.Content.ReadFromJsonAsync<TalepPostaSonucDto>();
            // A missing result counts as a failure and leaves the message empty.
            _raporBasarili = sonuc?.Basarili ?? false;
            _raporMesaji = sonuc?.Mesaj ?? "";
        }
        catch (Exception ex) { _raporBasarili = false; _raporMesaji = HataCevirici.Turkce(ex); }
        finally { _raporGonderiliyor = false; }
    }

    private async Task SaglikYukle()
    {
        _saglikYukleniyor = true;
        try
        {
            // On failure _saglik keeps its previous value and the translated error is written to
            // _smsTestMesaji.
            _saglik = await ApiClient.Create().GetFromJsonAsync<SaglikDto>("health/ozet");
        }
        catch (Exception ex) { _smsTestMesaji = HataCevirici.Turkce(ex); }
        finally { _saglikYukleniyor = false; }
    }

    private async Task SertifikaYukle()
    {
        _sertifikaYukleniyor = true;
        try
        {
            // Uses the same error path as SaglikYukle: _sertifika is unchanged and the text goes
            // to _smsTestMesaji.
            _sertifika = await ApiClient.Create().GetFromJsonAsync<SertifikaDto>("api/Settings/sertifika");
        }
        catch (Exception ex) { _smsTestMesaji = HataCevirici.Turkce(ex); }
        finally { _sertifikaYukleniyor = false; }
    }

    private async Task YedekDurumunuYukle()
    {
        // There is no finally block; the flag is cleared after the catch, which handles every
        // Exception.
        _yedekDurumYukleniyor = true;
        try
        {
            var client = ApiClient.Create();
            _yedekDurumu = await client.GetFromJsonAsync<YedekDurumuDto>("api/Settings/key-backup/status");
        }
        catch (Exception ex)
        {
            _yedekMesaji = "Yedek durumu alınamadı: " + HataCevirici.Turkce(ex);
            _yedekBasarili = false;
        }
        _yedekDurumYukleniyor = false;
    }

    private async Task YedegiSimdiAl()
    {
        _yedekAliniyor = true;
        _yedekMesaji = "";
        try
        {
            // Saves pending edits first so the backup runs with the values on screen. SaveSettings
            // catches its own errors, so the backup still runs when the save failed and only
            // _saveError shows it.
            await SaveSettings();
            var client = ApiClient.Create();
            var response = await ApiYanit.Dogrula(client.PostAsync("api/Settings/key-backup/run", null));
            var sonuc = await response.Content.ReadFromJsonAsync<YedekSonucuDto>();
            // A null result shows the default completion text, yet _yedekBasarili stays false.
            _yedekMesaji = sonuc?.Mesaj ?? "Yedekleme tamamlandı.";
            _yedekBasarili = sonuc?.Basarili ?? false;
            await LoadSettings();
            // The backup status is refreshed only if it was already loaded once, so the panel is
            // not fetched on its first use.
            if (_yedekDurumu != null)
                await YedekDurumunuYukle();
        }
        catch (Exception ex)
        {
            _yedekMesaji = HataCevirici.Turkce(ex);
            _yedekBasarili = false;
        }
        _yedekAliniyor = false;
    }

    private async Task LogBoyutlariniYukle()
    {
        _logBoyutYukleniyor = true;
        try
        {
            var client = ApiClient.Create();
            // A null body becomes an empty list; on failure the previous list is kept.
            _logBoyutlari = await client.GetFromJsonAsync<List<LogTabloBoyutu>>("api/Settings/log-retention/sizes")
                            ?? new List<LogTabloBoyutu>();
        }
        catch (Exception ex)
        {
            _logTemizlikMesaji = "Tablo boyutları alınamadı: " + HataCevirici.Turkce(ex);
            _logTemizlikBasarili = false;
        }
        _logBoyutYukleniyor = false;
    }

    private async Task LogTemizligiCalistir()
    {
        _logTemizliyor = true;
        _logTemizlikMesaji = "";
        try
        {
            await SaveSettings();
            var client = ApiClient.Create();
            var response = await ApiYanit.Dogrula(client.PostAsync("api/Settings/log-retention/run", null));
            var sonuc = await response.Content.ReadFromJsonAsync<LogTemizlikSonucu>();
            _logTemizlikMesaji = sonuc?.Mesaj ?? "Temizlik tamamlandı.";
            // Success is set from the HTTP outcome alone; the result's content is not checked.
            _logTemizlikBasarili = true;
            await LoadSettings();
            // Table sizes are re-fetched only when they were shown before.
            if (_logBoyutlari.Count > 0) await LogBoyutlariniYukle();
        }
        catch (Exception ex)
        {
            _logTemizlikMesaji = HataCevirici.Turkce(ex);
            _logTemizlikBasarili = false;
        }
        _logTemizliyor = false;
        // The confirmation flag is reset after both success and failure, so each run needs a fresh
        // confirmation.
        _logTemizlikOnay = false;
    }
    /// <summary>
    /// A missing key reads as an empty string, so callers cannot tell missing apart from blank.
    /// </summary>
    private string GetValue(string key) => _settings.TryGetValue(key, out var v) ? v : string.Empty;
    /// <summary>
    /// null is stored as an empty string; other values use ToString, so a bool becomes "True".
    /// </summary>
    private void SetValue(string key, object? value) => _settings[key] = value?.ToString() ?? string.Empty;

    /// <summary>
    /// Missing or empty counts as on; only a case-insensitive "true" is also on, and any other text
    /// is off. Unlike AcikMi, the setting's placeholder and BosKenKapali are not consulted.
    /// </summary>
    private bool IsToggleOn(string key)
    {
        var v = GetValue(key);
        return string.IsNullOrEmpty(v) || v.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Sunucuda boşken kapalı sayılan, ayar satırı olmayan anahtarlar; ekranda da kapalı çizilir.</summary>
    private static readonly HashSet<string> BosKenKapali = new(StringComparer.OrdinalIgnoreCase)
        { "LogRetentionEnabled", "YedekTatbikatAcik" };

    /// <summary>Boş değer sunucunun varsayılanıdır: ayar satırının örnek değeri (true/false), satırı yoksa açık (BosKenKapali dışında).</summary>
    private bool AcikMi(string key) => GetValue(key) is { Length: > 0 } v ? v.Equals("true", StringComparison.OrdinalIgnoreCase)
        : _settingItems.FirstOrDefault(i => i.Key == key) is { } item ? item.Placeholder == "true" : !BosKenKapali.Contains(key);

    /// <summary>
    /// Expects a change event whose Value is a bool; a null Value is read as false. The value is
    /// stored as lowercase "true" or "false", not as the bool itself.
    /// </summary>
    private void ToggleSetting(string key, ChangeEventArgs e)
    {
        var val = (bool)(e.Value ?? false);
        _settings[key] = val ? "true" : "false";
    }

    private async Task LoadSettings()
    {
        _loading = true;
        try
        {
            var client = ApiClient.Create();
            var settings = await client.GetFromJsonAsync<Dictionary<string, string>>("api/Settings");
            // A null response body becomes an empty dictionary.
            _settings = settings ?? new Dictionary<string, string>();

            // Adds every known key as empty if the server omitted it, so GetValue and input
            // bindings find an entry. Keys already returned are left alone by TryAdd.
            foreach (var item in _settingItems)
            {
                _settings.TryAdd(item.Key, string.Empty);
            }
        }
        catch
        {
            // Any failure resets every known key to empty, so the page still renders with blank
            // values.
            _settings = _settingItems.ToDictionary(i => i.Key, _ => string.Empty);
        }
        // A separate copy, so later edits to _settings do not change the snapshot.
        _orijinal = new Dictionary<string, string>(_settings);
        _loading = false;
    }

    private async Task SaveSettings()
    {
        var degisen = Degisiklikler;
        // Nothing to send, so no request is made and no notice is shown.
        if (degisen.Count == 0)
            return;

        _saving = true;
        try
        {
            var client = ApiClient.Create();
            // Only the changed keys are sent, with null values sent as empty strings.
            var payload = degisen.ToDictionary(k => k, k => _settings[k] ?? "");
            await ApiYanit.Dogrula(client.PostAsJsonAsync("api/Settings", payload));
            // The snapshot is updated only for the keys just saved, and only after the server
            // accepted them. A failed save leaves _orijinal as it was, so the same keys can be
            // sent again.
            foreach (var k in degisen)
                _orijinal[k] = _settings[k] ?? "";
            _saveError = "";
            // One key gives "Ayar kaydedildi."; three give "3 ayar kaydedildi.".
            Bildirim.Basari(degisen.Count == 1 ? "Ayar kaydedildi." : $"{degisen.Count} ayar kaydedildi.");
        }
        catch (Exception ex)
        {
            _saveError = HataCevirici.Turkce(ex);
        }
        _saving = false;
    }

    private async Task TestSmtp()
    {
        _testingSmtp = true;
        _smtpMessage = "";

        try
        {
            await SaveSettings();
            var client = ApiClient.Create();
            // Checks the status itself instead of using Dogrula, so a failure body can be read as
            // ErrorDto. A body that is not JSON makes that read throw, and the catch shows "Hata:
            // ...".
            var response = await client.PostAsync("api/Settings/test-smtp", null);
            
            if (response.IsSuccessStatusCode)
            {
                _smtpMessage = "SMTP bağlantısı başarılı!";
                _smtpSuccess = true;
            }
            else
            {
                var error = await response.Content.ReadFromJsonAsync<ErrorDto>();
                _smtpMessage = error?.ErrorMessage ?? "SMTP bağlantı hatası";
                _smtpSuccess = false;
            }
        }
        catch (Exception ex)
        {
            _smtpMessage = "Hata: " + HataCevirici.Turkce(ex);
            _smtpSuccess = false;
        }
        
        _testingSmtp = false;
    }

    private async Task TestEmail()
    {
        _testingSmtp = true;
        _smtpMessage = "";
        
        try
        {
            await SaveSettings();
            // The test mail goes to the configured sender address itself.
            var senderEmail = GetValue("SmtpSenderEmail");
            if (string.IsNullOrEmpty(senderEmail))
            {
                _smtpMessage = "Gönderen e-posta adresi boş";
                _smtpSuccess = false;
                // The flag is cleared by hand here because this early return skips the line at the
                // end of the method.
                _testingSmtp = false;
                return;
            }
            
            var client = ApiClient.Create();
            var response = await client.PostAsJsonAsync("api/Settings/test-email", new { to = senderEmail });
            
            if (response.IsSuccessStatusCode)
            {
                _smtpMessage = $"Test maili {senderEmail} adresine gönderildi!";
                _smtpSuccess = true;
            }
            else
            {
                var error = await response.Content.ReadFromJsonAsync<ErrorDto>();
                _smtpMessage = error?.ErrorMessage ?? "Mail gönderilemedi";
                _smtpSuccess = false;
            }
        }
        catch (Exception ex)
        {
            _smtpMessage = "Hata: " + HataCevirici.Turkce(ex);
            _smtpSuccess = false;
        }
        
        _testingSmtp = false;
    }

    private List<ItUserDto> _itUsers = new();
    private string _itSearchTerm = "";
    private bool _dhcpNpcapInstalled = true;

    private async Task LoadItUsers()
    {
        try
        {
            var client = ApiClient.Create();
            var recipients = await client.GetFromJsonAsync<List<ItRecipientDto>>("api/Settings/notification-recipients");
            if (recipients != null)
            {
                // Null fields become empty strings, and DisplayName falls back to Username and
                // then to "".
                _itUsers = recipients.Select(u => new ItUserDto
                {
                    Id = u.Id,
                    Username = u.Username ?? "",
                    DisplayName = u.DisplayName ?? u.Username ?? "",
                    Email = u.Email ?? "",
                    Phone = u.Phone ?? ""
                }).ToList();
                // The re-render is requested only when a list arrived; failures are ignored and
                // the old list stays.
                StateHasChanged();
            }
        }
        catch { }
    }

    private string _dhcpUserSearch = "";

    private List<string> _allAdOUs = new();
    private HashSet<string> _selectedAdOUs = new(StringComparer.OrdinalIgnoreCase);
    private string _adOUSearch = "";
    private string _ouSaveMessage = "";

    /// <summary>
    /// A blank search returns the full list object itself, not a copy.
    /// </summary>
    private List<string> FilteredAdOUs => !string.IsNullOrWhiteSpace(_adOUSearch)
        ? _allAdOUs.Where(o => MerkezKontrol.Shared.AramaMetni.Icerir(o, _adOUSearch)).ToList()
        : _allAdOUs;

    private void ToggleAdOU(string ou, bool selected)
    {
        // The set ignores case, so OU names differing only in case count as one selection.
        if (selected) _selectedAdOUs.Add(ou); else _selectedAdOUs.Remove(ou);
    }

    private async Task LoadAdOUs()
    {
        _adOUsLoading = true;
        try
        {
            var http = ApiClient.Create();
            // The two requests run one after the other on the same client. If the second fails,
            // the OU list is already replaced while the previous selection is kept.
            var all = await http.GetFromJsonAsync<List<string>>("api/AdUser/ad-ous");
            _allAdOUs = all ?? new List<string>();
            var selected = await http.GetFromJsonAsync<List<string>>("api/AdUser/visible-ous");
            _selectedAdOUs = new HashSet<string>(selected ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        _adOUsLoading = false;
        // Requested after both success and failure so the loading state clears on screen.
        StateHasChanged();
    }

    private async Task SaveVisibleOUs()
    {
        _savingOUs = true;
        _ouSaveMessage = "";
        try
        {
            var http = ApiClient.Create();
            // Sends the whole selected set, not just the changes.
            await ApiYanit.Dogrula(http.PostAsJsonAsync("api/AdUser/visible-ous", _selectedAdOUs.ToList()));
            _ouSaveMessage = "Görünür OU'lar kaydedildi. Bir sonraki senkronizasyonda uygulanacak.";
            _ouSaveSuccess = true;
        }
        catch { _ouSaveMessage = "OU'lar kaydedilemedi."; _ouSaveSuccess = false; }
        _savingOUs = false;
    }

    /// <summary>
    /// Setting name to string value. Toggles hold "true" or "false", and blank means the server
    /// default.
    /// </summary>
    private Dictionary<string, string> _settings = new();
    private bool _loading = true;
    private string _saveError = "";
    private string _smtpMessage = "";
    private string _iconPreviewUrl = "";
    private string _iconMessage = "";
    /// <summary>
    /// The section shown first.
    /// </summary>
    private string _bolum = "durum";
    private string _ayarAra = "";
    /// <summary>
    /// The snapshot of values as last loaded or saved, which SaveSettings updates key by key.
    /// </summary>
    private Dictionary<string, string> _orijinal = new();
    private string _logTemizlikMesaji = "";
    private List<LogTabloBoyutu> _logBoyutlari = new();
    private string _yedekMesaji = "";
    private string _webdavMesaj = "";
    private string _dbYedekMesaji = "";
    private string _smsTestNumara = "";
    private string _smsTestMesaji = "";
    private string _talepPostaMesaji = "";
    private string _kuyrukMesaji = "";
    private string _cevrimdisiMesaji = "";
    private string _slaMesaji = "";
    private string _tatbikatMesaji = "";
    private string _raporMesaji = "";
}
