/*
 * Sends ticket notifications and serves per-priority SLA targets for the ticket controller.
 * TalepSahibineBildirAsync mails the requester when a ticket reaches a resolved, closed or
 * in-progress status. BildirAsync texts on-call staff for urgent new tickets and emails on-call
 * staff, facility recipients and the assignee. Both methods catch every exception and only log a
 * warning, so a failed send never fails the calling request. SLA hours come from AppSettings, with
 * per-priority defaults used when a setting is missing or invalid.
 */
using System.Net;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using MerkezKontrol.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers
{
    public sealed partial class TalepController
    {
        /// <summary>
        /// Talep sahibine durum bildirimi gönderir (çözüldü/kapandı ya da işleme alındı).
        /// "TalepSahibiBildirim" ayarı kapalıysa ya da tesiste talep geri bildirimi kapatılmışsa gönderilmez.
        /// </summary>
        private async Task TalepSahibineBildirAsync(TalepEntity talep, string eskiDurum)
        {
            try
            {
                // A null email becomes empty, and an address without '@' ends the method before
                // any database query runs.
                var adres = (talep.RequesterEmail ?? "").Trim();
                if (adres.Length == 0 || !adres.Contains('@')) return;

                // FindAsync looks the setting up by primary key. A missing row, or any value other
                // than "true" (case-insensitive), turns requester notifications off.
                var ayar = await _db.AppSettings.FindAsync(["TalepSahibiBildirim"], HttpContext.RequestAborted);
                if (ayar == null || !ayar.Value.Equals("true", StringComparison.OrdinalIgnoreCase)) return;

                if (talep.FacilityId.HasValue)
                {
                    var tesisId = talep.FacilityId.Value;
                    // null (hiç ayarlanmamış) açık sayılır; yalnız false (açıkça kapatılmış) engeller.
                    var yayindaMi = await _db.Facilities.AsNoTracking()
                        .Where(f => f.Id == tesisId)
                        .Select(f => f.TalepGeriBildirim)
                        .FirstOrDefaultAsync(HttpContext.RequestAborted);
                    // yayindaMi is a bool?, so a facility row that doesn't exist also yields null
                    // and is treated as enabled, just like an unset flag.
                    if (yayindaMi == false)
                        return;
                }

                string konu;
                string govde;
                // Çözüldü/Kapandı ve İşlemde durumlarında e-posta gider; diğerlerinde gitmez.
                if (talep.Status is "Çözüldü" or "Kapandı")
                {
                    // Both final statuses use the same subject. The body shows the actual status
                    // lowercased, for example "kapandı".
                    konu = "Talebiniz çözüldü: " + talep.No;
                    govde = $"<p>Merhaba,</p><p><b>{talep.No}</b> numaralı talebiniz " +
                            $"<b>{WebUtility.HtmlEncode(talep.Status.ToLowerInvariant())}</b> olarak kapatıldı.</p>" +
                            $"<p><b>Konu:</b> {WebUtility.HtmlEncode(talep.Title)}</p>" +
                            (string.IsNullOrWhiteSpace(talep.Resolution)
                                ? ""
                                : "<p><b>Yapılan işlem:</b> " + WebUtility.HtmlEncode(talep.Resolution) + "</p>") +
                            "<p>Sorun devam ediyorsa bu iletiyi yanıtlayın ya da talep numarasıyla Bilgi İşlem'e bildirin.</p>";
                }
                else if (talep.Status == "İşlemde")
                {
                    konu = "Talebiniz işleme alındı: " + talep.No;
                    // When AssignedTo is set, the assignee name is added in parentheses before the
                    // closing period.
                    govde = "<p>Merhaba,</p><p><b>" + talep.No + "</b> numaralı talebiniz işleme alındı" +
                            (string.IsNullOrWhiteSpace(talep.AssignedTo) ? "." : " (" + WebUtility.HtmlEncode(talep.AssignedTo) + ").") +
                            "</p><p><b>Konu:</b> " + WebUtility.HtmlEncode(talep.Title) + "</p>";
                }
                else
                    return;

                // The requester is the only recipient, and the mail is sent under the "Talep"
                // category.
                await _eposta.SendAsync(new List<string> { adres }, konu, govde, "Talep");
            }
            catch (Exception ex)
            {
                // Any failure, including a cancelled request, is logged with the ticket number and
                // swallowed.
                _log.LogWarning(ex, "[TALEP] Talep sahibine bildirim gönderilemedi: {No}", talep.No);
            }
        }

        /// <summary>Bildirim: nöbetçiler (SMS ve e-posta), tesis alıcıları ve üstlenen kullanıcının e-postası.</summary>
        private async Task BildirAsync(TalepEntity talep, string olay)
        {
            try
            {
                // This check is case-sensitive and needs exactly "true", unlike the requester
                // setting above. A missing row also disables notifications.
                var ayar = await _db.AppSettings.FindAsync(["TalepBildirimAcik"], HttpContext.RequestAborted);
                if (ayar?.Value != "true") return;

                // The on-call list is fetched once and used for both the SMS and the email
                // recipients.
                var nobetciler = await _nobet.SuAnNobettekilerAsync(talep.FacilityId, HttpContext.RequestAborted);

                // Acil ve Yüksek öncelikte nöbetçilere anında SMS gider.
                bool anindaBildirimVar = talep.Priority is "Acil" or "Yüksek";

                // Yalnız yeni talep olayında SMS gönderilir
                if (anindaBildirimVar && olay.StartsWith("Yeni talep", StringComparison.OrdinalIgnoreCase))
                {
                    // SMS goes out only for Acil or Yüksek priority when the event text starts
                    // with "Yeni talep", ignoring case. For example, an Acil ticket being updated
                    // sends no SMS.
                    var nobetciTelleri = NobetServisi.Telefonlar(nobetciler);
                    if (nobetciTelleri.Count > 0)
                        await _sms.GonderAsync(
                            nobetciTelleri,
                            $"Merkez Kontrol {talep.Priority} talep {talep.No}: {talep.Title} ({talep.MachineName})",
                            "talep",
                            HttpContext.RequestAborted);
                }

                var mail = await _eposta.GetMailSettingsAsync();
                // Without an SMTP host, the email part is skipped. Any SMS has already been sent
                // by this point.
                if (string.IsNullOrEmpty(mail.Host)) return;

                // E-posta hedefleri: tesisin alıcıları + üstlenen kullanıcı + nöbetçiler
                var hedef = await _tesisBildirim.AlicilarAsync(
                    string.IsNullOrWhiteSpace(talep.AgentId) ? null : talep.AgentId,
                    HttpContext.RequestAborted);
                // A blank AgentId is passed as null. The addresses are copied into a list so they
                // can be added to.
                var adresler = hedef.Adresler.ToList();

                // Talebin üstlendiği kullanıcının kendi e-postası da eklenir (varsa)
                if (!string.IsNullOrWhiteSpace(talep.AssignedTo))
                {
                    // The lookup matches the username exactly and takes the first user with a
                    // non-empty email.
                    var kendiEmail = await _db.AppUsers.AsNoTracking()
                        .Where(u => u.Username == talep.AssignedTo && u.Email != "")
                        .Select(u => u.Email)
                        .FirstOrDefaultAsync(HttpContext.RequestAborted);
                    // Contains uses the default case-sensitive comparison. Case-insensitive
                    // de-duplication happens only in the on-call merge below.
                    if (!string.IsNullOrWhiteSpace(kendiEmail) && !adresler.Contains(kendiEmail))
                        adresler.Add(kendiEmail);
                }

                // Nöbetçilerin e-postaları eklenir (tekrarlar atılır)
                var nobetMailler = NobetServisi.Adresler(nobetciler);
                // On-call addresses are put first, so the case-insensitive Distinct keeps their
                // spelling. For example, on-call "A@x" plus facility "a@x" leaves only "A@x".
                if (nobetMailler.Count > 0)
                    adresler = nobetMailler.Concat(adresler).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                // If no recipients remain, nothing is sent.
                if (adresler.Count == 0) return;

                var tesis = string.IsNullOrEmpty(hedef.TesisAdi) ? "" : hedef.TesisAdi;

                // Every ticket field is HTML-encoded. A blank assignee shows a dash, and the
                // resolution paragraph appears only when a resolution exists.
                var govde = $@"
<div style='font-family:Segoe UI,Tahoma,sans-serif; max-width:600px;'>
  <h3 style='color:#1f2937;'>{WebUtility.HtmlEncode(olay)}: {WebUtility.HtmlEncode(talep.No)}</h3>
  <table cellpadding='6' style='border-collapse:collapse; font-size:14px;'>
    <tr><td>Başlık</td><td><b>{WebUtility.HtmlEncode(talep.Title)}</b></td></tr>
    <tr><td>Tesis</td><td>{WebUtility.HtmlEncode(tesis)}</td></tr>
    <tr><td>Bilgisayar</td><td>{WebUtility.HtmlEncode(talep.MachineName)}</td></tr>
    <tr><td>Kategori / Öncelik</td><td>{WebUtility.HtmlEncode(talep.Category)} / <b>{WebUtility.HtmlEncode(talep.Priority)}</b></td></tr>
    <tr><td>Durum</td><td><b>{WebUtility.HtmlEncode(talep.Status)}</b></td></tr>
    <tr><td>Talep eden</td><td>{WebUtility.HtmlEncode(talep.Requester)} {WebUtility.HtmlEncode(talep.RequesterPhone)}</td></tr>
    <tr><td>Üstlenen</td><td>{(string.IsNullOrWhiteSpace(talep.AssignedTo) ? "—" : WebUtility.HtmlEncode(talep.AssignedTo))}</td></tr>
  </table>
  <p style='white-space:pre-wrap; font-size:13px; color:#374151;'>{WebUtility.HtmlEncode(talep.Description)}</p>
  {(string.IsNullOrWhiteSpace(talep.Resolution) ? "" : "<p style='font-size:13px;'><b>Çözüm:</b> " + WebUtility.HtmlEncode(talep.Resolution) + "</p>")}
</div>";
                // The subject joins the facility name with the event, ticket number and title
                // through TesisBildirimServisi.Konu.
                await _eposta.SendAsync(adresler, TesisBildirimServisi.Konu(tesis, $"{olay}: {talep.No} — {talep.Title}"), govde, "Talep");
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "[TALEP] Bildirim gönderilemedi: {No}", talep.No);
            }
        }

        /// <summary>
        /// These lists hold the exact Turkish values that the code compares against, such as
        /// "İşlemde" and "Çözüldü" in the notification methods above.
        /// </summary>
        public static readonly string[] Durumlar = ["Yeni", "İşlemde", "Beklemede", "Çözüldü", "Kapandı"];
        public static readonly string[] Oncelikler = ["Düşük", "Normal", "Yüksek", "Acil"];
        public static readonly string[] Kategoriler = ["Donanım", "Yazılım", "Ağ", "Yazıcı", "Kullanıcı/Yetki", "Diğer"];

        // SLA hedef süreleri (saat), önceliğe göre; ayar anahtarı ve varsayılan değer
        public static readonly Dictionary<string, (string Key, int VarsayilanSaat)> SlaAyarlari = new()
        {
            ["Acil"]   = ("TicketSlaAcil", 4),
            ["Yüksek"] = ("TicketSlaYuksek", 8),
            ["Normal"] = ("TicketSlaNormal", 24),
            ["Düşük"]  = ("TicketSlaDusuk", 72),
        };

        /// <summary>Talebin başlıca alanlarını tek satırlık özet olarak verir.</summary>
        private static string Ozetle(TalepEntity t) =>
            $"Durum={t.Status} Öncelik={t.Priority} Kategori={t.Category} Üstlenen={t.AssignedTo} " +
            $"Başlık={t.Title} Çözüm={t.Resolution}";

        /// <summary>
        /// A single query loads all four SLA keys, and the result maps each priority name to its
        /// hour target.
        /// </summary>
        private async Task<Dictionary<string, int>> SlaSaatleriAsync()
        {
            var anahtarlar = SlaAyarlari.Values.Select(v => v.Key).ToList();
            var kayitli = await _db.AppSettings.AsNoTracking()
                .Where(s => anahtarlar.Contains(s.Key))
                .ToDictionaryAsync(s => s.Key, s => s.Value, HttpContext.RequestAborted);

            var sonuc = new Dictionary<string, int>();
            foreach (var (oncelik, (key, varsayilan)) in SlaAyarlari)
            {
                // A stored value is used only when it parses as a positive integer. For example,
                // "6" for TicketSlaAcil gives 6, while "0" or "abc" falls back to 4.
                sonuc[oncelik] = kayitli.TryGetValue(key, out var v)
                    && int.TryParse(v, out var saat) && saat > 0 ? saat : varsayilan;
            }
            return sonuc;
        }

        /// <summary>Önceliklere göre SLA hedef sürelerini (saat) döndürür.</summary>
        [HttpGet("sla")]
        public async Task<IActionResult> Sla()
        {
            // Returns the priority-to-hours map, for example Acil 4, Yüksek 8, Normal 24, Düşük 72
            // when nothing is configured.
            var slaSaatleri = await SlaSaatleriAsync();
            return Ok(slaSaatleri);
        }

        /// <summary>
        /// Title is the only non-nullable field. RequesterEmail is optional and defaults to null.
        /// </summary>
        public record TalepIstek(
            int? FacilityId,
            string? AgentId,
            string? MachineName,
            string Title,
            string? Description,
            string? Category,
            string? Priority,
            string? Requester,
            string? RequesterPhone,
            string? AssignedTo,
            string? RequesterEmail = null);

        public partial record GuncelleIstek(
            string? Title,
            string? Description,
            string? Category,
            string? Priority,
            string? Status,
            string? AssignedTo,
            string? Resolution,
            int? FacilityId,
            string? Requester,
            string? RequesterPhone,
            string? RequesterEmail = null);
    }
}
