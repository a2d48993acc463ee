/*
 * Serves the network map's HTTP endpoints for panels, search, manual link corrections, saved box
 * positions and device map groups. Every action first loads the caller's scoped map data through
 * AgHaritaServisi.YukleAsync and checks the request against that data. Only then does it touch the
 * database context directly. Out-of-scope requests get 403 through Red, malformed input gets 400
 * through Hata, and writes are persisted with a single SaveChangesAsync per action.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

public sealed class TagRequest
{
    public string? Name { get; set; }
    public string? Color { get; set; }
}

/// <summary>
/// Ağ Haritası uç noktaları: switch panelleri, switch listesi, arama,
/// elle bağlantı düzeltmeleri (ekle / gizle / sil), kutu konumları ve
/// ağ cihazlarının harita grupları. Tüm işlemler kullanıcının erişim
/// kapsamındaki harita verisi (AgHaritaServisi.YukleAsync) üzerinden denetlenir.
/// </summary>
[ApiController]
[Authorize]
[Route("api/[controller]")]
[RequirePermission("network.view")]
public sealed class AgHaritaController(MerkezKontrol.Server.Data.MerkezKontrolDbContext db, AgHaritaServisi servis) : ControllerBase
{
    /// <summary>
    /// The caller's identity name, which may be null. It is passed to YukleAsync to scope the data,
    /// and is stored as an empty string in the Olusturan and Guncelleyen audit fields when absent.
    /// </summary>
    private string? Kullanici => User.Identity?.Name;
    private CancellationToken Ct => HttpContext.RequestAborted;

    /// <summary>
    /// Scope violations return 403 with the message wrapped in ApiResponse; Hata below returns the
    /// same shape as 400.
    /// </summary>
    private IActionResult Red(string mesaj) => StatusCode(StatusCodes.Status403Forbidden, new ApiResponse<string?>(mesaj));
    private IActionResult Hata(string mesaj) => BadRequest(new ApiResponse<string?>(mesaj));

    /// <summary>Tek bir ağ aygıtının paneli.</summary>
    [HttpGet("panel")]
    public async Task<IActionResult> Panel([FromQuery] string ip)
    {
        var veri = await servis.YukleAsync(Kullanici, ct: Ct);
        var ajanlar = await servis.AjanlarAsync(Ct);
        // A missing ip query value becomes an empty string. The resolver is built from the scoped
        // data plus the agent list, and a null panel means the address is unknown or outside
        // scope.
        var panel = servis.Panel(veri, ip ?? "", servis.Cozucu(veri, ajanlar));
        return panel is null
            ? NotFound(new ApiResponse<string?>("Switch bulunamadı ya da erişim kapsamınızda değil."))
            : Ok(panel);
    }

    /// <summary>Erişim kapsamındaki, switch kimliği kaydı bulunan (taranmış)
    /// aygıtların panelleri. Sıralama: konum, sonra ad.</summary>
    [HttpGet("liste")]
    public async Task<IActionResult> Liste([FromQuery] int? tesisId = null)
    {
        var veri = await servis.YukleAsync(Kullanici, tesisId, Ct);
        var ajanlar = await servis.AjanlarAsync(Ct);
        var coz = servis.Cozucu(veri, ajanlar);
        // Only devices whose IP has a switch identity record are listed. The IP match ignores
        // case, and the null-forgiving operator on Panel assumes a panel exists for every such
        // device.
        var taranan = veri.Kimlikler.Select(k => k.SwitchIp).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var liste = veri.Cihazlar
            .Where(c => taranan.Contains(c.IpAddress))
            .Select(c => servis.Panel(veri, c.IpAddress, coz)!)
            .OrderBy(p => p.Konum, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(p => p.Ad, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        return Ok(liste);
    }

    /// <summary>Harita araması. <paramref name="tesisId"/> verilirse sonuç
    /// o tesisle daraltılır.</summary>
    [HttpGet("bul")]
    public async Task<IActionResult> Bul([FromQuery] string ara, [FromQuery] int? tesisId = null)
    {
        var veri = await servis.YukleAsync(Kullanici, tesisId, Ct);
        return Ok(await servis.BulAsync(veri, ara ?? "", Ct));
    }

    /// <summary>Ek uplink/downlink: elle bağlantı ekle. Her iki uç da
    /// kapsamdaki bir ağ cihazı olmalı. Aynı uç çifti için (yön fark
    /// etmeden) var olan elle kayıtlar silinip yerine yenisi yazılır.</summary>
    [HttpPost("baglanti")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> BaglantiEkle([FromBody] BaglantiIstegi istek)
    {
        var veri = await servis.YukleAsync(Kullanici, ct: Ct);
        // Map node keys for devices take the form "c:{Id}", so device 7 must be sent as "c:7". Any
        // other key, or a device outside scope, is rejected.
        var aygitlar = veri.Cihazlar.Select(c => $"c:{c.Id}").ToHashSet();
        if (!aygitlar.Contains(istek.A) || !aygitlar.Contains(istek.B))
            return Red("Bağlantının iki ucu da erişim kapsamınızdaki kayıtlı ağ cihazı olmalıdır.");
        // This runs after the scope check, so an out-of-scope self-link gets 403 rather than 400.
        if (istek.A == istek.B)
            return Hata("Bir cihaz kendisine bağlanamaz.");

        // Rows are matched in both directions and of any Tur. A request for c:1/c:2 therefore also
        // removes a stored c:2/c:1 row, including a "gizle" row for that pair.
        var eski = await db.AgElleBaglantilari.Where(e =>
            (e.ADugum == istek.A && e.BDugum == istek.B) ||
            (e.ADugum == istek.B && e.BDugum == istek.A)).ToListAsync(Ct);
        db.AgElleBaglantilari.RemoveRange(eski);

        db.AgElleBaglantilari.Add(new AgElleBaglantiEntity
        {
            Tur = "ekle",
            ADugum = istek.A,
            BDugum = istek.B,
            APort = Kirp(istek.APort, 64),
            BPort = Kirp(istek.BPort, 64),
            Aciklama = Kirp(istek.Aciklama, 255),
            Olusturan = Kullanici ?? "",
            Olusturma = DateTimeOffset.UtcNow,
        });
        // The removals and the new row are saved together in one SaveChangesAsync call.
        await db.SaveChangesAsync(Ct);
        return Ok();
    }

    /// <summary>Haritadaki bir kenarı gizle. Kenar elle eklenmişse o kayıt
    /// silinir; değilse bir "gizle" kaydı oluşturulur.</summary>
    [HttpPost("gizle")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> BaglantiGizle([FromBody] GizleIstegi istek)
    {
        var veri = await servis.YukleAsync(Kullanici, ct: Ct);
        // The edge is looked up in the map built for this user, in either direction, so only edges
        // the caller can see can be hidden.
        var kenar = veri.Harita.Kenarlar.FirstOrDefault(k =>
            (k.A == istek.A && k.B == istek.B) || (k.A == istek.B && k.B == istek.A));
        if (kenar is null)
            return Red("Bu bağlantı haritanızda yok ya da erişim kapsamınızda değil.");

        // An edge carrying ElleId comes from a stored correction row, which is deleted. If that
        // row is already gone, nothing is removed and the call still returns Ok.
        if (kenar.ElleId is { } eskiId)
        {
            // Elle eklenmiş kenar: kaydın kendisi silinir.
            var eski = await db.AgElleBaglantilari.FindAsync(new object[] { eskiId }, Ct);
            if (eski is not null) db.AgElleBaglantilari.Remove(eski);
        }
        else
        {
            // The hide row copies the edge's own orientation and ports, not the request's A/B
            // order.
            db.AgElleBaglantilari.Add(new AgElleBaglantiEntity
            {
                Tur = "gizle",
                ADugum = kenar.A,
                BDugum = kenar.B,
                APort = Kirp(kenar.APort, 64),
                BPort = Kirp(kenar.BPort, 64),
                Aciklama = Kirp(istek.Aciklama, 255),
                Olusturan = Kullanici ?? "",
                Olusturma = DateTimeOffset.UtcNow,
            });
        }
        await db.SaveChangesAsync(Ct);
        return Ok();
    }

    /// <summary>Elle (ekle ya da gizle) oluşturulmuş bir düzeltme kaydını
    /// sil; kayıt kullanıcının erişim kapsamında olmalı.</summary>
    [HttpDelete("elle/{id:int}")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> ElleSil(int id)
    {
        var veri = await servis.YukleAsync(Kullanici, ct: Ct);
        // The scope check uses the corrections loaded for this user. A row that is in scope but
        // missing from the database by the time of FindAsync yields 404.
        if (veri.Elle.All(e => e.Id != id))
            return Red("Bu düzeltme bulunamadı ya da erişim kapsamınızda değil.");
        var kayit = await db.AgElleBaglantilari.FindAsync(new object[] { id }, Ct);
        if (kayit is null) return NotFound();
        db.AgElleBaglantilari.Remove(kayit);
        await db.SaveChangesAsync(Ct);
        return Ok();
    }

    /// <summary>Haritadaki bir kutunun konumunu kaydet.</summary>
    [HttpPut("konum")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> KonumYaz([FromBody] KonumIstegi istek)
    {
        // NaN and infinite values are rejected before any data is loaded, because they would pass
        // through Math.Clamp unchanged.
        if (!double.IsFinite(istek.X) || !double.IsFinite(istek.Y))
            return Hata("Geçersiz konum.");
        var veri = await servis.YukleAsync(Kullanici, ct: Ct);
        if (!GecerliAnahtarlar(veri).Contains(istek.Anahtar))
            return Red("Bu kutu haritanızda yok ya da erişim kapsamınızda değil.");
        // This is an upsert keyed by Anahtar: an existing row is updated, otherwise a new one is
        // added and then filled in.
        var kayit = await db.AgHaritaKonumlari.FindAsync(new object[] { istek.Anahtar }, Ct);
        if (kayit is null)
            db.AgHaritaKonumlari.Add(kayit = new AgHaritaKonumuEntity { Anahtar = istek.Anahtar });
        // Clamp to the range 0–40000: X = -5 is stored as 0, and 50000 is stored as 40000.
        kayit.X = Math.Clamp(istek.X, 0, 40000);
        kayit.Y = Math.Clamp(istek.Y, 0, 40000);
        kayit.Guncelleyen = Kullanici ?? "";
        kayit.Guncelleme = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(Ct);
        return Ok();
    }

    /// <summary>Tek bir kutunun ya da (anahtar verilmezse) kullanıcı
    /// kapsamındaki tüm kutuların kayıtlı konumunu sil; bir sonraki
    /// yüklemede varsayılan yerleşim kullanılır.</summary>
    [HttpDelete("konum")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> KonumSil([FromQuery] string? anahtar = null)
    {
        var veri = await servis.YukleAsync(Kullanici, ct: Ct);
        var gecerli = GecerliAnahtarlar(veri);
        // Belirli bir anahtar istendiyse ve kapsamda değilse red.
        if (!string.IsNullOrEmpty(anahtar) && !gecerli.Contains(anahtar))
            return Red("Bu kutu haritanızda yok ya da erişim kapsamınızda değil.");
        // A null or empty key means every valid key in the caller's scope. Saved positions for
        // boxes outside the scope stay untouched.
        List<string> silinecek = string.IsNullOrEmpty(anahtar) ? gecerli.ToList() : new() { anahtar };
        var satirlar = await db.AgHaritaKonumlari.Where(k => silinecek.Contains(k.Anahtar)).ToListAsync(Ct);
        db.AgHaritaKonumlari.RemoveRange(satirlar);
        await db.SaveChangesAsync(Ct);
        // The response carries the number of position rows actually deleted, which may be zero.
        return Ok(new ApiResponse<int>(satirlar.Count));
    }

    /// <summary>Bir ağ cihazına harita grubu ata (boş bırakınca grup
    /// kaldırılır).</summary>
    [HttpPut("grup")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> GrupYaz([FromBody] GrupIstegi istek)
    {
        var veri = await servis.YukleAsync(Kullanici, ct: Ct);
        if (veri.Cihazlar.All(c => c.Id != istek.CihazId))
            return Red("Bu cihaz bulunamadı ya da erişim kapsamınızda değil.");
        var cihaz = await db.NetworkDevices.FindAsync(new object[] { istek.CihazId }, Ct);
        if (cihaz is null) return NotFound();
        // Kirp trims before the length check, so a whitespace-only group becomes empty and is
        // stored as null.
        var grup = Kirp(istek.Grup, 128);
        cihaz.HaritaGrubu = grup.Length == 0 ? null : grup;
        await db.SaveChangesAsync(Ct);
        return Ok();
    }

    // --- Yardımcılar ---

    /// <summary>Kullanıcının haritasındaki geçerli kutu anahtarları: her
    /// düğümün kimliği + her düğüm grubunun anahtarı.</summary>
    private static HashSet<string> GecerliAnahtarlar(AgHaritaServisi.Veri veri)
    {
        // Valid keys are every node id plus each node's group key from AgHaritaAnahtari.Grup.
        // Empty group keys are skipped, and duplicates collapse in the set.
        var anahtarlar = veri.Harita.Dugumler.Select(d => d.Id).ToHashSet();
        foreach (var d in veri.Harita.Dugumler)
        {
            var g = AgHaritaAnahtari.Grup(d.TesisId, d.Grup);
            if (g.Length > 0) anahtarlar.Add(g);
        }
        return anahtarlar;
    }

    /// <summary>
    /// Null becomes an empty string, which is then trimmed and cut to at most sinir characters. For
    /// example, "  abcd " with sinir 2 gives "ab".
    /// </summary>
    private static string Kirp(string? s, int sinir)
    {
        s = (s ?? "").Trim();
        return s.Length > sinir ? s[..sinir] : s;
    }

    /// <summary>
    /// Body of a manual link request. A and B are node keys in the "c:{Id}" form, and the port and
    /// description fields are trimmed and truncated before storage.
    /// </summary>
    public sealed class BaglantiIstegi
    {
        public string A { get; set; } = "";
        public string B { get; set; } = "";
        public string APort { get; set; } = "";
        public string BPort { get; set; } = "";
        public string Aciklama { get; set; } = "";
    }

    /// <summary>
    /// Body of a hide request. The endpoints may be given in either order.
    /// </summary>
    public sealed class GizleIstegi
    {
        public string A { get; set; } = "";
        public string B { get; set; } = "";
        public string Aciklama { get; set; } = "";
    }

    /// <summary>
    /// Anahtar is either a node id or a group key as produced by GecerliAnahtarlar, and X/Y are map
    /// coordinates that must be finite.
    /// </summary>
    public sealed class KonumIstegi
    {
        public string Anahtar { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// Body of a group assignment. An empty or whitespace Grup clears the device's map group.
    /// </summary>
    public sealed class GrupIstegi
    {
        public int CihazId { get; set; }
        public string Grup { get; set; } = "";
    }
}
