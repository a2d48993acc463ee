using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.SignalR;

namespace MerkezKontrol.Server.Security;

/// <summary>
    /// SignalR Hub'ında demo salt-okunur filtresi. Kontrol yalnız kimliği
    /// doğrulanmış istemcilere uygulanır; kimliği olmayan çağrılar dokunulmadan
    /// geçer.
    /// Yalnız adı BİLİNEN DEĞİŞTİREN işlemlerden biri olan çağrıları engeller.
    /// Diğer çağrılar etkilenmez.
    /// </summary>
    public sealed class DemoHubFiltresi : IHubFilter
    {
        private readonly LisansServisi _lisans;
        public DemoHubFiltresi(LisansServisi lisans) => _lisans = lisans;

        public async ValueTask<object?> InvokeMethodAsync(
            HubInvocationContext ctx,
            Func<HubInvocationContext, ValueTask<object?>> next)
        {
            // Anonymous hub calls are never blocked here; any rule for them must live elsewhere.
            var kulanici = ctx.Context.User?.Identity?.IsAuthenticated == true
                ? ctx.Context.User.Identity.Name : null;
            if (string.IsNullOrEmpty(kulanici))
                return await next(ctx); // Yalnız giriş yapmış operatörlerin işlemi.

            // Yalnız DEĞİŞTİRİCİ ÇAĞRILAR engellenir.
            if (!IslemLogHubFiltresi.IslemMi(ctx.HubMethodName))
                return await next(ctx);

            // Registration is checked before the demo period, so an unregistered product always
            // gets the registration message even if the trial has also ended.
            if (_lisans.KayitGerekli)
                throw new HubException("Ürün kaydı yapılmadı. Panel, kayıt tamamlanana kadar "
                    + "kullanılamaz.");
            // Registered and still within the demo period: the call runs normally.
            if (!_lisans.DemoSuresiDoldu)
                return await next(ctx);

            // HubException text reaches the client as the error message, unlike other exceptions
            // whose details SignalR hides by default.
            throw new HubException(
                $"DEMO sürümünün {30} günlük kullanım hakkı doldu. " +
                $"Panel salt okunur durumda. Lisans yükleyince bu işlem yeniden çalışır " +
                $"(Ayarlar → Ürün Lisansı).");
        }
    }
