/*
 * Shows a live table of connections that are open right now from the panel to a computer, and lets
 * an operator drop one and optionally block the same person from reconnecting for a while. The
 * table is drawn by a hand-written BuildRenderTree from four pieces of state: the loaded list, the
 * row being confirmed, the row being dropped and the loading flag. YukleAsync fetches the list
 * from the API. It runs on first load, on every remote-session event from the hub, every 15
 * seconds from a timer, from the Refresh button and after each drop. Initialization subscribes to
 * the hub and starts the timer only for users allowed to view sessions; Dispose undoes both.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Components.Shared;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// Aktif bağlantılar: panelden o an bir istemciye bağlı olan herkes (kim, hangi bilgisayar,
/// hangi adres, ne zamandan beri), zorla bağlantıyı kesme ve geçici yeniden bağlanma engeli.
/// Tabloyu hub ve periyodik yenileme canlı tutar.
/// </summary>
[Route("/aktif-baglantilar")]
[AktifBaglantilar.EtkilesimliSunucu]
public class AktifBaglantilar : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected by the Blazor container before any lifecycle method runs, so the default!
    /// placeholders are never read.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private HubConnectionService HubService { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// Null means the first load has not finished yet, and the table shows "Yükleniyor...". An
    /// empty list shows the "nobody connected" message instead.
    /// </summary>
    private List<BaglantiDto>? _liste;
    /// <summary>
    /// True while YukleAsync is fetching. It both disables the Refresh button and makes overlapping
    /// calls from the timer, the hub or a click return immediately.
    /// </summary>
    private bool _yukleniyor;
    /// <summary>
    /// Block length in minutes sent with a drop, where 0 means drop only. It is bound to the
    /// dialog's select, whose options are 0, 15, 30, 60, 240 and 1440.
    /// </summary>
    private int _engelDakika = 30;
    private string _sebep = "";
    /// <summary>
    /// BaglantiId of the row whose drop request is in flight. That row's button is disabled and
    /// reads "Kesiliyor..." until the request ends.
    /// </summary>
    private string? _kesiliyor;
    /// <summary>
    /// Row whose confirmation dialog is open; setting it back to null closes the dialog.
    /// </summary>
    private BaglantiDto? _kesilecek;
    private System.Threading.Timer? _zamanlayici;
    /// <summary>
    /// Set by Dispose so that an initialization still awaiting its first load does not start a
    /// timer afterwards.
    /// </summary>
    private bool _kapatildi;

    /// <summary>
    /// Filled from the API's JSON by GetFromJsonAsync. Misafir marks a guest connection and Kendisi
    /// marks the current user's own connection; both change the labels and the dialog warnings.
    /// </summary>
    public sealed record BaglantiDto(string AgentId, string MakineAdi, string BaglantiId,
        string Tur, string Kullanici, string GorunenAd, bool Misafir, string Ip,
        DateTime Baslangic, DateTime SonEtkinlik, bool Kendisi);
    /// <summary>
    /// Only the Mesaj field of a successful drop response is read.
    /// </summary>
    private sealed record KesSonuc(string Mesaj);

    /// <summary>
    /// Gives the page the interactive server render mode, so its click handlers, bindings and
    /// timer-driven re-renders reach the browser over the live connection.
    /// </summary>
    private sealed class EtkilesimliSunucuAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff frames; each row in
    /// the loop reuses the same numbers. Users without sessions.view get only the page title and a
    /// message.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
        {
            baslik.AddMarkupContent(2, "Aktif Bağlantılar - ");
            baslik.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // Checked on every render. OnInitializedAsync makes the same check, so such a user
        // triggers no API calls either.
        if (!Auth.HasPermission("sessions.view"))
        {
            builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        // Sayfa başlığı ve açıklama notu
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "me-page-header");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "me-page-title");
        builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"></rect><line x1=\"8\" y1=\"21\" x2=\"16\" y2=\"21\"></line><line x1=\"12\" y1=\"17\" x2=\"12\" y2=\"21\"></line></svg>\n            Aktif Bağlantılar\n            ");
        builder.OpenComponent<SayfaNotu>(11);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(not =>
        {
            not.AddMarkupContent(13, "\n                Şu anda panelden bir bilgisayara bağlı olan herkes: kim, hangi bilgisayara,\n                hangi adresten ve ne zamandan beri. ");
            not.AddMarkupContent(14, "<b>Uzak ekran</b> bağlantıları oturum\n                boyunca, ");
            not.AddMarkupContent(15, "<b>dosya yöneticisi</b> erişimleri son 15 dakikada işlem yapıldıysa görünür.<br>\n                ");
            not.AddMarkupContent(16, "<b>Bağlantıyı kes</b> ekranı, fare/klavyeyi ve dosya erişimini hemen durdurur;\n                kişinin panelinde sebebiyle birlikte bildirilir. İsterseniz aynı kişinin o\n                bilgisayara bir süre yeniden bağlanması da engellenir. Misafir bağlantısı\n                kesilirse misafir adresi de iptal edilir. Kalıcı çözüm için hesabı\n                ");
            not.AddMarkupContent(17, "<a href=\"users\">Kullanıcılar</a> ekranından devre dışı bırakın.<br>\n                Geçmiş bağlantılar ");
            not.AddMarkupContent(18, "<a href=\"reports?rapor=sessions\">Raporlar</a> ekranındadır.\n            ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n    ");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "btn btn-sm btn-secondary");
        // Calls YukleAsync directly. The button is greyed out while loading, and YukleAsync itself
        // also ignores a call made while a load is running.
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, YukleAsync));
        builder.AddAttribute(23, "disabled", _yukleniyor);
        builder.AddContent(24, "Yenile");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n\n");

        // Bağlantı tablosu
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "card");
        builder.AddAttribute(28, "style", "padding:0;");
        // Three states: still loading (null), loaded but empty, or a row per connection.
        if (_liste is null)
        {
            builder.AddMarkupContent(29, "<div style=\"padding:24px; color:var(--text-muted);\">Yükleniyor...</div>");
        }
        else if (_liste.Count == 0)
        {
            builder.AddMarkupContent(30, "<div style=\"padding:24px; color:var(--text-muted);\">Şu anda panelden bir bilgisayara bağlı kimse yok.</div>");
        }
        else
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "style", "overflow-x:auto;");
            builder.OpenElement(33, "table");
            builder.AddAttribute(34, "class", "data-table");
            builder.AddMarkupContent(35, "<thead><tr><th>Bilgisayar</th>\n                        <th>Bağlanan</th>\n                        <th>Adres</th>\n                        <th>Tür</th>\n                        <th>Başlangıç</th>\n                        <th>Süre</th>\n                        <th></th></tr></thead>\n                ");
            builder.OpenElement(36, "tbody");
            foreach (var b in _liste)
            {
                builder.OpenElement(37, "tr");

                builder.OpenElement(38, "td");
                builder.OpenComponent<MakineAdi>(39);
                builder.AddComponentParameter(40, "Ad", b.MakineAdi);
                builder.AddComponentParameter(41, "AgentId", b.AgentId);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(42, "\n                            ");

                builder.OpenElement(43, "td");
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "style", "font-weight:500;");
                // Shows the display name, or the user name when the display name is blank. For
                // non-guests with a display name, the user name follows on a smaller line, so it
                // never appears twice.
                builder.AddContent(46, string.IsNullOrWhiteSpace(b.GorunenAd) ? b.Kullanici : b.GorunenAd);
                builder.CloseElement();
                if (!b.Misafir && !string.IsNullOrWhiteSpace(b.GorunenAd))
                {
                    builder.OpenElement(47, "div");
                    builder.AddAttribute(48, "style", "font-size:.78rem; color:var(--text-muted);");
                    builder.AddContent(49, b.Kullanici);
                    builder.CloseElement();
                }
                if (b.Misafir)
                    builder.AddMarkupContent(50, "<span class=\"badge badge-warning\">Misafir</span>");
                if (b.Kendisi)
                    builder.AddMarkupContent(51, "<span class=\"badge badge-info\">Siz</span>");
                builder.CloseElement();
                builder.AddMarkupContent(52, "\n                            ");

                builder.OpenElement(53, "td");
                builder.AddAttribute(54, "style", "font-family:monospace;");
                // A blank address is shown as "bilinmiyor" rather than as an empty cell.
                builder.AddContent(55, string.IsNullOrWhiteSpace(b.Ip) ? "bilinmiyor" : b.Ip);
                builder.CloseElement();
                builder.AddMarkupContent(56, "\n                            ");

                builder.OpenElement(57, "td");
                builder.AddContent(58, b.Tur);
                builder.CloseElement();
                builder.AddMarkupContent(59, "\n                            ");

                builder.OpenElement(60, "td");
                // The start time is printed as stored, with no time-zone conversion, for example
                // "05.03.2024 14:07".
                builder.AddContent(61, b.Baslangic.ToString("dd.MM.yyyy HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(62, "\n                            ");

                builder.OpenElement(63, "td");
                // Recomputed on every render. The 15-second timer reload is what keeps this column
                // advancing while nothing else changes.
                builder.AddContent(64, SureYaz(b));
                builder.CloseElement();
                builder.AddMarkupContent(65, "\n                            ");

                builder.OpenElement(66, "td");
                builder.AddAttribute(67, "style", "text-align:right;");
                // The drop button appears only with sessions.drop permission. Clicking it opens
                // the confirmation dialog through KesAsync; nothing is sent to the server yet.
                if (Auth.HasPermission("sessions.drop"))
                {
                    builder.OpenElement(68, "button");
                    builder.AddAttribute(69, "class", "btn btn-sm btn-danger");
                    builder.AddAttribute(70, "disabled", _kesiliyor == b.BaglantiId);
                    // Each foreach iteration has its own b, so every row's lambda opens the dialog
                    // for that row.
                    builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KesAsync(b)));
                    builder.AddContent(72, _kesiliyor == b.BaglantiId ? "Kesiliyor..." : "Bağlantıyı kes");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Kesme onay penceresi
        if (_kesilecek is not null)
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "modal-overlay");
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _kesilecek = null; }));
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "modal-content");
            builder.AddAttribute(78, "style", "max-width:520px;");
            builder.AddEventStopPropagationAttribute(79, "onclick", true);
            builder.AddMarkupContent(80, "<div class=\"modal-title\">Bağlantıyı kes</div>\n            ");
            builder.OpenElement(81, "div");

            builder.OpenElement(82, "p");
            builder.AddAttribute(83, "style", "margin-top:0;");
            builder.OpenElement(84, "b");
            builder.AddContent(85, _kesilecek.MakineAdi);
            builder.CloseElement();
            builder.AddMarkupContent(86, " bilgisayarındaki\n                    ");
            builder.OpenElement(87, "b");
            builder.AddContent(88, string.IsNullOrWhiteSpace(_kesilecek.GorunenAd) ? _kesilecek.Kullanici : _kesilecek.GorunenAd);
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n                    bağlantısı (");
            builder.AddContent(90, _kesilecek.Tur);
            builder.AddContent(91, ", ");
            builder.AddContent(92, string.IsNullOrWhiteSpace(_kesilecek.Ip) ? "adres bilinmiyor" : _kesilecek.Ip);
            builder.AddMarkupContent(93, ") kesilecek.\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(94, "\n                ");

            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "me-form-field");
            builder.AddMarkupContent(97, "<label>Yeniden bağlanmasını engelle</label>\n                    ");
            builder.OpenElement(98, "select");
            builder.AddAttribute(99, "class", "form-control");
            // Hand-expanded two-way binding. The current minutes are formatted into value, and
            // CreateBinder parses the chosen option back into an int on change.
            builder.AddAttribute(100, "value", BindConverter.FormatValue(_engelDakika));
            builder.AddAttribute(101, "onchange", EventCallback.Factory.CreateBinder(this, (int deger) => _engelDakika = deger, _engelDakika));
            // Tells the renderer the browser itself updates the value attribute, so re-renders do
            // not fight the user's selection.
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(102, "option");
            builder.AddAttribute(103, "value", "0");
            builder.AddMarkupContent(104, "Engelleme (yalnızca kes)");
            builder.CloseElement();
            builder.AddMarkupContent(105, "\n                        ");
            builder.OpenElement(106, "option");
            builder.AddAttribute(107, "value", "15");
            builder.AddContent(108, "15 dakika");
            builder.CloseElement();
            builder.AddMarkupContent(109, "\n                        ");
            builder.OpenElement(110, "option");
            builder.AddAttribute(111, "value", "30");
            builder.AddContent(112, "30 dakika");
            builder.CloseElement();
            builder.AddMarkupContent(113, "\n                        ");
            builder.OpenElement(114, "option");
            builder.AddAttribute(115, "value", "60");
            builder.AddContent(116, "1 saat");
            builder.CloseElement();
            builder.AddMarkupContent(117, "\n                        ");
            builder.OpenElement(118, "option");
            builder.AddAttribute(119, "value", "240");
            builder.AddContent(120, "4 saat");
            builder.CloseElement();
            builder.AddMarkupContent(121, "\n                        ");
            builder.OpenElement(122, "option");
            builder.AddAttribute(123, "value", "1440");
            builder.AddContent(124, "24 saat");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(125, "\n                ");

            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "me-form-field");
            builder.AddAttribute(128, "style", "margin-top:10px;");
            builder.AddMarkupContent(129, "<label>Sebep (kişinin ekranında ve işlem logunda görünür, isteğe bağlı)</label>\n                    ");
            builder.OpenElement(130, "input");
            builder.AddAttribute(131, "class", "form-control");
            // The 200-character limit is enforced only by the browser input.
            builder.AddAttribute(132, "maxlength", "200");
            builder.AddAttribute(133, "placeholder", "Örn. yetkisiz bağlantı şüphesi");
            builder.AddAttribute(134, "value", BindConverter.FormatValue(_sebep));
            builder.AddAttribute(135, "onchange", EventCallback.Factory.CreateBinder(this, (string deger) => _sebep = deger, _sebep));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // Warnings tell the operator that dropping a guest also revokes the guest address, and
            // flag when the row is their own connection.
            if (_kesilecek.Misafir)
                builder.AddMarkupContent(136, "<div style=\"margin-top:10px; font-size:.85rem; color:var(--warning-text);\">\n                        Misafir bağlantı adresi de iptal edilecek; misafir aynı adresle geri gelemez.\n                    </div>");
            if (_kesilecek.Kendisi)
                builder.AddMarkupContent(137, "<div style=\"margin-top:10px; font-size:.85rem; color:var(--warning-text);\">\n                        Bu sizin kendi bağlantınız.\n                    </div>");
            builder.CloseElement();
            builder.AddMarkupContent(138, "\n            ");

            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "modal-actions");
            builder.OpenElement(141, "button");
            builder.AddAttribute(142, "class", "btn btn-secondary");
            builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _kesilecek = null; }));
            builder.AddMarkupContent(144, "Vazgeç");
            builder.CloseElement();
            builder.AddMarkupContent(145, "\n                ");
            builder.OpenElement(146, "button");
            builder.AddAttribute(147, "class", "btn btn-danger");
            // Only this button sends the drop request; the overlay and Vazgeç only close the
            // dialog.
            builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KesOnaylaAsync));
            builder.AddMarkupContent(149, "Bağlantıyı kes");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The order matters. Subscribe, load once, and only then start the timer, unless Dispose ran
    /// during the await; otherwise a timer created after disposal would never be stopped. The timer
    /// first fires after 15 seconds and then every 15 seconds on a thread-pool thread. InvokeAsync
    /// moves each reload onto the component's render context.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!Auth.HasPermission("sessions.view")) return;
        HubService.OnRemoteSessionChanged += OturumDegisti;
        await YukleAsync();
        if (_kapatildi) return;
        // Süre sütunu akıcı dursun diye hafif periyodik yenileme.
        _zamanlayici = new System.Threading.Timer(_ => _ = InvokeAsync(YukleAsync),
            null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// The list of affected agents is ignored; any change reloads the whole table. InvokeAsync is
    /// needed because hub callbacks do not arrive on the render context.
    /// </summary>
    private void OturumDegisti(List<string> ajanlar) =>
        _ = InvokeAsync(YukleAsync);

    /// <summary>
    /// On success the whole list is replaced, and a null body counts as empty. On any exception the
    /// previous list stays on screen, or an empty one on first load, and a translated error is
    /// shown. The finally block always clears the flag and requests a render, because calls from
    /// the timer or the hub are not UI events and would not re-render by themselves.
    /// </summary>
    private async Task YukleAsync()
    {
        if (_yukleniyor) return;
        _yukleniyor = true;
        try
        {
            // A new client is created for each load and disposed when the method returns.
            using var client = ApiClient.Create();
            var liste = await client.GetFromJsonAsync<List<BaglantiDto>>("api/AktifBaglanti");
            _liste = liste ?? [];
        }
        catch (Exception ex)
        {
            _liste ??= [];
            Bildirim?.Hata("Bağlantı listesi alınamadı: " + HataCevirici.Turkce(ex));
        }
        finally
        {
            _yukleniyor = false;
            StateHasChanged();
        }
    }

    private static string SureYaz(BaglantiDto b)
    {
        // Elapsed time since start, with a negative difference clamped to zero. Examples: 40
        // seconds gives "az önce", 42 minutes gives "42 dk", and 2 h 5 min gives "2 sa 5 dk".
        // Hours come from TotalHours, so 26 h 3 min gives "26 sa 3 dk" rather than wrapping at a
        // day.
        var fark = Saat.Simdi - b.Baslangic;
        if (fark < TimeSpan.Zero) fark = TimeSpan.Zero;
        if (fark.TotalMinutes < 1) return "az önce";
        if (fark.TotalHours < 1) return $"{(int)fark.TotalMinutes} dk";
        return $"{(int)fark.TotalHours} sa {fark.Minutes} dk";
    }

    /// <summary>Kesme penceresini açar (varsayılan engelleme 30 dk; kendi bağlantın için
    /// yalnızca kesme).</summary>
    private Task KesAsync(BaglantiDto b)
    {
        _kesilecek = b;
        _engelDakika = b.Kendisi ? 0 : 30;
        // Clears any reason typed in a previously cancelled dialog.
        _sebep = "";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes the row and clears _kesilecek before any await. The dialog closes at once, and a
    /// second click on the confirm button finds null and returns. During the request, the row
    /// button shows "Kesiliyor...".
    /// </summary>
    private async Task KesOnaylaAsync()
    {
        var b = _kesilecek;
        if (b is null) return;
        _kesilecek = null;
        _kesiliyor = b.BaglantiId;
        try
        {
            using var client = ApiClient.Create();
            // Sends the block minutes and reason as they stand in the dialog when it closed,
            // together with the row's agent and connection ids.
            var yanit = await client.PostAsJsonAsync("api/AktifBaglanti/kes",
                new { agentId = b.AgentId, baglantiId = b.BaglantiId,
                      engelDakika = _engelDakika, sebep = _sebep });
            if (yanit.IsSuccessStatusCode)
            {
                var sonuc = await yanit.Content.ReadFromJsonAsync<KesSonuc>();
                // Shows the server's message when it sent one, otherwise a default text. A
                // non-success status shows the API's error text or a default.
                Bildirim?.Basari(sonuc?.Mesaj ?? "Bağlantı kesildi.");
            }
            else
                Bildirim?.Hata(await ApiYanit.HataMesaji(yanit) ?? "Bağlantı kesilemedi.");
        }
        catch (Exception ex)
        {
            Bildirim?.Hata("Bağlantı kesilemedi: " + HataCevirici.Turkce(ex));
        }
        finally { _kesiliyor = null; }
        // Liste hub'dan da yenileniyor; gecikmediğini garanti etmek için elle de çek.
        await YukleAsync();
    }

    /// <summary>
    /// Removes the hub handler so the hub service stops calling into this page, sets the flag read
    /// by OnInitializedAsync, and stops the timer. Removing a handler that was never added, as for
    /// users without sessions.view, does nothing.
    /// </summary>
    public void Dispose()
    {
        HubService.OnRemoteSessionChanged -= OturumDegisti;
        _kapatildi = true;
        _zamanlayici?.Dispose();
    }
}
