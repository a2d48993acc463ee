/*
 * Asks the server whether an agent needs user consent and, only when it does and none is on
 * record, requests it over the hub and waits for the matching answer. The handler is attached
 * before the request is sent so an early reply is not missed, and finally detaches it on every
 * path. The third Sonuc value is false only when no computer was given or no consent round was
 * needed.
 */
using System.Net.Http.Json;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// KVKK onay istemci akisi: gerekiyorsa makinedeki kullanicidan hub uzerinden
/// onay ister ve cevabi en fazla 90 saniye bekler.
/// </summary>
public sealed class KvkkOnayAkisi
{
    public sealed record Sonuc(bool Ok, string Mesaj, bool OnayGerekiyordu);

    private static readonly TimeSpan CevapSuresi = TimeSpan.FromSeconds(90);

    private readonly ServerApiClient _api;
    private readonly HubConnectionService _hub;

    public KvkkOnayAkisi(ServerApiClient api, HubConnectionService hub)
    {
        _api = api;
        _hub = hub;
    }

    public async Task<Sonuc> OnayAlAsync(string agentId, string isteyen, Action? bekleniyorBildir = null)
    {
        if (string.IsNullOrWhiteSpace(agentId))
            return new Sonuc(false, "Bilgisayar seçilmedi.", false);

        OnayKontrolDto? durum;
        try
        {
            durum = await _api.Create().GetFromJsonAsync<OnayKontrolDto>("api/DeviceGroup/check-consent/" + agentId);
        }
        catch (Exception ex)
        {
            return new Sonuc(false, "Onay durumu sorulamadı: " + HataCevirici.Turkce(ex), true);
        }

        // A null reply is treated like no consent needed, so the caller proceeds.
        if (durum is null || !durum.NeedsConsent || durum.HasConsent) return new Sonuc(true, "", false);

        var bagli = await _hub.ConnectAsync();
        if (!bagli)
            return new Sonuc(false, "Sunucuya bağlanılamadı" + (string.IsNullOrEmpty(_hub.SonHata) ? "." : ": " + _hub.SonHata), true);

        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
        // that raises the hub event.
        var bekleyen = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string, bool> isleyici = (gelenAjan, onaylandi) =>
        {
            // Replies for other agents are ignored; TrySetResult lets repeated replies pass
            // without throwing and keeps the first.
            if (gelenAjan != agentId) return;
            bekleyen.TrySetResult(onaylandi);
        };
        _hub.OnUserConsentResponse += isleyici;

        try
        {
            await _hub.RequestUserConsent(agentId, isteyen);
            bekleniyorBildir?.Invoke();
            // Whichever task finishes first decides; if the delay wins, the request is reported as
            // unanswered.
            var zaman = await Task.WhenAny(bekleyen.Task, Task.Delay(CevapSuresi));
            if (zaman != bekleyen.Task)
                return new Sonuc(false, "Makinedeki kullanıcıdan cevap gelmedi (90 saniye). Bilgisayar kapalı olabilir ya da kullanıcı başında değil.", true);

            var onay = await bekleyen.Task;
            return onay
                ? new Sonuc(true, "", true)
                : new Sonuc(false, "Makinedeki kullanıcı bağlantıyı reddetti.", true);
        }
        catch (Exception ex)
        {
            return new Sonuc(false, HataCevirici.Turkce(ex), true);
        }
        finally
        {
            _hub.OnUserConsentResponse -= isleyici;
        }
    }

    private sealed class OnayKontrolDto
    {
        public bool NeedsConsent { get; set; }
        public bool HasConsent { get; set; }
        public List<string>? Groups { get; set; }
    }
}
