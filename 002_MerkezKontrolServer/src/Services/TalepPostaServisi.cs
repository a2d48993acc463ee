using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;

namespace MerkezKontrol.Server.Services;

public sealed class TalepPostaServisi : BackgroundService
{
    public const string AnahtarAcik = "TalepMailEnabled";
    public const string AnahtarSunucu = "TalepMailHost";
    public const string AnahtarPort = "TalepMailPort";
    public const string AnahtarSsl = "TalepMailSsl";
    public const string AnahtarKullanici = "TalepMailUser";
    public const string AnahtarParola = "TalepMailPassword";
    public const string AnahtarKlasor = "TalepMailFolder";
    public const string AnahtarAralik = "TalepMailIntervalMinutes";
    public const string AnahtarEtkiAlanlari = "TalepMailAllowedDomains";
    public const string AnahtarYanitla = "TalepMailReply";
    public const string AnahtarSonCalisma = "TalepMailLastRun";
    public const string AnahtarSonSonuc = "TalepMailLastResult";
    private const int VarsayilanAralik = 5;

    private const int SaatlikSinir = 5;

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly EmailService _mail;
    private readonly ILogger<TalepPostaServisi> _logger;
    private readonly Dictionary<string, List<DateTimeOffset>> _sonTalepler = new(StringComparer.OrdinalIgnoreCase);

    public sealed record Sonuc(bool Basarili, string Mesaj, int Acilan, int Atlanan, int Aralik);

