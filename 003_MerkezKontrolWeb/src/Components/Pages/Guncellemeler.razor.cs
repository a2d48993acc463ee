/*
 * Shows a server-interactive page comparing the installed version, the newest published version,
 * the agent version sent to machines and the time of the last successful check, using one status
 * object loaded from `api/Surum`. Below that it lists notes for newer versions, for the installed
 * version and for older versions. Users with `settings.manage` can force a new check. They can
 * also have the server fetch the installer for the first newer version that offers one: a
 * one-second timer polls progress, and when the state becomes "hazir" the file is streamed into a
 * temporary store and handed to the browser through a ticket. The fields `_durum`, `_indir`,
 * `_aktariliyor`, `_bekleyenAktarim`, `_izleme` and `_kapatildi` carry this state between the
 * handlers, the timer and rendering, and `Dispose` stops the timer.
 */
#pragma warning disable 1591

namespace MerkezKontrol.Web.Components.Pages
{
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using MerkezKontrol.Shared;
    using MerkezKontrol.Web.Services;

    // Yeni sürüm bildirimi. Sürüm bilgisi sunucu tarafından okunup önbelleğe alınır; bu ekran
    // önbelleği gösterir, "Şimdi denetle" ile bilgiyi yeniden alır. Hiçbir şey indirip KURMAZ.
    [Route("/guncellemeler")]
    [Guncellemeler.SunucuEtkilesimAttribute]
    public class Guncellemeler : ComponentBase, System.IDisposable
    {
        /// <summary>
        /// The framework fills these services before `OnInitializedAsync` runs. Each method gets a
        /// fresh HTTP client from `ApiClient.Create` and disposes it with `using` when its call
        /// finishes.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Inject] private PanelIndirmeDeposu IndirmeDeposu { get; set; } = null!;
        [Inject] private BildirimService Bildirim { get; set; } = null!;
        [Inject] private AuthStateService Auth { get; set; } = null!;
        [Inject] private ServerApiClient ApiClient { get; set; } = null!;

        /// <summary>
        /// Stays null until `OnInitializedAsync` assigns it, and stays null for good when the user
        /// lacks `settings.view` because that method returns early. `BuildRenderTree` treats null
        /// as the loading state.
        /// </summary>
        private SurumDurumDto _durum = null!;
        /// <summary>
        /// True only while `DenetleAsync` runs; it disables the check button and swaps its label to
        /// "Denetleniyor...".
        /// </summary>
        private bool _denetleniyor;

        // Kurulum programı indirme durumu — sunucu kendi içine indirir, tarayıcı yalnız sorar.
        private IndirDurumDto? _indir;
        /// <summary>
        /// True while `IndirAsync` or `TarayiciyaAktarAsync` runs; it disables the download button
        /// and shows "Hazırlanıyor...".
        /// </summary>
        private bool _aktariliyor;
        /// <summary>
        /// Only `IndirAsync` sets this flag, so a page instance that only resumed polling after
        /// navigation never pushes the finished file by itself.
        /// </summary>
        private bool _bekleyenAktarim;            // dosya bitince tarayıcıya otomatik aktarılsın
        /// <summary>
        /// The polling timer. `IzlemeyiBaslat` disposes any previous one first, so at most one
        /// timer polls at a time.
        /// </summary>
        private Timer? _izleme;
        /// <summary>
        /// Set by `Dispose`. `OnInitializedAsync` checks it after its awaited reads so a page left
        /// during loading does not start a timer.
        /// </summary>
        private bool _kapatildi;

