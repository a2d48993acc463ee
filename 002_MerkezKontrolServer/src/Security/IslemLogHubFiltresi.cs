/*
 * Records an audit entry for every state-changing hub call made by a signed-in user, passing all
 * other calls straight through. InvokeMethodAsync looks the method up in the Izlenen table, skips
 * non-first upload chunks, and pulls target agent ids and a readable detail from the arguments
 * through Parametreler before the call runs. It then runs the call, works out an ok or hata
 * status, and hands everything to Yaz, which writes to IslemLogServisi. The same table is exposed
 * through IslemMi, and DemoHubFiltresi uses it to decide which hub calls to block when the demo
 * period has ended.
 */
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR;

namespace MerkezKontrol.Server.Security;

/// <summary>
    /// Hub'da çağrılan DEĞİŞTİREN işlemleri defterler. Tüm Hub metotları
    /// aynı <see cref="IHubFilter"/> kapısından geçtiği için tek yerde, hiçbir
    /// Hub koduna dokunmadan yakalanır.
    /// Yalnız giriş yapmış kullanıcıların, eşleme tablosundaki metotlara
    /// yaptığı çağrılar yazılır; diğerleri dokunulmadan geçer.
    /// </summary>
    public sealed class IslemLogHubFiltresi : IHubFilter
    {
        // (eylem, küme)
        private static readonly Dictionary<string, (string, string)> Izlenen =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["RestartComputer"] = ("bilgisayar.yeniden-baslat", "Bilgisayar"),
                ["ShutdownComputer"] = ("bilgisayar.kapat", "Bilgisayar"),
                ["WakeOnLan"] = ("bilgisayar.uyandir", "Bilgisayar"),
                ["WakeOnLanBulk"] = ("bilgisayar.uyandir-toplu", "Bilgisayar"),
                ["RemoteCommand"] = ("komut.calistir", "Bilgisayar"),
                ["ExecuteCommandOnAgent"] = ("komut.calistir", "Bilgisayar"),
                ["OturumuKonsolaAl"] = ("oturum.konsola-al", "Bilgisayar"),
                ["SanalEkranAyarla"] = ("ekran.sanal-ekran", "Bilgisayar"),
                ["DosyaIslemi"] = ("dosya.islem", "Bilgisayar"),
                ["TarayiciGecmisi"] = ("tarayici.gecmis", "Bilgisayar"),
                ["HizTesti"] = ("ag.hiz-testi", "Bilgisayar"),
                ["ServiceCommand"] = ("servis.komut", "Bilgisayar"),
                ["KillProcess"] = ("surec.sonlandir", "Bilgisayar"),
                ["SetStartupItemEnabled"] = ("baslangic.degistir", "Bilgisayar"),
                ["ScheduledTaskCommand"] = ("zamanlanmis-gorev.komut", "Bilgisayar"),
                ["ClearEventLog"] = ("olay-gunlugu.temizle", "Bilgisayar"),
                ["SetComputerDescription"] = ("bilgisayar.aciklama", "Bilgisayar"),
                ["DeleteUserProfile"] = ("profil.sil", "Bilgisayar"),
                ["CleanChrome"] = ("chrome.temizle", "Bilgisayar"),
                ["RequestFileDownload"] = ("dosya.indir", "Bilgisayar"),
                ["StartRemoteControl"] = ("uzak-masaustu.baslat", "Oturum"),
                ["SendSelfUpdate"] = ("ajan.guncelle", "Sistem"),
                ["DeploySoftware"] = ("yazilim.dagit", "Yazılım"),
                ["UninstallSoftware"] = ("yazilim.kaldir", "Yazılım"),
                ["YaziciAyariUygula"] = ("yazici.ayar-uygula", "Bilgisayar"),
                ["YaziciProfiliUygula"] = ("yazici.profil-uygula", "Bilgisayar"),
                ["YaziciAlanUygula"] = ("yazici.profil-uygula", "Bilgisayar"),
                ["YaziciProfilGonder"] = ("yazici.profil-uygula", "Bilgisayar"),
                ["SendAdminMessage"] = ("mesaj.gonder", "Bilgisayar"),
                ["WindowsUpdateAction"] = ("guncelleme.eylem", "Bilgisayar"),
                ["DefenderAction"] = ("defender.eylem", "Bilgisayar"),
                ["StartSessionRecording"] = ("oturum.kayit.basla", "Oturum"),
                ["StopSessionRecording"] = ("oturum.kayit.bitir", "Oturum"),
                ["SetClipboardFilesBegin"] = ("pano.dosya-gonder", "Bilgisayar"),
                ["SendSystemCommand"] = ("bilgisayar.sistem-komut", "Bilgisayar"),
                ["ScanInstallerArgs"] = ("yazilim.parametre-tara", "Yazılım"),
                ["OpenChat"] = ("sohbet.baslat", "Bilgisayar"),
                ["UploadFileChunk"] = ("dosya.yukle", "Bilgisayar"),
            };

        // Ayrıntıya alınacak parametre adları; her birinden okunur bir özet
        private static readonly string[] AyrintiAdlari =
        {
            "command", "komut", "arguments", "serviceName", "servisAdi", "action", "eylem",
            "not", "taskName", "gorevAdi", "processName", "packageId", "paketId", "title",
            "baslik", "message", "remotePath", "path", "profileName", "itemName", "logName",
            "adlar", "fileName", "macAddress", "macAddresses",
        };

        // Tek hedefli ve çok hedefli ajan parametre adları
        private static readonly string[] AjanTekil = { "agentId", "ajanId" };
        /// <summary>
        /// Values under these names are read as string collections, and each non-blank id is added
        /// to the target list.
        /// </summary>
        private static readonly string[] AjanCogul = { "agentIds", "ajanIdler" };

        // Sonucu metin dönen komutlar: başarı/hata durumu sonuçtan okunur.
        private static readonly HashSet<string> SonucluMetotlar = new(StringComparer.OrdinalIgnoreCase)
        {
            "ExecuteCommandOnAgent", "OturumuKonsolaAl", "SanalEkranAyarla", "DosyaIslemi",
        };

        private readonly IslemLogServisi _log;
        private readonly Microsoft.Extensions.Logging.ILogger<IslemLogHubFiltresi> _logger;

        public IslemLogHubFiltresi(IslemLogServisi log,
            Microsoft.Extensions.Logging.ILogger<IslemLogHubFiltresi> logger)
        {
            _log = log;
            _logger = logger;
        }

        /// <summary>
        /// The lookup ignores case because Izlenen is built with OrdinalIgnoreCase, so
        /// "restartcomputer" also matches.
        /// </summary>
        public static bool IslemMi(string metotAdi) => Izlenen.ContainsKey(metotAdi);

        public async ValueTask<object?> InvokeMethodAsync(
            HubInvocationContext ctx,
            Func<HubInvocationContext, ValueTask<object?>> next)
        {
            string? kullanici = ctx.Context.User?.Identity?.IsAuthenticated == true
                ? ctx.Context.User.Identity.Name : null;

            // Anonymous callers and unmapped methods go through without any logging or exception
            // handling from this filter.
            if (string.IsNullOrEmpty(kullanici)
                || !Izlenen.TryGetValue(ctx.HubMethodName, out var kayit))
                return await next(ctx);

            // Parçalı yüklemede yalnız ilk parça defterlenir.
            if (IlkParcaDegil(ctx))
                return await next(ctx);

            // Becomes an empty string when the connection has no HttpContext or no remote address.
            string? ip = ctx.Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString() ?? "";
            // Targets and details are taken before the call runs, so the failure path below can
            // still name them.
            var (ajanlar, ayrinti) = Parametreler(ctx);

            try
            {
                // Without an exception, status stays "ok" unless the method is listed in
                // SonucluMetotlar and returned a string.
                var sonuc = await next(ctx);
                string durum = "ok";
                if (SonucluMetotlar.Contains(ctx.HubMethodName) && sonuc is string s)
                {
                    bool basarili = KomutSonucu.BasariliMi(s);
                    bool zaman = KomutSonucu.ZamanAsimiMi(s);
                    // A timed-out command counts as "ok". Only a result that is neither successful
                    // nor a timeout becomes "hata".
                    durum = basarili || zaman ? "ok" : "hata";
                    // The result summary is capped at 300 by LogaOzet. Trim removes the leading
                    // space when there was no argument detail, giving "=> summary".
                    ayrinti = $"{ayrinti} => {KomutSonucu.LogaOzet(s, 300)}".Trim();
                    // The target label is the single id when exactly one agent is present.
                    // Otherwise it is a count, for example three ids give "3 bilgisayar" and none
                    // gives "0 bilgisayar".
                    _logger.LogInformation("[KOMUT] {Kullanici} -> {Hedef}: {Ayrinti} [{Durum}]",
                        kullanici, ajanlar.Count == 1 ? ajanlar[0] : $"{ajanlar.Count} bilgisayar",
                    ayrinti, durum);
                    }
                await Yaz(kayit, ajanlar, ayrinti, durum, kullanici, ip);
                return sonuc;
            }
            catch (Exception ex)
            {
                // On failure the call is logged as a warning and recorded with "hata" and the
                // Turkish message from HataCevirici.
                _logger.LogWarning(ex, "[KOMUT] {Kullanici} -> {Metot} basarisiz", kullanici, ctx.HubMethodName);
                await Yaz(kayit, ajanlar,
                    $"{ayrinti} HATA: {HataCevirici.Turkce(ex)}".Trim(),
                    "hata", kullanici, ip);
                // A bare throw rethrows the original exception, so the hub client still receives
                // the error with its stack intact.
                throw;
            }
        }

        /// <summary>
        /// Parçalı yükleme metodu her parça için ayrı çağrılır. Her parça
        /// defterlenseydi tek yükleme için çok sayıda satır oluşurdu; bu yüzden
        /// yalnız ilk parça (ChunkIndex 0) defterlenir.
        /// </summary>
        private static bool IlkParcaDegil(HubInvocationContext ctx)
        {
            // The first FileChunkPayload argument decides. ChunkIndex 0 is logged and any other
            // index is skipped, while calls without such a payload are always logged.
            foreach (var arg in ctx.HubMethodArguments)
                if (arg is FileChunkPayload fcp)
                    return fcp.ChunkIndex != 0;
            return false;
        }

        /// <summary>
        /// The number of targets picks the entry form: one id goes into hedefAjanId, several give
        /// hedefAd such as "4 bilgisayar", and none leaves both empty.
        /// </summary>
        private async Task Yaz((string, string) kayit, List<string> ajanlar, string? ayrinti,
            string sonuc, string? kullanici, string? ip)
        {
            // Tek hedefli komut, hedefin kendisiyle anılsın.
            if (ajanlar.Count == 1)
                await _log.YazAsync(kayit.Item1, kayit.Item2, hedefAjanId: ajanlar[0], hedefAd: null,
                    ayrinti: ayrinti, sonuc: sonuc,
                    kullanici: kullanici, ip: ip);
            else if (ajanlar.Count > 1)
                await _log.YazAsync(kayit.Item1, kayit.Item2, hedefAjanId: null,
                    hedefAd: $"{ajanlar.Count} bilgisayar",
                    ayrinti: ayrinti, sonuc: sonuc,
                    kullanici: kullanici, ip: ip);
            else
                await _log.YazAsync(kayit.Item1, kayit.Item2, hedefAjanId: null, hedefAd: null,
                    ayrinti: ayrinti, sonuc: sonuc,
                    kullanici: kullanici, ip: ip);
        }

        private static (List<string> ajanlar, string ayrinti) Parametreler(HubInvocationContext ctx)
        {
            var ajanlar = new List<string>();
            var parcalar = new List<string>();
            // Reflected parameter names are matched to arguments by position, and the loop stops
            // at whichever list is shorter.
            var d = ctx.HubMethod.GetParameters();
            for (int i = 0; i < d.Length && i < ctx.HubMethodArguments.Count; i++)
            {
                var ad = d[i].Name ?? "";
                var v = ctx.HubMethodArguments[i];
                // Null arguments add nothing to either the target list or the detail.
                if (v is null) continue;

                // Names are checked in order: single agent, agent list, then detail. A name in an
                // agent list therefore never appears in the detail text.
                if (AjanTekil.Contains(ad, StringComparer.OrdinalIgnoreCase))
                {
                    if (v is string s && !string.IsNullOrWhiteSpace(s)) ajanlar.Add(s);
                }
                else if (AjanCogul.Contains(ad, StringComparer.OrdinalIgnoreCase))
                {
                    if (v is System.Collections.Generic.IEnumerable<string> liste)
                        ajanlar.AddRange(liste.Where(x => !string.IsNullOrWhiteSpace(x)));
                }
                else if (AyrintiAdlari.Contains(ad, StringComparer.OrdinalIgnoreCase))
                {
                    // Diğer parametreler okunur bir özete çevrilir.
                    string metin;
                    // Six entries a through f give "6 hedef: a, b, c, d, e", since only the first
                    // five are listed but all are counted.
                    if (v is System.Collections.Generic.IEnumerable<string> liste)
                        metin = $"{liste.Count()} hedef: {string.Join(", ", liste.Take(5))}";
                    else
                        metin = v.ToString() ?? "";
                    // DenetimOzeti may swap the text for its own summary, and a null result keeps
                    // the original text.
                    metin = Shared.Models.KlasorSilme.DenetimOzeti(metin) ?? metin;
                    // Long values are cut to 200 characters plus "...", so a 250-character command
                    // becomes 203 characters.
                    if (metin.Length > 200) metin = metin[..200] + "...";
                    if (!string.IsNullOrWhiteSpace(metin)) parcalar.Add($"{ad}={metin}");
                }
            }
            // Parts are joined with single spaces, for example "command=dir path=C:\x". The result
            // is an empty string when no detail parameter had a value.
            return (ajanlar, string.Join(" ", parcalar));
        }
    }