    public TalepPostaServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory, EmailService mail, ILogger<TalepPostaServisi> logger)
    {
        _dbFactory = dbFactory;
        _mail      = mail;
        _logger    = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The first check waits two minutes after startup. Cancellation during this wait ends
            // the service without running a check.
            await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            int aralik = VarsayilanAralik;

            try
            {
                Sonuc sonuc = await KontrolEtAsync(stoppingToken);
                aralik = sonuc.Aralik;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[TALEPPOSTA] Kontrol başarısız");
            }

            try
            {
                // The interval is clamped to between 1 and 120 minutes regardless of the stored
                // value. Zero, negative or very large settings therefore cannot stall or spin the
                // loop.
                await Task.Delay(TimeSpan.FromMinutes(Math.Clamp(aralik, 1, 120)), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public async Task<Sonuc> KontrolEtAsync(CancellationToken ct = default)
    {
        await using MerkezKontrolDbContext db = await _dbFactory.CreateDbContextAsync(ct);

        Dictionary<string, string> ayarlar = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith("TalepMail") || s.Key == "SmtpUsername" || s.Key == "SmtpPassword" || s.Key == "SmtpHost")
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // The interval is read before the enabled check, so a disabled service still reports the
        // configured polling interval to the loop.
        int aralik = ayarlar.TryGetValue(AnahtarAralik, out var ararText) && int.TryParse(ararText, out var aralikDegeri)
            ? aralikDegeri : VarsayilanAralik;

        if (!ayarlar.TryGetValue(AnahtarAcik, out var acik) || !acik.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            return new Sonuc(true, "E-posta ile talep kapalı.", 0, 0, aralik);
        }

        string sunucu = ayarlar.GetValueOrDefault(AnahtarSunucu, "").Trim();
        string kullanici = ayarlar.GetValueOrDefault(AnahtarKullanici, "").Trim();
        // The SMTP username is used only when no IMAP username is set. The SMTP password is
        // borrowed only in that same case, so an IMAP user never gets the SMTP password.
        bool sunucudanKullanici = kullanici.Length == 0;

        if (sunucudanKullanici) kullanici = ayarlar.GetValueOrDefault("SmtpUsername", "").Trim();

        string parola = Coz(ayarlar.GetValueOrDefault(AnahtarParola, ""));

        if (parola.Length == 0 && sunucudanKullanici) parola = Coz(ayarlar.GetValueOrDefault("SmtpPassword", ""));

        if (sunucu.Length == 0 || kullanici.Length == 0)
        {
            return new Sonuc(false, "IMAP sunucusu tanımlı değil ya da posta kutusu belirlenemedi " +
                "(kullanıcı boş ve SMTP kullanıcısı da yok).", 0, 0, aralik);
        }

        int port = ayarlar.TryGetValue(AnahtarPort, out var portText) && int.TryParse(portText, out var portDegeri)
            ? portDegeri : 993;

        // SSL stays on unless the setting is exactly "false" (case-insensitive). A missing value
        // means SSL on connect on port 993.
        bool ssl = !ayarlar.TryGetValue(AnahtarSsl, out var sslText) || !sslText.Equals("false", StringComparison.OrdinalIgnoreCase);

        string klasorAdi = ayarlar.GetValueOrDefault(AnahtarKlasor, "INBOX").Trim();

        if (klasorAdi.Length == 0) klasorAdi = "INBOX";

        // The allowed domains list accepts comma- or semicolon-separated entries, with or without
        // a leading "@". An empty list allows every domain.
        var izinliAlanlar = (ayarlar.GetValueOrDefault(AnahtarEtkiAlanlari, "") ?? "")
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(d => d.TrimStart('@').ToLowerInvariant()).ToList();

        // Acknowledgement replies are sent unless the setting is explicitly "false".
        bool yanitla = !ayarlar.TryGetValue(AnahtarYanitla, out var yanitText) || !yanitText.Equals("false", StringComparison.OrdinalIgnoreCase);

        string mesaj;
        int acilan = 0, atlanan = 0;

        try
        {
            using var istemci = new ImapClient();
            await istemci.ConnectAsync(sunucu, port, ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable, ct);
            await istemci.AuthenticateAsync(kullanici, parola, ct);

            var klasor = klasorAdi.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                ? istemci.Inbox : await istemci.GetFolderAsync(klasorAdi, ct);

            await klasor.OpenAsync(FolderAccess.ReadWrite, ct);
            var okunmayan = await klasor.SearchAsync(SearchQuery.NotSeen, ct);

            // At most 25 unread messages are handled per run; the rest wait for later runs.
            foreach (UniqueId uid in okunmayan.Take(25))
            {
                ct.ThrowIfCancellationRequested();

                try
                {
                    MimeMessage ileti = await klasor.GetMessageAsync(uid, ct);
                    (bool basarili, string sebep) = await IletiyiIsleAsync(db, ileti, izinliAlanlar, yanitla, ct);

                    if (basarili) acilan++;
                    else { atlanan++; _logger.LogInformation("[TALEPPOSTA] Atlandı: {Konu} — {Sebep}", ileti.Subject, sebep); }

                    // The Seen flag is set only after processing returns, including for skipped
                    // messages. If processing throws, the message stays unread and is retried on
                    // the next run.
                    await klasor.AddFlagsAsync(uid, MessageFlags.Seen, true, ct);
                }
                catch (Exception ex)
                {
                    atlanan++;
                    _logger.LogWarning(ex, "[TALEPPOSTA] İleti işlenemedi");
                }
            }

            await istemci.DisconnectAsync(true, ct);
            mesaj = $"{acilan} talep açıldı, {atlanan} ileti atlandı.";

            if (acilan > 0) _logger.LogInformation("[TALEPPOSTA] {Mesaj}", mesaj);
        }
        catch (Exception ex)
        {
            mesaj = "Posta kutusuna bağlanılamadı: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex);
            _logger.LogWarning(ex, "[TALEPPOSTA] Bağlantı hatası");
            // The run result is recorded on connection failure too, so the last-run fields always
            // reflect the latest attempt.
            await SonucuYazAsync(db, mesaj, ct);
            return new Sonuc(false, mesaj, acilan, atlanan, aralik);
        }

        await SonucuYazAsync(db, mesaj, ct);
        return new Sonuc(true, mesaj, acilan, atlanan, aralik);
    }

    private async Task<(bool basarili, string sebep)> IletiyiIsleAsync(
        MerkezKontrolDbContext db, MimeMessage ileti, List<string> izinliAlanlar, bool yanitla, CancellationToken ct)
    {
        if (ileti.From.Mailboxes.FirstOrDefault() is not MimeKit.MailboxAddress gonderen)
            return (false, "gönderen adresi yok");

        string adres = gonderen.Address.Trim();
        // An address without "@" gets an empty domain. With a non-empty allow-list, such an
        // address is therefore rejected.
        string etkiAlani = adres.Contains('@') ? adres[(adres.IndexOf('@') + 1)..].ToLowerInvariant() : "";

        if (izinliAlanlar.Count > 0 && !izinliAlanlar.Contains(etkiAlani))
            return (false, "izin verilmeyen etki alanı: " + etkiAlani);

        if (!SinirUygunMu(adres))
            return (false, adres + " için saatlik talep sınırı doldu");

        string iletiKimligi = (ileti.MessageId ?? "").Trim();

        // The Message-Id is appended to the ticket description when a ticket is opened, so a
        // substring search on Description finds messages already converted. A message without a
        // Message-Id is never treated as a duplicate.
        if (iletiKimligi.Length > 0 && await db.Talepler.AnyAsync(t => t.Description.Contains(iletiKimligi), ct))
            return (false, "bu ileti zaten talebe çevrilmiş");

        string konu = (ileti.Subject ?? "").Trim();

        if (konu.Length == 0) konu = "(konusuz e-posta)";
        // The subject is cut to 190 characters. The body below is cut to 4000 characters plus a
        // marker.
        if (konu.Length > 190) konu = konu[..190];

        string govde = (ileti.TextBody ?? ileti.HtmlBody ?? "").Trim();

        if (govde.Length > 4000) govde = govde[..4000] + "\n[...kısaltıldı]";

        AppUserEntity? kullanici = await db.AppUsers.AsNoTracking().FirstOrDefaultAsync(u => u.Email == adres, ct);
        int? tesis = null;

        if (kullanici is not null)
        {
            // The facility comes from the sender's first linked user facility. The facilities'
            // email lists are tried only when the sender has no user or no link.
            tesis = await db.UserFacilities.AsNoTracking().Where(f => f.UserId == kullanici.Id).Select(f => (int?)f.FacilityId).FirstOrDefaultAsync(ct);
        }
        if (tesis is null)
        {
            var mailListeleri = await db.Facilities.AsNoTracking().Where(f => f.Email != "")
                .Select(f => new { f.Id, f.Email }).ToListAsync(ct);

            tesis = mailListeleri.FirstOrDefault(t => TesisBildirimServisi.Ayikla(t.Email).Any(
                e => e.Equals(adres, StringComparison.OrdinalIgnoreCase)))?.Id;
        }

        string ajanKimlik = "", ajanMakine = "";

        var ajanlar = await db.Agents.AsNoTracking().Select(a => new { a.AgentId, a.MachineName, a.FacilityId }).ToListAsync(ct);
        // Machine names of three characters or fewer are ignored, to avoid matching short names
        // inside ordinary text. The first agent whose name appears in the subject or body wins.
        var ajan = ajanlar.FirstOrDefault(a => a.MachineName.Length > 3 && (konu.Contains(a.MachineName, StringComparison.OrdinalIgnoreCase) || govde.Contains(a.MachineName, StringComparison.OrdinalIgnoreCase)));

        if (ajan is not null)
        {
            ajanKimlik = ajan.AgentId; ajanMakine = ajan.MachineName;
            // The agent's facility is used only when no facility was found from the sender.
            tesis ??= ajan.FacilityId;
        }
        
        if (tesis is int kapaliMiTesis)
        {
            var tesisabc = await db.Facilities.AsNoTracking().Where(f => f.Id == kapaliMiTesis)
                .Select(f => (bool?)f.TalepAcik).FirstOrDefaultAsync(ct);

            // A facility row whose TalepAcik is false blocks the ticket. A missing facility row
            // yields null and does not block it.
            if (tesisabc == false) return (false, "bu tesiste destek talebi kapalı");
        }

        var AjanSistemiabc = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "TalepSistemiAcik", ct);

        // The global ticket system is closed only when the setting exists and equals "false". A
        // missing setting means open.
        if (AjanSistemiabc != null && AjanSistemiabc.Value.Equals("false", StringComparison.OrdinalIgnoreCase))
        {
            return (false, "destek talebi sistemi kapalı");
        }

        string no = await TalepNumarasiAsync(db, ct);

        var talep = new TalepEntity
        {
            No = no, FacilityId = tesis, AgentId = ajanKimlik, MachineName = ajanMakine, Title = konu,
            Description = govde + "\n\n--- e-posta ile açıldı ---\n" +
                $"Gönderen: {gonderen.Name} <{adres}>" +
                $"\nTarih: {ileti.Date.LocalDateTime:dd.MM.yyyy HH:mm}" +
                (iletiKimligi.Length > 0 ? "\nMessage-Id: " + iletiKimligi : ""),
            Category = "Diğer", Priority = OncelikTahmini(konu), Status = "Yeni",
            Requester = string.IsNullOrWhiteSpace(gonderen.Name) ? adres : gonderen.Name,
            RequesterPhone = "", RequesterEmail = adres.Length > 200 ? adres[..200] : adres,
            CreatedAt = DateTimeOffset.UtcNow, CreatedBy = "(e-posta)"
        };

        db.Talepler.Add(talep);
        // The ticket is saved first so that talep.Id is assigned before the note that references
        // it is added.
        await db.SaveChangesAsync(ct);

        db.TalepNotlari.Add(new TalepNotEntity
        {
            TalepId = talep.Id, CreatedAt = DateTimeOffset.UtcNow, CreatedBy = "(sistem)", IsSystem = true,
            Note = $"Talep, {adres} adresinden gelen e-postadan açıldı."
        });

        await db.SaveChangesAsync(ct);

        if (yanitla)
        {
            // A failed reply is only logged, because the ticket and note are already saved.
            try
            {
                await _mail.SendAsync(new List<string> { adres }, "Talebiniz alındı: " + no,
                    $"<p>Merhaba,</p><p>Bildiriminiz <b>{no}</b> numarasıyla kaydedildi.</p>" +
                    $"<p><b>Konu:</b> {System.Net.WebUtility.HtmlEncode(konu)}</p>" +
                    "<p>Bilgi İşlem ekibi en kısa sürede ilgilenecek. Bu iletiyi yanıtlamanıza gerek yok; " +
                    "ek bilgi için talep numarasını belirtin.</p>", "Talep", true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[TALEPPOSTA] Yanıt gönderilemedi");
            }
        }

        _logger.LogInformation("[TALEPPOSTA] Talep açıldı: {No} ← {Adres}", no, adres);
        return (true, "");
    }

    private static string OncelikTahmini(string konu)
    {
        string k = konu.ToLowerInvariant();

        // The priority is "Yüksek" if the lowercased subject contains any listed keyword,
        // otherwise "Normal".
        return k.Contains("acil") || k.Contains("çalışmıyor") || k.Contains("calismiyor") ||
               k.Contains("ameliyat") || k.Contains("acil servis") ? "Yüksek" : "Normal";
    }

    private bool SinirUygunMu(string adres)
    {
        DateTimeOffset simdi = DateTimeOffset.UtcNow;

        // The first request from an address creates its window already holding this call, so it
        // counts toward the limit of SaatlikSinir. The window lives only in memory: it is per
        // service instance and resets when the process restarts.
        if (!_sonTalepler.TryGetValue(adres, out var liste)) { _sonTalepler[adres] = new() { simdi }; return true; }

        // Timestamps older than one hour are dropped first, so the limit is a sliding hour, not a
        // clock hour. With five requests at 10:00 a sixth is refused until just after 11:00.
        liste.RemoveAll(z => simdi - z > TimeSpan.FromHours(1));

        if (liste.Count >= SaatlikSinir) return false;

        liste.Add(simdi);
        return true;
    }

    private static async Task<string> TalepNumarasiAsync(MerkezKontrolDbContext db, CancellationToken ct)
    {
        string onek = $"{DateTime.UtcNow.Year}-";

        string? son = await db.Talepler.AsNoTracking().Where(t => t.No.StartsWith(onek))
            .OrderByDescending(t => t.No).Select(t => t.No).FirstOrDefaultAsync(ct);

        int sira = 1;
        // The number after the year prefix is parsed and incremented. For example, "2024-00042"
        // yields "2024-00043". Ordering by the string only matches numeric order while the suffix
        // stays five digits wide.
        if (son != null && int.TryParse(son[onek.Length..], out int n)) sira = n + 1;

        // D5 pads to five digits, so 7 becomes "00007".
        return $"{onek}{sira:D5}";
    }

    private static string Coz(string deger)
    {
        if (string.IsNullOrEmpty(deger)) return "";
        // If no protector is configured or unprotecting throws, the stored value is used as is.
        // This lets unprotected values still work.
        try { return SecretProtector.Current?.Unprotect(deger) ?? deger; }
        catch { return deger; }
    }

    private static async Task SonucuYazAsync(MerkezKontrolDbContext db, string mesaj, CancellationToken ct)
    {
        try
        {
            foreach (var (anahtar, deger) in new[] { (AnahtarSonCalisma, DateTimeOffset.UtcNow.ToString("O")), (AnahtarSonSonuc, mesaj) })
            {
                var kayit = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == anahtar, ct);

                if (kayit != null) { kayit.Value = deger; kayit.UpdatedAt = DateTimeOffset.UtcNow; }
                else db.AppSettings.Add(new AppSettingEntity { Key = anahtar, Value = deger, UpdatedAt = DateTimeOffset.UtcNow });
            }

            await db.SaveChangesAsync(ct);
        }
        catch { }
    }
}