        /// <summary>
        /// Builds the markup in a fixed order: title, permission gate, header and check button,
        /// loading placeholder, summary card, status alert, newer-version block, installed-version
        /// notes, then history. Sequence numbers are literal constants so Blazor's diff can match
        /// elements across renders; inside loops the same number repeats for each item.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
            {
                baslik.AddMarkupContent(2, "Güncellemeler - ");
                baslik.AddContent(3, "Talvirio");
            }));
            builder.CloseComponent();

            // Without `settings.view` only the title and this message render. `_durum` is never
            // loaded in that case, so returning here keeps the later code from reading it.
            if (!Auth.HasPermission("settings.view"))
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
            builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><polyline points=\"23 4 23 10 17 10\"></polyline><path d=\"M20.49 15a9 9 0 1 1-2.12-9.36L23 10\"></path></svg>\r\n            Güncellemeler\r\n            ");
            builder.OpenComponent<SayfaNotu>(11);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(not =>
            {
                not.AddMarkupContent(13, "\r\n                Sunucu, yazılım sağlayıcısının yayımladığı sürüm bilgisini 12 saatte bir okur ve bu\r\n                kurulumdan ");
                not.AddMarkupContent(14, "<b>yeni</b> olan sürümleri değişiklikleriyle birlikte burada gösterir.\r\n                Bilgi imzalıdır: imzası tutmayan bilgi gösterilmez.<br>\r\n                Kurulu sürümün ve önceki sürümlerin notları kurulumla birlikte gelir; internet bağlantısı gerektirmez.<br>\r\n                Bu ekran ");
                not.AddMarkupContent(15, "<b>hiçbir şey indirmez ya da kurmaz</b>; güncelleme paketi yazılım\r\n                sağlayıcınızdan alınır ve kurum içinde uygulanır.<br>\r\n                Adres ve açma/kapama: ");
                not.AddMarkupContent(16, "<a href=\"settings\">Sunucu Ayarları</a> &rarr; Özellikler &rarr; Yeni Sürüm Bildirimi.\r\n            ");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            // The check button is shown only with `settings.manage`. It stays disabled while
            // `_denetleniyor` is true, so a second POST cannot start during a check.
            if (Auth.HasPermission("settings.manage"))
            {
                builder.OpenElement(17, "button");
                builder.AddAttribute(18, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DenetleAsync));
                builder.AddAttribute(20, "disabled", _denetleniyor);
                builder.AddContent(21, _denetleniyor ? "Denetleniyor..." : "Şimdi denetle");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Blazor renders once before the awaited load in `OnInitializedAsync` completes, so
            // the first paint for permitted users lands here.
            if (_durum == null)
            {
                builder.AddMarkupContent(22, "<div class=\"card\" style=\"padding:24px; color:var(--text-muted);\">Yükleniyor...</div>");
                return;
            }

            // Özet kartı
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "card");
            builder.AddAttribute(25, "style", "margin-bottom:16px;");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "style", "display:grid; grid-template-columns:repeat(auto-fit, minmax(180px, 1fr)); gap:16px;");

            builder.OpenElement(28, "div");
            builder.AddMarkupContent(29, "<div style=\"font-size:.78rem; color:var(--text-muted);\">Kurulu sürüm</div>\r\n                ");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "style", "font-size:1.3rem; font-weight:600;");
            builder.AddContent(32, _durum.Mevcut);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n            ");

            builder.OpenElement(34, "div");
            builder.AddMarkupContent(35, "<div style=\"font-size:.78rem; color:var(--text-muted);\">Yayımlanan son sürüm</div>\r\n                ");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "style", "font-size:1.3rem; font-weight:600;");
            // A null or empty latest version, for example before any successful check, is shown as
            // "bilinmiyor".
            builder.AddContent(38, string.IsNullOrEmpty(_durum.SonSurum) ? "bilinmiyor" : _durum.SonSurum);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(39, "\r\n            ");

            builder.OpenElement(40, "div");
            builder.AddMarkupContent(41, "<div style=\"font-size:.78rem; color:var(--text-muted);\">Makinelere dağıtılan ajan</div>\r\n                ");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "style", "font-size:1.3rem; font-weight:600;");
            builder.AddContent(44, string.IsNullOrEmpty(_durum.DagitilanAjan) ? "bilinmiyor" : _durum.DagitilanAjan);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(45, "\r\n            ");

            builder.OpenElement(46, "div");
            builder.AddMarkupContent(47, "<div style=\"font-size:.78rem; color:var(--text-muted);\">Son başarılı denetim</div>\r\n                ");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "style", "font-size:1.3rem; font-weight:600;");
            // `SonBasarili` is nullable and formatted as day.month.year hour:minute; with no
            // successful check it shows "hiç".
            builder.AddContent(50, _durum.SonBasarili?.ToString("dd.MM.yyyy HH:mm") ?? "hiç");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Denetim durumu
            if (!_durum.Acik)
            {
                builder.AddMarkupContent(51, "<div class=\"alert alert-info\">Yeni sürüm bildirimi Ayarlar'da kapatılmış.</div>");
            }
            else if (!string.IsNullOrEmpty(_durum.Hata))
            {
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "alert alert-warning");
                builder.AddMarkupContent(54, "<b>Son denetim:</b> ");
                builder.AddContent(55, _durum.Hata);
                // The hint about internet access and the current address appears only when no
                // check has ever succeeded. After one success, a later error shows the message
                // alone.
                if (!_durum.SonBasarili.HasValue)
                {
                    builder.OpenElement(56, "div");
                    builder.AddAttribute(57, "style", "margin-top:6px; font-size:.85rem;");
                    builder.AddMarkupContent(58, "\r\n                    Sunucunun internete erişimi yoksa bu normaldir; sürüm bilgisi için yazılım sağlayıcınıza\r\n                    başvurun. Kurum içi bir adres kullanacaksanız Ayarlar'dan değiştirebilirsiniz\r\n                    (şu an: ");
                    builder.OpenElement(59, "code");
                    builder.AddContent(60, _durum.Adres);
                    builder.CloseElement();
                    builder.AddMarkupContent(61, ").\r\n                ");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // When there is no newer version, "Bu kurulum güncel" appears only if the feature is
            // on and at least one check has succeeded. A disabled or never-successful check shows
            // neither message.
            if (_durum.YeniVar)
            {
                builder.OpenElement(62, "div");
                // The alert turns red when any of the newer versions is marked critical, and stays
                // informational otherwise.
                builder.AddAttribute(63, "class", "alert " + (_durum.KritikVar ? "alert-danger" : "alert-info"));
                builder.OpenElement(64, "b");
                builder.AddMarkupContent(65, "Yeni sürüm var: ");
                builder.AddContent(66, _durum.SonSurum);
                builder.AddContent(67, ".");
                builder.CloseElement();
                if (_durum.KritikVar)
                {
                    builder.AddMarkupContent(68, "<span> Aradaki sürümlerden en az biri güvenlik ya da veri düzeltmesi içeriyor; güncellemeyi geciktirmeyin.</span>");
                }
                // `IndirilecekSurum` is recomputed on each access. It is null when no newer
                // version carries a download entry, and then the user is told to ask the vendor.
                if (IndirilecekSurum == null)
                {
                    builder.AddMarkupContent(69, "<div style=\"margin-top:6px; font-size:.85rem;\">Güncelleme paketini yazılım sağlayıcınızdan isteyin.</div>");
                }
                builder.CloseElement();

                // Kurulum programı kartı
                var surum = IndirilecekSurum;
                // The installer card appears only for the version picked by `IndirilecekSurum`;
                // its `Indir` supplies the file name and size.
                if (surum != null && surum.Indir != null)
                {
                    builder.OpenElement(70, "div");
                    builder.AddAttribute(71, "class", "card");
                    builder.AddAttribute(72, "style", "margin-bottom:16px;");
                    builder.OpenElement(73, "div");
                    builder.AddAttribute(74, "class", "card-header");
                    builder.OpenElement(75, "h3");
                    builder.AddAttribute(76, "class", "card-title");
                    builder.AddContent(77, surum.Surum);
                    builder.AddMarkupContent(78, " kurulum programı");
                    builder.CloseElement();
                    builder.CloseElement();

                    // Without `settings.manage` only a note is shown. With it, an in-progress
                    // download shows the progress view; any other state, including none, shows the
                    // button, with the last error above it after a failure.
                    if (!Auth.HasPermission("settings.manage"))
                    {
                        builder.AddMarkupContent(79, "<div style=\"font-size:.85rem; color:var(--text-secondary);\">\r\n                        Kurulum programını indirmek için ayarları değiştirme yetkisi gerekir.\r\n                    </div>");
                    }
                    else if (_indir != null && _indir.Asama == "indiriliyor")
                    {
                        builder.OpenElement(80, "div");
                        builder.AddAttribute(81, "style", "font-size:.9rem; margin-bottom:8px;");
                        builder.AddMarkupContent(82, "\r\n                        Sunucu kurulum programını indiriyor: ");
                        builder.OpenElement(83, "b");
                        // `MB` truncates, so the progress text reads for example "50 / 150 MB" for
                        // 52,428,800 of 157,286,400 bytes.
                        builder.AddContent(84, MB(_indir.Inen));
                        builder.AddContent(85, " / ");
                        builder.AddContent(86, MB(_indir.Toplam));
                        builder.AddContent(87, " MB");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(88, "\r\n                    ");
                        builder.OpenElement(89, "div");
                        builder.AddAttribute(90, "style", "height:8px; background:var(--bg-tertiary); border-radius:4px; overflow:hidden;");
                        builder.OpenElement(91, "div");
                        // Bar width comes from `Yuzde`; the same numbers give 33%.
                        builder.AddAttribute(92, "style", "height:100%; width:" + Yuzde(_indir).ToString() + "%; background:var(--accent-color);");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(93, "\r\n                    ");
                        builder.AddMarkupContent(94, "<div style=\"font-size:.8rem; color:var(--text-muted); margin-top:6px;\">\r\n                        Sayfadan ayrılabilirsiniz; indirme sunucuda sürer. Bittiğinde dosya doğrulanıp size verilir.\r\n                    </div>");
                    }
                    else
                    {
                        if (_indir != null && _indir.Asama == "hata")
                        {
                            builder.OpenElement(95, "div");
                            builder.AddAttribute(96, "class", "alert alert-warning");
                            builder.AddAttribute(97, "style", "margin-bottom:10px;");
                            builder.AddContent(98, _indir.Hata);
                            builder.CloseElement();
                        }
                        builder.OpenElement(99, "div");
                        builder.AddAttribute(100, "style", "display:flex; gap:10px; align-items:center; flex-wrap:wrap;");
                        builder.OpenElement(101, "button");
                        builder.AddAttribute(102, "class", "btn btn-primary");
                        builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IndirAsync));
                        builder.AddAttribute(104, "disabled", _aktariliyor);
                        // Label priority: "Hazırlanıyor..." while busy, "Tekrar dene" after a
                        // failed attempt, otherwise the whole-megabyte size from the version's own
                        // `Indir.Boyut`.
                        builder.AddContent(105, _aktariliyor
                            ? "Hazırlanıyor..."
                            : _indir?.Asama == "hata" ? "Tekrar dene" : $"Kurulum programını indir ({MB(surum.Indir.Boyut)} MB)");
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.OpenElement(106, "div");
                    builder.AddAttribute(107, "style", "font-size:.85rem; color:var(--text-secondary); margin-top:12px; line-height:1.6;");
                    builder.AddMarkupContent(108, "<b>Nasıl kurulur:</b> ");
                    // The install instructions depend only on whether the published file name ends
                    // in ".zip".
                    builder.AddContent(109, ZipMi(surum.Indir.Dosya)
                        ? "indirilen zip dosyasını açın, içindeki kurulum programını sunucuya kopyalayıp yönetici olarak çalıştırın."
                        : "indirilen dosyayı sunucuya kopyalayıp yönetici olarak çalıştırın.");
                    builder.AddMarkupContent(110, " Kurulum mevcut\r\n                    ayarlarınızı okur ve sistemi yerinde günceller; veritabanı ve ayarlar korunur. Güncelleme sırasında panel\r\n                    birkaç dakika kullanılamaz, bu yüzden mesai dışında yapmanız önerilir.\r\n                    <br>Dosya, sunucuya indirildikten sonra yayımlanan parmak iziyle doğrulanır; tutmazsa size verilmez.\r\n                ");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Yeni sürümlerin notları
                foreach (var yeni in _durum.Yeniler)
                {
                    builder.OpenElement(111, "div");
                    builder.AddAttribute(112, "class", "card");
                    builder.AddAttribute(113, "style", "margin-bottom:12px;");
                    builder.OpenElement(114, "div");
                    builder.AddAttribute(115, "class", "card-header");
                    builder.AddAttribute(116, "style", "display:flex; align-items:center; gap:10px; flex-wrap:wrap;");
                    builder.OpenElement(117, "h3");
                    builder.AddAttribute(118, "class", "card-title");
                    builder.AddAttribute(119, "style", "margin:0;");
                    builder.AddContent(120, yeni.Surum);
                    builder.CloseElement();
                    builder.AddMarkupContent(121, "\r\n                    ");
                    builder.OpenElement(122, "span");
                    builder.AddAttribute(123, "style", "font-size:.8rem; color:var(--text-muted);");
                    builder.AddContent(124, TarihYaz(yeni.Tarih));
                    builder.CloseElement();
                    if (yeni.Kritik)
                    {
                        builder.AddMarkupContent(125, "<span class=\"badge badge-danger\">Güvenlik / veri düzeltmesi</span>");
                    }
                    builder.CloseElement();
                    var ajan = AjanSatiri(yeni);
                    if (ajan != null)
                    {
                        builder.OpenElement(126, "div");
                        builder.AddAttribute(127, "style", "font-size:.85rem; color:var(--text-secondary); margin:0 0 8px;");
                        builder.AddContent(128, ajan);
                        builder.CloseElement();
                    }
                    builder.OpenElement(129, "ul");
                    builder.AddAttribute(130, "style", "margin:0; padding-left:20px; line-height:1.7;");
                    foreach (var madde in yeni.Maddeler)
                    {
                        builder.OpenElement(131, "li");
                        builder.AddContent(132, madde);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else if (_durum.SonBasarili.HasValue && _durum.Acik)
            {
                builder.AddMarkupContent(133, "<div class=\"alert alert-success\">Bu kurulum güncel.</div>");
            }

            // Kurulu sürümün notları
            if (_durum.BuSurum != null)
            {
                builder.OpenElement(134, "div");
                builder.AddAttribute(135, "class", "card");
                builder.AddAttribute(136, "style", "margin-top:16px;");
                builder.OpenElement(137, "div");
                builder.AddAttribute(138, "class", "card-header");
                builder.OpenElement(139, "h3");
                builder.AddAttribute(140, "class", "card-title");
                builder.AddMarkupContent(141, "Kurulu sürümde neler var (");
                builder.AddContent(142, _durum.BuSurum.Surum);
                builder.AddContent(143, ")");
                builder.CloseElement();
                builder.CloseElement();
                if (!string.IsNullOrEmpty(_durum.BuSurum.Ajan))
                {
                    builder.OpenElement(144, "div");
                    builder.AddAttribute(145, "style", "font-size:.85rem; color:var(--text-secondary); margin:0 0 8px;");
                    builder.AddMarkupContent(146, "Ajan sürümü: ");
                    builder.AddContent(147, _durum.BuSurum.Ajan);
                    builder.CloseElement();
                }
                builder.OpenElement(148, "ul");
                builder.AddAttribute(149, "style", "margin:0; padding-left:20px; line-height:1.7;");
                foreach (var madde in _durum.BuSurum.Maddeler)
                {
                    builder.OpenElement(150, "li");
                    builder.AddContent(151, madde);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // Sürüm geçmişi
            if (_durum.Gecmis.Count > 0)
            {
                builder.OpenElement(152, "div");
                builder.AddAttribute(153, "class", "card");
                builder.AddAttribute(154, "style", "margin-top:16px;");
                builder.AddMarkupContent(155, "<div class=\"card-header\"><h3 class=\"card-title\">Sürüm geçmişi</h3></div>");
                foreach (var eski in _durum.Gecmis)
                {
                    builder.OpenElement(156, "details");
                    builder.AddAttribute(157, "style", "border-top:1px solid var(--border-color); padding:8px 0;");
                    builder.OpenElement(158, "summary");
                    builder.AddAttribute(159, "style", "cursor:pointer; display:flex; align-items:center; gap:10px; flex-wrap:wrap;");
                    builder.OpenElement(160, "b");
                    builder.AddContent(161, eski.Surum);
                    builder.CloseElement();
                    builder.AddMarkupContent(162, "\r\n                        ");
                    builder.OpenElement(163, "span");
                    builder.AddAttribute(164, "style", "font-size:.8rem; color:var(--text-muted);");
                    builder.AddContent(165, TarihYaz(eski.Tarih));
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(eski.Ajan))
                    {
                        builder.OpenElement(166, "span");
                        builder.AddAttribute(167, "style", "font-size:.8rem; color:var(--text-secondary);");
                        builder.AddContent(168, "ajan ");
                        builder.AddContent(169, eski.Ajan);
                        builder.CloseElement();
                    }
                    if (eski.Kritik)
                    {
                        builder.AddMarkupContent(170, "<span class=\"badge badge-danger\">Güvenlik / veri düzeltmesi</span>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(171, "\r\n                    ");
                    builder.OpenElement(172, "ul");
                    builder.AddAttribute(173, "style", "margin:8px 0 0; padding-left:20px; line-height:1.7;");
                    foreach (var madde in eski.Maddeler)
                    {
                        builder.OpenElement(174, "li");
                        builder.AddContent(175, madde);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        protected override async Task OnInitializedAsync()
        {
            // Without view permission nothing is loaded and `_durum` stays null; rendering has
            // already returned early for such users.
            if (!Auth.HasPermission("settings.view")) return;
            try
            {
                using var client = ApiClient.Create();
                // A null JSON body becomes an empty status object, so the page leaves the loading
                // state either way.
                _durum = await client.GetFromJsonAsync<SurumDurumDto>("api/Surum") ?? new SurumDurumDto();
            }
            catch (Exception ex)
            {
                // On failure an empty status object still replaces null, so the page renders with
                // defaults and the error appears as a notification instead of an endless
                // "Yükleniyor...".
                _durum = new SurumDurumDto();
                Bildirim.Hata("Sürüm bilgisi alınamadı: " + HataCevirici.Turkce(ex));
            }

            // Sayfaya döndüğünüzde indirme sunucuda sürüyor olabilir — durumu geri yükleyin.
            if (IndirilecekSurum != null && Auth.HasPermission("settings.manage"))
            {
                // Only managers with a downloadable version re-read the server's download state;
                // other users never see the progress view.
                await IndirDurumuOkuAsync();
                // Polling resumes only for an ongoing download. `_bekleyenAktarim` is false in
                // this new instance, so when it finishes the user gets the button instead of an
                // automatic transfer.
                if (_indir?.Asama == "indiriliyor" && !_kapatildi) IzlemeyiBaslat();
            }
        }

        /// <summary>
        /// Takes the first entry of `Yeniler`, in server order, that has a download entry. It is
        /// null when `_durum` is null or no entry has `Indir`.
        /// </summary>
        private SurumNotuDto? IndirilecekSurum =>
            _durum?.Yeniler.FirstOrDefault(s => s.Indir != null);
        /// <summary>
        /// Integer division truncates: 157,286,400 bytes give 150, and 1,048,575 bytes give 0.
        /// </summary>
        private static long MB(long bayt) => bayt / (1024 * 1024);
        /// <summary>
        /// Case-insensitive, so "SETUP.ZIP" also counts as a zip file.
        /// </summary>
        private static bool ZipMi(string ad) =>
            ad.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns 0 when the total is unknown (0 or less) and caps at 100 if more bytes arrive
        /// than expected. Example: 52,428,800 of 157,286,400 gives 5,242,880,000 / 157,286,400 =
        /// 33.
        /// </summary>
        private static int Yuzde(IndirDurumDto d) =>
            d.Toplam > 0 ? (int)Math.Min(100, d.Inen * 100 / d.Toplam) : 0;

        /// <summary>
        /// Errors are swallowed, so a failed poll leaves `_indir` unchanged and the timer keeps
        /// polling. A null body sets `_indir` to null, which stops polling.
        /// </summary>
        private async Task IndirDurumuOkuAsync()
        {
            try
            {
                using var client = ApiClient.Create();
                var d = await client.GetFromJsonAsync<IndirDurumDto>("api/Surum/indir-durum");
                _indir = d;
            }
            catch { }
        }

        // Kurulum programını indir. Önce sunucuya söylenir: o dosyayı indirip parmak izini doğrular,
        // öyle verir. Bittiğinde dosya tarayıcıya aktarılır.
        private async Task IndirAsync()
        {
            // The flag blocks repeat clicks during the start request, and `finally` clears it even
            // after an immediate transfer.
            _aktariliyor = true;
            try
            {
                using var client = ApiClient.Create();
                var baslat = await client.PostAsync("api/Surum/indir-baslat", null);
                // On a non-success status the server's error text, or a fallback, is shown;
                // `_bekleyenAktarim` stays false and no polling starts.
                if (!baslat.IsSuccessStatusCode)
                {
                    Bildirim.Hata(await ApiYanit.HataMesaji(baslat) ?? "İndirme başlatılamadı.");
                    return;
                }
                _indir = await baslat.Content.ReadFromJsonAsync<IndirDurumDto>();
                // Marks that this session asked for the file, so the first poll that sees "hazir"
                // transfers it.
                _bekleyenAktarim = true;
                // Önbellekte bu sürüm zaten doğrulanmışsa dosya hemen hazırdır.
                if (_indir?.Asama == "hazir") await TarayiciyaAktarAsync();
                else IzlemeyiBaslat();
            }
            catch (Exception ex)
            {
                Bildirim.Hata("İndirme başlatılamadı: " + HataCevirici.Turkce(ex));
            }
            finally { _aktariliyor = false; }
        }

        // Sunucu dosyayı indirirken ekranı bir saniyede bir yoklar — ilerleme çubuğu için.
        private void IzlemeyiBaslat()
        {
            // Disposing the previous timer first stops a repeat start from leaving two timers
            // polling and each triggering a transfer.
            _izleme?.Dispose();
            // The timer fires on a thread-pool thread after one second and then every second.
            // `InvokeAsync` moves each tick onto the component's dispatcher, where field updates
            // and `StateHasChanged` are allowed.
            _izleme = new Timer(_ =>
            {
                _ = InvokeAsync(async () =>
                {
                    await IndirDurumuOkuAsync();
                    // Polling stops once the state leaves "indiriliyor" or the read returns null.
                    // A "hata" state stops it too, and the next render shows the error with
                    // "Tekrar dene".
                    if (_indir == null || _indir.Asama != "indiriliyor")
                    {
                        _izleme?.Dispose();
                        _izleme = null;
                        // The file is pushed only when this session requested it;
                        // `TarayiciyaAktarAsync` clears the flag, so it happens once.
                        if (_indir?.Asama == "hazir" && _bekleyenAktarim)
                            await TarayiciyaAktarAsync();
                    }
                    // Re-rendering on every tick moves the progress bar and numbers forward.
                    StateHasChanged();
                });
            }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        // Doğrulanmış dosyayı sunucudan alıp geçici depoya yazar, bir bilet üretir ve tarayıcıya
        // bu biletle indirtir.
        private async Task TarayiciyaAktarAsync()
        {
            // Clearing the flag before the first await keeps any later caller from starting a
            // second transfer of the same file.
            _bekleyenAktarim = false;
            _aktariliyor = true;
            StateHasChanged();
            // `yol` holds the temporary file path for as long as this method owns the file.
            // `finally` deletes whatever path is still set, so failed transfers leave nothing
            // behind.
            string? yol = null;
            try
            {
                using var client = ApiClient.Create();
                // `ResponseHeadersRead` returns once the headers arrive, so the body is copied as
                // a stream instead of being buffered in memory first.
                using var resp = await client.GetAsync("api/Surum/indir-dosya",
                    HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode)
                {
                    Bildirim.Hata(await ApiYanit.HataMesaji(resp) ?? "Kurulum programı alınamadı.");
                    return;
                }
                // Uses the server-reported file name when it is non-empty, otherwise a fixed
                // default name.
                var ad = _indir?.Dosya is { Length: > 0 } d ? d : "Talvirio-Setup.exe";
                // `ContentLength` falls back to 0 when the header is missing. `Ac` returns a
                // stream, a path and an error text; a null stream means the error text is shown
                // and nothing was written.
                var (akis, deneme, hata) = IndirmeDeposu.Ac(resp.Content.Headers.ContentLength ?? 0);
                if (akis == null) { Bildirim.Hata(hata!); return; }
                yol = deneme;
                // The write stream is disposed before a ticket is issued, so the file is complete
                // and closed when the browser asks for it.
                await using (akis) { await using var kaynak = await resp.Content.ReadAsStreamAsync(); await kaynak.CopyToAsync(akis); }
                // The ticket ties the temporary path to the download name; the browser then
                // fetches the file through `api/panel-indir` with the ticket in the `b` query
                // parameter.
                var kimlik = IndirmeDeposu.BiletUret(yol!, ad);
                var indirildi = false;
                try
                {
                    // The JS function reports with a boolean whether the browser started the
                    // download; a JS exception leaves `indirildi` false.
                    indirildi = await JS.InvokeAsync<bool>("mkAdresIndir", ad, "api/panel-indir?b=" + kimlik);
                }
                catch { }
                if (indirildi)
                {
                    // Setting the path to null passes the file to the ticket store, so `finally`
                    // does not delete it before the browser fetches it.
                    yol = null;
                    Bildirim.Basari(ZipMi(ad)
                        ? $"\"{ad}\" indiriliyor. Zip'i açıp içindeki kurulum programını sunucuda yönetici olarak çalıştırın."
                        : $"\"{ad}\" indiriliyor. Dosyayı sunucuda yönetici olarak çalıştırın.");
                }
                else
                {
                    Bildirim.Hata("Dosya hazır ama tarayıcı indirmeyi başlatamadı. İndirme engelini kontrol edip yeniden deneyin.");
                }
            }
            catch (Exception ex)
            {
                Bildirim.Hata("Kurulum programı aktarılamadı: " + HataCevirici.Turkce(ex));
            }
            finally
            {
                if (yol != null) IndirmeDeposu.Sil(yol);
                _aktariliyor = false;
                StateHasChanged();
            }
        }

        public void Dispose()
        {
            // The flag keeps `OnInitializedAsync`, if it is still awaiting, from starting a timer
            // after the page is gone.
            _kapatildi = true;
            _izleme?.Dispose();
        }

        /// <summary>
        /// Posts a forced check. The returned status replaces `_durum`, and a null body keeps the
        /// old one. `_denetleniyor` is cleared in `finally` on every path.
        /// </summary>
        private async Task DenetleAsync()
        {
            _denetleniyor = true;
            try
            {
                using var client = ApiClient.Create();
                var resp = await client.PostAsync("api/Surum/denetle", null);
                if (resp.IsSuccessStatusCode)
                {
                    var d = await resp.Content.ReadFromJsonAsync<SurumDurumDto>();
                    _durum = d ?? _durum;
                    // The success toast appears only when `Hata` is exactly an empty string. A
                    // non-empty error shows no toast and appears in the page's warning alert
                    // instead.
                    if (_durum?.Hata?.Length == 0)
                        Bildirim.Basari(_durum.YeniVar ? $"Yeni sürüm var: {_durum.SonSurum}." : "Denetlendi: bu kurulum güncel.");
                }
                else
                {
                    Bildirim.Hata(await ApiYanit.HataMesaji(resp) ?? "Denetlenemedi.");
                }
            }
            catch (Exception ex) { Bildirim.Hata("Denetlenemedi: " + HataCevirici.Turkce(ex)); }
            finally { _denetleniyor = false; }
        }

        /// <summary>
        /// Builds the agent line for a newer version by comparing its agent version with the one
        /// currently sent to machines. Example: "3.2" against "3.1" says agents will be updated,
        /// "3.1" against "3.1" says nothing goes out, and a lower or uncompared version gets the
        /// plain "Ajan sürümü" line.
        /// </summary>
        private string? AjanSatiri(SurumNotuDto s)
        {
            if (string.IsNullOrEmpty(s.Ajan)) return null;
            var dag = _durum?.DagitilanAjan ?? "";
            if (string.IsNullOrEmpty(dag)) return "Ajan sürümü: " + s.Ajan;
            int sag = Karsilastir(s.Ajan!, dag);
            if (sag > 0) return $"Ajan {s.Ajan}: bu güncellemeyle bilgisayarlardaki ajan da güncellenir (şu an {dag}).";
            if (sag == 0) return $"Ajan değişmedi ({s.Ajan}): bilgisayarlara güncelleme gitmez.";
            return "Ajan sürümü: " + s.Ajan;
        }

        /// <summary>
        /// Compares dot-separated versions part by part as numbers, padding the shorter one with
        /// zeros and reading non-numeric parts as 0. Examples: "2.10" against "2.9" returns 1
        /// because 10 &gt; 9, and "1.2" against "1.2.0" returns 0.
        /// </summary>
        private static int Karsilastir(string a, string b)
        {
            long[] P(string s) => s.Split('.').Select(p => long.TryParse(p, out long v) ? v : 0L).ToArray();
            var x = P(a); var y = P(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                long xi = i < x.Length ? x[i] : 0L, yi = i < y.Length ? y[i] : 0L;
                if (xi != yi) return xi.CompareTo(yi);
            }
            return 0;
        }

        // Tarih gün.ay.yıl biçiminde gösterilir; okunamazsa olduğu gibi kalır.
        private static string TarihYaz(string tarih) =>
            DateTime.TryParse(tarih, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)
                ? d.ToString("dd.MM.yyyy")
                : tarih;

        /// <summary>
        /// Puts this page in interactive server mode, so click handlers, the polling timer and JS
        /// calls all run over the live server connection.
        /// </summary>
        private sealed class SunucuEtkilesimAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
#pragma warning restore 1591
