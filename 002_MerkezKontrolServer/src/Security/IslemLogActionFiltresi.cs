using System.Security.Claims;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Mvc.Filters;

namespace MerkezKontrol.Server.Security;

    /// <summary>
    /// API denetim kaydı filtresi. Her uç noktaya ayrı kayıt kodu yazmak yerine
    /// başarılı yazma isteklerini tek yerde eyleme çevirip deftere yazar.
    /// Yalnız YAZMA yöntemleri (POST/PUT/DELETE/PATCH) kayda geçer - GET'ler
    /// (sayfa açılması vb.) kaydedilmez.
    /// </summary>
    public sealed class IslemLogActionFiltresi : IAsyncActionFilter
    {
        private static readonly HashSet<string> YazmaYontemleri = new(StringComparer.OrdinalIgnoreCase)
            { "POST", "PUT", "PATCH", "DELETE" };

        // Kayda geçmeyen eylemler: oturum açma/kapama, ajan yoklaması ve benzeri gürültü
        private static readonly HashSet<string> Haric = new(StringComparer.OrdinalIgnoreCase) {
            "Auth.Login", "Auth.Logout", "Auth.Refresh", "Auth.IkiAdimliDogrula",
            "Agents.Heartbeat", "Agents.Inventory", "Tercih.Yaz", "Misafir.Kapat",
            "AgHarita.KonumYaz",
        };

        private static readonly Dictionary<string, string> Kumeler = new(StringComparer.OrdinalIgnoreCase) {
            ["Agents"] = "Bilgisayar", ["AgentTag"] = "Bilgisayar", ["AutoShutdown"] = "Bilgisayar",
            ["ComponentKunye"] = "Bilgisayar", ["Masaustu"] = "Bilgisayar", ["Deployment"] = "Bilgisayar",
            ["DosyaDagitim"] = "Bilgisayar",
            ["SoftwarePackage"] = "Yazılım", ["Lisans"] = "Yazılım",
            ["Users"] = "Kullanıcı", ["AdUser"] = "Kullanıcı", ["Roles"] = "Kullanıcı",
            ["Alert"] = "Kural", ["WebFilter"] = "Kural", ["UsbPolitika"] = "Kural",
            ["UygulamaEngel"] = "Kural", ["DeviceGroup"] = "Kural", ["IpGroup"] = "Kural",
            ["Tesis"] = "Tesis", ["Talep"] = "Talep",
            ["OturumKaydi"] = "Oturum", ["SessionLog"] = "Oturum", ["Messages"] = "Bilgisayar",
        };

        // Ayrıntıya alınacak parametre adları - ağır/gizli gövdeler HARİÇ
        private static readonly string[] AyrintiAdlari =
            { "id", "ad", "name", "baslik", "title", "mesaj", "message", "komut", "command",
              "paketId", "packageId", "hedef", "target", "yol", "path", "durum", "status" };

        private readonly IslemLogServisi _log;
        public IslemLogActionFiltresi(IslemLogServisi log) => _log = log;

        public async Task OnActionExecutionAsync(ActionExecutingContext ctx, ActionExecutionDelegate next)
        {
            // The action runs first so its outcome decides whether anything is logged; this filter
            // never blocks a request.
            var sonuc = await next();   // önce uç nokta (controller action) çalışsın
            try
            {
                var ctx2 = ctx.HttpContext;
                if (!YazmaYontemleri.Contains(ctx2.Request.Method)) return;
                if (ctx2.User?.Identity?.IsAuthenticated != true) return; // anonim istek operatör işlemi değil

                // Durum kodu: eylem sonucundan, yoksa yanıttan
                int durum = (sonuc.Result as Microsoft.AspNetCore.Mvc.Infrastructure.IStatusCodeActionResult)
                            ?.StatusCode ?? ctx2.Response.StatusCode;
                if (durum >= 400) return;                // reddedilen istek eylem olarak sayılmaz
                // An unhandled exception means the action failed even if the status code still
                // reads 200.
                if (sonuc.Exception != null && !sonuc.ExceptionHandled) return; // fırlatılıp dış filtreye düşeceği için
                // Endpoints or hub code that wrote their own entry mark the request, so this check
                // keeps one entry per action.
                if (IslemLogServisi.IstektePYazildiMi(ctx2)) return; // hub/uçnokta zaten defterlemiş - çift satır vermesin

                var controller = ctx.RouteData.Values["controller"]?.ToString() ?? "";
                var action = ctx.RouteData.Values["action"]?.ToString() ?? "";
                if (controller.Length == 0) return;
                // Keys are "Controller.Action" with route names, compared ignoring case.
                if (Haric.Contains($"{controller}.{action}")) return;

                Kumeler.TryGetValue(controller, out var kume);
                // Controllers missing from Kumeler fall into the "Sistem" group.
                kume ??= "Sistem";
                string eylem = $"{controller.ToLowerInvariant()}.{action.ToLowerInvariant()}";

                // Ajanı uç nokta (controller action) parametresinden al
                string? ajanId = null;
                // The first non-empty string among these names wins; numeric or other-typed agent
                // ids are ignored.
                foreach (var ad in new[] { "agentId", "ajanId" })
                    if (ctx.ActionArguments.TryGetValue(ad, out var v) && v is string s && s.Length > 0) { ajanId = s; break; }

                // Ayrıntı: seçili parametreler, okunur biçimde
                var parcalar = new List<string>();
                foreach (var (ad, deger) in ctx.ActionArguments)
                {
                    // Only whitelisted names are taken, keeping request bodies and secret fields
                    // out of the log.
                    if (deger == null || !AyrintiAdlari.Contains(ad, StringComparer.OrdinalIgnoreCase)) continue;
                    var d = deger.ToString() ?? "";
                    // Values over 120 characters, typically an object's type name or a large
                    // string, are left out rather than cut.
                    if (d.Length == 0 || d.Length > 120) continue;
                    parcalar.Add($"{ad}={d}");
                }
                // With no usable parameters the method and path still say what happened, e.g.
                // "DELETE /api/roles/5".
                string? ayrinti = parcalar.Count > 0 ? string.Join(", ", parcalar) : $"{ctx2.Request.Method} {ctx2.Request.Path}";

                // A failing write is swallowed below; the action's response is already set and
                // must not change.
                await _log.YazAsync(eylem, kume, ajanId, null, ayrinti, null, null, "ok", null, null);
            }
            catch { /* denetim defteri hiçbir zaman asıl işlemi bozmasın */ }
        }
    }
