/*
 * Copies new audit-log rows to an external syslog receiver on a background loop: ExecuteAsync
 * waits 45 s, then calls TurAsync every 30 s. Each turn reads its settings from AppSettings,
 * fetches up to 500 rows with Id above the stored marker, formats each with Bicimle and sends them
 * over UDP or framed TCP. The marker is advanced only after the whole batch is sent, so a failed
 * turn retries the same rows. SonDurum is static and holds the latest turn's outcome for any
 * reader.
 */
using System.Net.Sockets;
using System.Text;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Denetim kaydini (<see cref="IslemLogEntity"/>) SIEM'e akitir
/// (syslog, RFC 5424). Ayni olaylar dis bir Syslog sunucusuna
/// (Graylog, Wazuh, Splunk, rsyslog...) iletilir.
/// Ayarlar AppSettings tablosundan okunur: SyslogAcik (true/false),
/// SyslogSunucu (ip/ad), SyslogPort (UDP 514), SyslogProtokol (udp|tcp; TLS YOK).
/// Her 30 sn son iletilenden yeni kayitlari toplu gonderir; en fazla 500
/// kayit/tur — tikanan bir birikimi yutmaz. Son iletilen kayit kimligi
/// AppSettings SyslogSonId'de tutulur
/// (restart'ta boydan baslamaz).
/// </summary>
public sealed class SyslogServisi : BackgroundService
{
    public const string AnahtarAcik = "SyslogAcik";
    public const string AnahtarSunucu = "SyslogSunucu";
    public const string AnahtarPort = "SyslogPort";
    public const string AnahtarProtokol = "SyslogProtokol";
    public const string AnahtarSonId = "SyslogSonId";

    /// <summary>Son tur ozeti.</summary>
    public static string SonDurum { get; private set; } = "henüz çalışmadı";

    /// <summary>
    /// The DbContext is taken from a fresh scope each turn, since this hosted service lives for the
    /// whole process.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SyslogServisi> _logger;

