using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace MerkezKontrol.Server.Security;

/// <summary>
    /// Kimliği doğrulanmış operatör istekleri için salt-okunur MVC eylem filtresi.
    /// Okuma yöntemleri (GET/HEAD/OPTIONS) ve anonim istekler her zaman geçer.
    /// Ürün kaydı yapılmamışsa ya da demo süresi dolmuşsa diğer tüm istekler
    /// 403 ile reddedilir; lisans yüklenince bir sonraki istekten itibaren
    /// işlemler yeniden çalışır.
    /// </summary>
    public sealed class DemoSaltOkunurFiltresi : IAsyncActionFilter
    {
        private readonly LisansServisi _lisans;
        public DemoSaltOkunurFiltresi(LisansServisi lisans) => _lisans = lisans;

        // Bu yollar demo süresi dolsa da çalışmalı: kimlik doğrulama ve
        // lisans yükleme.
        private static readonly string[] HerZamanAcik =
        {
            "/api/auth", "/api/urunlisans"
        };

        public async Task OnActionExecutionAsync(
            ActionExecutingContext ctx, ActionExecutionDelegate next)
        {
            var istek = ctx.HttpContext.Request;
            // Read methods pass before any license check, so an expired demo can still display all
            // data.
            if (HttpMethods.IsGet(istek.Method) ||
                HttpMethods.IsHead(istek.Method) ||
                HttpMethods.IsOptions(istek.Method))
            {
                await next();
                return;
            }

            // Anonim istekleri serbest bırak.
            if (ctx.HttpContext.User?.Identity?.IsAuthenticated != true)
            {
                await next();
                return;
            }

            // Prefix match, so "/api/authx" or "/api/urunlisanslar" would also stay open; new
            // paths starting with these strings are exempt too.
            var path = istek.Path.HasValue ? istek.Path.Value! : "";
            foreach (var p in HerZamanAcik)
                if (path.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                {
                    await next();
                    return;
                }

            // Registration is tested before demo expiry, giving the registration message priority
            // when both apply.
            if (_lisans.KayitGerekli)
            {
                ctx.Result = new ObjectResult(new ApiResponse<string>(
                    "Ürün kaydı yapılmadı. Panel, kayıt tamamlanana kadar kullanılamaz: " +
                    "kayıt ekranındaki formu doldurup e-postanıza gelen kodu girin."))
                { StatusCode = StatusCodes.Status403Forbidden };
                return;
            }

            if (!_lisans.DemoSuresiDoldu)
            {
                await next();
                return;
            }

            // Setting ctx.Result without calling next short-circuits the action, so the handler
            // never runs.
            ctx.Result = new ObjectResult(new ApiResponse<string>(
                $"DEMO sürümünün {30} günlük kullanım hakkı doldu. " +
                $"Panel salt okunur durumda: veriler görülebilir ama işlem yapılamaz. " +
                $"Lisans yüklediğinizde her şey aynen geri açılır (Ayarlar → Ürün Lisansı)."))
            { StatusCode = StatusCodes.Status403Forbidden };
        }
    }
