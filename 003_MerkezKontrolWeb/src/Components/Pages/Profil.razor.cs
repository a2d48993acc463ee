/*
 * Renders a server-interactive profile page where the signed-in user can view account details,
 * change display preferences, manage two-step verification and, for local accounts only, change
 * the password. BuildRenderTree draws four cards by hand, and the private fields it reads act as a
 * small state machine that the async handlers change. OnInitializedAsync loads the two-step status
 * and works out whether the account is a directory account, and OnAfterRenderAsync reads the
 * current text size and theme through JS interop. Each button handler sets _islemde for as long as
 * its call runs, then updates the fields so the next render shows the right branch.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Net.Http.Json;
using MerkezKontrol.Web.Services;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Web.Components.Pages
{
    // Bu sayfa oturumu olan herkese acik: kullanici kendi hesabindaki canli tercihleri
    // degistirebilir.

    [Route("/profil")]
    [Profil.EtkilesimliSunucu]
    public class Profil : ComponentBase
    {
        /// <summary>
        /// Shape of the api/Auth/2fa/durum response. IkiAdimKarti reads it to choose between the
        /// enabled and disabled branches.
        /// </summary>
        private sealed class DurumDto
        {
            public bool Acik { get; set; }
            /// <summary>
            /// When true, the enabled branch hides the disable form, and the disabled branch adds a
            /// notice that setup will be required.
            /// </summary>
            public bool Zorunlu { get; set; }
            /// <summary>
            /// Shown as a plain number in the enabled branch.
            /// </summary>
            public int KalanKurtarmaKodu { get; set; }
        }
        /// <summary>
        /// Only these two properties are read from each api/Users entry. GetFromJsonAsync uses web
        /// defaults, so camel-case JSON names still bind to them.
        /// </summary>
        private sealed class KullaniciDto
        {
            public bool IsAdUser { get; set; }
            public string Username { get; set; } = "";
        }

        /// <summary>
        /// Nested render-mode attribute that returns InteractiveServer. It is applied to Profil, so
        /// click handlers, the onchange binders and JS interop run over the live server circuit.
        /// </summary>
        private sealed class EtkilesimliSunucuAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }


        [Inject] private TercihServisi Tercihler { get; set; } = null!;
        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Inject] private BildirimService Bildirim { get; set; } = null!;
        [Inject] private AuthStateService Auth { get; set; } = null!;
        /// <summary>
        /// Create() is called on each request, so every call in this component starts from a fresh
        /// client obtained from the service.
        /// </summary>
        [Inject] private ServerApiClient ApiClient { get; set; } = null!;

        /// <summary>
        /// Deger is the value sent to, and compared with, the JS text-size functions. Ad is the
        /// label shown on the button.
        /// </summary>
        private static readonly (string Deger, string Ad)[] Boyutlar =
        {
            ("kucuk", "Küçük"), ("normal", "Normal"), ("buyuk", "Büyük"), ("cok-buyuk", "Çok büyük")
        };
        /// <summary>
        /// Starts at "normal" and "dark" so the toggles have something to highlight before
        /// GorunumuOkuAsync replaces them with the values the browser reports.
        /// </summary>
        private string _boyut = "normal";
        private string _tema = "dark";
        /// <summary>
        /// Empty means "no save has happened yet", and GorunumKarti then shows its default
        /// sentence.
        /// </summary>
        private string _tercihNotu = "";

        /// <summary>
        /// Stays null until DurumYukle succeeds. While it is null, the two-step card shows only a
        /// spinner.
        /// </summary>
        private DurumDto? _durum;

        // Kurulum: start cagrisi secret + QR don. Dogrulama icin kurulum secret'i ve 6 hane
        // birlikte gider.
        private AuthStateService.IkiAdimliKurulum? _kurulum;
        /// <summary>
        /// True only between a successful YenidenKur and the end of Etkinlestir. It makes
        /// Etkinlestir send _yenidenParola along with the code.
        /// </summary>
        private bool _yeniden;
        /// <summary>
        /// When non-empty, these codes take over the two-step card until KodlariKapat empties the
        /// list.
        /// </summary>
        private List<string> _kurtarmaKodlari = new();
        /// <summary>
        /// A single field is bound to both the setup code input and the disable code input. This
        /// works because the two branches can never render at the same time.
        /// </summary>
        private string _kod = "";
        private string _yenidenParola = "";
        /// <summary>
        /// When non-null, the second-device section shows this QR image and readable key instead of
        /// the password form.
        /// </summary>
        private AuthStateService.IkiAdimliKurulum? _ikinciKare;
        private string _ikinciParola = "";

        /// <summary>
        /// Drives the disabled attribute of every action button, so a second click cannot start an
        /// overlapping request. Each handler resets it in a finally block.
        /// </summary>
        private bool _islemde;

        // Parola: yerel hesapta panelden, etki alani hesabinda DC'de degisir.
        private bool _adKullanicisi = true;
        private string _mevcutParola = "";
        private string _yeniParola = "";
        private string _yeniParola2 = "";

        /// <summary>
        /// The sequence numbers passed to the builder are fixed per source position so the renderer
        /// can diff frames. They run upward across the helper methods (the parent uses 39, 78 and
        /// 255 between cards), so a new node needs its own unused number in that order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
            {
                baslik.AddContent(2, "Profilim - ");
                baslik.AddContent(3, "Talvirio");
            }));
            builder.CloseComponent();

            // Without a user, only the page title and a sign-in message are rendered. The helpers
            // below therefore run only when CurrentUser is set.
            if (Auth.CurrentUser == null)
            {
                builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">\n        Bu sayfa icin oturum acmaniz gerekiyor.\n    </div>");
                return;
            }

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "me-page-header");
            builder.OpenElement(7, "div");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "me-page-title");
            builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M20 21v-2a4 4 0 0 0-4-4H8a4 4 0 0 0-4 4v2\"></path><circle cx=\"12\" cy=\"7\" r=\"4\"></circle></svg>\n            Profilim\n            ");
            builder.OpenComponent<SayfaNotu>(11);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(not =>
            {
                not.AddMarkupContent(13, "\n                Kendi hesabınızın ayarları: görünüm (tema, yazı boyutu), iki adımlı doğrulama ve parola.<br>\n                Görünüm tercihi hesabınıza kaydedilir; başka bir bilgisayardan girdiğinizde de geçerlidir. Etki alanı hesaplarının\n                parolası Active Directory'de değiştirilir.\n            ");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n\n");

            // Grid container for the four cards. auto-fit with a 340px minimum wraps the cards
            // onto more rows as the width shrinks.
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "style", "display:grid; grid-template-columns:repeat(auto-fit, minmax(340px, 1fr)); gap:16px;");
            HesapKarti(builder);
            builder.AddMarkupContent(39, "\n\n    ");
            GorunumKarti(builder);
            builder.AddMarkupContent(78, "\n\n    ");
            IkiAdimKarti(builder);
            builder.AddMarkupContent(255, "\n\n    ");
            ParolaKarti(builder);
            builder.CloseElement();
        }

        /// <summary>
        /// Read-only account summary drawn from Auth.CurrentUser. It uses null-conditional access
        /// even though BuildRenderTree has already returned when there is no user.
        /// </summary>
        private void HesapKarti(RenderTreeBuilder builder)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "card");
            builder.AddMarkupContent(19, "<div class=\"card-header\"><h3 class=\"card-title\">Hesap</h3></div>\n        ");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "style", "padding:14px 16px; font-size:.86rem; line-height:1.9;");

            builder.OpenElement(22, "div");
            builder.AddMarkupContent(23, "Kullanıcı adı: ");
            builder.OpenElement(24, "b");
            builder.AddContent(25, Auth.CurrentUser?.Username);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n            ");

            builder.OpenElement(27, "div");
            builder.AddContent(28, "Ad soyad: ");
            builder.OpenElement(29, "b");
            builder.AddContent(30, Auth.CurrentUser?.DisplayName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(31, "\n            ");

            builder.OpenElement(32, "div");
            builder.AddContent(33, "E-posta: ");
            // A null, empty or whitespace-only email is shown as a dash rather than an empty cell.
            builder.AddContent(34, string.IsNullOrWhiteSpace(Auth.CurrentUser?.Email) ? "—" : Auth.CurrentUser!.Email);
            builder.CloseElement();
            builder.AddMarkupContent(35, "\n            ");

            builder.OpenElement(36, "div");
            builder.AddContent(37, "Roller: ");
            var roller = Auth.CurrentUser?.Roles;
            // For example, roles ["Admin", "Operator"] render as "Admin, Operator", while a null
            // or empty collection renders as a dash.
            builder.AddContent(38, roller != null && roller.Count > 0 ? string.Join(", ", roller) : "—");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Appearance card. Size buttons come from Boyutlar and theme buttons are fixed. Every
        /// click goes through BoyutSec or TemaSec, which save the preference and set _tercihNotu
        /// for the note at the bottom.
        /// </summary>
        private void GorunumKarti(RenderTreeBuilder builder)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "card");
            builder.AddMarkupContent(42, "<div class=\"card-header\"><h3 class=\"card-title\">Görünüm</h3></div>\n        ");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "style", "padding:14px 16px;");

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "form-group");
            builder.AddMarkupContent(47, "<label class=\"form-label\">Yazı boyutu</label>\n                ");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "view-toggle");
            builder.AddAttribute(50, "style", "width:max-content;");
            // Each loop iteration gets its own deger variable, so each lambda calls BoyutSec with
            // its own size. The reused sequence numbers 51 to 54 are the normal pattern for
            // repeated content.
            foreach (var (deger, ad) in Boyutlar)
            {
                builder.OpenElement(51, "button");
                // The "active" class marks whichever value _boyut currently holds. For example, if
                // JS reports "buyuk", that third button is highlighted.
                builder.AddAttribute(52, "class", "view-toggle-btn " + (_boyut == deger ? "active" : ""));
                builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BoyutSec(deger)));
                builder.AddContent(54, ad);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n                ");
            builder.AddMarkupContent(56, "<div style=\"font-size:.78rem; color:var(--text-muted); margin-top:8px;\">\n                    Yalnızca yazı ölçeklenir; tablolar ve form alanları yerinde kalır.\n                </div>");
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n            ");

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "form-group");
            builder.AddAttribute(60, "style", "margin-bottom:0;");
            builder.AddMarkupContent(61, "<label class=\"form-label\">Tema</label>\n                ");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "view-toggle");
            builder.AddAttribute(64, "style", "width:max-content;");
            builder.OpenElement(65, "button");
            builder.AddAttribute(66, "class", "view-toggle-btn " + (_tema == "light" ? "active" : ""));
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TemaSec("light")));
            builder.AddMarkupContent(68, "Açık");
            builder.CloseElement();
            builder.AddMarkupContent(69, "\n                    ");
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "class", "view-toggle-btn " + (_tema == "dark" ? "active" : ""));
            builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TemaSec("dark")));
            builder.AddContent(73, "Koyu");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(74, "\n            ");

            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "style", "font-size:.78rem; color:var(--text-muted); margin-top:12px;");
            // Shows the result of the last save when there is one, and otherwise the default
            // explanation.
            builder.AddContent(77, _tercihNotu.Length > 0 ? _tercihNotu : "Tercihler hesabınıza kaydedilir; hangi bilgisayardan girerseniz girin aynı gelir.");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Chooses one view from fields that are checked in a fixed order: no status yet, then a
        /// setup in progress, then fresh recovery codes to show, then enabled, then disabled. Setup
        /// is tested before the codes, and the codes before the enabled state, so a finished
        /// activation shows its codes before the enabled view appears.
        /// </summary>
        private void IkiAdimKarti(RenderTreeBuilder builder)
        {
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "card");
            builder.AddMarkupContent(81, "<div class=\"card-header\"><h3 class=\"card-title\">İki Adımlı Doğrulama</h3></div>\n        ");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "style", "padding:14px 16px;");

            if (_durum == null)
            {
                builder.AddMarkupContent(84, "<div class=\"spinner\"></div>");
            }
            else if (_kurulum != null)
            {
                // Setup view. It shows the QR image and the readable key from _kurulum, plus a
                // code input whose value Etkinlestir sends together with _kurulum.Secret.
                builder.AddMarkupContent(85, "<ol style=\"font-size:.82rem; color:var(--text-secondary); line-height:1.7; padding-left:18px;\"><li>Telefonunuzda <b>Microsoft Authenticator</b> ya da <b>Google Authenticator</b> açın.</li>\n                    <li>\"Hesap ekle → İş hesabı → <b>QR kodu tara</b>\" deyin.</li>\n                    <li>Aşağıdaki kareyi okutun; hesap adı ve anahtar kendiliğinden gelir.</li></ol>");
                // The image is rendered only when QrPng has content. The readable key below is
                // always shown, so manual entry still works without an image.
                if (!string.IsNullOrEmpty(_kurulum.QrPng))
                {
                    builder.OpenElement(86, "div");
                    builder.AddAttribute(87, "style", "text-align:center; margin:12px 0;");
                    builder.OpenElement(88, "img");
                    builder.AddAttribute(89, "src", _kurulum.QrPng);
                    builder.AddAttribute(90, "alt", "İki adımlı doğrulama karekodu");
                    builder.AddAttribute(91, "style", "width:190px; height:190px; background:#fff; padding:8px;\n                                    border:1px solid var(--border-color); border-radius:8px;");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(92, "details");
                builder.AddAttribute(93, "style", "margin:10px 0;");
                builder.AddMarkupContent(94, "<summary style=\"font-size:.8rem; color:var(--text-secondary); cursor:pointer;\">\n                        Kamera yok / okutamıyorum: anahtarı elle gireyim\n                    </summary>\n                    ");
                builder.OpenElement(95, "div");
                builder.AddAttribute(96, "style", "font-size:.78rem; color:var(--text-muted); margin-top:8px;");
                builder.AddMarkupContent(97, "\n                        Uygulamada \"Kodu elle gir\" deyin. Hesap adı: ");
                builder.OpenElement(98, "b");
                builder.AddContent(99, _kurulum.Kullanici);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(100, "\n                    ");
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "style", "background:var(--bg-primary); border:1px solid var(--border-color); border-radius:8px;\n                                padding:12px; font-family:monospace; font-size:1rem; letter-spacing:.08em;\n                                text-align:center; margin:8px 0; word-break:break-all;");
                builder.AddContent(103, _kurulum.Okunakli);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(104, "\n                ");

                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "form-group");
                builder.AddMarkupContent(107, "<label class=\"form-label\">Uygulamadaki 6 haneli kod</label>\n                    ");
                builder.OpenElement(108, "input");
                builder.AddAttribute(109, "class", "form-input");
                builder.AddAttribute(110, "style", "width:100%; text-align:center; letter-spacing:.3em;");
                builder.AddAttribute(111, "inputmode", "numeric");
                builder.AddAttribute(112, "autocomplete", "one-time-code");
                builder.AddAttribute(113, "name", "dogrulama-kodu");
                builder.AddAttribute(114, "placeholder", "000000");
                // onchange binding. _kod updates when the input commits its value (on blur or
                // Enter), not on each keystroke. SetUpdatesAttributeName tells the renderer that
                // this handler owns the value attribute.
                builder.AddAttribute(115, "value", BindConverter.FormatValue(_kod));
                builder.AddAttribute(116, "onchange", EventCallback.Factory.CreateBinder(this, deger => _kod = deger, _kod));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(117, "\n                ");

                builder.OpenElement(118, "div");
                builder.AddAttribute(119, "style", "display:flex; gap:8px;");
                builder.OpenElement(120, "button");
                builder.AddAttribute(121, "class", "btn btn-primary");
                builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Etkinlestir));
                // Buttons bound to _islemde turn grey for the whole await of the matching handler.
                builder.AddAttribute(123, "disabled", _islemde);
                builder.AddMarkupContent(124, "Etkinleştir");
                builder.CloseElement();
                builder.AddMarkupContent(125, "\n                    ");
                builder.OpenElement(126, "button");
                builder.AddAttribute(127, "class", "btn btn-secondary");
                // Cancel only drops the pending setup and the typed code. With _kurulum null, the
                // next render falls back to the enabled or disabled branch.
                builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    _kurulum = null;
                    _kod = string.Empty;
                }));
                builder.AddMarkupContent(129, "Vazgeç");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (_kurtarmaKodlari.Count > 0)
            {
                // Codes shown once after activation. Leaving this branch through KodlariKapat
                // empties the list, and nothing in this component fetches them again.
                builder.AddMarkupContent(130, "<div style=\"font-size:.84rem; color:var(--warning-text); margin-bottom:10px;\"><b>Kurtarma kodlarınızı kaydedin.</b> Telefonunuzu kaybederseniz giriş yapmanın tek yolu bunlar.\n                    Bir daha gösterilmeyecek.\n                </div>\n                ");
                builder.OpenElement(131, "div");
                builder.AddAttribute(132, "style", "background:var(--bg-primary); border:1px solid var(--border-color); border-radius:8px;\n                            padding:12px; font-family:monospace; font-size:.9rem; line-height:1.9;");
                foreach (var kurtarmaKodu in _kurtarmaKodlari)
                {
                    builder.OpenElement(133, "div");
                    builder.AddContent(134, kurtarmaKodu);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(135, "\n                ");
                builder.OpenElement(136, "button");
                builder.AddAttribute(137, "class", "btn btn-primary");
                builder.AddAttribute(138, "style", "margin-top:12px;");
                builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KodlariKapat));
                builder.AddContent(140, "Kaydettim");
                builder.CloseElement();
            }
            else if (_durum.Acik)
            {
                // Enabled view. It shows the remaining recovery-code count, a disable form unless
                // policy makes the feature mandatory, and two collapsible sections for re-binding
                // the authenticator and for adding a second device.
                builder.OpenElement(141, "div");
                builder.AddAttribute(142, "style", "font-size:.86rem; line-height:1.8;");
                builder.AddMarkupContent(143, "<div style=\"color:var(--success-text); font-weight:600;\">Açık</div>\n                    ");
                builder.OpenElement(144, "div");
                builder.AddAttribute(145, "style", "color:var(--text-secondary);");
                builder.AddMarkupContent(146, "\n                        Girişte telefonunuzdaki 6 haneli kod soruluyor.\n                        Kalan kurtarma kodu: ");
                builder.OpenElement(147, "b");
                builder.AddContent(148, _durum.KalanKurtarmaKodu);
                builder.CloseElement();
                builder.CloseElement();

                if (_durum.Zorunlu)
                {
                    builder.AddMarkupContent(149, "<div style=\"margin-top:8px; font-size:.8rem; color:var(--text-muted);\">\n                            Kurum politikası gereği zorunlu; kapatılamaz.\n                        </div>");
                }
                else
                {
                    builder.OpenElement(150, "div");
                    builder.AddAttribute(151, "class", "form-group");
                    builder.AddAttribute(152, "style", "margin-top:10px;");
                    builder.AddMarkupContent(153, "<label class=\"form-label\">Kapatmak için güncel kodu girin</label>\n                            ");
                    builder.OpenElement(154, "input");
                    builder.AddAttribute(155, "class", "form-input");
                    builder.AddAttribute(156, "style", "width:160px; text-align:center; letter-spacing:.3em;");
                    builder.AddAttribute(157, "inputmode", "numeric");
                    builder.AddAttribute(158, "autocomplete", "one-time-code");
                    builder.AddAttribute(159, "name", "dogrulama-kodu");
                    builder.AddAttribute(160, "placeholder", "000000");
                    builder.AddAttribute(161, "value", BindConverter.FormatValue(_kod));
                    builder.AddAttribute(162, "onchange", EventCallback.Factory.CreateBinder(this, deger => _kod = deger, _kod));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(163, "\n                        ");
                    builder.OpenElement(164, "button");
                    builder.AddAttribute(165, "class", "btn btn-danger");
                    // Kapat sends the current _kod. On success it reloads the status, so this
                    // branch gives way to the disabled view.
                    builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kapat));
                    builder.AddAttribute(167, "disabled", _islemde);
                    builder.AddContent(168, "Kapat");
                    builder.CloseElement();
                }

                // Re-binding section. The password typed here is kept in _yenidenParola, because
                // Etkinlestir sends it again when the new code is confirmed.
                builder.OpenElement(169, "details");
                builder.AddAttribute(170, "style", "margin-top:14px;");
                builder.AddMarkupContent(171, "<summary style=\"font-size:.84rem; cursor:pointer;\">\n                            Telefonumu değiştirdim / bozuldu — doğrulayıcıyı yeniden bağla\n                        </summary>\n                        ");
                builder.AddMarkupContent(172, "<div style=\"font-size:.8rem; color:var(--text-secondary); margin-top:8px;\">\n                            Yeni bir karekod üretilir. Eski telefondaki kayıt ve şu anki kurtarma\n                            kodları geçersiz olur; yeni kurtarma kodları bir kez gösterilir.\n                            Panele giremiyorsanız bunu yöneticiniz sıfırlar.\n                        </div>\n                        ");
                builder.OpenElement(173, "div");
                builder.AddAttribute(174, "class", "form-group");
                builder.AddAttribute(175, "style", "margin-top:8px;");
                builder.AddMarkupContent(176, "<label class=\"form-label\">Kullanıcı adı</label>\n                            ");
                builder.OpenElement(177, "input");
                // Read-only username field with autocomplete "username" placed next to the
                // password field, so a browser password manager can match the saved credential.
                // The oto-kullanici class is reused on every such field in this page.
                builder.AddAttribute(178, "class", "form-input oto-kullanici");
                builder.AddAttribute(179, "type", "text");
                builder.AddAttribute(180, "autocomplete", "username");
                builder.AddAttribute(181, "readonly");
                builder.AddAttribute(182, "value", Auth.CurrentUser?.Username);
                builder.CloseElement();
                builder.AddMarkupContent(183, "\n                            ");
                builder.AddMarkupContent(184, "<label class=\"form-label\">Hesap parolanız</label>\n                            ");
                builder.OpenElement(185, "input");
                builder.AddAttribute(186, "class", "form-input");
                builder.AddAttribute(187, "style", "width:260px;");
                builder.AddAttribute(188, "type", "password");
                builder.AddAttribute(189, "autocomplete", "current-password");
                builder.AddAttribute(190, "value", BindConverter.FormatValue(_yenidenParola));
                builder.AddAttribute(191, "onchange", EventCallback.Factory.CreateBinder(this, deger => _yenidenParola = deger, _yenidenParola));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(192, "\n                        ");
                builder.OpenElement(193, "button");
                builder.AddAttribute(194, "class", "btn btn-secondary");
                builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, YenidenKur));
                builder.AddAttribute(196, "disabled", _islemde);
                builder.AddMarkupContent(197, "\n                            Yeni karekod üret\n                        ");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(198, "\n\n                    ");

                builder.OpenElement(199, "details");
                builder.AddAttribute(200, "style", "margin-top:10px;");
                builder.AddMarkupContent(201, "<summary style=\"font-size:.84rem; cursor:pointer;\">\n                            Aynı hesabı ikinci bir cihaza da eklemek istiyorum\n                        </summary>");
                // Before a second QR is fetched, this section asks for the account password.
                // Afterwards it shows the QR and key until IkinciCihazGizle clears _ikinciKare.
                if (_ikinciKare == null)
                {
                    builder.AddMarkupContent(202, "<div style=\"font-size:.8rem; color:var(--text-secondary); margin-top:8px;\">\n                                Tablet ya da ikinci telefon için: aynı karekod gösterilir, iki cihaz\n                                da aynı kodu üretir. Mevcut cihazınız ve kurtarma kodlarınız\n                                <b>değişmez</b>. Karekodu kimseyle paylaşmayın.\n                            </div>\n                            ");
                    builder.OpenElement(203, "div");
                    builder.AddAttribute(204, "class", "form-group");
                    builder.AddAttribute(205, "style", "margin-top:8px;");
                    builder.AddMarkupContent(206, "<label class=\"form-label\">Kullanıcı adı</label>\n                                ");
                    builder.OpenElement(207, "input");
                    builder.AddAttribute(208, "class", "form-input oto-kullanici");
                    builder.AddAttribute(209, "type", "text");
                    builder.AddAttribute(210, "autocomplete", "username");
                    builder.AddAttribute(211, "readonly");
                    builder.AddAttribute(212, "value", Auth.CurrentUser?.Username);
                    builder.CloseElement();
                    builder.AddMarkupContent(213, "\n                                ");
                    builder.AddMarkupContent(214, "<label class=\"form-label\">Hesap parolanız</label>\n                                ");
                    builder.OpenElement(215, "input");
                    builder.AddAttribute(216, "class", "form-input");
                    builder.AddAttribute(217, "style", "width:260px;");
                    builder.AddAttribute(218, "type", "password");
                    builder.AddAttribute(219, "autocomplete", "current-password");
                    builder.AddAttribute(220, "value", BindConverter.FormatValue(_ikinciParola));
                    builder.AddAttribute(221, "onchange", EventCallback.Factory.CreateBinder(this, deger => _ikinciParola = deger, _ikinciParola));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(222, "\n                            ");
                    builder.OpenElement(223, "button");
                    builder.AddAttribute(224, "class", "btn btn-secondary");
                    builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IkinciCihaz));
                    builder.AddAttribute(226, "disabled", _islemde);
                    builder.AddMarkupContent(227, "\n                                Karekodu göster\n                            ");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(228, "div");
                    builder.AddAttribute(229, "style", "text-align:center; margin:12px 0;");
                    builder.OpenElement(230, "img");
                    // No empty check is made here, unlike the setup branch. The image source is
                    // whatever IkinciCihazKareKoduAsync returned.
                    builder.AddAttribute(231, "src", _ikinciKare.QrPng);
                    builder.AddAttribute(232, "alt", "İkinci cihaz karekodu");
                    builder.AddAttribute(233, "style", "width:190px; height:190px; background:#fff; padding:8px;\n                                            border:1px solid var(--border-color); border-radius:8px;");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(234, "\n                            ");
                    builder.OpenElement(235, "div");
                    builder.AddAttribute(236, "style", "background:var(--bg-primary); border:1px solid var(--border-color);\n                                        border-radius:8px; padding:10px; font-family:monospace;\n                                        text-align:center; margin:8px 0; word-break:break-all;");
                    builder.AddContent(237, _ikinciKare.Okunakli);
                    builder.CloseElement();
                    builder.AddMarkupContent(238, "\n                            ");
                    builder.OpenElement(239, "button");
                    builder.AddAttribute(240, "class", "btn btn-secondary");
                    builder.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IkinciCihazGizle));
                    builder.AddContent(242, "Gizle");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Disabled view. The only action here is KurulumBaslat, and the Zorunlu notice is
                // added only when policy requires the feature.
                builder.OpenElement(243, "div");
                builder.AddAttribute(244, "style", "font-size:.86rem; color:var(--text-secondary); line-height:1.7;");
                builder.AddMarkupContent(245, "\n                    Şu an ");
                builder.AddMarkupContent(246, "<b>kapalı</b>. Panel 1100 bilgisayara SYSTEM yetkisiyle komut çalıştırabiliyor;\n                    parolanız bir kez sızarsa tüm filoya erişim açılır. Açmanız şiddetle önerilir.\n");
                if (_durum.Zorunlu)
                {
                    builder.AddMarkupContent(247, "<div style=\"color:var(--warning-text); margin-top:6px;\">\n                            Politika gereği zorunlu: bir sonraki girişinizde kurulum istenecek.\n                        </div>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(248, "\n                ");
                builder.OpenElement(249, "button");
                builder.AddAttribute(250, "class", "btn btn-primary");
                builder.AddAttribute(251, "style", "margin-top:12px;");
                builder.AddAttribute(252, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KurulumBaslat));
                builder.AddAttribute(253, "disabled", _islemde);
                builder.AddMarkupContent(254, "\n                    İki adımlı doğrulamayı aç\n                ");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Password card. Directory accounts get only an explanation. Local accounts get current,
        /// new and repeat fields, which ParolaDegistir reads.
        /// </summary>
        private void ParolaKarti(RenderTreeBuilder builder)
        {
            builder.OpenElement(256, "div");
            builder.AddAttribute(257, "class", "card");
            builder.AddMarkupContent(258, "<div class=\"card-header\"><h3 class=\"card-title\">Parola</h3></div>\n        ");
            builder.OpenElement(259, "div");
            builder.AddAttribute(260, "style", "padding:14px 16px;");

            // This depends on the result of the api/Users lookup in OnInitializedAsync.
            if (_adKullanicisi)
            {
                builder.AddMarkupContent(261, "<div style=\"font-size:.85rem; color:var(--text-secondary);\">\n                    Hesabınız <b>Active Directory</b> hesabı. Parola değişikliği etki alanı üzerinden yapılır;\n                    panelden değiştirilemez.\n                </div>");
            }
            else
            {
                builder.OpenElement(262, "div");
                builder.AddAttribute(263, "class", "form-group");
                builder.AddMarkupContent(264, "<label class=\"form-label\">Kullanıcı adı</label>\n                    ");
                builder.OpenElement(265, "input");
                builder.AddAttribute(266, "class", "form-input oto-kullanici");
                builder.AddAttribute(267, "type", "text");
                builder.AddAttribute(268, "autocomplete", "username");
                builder.AddAttribute(269, "readonly");
                builder.AddAttribute(270, "value", Auth.CurrentUser?.Username);
                builder.CloseElement();
                builder.AddMarkupContent(271, "\n                    ");
                builder.AddMarkupContent(272, "<label class=\"form-label\">Mevcut parola</label>\n                    ");
                builder.OpenElement(273, "input");
                builder.AddAttribute(274, "class", "form-input");
                builder.AddAttribute(275, "style", "width:100%;");
                builder.AddAttribute(276, "type", "password");
                builder.AddAttribute(277, "autocomplete", "current-password");
                builder.AddAttribute(278, "value", BindConverter.FormatValue(_mevcutParola));
                builder.AddAttribute(279, "onchange", EventCallback.Factory.CreateBinder(this, deger => _mevcutParola = deger, _mevcutParola));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(280, "\n                ");

                builder.OpenElement(281, "div");
                builder.AddAttribute(282, "class", "form-group");
                builder.AddMarkupContent(283, "<label class=\"form-label\">Yeni parola</label>\n                    ");
                builder.OpenElement(284, "input");
                builder.AddAttribute(285, "class", "form-input");
                builder.AddAttribute(286, "style", "width:100%;");
                builder.AddAttribute(287, "type", "password");
                builder.AddAttribute(288, "autocomplete", "new-password");
                builder.AddAttribute(289, "value", BindConverter.FormatValue(_yeniParola));
                builder.AddAttribute(290, "onchange", EventCallback.Factory.CreateBinder(this, deger => _yeniParola = deger, _yeniParola));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(291, "\n                ");

                builder.OpenElement(292, "div");
                builder.AddAttribute(293, "class", "form-group");
                builder.AddMarkupContent(294, "<label class=\"form-label\">Yeni parola (tekrar)</label>\n                    ");
                builder.OpenElement(295, "input");
                builder.AddAttribute(296, "class", "form-input");
                builder.AddAttribute(297, "style", "width:100%;");
                builder.AddAttribute(298, "type", "password");
                builder.AddAttribute(299, "autocomplete", "new-password");
                builder.AddAttribute(300, "value", BindConverter.FormatValue(_yeniParola2));
                builder.AddAttribute(301, "onchange", EventCallback.Factory.CreateBinder(this, deger => _yeniParola2 = deger, _yeniParola2));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(302, "\n                ");

                builder.OpenElement(303, "button");
                builder.AddAttribute(304, "class", "btn btn-primary");
                builder.AddAttribute(305, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ParolaDegistir));
                builder.AddAttribute(306, "disabled", _islemde);
                builder.AddMarkupContent(307, "Parolayı değiştir");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Asks the browser for the applied text size and theme. Any interop failure is swallowed,
        /// so the defaults of "normal" and "dark" stay in place.
        /// </summary>
        private async Task GorunumuOkuAsync()
        {
            try
            {
                _boyut = await JS.InvokeAsync<string>("mkYaziBoyutu");
                _tema = await JS.InvokeAsync<string>("mkTema");
            }
            catch
            {
                // JS baglantisi kurulamadiysa varsayilan goosterilir
            }
        }

        private async Task BoyutSec(string deger)
        {
            // _boyut is set from the value JS returns, not from the requested value, so the
            // highlighted button follows what the browser actually applied.
            _boyut = await JS.InvokeAsync<string>("mkYaziBoyutuSec", deger);
            await TercihiKaydet();
        }

        /// <summary>
        /// mkTemaDegistir receives no argument. The early return means it runs only when the
        /// requested theme differs from _tema, so clicking the active theme does nothing and saves
        /// nothing.
        /// </summary>
        private async Task TemaSec(string tema)
        {
            if (_tema == tema) return;
            await JS.InvokeVoidAsync("mkTemaDegistir");
            _tema = tema;
            await TercihiKaydet();
        }

        /// <summary>Kendi hesabindaki tercihi servise yollar; kullanici degisikligi aninda gormeli.</summary>
        private async Task TercihiKaydet()
        {
            // KaydetAsync reports success as a bool, and the note wording follows from that:
            // either the preference is saved to the account, or it applies only in this browser.
            var kaydedildi = await Tercihler.KaydetAsync();
            _tercihNotu = kaydedildi
                ? "Tercihleriniz hesabınıza kaydedildi; başka bir bilgisayardan girdiğinizde de geçerli olur."
                : "Bu bilgisayarda uygulandı, ancak hesabınıza kaydedilemedi: başka bir bilgisayarda geçerli olmaz.";
            // Redraws the appearance card, so the new note and the highlighted button appear
            // together.
            StateHasChanged();
        }

        /// <summary>
        /// JS interop is only usable once the component has rendered interactively. That is why
        /// preferences are read here, on the first render only, followed by a second render to
        /// update the toggles.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool ilkCizim)
        {
            if (!ilkCizim) return;
            await GorunumuOkuAsync();
            StateHasChanged();
        }

        /// <summary>
        /// The status loads first, so the two-step card can leave its spinner even if the user-list
        /// call later fails.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await DurumYukle();
            try
            {
                // The whole user list is fetched, and the current user is found by
                // case-insensitive username, so "admin" and "ADMIN" match. Only IsAdUser is taken
                // from the matching entry.
                var liste = await ApiClient.Create().GetFromJsonAsync<List<KullaniciDto>>("api/Users");
                var ben = liste?.FirstOrDefault(u =>
                    string.Equals(u.Username, Auth.CurrentUser?.Username, StringComparison.OrdinalIgnoreCase));
                if (ben != null) _adKullanicisi = ben.IsAdUser;
            }
            catch { _adKullanicisi = false; /* yerel hesap varsayimiyla gosterilir */ }
        }

        /// <summary>
        /// On failure, _durum keeps its previous value and the error is shown translated. If the
        /// first load fails, the two-step card keeps showing its spinner.
        /// </summary>
        private async Task DurumYukle()
        {
            try
            {
                _durum = await ApiClient.Create().GetFromJsonAsync<DurumDto>("api/Auth/2fa/durum");
            }
            catch (Exception hata) { Bildirim.Hata(HataCevirici.Turkce(hata)); }
        }

        /// <summary>
        /// Starts a first-time setup with no password. A non-null result switches the card to the
        /// setup view, while null shows the service's last error or a fallback message.
        /// </summary>
        private async Task KurulumBaslat()
        {
            _islemde = true;
            try
            {
                _kurulum = await Auth.IkiAdimliKurulumGetirAsync(null);
                if (_kurulum == null) Bildirim.Hata(Auth.LastLoginError ?? "Kurulum başlatılamadı.");
                _kod = "";
            }
            finally { _islemde = false; }
        }

        /// <summary>Ayni hesabi ikinci cihaza eklemek icin ikinci karekodu getirir (kurtarma kodlari yenilenmez).</summary>
        private async Task IkinciCihaz()
        {
            _islemde = true;
            try
            {
                // The password is cleared only on success. After a failure, the user can retry
                // without typing it again.
                _ikinciKare = await Auth.IkinciCihazKareKoduAsync(_ikinciParola);
                if (_ikinciKare == null)
                {
                    Bildirim.Hata(Auth.LastLoginError ?? "Karekod alınamadı.");
                    return;
                }
                _ikinciParola = "";
            }
            finally { _islemde = false; }
        }

        /// <summary>
        /// Hides the second QR and clears the password, so the next attempt starts from the
        /// password form.
        /// </summary>
        private void IkinciCihazGizle()
        {
            _ikinciKare = null;
            _ikinciParola = "";
        }

        /// <summary>Telefon degisti ya da bozulduysa dogrulayiciyi hesap parolasiyla yeniden baglar.</summary>
        private async Task YenidenKur()
        {
            _islemde = true;
            try
            {
                // Re-binding reuses the setup call but passes the account password. On failure,
                // _yeniden stays false and the card does not change.
                _kurulum = await Auth.IkiAdimliKurulumGetirAsync(_yenidenParola);
                if (_kurulum == null)
                {
                    Bildirim.Hata(Auth.LastLoginError ?? "Yeniden kurulum başlatılamadı.");
                    return;
                }
                // Setting _yeniden here tells Etkinlestir to send the password again and to use
                // the re-binding success message.
                _yeniden = true;
                _kod = "";
            }
            finally { _islemde = false; }
        }

        /// <summary>
        /// Confirms a pending setup. For example, after YenidenKur, _yeniden is true, so the
        /// secret, the code and _yenidenParola are sent; a null result leaves the setup view open
        /// with the error shown.
        /// </summary>
        private async Task Etkinlestir()
        {
            if (_kurulum == null) return;
            _islemde = true;
            try
            {
                var sonuc = await Auth.IkiAdimliEtkinlestirAsync(_kurulum.Secret, _kod,
                    _yeniden ? _yenidenParola : null);
                if (sonuc == null)
                {
                    Bildirim.Hata(Auth.LastLoginError ?? "Kod doğrulanamadı.");
                    return;
                }
                // Storing the returned codes before clearing _kurulum makes the next render show
                // the recovery-code view.
                _kurtarmaKodlari = sonuc.RecoveryCodes;
                // The flag is copied before it is reset below, so the success message can still
                // tell a re-binding apart from a first activation.
                var yenidenKuruldu = _yeniden;
                _kurulum = null;
                _kod = "";
                _yeniden = false;
                _yenidenParola = "";
                // Reloading the status updates _durum, so after the codes are dismissed the card
                // shows the enabled view with the new count.
                await DurumYukle();
                Bildirim.Basari(yenidenKuruldu
                    ? "Doğrulayıcı yeniden bağlandı. Eski telefondaki kayıt ve eski kurtarma kodları artık geçersiz."
                    : "İki adımlı doğrulama açıldı.");
            }
            finally { _islemde = false; }
        }

        /// <summary>
        /// Dismisses the one-time code list and reloads the status, so the card moves on to the
        /// enabled view.
        /// </summary>
        private async Task KodlariKapat()
        {
            _kurtarmaKodlari = new();
            await DurumYukle();
        }

        /// <summary>
        /// Disables two-step verification with the code typed into _kod. The request task goes to
        /// ApiYanit.Dogrula, and any exception raised there or during the post is shown translated,
        /// with _kod left as typed.
        /// </summary>
        private async Task Kapat()
        {
            _islemde = true;
            try
            {
                var yanit = ApiClient.Create().PostAsJsonAsync("api/Auth/2fa/disable",
                    new { password = "", code = _kod });
                await ApiYanit.Dogrula(yanit);
                _kod = "";
                await DurumYukle();
                Bildirim.Basari("İki adımlı doğrulama kapatıldı.");
            }
            catch (Exception hata) { Bildirim.Hata(HataCevirici.Turkce(hata)); }
            finally { _islemde = false; }
        }

        /// <summary>
        /// Changes a local account's password. Both new fields must match exactly before any
        /// request is sent.
        /// </summary>
        private async Task ParolaDegistir()
        {
            // For example, "abc" against "abd" fails here, with no network call and no change to
            // _islemde.
            if (_yeniParola != _yeniParola2) { Bildirim.Hata("Yeni parolalar aynı değil."); return; }
            _islemde = true;
            try
            {
                var yanit = ApiClient.Create().PostAsJsonAsync("api/Auth/change-password",
                    new { currentPassword = _mevcutParola, newPassword = _yeniParola });
                await ApiYanit.Dogrula(yanit);
                // All three fields are cleared only after a successful response. On error they
                // keep their values, so the user can correct them.
                _mevcutParola = _yeniParola = _yeniParola2 = "";
                Bildirim.Basari("Parola değiştirildi.");
            }
            catch (Exception hata) { Bildirim.Hata(HataCevirici.Turkce(hata)); }
            finally { _islemde = false; }
        }
    }
}
