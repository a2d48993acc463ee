/*
 * Limits MVC actions to agents within the signed-in user's scope. Guest sessions may call only a
 * short list of paths. For other users, KapsamServisi supplies the set of allowed agent IDs.
 * Targets are taken from the action arguments and, through reflection, from the public properties
 * of argument objects, and a target outside the set ends the request with 403 before the action
 * runs. Host-name fields are turned into agent IDs through the live session list; a name with no
 * live agent gets a facility check through TesisAtamaServisi.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using System.Linq;
using System.Reflection;

namespace MerkezKontrol.Server.Security;

// ─── HTTP KAPSAM FILTRESI ────────────────────────────────────────────────
//
// Tesis/müşteri kapsamını Hub çağrılarından bağımsız olarak tüm [ApiController]
// uçlarında zorunlu kılar. Hedef ajan; açıkça "agentId"/"ajanId" parametresinden,
// yoksa gövdedeki nesne özelliklerinden (AgentCommand.AgentId vb.) ya da en
// olmadı "TargetHost"/"Hostname" alanındaki makine adından tespit edilir.
public sealed class KapsamActionFiltresi : IAsyncActionFilter
{
    /// <summary>
    /// KapsamServisi supplies allowed agents and facilities, and AgentSessionManager supplies the
    /// live sessions used to map machine names to agent IDs.
    /// </summary>
    private readonly KapsamServisi _kapsam;
    private readonly AgentSessionManager _sessions;
    private readonly Microsoft.EntityFrameworkCore.IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ILogger<KapsamActionFiltresi> _logger;

    // Misafir oturumu yalniz toplantiya katilim icin gereken uclara erisebilir.
    // Yol kalip ekinden bagimsiz; tek bakim noktasi bu liste.
    private static bool MisafirUcuSerbest(PathString yol)
    {
        // Trailing slashes are removed first, so "/api/Misafir/oturum/" matches the first exact
        // path. The first two checks are exact matches and the rest are prefix matches, all
        // ignoring case.
        var v = (yol.Value ?? "").TrimEnd('/');
        if (v.Equals("/api/Misafir/oturum", StringComparison.OrdinalIgnoreCase)) return true;
        if (v.Equals("/api/Misafir/kapat", StringComparison.OrdinalIgnoreCase)) return true;
        if (v.StartsWith("/api/Misafir/dogrula/", StringComparison.OrdinalIgnoreCase)) return true;
        if (v.StartsWith("/api/Misafir/giris/", StringComparison.OrdinalIgnoreCase)) return true;
        if (v.StartsWith("/api/Auth/me", StringComparison.OrdinalIgnoreCase)) return true;
        if (v.StartsWith("/api/Agents/", StringComparison.OrdinalIgnoreCase)) return true;
        if (v.StartsWith("/api/DeviceGroup/check-consent/", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public KapsamActionFiltresi(
        KapsamServisi kapsam,
        AgentSessionManager sessions,
        Microsoft.EntityFrameworkCore.IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        ILogger<KapsamActionFiltresi> logger)
    {
        _kapsam = kapsam;
        _sessions = sessions;
        _dbFactory = dbFactory;
        _logger = logger;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext ctx, ActionExecutionDelegate next)
    {
        var kullanici = ctx.HttpContext.User?.Identity?.IsAuthenticated == true ? ctx.HttpContext.User.Identity.Name : null;

        // Misafir: serbest uclar disindaki tum API cagrilari reddedilir.
        if (MisafirServisi.MisafirMi(kullanici) && !MisafirUcuSerbest(ctx.HttpContext.Request.Path))
        {
            _logger.LogWarning("[MISAFIR] Izin disi API cagrisi reddedildi: Misafir={Kullanici} Yol={Yol}",
                kullanici, ctx.HttpContext.Request.Path);
            // Setting Result without calling next stops the request here with 403.
            ctx.Result = new ObjectResult(new { message = "Bu işlem misafir bağlantısında kapalı." })
            { StatusCode = StatusCodes.Status403Forbidden };
            return;
        }

        // With no user name, the scope checks are skipped entirely.
        if (!string.IsNullOrEmpty(kullanici))
        {
            // A null set skips every target check; otherwise each extracted target must be in the
            // set.
            var izinli = await _kapsam.IzinliAjanlarAsync(kullanici, ctx.HttpContext.RequestAborted);
            if (izinli is not null)
            {
                // ToList runs the whole extraction, including the reflection over argument
                // objects, before the first await, and the first target that fails ends the
                // request.
                foreach (var hedef in HedefAjanlar(ctx).ToList())
                {
                    if (!izinli.Contains(hedef))
                    {
                        // Yeni makine kendisine bir tesise özgü — aynı tesisteyse geçir.
                        // Not: makine adı "(ad:<makine>)" biçiminde gelir; önek ve kapanış parantezi ayıklanır.
                        var yeni = hedef.StartsWith("(ad:", StringComparison.Ordinal)
                            && await YeniMakineKapsamdaMiAsync(kullanici!, hedef.Substring(4, hedef.Length - 1 - 4), ctx.HttpContext.RequestAborted);
                        // A target such as "(ad:PC1)", which has length 8, gives Substring(4, 3) =
                        // "PC1", and that name is checked by facility. An ordinary agent ID
                        // missing from the set is rejected at once.
                        if (!yeni)
                        {
                            _logger.LogWarning("[KAPSAM] Kapsam dışı API çağrısı reddedildi: Kullanici={Kullanici} Yol={Yol} Ajan={Ajan}",
                                kullanici, ctx.HttpContext.Request.Path, hedef);
                            ctx.Result = new ObjectResult(new { message = "Bu bilgisayar erişim kapsamınızda değil." })
                            { StatusCode = StatusCodes.Status403Forbidden };
                            return;
                        }
                    }
                }
            }
        }
        // Reached when every target passed or when there is no user name.
        await next();
    }

    /// <summary>Kapsama alinmamis bir makine, kullanicinin tesisine aitse izinli sayilir.</summary>
    private async Task<bool> YeniMakineKapsamdaMiAsync(string kullanici, string makineAdi, CancellationToken ct)
    {
        try
        {
            // A null facility set counts as unrestricted and admits the machine.
            var kendi = await _kapsam.IzinliTesislerAsync(kullanici, ct);
            if (kendi is null) return true;       // Admin — her şeyi görür
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var bu = await Services.TesisAtamaServisi.HedefTesisiAsync(db, makineAdi, null, null, ct);
            // The facility is looked up by machine name alone, and a machine whose facility cannot
            // be found is refused.
            return bu.HasValue && kendi.Contains(bu.Value);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is logged and treated as out of scope, so the
            // caller gets 403 rather than an error.
            _logger.LogWarning(ex, "[KAPSAM] Yeni makine tesisi belirlenemedi: {Makine}", makineAdi);
            return false;
        }
    }

    /// <summary>Makine adindan canli ajanin kimligini bulur (tesis belirlemek icin).</summary>
    private string? AjanIdMakineAdiIle(string makineAdi)
    {
        if (string.IsNullOrWhiteSpace(makineAdi)) return null;
        // Only the part before the first dot is compared, so "pc1.corp.local" matches a live agent
        // named "PC1". If several sessions share that name, the first one listed is used.
        var ad = makineAdi.Split('.')[0];
        return _sessions.GetAll()
            .FirstOrDefault(a => a.MachineName.Equals(ad, StringComparison.OrdinalIgnoreCase))?.AgentId;
    }

    /// <summary>
    /// Names are matched against these lists ignoring case, on both action arguments and object
    /// properties.
    /// </summary>
    private static readonly string[] AjanAdlari = { "agentId", "AgentId", "ajanId" };
    private static readonly string[] AjanListeAdlari = { "agentIds", "AgentIds", "ajanIdler" };
    private static readonly string[] MakineAdiAlanlari = { "TargetHost", "Hostname" };

    /// <summary>
    /// Lazily yields target IDs from the bound action arguments. Null values are skipped and blank
    /// strings are never yielded.
    /// </summary>
    private IEnumerable<string> HedefAjanlar(ActionExecutingContext ctx)
    {
        // 1) Açık parametreler: "agentId" (ya da ajanId) ve "agentIds" (ya da liste).
        foreach (var (ad, deger) in ctx.ActionArguments)
        {
            if (deger is null) continue;

            // A matching name whose value is not a string does not stop here; it falls through to
            // the list and object checks below.
            if (AjanAdlari.Contains(ad, StringComparer.OrdinalIgnoreCase))
            {
                if (deger is string s)
                {
                    if (!string.IsNullOrWhiteSpace(s)) yield return s;
                    continue;
                }
            }

            // Any IEnumerable<string>, such as a string array or a List<string>, qualifies, and
            // its entries are yielded one by one.
            if (AjanListeAdlari.Contains(ad, StringComparer.OrdinalIgnoreCase))
            {
                if (deger is IEnumerable<string> ss)
                {
                    foreach (var s2 in ss)
                        if (!string.IsNullOrWhiteSpace(s2)) yield return s2;
                    continue;
                }
            }

            // Gövdede taşınan komutlar da aynı kapsamdan geçmelidir.
            if (deger is not string && !deger.GetType().IsPrimitive)
            {
                // Strings and primitives such as int are not searched. Other argument objects,
                // such as request bodies, are searched one level deep.
                foreach (var h in NesnedenHedefler(deger)) yield return h;
            }
        }
    }

    /// <summary>Komut nesnesinin kendi özelliklerinden hedef ajanları çıkarır (sığ — derin ağaca girmez).</summary>
    private IEnumerable<string> NesnedenHedefler(object nesne)
    {
        System.Reflection.PropertyInfo[] ozellikler;
        // If the property list cannot be read, the object contributes no targets.
        try { ozellikler = nesne.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance); }
        catch { yield break; }

        foreach (var p in ozellikler)
        {
            object? v;
            // A getter that throws, or that needs an index, is skipped instead of failing the
            // request.
            try { v = p.GetValue(nesne); } catch { continue; }
            if (v is null) continue;

            if (AjanAdlari.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (v is string s)
                {
                    if (!string.IsNullOrWhiteSpace(s)) yield return s;
                    continue;
                }
            }

            if (AjanListeAdlari.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (v is IEnumerable<string> liste)
                {
                    foreach (var s in liste)
                        if (!string.IsNullOrWhiteSpace(s)) yield return s;
                    continue;
                }
            }

            // 2) "TargetHost"/"Hostname" gibi makine adı alanlarından AgentId tespiti.
            if (MakineAdiAlanlari.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
            {
                // A host field gives exactly one target per property, either the live agent's ID
                // or the bracketed name. Non-string values are ignored.
                if (v is string s)
                {
                    var t = AjanIdMakineAdiIle(s);
                    // Makine bir AgentId'ye çözülemiyorsa "(ad:<makine>)" döner; tesisi ayrıca denetlenir.
                    yield return t ?? "(ad:" + s + ")";
                }
            }
        }
    }
}
