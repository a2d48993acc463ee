/*
 * Builds a ticket statistics report for a chosen number of days, optionally narrowed to one
 * facility and always limited to the facilities the caller may see. One query loads every ticket
 * created or closed in the period plus every still-open ticket, projected to a few columns. All
 * counts, averages, overdue lists and distributions are then computed in memory from that list.
 * SLA targets per priority come from SlaSaatleriAsync and are compared with hours since creation,
 * or hours until closing.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

public sealed partial class TalepController : ControllerBase
{
    [HttpGet("istatistik")]
    public async Task<IActionResult> Istatistik([FromQuery] int? tesisId, [FromQuery] int gun = 90)
    {
        // Zaman aralığı — varsayılan son 3 ay (90 gün); 1 gün ile 3 yıl arasına sıkıştırılır.
        gun = Math.Clamp(gun, 1, 365 * 3);
        // Period start in UTC; for example gun=90 covers everything from 90 days before now.
        var donemBasi = DateTimeOffset.UtcNow.AddDays(-gun);

        // A null result switches the facility filter below off. Otherwise only tickets whose
        // FacilityId is in the set pass, so tickets without a facility are left out.
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);

        var q = _db.Talepler.AsNoTracking()
            .Where(t => izinli == null || (t.FacilityId != null && izinli.Contains(t.FacilityId.Value)));
        // Applied on top of the permission filter, so asking for a facility outside the allowed
        // set gives an empty report rather than extra data.
        if (tesisId.HasValue) q = q.Where(t => t.FacilityId == tesisId.Value);

        // Dönem + tüm "açık" ticket'lar (en eski bile olsa listede bekler).
        string[] acikDurumlar = ["Yeni", "İşlemde", "Beklemede"];
        // The loaded set is the union of the three groups derived later (open, created in the
        // period, closed in the period), so each group is filtered from the list without another
        // query.
        q = q.Where(t => t.CreatedAt >= donemBasi || acikDurumlar.Contains(t.Status)
            || (t.ClosedAt != null && t.ClosedAt >= donemBasi));

        // The projection keeps only the fields the report uses and runs the query once, honouring
        // request cancellation.
        var list = await q.Select(t => new
        {
            t.Id,
            t.No,
            t.FacilityId,
            t.Status,
            t.Priority,
            t.Category,
            t.AssignedTo,
            t.CreatedAt,
            t.ClosedAt,
            t.Title,
            t.MachineName,
        }).ToListAsync(HttpContext.RequestAborted);

        // Every facility name is loaded, not just the permitted ones, and is used only to label
        // facility IDs in the output. Unknown IDs become a dash or null.
        var tesisAdlari = await _db.Facilities.AsNoTracking()
            .ToDictionaryAsync(f => f.Id, f => f.Name, HttpContext.RequestAborted);

        var slaHedef = await SlaSaatleriAsync();
        var simdi = DateTimeOffset.UtcNow;

        // Open is decided by status name, while closed is decided by ClosedAt, so a ticket can
        // fall into both groups.
        var acik = list.Where(t => acikDurumlar.Contains(t.Status)).ToList();
        var donemde = list.Where(t => t.CreatedAt >= donemBasi).ToList();
        var kapanan = list.Where(t => t.ClosedAt != null && t.ClosedAt >= donemBasi).ToList();

        // Onarım süreleri (saat, CreatedAt → ClosedAt arası) — dönemde kapananlar, sıralı.
        var sureler = kapanan
            .Select(t => (t.ClosedAt!.Value - t.CreatedAt).TotalHours)
            .Where(s => s >= 0)
            .OrderBy(s => s)
            .ToList();
        // The durations were sorted ascending and had negative values dropped, and the median
        // below depends on that order.
        double? ortSure = sureler.Count > 0 ? Math.Round(sureler.Average(), 1) : null;
        // Median example: for [2, 3, 5, 9] the count is even, so indexes 1 and 2 are averaged,
        // giving 4.0. For an odd count the middle element is taken.
        double? medSure = sureler.Count > 0
            ? Math.Round(sureler.Count % 2 == 1
                ? sureler[sureler.Count / 2]
                : (sureler[sureler.Count / 2 - 1] + sureler[sureler.Count / 2]) / 2d, 1)
            : null;

        // SLA hedefini aşan açık ticket'lar — en çok aşan önce.
        var sureUzayanlar = acik.Select(t => new
        {
            t.Id,
            t.No,
            t.Title,
            t.Status,
            t.Priority,
            t.AssignedTo,
            t.MachineName,
            t.CreatedAt,
            t.FacilityId,
            GecenSaat = (int)(simdi - t.CreatedAt).TotalHours,
            HedefSaat = t.Priority != null && slaHedef.TryGetValue(t.Priority, out var hs) ? hs : int.MaxValue,
        })
            .Where(t => t.GecenSaat > t.HedefSaat)
            .OrderByDescending(t => t.GecenSaat - t.HedefSaat)
            .ToList();

        // A closed ticket counts as on time only when its priority has a target and it closed
        // within that many hours. Closed tickets without a target still count toward the rate's
        // denominator. Likewise, open tickets without a target get int.MaxValue and never appear
        // as overdue.
        var slaIcinde = kapanan.Count(t =>
            t.Priority != null
            && slaHedef.TryGetValue(t.Priority, out var hs)
            && (t.ClosedAt!.Value - t.CreatedAt).TotalHours <= hs);

        // Aylık açılan/kapanan sayıları (en fazla 12 ay).
        var aylik = new List<object>();
        var ayBasi = new DateTimeOffset(simdi.Year, simdi.Month, 1, 0, 0, 0, TimeSpan.Zero);
        // Buckets are one per 30 days, kept between 1 and 12: gun=90 gives 3, gun=20 gives 1, and
        // gun=1095 gives 12.
        var aySayisi = Math.Min(12, Math.Max(1, gun / 30));
        // Counting down emits the oldest month first and ends with the current month, which may be
        // partial and starts at the UTC month start.
        for (var ay = aySayisi - 1; ay >= 0; ay--)
        {
            var bas = ayBasi.AddMonths(-ay);
            var bit = bas.AddMonths(1);
            aylik.Add(new
            {
                Ay = bas.ToString("yyyy-MM"),
                Acilan = list.Count(t => t.CreatedAt >= bas && t.CreatedAt < bit),
                Kapanan = list.Count(t => t.ClosedAt != null && t.ClosedAt >= bas && t.ClosedAt < bit),
            });
        }

        // Rate example: 7 on-time out of 9 closed gives round(77.8) = 78; with nothing closed the
        // rate is null. A technician's average covers only tickets closed in the period and is
        // null if there are none. The overdue list is capped at 50 rows. Machines are listed only
        // with at least three tickets created in the period, top 20.
        return Ok(new
        {
            Gun = gun,
            DonemdeAcilan = donemde.Count,
            DonemdeKapanan = kapanan.Count,
            Acik = acik.Count,
            OrtalamaCozumSaati = ortSure,
            OrtancaCozumSaati = medSure,
            ZamanindaKapanan = slaIcinde,
            ZamanindaOran = kapanan.Count > 0 ? (int?)(int)Math.Round(100d * slaIcinde / kapanan.Count) : null,
            GecikenSayisi = sureUzayanlar.Count,
            Sla = slaHedef,
            DurumDagilimi = list.GroupBy(t => t.Status).Select(g => new { Ad = g.Key, Sayi = g.Count() }).OrderByDescending(x => x.Sayi),
            OncelikDagilimi = acik.GroupBy(t => t.Priority).Select(g => new { Ad = g.Key, Sayi = g.Count() }).OrderByDescending(x => x.Sayi),
            KategoriDagilimi = donemde.GroupBy(t => t.Category).Select(g => new { Ad = g.Key, Sayi = g.Count() }).OrderByDescending(x => x.Sayi),
            TesisDagilimi = donemde.GroupBy(t => t.FacilityId).Select(g => new
            {
                Ad = g.Key != null && tesisAdlari.TryGetValue(g.Key.Value, out var n) ? n : "—",
                Sayi = g.Count(),
                Acik = g.Count(t => acikDurumlar.Contains(t.Status)),
            }).OrderByDescending(x => x.Sayi),
            TeknisyenDagilimi = list.Where(t => !string.IsNullOrWhiteSpace(t.AssignedTo)).GroupBy(t => t.AssignedTo).Select(g => new
            {
                Ad = g.Key,
                Acik = g.Count(t => acikDurumlar.Contains(t.Status)),
                Kapattigi = g.Count(t => t.ClosedAt != null && t.ClosedAt >= donemBasi),
                OrtalamaSaat = g.Any(t => t.ClosedAt != null && t.ClosedAt >= donemBasi)
                    ? Math.Round(g.Where(t => t.ClosedAt != null && t.ClosedAt >= donemBasi)
                        .Average(t => (t.ClosedAt!.Value - t.CreatedAt).TotalHours), 1)
                    : (double?)null,
            }).OrderByDescending(x => x.Acik).ThenByDescending(x => x.Kapattigi),
            Aylik = aylik,
            Gecikenler = sureUzayanlar.Take(50).Select(t => new
            {
                t.Id,
                t.No,
                t.Title,
                t.Status,
                t.Priority,
                t.AssignedTo,
                t.MachineName,
                t.CreatedAt,
                t.GecenSaat,
                t.HedefSaat,
                TesisAdi = t.FacilityId != null && tesisAdlari.TryGetValue(t.FacilityId.Value, out var tn) ? tn : null,
            }),
            TekrarlayanMakineler = donemde.Where(t => !string.IsNullOrWhiteSpace(t.MachineName)).GroupBy(t => t.MachineName).Where(g => g.Count() >= 3).Select(g => new { Ad = g.Key, Sayi = g.Count() }).OrderByDescending(x => x.Sayi).Take(20),
        });
    }
}
