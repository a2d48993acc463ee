/*
 * Runs the product registration screen as a hand-built Blazor component: it loads registration
 * details from the server, collects an application form and asks the server to e-mail a 6-digit
 * code, then sends that code back to activate the demo license. As a second route, it uploads a
 * license file received by e-mail. Both successful routes end in Tamamlandi, which refreshes the
 * license state and fully reloads the page. _adim chooses which step is drawn, and _calisiyor is
 * shared by every server call to disable buttons while a request is running. Users without the
 * productlicense.manage permission get only a note and a logout button, and no server data is
 * loaded for them.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components;

/// <summary>
/// Ürün kayıt / etkinleştirme adımı. Lisans yönetme yetkisi olan yönetici demo lisansını burada
/// başvuru + e-posta kodu ile alır; sunucunun internet bağlantısı yoksa e-postayla gelen lisans
/// dosyasını yükler. Yetkisi olmayan kullanıcı yalnızca bir not ve çıkış düğmesi görür.
/// </summary>
public class UrunKayit : ComponentBase
{
    /// <summary>
    /// Used twice: DosyaSecildi rejects a larger file as soon as it is picked, and DosyayiYukle
    /// passes it to OpenReadStream as the read cap.
    /// </summary>
    private const long EnBuyukBoyut = 2_000_000; // .klisans dosyaları birkaç KB; 2 MB bol fazla

    /// <summary>
    /// Filled by the Blazor injector before OnInitializedAsync runs; the null! initializers only
    /// silence nullable warnings.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private LisansDurumServisi LisansDurum { get; set; } = null!;
    [Inject] private BildirimService Bildirim { get; set; } = null!;
    [Inject] private ServerApiClient ApiClient { get; set; } = null!;
    [Inject] private AuthStateService Auth { get; set; } = null!;

    /// <summary>
    /// Stays a default instance until the server answers, so the header shows the class defaults of
    /// 30 days and 10 computers. It also stays that way when the request fails or the user lacks
    /// permission.
    /// </summary>
    private Bilgi _bilgi = new();
    /// <summary>
    /// Values typed into the step-1 inputs; they are trimmed only when validated and when sent, not
    /// when stored.
    /// </summary>
    private readonly Form _f = new();
    private int _adim = 1; // 1 = form, 2 = kod
    /// <summary>
    /// Digits-only code, at most 6 characters, built by KodYazildi from the raw input text.
    /// </summary>
    private string _kod = "";
    /// <summary>
    /// Server message shown above the code input in step 2; it stays empty when the user goes there
    /// through "Kodum var" without sending.
    /// </summary>
    private string _gonderimMesaji = "";
    /// <summary>
    /// Set for the whole duration of each server call and cleared in finally. While set, the
    /// buttons are disabled and automatic or Enter-key activation is skipped.
    /// </summary>
    private bool _calisiyor;
    /// <summary>
    /// Drives the open attribute of the offline details panel; set to true when a server reply
    /// reports Ulasilamadi.
    /// </summary>
    private bool _cevrimdisiAcik;
    /// <summary>
    /// Son kendiliğinden denenen kod; aynı değerle ikinci kez kendiliğinden deneme yapılmaz.
    /// </summary>
    private string _kendiliginden = "";
    /// <summary>
    /// Set by DosyaSecildi and cleared again when the file is too large; the upload button stays
    /// disabled while it is null.
    /// </summary>
    private IBrowserFile? _dosya;

    /// <summary>
    /// Sequence numbers are fixed literals because Blazor diffs renders by them. A new element
    /// needs its own unused number rather than a renumbering or a computed value, or the diff can
    /// mix up or rebuild nodes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(t =>
        {
            t.AddMarkupContent(2, "Ürün kaydı - ");
            t.AddContent(3, "Talvirio");
        }));
        b.CloseComponent();
        b.AddMarkupContent(4, "\n\n");
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "urun-kayit");
        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "card urun-kayit-kart");

        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "urun-kayit-baslik");
        // Whitespace text nodes like the one after the image copy the markup layout and carry no
        // meaning.
        b.AddMarkupContent(11, "<img src=\"marka/logo.png\" alt width=\"40\" height=\"40\">\n            ");
        b.OpenElement(12, "div");
        b.OpenElement(13, "div");
        b.AddAttribute(14, "style", "font-weight:700; font-size:1.1rem;");
        b.AddContent(15, "Talvirio");
        b.AddMarkupContent(16, " ürün kaydı");
        b.CloseElement();
        b.AddMarkupContent(17, "\n                ");
        b.OpenElement(18, "div");
        b.AddAttribute(19, "style", "color:var(--text-secondary); font-size:.85rem;");
        b.AddMarkupContent(20, "\n                    Kullanmaya başlamak için kurumunuzu kaydedin. Demo ");
        // DemoGun and DemoTerminal come from _bilgi, so they show the class defaults until
        // OnInitializedAsync replaces the object.
        b.AddContent(21, _bilgi.DemoGun);
        b.AddMarkupContent(22, " gün süreyle\n                    en fazla ");
        b.AddContent(23, _bilgi.DemoTerminal);
        b.AddMarkupContent(24, " bilgisayar yönetir.\n                ");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Same permission string as in OnInitializedAsync; if the two checks differ, a user could
        // see the form without its data having been loaded.
        if (!Auth.HasPermission("productlicense.manage"))
        {
            b.AddMarkupContent(25, "<div class=\"urun-kayit-not\">\n                Bu kurulumun ürün kaydı henüz yapılmadı. Kaydı, lisans yönetme yetkisi olan bir\n                yöneticinin yapması gerekiyor.\n            </div>\n            ");
            b.OpenElement(26, "button");
            b.AddAttribute(27, "class", "btn btn-secondary btn-block");
            b.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cikis));
            b.AddMarkupContent(29, "Çıkış yap");
            b.CloseElement();
        }
        else
        {
            // Shown above either step when the server reports a problem with an existing license
            // file, so the user knows why registration is being asked for again.
            if (!string.IsNullOrEmpty(_bilgi.YuklemeHatasi))
            {
                b.OpenElement(30, "div");
                b.AddAttribute(31, "class", "urun-kayit-uyari");
                b.AddMarkupContent(32, "Sunucudaki lisans dosyası kullanılamıyor: ");
                b.AddContent(33, _bilgi.YuklemeHatasi);
                b.CloseElement();
            }

            // Step 1 is the application form and every other value is the code step; the two
            // buttons at the bottom of each branch switch between them without clearing any
            // entered values.
            if (_adim == 1)
            {
                b.OpenElement(34, "div");
                b.AddAttribute(35, "class", "urun-kayit-satir");
                b.OpenElement(36, "div");
                b.AddAttribute(37, "class", "form-group");
                b.AddMarkupContent(38, "<label class=\"form-label\" for=\"uk-ad\">Ad soyad *</label>\n                        ");
                b.OpenElement(39, "input");
                b.AddAttribute(40, "id", "uk-ad");
                b.AddAttribute(41, "class", "form-input");
                b.AddAttribute(42, "maxlength", "100");
                b.AddAttribute(43, "autocomplete", "name");
                b.AddAttribute(44, "value", BindConverter.FormatValue(_f.AdSoyad));
                // CreateBinder writes the field on the change event (typically on blur), not on
                // every keystroke. SetUpdatesAttributeName lets the renderer know that this event
                // updates the value attribute.
                b.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _f.AdSoyad = v, _f.AdSoyad));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(46, "\n                    ");
                b.OpenElement(47, "div");
                b.AddAttribute(48, "class", "form-group");
                b.AddMarkupContent(49, "<label class=\"form-label\" for=\"uk-gorev\">Görev / unvan</label>\n                        ");
                b.OpenElement(50, "input");
                b.AddAttribute(51, "id", "uk-gorev");
                b.AddAttribute(52, "class", "form-input");
                b.AddAttribute(53, "maxlength", "100");
                b.AddAttribute(54, "autocomplete", "organization-title");
                b.AddAttribute(55, "value", BindConverter.FormatValue(_f.Gorev));
                b.AddAttribute(56, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _f.Gorev = v, _f.Gorev));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();

                b.AddMarkupContent(57, "\n                ");
                b.OpenElement(58, "div");
                b.AddAttribute(59, "class", "form-group");
                b.AddMarkupContent(60, "<label class=\"form-label\" for=\"uk-kurum\">Kurum *</label>\n                    ");
                b.OpenElement(61, "input");
                b.AddAttribute(62, "id", "uk-kurum");
                b.AddAttribute(63, "class", "form-input");
                b.AddAttribute(64, "maxlength", "200");
                b.AddAttribute(65, "autocomplete", "organization");
                b.AddAttribute(66, "value", BindConverter.FormatValue(_f.Kurum));
                b.AddAttribute(67, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _f.Kurum = v, _f.Kurum));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.CloseElement();

                b.AddMarkupContent(68, "\n                ");
                b.OpenElement(69, "div");
                b.AddAttribute(70, "class", "urun-kayit-satir");
                b.OpenElement(71, "div");
                b.AddAttribute(72, "class", "form-group");
                b.AddMarkupContent(73, "<label class=\"form-label\" for=\"uk-eposta\">E-posta *</label>\n                        ");
                b.OpenElement(74, "input");
                b.AddAttribute(75, "id", "uk-eposta");
                b.AddAttribute(76, "class", "form-input");
                b.AddAttribute(77, "type", "email");
                b.AddAttribute(78, "maxlength", "150");
                b.AddAttribute(79, "autocomplete", "email");
                b.AddAttribute(80, "value", BindConverter.FormatValue(_f.Email));
                b.AddAttribute(81, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _f.Email = v, _f.Email));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(82, "\n                    ");
                b.OpenElement(83, "div");
                b.AddAttribute(84, "class", "form-group");
                b.AddMarkupContent(85, "<label class=\"form-label\" for=\"uk-tel\">Cep telefonu *</label>\n                        ");
                b.OpenElement(86, "input");
                b.AddAttribute(87, "id", "uk-tel");
                b.AddAttribute(88, "class", "form-input");
                b.AddAttribute(89, "type", "tel");
                b.AddAttribute(90, "maxlength", "30");
                b.AddAttribute(91, "autocomplete", "tel");
                b.AddAttribute(92, "placeholder", "05xx xxx xx xx");
                b.AddAttribute(93, "value", BindConverter.FormatValue(_f.Telefon));
                b.AddAttribute(94, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _f.Telefon = v, _f.Telefon));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();

                b.AddMarkupContent(95, "\n                ");
                b.OpenElement(96, "div");
                b.AddAttribute(97, "class", "form-group");
                b.AddMarkupContent(98, "<label class=\"form-label\" for=\"uk-il\">İl</label>\n                    ");
                b.OpenElement(99, "input");
                b.AddAttribute(100, "id", "uk-il");
                b.AddAttribute(101, "class", "form-input");
                b.AddAttribute(102, "maxlength", "50");
                b.AddAttribute(103, "autocomplete", "address-level1");
                b.AddAttribute(104, "value", BindConverter.FormatValue(_f.Il));
                b.AddAttribute(105, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _f.Il = v, _f.Il));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(106, "label");
                b.AddAttribute(107, "class", "urun-kayit-onay");
                b.OpenElement(108, "input");
                b.AddAttribute(109, "type", "checkbox");
                // Checkbox binding uses the checked attribute and a bool binder; FormHatasi
                // refuses to send while KvkkOnay is false.
                b.AddAttribute(110, "checked", BindConverter.FormatValue(_f.KvkkOnay));
                b.AddAttribute(111, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _f.KvkkOnay = v, _f.KvkkOnay));
                b.SetUpdatesAttributeName("checked");
                b.CloseElement();
                b.AddMarkupContent(112, "\n                    ");
                b.OpenElement(113, "span");
                b.OpenElement(114, "a");
                // The link target comes from the server; while _bilgi is still the default,
                // AydinlatmaAdresi is null.
                b.AddAttribute(115, "href", _bilgi.AydinlatmaAdresi);
                b.AddAttribute(116, "target", "_blank");
                b.AddAttribute(117, "rel", "noopener");
                b.AddMarkupContent(118, "Aydınlatma metnini");
                b.CloseElement();
                b.AddMarkupContent(119, " okudum;\n                        bilgilerimin demo lisansının verilmesi ve bu konuda benimle iletişim kurulması için işlenmesini kabul ediyorum. *\n                    ");
                b.CloseElement();
                b.CloseElement();

                b.AddMarkupContent(120, "\n                ");
                b.OpenElement(121, "label");
                b.AddAttribute(122, "class", "urun-kayit-onay");
                b.OpenElement(123, "input");
                b.AddAttribute(124, "type", "checkbox");
                b.AddAttribute(125, "checked", BindConverter.FormatValue(_f.IletisimIzni));
                b.AddAttribute(126, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _f.IletisimIzni = v, _f.IletisimIzni));
                b.SetUpdatesAttributeName("checked");
                b.CloseElement();
                b.AddMarkupContent(127, "\n                    ");
                b.AddMarkupContent(128, "<span>Ürün yenilikleri ve kampanyalar hakkında e-posta / SMS almak istiyorum (isteğe bağlı).</span>");
                b.CloseElement();

                b.OpenElement(129, "button");
                b.AddAttribute(130, "class", "btn btn-primary btn-block");
                // A bool attribute in Blazor is left out of the DOM when false, so the button is
                // disabled only while a request is running.
                b.AddAttribute(131, "disabled", _calisiyor);
                b.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Gonder));
                b.AddContent(133, _calisiyor ? "Gönderiliyor..." : "Etkinleştirme kodunu gönder");
                b.CloseElement();
                b.AddMarkupContent(134, "\n                ");
                b.OpenElement(135, "button");
                b.AddAttribute(136, "class", "btn btn-secondary btn-block");
                b.AddAttribute(137, "style", "margin-top:8px;");
                // Lets a user who already received a code skip sending the form; step 2 is then
                // shown without a server message.
                b.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _adim = 2; }));
                b.AddContent(139, "Kodum var");
                b.CloseElement();
            }
            else
            {
                // Only present after a successful Gonder, or when the server did not send a Mesaj
                // and the default text was used.
                if (!string.IsNullOrEmpty(_gonderimMesaji))
                {
                    b.OpenElement(140, "div");
                    b.AddAttribute(141, "class", "urun-kayit-not");
                    b.AddContent(142, _gonderimMesaji);
                    b.CloseElement();
                }
                b.OpenElement(143, "div");
                b.AddAttribute(144, "class", "form-group");
                b.AddMarkupContent(145, "<label class=\"form-label\" for=\"uk-kod\">E-postanıza gelen 6 haneli kod</label>\n                    ");
                b.OpenElement(146, "input");
                b.AddAttribute(147, "id", "uk-kod");
                b.AddAttribute(148, "class", "form-input urun-kayit-kod");
                b.AddAttribute(149, "inputmode", "numeric");
                // Allows one extra character so a pasted code with a separator such as "123 456"
                // still fits; KodYazildi strips it to the 6 digits.
                b.AddAttribute(150, "maxlength", "7");
                b.AddAttribute(151, "autocomplete", "one-time-code");
                // The raw value is not written back through a binder; KodYazildi handles every
                // keystroke through oninput instead.
                b.AddAttribute(152, "value", _kod);
                b.AddAttribute(153, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, KodYazildi));
                // Enter gives a way to retry the same code manually, because KodYazildi will not
                // automatically retry a value it already tried.
                b.AddAttribute(154, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, KodTusu));
                b.CloseElement();
                b.CloseElement();

                b.AddMarkupContent(155, "\n                ");
                b.OpenElement(156, "button");
                b.AddAttribute(157, "class", "btn btn-primary btn-block");
                b.AddAttribute(158, "disabled", _calisiyor);
                b.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Etkinlestir));
                b.AddContent(160, _calisiyor ? "Etkinleştiriliyor..." : "Etkinleştir");
                b.CloseElement();
                b.AddMarkupContent(161, "\n                ");
                b.OpenElement(162, "button");
                b.AddAttribute(163, "class", "btn btn-secondary btn-block");
                b.AddAttribute(164, "style", "margin-top:8px;");
                // Returning to step 1 keeps the typed code and the last automatically tried value,
                // so pasting the same code again later does not trigger a second automatic
                // attempt.
                b.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _adim = 1; }));
                b.AddMarkupContent(166, "Forma dön / kodu yeniden gönder");
                b.CloseElement();
            }

            b.OpenElement(167, "details");
            b.AddAttribute(168, "class", "urun-kayit-cevrimdisi");
            // Open only after a reply with Ulasilamadi; otherwise the panel starts collapsed and
            // the user can expand it.
            b.AddAttribute(169, "open", _cevrimdisiAcik);
            b.AddMarkupContent(170, "<summary>Sunucunun internet bağlantısı yok mu?</summary>\n                ");
            b.AddMarkupContent(171, "<ol><li>Telefonunuzla karekodu okutun (ya da adresi başka bir bilgisayarda açın) ve formu orada doldurun.</li>\n                    <li>E-postanıza gelen <b>.klisans</b> dosyasını aşağıdan yükleyin.</li></ol>\n                ");
            b.OpenElement(172, "div");
            b.AddAttribute(173, "class", "urun-kayit-qr");
            // QrPng is treated as base64 PNG data and embedded as a data URI, so no separate image
            // request is made.
            if (!string.IsNullOrEmpty(_bilgi.QrPng))
            {
                b.OpenElement(174, "img");
                b.AddAttribute(175, "src", "data:image/png;base64," + _bilgi.QrPng);
                b.AddAttribute(176, "alt", "Başvuru sayfasının karekodu");
                b.AddAttribute(177, "width", "180");
                b.AddAttribute(178, "height", "180");
                b.CloseElement();
            }
            b.OpenElement(179, "div");
            b.AddAttribute(180, "style", "min-width:0;");
            b.AddMarkupContent(181, "<div class=\"form-label\" style=\"margin-bottom:2px;\">Sunucu kimliği</div>\n                        ");
            b.OpenElement(182, "code");
            b.AddAttribute(183, "class", "urun-kayit-kimlik");
            // The server identity and address come from _bilgi and show as empty until the info
            // request succeeds.
            b.AddContent(184, _bilgi.MakineKimligi);
            b.CloseElement();
            b.AddMarkupContent(185, "\n                        ");
            b.AddMarkupContent(186, "<div class=\"form-label\" style=\"margin:10px 0 2px;\">Başvuru adresi</div>\n                        ");
            b.OpenElement(187, "code");
            b.AddAttribute(188, "class", "urun-kayit-adres");
            b.AddContent(189, _bilgi.WebAdresi);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.AddMarkupContent(190, "\n                ");
            b.OpenElement(191, "div");
            b.AddAttribute(192, "class", "form-group");
            b.AddAttribute(193, "style", "margin-top:12px;");
            b.AddMarkupContent(194, "<label class=\"form-label\">Lisans dosyası yükle (.klisans)</label>\n                    ");
            // The accept filter is only a browser hint; size is the only property the component
            // checks before uploading.
            b.OpenComponent<InputFile>(195);
            b.AddComponentParameter(196, "class", "form-input");
            b.AddComponentParameter(197, "accept", ".klisans");
            b.AddComponentParameter(198, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, DosyaSecildi));
            b.CloseComponent();
            b.CloseElement();
            b.AddMarkupContent(199, "\n                ");
            b.OpenElement(200, "button");
            b.AddAttribute(201, "class", "btn btn-secondary btn-block");
            // Needs both a selected file that passed the size check and no running request.
            b.AddAttribute(202, "disabled", _dosya == null || _calisiyor);
            b.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DosyayiYukle));
            b.AddMarkupContent(204, "Dosyayı yükle");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(205, "button");
            b.AddAttribute(206, "class", "btn btn-secondary btn-block");
            b.AddAttribute(207, "style", "margin-top:14px;");
            // The same logout action as in the no-permission branch, so a privileged user can also
            // leave without registering.
            b.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cikis));
            b.AddMarkupContent(209, "Çıkış yap");
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Returns early without permission, which leaves _bilgi at its defaults and the name field
    /// empty. Otherwise it prefills the name from the signed-in user and loads the registration
    /// info; a null JSON result becomes a new default Bilgi. On any exception only a notification
    /// is raised and the form stays usable with the defaults.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!Auth.HasPermission("productlicense.manage")) return;
        _f.AdSoyad = Auth.CurrentUser?.DisplayName ?? "";
        try
        {
            using var http = ApiClient.Create();
            _bilgi = await http.GetFromJsonAsync<Bilgi>("api/UrunLisans/kayit-bilgi") ?? new Bilgi();
        }
        catch (Exception ex)
        {
            Bildirim.Hata("Kayıt bilgileri okunamadı: " + ex.Turkce());
        }
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when every rule passes; the checks run in
    /// the order of the form fields.
    /// </summary>
    private string? FormHatasi()
    {
        if (_f.AdSoyad.Trim().Length < 3) return "Adınızı ve soyadınızı yazın.";
        if (_f.Kurum.Trim().Length < 2) return "Kurum adını yazın.";
        var e = _f.Email.Trim();
        var at = e.IndexOf('@');
        if (at < 1 || e.IndexOf('.', at) < at + 2 || e.EndsWith('.'))
            return "Geçerli bir e-posta adresi yazın; kod bu adrese gönderilir.";
        // Counts digits only, so spaces and dashes are ignored: "0532 123 45 67" has 11 digits and
        // passes, while a 9-digit number fails.
        if (_f.Telefon.Count(char.IsDigit) < 10)
            return "Geçerli bir telefon numarası yazın (en az 10 hane).";
        if (!_f.KvkkOnay) return "Devam etmek için aydınlatma metnini onaylamanız gerekiyor.";
        return null;
    }

    /// <summary>1. adım: başvuruyu sunucuya ilet; kod varsa 2. adıma geç.</summary>
    private async Task Gonder()
    {
        // Validation errors go to a notification and no request is made.
        if (FormHatasi() is { } h) { Bildirim.Hata(h); return; }
        _calisiyor = true;
        try
        {
            using var http = ApiClient.Create();
            // Anonymous-object member names become the JSON property names, so renaming a Form
            // property changes the posted field name for KvkkOnay and IletisimIzni.
            var yanit = await http.PostAsJsonAsync("api/UrunLisans/demo-basvuru", new
            {
                AdSoyad = _f.AdSoyad.Trim(), Gorev = _f.Gorev.Trim(), Kurum = _f.Kurum.Trim(),
                Email = _f.Email.Trim(), Telefon = _f.Telefon.Trim(), Il = _f.Il.Trim(),
                _f.KvkkOnay, _f.IletisimIzni
            });
            // Read before the status check so that both the error path and the success path can
            // use the parsed body; s is null when the body is not a Yanit.
            var s = await Govde(yanit);
            if (!yanit.IsSuccessStatusCode)
            {
                // A failure marked as unreachable opens the offline panel, pointing the user to
                // the license-file route.
                if (s?.Ulasilamadi == true) _cevrimdisiAcik = true;
                // Prefers the server's own ErrorMessage and falls back to ApiYanit.HataMesaji when
                // the body could not be parsed or had none.
                Bildirim.Hata(s?.ErrorMessage ?? await ApiYanit.HataMesaji(yanit));
                return;
            }
            _gonderimMesaji = s?.Mesaj ?? "Etkinleştirme kodu e-postanıza gönderildi.";
            // Only a successful reply moves to step 2; on failure the form stays filled in for
            // another try.
            _adim = 2;
        }
        catch (Exception ex) { Bildirim.Hata("Başvuru gönderilemedi: " + ex.Turkce()); }
        finally { _calisiyor = false; }
    }

    /// <summary>
    /// Otomatik-doldurma / yapıştırma tam 6 haneye düştüğü anda etkinleştirme kendiliğinden
    /// tetiklenir.
    /// </summary>
    private async Task KodYazildi(ChangeEventArgs e)
    {
        // Keeps only digits and at most six of them: "12-34 567" gives "123456", and "12a" gives
        // "12".
        _kod = new string((e.Value?.ToString() ?? "").Where(char.IsDigit).Take(6).ToArray());
        // Triggers only at exactly six digits, only once for a given value, and never while
        // another call is running. A failed automatic try with the same code must then be retried
        // by button or Enter.
        if (_kod.Length != 6 || _kod == _kendiliginden || _calisiyor) return;
        // Recorded before the call, so a second input event with the same six digits during or
        // after the attempt does nothing.
        _kendiliginden = _kod;
        await Etkinlestir();
    }

    private async Task KodTusu(KeyboardEventArgs e)
    {
        // Etkinlestir itself checks the length, so pressing Enter with fewer than six digits shows
        // the error message.
        if (e.Key == "Enter" && !_calisiyor) await Etkinlestir();
    }

    /// <summary>2. adım: e-postayla gelen kodu sunucuya ilet.</summary>
    private async Task Etkinlestir()
    {
        // _kod holds digits only, so six characters always means six digits.
        if (_kod.Length != 6) { Bildirim.Hata("E-postanıza gelen 6 haneli kodu yazın."); return; }
        _calisiyor = true;
        try
        {
            using var http = ApiClient.Create();
            var yanit = await http.PostAsJsonAsync("api/UrunLisans/demo-etkinlestir", new { Kod = _kod });
            var s = await Govde(yanit);
            if (!yanit.IsSuccessStatusCode)
            {
                // Same failure handling as in Gonder: an unreachable server opens the offline
                // panel, and the message comes from the body first.
                if (s?.Ulasilamadi == true) _cevrimdisiAcik = true;
                Bildirim.Hata(s?.ErrorMessage ?? await ApiYanit.HataMesaji(yanit));
                return;
            }
            // Only a success status reaches here; Tamamlandi reloads the page, so nothing after it
            // should depend on component state.
            Tamamlandi();
        }
        catch (Exception ex) { Bildirim.Hata("Etkinleştirilemedi: " + ex.Turkce()); }
        finally { _calisiyor = false; }
    }

    /// <summary>
    /// Only the first file is taken (single-file InputFile). A file that is too large is dropped
    /// right away, which keeps the upload button disabled.
    /// </summary>
    private void DosyaSecildi(InputFileChangeEventArgs e)
    {
        _dosya = e.File;
        if (_dosya.Size > EnBuyukBoyut)
        {
            Bildirim.Hata("Dosya çok büyük — lisans dosyası birkaç kilobayttır. Doğru dosyayı seçtiğinizden emin olun.");
            _dosya = null;
        }
    }

    /// <summary>Çevrimdışı yol: e-postayla gelen lisans dosyasını sunucuya yükler.</summary>
    private async Task DosyayiYukle()
    {
        // Guards against a click racing with a file being rejected.
        if (_dosya == null) return;
        _calisiyor = true;
        try
        {
            using var icerik = new MultipartFormDataContent();
            // OpenReadStream is given the same limit, so a file above EnBuyukBoyut fails while
            // reading rather than being sent in full.
            using var akis = _dosya.OpenReadStream(EnBuyukBoyut);
            var payload = new StreamContent(akis);
            payload.Headers.ContentType = new("application/octet-stream");
            // The server receives the file under the form field name "dosya" with the
            // browser-reported file name; the content, stream and client are disposed at the end
            // of the try block.
            icerik.Add(payload, "dosya", _dosya.Name);
            using var http = ApiClient.Create();
            var yanit = await http.PostAsync("api/UrunLisans/yukle", icerik);
            // Unlike the JSON routes, success is judged only by ApiYanit.HataMesaji returning
            // null; any message is shown and the page is not reloaded.
            if (await ApiYanit.HataMesaji(yanit) is { } h) { Bildirim.Hata(h); return; }
            Tamamlandi();
        }
        catch (Exception ex) { Bildirim.Hata("Lisans yüklenemedi: " + ex.Turkce()); }
        finally { _calisiyor = false; }
    }

    /// <summary>Lisans durumunu tazeler ve bulunulan sayfayı baştan yükler.</summary>
    private void Tamamlandi()
    {
        // Refreshes the license state before the reload starts.
        LisansDurum.Tazele();
        // forceLoad requests the current address again from the server instead of routing inside
        // the app, so the whole app restarts with the new license.
        Nav.NavigateTo(Nav.Uri, forceLoad: true);
    }

    private async Task Cikis() => await Auth.LogoutAsync();

    /// <summary>
    /// Returns null for any failure while reading, for example an empty or non-JSON error body, so
    /// callers fall back to their own messages.
    /// </summary>
    private static async Task<Yanit?> Govde(HttpResponseMessage y)
    {
        try { return await y.Content.ReadFromJsonAsync<Yanit>(); }
        catch { return null; }
    }

    /// <summary>
    /// Registration details returned by api/UrunLisans/kayit-bilgi; the numeric defaults are what
    /// the header shows when the server supplies nothing.
    /// </summary>
    private sealed class Bilgi
    {
        public string? MakineKimligi { get; set; }
        public int DemoGun { get; set; } = 30;
        public int DemoTerminal { get; set; } = 10;
        public string? WebAdresi { get; set; }
        public string? QrPng { get; set; }
        public string? AydinlatmaAdresi { get; set; }
        public string? YuklemeHatasi { get; set; }
    }

    /// <summary>
    /// Mutable form state that the input binders write to; strings start empty so the Trim calls in
    /// validation and sending never see null.
    /// </summary>
    private sealed class Form
    {
        public string AdSoyad { get; set; } = "";
        public string Gorev { get; set; } = "";
        public string Kurum { get; set; } = "";
        public string Email { get; set; } = "";
        public string Telefon { get; set; } = "";
        public string Il { get; set; } = "";
        public bool KvkkOnay { get; set; }
        public bool IletisimIzni { get; set; }
    }

    /// <summary>
    /// Common shape of the demo-basvuru and demo-etkinlestir replies: Mesaj is shown on success,
    /// ErrorMessage on failure, and Ulasilamadi opens the offline panel.
    /// </summary>
    private sealed class Yanit
    {
        public string? Mesaj { get; set; }
        public string? ErrorMessage { get; set; }
        public bool Ulasilamadi { get; set; }
    }
}