    public SyslogServisi(IServiceScopeFactory scopeFactory, ILogger<SyslogServisi> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken token)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(45), token); } catch (OperationCanceledException) { return; }
        while (!token.IsCancellationRequested)
        {
            // A failing turn is logged and recorded in SonDurum, and the loop continues. An
            // exception raised while cancellation is requested is not caught here and ends
            // ExecuteAsync.
            try { await TurAsync(token); }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "[SYSLOG] Tur basarisiz");
                SonDurum = "hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex);
            }
            try { await Task.Delay(TimeSpan.FromSeconds(30), token); } catch (OperationCanceledException) { return; }
        }
    }

    private async Task TurAsync(CancellationToken token)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        var anahtarlar = new[] { AnahtarAcik, AnahtarSunucu, AnahtarPort, AnahtarProtokol, AnahtarSonId };
        // The dictionary ignores key case, so a "syslogacik" row still matches AnahtarAcik.
        var kayitlar = await db.AppSettings.AsNoTracking()
                               .Where(a => anahtarlar.Contains(a.Key))
                               .ToDictionaryAsync(a => a.Key, a => a.Value,
                                                  StringComparer.OrdinalIgnoreCase, token);
        // Any value other than "true" in any casing, including a missing row, skips the turn
        // without touching SonDurum.
        if (!kayitlar.TryGetValue(AnahtarAcik, out var acikText)
            || !string.Equals(acikText, "true", StringComparison.OrdinalIgnoreCase))
            return;

        var sunucu = kayitlar.GetValueOrDefault(AnahtarSunucu, "")?.Trim() ?? "";
        if (sunucu.Length == 0)
            return;

        // A missing, non-numeric or out-of-range port such as "70000" falls back to 514.
        int port = int.TryParse(kayitlar.GetValueOrDefault(AnahtarPort), out var p) && p is > 0 and < 65536
            ? p : 514;
        // Only "tcp" selects TCP. Every other value, including none, means UDP.
        var tcp = string.Equals(kayitlar.GetValueOrDefault(AnahtarProtokol), "tcp",
                                StringComparison.OrdinalIgnoreCase);

        // A missing or unparsable marker counts as 0 and triggers the initialisation below.
        long sonId = long.TryParse(kayitlar.GetValueOrDefault(AnahtarSonId), out var s) ? s : 0;
        if (sonId == 0)
        {
            // Ozellik KENDI ACILISINDAN itibaren yazar: acilmazdan once biken
            // eski kayitlar SIEM'e sel olarak basilmaz.
            var mevcut = await db.IslemLoglari.MaxAsync(x => (long?)x.Id, token);
            // With an empty log table the marker is written as 0, so the next turn initialises
            // again instead of sending.
            sonId = mevcut ?? 0;
            await IsaretYazAsync(db, sonId, token);
            SonDurum = "başlangıç noktası işaretlendi";
            return;
        }

        // Ascending Id order makes the last row the highest Id. A backlog of 1200 rows drains in
        // three turns of 500, 500 and 200.
        var satirlar = await db.IslemLoglari.AsNoTracking()
            .Where(x => x.Id > sonId)
            .OrderBy(x => x.Id)
            .Take(500)                       // tek turda en fazla 500 kayit
            .ToListAsync(token);
        if (satirlar.Count == 0)
        {
            SonDurum = "güncel";
            return;
        }

        int gonderilen = 0;
        try
        {
            if (tcp)
                await TcpGonderAsync(sunucu, port, satirlar.Select(Bicimle), token);
            else
                UdpGonder(sunucu, port, satirlar.Select(Bicimle));
            // Set only after every line has been handed to the socket. A partial failure leaves it
            // 0 and jumps to the catch block.
            gonderilen = satirlar.Count;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[SYSLOG] Gonderilemedi: {Sunucu}:{Port}", sunucu, port);
            SonDurum = "gönderilemedi (" + MerkezKontrol.Shared.HataCevirici.Turkce(ex) + ")";
            // Rows sent before the failure go out again on the next turn.
            return;                          // isaret KALIR: sonraki turda yeniden denenir
        }
        // satirlar[^1] is the largest Id in this batch, so the next turn starts right after it.
        await IsaretYazAsync(db, satirlar[^1].Id, token);
        SonDurum = $"{gonderilen} kayıt gönderildi";
        _logger.LogInformation("[SYSLOG] {Sayi} denetim kaydi {Sunucu}:{Port} adresine gonderildi",
                               gonderilen, sunucu, port);
    }

    private static async Task IsaretYazAsync(MerkezKontrolDbContext db, long id, CancellationToken token)
    {
        // The row is created on first use and updated afterwards. SaveChangesAsync commits either
        // case.
        var kayit = await db.AppSettings.FirstOrDefaultAsync(x => x.Key == AnahtarSonId, token);
        if (kayit == null)
            db.AppSettings.Add(new AppSettingEntity
            {
                Key = AnahtarSonId,
                Value = id.ToString(),
                UpdatedAt = DateTimeOffset.UtcNow
            });
        else
        {
            kayit.Value = id.ToString();
            kayit.UpdatedAt = DateTimeOffset.UtcNow;
        }
        await db.SaveChangesAsync(token);
    }

    /// <summary>Bir denetim kaydini RFC 5424 satirina bicimler (cerceveleme YOK).</summary>
    internal static string Bicimle(IslemLogEntity x)
    {
        // This value is written inside angle brackets as the PRI field, followed by syslog version
        // 1.
        const int oncelik = 110;
        const string uygulama = "Talvirio";
        var zaman = x.CreatedAt.ToString("yyyy-MM-dd'T'HH:mm:ss.fffK");
        var ana = Temizle(Environment.MachineName);
        var korpus = new StringBuilder();
        korpus.Append("eylem=").Append(Temizle(x.Action));
        korpus.Append(" kume=").Append(Temizle(x.Category));
        korpus.Append(" kullanici=").Append(Temizle(x.Username));
        korpus.Append(" ip=").Append(Temizle(x.Ip));
        korpus.Append(" sonuc=").Append(Temizle(x.Result));
        if (!string.IsNullOrWhiteSpace(x.TargetAgentId))
            korpus.Append(" ajan=").Append(Temizle(x.TargetAgentId));
        if (!string.IsNullOrWhiteSpace(x.TargetName))
            korpus.Append(" hedef=\"").Append(Temizle(x.TargetName)).Append('"');
        if (!string.IsNullOrWhiteSpace(x.Detail))
            korpus.Append(" ayrinti=\"").Append(Kisalt(Temizle(x.Detail), 400)).Append('"');
        // The two "-" are empty RFC 5424 slots. The audit row Id sits in the message-ID position
        // between them.
        return $"<{oncelik}>1 {zaman} {ana} {uygulama} - {x.Id} - {korpus}";
    }

    /// <summary>
    /// Null, empty or whitespace-only input becomes "-". Tabs and line breaks become spaces and
    /// double quotes become single quotes, so the quoted hedef and ayrinti values stay on one line
    /// and keep their delimiters. For example, "a\"b\n" becomes "a'b".
    /// </summary>
    private static string Temizle(string? metin)
    {
        if (string.IsNullOrEmpty(metin))
            return "-";
        var bos = new StringBuilder(metin.Length);
        foreach (var c in metin)
            bos.Append(c is '\t' or '\n' or '\r' ? ' ' : c == '"' ? '\'' : c);
        var temiz = bos.ToString().Trim();
        return temiz.Length == 0 ? "-" : temiz;
    }

    /// <summary>
    /// The result is at most uzunluk + 3 characters. A 500-character detail becomes 400 characters
    /// plus "...".
    /// </summary>
    private static string Kisalt(string metin, int uzunluk) =>
        metin.Length > uzunluk ? metin[..uzunluk] + "..." : metin;

    private static void UdpGonder(string sunucu, int port, IEnumerable<string> satirlar)
    {
        using var udp = new UdpClient();
        // Connect only fixes the default remote endpoint, so Send needs no address. One datagram
        // is sent per line.
        udp.Connect(sunucu, port);
        foreach (var satir in satirlar)
        {
            var bayt = Encoding.UTF8.GetBytes(satir);
            // The limit counts bytes, not characters, after UTF-8 encoding.
            if (bayt.Length > 1024)       // UDP'de uzun mesaj bolunmez: kirpilir
                bayt = bayt[..1024];
            udp.Send(bayt, bayt.Length);
        }
    }

    private static async Task TcpGonderAsync(string sunucu, int port, IEnumerable<string> satirlar,
                                             CancellationToken token)
    {
        using var istemci = new TcpClient();
        await istemci.ConnectAsync(sunucu, port, token);
        await using var akis = istemci.GetStream();
        foreach (var satir in satirlar)
        {
            var bayt = Encoding.UTF8.GetBytes(satir);
            // Oktet sayimli cerceveleme (octet-counting): "<uzunluk> <mesaj>".
            var cerceve = Encoding.ASCII.GetBytes(bayt.Length + " ");
            await akis.WriteAsync(cerceve, token);
            await akis.WriteAsync(bayt, token);
        }
        // All lines share one connection, which is closed when the method returns.
        await akis.FlushAsync(token);
    }
}
