/*
 * Manages guest links that let someone outside the organisation reach one agent machine for a
 * limited time. OlusturAsync stores a record with a random token, a clamped end time and a
 * normalised, comma-joined permission list. DogrulaAsync checks that token when the guest arrives,
 * GecerliKayitAsync rechecks the same conditions later by record Id, and KullanimiYazAsync,
 * KapatAsync and IptalAsync update usage, closing and cancellation on that record. A guest's user
 * name is the prefix plus the record Id, so KayitNo recovers the Id from an identity produced by
 * KullaniciAdi.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Server.Services;

public sealed partial class MisafirServisi
{
    public const string KullaniciOneki = "misafir:";

    public const int EnFazlaSaat = 24;

    private static readonly string[] GecerliIzinler = new[] { "ekran", "kontrol", "dosya", "pano" };
    public const string IzinEkran = "ekran";
    public const string IzinKontrol = "kontrol";
    public const string IzinDosya = "dosya";
    public const string IzinPano = "pano";

    /// <summary>
    /// Each method opens and disposes its own context from this factory, so calls share no tracked
    /// state and may run concurrently.
    /// </summary>
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ILogger<MisafirServisi> _logger;

    public MisafirServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory, ILogger<MisafirServisi> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    public static bool MisafirMi(string? kullanici)
        => kullanici != null && kullanici.StartsWith(KullaniciOneki, StringComparison.Ordinal);

    /// <summary>
    /// For example, "misafir:42" gives 42, while "misafir:abc" or a name without the prefix gives
    /// null.
    /// </summary>
    public static int? KayitNo(string? kullanici)
    {
        if (!MisafirMi(kullanici)) return null;
        return int.TryParse(kullanici!.Substring(KullaniciOneki.Length), out var id) ? id : null;
    }

    public static string KullaniciAdi(int id) => KullaniciOneki + id;

    /// <summary>
    /// The result always contains "ekran" and keeps the order of GecerliIzinler, whatever the input
    /// order. For example, [" Pano", "x", "dosya", "DOSYA"] becomes ["ekran", "dosya", "pano"]:
    /// unknown entries are dropped and duplicates collapse in the case-insensitive set.
    /// </summary>
    public static List<string> IzinleriDuzelt(IEnumerable<string> gelen)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ekran" };
        foreach (var i in gelen ?? Array.Empty<string>())
        {
            var c = (i ?? "").Trim().ToLowerInvariant();
            if (GecerliIzinler.Contains(c)) set.Add(c);
        }

        return GecerliIzinler.Where(set.Contains).ToList();
    }

    /// <summary>
    /// Every guest gets view and remote rights; only the "dosya" permission adds file rights, and
    /// "kontrol" or "pano" add nothing here.
    /// </summary>
    public static HashSet<string> Yetkiler(string? izinler)
    {
        var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "agents.view", "agents.remote" };
        if (IzniVar(izinler, IzinDosya)) s.Add("agents.files");
        return s;
    }

    /// <summary>
    /// Matches whole comma-separated entries after trimming and ignoring case, so "ekran, Dosya"
    /// with "dosya" is true, while null or empty input is always false.
    /// </summary>
    public static bool IzniVar(string? izinler, string izin)
        => (izinler ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Any(x => x.Trim().Equals(izin, StringComparison.OrdinalIgnoreCase));

    private static string BelirtecUret()
    {
        const string karakterler = "abcdefghijkmnpqrstuvwxyz23456789";
        var baytlar = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // There are 32 characters and a byte has 256 values, so b % 32 maps exactly 8 byte values
        // to each character and no character is favoured; the result is 32 characters long.
        return new string(baytlar.Select(b => karakterler[b % karakterler.Length]).ToArray());
    }

    public async Task<OlusturSonuc> OlusturAsync(string agentId, string makineAdi, string misafirAdi,
        IEnumerable<string> izinler, int sureDakika, bool tekKullanim,
        string olusturan, string? ip, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(agentId))
            return new OlusturSonuc(false, "Bilgisayar seçilmedi.", null);

        // The requested duration is clamped rather than rejected: 0 becomes 5 minutes and 2000
        // becomes 1440.
        if (sureDakika < 5) sureDakika = 5;
        if (sureDakika > 1440) sureDakika = 1440; // üst sınır 24 saat — unutulup açık kalanları azaltır

        var kayit = new MisafirBaglantiEntity
        {
            Token = BelirtecUret(),
            AgentId = agentId,
            MakineAdi = (makineAdi ?? "").Trim(),
            MisafirAdi = (misafirAdi ?? "").Trim(),
            Izinler = string.Join(',', IzinleriDuzelt(izinler)),
            Olusturan = olusturan,
            OlusturanIp = ip,
            Olusturma = Saat.Simdi,
            Bitis = Saat.Simdi.AddMinutes(sureDakika),
            TekKullanim = tekKullanim,
        };

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        db.MisafirBaglantilari.Add(kayit);
        await db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "[MISAFIR] Baglanti olusturuldu: Ajan={Ajan} Olusturan={Kim} Bitis={Bitis} Izinler={Izinler} TekKullanim={Tek}",
            agentId, olusturan, kayit.Bitis, kayit.Izinler, kayit.TekKullanim);
        return new OlusturSonuc(true, "", kayit);
    }

    /// <summary>
    /// The check order decides which message the guest sees. Format, existence, cancellation,
    /// expiry and the HarcanmisMi result are tested before the creator lookup, so only a link that
    /// passes all of them costs a second query.
    /// </summary>
    public async Task<(MisafirBaglantiEntity? Kayit, string Hata)> DogrulaAsync(string token, CancellationToken ct)
    {
        var t = (token ?? "").Trim();
        // Tokens made by BelirtecUret are 32 characters long; input outside 10 to 64 characters is
        // refused before any database access.
        if (t.Length < 10 || t.Length > 64)
            return (null, "Bağlantı adresi geçersiz.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var kayit = await db.MisafirBaglantilari.AsNoTracking().FirstOrDefaultAsync(m => m.Token == t, ct);
        if (kayit == null) return (null, "Bağlantı bulunamadı. Adres yanlış olabilir.");
        if (kayit.Iptal) return (null, "Bu bağlantı iptal edilmiş.");
        if (kayit.Bitis <= Saat.Simdi) return (null, "Bu bağlantının süresi dolmuş.");
        if (HarcanmisMi(kayit)) return (null, "Bu bağlantı kullanıldı ve kapatıldı. Tek kullanımlık bağlantılar oturum kapandıktan sonra yeniden açılamaz.");

        // Oluşturan artık geçerli değilse (bulunamadı / devre dışı bırakıldı)
        if (await OlusturanGecersizMiAsync(db, kayit, ct))
            return (null, "Bu bağlantıyı oluşturan kullanıcının hesabı artık geçerli değil. Kurumdaki ilgili kişiden yeni bir bağlantı isteyin.");

        return (kayit, "");
    }

    private static async Task<bool> OlusturanGecersizMiAsync(MerkezKontrolDbContext db,
        MisafirBaglantiEntity kayit, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(kayit.Olusturan)) return false;
        // Casting to bool? lets a missing user (null) be told apart from an inactive one (false);
        // both count as invalid. A record with no creator is never rejected here.
        var aktif = await db.AppUsers.AsNoTracking()
            .Where(u => u.Username == kayit.Olusturan)
            .Select(u => (bool?)u.IsActive)
            .FirstOrDefaultAsync(ct);
        return aktif != true; // bulunamadı veya pasif
    }

    /// <summary>
    /// Repeats the validity checks of DogrulaAsync by Id, but returns only null on failure, without
    /// a reason.
    /// </summary>
    public async Task<MisafirBaglantiEntity?> GecerliKayitAsync(int id, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var kayit = await db.MisafirBaglantilari.AsNoTracking().FirstOrDefaultAsync(m => m.Id == id, ct);
        if (kayit == null || kayit.Iptal || kayit.Bitis <= Saat.Simdi) return null;
        if (HarcanmisMi(kayit)) return null;
        if (await OlusturanGecersizMiAsync(db, kayit, ct)) return null;
        return kayit;
    }

    /// <summary>
    /// Failures are logged and swallowed, so recording usage never breaks the guest session.
    /// </summary>
    public async Task KullanimiYazAsync(int id, string? ip, CancellationToken ct)
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var kayit = await db.MisafirBaglantilari.FirstOrDefaultAsync(m => m.Id == id, ct);
            if (kayit == null) return;
            // IlkKullanim is set only on the first use, and a blank ip leaves the previously
            // stored address in place.
            kayit.IlkKullanim ??= Saat.Simdi;
            kayit.SonKullanim = Saat.Simdi;
            kayit.KullanimSayisi++;
            if (!string.IsNullOrWhiteSpace(ip)) kayit.KullananIp = ip;
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[MISAFIR] Kullanim kaydi yazilamadi: Id={Id}", id);
        }
    }

    public async Task<bool> KapatAsync(int id, string sebep, CancellationToken ct)
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var kayit = await db.MisafirBaglantilari.FirstOrDefaultAsync(m => m.Id == id, ct);
            // Closing only once keeps the first Kapanma time and reason; a second call, or an
            // exception, returns false.
            if (kayit == null || kayit.Kapanma != null) return false; // zaten kapalı
            kayit.Kapanma = Saat.Simdi;
            kayit.KapanmaSebebi = sebep;
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("[MISAFIR] Oturum kapatildi: Id={Id} Sebep={Sebep} TekKullanim={Tek}", id, sebep, kayit.TekKullanim);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[MISAFIR] Oturum kapanisi yazilamadi: Id={Id}", id);
            return false;
        }
    }

    /// <summary>
    /// Unlike KapatAsync, this has no try/catch, so database errors reach the caller; it returns
    /// false for an unknown or already cancelled record.
    /// </summary>
    public async Task<bool> IptalAsync(int id, string kim, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var kayit = await db.MisafirBaglantilari.FirstOrDefaultAsync(m => m.Id == id, ct);
        if (kayit == null || kayit.Iptal) return false;
        kayit.Iptal = true;
        kayit.IptalEden = kim;
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("[MISAFIR] Baglanti iptal edildi: Id={Id} Kim={Kim}", id, kim);
        return true;
    }

    /// <summary>
    /// On failure Ok is false, Hata holds the message and Kayit is null.
    /// </summary>
    public sealed record OlusturSonuc(bool Ok, string Hata, MisafirBaglantiEntity? Kayit);
}
