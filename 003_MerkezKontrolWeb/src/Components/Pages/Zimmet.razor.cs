/*
 * Lists, filters, creates and acts on records of assets handed over to people, talking to the
 * api/Zimmet endpoints and drawing all markup by hand in BuildRenderTree. OnInitializedAsync loads
 * facilities and then the records into _liste. The getter Gorunen filters that list by _durum and
 * _ara, and both the table and the CSV export read from it. Opening the new-record dialog creates
 * the _yeni draft, which the optional machine picker can fill from a lazily cached api/Agents
 * list; Kaydet then posts the draft and reloads. Status-changing row actions go through Islem, and
 * setting _tutanak replaces the whole page with a printable handover sheet until it is cleared.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// Zimmet - varlıkların kime teslim edildiğini tutan kayıt.
///
/// Bilgisayar, monitör, yazıcı, telefon gibi BT varlıklarının bir kişiye verildiğini
/// yazılı olarak kaydeder. Yeni zimmette teslim alan kişiye e-postayla bir onay bağlantısı
/// gider; kişi panele girmeden teslim aldığını onaylar ya da gerekçesiyle reddeder ve bu
/// kayıt sunucuda durur. E-postası olmayanlar için tutanak yazdırılıp imzalatılır ve
/// yönetici Elle onayla'yı kullanır.
///
/// Silinmez: varlık geri alındığında kaydın durumu "iade" olur ve yine durur. Geçmişin
/// tutulması zimmetin özü; yanlış açılanlar için tek işlem iptal edilir.
/// </summary>
[Route("/zimmet")]
[Zimmet.EtkilesimliSunucu]
public class Zimmet : ComponentBase
{
    /// <summary>
    /// Full record list as last loaded from api/Zimmet; the filter, the option counts and the
    /// export all start from it.
    /// </summary>
    private List<ZimmetDto> _liste = new();
    /// <summary>
    /// Facilities for the dialog's select; while this list is empty the facility field is not
    /// drawn.
    /// </summary>
    private List<TesisDto> _tesisler = new();
    /// <summary>
    /// Picker entries, cached after the first successful api/Agents load in SeciciAc and reused by
    /// later openings.
    /// </summary>
    private List<ComputerPicker.PickerItem> _makineler = new();
    /// <summary>
    /// Distinct, sorted, non-empty domain names of the loaded agents, passed to the picker as
    /// Domains.
    /// </summary>
    private List<string> _alanlar = new();
    /// <summary>
    /// Raw search text as typed; Gorunen trims it before matching.
    /// </summary>
    private string _ara = "";
    /// <summary>
    /// Selected status code; an empty string means no status filter.
    /// </summary>
    private string _durum = "";
    /// <summary>
    /// _yukleniyor is true while Yukle runs, _islemde while Kaydet or Islem runs, and _secici while
    /// the machine picker is shown.
    /// </summary>
    private bool _yukleniyor, _islemde, _secici;
    /// <summary>
    /// Organisation name for the sheet header. TutanakAc fills it lazily and it is kept for the
    /// lifetime of the page instance.
    /// </summary>
    private string _kurum = "";

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    /// <summary>
    /// Every HTTP call on this page gets its client from ApiClient.Create() at the point of use; no
    /// client is held in a field.
    /// </summary>
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// Non-null exactly while the new-record dialog is open; it holds the draft that the dialog's
    /// inputs edit.
    /// </summary>
    private YeniZimmet? _yeni;
    /// <summary>
    /// Non-null while a handover sheet is shown; it refers to a row object taken from the list.
    /// </summary>
    private ZimmetDto? _tutanak;

    /// <summary>Sayfa etkileşimli sunucu kipinde çalışır.</summary>
    private sealed class EtkilesimliSunucuAttribute : RenderModeAttribute
    {
        /// <summary>
        /// The attribute is applied to the page as [Zimmet.EtkilesimliSunucu]; C# drops the
        /// Attribute suffix there. The event handlers and JS calls on this page run in that
        /// interactive server mode.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    /// <summary>Yeni zimmet penceresinin taslağı.</summary>
    private sealed class YeniZimmet
    {
        /// <summary>
        /// Empty for hand-typed assets; MakineSecildi sets it when a panel machine is picked.
        /// </summary>
        public string AgentId { get; set; } = "";
        public string VarlikAdi { get; set; } = "";
        public string VarlikTuru { get; set; } = "";
        public string MarkaModel { get; set; } = "";
        public string SeriNo { get; set; } = "";
        public string KunyeNo { get; set; } = "";
        /// <summary>
        /// 0 means no facility is selected; Kaydet sends that as null.
        /// </summary>
        public int FacilityId { get; set; }
        public string KisiAd { get; set; } = "";
        public string KisiKullanici { get; set; } = "";
        public string KisiEposta { get; set; } = "";
        public string KisiBirim { get; set; } = "";
        public string Aciklama { get; set; } = "";
    }

    /// <summary>
    /// Keyed by AgentId and filled in SeciciAc together with _makineler; MakineSecildi reads the
    /// name and inventory number from it.
    /// </summary>
    private Dictionary<string, (string Ad, string Kunye)> _kunyeler = new();

    /// <summary>
    /// Record as returned by api/Zimmet. The page only reads it and never edits it locally.
    /// </summary>
    private sealed class ZimmetDto
    {
        public int Id { get; set; }
        public string AgentId { get; set; } = "";
        public string VarlikAdi { get; set; } = "";
        public string VarlikTuru { get; set; } = "";
        public string MarkaModel { get; set; } = "";
        public string SeriNo { get; set; } = "";
        public string KunyeNo { get; set; } = "";
        public string TesisAdi { get; set; } = "";
        public string KisiAd { get; set; } = "";
        public string KisiKullanici { get; set; } = "";
        public string KisiEposta { get; set; } = "";
        public string KisiBirim { get; set; } = "";
        /// <summary>
        /// The code paths here handle onay_bekliyor, onaylandi, reddedildi and iade. Any other
        /// value is still rendered through the fallback branches of DurumAdi and DurumSinifi.
        /// </summary>
        public string Durum { get; set; } = "";
        public DateTimeOffset TeslimTarihi { get; set; }
        /// <summary>
        /// OnayZamani and IadeZamani are nullable. The sheet and the export check them for a value
        /// before formatting.
        /// </summary>
        public DateTimeOffset? OnayZamani { get; set; }
        public string OnayBilgisi { get; set; } = "";
        public DateTimeOffset? IadeZamani { get; set; }
        public string IadeAlan { get; set; } = "";
        public string RedGerekcesi { get; set; } = "";
        public string Aciklama { get; set; } = "";
        public string Olusturan { get; set; } = "";
        public DateTimeOffset Olusturma { get; set; }
    }

    /// <summary>
    /// Response body of the create call. Posta carries mail-related text and is empty when there is
    /// none.
    /// </summary>
    private sealed class OlusturSonucu
    {
        public string Posta { get; set; } = "";
    }

    /// <summary>
    /// Only Kurum is read from the single-record response.
    /// </summary>
    private sealed class TekSonuc
    {
        public string Kurum { get; set; } = "";
    }

    /// <summary>
    /// Id is what the dialog sends as FacilityId; Name is the text shown in the select.
    /// </summary>
    private sealed class TesisDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>Panelde kayıtlı makineler için seçici için.</summary>
    private sealed class AjanDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string? IpAddress { get; set; }
        public string? DomainName { get; set; }
        public string? TesisAdi { get; set; }
        public string? KunyeNo { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// Any Status other than 0 counts as online, and that drives the picker's badge.
        /// </summary>
        public bool IsOnline => Status != 0;
    }

    // ---------- görünüm ----------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each builder call has a fixed sequence number tied to its place in the source, and
        // Blazor's diff compares these across renders. Calls inside loops reuse the same numbers
        // on every pass. Any new call needs a number not used elsewhere in this component; the
        // highest here is 452, on the style block.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b =>
        {
            b.AddMarkupContent(2, "Zimmet Yönetimi - ");
            b.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();
        // Without agents.view only this notice and the style block are rendered.
        // OnInitializedAsync makes the same check, so no data is fetched either.
        if (!Auth.HasPermission("agents.view"))
        {
            builder.AddMarkupContent(4, "<div class=\"card\" style=\"padding:24px;\">Bu ekranı görüntüleme yetkiniz yok.</div>");
        }
        else if (_tutanak != null)
        {
            // While a sheet is open, the list, dialog and picker are not drawn. _yeni and _secici
            // keep their values, so those parts reappear once the sheet is closed.
            TutanakCiz(builder, _tutanak);
        }
        else
        {
            // The picker is opened from inside the dialog, so while a machine is being chosen both
            // are drawn after the list.
            ListeCiz(builder);
            if (_yeni != null) PencereCiz(builder, _yeni);
            if (_secici) SeciciCiz(builder);
        }
        // The style block is emitted in every branch, so the print rules are present whenever the
        // sheet is shown.
        builder.AddMarkupContent(452, Stil);
    }

    /// <summary>Yazdırılabilir teslim tutanağı.</summary>
    private void TutanakCiz(RenderTreeBuilder b, ZimmetDto a)
    {
        // Draws the sheet from the row object passed in, not from a fresh fetch. Only the
        // organisation name in _kurum comes from the separate request made in TutanakAc.
        b.OpenElement(5, "div");
        // The no-print class lets the @media print rule in Stil hide both buttons on paper.
        b.AddAttribute(6, "class", "zimmet-tutanak-dugme no-print");
        b.OpenElement(7, "button");
        b.AddAttribute(8, "class", "btn btn-secondary btn-sm");
        // Clearing _tutanak sends BuildRenderTree back to the list branch without reloading the
        // list.
        b.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tutanak = null; }));
        b.AddMarkupContent(10, "← Listeye dön");
        b.CloseElement();
        b.AddMarkupContent(11, "\n        ");
        b.OpenElement(12, "button");
        b.AddAttribute(13, "class", "btn btn-primary btn-sm");
        b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yazdir));
        b.AddMarkupContent(15, "Yazdır");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(16, "\n    ");

        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "zimmet-tutanak");
        b.OpenElement(19, "div");
        b.AddAttribute(20, "class", "zt-kurum");
        // An empty _kurum, for example after the single-record request failed, falls back to the
        // fixed name.
        b.AddContent(21, _kurum.Length > 0 ? _kurum : "Talvirio");
        b.CloseElement();
        b.AddMarkupContent(22, "\n        ");
        b.AddMarkupContent(23, "<h1>Zimmet Teslim Tutanağı</h1>\n        ");
        b.OpenElement(24, "div");
        b.AddAttribute(25, "class", "zt-no");
        b.AddMarkupContent(26, "Kayıt no: ");
        // Record values go through AddContent, which Blazor writes as text; only fixed labels use
        // AddMarkupContent.
        b.AddContent(27, a.Id);
        b.AddMarkupContent(28, " &nbsp;·&nbsp; Düzenleme: ");
        b.AddContent(29, Saat.Bicim(a.Olusturma));
        b.CloseElement();
        b.AddMarkupContent(30, "\n        ");

        b.OpenElement(31, "table");
        b.AddAttribute(32, "class", "zt-tablo");
        b.AddMarkupContent(33, "<tr><th colspan=\"2\">Teslim edilen varlık</th></tr>\n            ");
        b.OpenElement(34, "tr");
        b.AddMarkupContent(35, "<td>Varlık</td>");
        b.OpenElement(36, "td");
        b.OpenElement(37, "b");
        b.AddContent(38, a.VarlikAdi);
        b.CloseElement();
        b.AddContent(39, " ");
        // The type is wrapped in brackets only when present: Monitör becomes "(Monitör)", and an
        // empty type adds nothing after the space.
        b.AddContent(40, a.VarlikTuru.Length > 0 ? "(" + a.VarlikTuru + ")" : "");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(41, "\n            ");
        b.OpenElement(42, "tr");
        b.AddMarkupContent(43, "<td>Marka / model</td>");
        b.OpenElement(44, "td");
        b.AddContent(45, a.MarkaModel);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(46, "\n            ");
        b.OpenElement(47, "tr");
        b.AddMarkupContent(48, "<td>Seri no</td>");
        b.OpenElement(49, "td");
        b.AddContent(50, a.SeriNo);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(51, "\n            ");
        b.OpenElement(52, "tr");
        b.AddMarkupContent(53, "<td>Demirbaş (künye) no</td>");
        b.OpenElement(54, "td");
        b.AddContent(55, a.KunyeNo);
        b.CloseElement();
        b.CloseElement();
        // The facility row is left out when the record has no facility name.
        if (a.TesisAdi.Length > 0)
        {
            b.OpenElement(56, "tr");
            b.AddMarkupContent(57, "<td>Tesis</td>");
            b.OpenElement(58, "td");
            b.AddContent(59, a.TesisAdi);
            b.CloseElement();
            b.CloseElement();
        }
        b.AddMarkupContent(60, "<tr><th colspan=\"2\">Teslim alan</th></tr>\n            ");
        b.OpenElement(61, "tr");
        b.AddMarkupContent(62, "<td>Adı soyadı</td>");
        b.OpenElement(63, "td");
        b.OpenElement(64, "b");
        b.AddContent(65, a.KisiAd);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(66, "\n            ");
        b.OpenElement(67, "tr");
        b.AddMarkupContent(68, "<td>Birim</td>");
        b.OpenElement(69, "td");
        b.AddContent(70, a.KisiBirim);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(71, "\n            ");
        b.OpenElement(72, "tr");
        b.AddMarkupContent(73, "<td>Kullanıcı adı / e-posta</td>");
        b.OpenElement(74, "td");
        // Empty parts are dropped before joining. A username alone shows just that name, and a
        // username plus an e-mail shows both separated by " · ".
        b.AddContent(75, string.Join(" · ", new[] { a.KisiKullanici, a.KisiEposta }.Where(x => x.Length > 0)));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(76, "\n            ");
        b.OpenElement(77, "tr");
        b.AddMarkupContent(78, "<td>Teslim tarihi</td>");
        b.OpenElement(79, "td");
        b.AddContent(80, Saat.Bicim(a.TeslimTarihi));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(81, "\n            ");
        b.OpenElement(82, "tr");
        b.AddMarkupContent(83, "<td>Durum</td>");
        b.OpenElement(84, "td");
        b.AddContent(85, DurumAdi(a.Durum));
        // The status cell is built from up to three pieces: the readable status, then " — " and
        // the approval time only when OnayZamani has a value, then the approval info in brackets
        // only when it is non-empty.
        b.AddContent(86, a.OnayZamani.HasValue ? " — " + Saat.Bicim(a.OnayZamani) : "");
        b.AddContent(87, a.OnayBilgisi.Length > 0 ? " (" + a.OnayBilgisi + ")" : "");
        b.CloseElement();
        b.CloseElement();
        // The return row appears only once IadeZamani has a value, and it names who took the asset
        // back.
        if (a.IadeZamani.HasValue)
        {
            b.OpenElement(88, "tr");
            b.AddMarkupContent(89, "<td>İade</td>");
            b.OpenElement(90, "td");
            b.AddContent(91, Saat.Bicim(a.IadeZamani));
            b.AddMarkupContent(92, " — teslim alan: ");
            b.AddContent(93, a.IadeAlan);
            b.CloseElement();
            b.CloseElement();
        }
        // The note cell uses zt-aciklama, whose pre-wrap style keeps the line breaks typed into
        // the multi-line field.
        if (a.Aciklama.Length > 0)
        {
            b.OpenElement(94, "tr");
            b.AddMarkupContent(95, "<td>Açıklama</td>");
            b.OpenElement(96, "td");
            b.AddAttribute(97, "class", "zt-aciklama");
            b.AddContent(98, a.Aciklama);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(99, "\n        ");
        // The declaration paragraph is a constant, so inserting it as raw markup puts no record
        // data into HTML.
        b.AddMarkupContent(100, "<p class=\"zt-metin\">\n            Yukarıda bilgileri yazılı varlığı çalışır durumda ve eksiksiz teslim aldım. Görevim süresince özenle kullanacağımı,\n            görev yerimin değişmesi ya da görevimin sona ermesi hâlinde eksiksiz iade edeceğimi kabul ederim.\n        </p>\n        ");

        b.OpenElement(101, "div");
        b.AddAttribute(102, "class", "zt-imzalar");
        b.OpenElement(103, "div");
        b.AddMarkupContent(104, "<div class=\"zt-imza-baslik\">Teslim eden</div>");
        b.OpenElement(105, "div");
        b.AddAttribute(106, "class", "zt-imza-ad");
        // Olusturan, the creator as returned by the server, is printed as the handing-over party
        // and KisiAd as the receiving party, each above its own signature line.
        b.AddContent(107, a.Olusturan);
        b.CloseElement();
        b.AddMarkupContent(108, "<div class=\"zt-imza-cizgi\">İmza</div>");
        b.CloseElement();
        b.AddMarkupContent(109, "\n            ");
        b.OpenElement(110, "div");
        b.AddMarkupContent(111, "<div class=\"zt-imza-baslik\">Teslim alan</div>");
        b.OpenElement(112, "div");
        b.AddAttribute(113, "class", "zt-imza-ad");
        b.AddContent(114, a.KisiAd);
        b.CloseElement();
        b.AddMarkupContent(115, "<div class=\"zt-imza-cizgi\">İmza</div>");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>Başlık, süzgeç şeridi ve kayıt tablosu.</summary>
    private void ListeCiz(RenderTreeBuilder b)
    {
        // agents.kunye gates creating records and every row action except opening the sheet.
        // agents.view alone allows viewing, filtering, exporting and printing.
        var yetkili = Auth.HasPermission("agents.kunye");

        b.OpenElement(116, "div");
        b.AddAttribute(117, "class", "me-page-header");
        b.OpenElement(118, "div");
        b.OpenElement(119, "div");
        b.AddAttribute(120, "class", "me-page-title");
        b.AddMarkupContent(121, "\n                Zimmet Yönetimi\n                ");
        // SayfaNotu receives its help text as a child fragment; the bold parts are constant
        // markup.
        b.OpenComponent<SayfaNotu>(122);
        b.AddAttribute(123, "ChildContent", (RenderFragment)(n =>
        {
            n.AddMarkupContent(124, "\n                    Bilgisayar, monitör, yazıcı, telefon gibi BT varlıklarının ");
            n.AddMarkupContent(125, "<b>kime teslim edildiğini</b> kayda geçirir.\n                    Yeni zimmette teslim alan kişiye e-postayla bir onay bağlantısı gider; kişi panele girmeden teslim aldığını\n                    onaylar ya da gerekçesiyle reddeder. E-postası olmayanlar için tutanağı yazdırıp imzalatın ve\n                    ");
            n.AddMarkupContent(126, "<b>Elle onayla</b>'yı kullanın. Varlık geri alındığında ");
            n.AddMarkupContent(127, "<b>İade al</b>'a basın: kayıt silinmez,\n                    varlığın geçmişinde kalır.\n                ");
        }));
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
        if (yetkili)
        {
            b.OpenElement(128, "button");
            b.AddAttribute(129, "class", "btn btn-primary btn-sm");
            b.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, YeniAc));
            b.AddContent(131, "Yeni zimmet");
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(132, "div");
        b.AddAttribute(133, "class", "liste-serit zimmet-serit");
        b.OpenElement(134, "div");
        b.AddAttribute(135, "class", "liste-serit-filtre");
        b.OpenElement(136, "input");
        b.AddAttribute(137, "class", "form-input liste-arama");
        b.AddAttribute(138, "type", "search");
        b.AddAttribute(139, "placeholder", "Ara (varlık, kişi, birim, seri no, demirbaş no)...");
        b.AddAttribute(140, "aria-label", "Zimmet ara");
        b.AddAttribute(141, "value", _ara);
        // oninput stores the text on every keystroke, so the table refilters while typing. Gorunen
        // trims it first, so typing only spaces leaves every row visible.
        b.AddAttribute(142, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => { _ara = e.Value?.ToString() ?? string.Empty; }));
        b.CloseElement();
        b.AddMarkupContent(143, "\n            ");
        b.OpenElement(144, "select");
        b.AddAttribute(145, "class", "form-input liste-filtre");
        b.AddAttribute(146, "aria-label", "Durum");
        // The select is bound by hand. BindConverter formats the value, the change binder writes
        // _durum, and SetUpdatesAttributeName tells the renderer that this event updates the value
        // attribute.
        b.AddAttribute(147, "value", BindConverter.FormatValue(_durum));
        b.AddAttribute(148, "onchange", EventCallback.Factory.CreateBinder(this, (string deger) => { _durum = deger; }, _durum));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(149, "option");
        // The empty option value maps to _durum "", which Gorunen treats as no status filter.
        b.AddAttribute(150, "value");
        b.AddMarkupContent(151, "Tüm durumlar (");
        // The counts in the option labels come from the whole _liste, not the filtered view, so
        // they stay the same while searching.
        b.AddContent(152, _liste.Count);
        b.AddContent(153, ")");
        b.CloseElement();
        b.AddMarkupContent(154, "\n                ");
        b.OpenElement(155, "option");
        b.AddAttribute(156, "value", "onay_bekliyor");
        b.AddContent(157, "Onay bekliyor (");
        b.AddContent(158, _liste.Count(z => z.Durum == "onay_bekliyor"));
        b.AddContent(159, ")");
        b.CloseElement();
        b.AddMarkupContent(160, "\n                ");
        b.OpenElement(161, "option");
        b.AddAttribute(162, "value", "onaylandi");
        b.AddContent(163, "Zimmetli (");
        b.AddContent(164, _liste.Count(z => z.Durum == "onaylandi"));
        b.AddContent(165, ")");
        b.CloseElement();
        b.AddMarkupContent(166, "\n                ");
        b.OpenElement(167, "option");
        b.AddAttribute(168, "value", "reddedildi");
        b.AddContent(169, "Reddedildi (");
        b.AddContent(170, _liste.Count(z => z.Durum == "reddedildi"));
        b.AddContent(171, ")");
        b.CloseElement();
        b.AddMarkupContent(172, "\n                ");
        b.OpenElement(173, "option");
        b.AddAttribute(174, "value", "iade");
        b.AddMarkupContent(175, "İade edildi (");
        b.AddContent(176, _liste.Count(z => z.Durum == "iade"));
        b.AddContent(177, ")");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(178, "\n        ");
        b.OpenElement(179, "div");
        b.AddAttribute(180, "class", "liste-serit-islem");
        b.OpenElement(181, "button");
        b.AddAttribute(182, "class", "btn btn-sm btn-secondary");
        // Gorunen is a getter that rebuilds the filtered list on every read. It keeps rows whose
        // Durum equals _durum when _durum is set, then rows for which AramaMetni.Eslesir accepts
        // the trimmed search text against eight fields. The export button is disabled when nothing
        // is left.
        b.AddAttribute(183, "disabled", Gorunen.Count == 0);
        b.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DisaAktar));
        b.AddContent(185, "Excel'e aktar (CSV)");
        b.CloseElement();
        b.AddMarkupContent(186, "\n            ");
        b.OpenElement(187, "button");
        b.AddAttribute(188, "class", "btn btn-sm btn-secondary");
        // Disabled while Yukle is running, so this button cannot start a second load in the
        // meantime.
        b.AddAttribute(189, "disabled", _yukleniyor);
        b.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yukle));
        b.AddContent(191, "Yenile");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // The loading card replaces the table only while the list is still empty. A reload with
        // rows already present keeps showing the old rows until the new ones arrive.
        if (_yukleniyor && _liste.Count == 0)
        {
            b.AddMarkupContent(192, "<div class=\"card zimmet-bos\">Yükleniyor...</div>");
            return;
        }
        // This check looks at the unfiltered list. When rows exist but the filter matches none,
        // the table is drawn with an empty body instead.
        if (_liste.Count == 0)
        {
            b.OpenElement(193, "div");
            b.AddAttribute(194, "class", "card zimmet-bos");
            b.AddMarkupContent(195, "Henüz zimmet kaydı yok.");
            b.AddContent(196, yetkili ? " \"Yeni zimmet\" ile ilk kaydı oluşturun." : "");
            b.CloseElement();
            return;
        }

        b.OpenElement(197, "div");
        b.AddAttribute(198, "class", "card");
        b.OpenElement(199, "table");
        b.AddAttribute(200, "class", "data-table");
        b.AddMarkupContent(201, "<thead><tr><th>Varlık</th><th>Teslim alan</th><th>Durum</th><th>Teslim</th><th>Tesis</th><th></th></tr></thead>\n                ");
        b.OpenElement(202, "tbody");
        // This reads Gorunen again, so filtering runs a second time in the same render after the
        // export button's check.
        foreach (var z in Gorunen)
        {
            b.OpenElement(203, "tr");
            b.OpenElement(204, "td");
            b.OpenElement(205, "b");
            b.AddContent(206, z.VarlikAdi);
            b.CloseElement();
            b.AddContent(207, " ");
            b.OpenElement(208, "span");
            b.AddAttribute(209, "class", "zimmet-alt");
            b.AddContent(210, z.VarlikTuru);
            b.CloseElement();
            b.AddMarkupContent(211, "\n                                ");
            b.OpenElement(212, "div");
            b.AddAttribute(213, "class", "zimmet-alt");
            // Brand/model, serial and inventory number are labelled and empty ones are dropped.
            // MarkaModel "Dell", an empty SeriNo and KunyeNo "42" give "Dell · Demirbaş 42".
            b.AddContent(214, string.Join(" · ", new[]
            {
                z.MarkaModel,
                z.SeriNo.Length > 0 ? "SN " + z.SeriNo : "",
                z.KunyeNo.Length > 0 ? "Demirbaş " + z.KunyeNo : ""
            }.Where(x => x.Length > 0)));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(215, "\n                            ");

            b.OpenElement(216, "td");
            b.OpenElement(217, "b");
            b.AddContent(218, z.KisiAd);
            b.CloseElement();
            b.AddMarkupContent(219, "\n                                ");
            b.OpenElement(220, "div");
            b.AddAttribute(221, "class", "zimmet-alt");
            b.AddContent(222, string.Join(" · ", new[] { z.KisiBirim, z.KisiEposta }.Where(x => x.Length > 0)));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(223, "\n                            ");

            b.OpenElement(224, "td");
            b.OpenElement(225, "span");
            // DurumSinifi picks the badge colour and DurumAdi the label, both from the same status
            // code.
            b.AddAttribute(226, "class", "badge " + DurumSinifi(z.Durum));
            b.AddContent(227, DurumAdi(z.Durum));
            b.CloseElement();
            // A rejection reason is shown only for rejected records that have one.
            if (z.Durum == "reddedildi" && z.RedGerekcesi.Length > 0)
            {
                b.OpenElement(228, "div");
                b.AddAttribute(229, "class", "zimmet-alt");
                b.AddMarkupContent(230, "Gerekçe: ");
                b.AddContent(231, z.RedGerekcesi);
                b.CloseElement();
            }
            // Approval info appears under approved records only.
            if (z.Durum == "onaylandi" && z.OnayBilgisi.Length > 0)
            {
                b.OpenElement(232, "div");
                b.AddAttribute(233, "class", "zimmet-alt");
                b.AddContent(234, z.OnayBilgisi);
                b.CloseElement();
            }
            // For returned records, the return time and the person who took the asset back are
            // listed.
            if (z.Durum == "iade")
            {
                b.OpenElement(235, "div");
                b.AddAttribute(236, "class", "zimmet-alt");
                b.AddContent(237, Saat.Bicim(z.IadeZamani));
                b.AddMarkupContent(238, " · ");
                b.AddContent(239, z.IadeAlan);
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(240, "\n                            ");

            b.OpenElement(241, "td");
            b.AddContent(242, Saat.Bicim(z.TeslimTarihi));
            b.OpenElement(243, "div");
            b.AddAttribute(244, "class", "zimmet-alt");
            b.AddContent(245, z.Olusturan);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(246, "\n                            ");
            b.OpenElement(247, "td");
            b.AddContent(248, z.TesisAdi);
            b.CloseElement();
            b.AddMarkupContent(249, "\n                            ");

            b.OpenElement(250, "td");
            b.OpenElement(251, "div");
            b.AddAttribute(252, "class", "zimmet-islem");
            b.OpenElement(253, "button");
            b.AddAttribute(254, "class", "btn btn-sm btn-secondary");
            // The lambda captures the foreach variable z, which C# makes fresh on each pass, so
            // each button opens its own row.
            b.AddAttribute(255, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TutanakAc(z)));
            b.AddContent(256, "Tutanak");
            b.CloseElement();
            // For permitted users the row actions depend on status: onay_bekliyor gets manual
            // approval, resend (only with an e-mail) and cancel; onaylandi gets return; reddedildi
            // gets cancel; iade gets only the sheet. Every action button is disabled while
            // _islemde is true.
            if (yetkili)
            {
                if (z.Durum == "onay_bekliyor")
                {
                    b.OpenElement(257, "button");
                    b.AddAttribute(258, "class", "btn btn-sm btn-primary");
                    b.AddAttribute(259, "disabled", _islemde);
                    b.AddAttribute(260, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ElleOnay(z)));
                    b.AddContent(261, "Elle onayla");
                    b.CloseElement();
                    // Resending needs an address on the record, so the button is hidden when
                    // KisiEposta is empty.
                    if (z.KisiEposta.Length > 0)
                    {
                        b.OpenElement(262, "button");
                        b.AddAttribute(263, "class", "btn btn-sm btn-secondary");
                        b.AddAttribute(264, "disabled", _islemde);
                        b.AddAttribute(265, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => YenidenGonder(z)));
                        b.AddMarkupContent(266, "Bağlantıyı yeniden gönder");
                        b.CloseElement();
                    }
                }
                if (z.Durum == "onaylandi")
                {
                    b.OpenElement(267, "button");
                    b.AddAttribute(268, "class", "btn btn-sm btn-warning");
                    b.AddAttribute(269, "disabled", _islemde);
                    b.AddAttribute(270, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => IadeAl(z)));
                    b.AddMarkupContent(271, "İade al");
                    b.CloseElement();
                }
                if (z.Durum is "onay_bekliyor" or "reddedildi")
                {
                    b.OpenElement(272, "button");
                    b.AddAttribute(273, "class", "btn btn-sm btn-danger");
                    b.AddAttribute(274, "disabled", _islemde);
                    b.AddAttribute(275, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Iptal(z)));
                    b.AddMarkupContent(276, "İptal et");
                    b.CloseElement();
                }
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>Yeni zimmet penceresi.</summary>
    private void PencereCiz(RenderTreeBuilder b, YeniZimmet y)
    {
        // The dialog edits the _yeni object in place through change binders; nothing is sent until
        // Kaydet runs.
        b.OpenElement(277, "div");
        b.AddAttribute(278, "class", "zimmet-ortu");
        b.OpenElement(279, "div");
        b.AddAttribute(280, "class", "card zimmet-pencere");
        b.AddAttribute(281, "role", "dialog");
        b.AddAttribute(282, "aria-label", "Yeni zimmet");
        b.AddMarkupContent(283, "<div class=\"zimmet-pencere-baslik\">Yeni zimmet</div>\n\n                ");
        b.AddMarkupContent(284, "<div class=\"zimmet-bolum\">Varlık</div>\n                ");

        b.OpenElement(285, "div");
        b.AddAttribute(286, "class", "zimmet-makine");
        // A non-empty AgentId means a panel machine was chosen. Its name is shown, and Kaldır
        // clears the machine-derived fields; otherwise the user can open the picker or type the
        // asset by hand.
        if (y.AgentId.Length > 0)
        {
            b.OpenElement(287, "span");
            b.AddContent(288, "Bilgisayar: ");
            b.OpenElement(289, "b");
            b.AddContent(290, y.VarlikAdi);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(291, "\n                        ");
            b.OpenElement(292, "button");
            b.AddAttribute(293, "class", "btn btn-sm btn-secondary");
            b.AddAttribute(294, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MakineyiKaldir));
            b.AddMarkupContent(295, "Kaldır");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(296, "button");
            b.AddAttribute(297, "class", "btn btn-sm btn-secondary");
            b.AddAttribute(298, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SeciciAc));
            b.AddMarkupContent(299, "Panelde kayıtlı bir bilgisayar seç");
            b.CloseElement();
            b.AddMarkupContent(300, "\n                        ");
            b.AddMarkupContent(301, "<span class=\"zimmet-alt\">ya da varlığı aşağıya elle yazın (monitör, yazıcı, telefon...)</span>");
        }
        b.CloseElement();
        b.AddMarkupContent(302, "\n                ");

        b.OpenElement(303, "div");
        b.AddAttribute(304, "class", "zimmet-form");
        b.OpenElement(305, "div");
        b.AddAttribute(306, "class", "form-group");
        b.AddMarkupContent(307, "<label for=\"z-ad\">Varlık adı</label>");
        b.OpenElement(308, "input");
        b.AddAttribute(309, "id", "z-ad");
        b.AddAttribute(310, "class", "form-input");
        b.AddAttribute(311, "maxlength", "128");
        // The name field is locked while a machine is chosen, because MakineSecildi fills the name
        // from the picker's source data.
        b.AddAttribute(312, "disabled", y.AgentId.Length > 0);
        b.AddAttribute(313, "placeholder", "ör. Dell P2422H monitör");
        b.AddAttribute(314, "value", BindConverter.FormatValue(y.VarlikAdi));
        // Change binders write the value when the field commits it on change, not on every
        // keystroke as the search box does.
        b.AddAttribute(315, "onchange", EventCallback.Factory.CreateBinder(this, (string deger) => { y.VarlikAdi = deger; }, y.VarlikAdi));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(316, "\n                    ");

        b.OpenElement(317, "div");
        b.AddAttribute(318, "class", "form-group");
        b.AddMarkupContent(319, "<label for=\"z-tur\">Tür</label>\n                        ");
        b.OpenElement(320, "select");
        b.AddAttribute(321, "id", "z-tur");
        b.AddAttribute(322, "class", "form-input");
        b.AddAttribute(323, "value", BindConverter.FormatValue(y.VarlikTuru));
        b.AddAttribute(324, "onchange", EventCallback.Factory.CreateBinder(this, (string deger) => { y.VarlikTuru = deger; }, y.VarlikTuru));
        b.SetUpdatesAttributeName("value");
        // The options carry no value attribute, so the option text itself is the bound value.
        // YeniAc's default "Bilgisayar" is the first entry.
        foreach (var tur in new[] { "Bilgisayar", "Dizüstü", "Monitör", "Yazıcı", "Telefon", "Tablet", "Barkod okuyucu", "Ağ cihazı", "Diğer" })
        {
            b.OpenElement(325, "option");
            b.AddContent(326, tur);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(327, "\n                    ");

        b.OpenElement(328, "div");
        b.AddAttribute(329, "class", "form-group");
        b.AddMarkupContent(330, "<label for=\"z-model\">Marka / model</label>");
        b.OpenElement(331, "input");
        b.AddAttribute(332, "id", "z-model");
        b.AddAttribute(333, "class", "form-input");
        b.AddAttribute(334, "maxlength", "128");
        b.AddAttribute(335, "value", BindConverter.FormatValue(y.MarkaModel));
        b.AddAttribute(336, "onchange", EventCallback.Factory.CreateBinder(this, (string deger) => { y.MarkaModel = deger; }, y.MarkaModel));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(337, "\n                    ");

        b.OpenElement(338, "div");
        b.AddAttribute(339, "class", "form-group");
        b.AddMarkupContent(340, "<label for=\"z-seri\">Seri no</label>");
        b.OpenElement(341, "input");
        b.AddAttribute(342, "id", "z-seri");
        b.AddAttribute(343, "class", "form-input");
        b.AddAttribute(344, "maxlength", "64");
        b.AddAttribute(345, "value", BindConverter.FormatValue(y.SeriNo));
        b.AddAttribute(346, "onchange", EventCallback.Factory.CreateBinder(this, (string deger) => { y.SeriNo = deger; }, y.SeriNo));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(347, "\n                    ");

        b.OpenElement(348, "div");
        b.AddAttribute(349, "class", "form-group");
        b.AddMarkupContent(350, "<label for=\"z-kunye\">Demirbaş (künye) no</label>");
        b.OpenElement(351, "input");
        b.AddAttribute(352, "id", "z-kunye");
        b.AddAttribute(353, "class", "form-input");
        b.AddAttribute(354, "maxlength", "64");
        // The inventory number is locked only when a machine is chosen and it brought a number
        // along. A machine without one leaves the field editable.
        b.AddAttribute(355, "disabled", y.AgentId.Length > 0 && y.KunyeNo.Length > 0);
        b.AddAttribute(356, "value", BindConverter.FormatValue(y.KunyeNo));
        b.AddAttribute(357, "onchange", EventCallback.Factory.CreateBinder(this, (string deger) => { y.KunyeNo = deger; }, y.KunyeNo));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        // The facility choice is offered only for hand-typed assets, and only when
        // OnInitializedAsync got at least one facility.
        if (y.AgentId.Length == 0 && _tesisler.Count > 0)
        {
            b.OpenElement(358, "div");
            b.AddAttribute(359, "class", "form-group");
            b.AddMarkupContent(360, "<label for=\"z-tesis\">Tesis</label>\n                            ");
            b.OpenElement(361, "select");
            b.AddAttribute(362, "id", "z-tesis");
            b.AddAttribute(363, "class", "form-input");
            b.AddAttribute(364, "value", BindConverter.FormatValue(y.FacilityId));
            // The int binder parses the option value. The "(seçin)" option carries 0, which Kaydet
            // turns into a null FacilityId.
            b.AddAttribute(365, "onchange", EventCallback.Factory.CreateBinder(this, (int deger) => { y.FacilityId = deger; }, y.FacilityId));
            b.SetUpdatesAttributeName("value");
            b.OpenElement(366, "option");
            b.AddAttribute(367, "value", "0");
            b.AddMarkupContent(368, "(seçin)");
            b.CloseElement();
            foreach (var tesis in _tesisler)
            {
                b.OpenElement(369, "option");
                b.AddAttribute(370, "value", tesis.Id);
                b.AddContent(371, tesis.Name);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(372, "\n\n                ");
        b.AddMarkupContent(373, "<div class=\"zimmet-bolum\">Teslim alan</div>\n                ");

        b.OpenElement(374, "div");
        b.AddAttribute(375, "class", "zimmet-form");
        b.OpenElement(376, "div");
        b.AddAttribute(377, "class", "form-group");
        b.AddMarkupContent(378, "<label for=\"z-kisi\">Adı soyadı</label>");
        b.OpenElement(379, "input");
        b.AddAttribute(380, "id", "z-kisi");
        b.AddAttribute(381, "class", "form-input");
        b.AddAttribute(382, "maxlength", "128");
        b.AddAttribute(383, "value", BindConverter.FormatValue(y.KisiAd));
        b.AddAttribute(384, "onchange", EventCallback.Factory.CreateBinder(this, (string deger) => { y.KisiAd = deger; }, y.KisiAd));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(385, "\n                    ");

        b.OpenElement(386, "div");
        b.AddAttribute(387, "class", "form-group");
        b.AddMarkupContent(388, "<label for=\"z-birim\">Birim</label>");
        b.OpenElement(389, "input");
        b.AddAttribute(390, "id", "z-birim");
        b.AddAttribute(391, "class", "form-input");
        b.AddAttribute(392, "maxlength", "128");
        b.AddAttribute(393, "value", BindConverter.FormatValue(y.KisiBirim));
        b.AddAttribute(394, "onchange", EventCallback.Factory.CreateBinder(this, (string deger) => { y.KisiBirim = deger; }, y.KisiBirim));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(395, "\n                    ");

        b.OpenElement(396, "div");
        b.AddAttribute(397, "class", "form-group");
        // The label states that the confirmation link goes to this address; the hint below the
        // form describes the manual path when it is left empty.
        b.AddMarkupContent(398, "<label for=\"z-eposta\">E-posta (onay bağlantısı buraya gider)</label>");
        b.OpenElement(399, "input");
        b.AddAttribute(400, "id", "z-eposta");
        b.AddAttribute(401, "type", "email");
        b.AddAttribute(402, "class", "form-input");
        b.AddAttribute(403, "maxlength", "255");
        b.AddAttribute(404, "autocomplete", "off");
        b.AddAttribute(405, "value", BindConverter.FormatValue(y.KisiEposta));
        b.AddAttribute(406, "onchange", EventCallback.Factory.CreateBinder(this, (string deger) => { y.KisiEposta = deger; }, y.KisiEposta));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(407, "\n                    ");

        b.OpenElement(408, "div");
        b.AddAttribute(409, "class", "form-group");
        b.AddMarkupContent(410, "<label for=\"z-kullanici\">Kullanıcı adı (isteğe bağlı)</label>");
        b.OpenElement(411, "input");
        b.AddAttribute(412, "id", "z-kullanici");
        b.AddAttribute(413, "class", "form-input");
        b.AddAttribute(414, "maxlength", "128");
        b.AddAttribute(415, "autocomplete", "off");
        b.AddAttribute(416, "value", BindConverter.FormatValue(y.KisiKullanici));
        b.AddAttribute(417, "onchange", EventCallback.Factory.CreateBinder(this, (string deger) => { y.KisiKullanici = deger; }, y.KisiKullanici));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(418, "\n                    ");

        b.OpenElement(419, "div");
        b.AddAttribute(420, "class", "form-group zimmet-genis");
        b.AddMarkupContent(421, "<label for=\"z-aciklama\">Açıklama (aksesuar, durum notu)</label>");
        b.OpenElement(422, "textarea");
        b.AddAttribute(423, "id", "z-aciklama");
        b.AddAttribute(424, "class", "form-input");
        b.AddAttribute(425, "rows", "2");
        b.AddAttribute(426, "maxlength", "2000");
        b.AddAttribute(427, "value", BindConverter.FormatValue(y.Aciklama));
        b.AddAttribute(428, "onchange", EventCallback.Factory.CreateBinder(this, (string deger) => { y.Aciklama = deger; }, y.Aciklama));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(429, "\n                ");
        b.AddMarkupContent(430, "<div class=\"zimmet-alt\">E-posta yazılmazsa onay bağlantısı gönderilmez: tutanağı yazdırıp imzalatın ve \"Elle onayla\"yı kullanın.</div>\n                ");

        b.OpenElement(431, "div");
        b.AddAttribute(432, "class", "zimmet-dugmeler");
        b.OpenElement(433, "button");
        b.AddAttribute(434, "class", "btn btn-sm btn-secondary");
        b.AddAttribute(435, "disabled", _islemde);
        // Cancelling drops the whole draft. The machine cache from SeciciAc stays for the next
        // dialog.
        b.AddAttribute(436, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _yeni = null; }));
        b.AddMarkupContent(437, "Vazgeç");
        b.CloseElement();
        b.AddMarkupContent(438, "\n                    ");
        b.OpenElement(439, "button");
        b.AddAttribute(440, "class", "btn btn-sm btn-primary");
        b.AddAttribute(441, "disabled", _islemde);
        b.AddAttribute(442, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kaydet));
        // The label changes while Kaydet runs, and _islemde disables both buttons in the meantime.
        b.AddContent(443, _islemde ? "Kaydediliyor..." : "Zimmetle");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>Panelde kayıtlı bilgisayarlar arasından tek seçim.</summary>
    private void SeciciCiz(RenderTreeBuilder b)
    {
        // Hands the cached machines, domain names and derived facility names to ComputerPicker.
        // Its confirm callback delivers a set of selected ids.
        b.OpenComponent<ComputerPicker>(444);
        b.AddComponentParameter(445, "Title", "Zimmetlenecek bilgisayar (tek bilgisayar seçin)");
        b.AddComponentParameter(446, "Items", _makineler);
        b.AddComponentParameter(447, "Domains", _alanlar);
        b.AddComponentParameter(448, "Tesisler", SeciciTesisleri());
        b.AddComponentParameter(449, "ShowStatusFilter", true);
        b.AddComponentParameter(450, "OnConfirm", EventCallback.Factory.Create<HashSet<string>>(this, MakineSecildi));
        // Cancel only hides the picker; the draft keeps whatever machine it already had.
        b.AddComponentParameter(451, "OnCancel", EventCallback.Factory.Create(this, () => { _secici = false; }));
        b.CloseComponent();
    }

    /// <summary>
    /// Loads facilities before records. A facility failure is swallowed and leaves an empty list,
    /// which only hides the dialog's facility field; record-load failures are reported by Yukle.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Without view permission the page makes no requests at all.
        if (!Auth.HasPermission("agents.view")) return;
        try
        {
            // A null JSON body is treated as no facilities.
            var tesisler = await ApiClient.Create().GetFromJsonAsync<List<TesisDto>>("api/Facility");
            _tesisler = tesisler ?? new List<TesisDto>();
        }
        catch { _tesisler = new List<TesisDto>(); }
        await Yukle();
    }

    /// <summary>
    /// Fetches all records into _liste. On failure the previous list stays and the text from
    /// HataCevirici is shown. Resetting _yukleniyor in finally releases the Yenile button in both
    /// cases.
    /// </summary>
    private async Task Yukle()
    {
        _yukleniyor = true;
        try
        {
            var liste = await ApiClient.Create().GetFromJsonAsync<List<ZimmetDto>>("api/Zimmet");
            _liste = liste ?? new List<ZimmetDto>();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
        finally { _yukleniyor = false; }
    }

    /// <summary>Arama ve durum süzgecinden geçen kayıtlar.</summary>
    private List<ZimmetDto> Gorunen => _liste
        .Where(z => _durum.Length == 0 || z.Durum == _durum)
        .Where(z => _ara.Trim().Length == 0 || AramaMetni.Eslesir(_ara.Trim(),
            z.VarlikAdi, z.KisiAd, z.KisiBirim, z.SeriNo, z.KunyeNo, z.MarkaModel, z.KisiEposta, z.TesisAdi))
        .ToList();

    // ---------- yeni zimmet ----------

    private void YeniAc() => _yeni = new YeniZimmet { VarlikTuru = "Bilgisayar" };

    /// <summary>
    /// Clears only the machine id, name and inventory number. Type, serial, person and note stay,
    /// and the name field becomes editable again.
    /// </summary>
    private void MakineyiKaldir()
    {
        if (_yeni == null) return;
        _yeni.AgentId = "";
        _yeni.VarlikAdi = "";
        _yeni.KunyeNo = "";
    }

    /// <summary>Makine seçicisini panelden verilerle açar (ilk seferinde yüklenir).</summary>
    private async Task SeciciAc()
    {
        // Agents are fetched only while the cache is empty. After a non-empty load every later
        // opening reuses the cache, while an empty result leads to another fetch next time.
        if (_makineler.Count == 0)
        {
            try
            {
                var ajanlar = await ApiClient.Create().GetFromJsonAsync<List<AjanDto>>("api/Agents")
                              ?? new List<AjanDto>();
                // Each agent becomes a picker entry. Its subtitle is the IP and the labelled
                // inventory number, joined with empties dropped; an IP plus KunyeNo "42" gives the
                // IP followed by " · Demirbaş 42". Online state sets the badge text and colour.
                _makineler = ajanlar.Select(a => new ComputerPicker.PickerItem {
                    Id = a.AgentId, Name = a.MachineName, Facility = a.TesisAdi ?? "",
                    Group = a.DomainName ?? "",
                    Subtitle = string.Join(" · ", new[] { a.IpAddress, a.KunyeNo is { Length: > 0 } k ? "Demirbaş " + k : "" }
                        .Where(x => !string.IsNullOrEmpty(x))),
                    IsOnline = a.IsOnline, HasAgent = true, IsAgentOnline = a.IsOnline,
                    Badge = a.IsOnline ? "ÇEVRİMİÇİ" : "ÇEVRİMDIŞI",
                    BadgeClass = a.IsOnline ? "badge-success" : "badge-danger",
                }).ToList();
                // Defter numarası ile varlık adı seçiciden gelmiyor; panelden alınan kayıttan tutulur.
                _kunyeler = ajanlar.ToDictionary(a => a.AgentId,
                    a => (Ad: a.MachineName, Kunye: a.KunyeNo ?? ""));
                // Domain names become the picker's Domains list: non-empty, distinct and sorted.
                _alanlar = ajanlar.Select(a => a.DomainName ?? "").Where(d => d.Length > 0)
                    .Distinct().OrderBy(d => d).ToList();
            }
            catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); return; }
        }
        // This is reached only when the cache was already filled or the load succeeded; a failed
        // load returns before it with an error shown.
        _secici = true;
    }

    /// <summary>
    /// Facility names for the picker come from the loaded machines, not from _tesisler, so only
    /// facilities that have machines appear. The list is recomputed on each render of the picker.
    /// </summary>
    private List<string> SeciciTesisleri() => _makineler.Select(m => m.Facility).Where(f => f.Length > 0)
        .Distinct().OrderBy(f => f).ToList();

    /// <summary>Seçilen makinenin adı ile demirbaş numarası yaklaşımın altındaki alanlara düşürülür.</summary>
    private void MakineSecildi(HashSet<string> secilen)
    {
        // Any count other than one, including zero, leaves the picker open with an error so the
        // choice can be corrected.
        if (secilen.Count != 1)
        {
            Bildirim.Hata("Zimmet tek bir bilgisayar için oluşturulur; yalnızca bir bilgisayar seçin.");
            return;
        }
        // The picker is closed before the draft check, so without an open draft the selection is
        // simply dropped.
        _secici = false;
        if (_yeni == null) return;
        var kimlik = secilen.First();
        _yeni.AgentId = kimlik;
        // An id missing from _kunyeler sets only AgentId and leaves the previous name and number
        // in the draft.
        if (_kunyeler.TryGetValue(kimlik, out var k))
        {
            _yeni.VarlikAdi = k.Ad;
            _yeni.KunyeNo = k.Kunye;
        }
        // Boş ya da bilgisayara uymayan türler (monitör, yazıcı, telefon) "Bilgisayar" olur; diğerleri korunur.
        if (_yeni.VarlikTuru is "" or "Monitör" or "Yazıcı" or "Telefon")
            _yeni.VarlikTuru = "Bilgisayar";
    }

    /// <summary>
    /// Posts the draft. On success it closes the dialog and reloads; on failure the dialog stays
    /// open with everything typed, so it can be retried.
    /// </summary>
    private async Task Kaydet()
    {
        if (_yeni == null) return;
        _islemde = true;
        try
        {
            var http = ApiClient.Create();
            // The anonymous object's member names become the JSON property names. FacilityId 0
            // becomes null, and the panel's base URI goes along as PanelAdresi. Any exception from
            // the post or from ApiYanit.Dogrula is reported by the catch below.
            var yanit = await ApiYanit.Dogrula(http.PostAsJsonAsync("api/Zimmet", new
            {
                _yeni.AgentId, _yeni.VarlikAdi, _yeni.VarlikTuru, _yeni.MarkaModel,
                _yeni.SeriNo, _yeni.KunyeNo,
                FacilityId = _yeni.FacilityId > 0 ? _yeni.FacilityId : (int?)null,
                _yeni.KisiAd, _yeni.KisiKullanici, _yeni.KisiEposta, _yeni.KisiBirim,
                _yeni.Aciklama, PanelAdresi = Nav.BaseUri,
            }));
            // The body is read as OlusturSonucu. A missing body or an empty Posta counts as no
            // mail problem.
            var sonuc = await yanit.Content.ReadFromJsonAsync<OlusturSonucu>();
            // The draft is cleared before the reload, so the dialog closes even if Yukle then
            // fails and shows its own error.
            _yeni = null;
            await Yukle();
            // A non-empty Posta text is appended to "Zimmet kaydedildi." and shown as an error,
            // even though the record itself has already been saved.
            if (string.IsNullOrEmpty(sonuc?.Posta))
                Bildirim.Basari("Zimmet kaydedildi; onay bağlantısı teslim alana e-postayla gönderildi.");
            else
                Bildirim.Hata("Zimmet kaydedildi. " + sonuc.Posta);
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
        finally { _islemde = false; }
    }

    // ---------- eylemler ----------

    private async Task Islem(Func<HttpClient, Task<HttpResponseMessage>> cagri, string basari)
    {
        // Shared runner for the status actions. It sets _islemde to disable every action button,
        // passes a client from ApiClient.Create() to the request delegate, and hands the resulting
        // task to ApiYanit.Dogrula. It then reloads and shows the success text; any exception
        // skips both and is reported instead.
        _islemde = true;
        try
        {
            await ApiYanit.Dogrula(cagri(ApiClient.Create()));
            // The list is reloaded from the server instead of being patched locally, so status,
            // timestamps and approval info on screen come from the server's copy.
            await Yukle();
            Bildirim.Basari(basari);
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
        finally { _islemde = false; }
    }

    /// <summary>
    /// A declined or failed confirmation dialog stops here before any request is made.
    /// </summary>
    private async Task ElleOnay(ZimmetDto z)
    {
        if (!await Sor("Zimmet elle onaylansın mı?",
            z.KisiAd + ", " + z.VarlikAdi + " varlığını teslim aldı olarak işaretlenecek. " +
            "Bunu imzalı tutanağa dayanarak yapın; onayı sizin verdiğiniz kayda geçer.", "Onayla")) return;
        // The fixed note "imzalı tutanak" is sent with the manual approval.
        await Islem(c => c.PostAsJsonAsync("api/Zimmet/" + z.Id + "/elle-onay",
            new { not = "imzalı tutanak" }), "Zimmet onaylandı.");
    }

    /// <summary>
    /// Resending asks for no confirmation. The base URI is sent again as PanelAdresi, as in Kaydet.
    /// </summary>
    private Task YenidenGonder(ZimmetDto z) =>
        Islem(c => c.PostAsJsonAsync("api/Zimmet/" + z.Id + "/yeniden-gonder", new { PanelAdresi = Nav.BaseUri }),
            "Onay bağlantısı yeniden gönderildi.");

    /// <summary>
    /// Confirms first, then posts to the record's iade route with an empty note.
    /// </summary>
    private async Task IadeAl(ZimmetDto z)
    {
        if (!await Sor("İade alınsın mı?",
            z.VarlikAdi + ", " + z.KisiAd + " üzerinden düşülecek. Kayıt silinmez; varlığın geçmişinde " +
            "\"iade edildi\" olarak kalır.", "İade al")) return;
        await Islem(c => c.PostAsJsonAsync("api/Zimmet/" + z.Id + "/iade", new { not = "" }), "İade alındı.");
    }

    /// <summary>
    /// Shows the confirmation dialog through the JS function mkMesaj.onay. The message is
    /// HTML-encoded first, so characters such as &lt; or &amp; in names arrive as entities. Any
    /// interop failure counts as a refusal.
    /// </summary>
    private async Task<bool> Sor(string baslik, string metin, string onayYazisi)
    {
        try
        {
            return await JS.InvokeAsync<bool>("mkMesaj.onay", baslik, WebUtility.HtmlEncode(metin), onayYazisi, false, "Vazgeç");
        }
        catch { return false; }
    }

    /// <summary>
    /// Cancelling uses the shared SilmeOnayi dialog and, once confirmed, sends DELETE for the
    /// record's id.
    /// </summary>
    private async Task Iptal(ZimmetDto z)
    {
        if (!await SilmeOnayi.SorAsync(JS, "Zimmet iptal edilsin mi?",
            z.VarlikAdi + " için " + z.KisiAd + " adına açılan kayıt silinecek. Onay bağlantısı da geçersiz olur.",
            "Evet, iptal et")) return;
        await Islem(c => c.DeleteAsync("api/Zimmet/" + z.Id), "Zimmet iptal edildi.");
    }

    // ---------- tutanak ----------

    private async Task TutanakAc(ZimmetDto z)
    {
        // The organisation name is fetched once per page instance, from the single-record endpoint
        // of whichever record is opened first, and is then reused for every sheet. A failed fetch
        // leaves _kurum empty, so the next opening tries again.
        if (_kurum.Length == 0)
        {
            try
            {
                var tek = await ApiClient.Create().GetFromJsonAsync<TekSonuc>("api/Zimmet/" + z.Id);
                _kurum = tek?.Kurum ?? "";
            }
            catch { /* kurum bilgisi gelmese de tutanak yazdırılır */ }
        }
        // Setting _tutanak switches BuildRenderTree to the sheet when the page re-renders after
        // this event handler.
        _tutanak = z;
    }

    private async Task Yazdir()
    {
        try { await JS.InvokeVoidAsync("window.print"); } catch { }
    }

    // ---------- dışa aktarım ----------

    private async Task DisaAktar()
    {
        // The header has 17 semicolon-separated columns, and each row below supplies the same 17
        // values in the same order. A column added to one must also be added to the other.
        var satirlar = new List<string>
        {
            "Varlık;Tür;Marka/Model;Seri No;Demirbaş No;Tesis;Teslim Alan;Birim;E-posta;Durum;Teslim Tarihi;Onay Zamanı;Onay Bilgisi;İade Zamanı;İade Alan;Ret Gerekçesi;Kaydeden",
        };
        // Exports Gorunen, so only rows matching the current status and search filter are
        // included. Every value passes through Tr, and missing approval or return times become
        // empty fields instead of being formatted.
        satirlar.AddRange(Gorunen.Select(z => string.Join(";", new[]
        {   Tr(z.VarlikAdi), Tr(z.VarlikTuru), Tr(z.MarkaModel), Tr(z.SeriNo), Tr(z.KunyeNo),
            Tr(z.TesisAdi), Tr(z.KisiAd), Tr(z.KisiBirim), Tr(z.KisiEposta), Tr(DurumAdi(z.Durum)),
            Tr(Saat.Bicim(z.TeslimTarihi)), Tr(z.OnayZamani is null ? "" : Saat.Bicim(z.OnayZamani)),
            Tr(z.OnayBilgisi), Tr(z.IadeZamani is null ? "" : Saat.Bicim(z.IadeZamani)), Tr(z.IadeAlan),
            Tr(z.RedGerekcesi), Tr(z.Olusturan) })));
        // The file name follows zimmet-yyyyMMdd-HHmm.csv from Saat.Simdi, so two exports in the
        // same minute get the same name.
        var dosya = $"zimmet-{Saat.Simdi:yyyyMMdd-HHmm}.csv";
        // CsvAsync returns false when the download did not go through, and only that case is
        // reported.
        var olundu = await DosyaIndirme.CsvAsync(JS, dosya, satirlar);
        if (!olundu) Bildirim.Hata("Dosya indirilemedi.");
    }

    /// <summary>
    /// Quotes one CSV field: null becomes empty, each double quote is doubled, and CR and LF become
    /// spaces so a record stays on one line. For example ab"c, a line break and d becomes "ab""c
    /// d".
    /// </summary>
    internal static string Tr(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"")
        .Replace("\r", " ").Replace("\n", " ") + "\"";

    /// <summary>
    /// Maps the four status codes to readable labels; any other code is shown unchanged.
    /// </summary>
    private static string DurumAdi(string d) => d switch
    {
        "onay_bekliyor" => "Onay bekliyor",
        "onaylandi" => "Zimmetli",
        "reddedildi" => "Reddedildi",
        "iade" => "İade edildi",
        _ => d
    };

    /// <summary>
    /// Picks the badge colour per status; onay_bekliyor and any unknown code fall through to
    /// badge-warning.
    /// </summary>
    private static string DurumSinifi(string d) => d switch
    {
        "onaylandi" => "badge-success",
        "reddedildi" => "badge-danger",
        "iade" => "badge-secondary",
        _ => "badge-warning"
    };

    /// <summary>
    /// Page-local CSS, inserted as raw markup on every render. The print block hides .no-print
    /// elements and the app's layout chrome and lifts background, padding and overflow limits so
    /// only the sheet prints. Below 820px the dialog form drops to a single column.
    /// </summary>
    private const string Stil =
        "<style>\n" +
        "    .zimmet-serit { margin-bottom: 12px; }\n" +
        "    .zimmet-bos { padding: 32px; text-align: center; color: var(--text-secondary); }\n" +
        "    .zimmet-alt { font-size: .76rem; color: var(--text-secondary); font-weight: 400; overflow-wrap: anywhere; }\n" +
        "    .zimmet-islem { display: flex; gap: 6px; justify-content: flex-end; }\n" +
        "    .zimmet-islem, .zimmet-makine, .zimmet-dugmeler, .zimmet-tutanak-dugme { flex-wrap: wrap; }\n" +
        "    .zimmet-ortu { position: fixed; inset: 0; background: rgba(0,0,0,.5); z-index: 1100; display: flex; align-items: center; justify-content: center; }\n" +
        "    .zimmet-pencere { width: min(760px, 94vw); max-height: 90vh; overflow: auto; padding: 18px; }\n" +
        "    .zimmet-pencere-baslik { font-weight: 700; color: var(--text-primary); margin-bottom: 8px; }\n" +
        "    .zimmet-bolum { font-weight: 600; font-size: .84rem; color: var(--text-primary); margin: 12px 0 8px; padding-bottom: 4px; border-bottom: 1px solid var(--border-color); }\n" +
        "    .zimmet-makine { display: flex; align-items: center; gap: 10px; margin-bottom: 10px; font-size: .86rem; color: var(--text-primary); }\n" +
        "    .zimmet-form { display: grid; grid-template-columns: repeat(2, minmax(0, 1fr)); gap: 10px; }\n" +
        "    .zimmet-form .form-group { margin: 0; min-width: 0; }\n" +
        "    .zimmet-genis { grid-column: 1 / -1; }\n" +
        "    .zimmet-dugmeler { display: flex; justify-content: flex-end; gap: 8px; margin-top: 12px; }\n" +
        "    .zimmet-tutanak-dugme { display: flex; gap: 8px; margin-bottom: 12px; }\n" +
        "    .zimmet-tutanak { background: #fff; color: #111; max-width: 800px; margin: 0 auto; padding: 36px 40px; border-radius: 8px; font-size: 14px; line-height: 1.5; }\n" +
        "    .zimmet-tutanak h1 { font-size: 20px; text-align: center; margin: 6px 0 4px; color: #111; }\n" +
        "    .zt-kurum { text-align: center; font-weight: 700; font-size: 15px; }\n" +
        "    .zt-no { text-align: center; font-size: 12px; color: #444; margin-bottom: 16px; }\n" +
        "    .zt-tablo { width: 100%; border-collapse: collapse; margin-bottom: 16px; }\n" +
        "    .zt-tablo td, .zt-tablo th { border: 1px solid #999; padding: 6px 9px; text-align: left; vertical-align: top; color: #111; }\n" +
        "    .zt-tablo th { background: #eee; font-size: 13px; }\n" +
        "    .zt-tablo td:first-child { width: 34%; color: #333; }\n" +
        "    .zt-aciklama { white-space: pre-wrap; }\n" +
        "    .zt-metin { margin: 0 0 34px; }\n" +
        "    .zt-imzalar { display: grid; grid-template-columns: 1fr 1fr; gap: 40px; }\n" +
        "    .zt-imza-baslik { font-weight: 700; }\n" +
        "    .zt-imza-ad { min-height: 20px; }\n" +
        "    .zt-imza-cizgi { margin-top: 46px; border-top: 1px solid #333; padding-top: 4px; font-size: 12px; color: #444; }\n" +
        "    @media (max-width: 820px) { .zimmet-form { grid-template-columns: minmax(0, 1fr); } .zimmet-tutanak { padding: 20px 16px; } }\n" +
        "    @media print {\n" +
        "        .no-print, .sidebar, .sidebar-toggle, .menu-dugmesi, .oturum-sekmeleri, .tab-bar, footer { display: none !important; }\n" +
        "        body, .app-layout, .main-content, .content-area { background: #fff !important; overflow: visible !important; height: auto !important; padding: 0 !important; margin: 0 !important; }\n" +
        "        .zimmet-tutanak { max-width: none; padding: 0; border-radius: 0; }\n" +
        "    }\n" +
        "</style>";
}
