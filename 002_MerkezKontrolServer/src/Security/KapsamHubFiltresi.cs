using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.SignalR;
using System.Linq;

namespace MerkezKontrol.Server.Security;

// ─── HUB KAPSAM FILTRESİ ────────────────────────────────────────────────
//
// Operatör oturumları Hub'a girdiğinde hangi tesis/müşteri ajanlarını görüyor ve kumanda
// edebiliyorsa onu yetkili tutar. Her Hub metodu çağrısı bu filtreden geçer; açıkça ajan
// kimliği taşıyan çağrılarda (agentId / agentIds) hedefin kullanıcının kapsamında olup
// olmadığı denetlenir. Kapsam dışıysa Hub metodu hiç çalıştırılmaz; istemciye genel bir hata
// geri verilir (hangi ajanın var olduğu sızdırılmaz).
public sealed class KapsamHubFiltresi : IHubFilter
{
    /// <summary>Hub'daki çeşitli metot isimlerinde hedef ajanı tespit etmek için aranacak parametre adları.</summary>
    private static readonly string[] TekilAdlar = { "agentId", "ajanId" };
    /// <summary>
    /// Parameter names are matched case-insensitively. Hub method names in the guest lists below
    /// are matched with exact, case-sensitive equality.
    /// </summary>
    private static readonly string[] CogulAdlar = { "agentIds", "ajanIdler" };

    // Misafirin her zaman cagirabildigi ekran paylasimi metotlari; digerleri kayittaki izinlere baglidir.
    private static readonly string[] MisafirEkran = {
        "StartRemoteControl", "StopRemoteControl", "ChangeStreamQuality", "KaroDesteginiBildir", "RequestMonitorList", "SwitchMonitor",
        // Kullanıcıdan izin isteme.
        "RequestUserConsent" };
    /// <summary>
    /// Allowed only when the guest record grants "kontrol". Pano and dosya methods likewise need
    /// their own permission.
    /// </summary>
    private static readonly string[] MisafirKontrol = { "SendInputToAgent", "OpenChat", "ChatMessageToAgent", "CloseChat" };
    // Pano ve dosya aktarmasi, misafir kaydinda ilgili izin varsa acilir.
    private static readonly string[] MisafirPano = { "GetClipboard", "SetClipboard", "SetClipboardFilesBegin", "SetClipboardFileChunk", "SetClipboardFilesCommit" };
    private static readonly string[] MisafirDosya = { "RequestFileList", "RequestFileDownload", "UploadFileChunk" };

    private readonly KapsamServisi _kapsam;
    private readonly MisafirServisi _misafir;
    private readonly ILogger<KapsamHubFiltresi> _logger;
    private readonly Services.HesapDurumServisi _hesapDurum;

    public KapsamHubFiltresi(KapsamServisi kapsam, MisafirServisi misafir, Services.HesapDurumServisi hesapDurum, ILogger<KapsamHubFiltresi> logger)
    {
        _hesapDurum = hesapDurum;
        _kapsam = kapsam;
        _misafir = misafir;
        _logger = logger;
    }

    public async ValueTask<object?> InvokeMethodAsync(
        HubInvocationContext ctx, Func<HubInvocationContext, ValueTask<object?>> next)
    {
        var kullanici = ctx.Context.User?.Identity?.IsAuthenticated == true ? ctx.Context.User.Identity.Name : null;

        // Kimlik doğrulanmadan gelen çağrılar (örn. Heartbeat) için filtre pas geçer.
        if (string.IsNullOrEmpty(kullanici)) return await next(ctx);

        // Misafir denetimi kapsamdan ONCE yapilir.
        if (MisafirServisi.MisafirMi(kullanici)) await MisafirDenetleAsync(ctx, kullanici);

        // Pasif hesap: her hub cagrisinda denetlenir.
        if (_hesapDurum.Pasif(kullanici))
        {
            _logger.LogWarning("[KAPSAM] Pasif hesabin hub cagrisi reddedildi: Kullanici={Kullanici} Metot={Metot}",
                kullanici, ctx.HubMethodName);
            throw new HubException("Hesabınız pasife alınmış. Yeniden giriş yapın.");
        }

        // A default token is passed, so the scope lookup is not cancelled when the connection
        // closes.
        var izinli = await _kapsam.IzinliAjanlarAsync(kullanici, default);
        // A null allowed set means unrestricted. Passive and guest checks have already run by this
        // point.
        if (izinli is null) return await next(ctx);

        // Only parameters named as agent ids are inspected. Body objects and host names are not
        // resolved here, and there is no facility fallback for unknown machines.
        foreach (var hedef in HedefAjanlar(ctx))
        {
            if (!izinli.Contains(hedef))
            {
                _logger.LogWarning("[KAPSAM] Kapsam dışı hub çağrısı reddedildi: Kullanici={Kullanici} Metot={Metot} Ajan={Ajan}",
                    kullanici, ctx.HubMethodName, hedef);
                throw new HubException("Bu bilgisayar erişim kapsamınızda değil.");
            }
        }
        return await next(ctx);
    }

    /// <summary>Misafirin cagirdigi metodu, gecerli kaydindaki izinlere gore denetler.</summary>
    private async Task MisafirDenetleAsync(HubInvocationContext ctx, string kullanici)
    {
        var metot = ctx.HubMethodName;
        // A guest name without a record number is treated the same as an expired record.
        var kayit = MisafirServisi.KayitNo(kullanici) is { } no ? await _misafir.GecerliKayitAsync(no, CancellationToken.None) : null;
        if (kayit is null) throw new HubException("Misafir bağlantınız sona ermiş.");

        // Screen-sharing methods need no permission. Every other method must appear in a list
        // whose permission the current record grants.
        bool izinVar =
            MisafirEkran.Contains(metot) ||
            (MisafirServisi.IzniVar(kayit.Izinler, "kontrol") && MisafirKontrol.Contains(metot)) ||
            (MisafirServisi.IzniVar(kayit.Izinler, "pano") && MisafirPano.Contains(metot)) ||
            (MisafirServisi.IzniVar(kayit.Izinler, "dosya") && MisafirDosya.Contains(metot));
        if (izinVar) return;

        _logger.LogWarning("[MISAFIR] Izin disi hub cagrisi reddedildi: Misafir={Kullanici} Metot={Metot} Izinler={Izinler}",
            kullanici, metot, kayit.Izinler);
        throw new HubException("Bu işlem misafir bağlantısında kapalı.");
    }

    private static IEnumerable<string> HedefAjanlar(HubInvocationContext ctx)
    {
        var parametreler = ctx.HubMethod.GetParameters();
        // The loop is bounded by both counts, so a mismatch between declared parameters and
        // supplied arguments never indexes out of range.
        for (int i = 0; i < parametreler.Length && i < ctx.HubMethodArguments.Count; i++)
        {
            var ad = parametreler[i].Name ?? "";
            var deger = ctx.HubMethodArguments[i];

            if (TekilAdlar.Contains(ad, StringComparer.OrdinalIgnoreCase))
            {
                if (deger is string s && !string.IsNullOrWhiteSpace(s)) yield return s;
                // A single-id parameter with a non-string value yields nothing and is not retried
                // as a list.
                continue;
            }
            if (CogulAdlar.Contains(ad, StringComparer.OrdinalIgnoreCase))
            {
                if (deger is IEnumerable<string> e)
                    foreach (var s in e)
                        if (!string.IsNullOrWhiteSpace(s)) yield return s;
            }
        }
    }
}
