/*
 * Holds the Settings page logic for editing an in-memory settings dictionary, picking which
 * section is shown, and calling the settings API for side tasks. Several settings are
 * comma-separated lists: notification types, IT recipients, and DHCP recipients stored as
 * username:type pairs. These are split on read and rejoined into _settings on every edit, so the
 * edits only change _settings. Unsaved edits are found by comparing _settings with _orijinal, and
 * each changed key is mapped to a section for per-section counts. On initialization the settings
 * are loaded first and the other loaders are then started; the API helpers mostly turn exceptions
 * into messages or default values.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using MerkezKontrol.Web.Services;
using Microsoft.JSInterop;
using System.Net.Http.Json;

namespace MerkezKontrol.Web.Components.Pages;

public partial class Settings
{
    /// <summary>
    /// Anahtar adında Password, Secret veya Token geçen ayarlar gizli alan sayılır.
    /// </summary>
    private static bool GizliAlanMi(string key) =>
        key.Contains("Password", StringComparison.OrdinalIgnoreCase) ||
        key.Contains("Secret", StringComparison.OrdinalIgnoreCase) ||
        key.Contains("Token", StringComparison.OrdinalIgnoreCase);

    /// <summary>Placeholder true/false olan ayarlar aç/kapat anahtarı olarak çizilir.</summary>
    private static bool AnahtarAyarMi(SettingItem item) =>
        item.Placeholder is "true" or "false";

    /// <summary>Placeholder sayı olan ayarlar sayı kutusu olarak çizilir.</summary>
    private static bool SayiAyariMi(SettingItem item) =>
        int.TryParse(item.Placeholder, out _);

    // ── Bildirim Tipi Checkbox'ları ──────────────────────────
    private bool IsNotificationTypeEnabled(string key)
    {
        // An empty or missing list means no notification type is enabled. The match ignores case
        // and the spaces around entries.
        var types = GetValue("EventNotificationTypes");
        if (string.IsNullOrEmpty(types)) return false;
        return types.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(key, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rebuilds the list from the current value and writes it back joined with commas, which also
    /// normalizes spacing. For example, " a , b " toggled with ("B", false) becomes "a".
    /// </summary>
    private void ToggleNotificationType(string key, bool enabled)
    {
        var current = GetValue("EventNotificationTypes");
        var list = string.IsNullOrEmpty(current)
            ? new List<string>()
            : current.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        // Adding skips a key that is already present in any casing, so there are no duplicates.
        // Disabling removes every casing of the key.
        if (enabled && !list.Contains(key, StringComparer.OrdinalIgnoreCase))
            list.Add(key);
        else if (!enabled)
            list.RemoveAll(t => t.Equals(key, StringComparison.OrdinalIgnoreCase));

        _settings["EventNotificationTypes"] = string.Join(",", list);
    }

    // ── IT Listesi (kişi arama) ───────────────────────────────

    private List<string> GetItEmailList()
    {
        // Each entry may be an email or a username, because AddItUser stores whichever one the
        // user has.
        var v = GetValue("ItNotificationEmails");
        if (string.IsNullOrEmpty(v)) return new();
        return v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>
    /// A user counts as selected when either their email or their username appears in the stored
    /// list, compared without regard to case.
    /// </summary>
    private bool IsUserInList(ItUserDto user)
    {
        var emails = GetItEmailList();
        return emails.Contains(user.Email, StringComparer.OrdinalIgnoreCase)
            || emails.Contains(user.Username, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These two helpers split _itUsers into the selected and unselected halves, so every user
    /// appears in exactly one of them.
    /// </summary>
    private List<ItUserDto> GetSelectedItUsers()
        => _itUsers.Where(IsUserInList).ToList();

    private List<ItUserDto> GetAvailableItUsers()
        => _itUsers.Where(u => !IsUserInList(u)).ToList();

    /// <summary>
    /// Stores the email when it is non-empty and otherwise the username. The search box is then
    /// cleared and the dropdown closed so the picker resets after each addition.
    /// </summary>
    private void AddItUser(ItUserDto user)
    {
        var emails = GetItEmailList();
        var val = !string.IsNullOrEmpty(user.Email) ? user.Email : user.Username;
        if (!emails.Contains(val, StringComparer.OrdinalIgnoreCase))
            emails.Add(val);
        _settings["ItNotificationEmails"] = string.Join(",", emails);
        _itSearchTerm = "";
        _itDropdownOpen = false;
    }

    /// <summary>Kullanıcı listeden çıkarılır — username, email veya legacy display name olarak kayıtlı olabilir.</summary>
    private void RemoveItUser(string username)
    {
        // Entries are removed by value rather than by position, because one user may be stored
        // under their email or their username.
        var emails = GetItEmailList();
        var user = _itUsers.FirstOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        if (user != null)
        {
            // When the username belongs to a known user, both their email and their username are
            // removed. This covers either stored form.
            emails.RemoveAll(t => t.Equals(user.Email, StringComparison.OrdinalIgnoreCase));
            emails.RemoveAll(t => t.Equals(user.Username, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            // When no loaded user has this username, the raw string itself is removed. This is the
            // only way to clear an entry that matches no current user.
            emails.RemoveAll(t => t.Equals(username, StringComparison.OrdinalIgnoreCase));
        }
        // Rejoining after removal drops the removed entries, and any spacing around the others is
        // gone.
        _settings["ItNotificationEmails"] = string.Join(",", emails);
    }

    // ── DHCP ─────────────────────────────────────────────────
    private void DhcpSetActive() => _settings["DhcpMonitorEnabled"] = "true";
    /// <summary>
    /// The setting is kept as the text "true" or "false". IsDhcpEnabled treats any value other than
    /// exactly "true" as off, including a missing key.
    /// </summary>
    private void DhcpSetPassive() => _settings["DhcpMonitorEnabled"] = "false";
    private bool IsDhcpEnabled() => _settings.GetValueOrDefault("DhcpMonitorEnabled") == "true";
    /// <summary>
    /// Highlights the button whose state matches the current setting. For example, with monitoring
    /// enabled, DhcpBtnStyle(true) gets the accent style and DhcpBtnStyle(false) gets the muted
    /// one.
    /// </summary>
    private string DhcpBtnStyle(bool active) => IsDhcpEnabled() != active 
        ? "background:var(--bg-secondary);color:var(--text-muted);" 
        : "background:var(--accent-fill);color:white;";

    /// <summary>Kullanıcı bildirim girişi: username:type biçiminde saklanır.</summary>
    private record DhcpNotifyEntry(string Username, string Type);

    /// <summary>
    /// Parses the stored value into entries. "ali:mail,veli" becomes ("ali","mail") and
    /// ("veli","sms").
    /// </summary>
    private List<DhcpNotifyEntry> GetDhcpNotifyEntries()
    {
        var v = GetValue("DhcpMonitorNotifyUsers");
        if (string.IsNullOrEmpty(v)) return new();
        return v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(e =>
            {
                // Only the first two colon-separated parts are used. An entry without a colon
                // defaults to type "sms".
                var parts = e.Split(':');
                return new DhcpNotifyEntry(parts[0], parts.Length > 1 ? parts[1] : "sms");
            })
            .ToList();
    }

    /// <summary>
    /// Always writes the username:type form, so saving after any edit rewrites legacy entries that
    /// had no type. For example, "veli" becomes "veli:sms".
    /// </summary>
    private void SaveDhcpNotifyEntries(List<DhcpNotifyEntry> entries)
    {
        _settings["DhcpMonitorNotifyUsers"] = string.Join(",", entries.Select(e => $"{e.Username}:{e.Type}"));
    }

    private List<ItUserDto> GetDhcpAvailableUsers()
    {
        // Selected usernames are gathered into a case-insensitive set, so the exclusion below
        // ignores case.
        var selectedUsernames = GetDhcpNotifyEntries().Select(e => e.Username).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Users already chosen are dropped, then the rest are filtered by the search text on
        // display name or username. At most 10 are returned; an empty or whitespace search keeps
        // everyone.
        return _itUsers.Where(u => !selectedUsernames.Contains(u.Username))
            .Where(u => string.IsNullOrWhiteSpace(_dhcpUserSearch)
                || MerkezKontrol.Shared.AramaMetni.Icerir(u.DisplayName, _dhcpUserSearch)
                || MerkezKontrol.Shared.AramaMetni.Icerir(u.Username, _dhcpUserSearch))
            .Take(10).ToList();
    }

    /// <summary>
    /// A new recipient gets the "sms" type. Adding a username that is already present only clears
    /// the search.
    /// </summary>
    private void AddDhcpUser(string username)
    {
        var entries = GetDhcpNotifyEntries();
        if (!entries.Any(e => e.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
            entries.Add(new DhcpNotifyEntry(username, "sms"));
        SaveDhcpNotifyEntries(entries);
        _dhcpUserSearch = "";
    }

    /// <summary>
    /// Removes every entry with this username in any casing before saving.
    /// </summary>
    private void RemoveDhcpUser(string username)
    {
        var entries = GetDhcpNotifyEntries();
        entries.RemoveAll(e => e.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        SaveDhcpNotifyEntries(entries);
    }

    /// <summary>
    /// Replaces the matching entry with a copy carrying the new type, because the record is
    /// immutable. If no entry matches, the list is saved unchanged.
    /// </summary>
    private void SetDhcpUserType(string username, string type)
    {
        var entries = GetDhcpNotifyEntries();
        var idx = entries.FindIndex(e => e.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        if (idx >= 0) entries[idx] = new DhcpNotifyEntry(entries[idx].Username, type);
        SaveDhcpNotifyEntries(entries);
    }

    /// <summary>
    /// Compares the types exactly and case-sensitively against the button's type.
    /// </summary>
    private string DhcpUserTypeBtnStyle(string currentType, string btnType) =>
        currentType == btnType
            ? "background:var(--accent-fill);color:white;"
            : "background:var(--bg-tertiary, var(--bg-primary));color:var(--text-muted);";

    /// <summary>
    /// A null response or any failure leaves the Npcap flag false.
    /// </summary>
    private async Task LoadNpcapStatus()
    {
        try
        {
            var http = ApiClient.Create();
            var result = await http.GetFromJsonAsync<NpcapStatusDto>("api/Settings/dhcp-npcap-status");
            _dhcpNpcapInstalled = result?.Installed ?? false;
        }
        catch
        {
            _dhcpNpcapInstalled = false;
        }
    }

    // ── Gezinti (sol rayla seçim + ayar arama) ────────────────

    /// <summary>Anahtar kendi bölümüne doğrudan bağlı değilse (Group'suz DhcpMonitor*, Smtp*)
    /// ön ekten bulunur; yine bulunamıyorsa grubundan, o da yoksa null.</summary>
    private static string? BolumOf(string anahtar)
    {
        // Lookup order is the explicit key map, then the DhcpMonitor and Smtp prefixes, then the
        // section whose group list contains the item's Group. A key found by none of these returns
        // null.
        if (AnahtarBolumu.TryGetValue(anahtar, out var b)) return b;
        if (anahtar.StartsWith("DhcpMonitor", StringComparison.OrdinalIgnoreCase)) return "dhcp";
        if (anahtar.StartsWith("Smtp", StringComparison.OrdinalIgnoreCase)) return "posta";
        var grup = _settingItems.FirstOrDefault(i => i.Key == anahtar)?.Group;
        return grup == null ? null : Bolumler.FirstOrDefault(x => x.Gruplar.Contains(grup))?.Anahtar;
    }

    /// <summary>Yönetici olmayan, yalnız yöneticiye özel olmayan bölümleri görür; arama metni
    /// bölüm adı, eki ve ayar etiket/açıklamalarında aranır.</summary>
    private IEnumerable<Bolum> GorunenBolumler()
    {
        // Users without settings.manage do not see sections marked YalnizYonetici. Because this is
        // an iterator, the permission and search text are read when enumeration starts, not when
        // the method is called.
        var yonetici = Auth.HasPermission("settings.manage");
        var ara = _ayarAra.Trim();
        foreach (var b in Bolumler)
        {
            if (b.YalnizYonetici && !yonetici) continue;
            // A trimmed search that is empty disables filtering.
            if (ara.Length > 0)
            {
                // The section is matched against its name, its Ek text, and the label and
                // description of every item in its groups.
                var metinler = _settingItems
                    .Where(i => b.Gruplar.Contains(i.Group))
                    .SelectMany(i => new[] { i.Label, i.Description });
                if (!MerkezKontrol.Shared.AramaMetni.Eslesir(ara, new[] { b.Ad, b.Ek }.Concat(metinler).ToArray()))
                    continue;
            }
            yield return b;
        }
    }

    private void BolumSec(string anahtar)
    {
        // Selecting the DHCP section starts the Npcap status check without waiting for it. The
        // section switches at once and the flag fills in when the request finishes.
        _bolum = anahtar;
        if (anahtar == "dhcp")
            _ = LoadNpcapStatus();
    }

    /// <summary>Kaydedilmemiş değişikliklerin anahtarları.</summary>
    private List<string> Degisiklikler =>
        _settings.Where(kv => (_orijinal.TryGetValue(kv.Key, out var eski) ? eski : "") != (kv.Value ?? ""))
            .Select(kv => kv.Key).ToList();

    /// <summary>
    /// Counts unsaved keys whose section resolves to this one. Keys whose section resolves to null
    /// match no named section.
    /// </summary>
    private int BolumDegisikligi(string bolum) => Degisiklikler.Count(k => BolumOf(k) == bolum);

    /// <summary>
    /// Sections are de-duplicated by key and then turned into display names. A key with no section,
    /// or with a key missing from Bolumler, is shown as "Diğer".
    /// </summary>
    private IEnumerable<string> DegisenBolumler() =>
        Degisiklikler.Select(k => BolumOf(k)).Distinct()
            .Select(b => Bolumler.FirstOrDefault(x => x.Anahtar == b)?.Ad ?? "Diğer");

    /// <summary>
    /// Works on a copy of _orijinal, so later edits to _settings do not change the baseline used by
    /// Degisiklikler.
    /// </summary>
    private void Vazgec()
    {
        _settings = new Dictionary<string, string>(_orijinal);
        _saveError = "";
    }

    private async Task AyrilmadanOnce(LocationChangingContext ctx)
    {
        // Navigation goes ahead without asking when nothing differs from the originals.
        // Degisiklikler is recomputed on each access.
        if (Degisiklikler.Count == 0) return;
        bool cevap;
        try
        {
            cevap = await JS.InvokeAsync<bool>("mkMesaj.onay",
                "Kaydedilmemiş değişiklikler var",
                $"{Degisiklikler.Count} ayar kaydedilmedi. Sayfadan çıkarsanız bu değişiklikler kaybolur.",
                "Kaydetmeden çık", true, "Sayfada kal");
        }
        catch { cevap = false; } // yanıt alınamazsa sayfada kalınır
        // Navigation is cancelled when the user does not confirm, including when the prompt
        // throws.
        if (!cevap) ctx.PreventNavigation();
    }

    // ── Lifecycle ─────────────────────────────────────────────

    /// <summary>Dashboard'taki sayfa/sekme-linkleri bu sayfaya ?tab=… ile gider;
    /// o sekmeyi açar (yoksa Durum'da kalırdı).</summary>
    [SupplyParameterFromQuery(Name = "tab")]
    public string? TabQuery { get; set; }

    /// <summary>Aynı sekmeye ikinci kez (F5 gibi) gidince değer değişir ki sekme tekrar
    /// uygulansın.</summary>
    [SupplyParameterFromQuery(Name = "t")]
    public string? TabNonce { get; set; }

    /// <summary>
    /// Runs on every parameter change but applies a tab only once per tab and nonce pair. For
    /// example, ?tab=mail&amp;t=1 gives the key "mail|1", which maps to "posta". The same pair
    /// arriving again is ignored, while a new t value reapplies the tab.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var key = TabQuery + "|" + TabNonce;
        if (string.IsNullOrEmpty(TabQuery) || key == _appliedTabKey)
            return;
        _appliedTabKey = key;
        // Panolardaki eski sekme anahtarları yeni gezinti anahtarlarına çevrilir
        var hedef = TabQuery switch
        {
            "server" => "durum",
            "general" => "genel",
            "features" => "ozellik",
            "mail" => "posta",
            "appearance" => "gorunum",
            _ => TabQuery
        };
        // The target is selected only when it is a section this user can currently see. Otherwise
        // the current section stays.
        if (GorunenBolumler().Any(b => b.Anahtar == hedef))
            BolumSec(hedef);
    }

    protected override async Task OnInitializedAsync()
    {
        // Without settings.view nothing is loaded.
        if (!Auth.HasPermission("settings.view"))
            return;
        // Settings are awaited first. The loaders after it are started without being awaited, so
        // they run concurrently and finish after initialization returns.
        await LoadSettings();
        HazirlikYukle();
        MailKuyrugunuYukle();
        LoadIconPreview();
        LoadServerInfo();
        LoadItUsers();
        LoadAdOUs();
    }

    private async Task LoadServerInfo()
    {
        try
        {
            var http = ApiClient.Create();
            var info = await http.GetFromJsonAsync<ServerInfoDto>("api/Settings/server-info");
            _serverInfo = info;
            // Triggers a re-render itself, because this loader is not awaited during
            // initialization.
            StateHasChanged();
        }
        catch { /* sessiz başarısız */ }
    }

    /// <summary>
    /// Picks the two or three largest units. For example, 90061 seconds gives "1 gün 1 saat 1 dk",
    /// 3700 gives "1 saat 1 dk", and 59 gives "0 dk 59 sn".
    /// </summary>
    private static string FormatUptime(int seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        if (ts.TotalDays >= 1)
            return $"{(int)ts.TotalDays} gün {ts.Hours} saat {ts.Minutes} dk";
        if (ts.TotalHours >= 1)
            return $"{(int)ts.TotalHours} saat {ts.Minutes} dk";
        return $"{ts.Minutes} dk {ts.Seconds} sn";
    }

    private async Task LoadIconPreview()
    {
        try
        {
            var http = ApiClient.Create();
            var resp = await http.GetAsync("api/Settings/agent-icon");
            if (resp.IsSuccessStatusCode)
            {
                var bytes = await resp.Content.ReadAsByteArrayAsync();
                // The icon bytes are embedded as a base64 data URL. When the response has no
                // content type, image/x-icon is used.
                var mediaType = resp.Content.Headers.ContentType?.MediaType ?? "image/x-icon";
                _iconPreviewUrl = $"data:{mediaType};base64,{Convert.ToBase64String(bytes)}";
                _hasCustomIcon = true;
            }
            else
            {
                // A non-success response is treated as having no custom icon.
                _iconPreviewUrl = ""; 
                _hasCustomIcon = false;
            }
        }
        catch
        {

            _hasCustomIcon = false;
            _iconPreviewUrl = "";
        }
    }

    private async Task OnIconSelected(InputFileChangeEventArgs e)
    {
        _iconMessage = "";
        var file = e.File;

        // The extension check ignores case, so ".PNG" is accepted.
        var ext = Path.GetExtension(file.Name).ToLowerInvariant();
        if (ext is not (".ico" or ".png" or ".svg"))
        {
            _iconMessage = "Desteklenen formatlar: .ico, .png, .svg";
            _iconSuccess = false;
            return;
        }

        // Maksimum 500KB
        if (file.Size > 512_000)
        {
            _iconMessage = "Dosya boyutu 500KB'den büyük olamaz.";
            _iconSuccess = false;
            return;
        }

        try
        {
            var http = ApiClient.Create();

            using var content = new MultipartFormDataContent();
            // The same 512,000-byte limit is passed to the read stream, so the stream also refuses
            // to read a larger file.
            using var stream = file.OpenReadStream(512_000);
            content.Add(new StreamContent(stream), "file", file.Name);

            var resp = await http.PostAsync("api/Settings/agent-icon", content);
            if (resp.IsSuccessStatusCode)
            {
                _iconMessage = "İkon başarıyla güncellendi.";
                _iconSuccess = true;
                _hasCustomIcon = true;
                // The preview is reloaded from the server after a successful upload.
                await LoadIconPreview();
            }
            else
            {
                _iconMessage = "İkon yüklenemedi.";
                _iconSuccess = false;
            }
        }
        catch
        {
            _iconMessage = "İkon yüklenirken hata oluştu.";
            _iconSuccess = false;
        }
    }

    private async Task DeleteIcon()
    {
        // Nothing is deleted unless the user confirms.
        var ok = await SilmeOnayi.SorAsync(JS, "Varsayılan ikona dönülsün mü?", "Yüklenen tepsi ikonu silinecek.", "Evet");
        if (!ok) return;

        try
        {
            var http = ApiClient.Create();
            // Any exception from the delete call or from ApiYanit.Dogrula goes to the catch, which
            // leaves the icon fields as they were.
            await ApiYanit.Dogrula(http.DeleteAsync("api/Settings/agent-icon"));
            _hasCustomIcon = false;
            _iconPreviewUrl = "";
            _hasCustomIcon = false;
            _iconMessage = "İkon varsayılana döndürüldü.";
            _iconSuccess = true;
        }
        catch
        {
            _iconMessage = "Silme hatası.";
            _iconSuccess = false;
        }
    }

    /// <summary>ISO zamanı yerel "dd.MM.yyyy HH:mm" biçiminde — 2026-05-25T03:00:00.8312281+03:00
    /// gibi okunmaz biçimi ekranda göstermek yerine.</summary>
    private string SonTemizlikZamani() => ZamanBicimle(GetValue("LogRetentionLastRun"));

    /// <summary>
    /// Text that parses is converted to local time as "dd.MM.yyyy HH:mm". Text that does not parse
    /// is returned unchanged, and null becomes "".
    /// </summary>
    private static string ZamanBicimle(string? ham) =>
        DateTimeOffset.TryParse(ham, out var dt)
            ? dt.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
            : ham ?? "";

    private async Task WebDavTestEt()
    {
        _webdavTest = true;
        _webdavMesaj = "";
        try
        {
            var http = ApiClient.Create();
            var klasor = GetValue("WebDavYedekKlasor");
            // The folder setting is escaped into the query string, and null is sent as an empty
            // value.
            var resp = await http.PostAsync($"api/Settings/webdav/test?klasor={Uri.EscapeDataString(klasor ?? "")}", null);
            // The body is read as WebDavTestDto whatever the status code. A body that is not that
            // JSON ends in the catch.
            var result = await resp.Content.ReadFromJsonAsync<WebDavTestDto>();
            _webdavBasarili = result?.Basarili ?? false;
            _webdavMesaj = result?.Mesaj ?? "Yanıt alınamadı.";
        }
        catch (Exception ex)
        {
            _webdavBasarili = false;
            _webdavMesaj = "Test başarısız: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex);
        }
        finally { _webdavTest = false; }
    }

    private async Task DbYedekDurumunuYukle()
    {
        _dbYedekDurumYukleniyor = true;
        try
        {
            var http = ApiClient.Create();
            var dto = await http.GetFromJsonAsync<DbYedekDurumuDto>("api/Settings/db-backup/status");
            _dbYedekDurumu = dto;
        }
        catch (Exception ex)
        {
            // Status load failures use the same message and success fields as a backup run, so
            // they appear in the same place.
            _dbYedekMesaji = MerkezKontrol.Shared.HataCevirici.Turkce(ex);
            _dbYedekBasarili = false;
        }
        finally { _dbYedekDurumYukleniyor = false; }
    }

    private async Task DbYedegiSimdiAl()
    {
        _dbYedekAliniyor = true;
        _dbYedekMesaji = "";
        try
        {
            var http = ApiClient.Create();
            var resp = await ApiYanit.Dogrula(http.PostAsync("api/Settings/db-backup/run", null));
            var sonuc = await resp.Content.ReadFromJsonAsync<DbYedekSonucDto>();
            _dbYedekBasarili = sonuc?.Basarili ?? false;
            // When the result carries a warning, it is appended to the message after " — DİKKAT:
            // ".
            _dbYedekMesaji = !string.IsNullOrWhiteSpace(sonuc?.Uyari)
                ? sonuc.Mesaj + " — DİKKAT: " + sonuc.Uyari
                : sonuc?.Mesaj ?? "";
            // The backup status is refreshed after a successful run.
            await DbYedekDurumunuYukle();
        }
        catch (Exception ex)
        {
            _dbYedekMesaji = MerkezKontrol.Shared.HataCevirici.Turkce(ex);
            _dbYedekBasarili = false;
        }
        finally { _dbYedekAliniyor = false; }
    }

    private async Task SmsTestGonder()
    {
        _smsTestGonderiliyor = true;
        _smsTestMesaji = "";
        try
        {
            var http = ApiClient.Create();
            // The phone number is sent as a JSON object with a single telefon property.
            var resp = await ApiYanit.Dogrula(http.PostAsJsonAsync("api/Settings/sms/test", new { telefon = _smsTestNumara }));
            var sonuc = await resp.Content.ReadFromJsonAsync<SmsTestSonucDto>();
            _smsTestBasarili = sonuc?.Basarili ?? false;
            _smsTestMesaji = sonuc?.Mesaj ?? "";
        }
        catch (Exception ex)
        {
            _smsTestBasarili = false;
            _smsTestMesaji = MerkezKontrol.Shared.HataCevirici.Turkce(ex);
        }
        finally { _smsTestGonderiliyor = false; }
    }

    private async Task TalepPostaKontrol()
    {
        _talepPostaCalisiyor = true;
        _talepPostaMesaji = "";
        try
        {
            var http = ApiClient.Create();
            var resp = await ApiYanit.Dogrula(http.PostAsync("api/Settings/talep-mail/kontrol", null));
            var sonuc = await resp.Content.ReadFromJsonAsync<TalepPostaSonucDto>();
            _talepPostaBasarili = sonuc?.Basarili ?? false;
            _talepPostaMesaji = sonuc?.Mesaj ?? "";
        }
        catch (Exception ex)
        {
            _talepPostaBasarili = false;
            _talepPostaMesaji = MerkezKontrol.Shared.HataCevirici.Turkce(ex);
        }
        finally { _talepPostaCalisiyor = false; }
    }

    private async Task HazirlikYukle()
    {
        _hazirlikYukleniyor = true;
        try
        {
            var http = ApiClient.Create();
            var dto = await http.GetFromJsonAsync<List<HazirlikDto>>("api/Settings/hazirlik");
            // A null response or a failure leaves an empty list, so the view never holds null
            // here.
            _hazirlik = dto ?? new();
        }
        catch { _hazirlik = new(); }
        finally { _hazirlikYukleniyor = false; }
    }

    private async Task MailKuyrugunuYukle()
    {
        try
        {
            var http = ApiClient.Create();
            var dto = await http.GetFromJsonAsync<KuyrukDurumDto>("api/Settings/mail-kuyrugu");
            // On failure the queue is set to null.
            _kuyruk = dto;
        }
        catch { _kuyruk = null; }
    }
}
