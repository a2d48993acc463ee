/*
 * Draws the network topology tab as a Blazor component whose render tree is written by hand. It
 * loads the topology from the API, optionally filtered to one facility. It turns that data into a
 * layout with TopolojiYerlesim.Hesapla and draws the layout as SVG, with a detail panel for the
 * selected device or link and modal windows for a switch's ports, configuration backups and
 * routing tables. _veri, the _dugum id index, _yerlesim and the two lookups built from it are
 * always rebuilt together, by YukleAsync and YenidenYerlestir. The search state (_eslesen,
 * _isaret, _yol) only feeds CSS classes and highlights. After each render, OnAfterRenderAsync
 * hands the SVG to the mkTopoloji script together with any pending fit or focus request, and the
 * script calls back into KutuTasindi when a box is dragged. Every server-side change goes through
 * Islem, which reloads the map once the call succeeds.
 */
using System.Globalization;
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components;

/// <summary>
/// Implements IDisposable so that a debounced machine search still waiting to run can be cancelled,
/// and the DotNetObjectReference handed to the script can be released when the tab goes away.
/// </summary>
public class TopolojiSekmesi : ComponentBase, IDisposable
{
    /// <summary>
    /// Compared against KeyboardEventArgs.Key in the keydown handlers. Together with Bosluk, it
    /// lets the SVG groups marked role=button be activated from the keyboard the same way a click
    /// activates them.
    /// </summary>
    private const string Enter = "Enter";
    /// <summary>
    /// The Key value the browser reports for the space bar is a single space character, so this
    /// constant is a space and not a key name.
    /// </summary>
    private const string Bosluk = " ";

    /// <summary>
    /// Null before the first successful load and again right after a facility change, which makes
    /// the render show the loading message. Once it is set, _dugum and _yerlesim have been rebuilt
    /// from it.
    /// </summary>
    private AgTopolojiDto? _veri;
    /// <summary>
    /// Layout result for the current data and toggles. Only YenidenYerlestir assigns it. The map
    /// branch of the render dereferences it with the null-forgiving operator.
    /// </summary>
    private TopolojiYerlesim.Sonuc? _yerlesim;
    /// <summary>
    /// _secili and _seciliKenar are kept mutually exclusive: Sec clears the edge and KenarSec
    /// clears the node. If both were ever set, the render shows the edge panel because it is tested
    /// first.
    /// </summary>
    private AgDugumDto? _secili;
    private AgKenarDto? _seciliKenar;
    /// <summary>
    /// Device whose large port window is open. PaneliAc only sets it when the device has a
    /// SwitchIp, so the SwitchOnPaneli in the modal always gets an address.
    /// </summary>
    private AgDugumDto? _panelCihaz;
    /// <summary>
    /// Filled by AddElementReferenceCapture while the map branch renders. It is passed to every
    /// mkTopoloji call, so those calls only make sense while the map view is on screen.
    /// </summary>
    private ElementReference _svg;
    /// <summary>
    /// Created on first use in OnAfterRenderAsync and disposed in Dispose. The script uses it to
    /// call KutuTasindi after a drag.
    /// </summary>
    private DotNetObjectReference<TopolojiSekmesi>? _ref;
    /// <summary>
    /// Center chosen with "Merkez yap". Null lets the layout choose its own center. It is cleared
    /// when a reload no longer contains that node, and when the facility changes.
    /// </summary>
    private string? _merkezId;
    /// <summary>
    /// Zero means all facilities. Both the topology URL and the machine search URL leave the
    /// facility parameter out in that case.
    /// </summary>
    private int _tesisId;
    private bool _portAdlari;
    private bool _duzenle;
    private bool _yukleniyor;
    /// <summary>
    /// One-shot request to fit the whole map into view. OnAfterRenderAsync passes it to
    /// mkTopoloji.hazirla and clears it only after that call returns without error.
    /// </summary>
    private bool _sigdirBekliyor;
    /// <summary>
    /// True while Islem is running. Action buttons bind their disabled attribute to it so that a
    /// second click cannot send the same request twice.
    /// </summary>
    private bool _isliyor;
    /// <summary>
    /// One-shot focus point in layout coordinates. It is set by OdaklaVeSec and consumed after the
    /// next render, after the fit step.
    /// </summary>
    private (double X, double Y)? _odak;
    /// <summary>
    /// The machine search hit shown on the map. The result strip compares it by reference with the
    /// items of _bulunan, which works because MakineGoster stores the same instance it was given.
    /// </summary>
    private AgBulDto? _isaret;
    private bool _bulAraniyor;
    private bool _bulBitti;
    /// <summary>
    /// Belongs to the newest machine search only. Each new search cancels the previous source, and
    /// the finally block of MakineleriAraAsync checks it by reference to decide whether that call
    /// is still the current one.
    /// </summary>
    private CancellationTokenSource? _bulIptal;
    private bool _bagFormu;
    private bool _konumDuzenle;
    private AgDugumDto? _yedekCihaz;
    private RotaSonucu? _rota;
    private bool _rotaYukleniyor;

    /// <summary>
    /// Starts as an empty lookup instead of null. Indexing a lookup with a missing key yields an
    /// empty sequence, so the render loops need no null or key checks.
    /// </summary>
    private ILookup<string, TopolojiYerlesim.Kutu> _kutular = Array.Empty<TopolojiYerlesim.Kutu>().ToLookup(k => k.UstId);
    private ILookup<string, TopolojiYerlesim.Yaprak> _yapraklarGrup = Array.Empty<TopolojiYerlesim.Yaprak>().ToLookup(y => y.UstId);
    /// <summary>
    /// Node index by Id, rebuilt from every response. ToDictionary throws on duplicate ids, and
    /// YukleAsync turns that exception into the error message.
    /// </summary>
    private Dictionary<string, AgDugumDto> _dugum = [];
    private List<TesisDto> _tesisler = [];
    /// <summary>
    /// Ids of nodes whose name, IP, model, location or group match the search text. It is
    /// recomputed after every re-layout and every keystroke.
    /// </summary>
    private HashSet<string> _eslesen = [];
    /// <summary>
    /// Ids of collapsed groups. It is readonly and outlives reloads and re-layouts, so collapsed
    /// groups stay collapsed. It is passed to the layout on every YenidenYerlestir.
    /// </summary>
    private readonly HashSet<string> _kapali = [];
    private string _ara = "";
    private string _hata = "";
    /// <summary>
    /// Holds one of "harita", "liste" or "kalite". The SVG and the script only exist while it is
    /// "harita".
    /// </summary>
    private string _gorunum = "harita";
    /// <summary>
    /// Whether leaf devices are drawn. YukleAsync turns it off on the first load of a large
    /// network; after that, only the checkbox changes it.
    /// </summary>
    private bool _yapraklar = true;
    private bool _gruplama = true;
    private List<AgBulDto> _bulunan = [];
    /// <summary>
    /// _yol is the set form of _yolSirasi, used for fast Contains checks while classes are built.
    /// _yolSirasi keeps the order, which YolKenari and the path text need.
    /// </summary>
    private HashSet<string> _yol = [];
    private List<string> _yolSirasi = [];
    private string _bagKarsi = "";
    private string _bagBuPort = "";
    private string _bagOPort = "";
    private string _bagAciklama = "";
    private string _konumMetni = "";
    private string _rotaCihaz = "";
    private string _rotaAra = "";

    /// <summary>Port Eşleştirme sekmesini verilen switch IP'sine süzülmüş açmak için çağrılır.</summary>
    [Parameter]
    public EventCallback<string> PortlariGoster { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AuthStateService Auth { get; set; } = default!;
    [Inject] private BildirimService Bildirim { get; set; } = default!;
    [Inject] private ServerApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// Evaluated on each access. Beyond hiding controls in the render, KutuTasindi checks it again
    /// because the script can call that method whatever the UI shows.
    /// </summary>
    private bool Yonetebilir => Auth.HasPermission("network.manage");

    /// <summary>
    /// "Veri kalitesi" sekmesinin üzerindeki sayı. Yalnız haritayı bozan sorunlar: uyarıları olan cihaz bu
    /// sekmede de zaten görünüyor, orayı şişirmemek için sayıya katılmıyor.
    /// </summary>
    private int OnemliSorun => _veri is null ? 0
        : _veri.Kalite.Where(k => k.Onemli).Select(k => k.DugumId).Distinct().Count();

    /// <summary>
    /// Wraps a lambda in an EventCallback whose receiver is this component. Because of that, Blazor
    /// re-renders the component after the handler runs, so handlers only change fields and never
    /// call StateHasChanged.
    /// </summary>
    private EventCallback<MouseEventArgs> Tiklama(Action islem) => EventCallback.Factory.Create<MouseEventArgs>(this, islem);

    /// <summary>
    /// Overload for asynchronous handlers: the EventCallback awaits the task, and the component
    /// re-renders after the handler finishes.
    /// </summary>
    private EventCallback<MouseEventArgs> Tiklama(Func<Task> islem) => EventCallback.Factory.Create<MouseEventArgs>(this, islem);

    /// <summary>
    /// Sequence numbers are literal constants, one per source position, and Blazor's diff matches
    /// elements by them. A new element needs its own unused number, and every OpenElement must be
    /// paired with a CloseElement or the tree is corrupt. The branches are tested in order: error,
    /// loading, list, quality, no switches yet, then the map. The modals after the branches render
    /// regardless of the view.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "me-section");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "me-section-header");
        builder.OpenElement(4, "span");
        builder.AddMarkupContent(5, "Ağ Topolojisi ");
        builder.OpenComponent<SayfaNotu>(6);
        // The child content fragment gets its own builder, named not. Its sequence numbers
        // continue the outer numbering, which keeps each number unique in the file.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(not =>
        {
            not.AddMarkupContent(8, "Switch'lerin birbirine nasıl bağlandığını, hangi portta ne olduğunu ve bir makinenin ağda nerede durduğunu gösterir. ");
            not.AddMarkupContent(9, "<b>Harita</b>'da switch'ler konumlarına (bina / kat / dolap) göre kutularda durur; bir switch'e tıklayınca portları, bir çizgiye tıklayınca bağlantının ayrıntısı açılır. Arama kutusuna makine adı, IP ya da MAC yazarsanız makinenin takılı olduğu port ve merkeze giden yol haritada yanar. ");
            not.AddMarkupContent(10, "<b>Liste</b> aynı bilgiyi tablo olarak verir (CSV ve yazdırma). ");
            not.AddMarkupContent(11, "<b>Veri kalitesi</b>, haritanın eksik kaldığı yerleri ve ne yapılacağını listeler. Düz çizgi switch'in kendi bildirdiği bağlantıdır, kesikli çizgi tahmindir.");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "me-section-body padded");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "topo-gorunum");
        builder.AddAttribute(17, "role", "tablist");
        builder.AddAttribute(18, "aria-label", "Görünüm");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "role", "tab");
        builder.AddAttribute(22, "aria-selected", _gorunum == "harita" ? "true" : "false");
        builder.AddAttribute(23, "class", _gorunum == "harita" ? "secili" : "");
        builder.AddAttribute(24, "onclick", Tiklama(() => GorunumSec("harita")));
        builder.AddContent(25, "Harita");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "role", "tab");
        builder.AddAttribute(30, "aria-selected", _gorunum == "liste" ? "true" : "false");
        builder.AddAttribute(31, "class", _gorunum == "liste" ? "secili" : "");
        builder.AddAttribute(32, "onclick", Tiklama(() => GorunumSec("liste")));
        builder.AddContent(33, "Liste");
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n");
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "type", "button");
        builder.AddAttribute(37, "role", "tab");
        builder.AddAttribute(38, "aria-selected", _gorunum == "kalite" ? "true" : "false");
        builder.AddAttribute(39, "class", _gorunum == "kalite" ? "secili" : "");
        builder.AddAttribute(40, "onclick", Tiklama(() => GorunumSec("kalite")));
        builder.AddMarkupContent(41, "Veri kalitesi\n");
        // The badge appears only when OnemliSorun is above zero. OnemliSorun counts distinct node
        // ids, so a device with two important problems adds one, and entries not flagged Onemli
        // add nothing.
        if (OnemliSorun > 0)
        {
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", "topo-sayac");
            builder.AddAttribute(44, "title", "Haritayı bozan sorunu olan cihaz sayısı");
            builder.AddContent(45, OnemliSorun);
            builder.CloseElement();
        }
        builder.CloseElement();
        // With one facility or none there is nothing to choose, so no selector is drawn and
        // _tesisId stays 0, meaning all facilities.
        if (_tesisler.Count > 1)
        {
            builder.OpenElement(46, "select");
            builder.AddAttribute(47, "class", "form-input liste-filtre topo-tesis");
            builder.AddAttribute(48, "aria-label", "Tesis");
            // The "0" option maps back to _tesisId 0 in TesisDegisti, because the value it sends
            // parses as zero.
            builder.AddAttribute(49, "value", _tesisId);
            builder.AddAttribute(50, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, TesisDegisti));
            builder.OpenElement(51, "option");
            builder.AddAttribute(52, "value", "0");
            builder.AddMarkupContent(53, "Tüm tesisler");
            builder.CloseElement();
            foreach (var tesis in _tesisler)
            {
                builder.OpenElement(54, "option");
                builder.AddAttribute(55, "value", tesis.Id);
                builder.AddContent(56, tesis.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // A non-empty _hata replaces every view, including a map that was loaded earlier, until a
        // later load succeeds and clears it.
        if (_hata.Length > 0)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "topo-uyari");
            builder.AddContent(59, _hata);
            builder.CloseElement();
        }
        else if (_veri is null)
        {
            builder.AddMarkupContent(60, "<div class=\"topo-bos\">Harita yükleniyor...</div>");
        }
        else if (_gorunum == "liste")
        {
            // The list view only gets the facility id, not _veri, so it does its own loading.
            builder.OpenComponent<TopolojiListesi>(61);
            builder.AddComponentParameter(62, "TesisId", _tesisId);
            builder.CloseComponent();
        }
        else if (_gorunum == "kalite")
        {
            // The quality view gets the loaded data plus two callbacks. Goster jumps back to the
            // map at a device, and ElleSil undoes a manual correction through the same
            // confirmation and reload path that the map uses.
            builder.OpenComponent<TopolojiKalitesi>(63);
            builder.AddComponentParameter(64, "Veri", _veri);
            builder.AddComponentParameter(65, "Yonetebilir", Yonetebilir);
            builder.AddComponentParameter(66, "Goster", EventCallback.Factory.Create<string>(this, HaritadaGoster));
            builder.AddComponentParameter(67, "ElleSil", EventCallback.Factory.Create<AgElleDto>(this, ElleSilAsync));
            builder.CloseComponent();
        }
        else if (!_veri.Dugumler.Any(d => d.Omurga))
        {
            // Shown when no node is a backbone device. OnAfterRenderAsync checks the same
            // condition and skips the script, because no SVG is rendered here.
            builder.AddMarkupContent(68, "<div class=\"topo-bos\"><b>Henüz çizilecek bir switch yok.</b><br>Harita, yönetime alınıp SNMP ile taranan switch'lerden kurulur. <b>Switch Yönetimi</b> sekmesinde switch'i ekleyin (ya da listedeki adayı yönetime alın) ve <b>Tümünü Tara</b>'ya basın; tarama bittiğinde bu sekmeye dönün.</div>");
        }
        else
        {
            // Reaching this branch means _hata is empty, so the last load went through
            // YenidenYerlestir and _yerlesim belongs to the current _veri.
            var yerlesim = _yerlesim!;

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "liste-serit topo-serit");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "liste-serit-filtre");
            builder.OpenElement(73, "input");
            builder.AddAttribute(74, "class", "form-input liste-arama");
            builder.AddAttribute(75, "type", "search");
            builder.AddAttribute(76, "placeholder", "Cihaz ya da makine ara...");
            builder.AddAttribute(77, "title", "Switch adı, konum; ya da bilgisayar adı, IP, MAC, kullanıcı adı");
            builder.AddAttribute(78, "aria-label", "Haritada cihaz ya da makine ara");
            builder.AddAttribute(79, "value", _ara);
            // Fires on every keystroke. AramaDegisti updates the map highlights at once and
            // debounces only the slower machine search.
            builder.AddAttribute(80, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, AramaDegisti));
            builder.CloseElement();
            builder.AddMarkupContent(81, "\n");
            builder.OpenElement(82, "label");
            builder.AddAttribute(83, "class", "topo-onay");
            builder.OpenElement(84, "input");
            builder.AddAttribute(85, "type", "checkbox");
            // Grouping and leaves use explicit handlers, not a binder, because changing either one
            // must run the layout again and fit the map.
            builder.AddAttribute(86, "checked", _gruplama);
            builder.AddAttribute(87, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, GruplamaDegisti));
            builder.CloseElement();
            builder.AddMarkupContent(88, " Konuma göre grupla");
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n");
            builder.OpenElement(90, "label");
            builder.AddAttribute(91, "class", "topo-onay");
            builder.OpenElement(92, "input");
            builder.AddAttribute(93, "type", "checkbox");
            builder.AddAttribute(94, "checked", _yapraklar);
            builder.AddAttribute(95, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, YapraklarDegisti));
            builder.CloseElement();
            builder.AddMarkupContent(96, " Uç ağ cihazları");
            builder.CloseElement();
            builder.AddMarkupContent(97, "\n");
            builder.OpenElement(98, "label");
            builder.AddAttribute(99, "class", "topo-onay");
            builder.OpenElement(100, "input");
            builder.AddAttribute(101, "type", "checkbox");
            // Port names use a plain two-way binder because this flag only toggles a CSS class on
            // the SVG and needs no re-layout. SetUpdatesAttributeName keeps the checked attribute
            // in step with what the browser already shows.
            builder.AddAttribute(102, "checked", BindConverter.FormatValue(_portAdlari));
            builder.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _portAdlari = v, _portAdlari));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(104, " Port adları");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(105, "\n");
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "liste-serit-islem");
            // The collapse and expand buttons appear only when the current layout has at least one
            // group.
            if (yerlesim.Ustler.Any(u => u.Grup))
            {
                builder.OpenElement(108, "button");
                builder.AddAttribute(109, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(110, "onclick", Tiklama(() => GruplariKapat(true)));
                builder.AddMarkupContent(111, "Grupları kapat");
                builder.CloseElement();
                builder.AddMarkupContent(112, "\n");
                builder.OpenElement(113, "button");
                builder.AddAttribute(114, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(115, "onclick", Tiklama(() => GruplariKapat(false)));
                builder.AddMarkupContent(116, "Aç");
                builder.CloseElement();
            }
            builder.OpenElement(117, "button");
            builder.AddAttribute(118, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(119, "title", "Uzaklaştır");
            builder.AddAttribute(120, "aria-label", "Uzaklaştır");
            // The zoom factors 0.8 and 1.25 are reciprocals, so zooming out once and back in once
            // returns to the same scale (0.8 × 1.25 = 1).
            builder.AddAttribute(121, "onclick", Tiklama(() => Yakinlas(0.8)));
            builder.AddMarkupContent(122, "−");
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n");
            builder.OpenElement(124, "button");
            builder.AddAttribute(125, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(126, "title", "Yakınlaştır");
            builder.AddAttribute(127, "aria-label", "Yakınlaştır");
            builder.AddAttribute(128, "onclick", Tiklama(() => Yakinlas(1.25)));
            builder.AddContent(129, "+");
            builder.CloseElement();
            builder.AddMarkupContent(130, "\n");
            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(133, "onclick", Tiklama(Sigdir));
            builder.AddMarkupContent(134, "Sığdır");
            builder.CloseElement();
            if (Yonetebilir)
            {
                builder.OpenElement(135, "button");
                // Edit mode only changes the SVG class and shows the info bar. Saving a moved box
                // happens in KutuTasindi, which checks permission by itself.
                builder.AddAttribute(136, "class", "btn btn-sm " + (_duzenle ? "btn-primary" : "btn-secondary"));
                builder.AddAttribute(137, "aria-pressed", _duzenle ? "true" : "false");
                builder.AddAttribute(138, "title", "Açıkken kutuları sürükleyip yerlerini kaydedebilirsiniz");
                builder.AddAttribute(139, "onclick", Tiklama(() => _duzenle = !_duzenle));
                builder.AddContent(140, _duzenle ? "Düzenleme açık" : "Yerleşimi düzenle");
                builder.CloseElement();
            }
            builder.OpenElement(141, "button");
            builder.AddAttribute(142, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(143, "disabled", _yukleniyor);
            // A manual refresh passes bildir true, which both shows the success toast and fits the
            // map again.
            builder.AddAttribute(144, "onclick", Tiklama(() => YukleAsync(bildir: true)));
            builder.AddContent(145, _yukleniyor ? "Yükleniyor..." : "Yenile");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (_duzenle)
            {
                builder.OpenElement(146, "div");
                builder.AddAttribute(147, "class", "topo-uyari bilgi");
                builder.AddMarkupContent(148, "Kutuları sürükleyip bırakın; yeri kaydedilir ve herkes aynı yerleşimi görür. Taşımadığınız kutular yerinde kalır.\n");
                // The reset button is shown only when at least one box has a saved position,
                // because it deletes all saved positions at once.
                if (yerlesim.Ustler.Any(u => u.Sabit))
                {
                    builder.OpenElement(149, "button");
                    builder.AddAttribute(150, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(151, "onclick", Tiklama(YerlesimiSifirla));
                    builder.AddMarkupContent(152, "Kaydedilen yerleri sıfırla");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The minimum of two characters matches the one in MakineleriAraAsync. The strip stays
            // visible while a search runs and after it finishes with no result, so it can say
            // "aranıyor..." or that nothing matched.
            if (_ara.Trim().Length >= 2 && (_bulunan.Count > 0 || _bulAraniyor || _bulBitti))
            {
                builder.OpenElement(153, "div");
                builder.AddAttribute(154, "class", "topo-bulunan");
                builder.AddAttribute(155, "aria-live", "polite");
                builder.AddMarkupContent(156, "<span class=\"topo-bulunan-bas\">Makineler</span>");
                if (_bulunan.Count == 0)
                {
                    builder.OpenElement(157, "span");
                    builder.AddAttribute(158, "class", "topo-soluk");
                    builder.AddContent(159, _bulAraniyor ? "aranıyor..." : "eşleşen bilgisayar, yazıcı ya da uç cihaz yok");
                    builder.CloseElement();
                }
                foreach (var b in _bulunan)
                {
                    builder.OpenElement(160, "button");
                    builder.AddAttribute(161, "type", "button");
                    // A hit without a SwitchIp cannot be placed on the map. It gets the yok style,
                    // is disabled, and shows its Not text as the tooltip.
                    builder.AddAttribute(162, "class", "topo-bul " + (b.SwitchIp.Length == 0 ? "yok" : "") + " " + (ReferenceEquals(_isaret, b) ? "secili" : ""));
                    builder.AddAttribute(163, "disabled", b.SwitchIp.Length == 0);
                    builder.AddAttribute(164, "title", b.SwitchIp.Length == 0 ? b.Not : "Haritada göster");
                    builder.AddAttribute(165, "onclick", Tiklama(() => MakineGoster(b)));
                    builder.OpenElement(166, "b");
                    builder.AddContent(167, b.Ad);
                    builder.CloseElement();
                    if (b.Ip.Length > 0)
                    {
                        builder.OpenElement(168, "span");
                        builder.AddContent(169, b.Ip);
                        builder.CloseElement();
                    }
                    if (b.Kullanici.Length > 0)
                    {
                        builder.OpenElement(170, "span");
                        builder.AddContent(171, b.Kullanici);
                        builder.CloseElement();
                    }
                    builder.OpenElement(172, "span");
                    builder.AddAttribute(173, "class", "topo-bul-yer");
                    builder.AddContent(174, b.SwitchIp.Length > 0 ? "→ " + b.SwitchAd + " · " + b.Port : "portu bilinmiyor");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "topo-ozet");
            builder.OpenElement(177, "span");
            builder.OpenElement(178, "b");
            // Nodes with Tur "bolum" are left out of both device counts.
            builder.AddContent(179, _veri.Dugumler.Count(d => d.Omurga && d.Tur != "bolum"));
            builder.CloseElement();
            builder.AddMarkupContent(180, " switch / omurga cihazı");
            builder.CloseElement();
            builder.AddMarkupContent(181, "\n");
            builder.OpenElement(182, "span");
            builder.OpenElement(183, "b");
            // Only edges whose two ends are both backbone devices are counted as links, so edges
            // to leaf devices do not inflate the number.
            builder.AddContent(184, _veri.Kenarlar.Count(OmurgaKenari));
            builder.CloseElement();
            builder.AddMarkupContent(185, " bağlantı");
            builder.CloseElement();
            builder.AddMarkupContent(186, "\n");
            builder.OpenElement(187, "span");
            builder.OpenElement(188, "b");
            builder.AddContent(189, _veri.Dugumler.Count(d => !d.Omurga && d.Tur != "bolum"));
            builder.CloseElement();
            builder.AddMarkupContent(190, " uç ağ cihazı");
            builder.CloseElement();
            builder.AddMarkupContent(191, "\n");
            builder.OpenElement(192, "span");
            builder.OpenElement(193, "b");
            builder.AddContent(194, _veri.Dugumler.Where(d => d.Tur != "bolum" || !d.Omurga).Sum(d => d.UcSayisi));
            builder.CloseElement();
            builder.AddMarkupContent(195, " bilgisayar / diğer uç");
            builder.CloseElement();
            // Shows the range from the oldest to the newest switch scan. Saat.Bicim formats each
            // end.
            if (_veri.EnEskiTarama.HasValue)
            {
                builder.OpenElement(196, "span");
                builder.AddAttribute(197, "title", "En eski ve en yeni switch taraması");
                builder.AddContent(198, "Tarama: ");
                builder.AddContent(199, Saat.Bicim(_veri.EnEskiTarama));
                builder.AddMarkupContent(200, " – ");
                builder.AddContent(201, Saat.Bicim(_veri.EnYeniTarama));
                builder.CloseElement();
            }
            // Shown for any non-empty query, even one character, because _eslesen is computed
            // without the two-character limit of the machine search.
            if (_ara.Trim().Length > 0)
            {
                builder.OpenElement(202, "span");
                builder.AddAttribute(203, "class", "topo-ozet-vurgu");
                builder.AddContent(204, _eslesen.Count);
                builder.AddMarkupContent(205, " cihaz eşleşti");
                builder.CloseElement();
            }
            if (OnemliSorun > 0)
            {
                builder.OpenElement(206, "button");
                builder.AddAttribute(207, "type", "button");
                builder.AddAttribute(208, "class", "topo-ozet-dugme");
                builder.AddAttribute(209, "onclick", Tiklama(() => GorunumSec("kalite")));
                builder.AddContent(210, OnemliSorun);
                builder.AddMarkupContent(211, " cihazda bağlantı eksik ya da tahmini — neden?");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(212, "div");
            // The secimli class turns the body into two columns so that the 360 px detail panel
            // sits beside the map. Narrow screens stack them, as the media query in Stil sets.
            builder.AddAttribute(213, "class", "topo-govde " + (_secili is not null || _seciliKenar is not null ? "secimli" : ""));
            builder.OpenElement(214, "div");
            builder.AddAttribute(215, "class", "topo-tuval");
            builder.AddMarkupContent(216, "<span class=\"topo-olcek\" aria-hidden=\"true\">%100</span>\n");
            builder.OpenElement(217, "svg");
            builder.AddAttribute(218, "class", "topo-svg " + (_duzenle ? "topo-duzenle" : "") + " " + (_portAdlari ? "port-adlari" : ""));
            builder.AddAttribute(219, "role", "img");
            builder.AddAttribute(220, "aria-label", "Ağ topolojisi haritası");
            // Captures the SVG element for the script calls in OnAfterRenderAsync, Yakinlas and
            // Sigdir.
            builder.AddElementReferenceCapture(221, r => _svg = r);
            builder.OpenElement(222, "g");
            builder.AddAttribute(223, "class", "topo-icerik");
            // The layout size and center position are written through S, which uses the invariant
            // culture. Under a Turkish UI culture a plain ToString would put a comma in decimals
            // such as 12.5.
            builder.AddAttribute(224, "data-g", S(yerlesim.Genislik));
            builder.AddAttribute(225, "data-y", S(yerlesim.Yukseklik));
            builder.AddAttribute(226, "data-mx", S(MerkezKonumu.X));
            builder.AddAttribute(227, "data-my", S(MerkezKonumu.Y));

            foreach (var baslik in yerlesim.Basliklar)
            {
                builder.OpenElement(228, "g");
                builder.OpenElement(229, "text");
                builder.AddAttribute(230, "class", "topo-baslik");
                builder.AddAttribute(231, "x", S(baslik.X));
                builder.AddAttribute(232, "y", S(baslik.Y));
                builder.AddContent(233, baslik.Metin);
                builder.CloseElement();
                builder.CloseElement();
            }

            // SVG paints in document order. Open group frames therefore come first, lines next and
            // boxes last, so boxes cover line ends and frames stay behind everything.
            foreach (var p in yerlesim.Ustler.Where(u => u.Grup && !u.Kapali))
            {
                builder.OpenElement(234, "rect");
                builder.AddAttribute(235, "class", "topo-cerceve " + (p.Sorunlu > 0 ? "sorunlu" : ""));
                builder.AddAttribute(236, "x", S(p.X));
                builder.AddAttribute(237, "y", S(p.Y));
                builder.AddAttribute(238, "width", S(p.G));
                builder.AddAttribute(239, "height", S(p.Y2));
                builder.AddAttribute(240, "rx", "12");
                builder.CloseElement();
            }

            // Each line becomes a group with two copies of the same path: the visible stroke and a
            // wide transparent hit stroke that carries the tooltip. Clicking either one selects
            // the edge.
            foreach (var c in yerlesim.Cizgiler)
            {
                builder.OpenElement(241, "g");
                // KenarSinifi builds the whole class list here: source, state, speed and
                // highlight.
                builder.AddAttribute(242, "class", "topo-kenar " + KenarSinifi(c));
                builder.AddAttribute(243, "onclick", Tiklama(() => KenarSec(c.K)));
                builder.OpenElement(244, "path");
                builder.AddAttribute(245, "class", "topo-cizgi");
                builder.AddAttribute(246, "d", c.Yol);
                builder.CloseElement();
                builder.AddMarkupContent(247, "\n");
                builder.OpenElement(248, "path");
                builder.AddAttribute(249, "class", "topo-isabet");
                builder.AddAttribute(250, "d", c.Yol);
                builder.OpenElement(251, "title");
                builder.AddContent(252, KenarIpucu(c.K));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(253, "\n");
                builder.OpenElement(254, "g");
                builder.AddAttribute(255, "class", "topo-portlar");
                builder.OpenElement(256, "text");
                builder.AddAttribute(257, "class", "topo-port");
                builder.AddAttribute(258, "x", S(c.EtiketX));
                // The two port labels sit 5 units above and 13 below the label point. Stil hides
                // them unless port names are on, or the line is hovered, highlighted or on the
                // path.
                builder.AddAttribute(259, "y", S(c.EtiketY - 5));
                builder.AddAttribute(260, "text-anchor", c.Capa);
                builder.AddContent(261, c.UstEtiket);
                builder.CloseElement();
                builder.AddMarkupContent(262, "\n");
                builder.OpenElement(263, "text");
                builder.AddAttribute(264, "class", "topo-port");
                builder.AddAttribute(265, "x", S(c.EtiketX));
                builder.AddAttribute(266, "y", S(c.EtiketY + 13));
                builder.AddAttribute(267, "text-anchor", c.Capa);
                builder.AddContent(268, c.AltEtiket);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // SetKey on the group id lets the diff match groups by identity when a re-layout
            // changes their order, instead of patching them position by position.
            foreach (var u in yerlesim.Ustler)
            {
                builder.OpenElement(269, "g");
                builder.AddAttribute(270, "class", "topo-ust " + (u.Sabit ? "sabit" : ""));
                builder.AddAttribute(271, "data-pin", u.Id);
                builder.SetKey(u.Id);
                // Every group is drawn in one of three ways: a collapsed group as a single box
                // with its member count in the badge, an open group as a clickable header strip 26
                // units tall, or a non-group container as a plain location label when it has a
                // name.
                if (u.Grup && u.Kapali)
                {
                    builder.OpenElement(272, "g");
                    builder.AddAttribute(273, "class", "topo-kutu topo-grup-kapali " + (u.Sorunlu > 0 ? "kotu" : "iyi") + " " + (GrupEslesti(u) ? "eslesti" : ""));
                    builder.AddAttribute(274, "role", "button");
                    builder.AddAttribute(275, "tabindex", "0");
                    builder.AddAttribute(276, "aria-label", $"{u.Ad}: {u.Uyeler.Count} switch, kapalı grup. Açmak için tıklayın.");
                    builder.AddAttribute(277, "onclick", Tiklama(() => GrupDegistir(u.Id)));
                    // Enter and space toggle the group exactly like a click, matching its
                    // role=button and tabindex.
                    builder.AddAttribute(278, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e =>
                    {
                        if (e.Key is Enter or Bosluk)
                        {
                            GrupDegistir(u.Id);
                        }
                    }));
                    builder.OpenElement(279, "title");
                    // The problem line is added to the tooltip only when Sorunlu is above zero.
                    builder.AddContent(280, $"{u.Ad}\n{u.Uyeler.Count} switch · {u.UcSayisi} uç cihaz{(u.Sorunlu > 0 ? $"\n{u.Sorunlu} switch çevrimdışı ya da taranmamış" : "")}\nAçmak için tıklayın");
                    builder.CloseElement();
                    builder.AddMarkupContent(281, "\n");
                    builder.OpenElement(282, "rect");
                    builder.AddAttribute(283, "x", S(u.X));
                    builder.AddAttribute(284, "y", S(u.Y));
                    builder.AddAttribute(285, "width", S(u.G));
                    builder.AddAttribute(286, "height", S(u.Y2));
                    builder.AddAttribute(287, "rx", "9");
                    builder.CloseElement();
                    builder.AddMarkupContent(288, "\n");
                    builder.OpenElement(289, "rect");
                    builder.AddAttribute(290, "class", "topo-rozet");
                    builder.AddAttribute(291, "x", S(u.X + 7));
                    builder.AddAttribute(292, "y", S(u.Y + 8));
                    builder.AddAttribute(293, "width", "34");
                    builder.AddAttribute(294, "height", S(u.Y2 - 16));
                    builder.AddAttribute(295, "rx", "7");
                    builder.CloseElement();
                    builder.AddMarkupContent(296, "\n");
                    builder.OpenElement(297, "text");
                    builder.AddAttribute(298, "class", "topo-rozet-yazi");
                    builder.AddAttribute(299, "x", S(u.X + 24));
                    builder.AddAttribute(300, "y", S(u.Y + u.Y2 / 2 + 5));
                    builder.AddAttribute(301, "text-anchor", "middle");
                    builder.AddContent(302, u.Uyeler.Count);
                    builder.CloseElement();
                    builder.AddMarkupContent(303, "\n");
                    builder.OpenElement(304, "text");
                    builder.AddAttribute(305, "class", "topo-ad");
                    builder.AddAttribute(306, "x", S(u.X + 50));
                    builder.AddAttribute(307, "y", S(u.Y + 21));
                    // Kirp shortens names for the fixed box width; the full name stays in the
                    // tooltip.
                    builder.AddContent(308, TopolojiYerlesim.Kirp(u.Ad, 19));
                    builder.CloseElement();
                    builder.AddMarkupContent(309, "\n");
                    builder.OpenElement(310, "text");
                    builder.AddAttribute(311, "class", "topo-alt");
                    builder.AddAttribute(312, "x", S(u.X + 50));
                    builder.AddAttribute(313, "y", S(u.Y + 38));
                    builder.AddContent(314, u.Uyeler.Count);
                    builder.AddMarkupContent(315, " switch · ");
                    builder.AddContent(316, u.UcSayisi);
                    builder.AddMarkupContent(317, " uç");
                    builder.CloseElement();
                    builder.AddMarkupContent(318, "\n");
                    builder.OpenElement(319, "text");
                    builder.AddAttribute(320, "class", "topo-sayi " + (u.Sorunlu > 0 ? "kotu" : ""));
                    builder.AddAttribute(321, "x", S(u.X + u.G - 8));
                    builder.AddAttribute(322, "y", S(u.Y + 38));
                    builder.AddAttribute(323, "text-anchor", "end");
                    builder.AddContent(324, u.Sorunlu > 0 ? u.Sorunlu + " sorunlu" : "▸ aç");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (u.Grup)
                {
                    // Clicking the header of an open group collapses it through the same toggle
                    // that expands a collapsed one.
                    builder.OpenElement(325, "g");
                    builder.AddAttribute(326, "class", "topo-grup-bas");
                    builder.AddAttribute(327, "role", "button");
                    builder.AddAttribute(328, "tabindex", "0");
                    builder.AddAttribute(329, "aria-label", u.Ad + " grubunu kapat");
                    builder.AddAttribute(330, "onclick", Tiklama(() => GrupDegistir(u.Id)));
                    builder.AddAttribute(331, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e =>
                    {
                        if (e.Key is Enter or Bosluk)
                        {
                            GrupDegistir(u.Id);
                        }
                    }));
                    builder.OpenElement(332, "title");
                    builder.AddContent(333, $"{u.Ad}\n{u.Uyeler.Count} switch · {u.UcSayisi} uç cihaz\nTek kutuya indirmek için tıklayın");
                    builder.CloseElement();
                    builder.AddMarkupContent(334, "\n");
                    builder.OpenElement(335, "rect");
                    builder.AddAttribute(336, "x", S(u.X));
                    builder.AddAttribute(337, "y", S(u.Y));
                    builder.AddAttribute(338, "width", S(u.G));
                    builder.AddAttribute(339, "height", S(26));
                    builder.AddAttribute(340, "rx", "12");
                    builder.CloseElement();
                    builder.AddMarkupContent(341, "\n");
                    builder.OpenElement(342, "text");
                    builder.AddAttribute(343, "class", "topo-grup-ad");
                    builder.AddAttribute(344, "x", S(u.X + 12));
                    builder.AddAttribute(345, "y", S(u.Y + 18));
                    builder.AddMarkupContent(346, "▾ ");
                    builder.AddContent(347, TopolojiYerlesim.Kirp(u.Ad, 30));
                    builder.CloseElement();
                    builder.AddMarkupContent(348, "\n");
                    builder.OpenElement(349, "text");
                    builder.AddAttribute(350, "class", "topo-grup-sayi");
                    builder.AddAttribute(351, "x", S(u.X + u.G - 10));
                    builder.AddAttribute(352, "y", S(u.Y + 18));
                    builder.AddAttribute(353, "text-anchor", "end");
                    builder.AddContent(354, u.Uyeler.Count);
                    builder.AddContent(355, " switch");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (u.Ad.Length > 0)
                {
                    // A container that is not a group and has an empty name draws no label at all.
                    builder.OpenElement(356, "g");
                    builder.OpenElement(357, "text");
                    builder.AddAttribute(358, "class", "topo-konum");
                    builder.AddAttribute(359, "x", S(u.X + 2));
                    builder.AddAttribute(360, "y", S(u.Y + 10));
                    builder.AddContent(361, TopolojiYerlesim.Kirp(u.Ad, 32));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // The boxes belonging to this container come from the lookup built in
                // YenidenYerlestir. A key with no boxes gives an empty sequence.
                foreach (var z in _kutular[u.Id])
                {
                    var d = z.D;
                    builder.OpenElement(362, "g");
                    builder.AddAttribute(363, "class", "topo-kutu " + KutuSinifi(d));
                    // A single click selects the device. A double click opens the port window,
                    // which PaneliAc ignores for devices without a SwitchIp.
                    builder.AddAttribute(364, "onclick", Tiklama(() => Sec(d.Id)));
                    builder.AddAttribute(365, "ondblclick", Tiklama(() => PaneliAc(d)));
                    builder.AddAttribute(366, "tabindex", "0");
                    builder.AddAttribute(367, "role", "button");
                    // The aria-label reuses the tooltip text with line breaks turned into spaces,
                    // so screen readers read it as one phrase.
                    builder.AddAttribute(368, "aria-label", Ipucu(d).Replace('\n', ' '));
                    builder.AddAttribute(369, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => TusIleSec(e, d.Id)));
                    builder.SetKey(d.Id);
                    builder.OpenElement(370, "title");
                    builder.AddContent(371, Ipucu(d));
                    builder.CloseElement();
                    builder.AddMarkupContent(372, "\n");
                    builder.OpenElement(373, "rect");
                    builder.AddAttribute(374, "x", S(z.X));
                    builder.AddAttribute(375, "y", S(z.Y));
                    builder.AddAttribute(376, "width", S(z.G));
                    builder.AddAttribute(377, "height", S(z.Y2));
                    builder.AddAttribute(378, "rx", "9");
                    builder.CloseElement();
                    builder.AddMarkupContent(379, "\n");
                    builder.OpenElement(380, "rect");
                    builder.AddAttribute(381, "class", "topo-rozet");
                    builder.AddAttribute(382, "x", S(z.X + 7));
                    builder.AddAttribute(383, "y", S(z.Y + 8));
                    builder.AddAttribute(384, "width", "34");
                    builder.AddAttribute(385, "height", S(z.Y2 - 16));
                    builder.AddAttribute(386, "rx", "7");
                    builder.CloseElement();
                    // Types without an icon get a "?" in the badge instead.
                    var ikon = Ikon(d.Tur);
                    if (ikon is not null)
                    {
                        builder.OpenElement(387, "g");
                        builder.AddAttribute(388, "class", "topo-ikon");
                        builder.AddAttribute(389, "transform", "translate(" + S(z.X + 14) + " " + S(z.Y + z.Y2 / 2 - 10) + ")");
                        builder.OpenElement(390, "path");
                        builder.AddAttribute(391, "d", ikon);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(392, "g");
                        builder.OpenElement(393, "text");
                        builder.AddAttribute(394, "class", "topo-rozet-yazi");
                        builder.AddAttribute(395, "x", S(z.X + 24));
                        builder.AddAttribute(396, "y", S(z.Y + z.Y2 / 2 + 5));
                        builder.AddAttribute(397, "text-anchor", "middle");
                        builder.AddContent(398, "?");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.OpenElement(399, "text");
                    builder.AddAttribute(400, "class", "topo-ad");
                    builder.AddAttribute(401, "x", S(z.X + 50));
                    builder.AddAttribute(402, "y", S(z.Y + 21));
                    builder.AddContent(403, TopolojiYerlesim.Kirp(d.Ad, 19));
                    builder.CloseElement();
                    builder.AddMarkupContent(404, "\n");
                    builder.OpenElement(405, "text");
                    builder.AddAttribute(406, "class", "topo-alt");
                    builder.AddAttribute(407, "x", S(z.X + 50));
                    builder.AddAttribute(408, "y", S(z.Y + 38));
                    builder.AddContent(409, AltSatir(d));
                    builder.CloseElement();
                    builder.AddMarkupContent(410, "\n");
                    builder.OpenElement(411, "text");
                    builder.AddAttribute(412, "class", "topo-sayi " + (d.Cevrimici is false ? "kotu" : ""));
                    builder.AddAttribute(413, "x", S(z.X + z.G - 8));
                    builder.AddAttribute(414, "y", S(z.Y + 38));
                    builder.AddAttribute(415, "text-anchor", "end");
                    builder.AddContent(416, SagMetin(d));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // A leaf with a null D is the overflow entry for its owner. Clicking it selects
                // the owner through SahipId, and its key gets a "fazla:" prefix so it cannot clash
                // with a device id used as a key in the same list.
                foreach (var y in _yapraklarGrup[u.Id])
                {
                    builder.OpenElement(417, "g");
                    builder.AddAttribute(418, "class", "topo-yaprak " + (y.D is null ? "fazla" : KutuSinifi(y.D)));
                    builder.AddAttribute(419, "onclick", Tiklama(() => Sec(y.D?.Id ?? y.SahipId)));
                    builder.SetKey(y.D?.Id ?? "fazla:" + y.SahipId);
                    builder.OpenElement(420, "title");
                    builder.AddContent(421, y.D is null ? "Tamamını görmek için tıklayın" : Ipucu(y.D));
                    builder.CloseElement();
                    builder.AddMarkupContent(422, "\n");
                    builder.OpenElement(423, "rect");
                    builder.AddAttribute(424, "x", S(y.X));
                    builder.AddAttribute(425, "y", S(y.Y));
                    builder.AddAttribute(426, "width", S(150));
                    builder.AddAttribute(427, "height", S(22));
                    builder.AddAttribute(428, "rx", "5");
                    builder.CloseElement();
                    // Leaves take the small icon only when their type has one; the overflow entry
                    // has no icon.
                    if (y.D is not null && Ikon(y.D.Tur) is { } yaprakIkon)
                    {
                        builder.OpenElement(429, "g");
                        builder.AddAttribute(430, "class", "topo-ikon kucuk");
                        builder.AddAttribute(431, "transform", "translate(" + S(y.X + 5) + " " + S(y.Y + 3.5) + ") scale(.75)");
                        builder.OpenElement(432, "path");
                        builder.AddAttribute(433, "d", yaprakIkon);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.OpenElement(434, "text");
                    // The text starts 24 units in when there is room kept for an icon and 7 units
                    // in for the overflow entry. Only real devices have their text shortened to 19
                    // characters.
                    builder.AddAttribute(435, "x", S(y.X + (y.D is null ? 7 : 24)));
                    builder.AddAttribute(436, "y", S(y.Y + 15));
                    builder.AddContent(437, y.D is null ? y.Metin : TopolojiYerlesim.Kirp(y.Metin, 19));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The marker label is drawn only when the found switch has a box of its own in the
            // layout.
            if (IsaretKutusu is { } ik && _isaret is not null)
            {
                // The label is the shortened machine name plus the port when there is one.
                var etiket = TopolojiYerlesim.Kirp(_isaret.Ad, 22) + (_isaret.Port.Length > 0 ? " · " + _isaret.Port : "");
                // Width estimate of 6.6 units per character plus 26, capped at 250. For example,
                // 20 characters gives 26 + 132 = 158, while 35 characters would give 257 and is
                // capped at 250.
                var genislik = Math.Min(250, 26 + etiket.Length * 6.6);
                builder.OpenElement(438, "g");
                builder.AddAttribute(439, "class", "topo-isaret");
                builder.AddAttribute(440, "aria-hidden", "true");
                builder.OpenElement(441, "path");
                // A small downward triangle under the label, 44 units in from the box's left edge,
                // points at the box.
                builder.AddAttribute(442, "d", "M" + S(ik.X + 44) + " " + S(ik.Y - 4) + " l6 6 l6 -6 z");
                builder.CloseElement();
                builder.AddMarkupContent(443, "\n");
                builder.OpenElement(444, "rect");
                builder.AddAttribute(445, "x", S(ik.X + 30));
                builder.AddAttribute(446, "y", S(ik.Y - 25));
                builder.AddAttribute(447, "width", S(genislik));
                builder.AddAttribute(448, "height", "21");
                builder.AddAttribute(449, "rx", "10");
                builder.CloseElement();
                builder.AddMarkupContent(450, "\n");
                builder.OpenElement(451, "circle");
                builder.AddAttribute(452, "cx", S(ik.X + 42));
                builder.AddAttribute(453, "cy", S(ik.Y - 14.5));
                builder.AddAttribute(454, "r", "3.5");
                builder.CloseElement();
                builder.AddMarkupContent(455, "\n");
                builder.OpenElement(456, "text");
                builder.AddAttribute(457, "x", S(ik.X + 51));
                builder.AddAttribute(458, "y", S(ik.Y - 10));
                builder.AddContent(459, etiket);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The edge panel is tested first, so when an edge is selected the device panel is not
            // drawn.
            if (_seciliKenar is { } sk)
            {
                // Both ends are looked up in _dugum. An end whose id is not on the map gives null
                // and is skipped in the loop below.
                var uclar = new[] { (Dugum: _dugum.GetValueOrDefault(sk.A), Port: sk.APort), (Dugum: _dugum.GetValueOrDefault(sk.B), Port: sk.BPort) };
                builder.OpenElement(460, "aside");
                builder.AddAttribute(461, "class", "topo-ayrinti");
                builder.AddAttribute(462, "aria-label", "Seçili bağlantı");
                builder.OpenElement(463, "div");
                builder.AddAttribute(464, "class", "topo-ayrinti-bas");
                builder.OpenElement(465, "div");
                builder.AddMarkupContent(466, "<div class=\"topo-ayrinti-ad\">Bağlantı</div>\n");
                builder.OpenElement(467, "div");
                builder.AddAttribute(468, "class", "topo-ayrinti-tur");
                builder.AddContent(469, KaynakAdi(sk));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(470, "\n");
                builder.OpenElement(471, "button");
                builder.AddAttribute(472, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(473, "aria-label", "Ayrıntıyı kapat");
                builder.AddAttribute(474, "onclick", Tiklama(() => _seciliKenar = null));
                builder.AddMarkupContent(475, "✕");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(476, "\n");
                builder.OpenElement(477, "ul");
                builder.AddAttribute(478, "class", "topo-bag-liste");
                foreach (var (uc, port) in uclar)
                {
                    if (uc is null)
                    {
                        continue;
                    }
                    builder.OpenElement(479, "li");
                    builder.OpenElement(480, "button");
                    builder.AddAttribute(481, "class", "topo-bag");
                    builder.AddAttribute(482, "onclick", Tiklama(() => OdaklaVeSec(uc.Id)));
                    builder.OpenElement(483, "span");
                    builder.AddAttribute(484, "class", "topo-bag-ad");
                    builder.AddContent(485, uc.Ad);
                    builder.CloseElement();
                    builder.AddMarkupContent(486, "\n");
                    builder.OpenElement(487, "span");
                    builder.AddAttribute(488, "class", "topo-bag-port");
                    builder.AddContent(489, port.Length > 0 ? port : "port bilinmiyor");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(490, "\n");
                builder.OpenElement(491, "dl");
                builder.AddAttribute(492, "class", "topo-ozellik");
                if (sk.Hiz.Length > 0)
                {
                    builder.AddMarkupContent(493, "<dt>Hız</dt>");
                    builder.OpenElement(494, "dd");
                    builder.AddContent(495, sk.Hiz);
                    builder.CloseElement();
                }
                if (sk.Durum.Length > 0)
                {
                    builder.AddMarkupContent(496, "<dt>Durum</dt>");
                    builder.OpenElement(497, "dd");
                    // Only "Up" counts as open. Any other non-empty state is shown as closed with
                    // the bad style.
                    builder.AddAttribute(498, "class", sk.Durum == "Up" ? "iyi" : "kotu");
                    builder.AddContent(499, sk.Durum == "Up" ? "Açık" : "Kapalı");
                    builder.CloseElement();
                }
                if (sk.Hata > 0)
                {
                    builder.AddMarkupContent(500, "<dt>Port hatası</dt>");
                    builder.OpenElement(501, "dd");
                    builder.AddAttribute(502, "class", "uyari");
                    // N0 uses the current culture, so thousands separators follow the UI language.
                    builder.AddContent(503, sk.Hata.ToString("N0"));
                    builder.AddMarkupContent(504, " (switch açıldığından beri)");
                    builder.CloseElement();
                }
                builder.CloseElement();
                if (sk.Tahmini)
                {
                    builder.AddMarkupContent(505, "<div class=\"topo-not\">Bu bağlantı switch'in bildirimi değil, MAC tablosundan çıkarılan bir tahmindir. Yanlışsa gizleyebilir, doğrusunu elle ekleyebilirsiniz.</div>");
                }
                if (Yonetebilir)
                {
                    builder.OpenElement(506, "div");
                    builder.AddAttribute(507, "class", "topo-ayrinti-dugme");
                    builder.OpenElement(508, "button");
                    builder.AddAttribute(509, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(510, "disabled", _isliyor);
                    builder.AddAttribute(511, "onclick", Tiklama(() => KenarKaldir(sk)));
                    // The label depends on whether the edge was added by hand. Both labels run
                    // KenarKaldir, which asks for confirmation before calling the API.
                    builder.AddContent(512, sk.ElleId.HasValue ? "Elle eklenen bağlantıyı sil" : "Bağlantı yanlış — gizle");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (_secili is { } s)
            {
                builder.OpenElement(513, "aside");
                builder.AddAttribute(514, "class", "topo-ayrinti");
                builder.AddAttribute(515, "aria-label", "Seçili cihaz");
                builder.OpenElement(516, "div");
                builder.AddAttribute(517, "class", "topo-ayrinti-bas");
                builder.OpenElement(518, "div");
                builder.OpenElement(519, "div");
                builder.AddAttribute(520, "class", "topo-ayrinti-ad");
                builder.AddContent(521, s.Ad);
                builder.CloseElement();
                builder.AddMarkupContent(522, "\n");
                builder.OpenElement(523, "div");
                builder.AddAttribute(524, "class", "topo-ayrinti-tur");
                builder.AddContent(525, TurAdi(s));
                builder.AddContent(526, " ");
                builder.AddContent(527, s.Ip.Length > 0 ? "· " + s.Ip : "");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(528, "\n");
                builder.OpenElement(529, "button");
                builder.AddAttribute(530, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(531, "aria-label", "Ayrıntıyı kapat");
                builder.AddAttribute(532, "onclick", Tiklama(() => _secili = null));
                builder.AddMarkupContent(533, "✕");
                builder.CloseElement();
                builder.CloseElement();

                // The note appears only when the selected switch is the one the found machine is
                // attached to.
                if (_isaret is { } bulgu && bulgu.DugumId == s.Id)
                {
                    builder.OpenElement(534, "div");
                    builder.AddAttribute(535, "class", "topo-not vurgu");
                    builder.OpenElement(536, "b");
                    builder.AddContent(537, bulgu.Ad);
                    builder.CloseElement();
                    builder.AddContent(538, " bu switch'in ");
                    builder.OpenElement(539, "b");
                    builder.AddContent(540, bulgu.Port);
                    builder.CloseElement();
                    builder.AddContent(541, " portunda");
                    builder.AddContent(542, bulgu.Vlan > 0 ? $" (VLAN {bulgu.Vlan})" : "");
                    builder.AddMarkupContent(543, ".\n");
                    // The path text appears only when the path has more than one node, so a
                    // machine attached right at the center shows no path.
                    if (_yol.Count > 1)
                    {
                        builder.OpenElement(544, "span");
                        builder.AddContent(545, "Merkeze yol: ");
                        // Names follow the order of _yolSirasi. An id missing from _dugum is shown
                        // as "?".
                        builder.AddContent(546, string.Join(" → ", _yolSirasi.Select(id => _dugum.GetValueOrDefault(id)?.Ad ?? "?")));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                builder.OpenElement(547, "dl");
                builder.AddAttribute(548, "class", "topo-ozellik");
                if (s.Cevrimici is { } cevrimici)
                {
                    builder.AddMarkupContent(549, "<dt>Durum</dt>\n");
                    builder.OpenElement(550, "dd");
                    builder.AddAttribute(551, "class", cevrimici ? "iyi" : "kotu");
                    builder.AddContent(552, cevrimici ? "Çevrimiçi" : "Çevrimdışı");
                    builder.CloseElement();
                }
                if (s.Model.Length > 0)
                {
                    builder.AddMarkupContent(553, "<dt>Model</dt>");
                    builder.OpenElement(554, "dd");
                    builder.AddContent(555, s.Model);
                    builder.CloseElement();
                }
                // Only registered backbone devices (those with a CihazId) get an editable
                // location. Other nodes show their reported Konum as plain text.
                if (s.CihazId.HasValue && s.Omurga)
                {
                    builder.AddMarkupContent(556, "<dt>Konum</dt>\n");
                    builder.OpenElement(557, "dd");
                    if (_konumDuzenle)
                    {
                        builder.OpenElement(558, "div");
                        builder.AddAttribute(559, "class", "topo-satir-form");
                        builder.OpenElement(560, "input");
                        builder.AddAttribute(561, "class", "form-input");
                        builder.AddAttribute(562, "list", "topo-gruplar");
                        builder.AddAttribute(563, "maxlength", "128");
                        builder.AddAttribute(564, "placeholder", "Bina / kat / dolap");
                        builder.AddAttribute(565, "aria-label", "Konum");
                        builder.AddAttribute(566, "value", BindConverter.FormatValue(_konumMetni));
                        builder.AddAttribute(567, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _konumMetni = v, _konumMetni));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.AddMarkupContent(568, "\n");
                        builder.OpenElement(569, "datalist");
                        builder.AddAttribute(570, "id", "topo-gruplar");
                        // The datalist offers every non-empty group name already in use,
                        // de-duplicated and sorted, so typing the same text places switches in the
                        // same box.
                        foreach (var grup in _veri.Dugumler.Select(d => d.Grup).Where(g => g.Length > 0).Distinct().OrderBy(g => g))
                        {
                            builder.OpenElement(571, "option");
                            builder.AddAttribute(572, "value", grup);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.AddMarkupContent(573, "\n");
                        builder.OpenElement(574, "button");
                        builder.AddAttribute(575, "class", "btn btn-sm btn-primary");
                        builder.AddAttribute(576, "disabled", _isliyor);
                        builder.AddAttribute(577, "onclick", Tiklama(() => KonumKaydet(s)));
                        builder.AddContent(578, "Kaydet");
                        builder.CloseElement();
                        builder.AddMarkupContent(579, "\n");
                        builder.OpenElement(580, "button");
                        builder.AddAttribute(581, "class", "btn btn-sm btn-secondary");
                        builder.AddAttribute(582, "onclick", Tiklama(() => _konumDuzenle = false));
                        builder.AddMarkupContent(583, "Vazgeç");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(584, "\n");
                        builder.AddMarkupContent(585, "<div class=\"topo-soluk\">Aynı konumu yazdığınız switch'ler haritada tek kutuda toplanır. Boş bırakırsanız cihazın kendi konumu (sysLocation) kullanılır.</div>");
                    }
                    else
                    {
                        builder.OpenElement(586, "span");
                        builder.AddContent(587, s.Grup.Length > 0 ? s.Grup : "girilmemiş");
                        builder.CloseElement();
                        if (Yonetebilir)
                        {
                            builder.OpenElement(588, "button");
                            builder.AddAttribute(589, "type", "button");
                            builder.AddAttribute(590, "class", "topo-mini");
                            // Editing starts from the device's current group text, so cancelling
                            // and reopening always starts fresh.
                            builder.AddAttribute(591, "onclick", Tiklama(() =>
                            {
                                _konumDuzenle = true;
                                _konumMetni = s.Grup;
                            }));
                            builder.AddMarkupContent(592, "Düzenle");
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }
                else if (s.Konum.Length > 0)
                {
                    builder.AddMarkupContent(593, "<dt>Konum</dt>");
                    builder.OpenElement(594, "dd");
                    builder.AddContent(595, s.Konum);
                    builder.CloseElement();
                }
                // TesisAdi returns an empty string for a missing or unknown facility, and the row
                // is then left out.
                var tesisAdi = TesisAdi(s.TesisId);
                if (tesisAdi.Length > 0)
                {
                    builder.AddMarkupContent(596, "<dt>Tesis</dt>");
                    builder.OpenElement(597, "dd");
                    builder.AddContent(598, tesisAdi);
                    builder.CloseElement();
                }
                if (s.SonTarama.HasValue)
                {
                    builder.AddMarkupContent(599, "<dt>Son tarama</dt>");
                    builder.OpenElement(600, "dd");
                    builder.AddContent(601, Saat.Bicim(s.SonTarama));
                    builder.CloseElement();
                }
                if (s.UcSayisi > 0)
                {
                    builder.AddMarkupContent(602, "<dt>Uç cihaz</dt>");
                    builder.OpenElement(603, "dd");
                    builder.AddContent(604, s.UcSayisi);
                    builder.AddMarkupContent(605, " (bilgisayar ve diğerleri)");
                    builder.CloseElement();
                }
                builder.CloseElement();

                if (s.Taranmadi)
                {
                    builder.AddMarkupContent(606, "<div class=\"topo-not\">Bu switch henüz SNMP ile taranmadı; portları ve bağlantıları bilinmiyor.</div>");
                }
                if (s.Aciklama.Length > 0)
                {
                    builder.OpenElement(607, "div");
                    builder.AddAttribute(608, "class", "topo-not");
                    builder.AddContent(609, s.Aciklama);
                    builder.CloseElement();
                }
                // The port panel is drawn only for devices with a SwitchIp. VurguPort highlights
                // the found machine's port only when the marker belongs to this device, and sends
                // 0 otherwise.
                if (s.SwitchIp.Length > 0)
                {
                    builder.OpenElement(610, "div");
                    builder.AddAttribute(611, "class", "topo-ayrinti-altbaslik");
                    builder.AddMarkupContent(612, "Portlar\n");
                    builder.OpenElement(613, "button");
                    builder.AddAttribute(614, "type", "button");
                    builder.AddAttribute(615, "class", "topo-mini");
                    builder.AddAttribute(616, "onclick", Tiklama(() => PaneliAc(s)));
                    builder.AddMarkupContent(617, "Büyüt");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(618, "\n");
                    builder.OpenComponent<SwitchOnPaneli>(619);
                    builder.AddComponentParameter(620, "Ip", s.SwitchIp);
                    builder.AddComponentParameter(621, "Kompakt", true);
                    // A neighbor chosen inside the panel goes through OdaklaVeSec, which selects
                    // it and centers the map on it.
                    builder.AddComponentParameter(622, "VurguPort", _isaret?.DugumId == s.Id ? _isaret.PortNo : 0);
                    builder.AddComponentParameter(623, "KomsuSecildi", EventCallback.Factory.Create<string>(this, id => OdaklaVeSec(id)));
                    builder.CloseComponent();
                }

                builder.OpenElement(624, "div");
                builder.AddAttribute(625, "class", "topo-ayrinti-dugme");
                if (s.SwitchIp.Length > 0)
                {
                    builder.OpenElement(626, "button");
                    builder.AddAttribute(627, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(628, "title", "Port Eşleştirme sekmesini bu switch'e süzülmüş açar");
                    builder.AddAttribute(629, "onclick", Tiklama(() => PortlariGoster.InvokeAsync(s.SwitchIp)));
                    builder.AddMarkupContent(630, "Port eşleştirme");
                    builder.CloseElement();
                }
                // The routing table button needs a backbone device with an IP that is also
                // managed, because the server reads the table over SNMP.
                if (s.Omurga && s.Ip.Length > 0 && s.Yonetilen)
                {
                    builder.OpenElement(631, "button");
                    builder.AddAttribute(632, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(633, "disabled", _rotaYukleniyor);
                    builder.AddAttribute(634, "title", "Cihazın yönlendirme tablosunu SNMP ile okur");
                    builder.AddAttribute(635, "onclick", Tiklama(() => RotalariAc(s)));
                    builder.AddContent(636, _rotaYukleniyor ? "Okunuyor..." : "Yönlendirme tablosu");
                    builder.CloseElement();
                }
                // The backup button is limited to backbone devices with an IP whose id starts with
                // "c:".
                if (s.Omurga && s.Ip.Length > 0 && s.Id.StartsWith("c:"))
                {
                    builder.OpenElement(637, "button");
                    builder.AddAttribute(638, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(639, "title", "Cihazın yapılandırmasını SSH ile yedekler ve sürümlerini gösterir");
                    builder.AddAttribute(640, "onclick", Tiklama(() => _yedekCihaz = s));
                    builder.AddMarkupContent(641, "Yapılandırma yedeği");
                    builder.CloseElement();
                }
                // "Merkez yap" is hidden for the current center and for "bolum" nodes.
                if (s.Omurga && s.Tur != "bolum" && s.Id != yerlesim.MerkezId)
                {
                    builder.OpenElement(642, "button");
                    builder.AddAttribute(643, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(644, "title", "Haritayı bu cihazdan başlatarak yeniden çizer");
                    builder.AddAttribute(645, "onclick", Tiklama(() => MerkezYap(s.Id)));
                    builder.AddContent(646, "Merkez yap");
                    builder.CloseElement();
                }
                // The add button hides while the form is open, so the form cannot be reset halfway
                // by a second click.
                if (Yonetebilir && s.CihazId.HasValue && !_bagFormu)
                {
                    builder.OpenElement(647, "button");
                    builder.AddAttribute(648, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(649, "title", "Taramanın bulamadığı bir bağlantıyı elle ekler");
                    builder.AddAttribute(650, "onclick", Tiklama(BagFormunuAc));
                    builder.AddMarkupContent(651, "Bağlantı ekle");
                    builder.CloseElement();
                }
                builder.CloseElement();

                if (_bagFormu && s.CihazId.HasValue)
                {
                    builder.OpenElement(652, "div");
                    builder.AddAttribute(653, "class", "topo-form");
                    builder.AddMarkupContent(654, "<div class=\"topo-ayrinti-altbaslik\">Bağlantı ekle</div>\n");
                    builder.OpenElement(655, "label");
                    builder.AddMarkupContent(656, "Karşı cihaz\n");
                    builder.OpenElement(657, "select");
                    builder.AddAttribute(658, "class", "form-input");
                    builder.AddAttribute(659, "value", BindConverter.FormatValue(_bagKarsi));
                    builder.AddAttribute(660, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _bagKarsi = v, _bagKarsi));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(661, "option");
                    builder.AddAttribute(662, "value", "");
                    builder.AddMarkupContent(663, "Seçin...");
                    builder.CloseElement();
                    // Candidate counterparts are the other registered backbone devices, sorted by
                    // name case-insensitively in the current culture.
                    foreach (var kv in _veri.Dugumler.Where(d => d.CihazId.HasValue && d.Omurga && d.Id != s.Id)
                        .OrderBy(d => d.Ad, StringComparer.CurrentCultureIgnoreCase))
                    {
                        builder.OpenElement(664, "option");
                        builder.AddAttribute(665, "value", kv.Id);
                        builder.AddContent(666, kv.Ad);
                        builder.AddContent(667, kv.Ip.Length > 0 ? " · " + kv.Ip : "");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(668, "\n");
                    builder.OpenElement(669, "label");
                    builder.AddContent(670, s.Ad);
                    builder.AddMarkupContent(671, " tarafındaki port ");
                    builder.OpenElement(672, "input");
                    builder.AddAttribute(673, "class", "form-input");
                    builder.AddAttribute(674, "maxlength", "64");
                    builder.AddAttribute(675, "placeholder", "örn. Gi1/0/24 (boş bırakılabilir)");
                    builder.AddAttribute(676, "value", BindConverter.FormatValue(_bagBuPort));
                    builder.AddAttribute(677, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _bagBuPort = v, _bagBuPort));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(678, "\n");
                    builder.OpenElement(679, "label");
                    builder.AddMarkupContent(680, "Karşı taraftaki port ");
                    builder.OpenElement(681, "input");
                    builder.AddAttribute(682, "class", "form-input");
                    builder.AddAttribute(683, "maxlength", "64");
                    builder.AddAttribute(684, "placeholder", "örn. Gi1/0/1 (boş bırakılabilir)");
                    builder.AddAttribute(685, "value", BindConverter.FormatValue(_bagOPort));
                    builder.AddAttribute(686, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _bagOPort = v, _bagOPort));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(687, "\n");
                    builder.OpenElement(688, "label");
                    builder.AddMarkupContent(689, "Açıklama ");
                    builder.OpenElement(690, "input");
                    builder.AddAttribute(691, "class", "form-input");
                    builder.AddAttribute(692, "maxlength", "255");
                    builder.AddAttribute(693, "placeholder", "örn. fiber, B blok bodrum");
                    builder.AddAttribute(694, "value", BindConverter.FormatValue(_bagAciklama));
                    builder.AddAttribute(695, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _bagAciklama = v, _bagAciklama));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(696, "\n");
                    builder.OpenElement(697, "div");
                    builder.AddAttribute(698, "class", "topo-ayrinti-dugme");
                    builder.OpenElement(699, "button");
                    builder.AddAttribute(700, "class", "btn btn-sm btn-primary");
                    // Saving needs only a counterpart; both ports and the description may stay
                    // empty.
                    builder.AddAttribute(701, "disabled", _isliyor || _bagKarsi.Length == 0);
                    builder.AddAttribute(702, "onclick", Tiklama(() => BaglantiKaydet(s)));
                    builder.AddContent(703, "Kaydet");
                    builder.CloseElement();
                    builder.AddMarkupContent(704, "\n");
                    builder.OpenElement(705, "button");
                    builder.AddAttribute(706, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(707, "onclick", Tiklama(() => _bagFormu = false));
                    builder.AddMarkupContent(708, "Vazgeç");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(709, "\n");
                    builder.AddMarkupContent(710, "<div class=\"topo-soluk\">Elle eklenen bağlantı taramada silinmez; Veri kalitesi görünümünden geri alınabilir.</div>");
                    builder.CloseElement();
                }

                // Baglantilar gives each link from this device's side, so bu is always the
                // selected device's port and onun the neighbor's.
                var baglantilar = Baglantilar(s.Id);
                if (baglantilar.Count > 0)
                {
                    builder.OpenElement(711, "div");
                    builder.AddAttribute(712, "class", "topo-ayrinti-altbaslik");
                    builder.AddMarkupContent(713, "Bağlantılar (");
                    builder.AddContent(714, baglantilar.Count);
                    builder.AddContent(715, ")");
                    builder.CloseElement();
                    builder.AddMarkupContent(716, "\n");
                    builder.OpenElement(717, "ul");
                    builder.AddAttribute(718, "class", "topo-bag-liste");
                    foreach (var (karsi, kenar, bu, onun) in baglantilar)
                    {
                        builder.OpenElement(719, "li");
                        builder.OpenElement(720, "button");
                        builder.AddAttribute(721, "class", "topo-bag");
                        builder.AddAttribute(722, "onclick", Tiklama(() => OdaklaVeSec(karsi.Id)));
                        builder.OpenElement(723, "span");
                        builder.AddAttribute(724, "class", "topo-bag-ad");
                        builder.AddContent(725, karsi.Ad);
                        builder.CloseElement();
                        builder.AddMarkupContent(726, "\n");
                        builder.OpenElement(727, "span");
                        builder.AddAttribute(728, "class", "topo-bag-port");
                        builder.AddContent(729, bu.Length > 0 ? bu : "?");
                        builder.AddMarkupContent(730, " → ");
                        builder.AddContent(731, onun.Length > 0 ? onun : "?");
                        builder.AddMarkupContent(732, " ");
                        builder.AddContent(733, kenar.Hiz.Length > 0 ? "· " + kenar.Hiz : "");
                        builder.AddMarkupContent(734, " ");
                        builder.AddContent(735, kenar.Durum == "Down" ? "· KAPALI" : "");
                        builder.CloseElement();
                        builder.AddMarkupContent(736, "\n");
                        builder.OpenElement(737, "span");
                        builder.AddAttribute(738, "class", "topo-bag-kaynak " + (kenar.Tahmini ? "tahmin" : ""));
                        builder.AddContent(739, KaynakAdi(kenar));
                        builder.AddContent(740, kenar.Hata > 0 ? $" · {kenar.Hata:N0} port hatası" : "");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(741, "div");
            builder.AddAttribute(742, "class", "topo-aciklama");
            builder.AddAttribute(743, "aria-label", "Harita açıklaması");
            builder.AddMarkupContent(744, "<span><i class=\"topo-ornek kutu iyi\"></i> Çevrimiçi</span>\n");
            builder.AddMarkupContent(745, "<span><i class=\"topo-ornek kutu kotu\"></i> Çevrimdışı</span>\n");
            builder.AddMarkupContent(746, "<span><i class=\"topo-ornek kutu uyari\"></i> Taranmadı</span>\n");
            builder.AddMarkupContent(747, "<span><i class=\"topo-ornek kutu belirsiz\"></i> Kayıtlı değil</span>\n");
            builder.AddMarkupContent(748, "<span><i class=\"topo-ornek cizgi\"></i> Bildirilen bağlantı (LLDP/CDP)</span>\n");
            builder.AddMarkupContent(749, "<span><i class=\"topo-ornek cizgi tahmin\"></i> Tahmin</span>\n");
            builder.AddMarkupContent(750, "<span><i class=\"topo-ornek cizgi elle\"></i> Elle eklenen</span>\n");
            builder.AddMarkupContent(751, "<span><i class=\"topo-ornek cizgi kapali\"></i> Kapalı</span>\n");
            builder.AddMarkupContent(752, "<span><i class=\"topo-ornek cizgi hatali\"></i> Port hatası var</span>\n");
            builder.AddMarkupContent(753, "<span><i class=\"topo-ornek cizgi kalin\"></i> Kalın çizgi = hızlı hat</span>");
            if (_veri.YerlestirilemeyenCihaz > 0)
            {
                builder.OpenElement(754, "span");
                builder.AddContent(755, _veri.YerlestirilemeyenCihaz);
                builder.AddMarkupContent(756, " ağ cihazı/yazıcı hiçbir switch portunda görülmediği için çizilmedi.");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Clicking the dark overlay closes the port window. The card stops click propagation so
        // that clicks inside it do not reach the overlay and close it.
        if (_panelCihaz is { } panel)
        {
            builder.OpenElement(757, "div");
            builder.AddAttribute(758, "class", "topo-ortu");
            builder.AddAttribute(759, "onclick", Tiklama(() => _panelCihaz = null));
            builder.OpenElement(760, "div");
            builder.AddAttribute(761, "class", "card topo-pencere");
            builder.AddAttribute(762, "role", "dialog");
            builder.AddAttribute(763, "aria-label", panel.Ad + " portları");
            builder.AddEventStopPropagationAttribute(764, "onclick", true);
            builder.OpenElement(765, "div");
            builder.AddAttribute(766, "class", "topo-rota-bas");
            builder.OpenElement(767, "div");
            builder.OpenElement(768, "div");
            builder.AddAttribute(769, "class", "topo-ayrinti-ad");
            builder.AddContent(770, panel.Ad);
            builder.CloseElement();
            builder.AddMarkupContent(771, "\n");
            builder.OpenElement(772, "div");
            builder.AddAttribute(773, "class", "topo-ayrinti-tur");
            builder.AddContent(774, panel.Ip);
            builder.AddContent(775, panel.Model.Length > 0 ? " · " + panel.Model : "");
            builder.AddContent(776, panel.Grup.Length > 0 ? " · " + panel.Grup : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(777, "\n");
            builder.OpenElement(778, "button");
            builder.AddAttribute(779, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(780, "aria-label", "Kapat");
            builder.AddAttribute(781, "onclick", Tiklama(() => _panelCihaz = null));
            builder.AddMarkupContent(782, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(783, "\n");
            builder.OpenElement(784, "div");
            builder.AddAttribute(785, "class", "topo-pencere-govde");
            builder.OpenComponent<SwitchOnPaneli>(786);
            builder.AddComponentParameter(787, "Ip", panel.SwitchIp);
            builder.AddComponentParameter(788, "VurguPort", _isaret?.DugumId == panel.Id ? _isaret.PortNo : 0);
            builder.AddComponentParameter(789, "KomsuSecildi", EventCallback.Factory.Create<string>(this, KomsuyaGit));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The backup dialog is its own component. It reports closing through OnKapat, which clears
        // _yedekCihaz.
        if (_yedekCihaz is not null)
        {
            builder.OpenComponent<AgYedekPenceresi>(790);
            builder.AddComponentParameter(791, "Ip", _yedekCihaz.Ip);
            builder.AddComponentParameter(792, "Ad", _yedekCihaz.Ad);
            builder.AddComponentParameter(793, "OnKapat", EventCallback.Factory.Create(this, () => _yedekCihaz = null));
            builder.CloseComponent();
        }

        // Unlike the port window, this overlay has no click handler, so only the ✕ button closes
        // the routing table.
        if (_rota is not null)
        {
            builder.OpenElement(794, "div");
            builder.AddAttribute(795, "class", "topo-ortu");
            builder.OpenElement(796, "div");
            builder.AddAttribute(797, "class", "card topo-pencere");
            builder.AddAttribute(798, "role", "dialog");
            builder.AddAttribute(799, "aria-label", "Yönlendirme tablosu");
            builder.OpenElement(800, "div");
            builder.AddAttribute(801, "class", "topo-rota-bas");
            builder.OpenElement(802, "div");
            builder.AddMarkupContent(803, "<div class=\"topo-ayrinti-ad\">Yönlendirme tablosu</div>\n");
            builder.OpenElement(804, "div");
            builder.AddAttribute(805, "class", "topo-ayrinti-tur");
            builder.AddContent(806, _rotaCihaz);
            builder.AddContent(807, _rota.Rotalar.Count > 0 ? $" · {_rota.Rotalar.Count} satır" : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(808, "\n");
            builder.OpenElement(809, "button");
            builder.AddAttribute(810, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(811, "aria-label", "Kapat");
            builder.AddAttribute(812, "onclick", Tiklama(() => _rota = null));
            builder.AddMarkupContent(813, "✕");
            builder.CloseElement();
            builder.CloseElement();
            if (_rota.Uyari.Length > 0)
            {
                builder.OpenElement(814, "div");
                builder.AddAttribute(815, "class", "topo-not");
                builder.AddContent(816, _rota.Uyari);
                builder.CloseElement();
            }
            if (_rota.Rotalar.Count > 0)
            {
                builder.OpenElement(817, "input");
                builder.AddAttribute(818, "class", "form-input liste-arama topo-rota-ara");
                builder.AddAttribute(819, "type", "search");
                builder.AddAttribute(820, "placeholder", "Ara (hedef, ağ geçidi, arayüz)...");
                builder.AddAttribute(821, "aria-label", "Rota ara");
                builder.AddAttribute(822, "value", _rotaAra);
                // Each keystroke updates _rotaAra, and GorunenRotalar filters the rows again on
                // the next render.
                builder.AddAttribute(823, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _rotaAra = e.Value?.ToString() ?? ""; }));
                builder.CloseElement();
                builder.AddMarkupContent(824, "\n");
                builder.OpenElement(825, "div");
                builder.AddAttribute(826, "class", "topo-rota-liste");
                builder.OpenElement(827, "table");
                builder.AddAttribute(828, "class", "data-table");
                builder.AddAttribute(829, "data-sayfalama", "kapali");
                builder.AddMarkupContent(830, "<thead><tr><th>Hedef ağ</th><th>Ağ geçidi</th><th>Arayüz</th><th>Tür</th><th>Kaynak</th><th>Metrik</th></tr></thead>\n");
                builder.OpenElement(831, "tbody");
                foreach (var r in GorunenRotalar)
                {
                    builder.OpenElement(832, "tr");
                    builder.OpenElement(833, "td");
                    builder.OpenElement(834, "b");
                    builder.AddContent(835, r.Onek == 0 && r.Hedef == "0.0.0.0" ? "Varsayılan (0.0.0.0/0)" : $"{r.Hedef}/{r.Onek}");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(836, "\n");
                    builder.OpenElement(837, "td");
                    builder.AddContent(838, r.SonrakiAtlama.Length > 0 ? r.SonrakiAtlama : "—");
                    builder.CloseElement();
                    builder.AddMarkupContent(839, "\n");
                    builder.OpenElement(840, "td");
                    // Shows the interface name when there is one. Otherwise it shows "#" with the
                    // interface number when that is positive, and a dash when neither is known.
                    builder.AddContent(841, r.Arayuz.Length > 0 ? r.Arayuz : r.ArayuzNo > 0 ? "#" + r.ArayuzNo : "—");
                    builder.CloseElement();
                    builder.AddMarkupContent(842, "\n");
                    builder.OpenElement(843, "td");
                    builder.AddContent(844, r.Tur);
                    builder.CloseElement();
                    builder.AddMarkupContent(845, "\n");
                    builder.OpenElement(846, "td");
                    builder.AddContent(847, r.Protokol);
                    builder.CloseElement();
                    builder.AddMarkupContent(848, "\n");
                    builder.OpenElement(849, "td");
                    builder.AddContent(850, r.Metrik);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(851, "\n\n");
        // The style block is emitted at the end of every render as raw markup.
        builder.AddMarkupContent(852, Stil);
    }

    /// <summary>
    /// If the facility list fails to load, the list stays empty and the selector is simply not
    /// drawn. The topology load runs either way, without a toast.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            _tesisler = await ApiClient.Create().GetFromJsonAsync<List<TesisDto>>("api/Facility") ?? [];
        }
        catch { _tesisler = []; }

        await YukleAsync(bildir: false);
    }

    /// <summary>
    /// Runs after every render, not only the first. hazirla is called again each time so the script
    /// can prepare whatever SVG is currently mounted.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Harita sekmesi o an gösterilmiyorsa SVG yok; yersizlik ölçülecek bir şey olmadığı için bekler.
        if (_gorunum != "harita" || _yerlesim is null || _veri is null || !_veri.Dugumler.Any(d => d.Omurga))
        {
            return;
        }

        try
        {
            // One reference is created for the component's lifetime and reused on every later
            // render.
            _ref ??= DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("mkTopoloji.hazirla", _svg, _sigdirBekliyor, _ref);
            // Cleared only after hazirla returns. If the call throws, the fit request stays
            // pending and is retried after the next render.
            _sigdirBekliyor = false;

            if (_odak is { } odak)
            {
                // Cleared before the call, so a failing focus call is not repeated on every later
                // render.
                _odak = null;
                await JS.InvokeVoidAsync("mkTopoloji.odakla", _svg, odak.X, odak.Y);
            }
        }
        catch
        {
            // Kaydırma denetimi arayüzün geri kalanını bozmasın; harita düz görünür.
        }
    }

    public void Dispose()
    {
        // Cancelling here stops a debounced search that is still waiting from querying the API
        // after the tab has gone away.
        _bulIptal?.Cancel();
        _ref?.Dispose();
    }

    /// <summary>
    /// Calls StateHasChanged first so the refresh button shows "Yükleniyor..." during the request.
    /// A null response body becomes an empty topology. If the request throws, the previous _veri
    /// stays in memory, but _hata is set and the error branch hides the map.
    /// </summary>
    private async Task YukleAsync(bool bildir)
    {
        _yukleniyor = true;
        StateHasChanged();
        try
        {
            var url = _tesisId > 0 ? $"api/NetworkScan/topoloji?tesisId={_tesisId}" : "api/NetworkScan/topoloji";
            // Must be read before _veri is replaced, because it decides the first-load fit and the
            // large-network leaf default.
            var ilk = _veri is null;
            _veri = await ApiClient.Create().GetFromJsonAsync<AgTopolojiDto>(url) ?? new AgTopolojiDto();
            _hata = "";
            // The index is rebuilt from the new data. Every id-based lookup in this class goes
            // through it.
            _dugum = _veri.Dugumler.ToDictionary(d => d.Id);

            if (_merkezId is not null && !_dugum.ContainsKey(_merkezId))
            {
                _merkezId = null;
            }

            // Yaprakları çizmek ekranı boğar; ilk yüklemede büyük ağlarda kapalı başlat.
            if (ilk && (_veri.Dugumler.Count(d => !d.Omurga) > 250 || _veri.Dugumler.Count(d => d.Omurga) > 40))
            {
                // Applies only on the first load and only when there are more than 250 leaf nodes
                // or more than 40 backbone nodes. For example, 30 switches with 300 endpoints
                // start with leaves off. Later reloads keep whatever the user chose.
                _yapraklar = false;
            }

            // Fits on the first load and on a manual refresh. Reloads started by Islem do not fit
            // here; Islem requests a fit itself when it needs one.
            YenidenYerlestir(sigdir: ilk || bildir);

            if (_secili is not null)
            {
                // The selection is moved to the new object with the same id, or becomes null if
                // that node is gone, so the panel never shows stale data.
                _secili = _dugum.GetValueOrDefault(_secili.Id);
            }
            if (_seciliKenar is not null)
            {
                // An edge is matched by its two ends in either order, so A–B still matches when
                // the new data lists it as B–A.
                _seciliKenar = _veri.Kenarlar.FirstOrDefault(k => (k.A == _seciliKenar.A && k.B == _seciliKenar.B)
                    || (k.A == _seciliKenar.B && k.B == _seciliKenar.A));
            }
            if (bildir)
            {
                Bildirim.Basari("Harita yenilendi.");
            }
        }
        catch (Exception ex)
        {
            _hata = "Harita yüklenemedi: " + HataCevirici.Turkce(ex);
        }
        finally
        {
            _yukleniyor = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Yalnız ağ topolojisine bağlı düzen. Uzaklık ve kaydırma gibi görünüm durumu burada sıfırlanmaz; sığdırma
    /// yalnız istenince yapılır.
    /// </summary>
    private void YenidenYerlestir(bool sigdir)
    {
        // Does nothing before data exists. The next YukleAsync runs it anyway.
        if (_veri is null)
        {
            return;
        }
        // The collapsed-group set, the center and both toggles all go into the layout. Any change
        // to one of them has to come back through this method to be shown.
        _yerlesim = TopolojiYerlesim.Hesapla(_veri, _yapraklar, _merkezId, _gruplama, _kapali);
        _kutular = _yerlesim.Kutular.ToLookup(k => k.UstId);
        _yapraklarGrup = _yerlesim.Yapraklar.ToLookup(y => y.UstId);
        if (sigdir)
        {
            _sigdirBekliyor = true;
        }
        // Runs after _yerlesim is replaced, because YoluHesapla needs the new layout's MerkezId.
        EslesenleriHesapla();
        YoluHesapla();
    }

    /// <summary>
    /// Also used by the summary link that jumps to the quality view.
    /// </summary>
    private void GorunumSec(string g)
    {
        _gorunum = g;

        // Harita tekrar görünür olunca SVG yeniden monte edilir ve ölçü gerekir.
        if (g == "harita")
        {
            _sigdirBekliyor = true;
        }
    }

    /// <summary>
    /// An empty or all-space query leaves the set empty, which turns off the matching and dimming
    /// classes.
    /// </summary>
    private void EslesenleriHesapla()
    {
        _eslesen = [];
        var ara = _ara.Trim();
        if (ara.Length == 0 || _veri is null)
        {
            return;
        }
        foreach (var d in _veri.Dugumler)
        {
            if (AramaMetni.Eslesir(ara, d.Ad, d.Ip, d.Model, d.Konum, d.Grup))
            {
                _eslesen.Add(d.Id);
            }
        }
    }

    private void AramaDegisti(ChangeEventArgs e)
    {
        _ara = e.Value?.ToString() ?? "";
        EslesenleriHesapla();
        // Aranan metin artık değişti; eski bulgu yanlış bir yeri gösterip kalmasın.
        _isaret = null;
        // Because _isaret was cleared just before, this empties the path, so an old path does not
        // stay highlighted while a new query is typed.
        YoluHesapla();

        // Tek sonuç varsa ekrana sığmayan ağda o cihaz görünür olsun.
        if (_eslesen.Count == 1)
        {
            // Focuses without selecting, so typing does not open the detail panel for every device
            // that briefly matches alone.
            OdaklaVeSec(_eslesen.First(), secim: false);
        }

        // Started without awaiting, so this input handler returns at once. The search re-renders
        // the component itself when it finishes.
        MakineleriAraAsync(_ara.Trim());
    }

    /// <summary>
    /// Makine adı, IP, MAC ya da kullanıcı adının hangi switch portunda olduğunu sorar.
    /// Geniş sorgular birkaç yüz milisaniyeyi bulduğu için her tuşa basılışta değil, duraklayınca tek seferinde.
    /// </summary>
    private async Task MakineleriAraAsync(string ara)
    {
        // Each call cancels the previous one's token, so only the last keystroke's search survives
        // the 350 ms delay. Typing four characters quickly sends a single request.
        _bulIptal?.Cancel();
        _bulunan = [];
        _bulBitti = false;
        // Below two characters the results are cleared and no request is sent. The input event's
        // own re-render shows the empty state.
        if (ara.Length < 2)
        {
            _bulAraniyor = false;
            return;
        }

        // The local copy is needed later to tell whether this call is still the newest after
        // awaiting.
        var iptal = _bulIptal = new CancellationTokenSource();
        _bulAraniyor = true;
        try
        {
            await Task.Delay(350, iptal.Token);
            var url = "api/AgHarita/bul?ara=" + Uri.EscapeDataString(ara) + (_tesisId > 0 ? $"&tesisId={_tesisId}" : "");
            var sonuc = await ApiClient.Create().GetFromJsonAsync<List<AgBulDto>>(url, iptal.Token) ?? [];

            // A response that arrives after cancellation is thrown away, so an older query cannot
            // overwrite newer results.
            if (iptal.IsCancellationRequested)
            {
                return;
            }
            _bulunan = sonuc;
            _bulBitti = true;

            // Haritada eşleşen cihaz yoksa ve tek makine bulunduysa doğrudan onu göster; birden çoksa seçim
            // kullanıcıya kalsın, yalnızca duyuru satırı çıksın.
            if (_eslesen.Count == 0 && sonuc.Count == 1 && sonuc[0].SwitchIp.Length > 0)
            {
                // Jumps straight to the machine only when the map has no device match and exactly
                // one placeable machine was found; several results are left for the user to
                // choose.
                MakineGoster(sonuc[0]);
            }
        }
        catch (OperationCanceledException)
        {
            // Yazmaya devam edildi; sonraki sorgu geçerli.
        }
        catch
        {
            // Any other failure is shown as "no matching machine" instead of leaving the
            // "searching" text on screen.
            _bulBitti = true;
        }
        finally
        {
            // Only the newest search clears the busy flag and re-renders, so a cancelled search
            // cannot hide the progress of the one that replaced it.
            if (ReferenceEquals(_bulIptal, iptal))
            {
                _bulAraniyor = false;
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Bulguyu haritada gösterir: switch seçilir, gerekirse üst kutusu açılır, ortalanır ve portu yanar.
    /// </summary>
    private void MakineGoster(AgBulDto b)
    {
        // A hit whose switch node is not in the current map data is ignored, so the marker always
        // points at a node that exists.
        if (b.DugumId.Length == 0 || !_dugum.ContainsKey(b.DugumId))
        {
            return;
        }
        _isaret = b;
        // Selects the switch, expands its group if it is collapsed, and queues a focus point for
        // the next render.
        OdaklaVeSec(b.DugumId);
        YoluHesapla();
    }

    /// <summary>Bulunan makinenin switch'inden merkeze giden yol; bulgu yoksa boş.</summary>
    private void YoluHesapla()
    {
        // The path is empty when there is no marker or no layout. Otherwise TopolojiYerlesim.Yol
        // gives it from the marker's switch to the layout's center.
        var sira = _isaret is null || _veri is null || _yerlesim is null
            ? []
            : TopolojiYerlesim.Yol(_veri, _isaret.DugumId, _yerlesim.MerkezId);
        _yolSirasi = sira;
        _yol = [.. sira];
    }

    /// <summary>Bulunan makinenin bağlı olduğu switch'in kutusu; çizilmemişse null.</summary>
    private TopolojiYerlesim.Kutu? IsaretKutusu => _isaret is null
        ? null
        : _yerlesim?.Kutular.FirstOrDefault(k => k.D.Id == _isaret.DugumId);

    private async Task TesisDegisti(ChangeEventArgs e)
    {
        // A value that cannot be parsed as a number falls back to 0, which means all facilities.
        _tesisId = int.TryParse(e.Value?.ToString(), out var id) ? id : 0;
        _secili = null;
        _seciliKenar = null;
        _isaret = null;
        _merkezId = null;
        _bulunan = [];
        // Clearing _veri makes the next render show the loading message instead of the old
        // facility's map.
        _veri = null;
        await YukleAsync(bildir: false);
    }

    /// <summary>
    /// The checkbox's change event carries a bool, so the pattern match reads its checked state.
    /// </summary>
    private void YapraklarDegisti(ChangeEventArgs e)
    {
        _yapraklar = e.Value is true;
        YenidenYerlestir(sigdir: true);
    }

    private void GruplamaDegisti(ChangeEventArgs e)
    {
        _gruplama = e.Value is true;
        YenidenYerlestir(sigdir: true);
    }

    /// <summary>
    /// HashSet.Remove returns false when the id was not collapsed, so one call toggles either way.
    /// There is no fit, so the view stays where the user is looking.
    /// </summary>
    private void GrupDegistir(string id)
    {
        if (!_kapali.Remove(id))
        {
            _kapali.Add(id);
        }
        YenidenYerlestir(sigdir: false);
    }

    /// <summary>
    /// Clearing first means "open" expands every group. "Close" then adds every group of the
    /// current layout.
    /// </summary>
    private void GruplariKapat(bool kapat)
    {
        _kapali.Clear();
        if (kapat && _yerlesim is not null)
        {
            foreach (var u in _yerlesim.Ustler.Where(u => u.Grup))
            {
                _kapali.Add(u.Id);
            }
        }
        YenidenYerlestir(sigdir: true);
    }

    /// <summary>Grubun üyelerinden biri aramayla eşleşiyor ya da merkeze giden yolun üzerinde mi?</summary>
    private bool GrupEslesti(TopolojiYerlesim.Ust u)
        => u.Uyeler.Any(id => _eslesen.Contains(id) || _yol.Contains(id));

    /// <summary>
    /// Fits after the re-layout because the whole map is redrawn from the new center.
    /// </summary>
    private void MerkezYap(string id)
    {
        _merkezId = id;
        YenidenYerlestir(sigdir: true);
    }

    /// <summary>Switch'in portlarını büyük pencerede açar; port bilgisi olmayan cihazda açılmaz.</summary>
    private void PaneliAc(AgDugumDto d)
    {
        if (d.SwitchIp.Length > 0)
        {
            _panelCihaz = d;
        }
    }

    /// <summary>Pencere içinden bağlı cihaz seçilince pencereyi kapatır ve haritada o cihaza gider.</summary>
    private void KomsuyaGit(string id)
    {
        _panelCihaz = null;
        OdaklaVeSec(id);
    }

    /// <summary>
    /// Bir kutu elle sürüklenince tarayıcıdan çağrılır; yeni yer haritaya işlenir ve sunucuya kaydedilir.
    /// </summary>
    [JSInvokable]
    public async Task KutuTasindi(string pin, double dx, double dy)
    {
        // pin is the container id that the script put in data-pin; dx and dy are the drag offset
        // in layout units. Unknown pins and users without permission are ignored.
        var u = _yerlesim?.Ustler.FirstOrDefault(x => x.Id == pin);
        if (u is null || _veri is null || !Yonetebilir)
        {
            return;
        }

        // Keeps the box at least 4 units from the top-left edge. For example, X = 10 with dx = -20
        // gives max(4, -10) = 4.
        var x = Math.Max(4, u.X + dx);
        var y = Math.Max(4, u.Y + dy);

        // Önce yerleşim verisini al: API çağrısı başarısız olsa bile bu oturum sonuna kadar aynı yer kullanılır.
        if (u.Grup)
        {
            // A group's position is stored in the data's group position map under its id. A single
            // device's position is written onto its node.
            _veri.GrupKonumlari[pin] = new AgNoktaDto { X = x, Y = y };
        }
        else if (_dugum.TryGetValue(pin, out var d))
        {
            d.X = x;
            d.Y = y;
        }
        // Methods called from JavaScript do not trigger a Blazor render by themselves, so the
        // re-layout is followed by an explicit StateHasChanged.
        YenidenYerlestir(sigdir: false);
        StateHasChanged();

        try
        {
            // Saved after the screen is already updated. A failure only shows an error toast and
            // does not move the box back.
            using var yanit = await ApiClient.Create().PutAsJsonAsync("api/AgHarita/konum", new { anahtar = pin, x, y });
            if (!yanit.IsSuccessStatusCode)
            {
                Bildirim.Hata(await ApiYanit.HataMesaji(yanit));
            }
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
    }

    private async Task YerlesimiSifirla()
    {
        var onay = await SilmeOnayi.SorAsync(JS,
            "Kaydedilen yerler silinsin mi?",
            "Sürükleyerek yerleştirdiğiniz bütün kutular hesaplanan yerine döner. Bağlantılar ve konum grupları değişmez.",
            "Evet, sıfırla");
        if (!onay)
        {
            return;
        }
        // The reset fits the map because every box goes back to a computed position.
        await Islem(c => c.DeleteAsync("api/AgHarita/konum"), "Yerleşim sıfırlandı.", sigdir: true);
    }

    private void BagFormunuAc()
    {
        _bagFormu = true;
        // Opening the form always starts empty, even if it was closed halfway before.
        _bagKarsi = _bagBuPort = _bagOPort = _bagAciklama = "";
    }

    private async Task BaglantiKaydet(AgDugumDto s)
    {
        var tamam = await Islem(c => c.PostAsJsonAsync("api/AgHarita/baglanti",
            new { a = s.Id, b = _bagKarsi, aPort = _bagBuPort, bPort = _bagOPort, aciklama = _bagAciklama }), "Bağlantı eklendi.");
        // The form closes only on success, so what was typed stays available for another try after
        // an error.
        if (tamam)
        {
            _bagFormu = false;
        }
    }

    private async Task KenarKaldir(AgKenarDto k)
    {
        var onay = await SilmeOnayi.SorAsync(JS,
            "Bu bağlantı kaldırılsın mı?",
            "Taramanın bulduğu bağlantı tekrar görününceye kadar haritada çizilmez; neden olduğu port hatası " +
            "alarmı kapanır. Switch yeniden taranırsa bağlantı otomatik geri gelir.",
            "Evet, kaldır");
        if (!onay)
        {
            return;
        }
        // The edge is identified by its two end ids.
        await Islem(c => c.PostAsJsonAsync("api/AgHarita/gizle", new { a = k.A, b = k.B }), "Bağlantı kaldırıldı.");
    }

    private async Task ElleSilAsync(AgElleDto e)
    {
        var onay = await SilmeOnayi.SorAsync(JS,
            "Elle düzeltme geri alınsın mı?",
            e.Tur == "gizle"
                ? "Gizlenen bağlantı, tarama onu buluyorsa yeniden çizilir."
                : "Elle eklenen bağlantı haritadan kalkar.",
            "Evet, geri al");
        if (!onay)
        {
            return;
        }
        // e.Tur decides only the confirmation text; the same delete endpoint is used for both
        // kinds of correction.
        await Islem(c => c.DeleteAsync($"api/AgHarita/elle/{e.Id}"), "Düzeltme geri alındı.");
    }

    private async Task KonumKaydet(AgDugumDto s)
    {
        // The button is shown only when CihazId has a value, so the ?? 0 is never reached from the
        // UI. Fitting is requested because a new location can move the switch into another box.
        var tamam = await Islem(
            c => c.PutAsJsonAsync("api/AgHarita/grup", new { cihazId = s.CihazId ?? 0, grup = _konumMetni }),
            "Konum kaydedildi.", sigdir: true);
        if (tamam)
        {
            _konumDuzenle = false;
        }
    }

    /// <summary>
    /// Shared path for every change: a failing status shows the server's message and returns false,
    /// and exceptions are shown and also return false. On success the map is reloaded without a
    /// toast, a fit is requested if asked for, and then the success toast appears. YukleAsync
    /// handles its own errors, so a failed reload still reports the change as successful.
    /// </summary>
    private async Task<bool> Islem(Func<HttpClient, Task<HttpResponseMessage>> cagri, string basari, bool sigdir = false)
    {
        _isliyor = true;
        try
        {
            using var yanit = await cagri(ApiClient.Create());
            if (!yanit.IsSuccessStatusCode)
            {
                Bildirim.Hata(await ApiYanit.HataMesaji(yanit));
                return false;
            }
            await YukleAsync(bildir: false);
            if (sigdir)
            {
                // Set after the reload's own render, so an extra render is needed for
                // OnAfterRenderAsync to see the request.
                _sigdirBekliyor = true;
                StateHasChanged();
            }
            Bildirim.Basari(basari);
            return true;
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
            return false;
        }
        finally
        {
            _isliyor = false;
        }
    }

    /// <summary>Veri kalitesi listesindeki cihazı haritada gösterir.</summary>
    private void HaritadaGoster(string id)
    {
        // Returning to the map mounts a new SVG. The fit and the focus set here are both consumed
        // by the next OnAfterRenderAsync, fit first and then focus.
        _gorunum = "harita";
        _sigdirBekliyor = true;
        OdaklaVeSec(id);
    }

    /// <summary>Cihazın yönlendirme tablosunu SNMP ile okuyup pencerede gösterir.</summary>
    private async Task RotalariAc(AgDugumDto d)
    {
        // The flag disables the button and changes its text while SNMP is being read.
        _rotaYukleniyor = true;
        try
        {
            var rota = await ApiClient.Create().GetFromJsonAsync<RotaSonucu>(
                "api/NetworkScan/snmp/rotalar?ip=" + Uri.EscapeDataString(d.Ip));
            // A null body still opens the dialog, empty. On an exception only the toast is shown
            // and no dialog opens.
            _rota = rota ?? new RotaSonucu();
            _rotaCihaz = d.Ad + " · " + d.Ip;
            // Each table opens unfiltered instead of keeping the previous device's filter.
            _rotaAra = "";
        }
        catch (Exception ex)
        {
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
        finally
        {
            _rotaYukleniyor = false;
        }
    }

    private List<RotaDto> GorunenRotalar =>
        _rota is null ? []
        : _rotaAra.Trim().Length == 0 ? _rota.Rotalar
        : [.. _rota.Rotalar.Where(r => AramaMetni.Eslesir(_rotaAra.Trim(), r.Hedef, r.SonrakiAtlama, r.Arayuz, r.Protokol, r.Tur))];

    /// <summary>
    /// Ids that are not on the map are ignored. Selecting the same node again keeps any open form,
    /// while switching to another node closes the link and location forms.
    /// </summary>
    private void Sec(string id)
    {
        if (!_dugum.TryGetValue(id, out var d))
        {
            return;
        }
        if (_secili?.Id != id)
        {
            // Başka kutuya geçince açık form o switch'e ait kalmasın.
            _bagFormu = false;
            _konumDuzenle = false;
        }
        _secili = d;
        _seciliKenar = null;
    }

    private void KenarSec(AgKenarDto k)
    {
        _seciliKenar = k;
        _secili = null;
    }

    /// <summary>
    /// Keyboard version of the box click: only Enter and space select.
    /// </summary>
    private void TusIleSec(KeyboardEventArgs e, string id)
    {
        if (e.Key is Enter or Bosluk)
        {
            Sec(id);
        }
    }

    /// <summary>
    /// Cihazı seçer, kapalı bir grubun içindeyse grubu açar ve haritayı ona odaklar.
    /// </summary>
    private void OdaklaVeSec(string id, bool secim = true)
    {
        // secim false focuses without changing the selection, which the search-as-you-type path
        // needs.
        if (secim)
        {
            Sec(id);
        }

        // A leaf is resolved to its owner, which has a box; a node that is not a leaf falls back
        // to its own id.
        var kutuId = _yerlesim?.YaprakSahibi.GetValueOrDefault(id, id) ?? id;
        // If the owner sits in a collapsed group, Remove succeeds and the layout runs again
        // without fitting, so the target becomes visible where the user is looking.
        if (_yerlesim is not null && _yerlesim.DugumUst.TryGetValue(kutuId, out var ustId) && _kapali.Remove(ustId))
        {
            YenidenYerlestir(sigdir: false);
        }

        var kutu = _yerlesim?.Kutular.FirstOrDefault(k => k.D.Id == id);
        if (kutu is not null)
        {
            // A device with its own box is centered on that box.
            _odak = (kutu.X + kutu.G / 2, kutu.Y + kutu.Y2 / 2);
            return;
        }

        var yaprak = _yerlesim?.Yapraklar.FirstOrDefault(y => y.D?.Id == id);
        if (yaprak is not null)
        {
            // A leaf is drawn 150 units wide, so adding 75 reaches its horizontal middle.
            _odak = (yaprak.X + 75, yaprak.Y);
            return;
        }

        // As a last resort the owner's box is used. If nothing is found, _odak is left as it was.
        var seciliKutu = _yerlesim?.Kutular.FirstOrDefault(k => k.D.Id == kutuId);
        if (seciliKutu is not null)
        {
            _odak = (seciliKutu.X + seciliKutu.G / 2, seciliKutu.Y + seciliKutu.Y2 / 2);
        }
    }

    private async Task Yakinlas(double carpan)
    {
        try
        {
            // Errors from the script are ignored, so a missing script only leaves the zoom buttons
            // without effect.
            await JS.InvokeVoidAsync("mkTopoloji.yakinlas", _svg, carpan);
        }
        catch { }
    }

    private async Task Sigdir()
    {
        try
        {
            await JS.InvokeVoidAsync("mkTopoloji.sigdir", _svg);
        }
        catch { }
    }

    /// <summary>Düğümün bütün bağlantıları: karşı cihaz, kendi portu ve karşı port; omurga komşuları önce.</summary>
    private List<(AgDugumDto Karsi, AgKenarDto Kenar, string Bu, string Onun)> Baglantilar(string id)
    {
        // Without data there are no links and the list is empty.
        var liste = new List<(AgDugumDto Karsi, AgKenarDto Kenar, string Bu, string Onun)>();
        if (_veri is null)
        {
            return liste;
        }
        foreach (var k in _veri.Kenarlar)
        {
            if (k.A == id && _dugum.TryGetValue(k.B, out var karsi))
            {
                // For each edge touching this node, the tuple is taken from this node's side: its
                // own port first, then the neighbor's. Edges whose other end is not in _dugum are
                // skipped.
                liste.Add((karsi, k, k.APort, k.BPort));
            }
            else if (k.B == id && _dugum.TryGetValue(k.A, out var karsi2))
            {
                liste.Add((karsi2, k, k.BPort, k.APort));
            }
        }
        // Sorting descending on a bool puts backbone neighbors (true) first, then names in
        // case-insensitive order.
        return [.. liste.OrderByDescending(x => x.Karsi.Omurga).ThenBy(x => x.Karsi.Ad, StringComparer.CurrentCultureIgnoreCase)];
    }

    // Merkez cihazın (ya da onu içeren kutunun) sol kenarının ortası.
    private (double X, double Y) MerkezKonumu
    {
        // Falls back from the center's own box to the left middle of the container that holds it,
        // and to (0, 0) when neither can be found.
        get
        {
            if (_yerlesim?.Kutular.FirstOrDefault(x => x.D.Id == _yerlesim.MerkezId) is { } k)
            {
                return (k.X, k.Y + k.Y2 / 2);
            }
            var uid = _yerlesim is not null && _yerlesim.MerkezId is not null
                && _yerlesim.DugumUst.TryGetValue(_yerlesim.MerkezId, out var id) ? id : null;
            return _yerlesim?.Ustler.FirstOrDefault(x => x.Id == uid) is { } u ? (u.X, u.Y + u.Y2 / 2) : (0, 0);
        }
    }

    /// <summary>İki ucu da omurga cihazı olan bağlantı mı?</summary>
    private bool OmurgaKenari(AgKenarDto k)
        => _dugum.TryGetValue(k.A, out var a) && _dugum.TryGetValue(k.B, out var b) && a.Omurga && b.Omurga;

    /// <summary>
    /// A node is dimmed only while a search or a path is active and it belongs to neither. With no
    /// search and no path, nothing is dimmed.
    /// </summary>
    private bool Sonuk(string id)
        => (_eslesen.Count > 0 || _yol.Count > 0) && !_eslesen.Contains(id) && !_yol.Contains(id);

    /// <summary>
    /// The base state is chosen in priority order: not scanned, then online, then offline, and
    /// otherwise unknown when Cevrimici is null. The secili and yol flags are added on top, and a
    /// search match excludes dimming.
    /// </summary>
    private string KutuSinifi(AgDugumDto d)
    {
        var s = d.Taranmadi ? "uyari" : d.Cevrimici is true ? "iyi" : d.Cevrimici is false ? "kotu" : "belirsiz";
        if (_secili?.Id == d.Id)
        {
            s += " secili";
        }
        if (_yol.Contains(d.Id))
        {
            s += " yol";
        }
        if (_eslesen.Contains(d.Id))
        {
            s += " eslesti";
        }
        else if (Sonuk(d.Id))
        {
            s += " sonuk";
        }
        return s;
    }

    /// <summary>
    /// Both ends must be on the path and next to each other in its order. For the path [A, B, C],
    /// the edge A–B counts, while A–C does not because its index difference is 2.
    /// </summary>
    private bool YolKenari(AgKenarDto k) =>
        _yol.Contains(k.A) && _yol.Contains(k.B)
        && Math.Abs(_yolSirasi.IndexOf(k.A) - _yolSirasi.IndexOf(k.B)) == 1;

    /// <summary>
    /// The classes are added in layers: source (manual or estimated), the Ek flag, state (closed
    /// before error), speed, and finally one highlight, where path beats selection and selection
    /// beats dimming.
    /// </summary>
    private string KenarSinifi(TopolojiYerlesim.Cizgi c)
    {
        var k = c.K;
        // Manual edges get only the elle style, even if they are also flagged estimated.
        var s = k.Kaynak == "elle" ? "elle" : k.Tahmini ? "tahmin" : "";
        if (c.Ek)
        {
            s += " ek";
        }
        if (k.Durum == "Down")
        {
            s += " kapali";
        }
        else if (k.Hata > 0)
        {
            s += " hatali";
        }
        // Hız çizginin kendisine de yansır: bakır ile on kat taşıyan fiber ayırt edilebilsin diye.
        s += " " + HizSinifi(k.Hiz);

        if (YolKenari(k))
        {
            s += " yol";
        }
        else if (_seciliKenar == k || (_secili is not null && (k.A == _secili.Id || k.B == _secili.Id)))
        {
            s += " vurgu";
        }
        else if ((_eslesen.Count > 0 && !_eslesen.Contains(k.A) && !_eslesen.Contains(k.B)) || _yol.Count > 0)
        {
            s += " sonuk";
        }
        return s;
    }

    /// <summary>"100M" → h100, "1G" → varsayılan kalınlık, "10G" → h10g, "40G" → h40g.</summary>
    private static string HizSinifi(string hiz)
    {
        // Needs at least one digit plus a unit letter; anything shorter gets the default width.
        if (hiz.Length < 2)
        {
            return "";
        }
        var birim = char.ToUpperInvariant(hiz[^1]);
        // The number is parsed with the invariant culture so "2.5" keeps its decimal point under a
        // Turkish culture.
        if (!double.TryParse(hiz[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var sayi))
        {
            return "";
        }
        // Units other than M and G give 0, which falls through to no class.
        var mbps = birim switch { 'M' => sayi, 'G' => sayi * 1000, _ => 0 };
        // Examples: "2.5G" is 2500 Mbps and keeps the default width, "25G" is 25000 and gets h10g,
        // and "10M" is 10 and gets h100 like 100M.
        return mbps switch { >= 40000 => "h40g", >= 10000 => "h10g", >= 1000 => "", > 0 => "h100", _ => "" };
    }

    /// <summary>
    /// Ends that are not on the map are shown as "?". The port brackets appear only when a port is
    /// known.
    /// </summary>
    private string KenarIpucu(AgKenarDto k)
    {
        var aAd = _dugum.GetValueOrDefault(k.A)?.Ad ?? "?";
        var bAd = _dugum.GetValueOrDefault(k.B)?.Ad ?? "?";
        var s = $"{aAd} {(k.APort.Length > 0 ? "[" + k.APort + "]" : "")} — {bAd} {(k.BPort.Length > 0 ? "[" + k.BPort + "]" : "")}";
        if (k.Hiz.Length > 0)
        {
            s += "\nHız: " + k.Hiz;
        }
        if (k.Durum.Length > 0)
        {
            s += "\nDurum: " + (k.Durum == "Up" ? "Açık" : "Kapalı");
        }
        s += "\nKaynak: " + KaynakAdi(k);
        if (k.Hata > 0)
        {
            s += $"\nPort hata sayacı: {k.Hata:N0}";
        }
        return s + "\nAyrıntı için tıklayın";
    }

    /// <summary>
    /// A source not in the list is shown as its raw value. For "port", the text depends on whether
    /// the edge is estimated.
    /// </summary>
    private static string KaynakAdi(AgKenarDto k) => k.Kaynak switch
    {
        "lldp" => "LLDP (cihazın bildirimi)",
        "cdp" => "CDP (cihazın bildirimi)",
        "mac" => "MAC tablosundan tahmin",
        "elle" => "Elle eklendi",
        "port" => k.Tahmini ? "Aynı portta birden çok cihaz" : "Erişim portunda görüldü",
        _ => k.Kaynak,
    };

    /// <summary>
    /// Used both as the SVG title and, with line breaks flattened, as the aria-label, so a line
    /// added here shows up in both.
    /// </summary>
    private string Ipucu(AgDugumDto d)
    {
        var s = $"{d.Ad}\n{TurAdi(d)}";
        if (d.Cevrimici is { } c)
        {
            s += c ? " · çevrimiçi" : " · ÇEVRİMDIŞI";
        }
        if (d.Ip.Length > 0)
        {
            s += "\nIP: " + d.Ip;
        }
        if (d.Model.Length > 0)
        {
            s += "\n" + d.Model;
        }
        if (d.Grup.Length > 0)
        {
            s += "\nKonum: " + d.Grup;
        }
        if (d.PortSayisi > 0)
        {
            s += $"\n{d.DoluPort}/{d.PortSayisi} port dolu";
        }
        if (d.UcSayisi > 0)
        {
            s += $"\n{d.UcSayisi} uç cihaz";
        }
        if (d.Taranmadi)
        {
            s += "\nSNMP ile taranmadı";
        }
        if (d.SwitchIp.Length > 0)
        {
            s += "\nPortlar için tıklayın";
        }
        return s;
    }

    /// <summary>
    /// Shows the IP when there is one. A "bolum" node without an IP shows nothing when it has
    /// endpoints and "bağlantı" when it has none. Other nodes show their model shortened to 22
    /// characters.
    /// </summary>
    private static string AltSatir(AgDugumDto d) => d.Ip.Length > 0 ? d.Ip : d.Tur == "bolum" ? d.UcSayisi > 0 ? "" : "bağlantı" : TopolojiYerlesim.Kirp(d.Model, 22);
    /// <summary>
    /// Priority: offline, not scanned, port usage, endpoint count, and otherwise empty.
    /// </summary>
    private static string SagMetin(AgDugumDto d) => d.Cevrimici is false ? "ÇEVRİMDIŞI" : d.Taranmadi ? "taranmadı" : d.PortSayisi > 0 ? $"{d.DoluPort}/{d.PortSayisi} port" : d.UcSayisi > 0 ? $"{d.UcSayisi} uç" : "";

    /// <summary>Cihaz türünün simgesi (SVG yolu); bilinmeyen türde null.</summary>
    private static string? Ikon(string tur) => tur switch
    {
        "switch" => "M2.5 7.5h15v6h-15z M5.5 10.5h.01 M8.5 10.5h.01 M11.5 10.5h.01 M14.5 10.5h.01",
        "router" => "M10 3a7 7 0 1 0 0 14a7 7 0 0 0 0-14z M6 10h8 M12 8l2 2l-2 2 M8 8l-2 2l2 2",
        "guvenlik" => "M10 2.5l6 2v5c0 3.6-2.5 6.3-6 7.5c-3.5-1.2-6-3.9-6-7.5v-5z M7.5 10l2 2l3.2-3.6",
        "ap" => "M10 14.5v3 M6.6 11.2a4.8 4.8 0 0 1 6.8 0 M4 8.6a8.5 8.5 0 0 1 12 0 M10 14h.01",
        "telefon" => "M6 2.5h8v15H6z M9 14.5h2",
        "yazici" => "M6 7V3h8v4 M4 7h12v7h-2 M6 14H4 M6 11.5h8V17H6z",
        "sunucu" => "M4 3.5h12v5.5H4z M4 11h12v5.5H4z M7 6.2h.01 M7 13.7h.01",
        "kamera" => "M2.5 7h10.5v7H2.5z M13 9.5l4.5-2.5v7L13 11.5",
        "diger" => "M4 4h12v9H4z M8 16.5h4 M10 13v3.5",
        _ => null,
    };

    private static string TurKisa(string tur) => tur switch
    {
        "switch" => "SW",
        "router" => "RT",
        "guvenlik" => "FW",
        "ap" => "AP",
        "telefon" => "TEL",
        "yazici" => "YZ",
        "sunucu" => "SRV",
        "kamera" => "KAM",
        "bolum" => "?",
        "komsu" => "?",
        _ => "CHZ",
    };

    /// <summary>
    /// Only switches show whether they are managed; unknown types fall back to a generic label.
    /// </summary>
    private static string TurAdi(AgDugumDto d) => d.Tur switch
    {
        "switch" => d.Yonetilen ? "Switch (yönetiliyor)" : "Switch",
        "router" => "Yönlendirici",
        "guvenlik" => "Güvenlik duvarı",
        "ap" => "Kablosuz erişim noktası",
        "telefon" => "IP telefon",
        "yazici" => "Yazıcı",
        "sunucu" => "Sunucu",
        "kamera" => "Kamera",
        "bolum" => "Bilinmeyen bölüm",
        "komsu" => "Kayıtlı olmayan komşu cihaz",
        _ => "Ağ cihazı",
    };

    /// <summary>
    /// A null id and an id missing from _tesisler both give an empty string.
    /// </summary>
    private string TesisAdi(int? id) => id is { } t ? _tesisler.FirstOrDefault(x => x.Id == t)?.Name ?? "" : "";

    /// <summary>
    /// Rounds to one decimal with the invariant culture, so 12.345 becomes "12.3" and 1234.56
    /// becomes "1234.6", always with a dot as SVG expects.
    /// </summary>
    private static string S(double d) => Math.Round(d, 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Every class built in the code above is styled here. The 1100 px media query stacks the
    /// detail panel under the map.
    /// </summary>
    private const string Stil = """
    <style>
        .topo-gorunum { display: flex; flex-wrap: wrap; align-items: center; gap: 6px; margin-bottom: 12px; }
        .topo-gorunum > button { padding: 6px 14px; border-radius: 999px; border: 1px solid var(--border-color); background: var(--bg-card); color: var(--text-secondary); font-size: .84rem; font-weight: 600; cursor: pointer; display: inline-flex; align-items: center; gap: 7px; }
        .topo-gorunum > button:hover { background: var(--bg-hover); color: var(--text-primary); }
        .topo-gorunum > button.secili { background: var(--accent-fill); border-color: var(--accent-fill); color: #fff; }
        .topo-sayac { min-width: 20px; padding: 0 6px; border-radius: 999px; background: var(--warning-fill); color: #fff; font-size: .72rem; line-height: 1.6; text-align: center; }
        .topo-tesis { margin-left: auto; }
        .topo-serit { margin-bottom: 10px; }
        /* Yedi dugme dar ekranda tek satira sigmaz: islem obegi kuculebilmeli ki sarsin. */
        .topo-serit .liste-serit-islem { flex: 0 1 auto; min-width: 0; }
        .topo-onay { display: inline-flex; align-items: center; gap: 6px; font-size: .82rem; color: var(--text-secondary); cursor: pointer; white-space: nowrap; }
        .topo-uyari { margin: 0 0 12px; padding: 10px 14px; border: 1px solid var(--border-color); border-left: 3px solid var(--warning-text); border-radius: 8px; background: var(--bg-subtle); color: var(--text-secondary); font-size: .82rem; line-height: 1.5; }
        .topo-uyari.bilgi { border-left-color: var(--accent-text); display: flex; flex-wrap: wrap; gap: 8px 14px; align-items: center; }
        .topo-uyari ul { margin: 0; padding-left: 18px; }
        .topo-bos { padding: 36px 20px; text-align: center; color: var(--text-secondary); font-size: .88rem; line-height: 1.6; border: 1px dashed var(--border-color); border-radius: 10px; }
        .topo-bos b { color: var(--text-primary); }
        .topo-soluk { color: var(--text-secondary); font-size: .78rem; line-height: 1.4; }
        .topo-ozet { display: flex; gap: 6px 18px; margin-bottom: 10px; font-size: .8rem; color: var(--text-secondary); align-items: baseline; }
        .topo-ozet b { color: var(--text-primary); }
        .topo-ozet-vurgu { color: var(--accent-text); font-weight: 600; }
        .topo-ozet-dugme { background: none; border: 0; padding: 0; color: var(--warning-text); font-weight: 600; font-size: inherit; cursor: pointer; text-decoration: underline; }

        .topo-bulunan { display: flex; flex-wrap: wrap; gap: 6px; align-items: center; margin-bottom: 10px; padding: 8px 10px; border: 1px solid var(--border-color); border-radius: 10px; background: var(--bg-subtle); }
        .topo-bulunan-bas { font-size: .74rem; font-weight: 700; text-transform: uppercase; letter-spacing: .04em; color: var(--text-secondary); margin-right: 4px; }
        .topo-bul { display: inline-flex; flex-wrap: wrap; gap: 2px 8px; align-items: baseline; padding: 5px 10px; border-radius: 8px; border: 1px solid var(--border-color); background: var(--bg-card); color: var(--text-secondary); font-size: .78rem; cursor: pointer; text-align: left; max-width: 100%; }
        .topo-bul b { color: var(--text-primary); }
        .topo-bul:hover:not(:disabled) { background: var(--bg-hover); }
        .topo-bul.secili { border-color: var(--accent-text); box-shadow: 0 0 0 1px var(--accent-text); }
        .topo-bul.yok { cursor: default; border-style: dashed; }
        .topo-bul-yer { color: var(--accent-text); font-weight: 600; }
        .topo-bul.yok .topo-bul-yer { color: var(--text-secondary); font-weight: 400; font-style: italic; }

        .topo-govde { display: grid; grid-template-columns: minmax(0, 1fr); gap: 12px; }
        .topo-govde.secimli { grid-template-columns: minmax(0, 1fr) 360px; }
        .topo-tuval { position: relative; border: 1px solid var(--border-color); border-radius: 10px; background: var(--bg-primary); overflow: hidden; }
        .topo-svg { display: block; width: 100%; height: clamp(380px, 70vh, 920px); cursor: grab; touch-action: none; user-select: none; }
        .topo-svg.topo-surukleniyor { cursor: grabbing; }
        .topo-svg.topo-surukleniyor .topo-icerik { pointer-events: none; }
        .topo-svg.topo-duzenle .topo-ust { cursor: move; }
        .topo-svg.topo-tasiniyor .topo-kenar { opacity: .15; }
        .topo-olcek { position: absolute; right: 10px; bottom: 8px; font-size: .72rem; color: var(--text-secondary); background: var(--bg-card); border: 1px solid var(--border-color); border-radius: 6px; padding: 1px 7px; pointer-events: none; }

        .topo-baslik { fill: var(--text-secondary); font-size: 12px; font-weight: 600; }
        .topo-cerceve { fill: var(--bg-subtle); stroke: var(--border-color); stroke-width: 1.2; }
        .topo-cerceve.sorunlu { stroke: var(--danger-text); }
        .topo-grup-bas { cursor: pointer; outline: none; }
        .topo-grup-bas rect { fill: transparent; }
        .topo-grup-bas:hover rect, .topo-grup-bas:focus-visible rect { fill: var(--bg-hover); }
        .topo-grup-ad { fill: var(--text-primary); font-size: 12px; font-weight: 700; }
        .topo-grup-sayi { fill: var(--text-secondary); font-size: 10.5px; }
        .topo-konum { fill: var(--text-secondary); font-size: 10.5px; font-weight: 600; }

        .topo-kenar { cursor: pointer; }
        .topo-kenar path { fill: none; }
        .topo-cizgi { stroke: var(--text-secondary); stroke-width: 2; }
        .topo-isabet { stroke: transparent; stroke-width: 14; pointer-events: stroke; }
        .topo-kenar.h100 .topo-cizgi { stroke-width: 1.2; }
        .topo-kenar.h10g .topo-cizgi { stroke-width: 3.6; }
        .topo-kenar.h40g .topo-cizgi { stroke-width: 5.2; }
        .topo-kenar.tahmin .topo-cizgi { stroke-dasharray: 6 5; }
        .topo-kenar.ek .topo-cizgi { stroke-dasharray: 2 4; }
        .topo-kenar.elle .topo-cizgi { stroke-dasharray: 12 3 2 3; }
        .topo-kenar.hatali .topo-cizgi { stroke: var(--warning-text); }
        .topo-kenar.kapali .topo-cizgi { stroke: var(--danger-text); }
        .topo-kenar.sonuk { opacity: .2; }
        .topo-kenar:hover .topo-cizgi { stroke: var(--accent-text); }
        .topo-kenar.vurgu .topo-cizgi { stroke: var(--accent-text); }
        .topo-kenar.yol .topo-cizgi { stroke: var(--accent-text); stroke-width: 4.5; stroke-dasharray: none; }
        .topo-port { fill: var(--text-primary); font-size: 10px; font-family: var(--font-mono, monospace); paint-order: stroke; stroke: var(--bg-primary); stroke-width: 3px; }
        .topo-portlar { display: none; pointer-events: none; }
        .topo-svg.port-adlari .topo-portlar, .topo-kenar:hover .topo-portlar, .topo-kenar.vurgu .topo-portlar, .topo-kenar.yol .topo-portlar { display: inline; }

        .topo-kutu, .topo-yaprak { cursor: pointer; outline: none; }
        .topo-svg.topo-duzenle .topo-kutu, .topo-svg.topo-duzenle .topo-yaprak, .topo-svg.topo-duzenle .topo-grup-bas { cursor: move; }
        .topo-kutu > rect:first-of-type { fill: var(--bg-card); stroke: var(--border-color); stroke-width: 1.5; }
        .topo-kutu.iyi > rect:first-of-type { stroke: var(--success-text); }
        .topo-kutu.kotu > rect:first-of-type { stroke: var(--danger-text); stroke-width: 2.2; }
        .topo-kutu.uyari > rect:first-of-type { stroke: var(--warning-text); stroke-dasharray: 5 4; }
        .topo-kutu.belirsiz > rect:first-of-type { stroke: var(--text-muted); stroke-dasharray: 5 4; }
        .topo-kutu:hover > rect:first-of-type, .topo-kutu:focus-visible > rect:first-of-type { fill: var(--bg-hover); }
        .topo-kutu.secili > rect:first-of-type { stroke: var(--accent-text); stroke-width: 3; stroke-dasharray: none; }
        .topo-kutu.eslesti > rect:first-of-type, .topo-kutu.yol > rect:first-of-type { fill: var(--bg-subtle-hover); stroke: var(--accent-text); stroke-width: 3; stroke-dasharray: none; }
        .topo-kutu.sonuk, .topo-yaprak.sonuk { opacity: .25; }
        .topo-rozet { fill: var(--accent-fill); }
        .topo-kutu.iyi .topo-rozet { fill: var(--success-fill); }
        .topo-kutu.kotu .topo-rozet { fill: var(--danger-fill); }
        .topo-kutu.uyari .topo-rozet { fill: var(--warning-fill); }
        .topo-kutu.belirsiz .topo-rozet { fill: var(--bg-subtle-hover); }
        .topo-rozet-yazi { fill: #fff; font-size: 13px; font-weight: 700; }
        .topo-kutu.belirsiz .topo-rozet-yazi { fill: var(--text-primary); }
        .topo-ikon path { fill: none; stroke: #fff; stroke-width: 1.7; stroke-linecap: round; stroke-linejoin: round; }
        .topo-kutu.belirsiz .topo-ikon path { stroke: var(--text-primary); }
        .topo-ikon.kucuk path { stroke: var(--text-secondary); stroke-width: 1.9; }
        .topo-ad { fill: var(--text-primary); font-size: 12.5px; font-weight: 600; }
        .topo-alt { fill: var(--text-secondary); font-size: 10.5px; }
        .topo-sayi { fill: var(--text-secondary); font-size: 10.5px; font-weight: 600; }
        .topo-sayi.kotu { fill: var(--danger-text); font-weight: 700; }

        .topo-yaprak rect { fill: var(--bg-card); stroke: var(--border-color); stroke-width: 1; }
        .topo-yaprak.kotu rect { stroke: var(--danger-text); }
        .topo-yaprak.secili rect, .topo-yaprak.eslesti rect { stroke: var(--accent-text); stroke-width: 2; }
        .topo-yaprak:hover rect { fill: var(--bg-hover); }
        .topo-yaprak text { fill: var(--text-primary); font-size: 10.5px; }
        .topo-yaprak.fazla text { fill: var(--text-secondary); font-style: italic; }

        .topo-isaret { pointer-events: none; }
        .topo-isaret rect, .topo-isaret path { fill: var(--accent-fill); }
        .topo-isaret circle { fill: #fff; }
        .topo-isaret text { fill: #fff; font-size: 11px; font-weight: 700; }

        .topo-ayrinti { border: 1px solid var(--border-color); border-radius: 10px; background: var(--bg-card); padding: 14px; font-size: .82rem; max-height: clamp(380px, 70vh, 920px); overflow-y: auto; min-width: 0; }
        .topo-ayrinti-bas { display: flex; justify-content: space-between; align-items: flex-start; gap: 8px; margin-bottom: 10px; }
        .topo-ayrinti-ad { font-size: .98rem; font-weight: 700; color: var(--text-primary); overflow-wrap: anywhere; }
        .topo-ayrinti-tur { color: var(--text-secondary); margin-top: 2px; }
        .topo-ozellik { display: grid; grid-template-columns: auto minmax(0, 1fr); gap: 4px 12px; margin: 0 0 10px; }
        .topo-ozellik dt { color: var(--text-secondary); font-weight: 500; }
        .topo-ozellik dd { margin: 0; color: var(--text-primary); overflow-wrap: anywhere; }
        .topo-ozellik dd.iyi { color: var(--success-text); font-weight: 600; }
        .topo-ozellik dd.kotu { color: var(--danger-text); font-weight: 600; }
        .topo-ozellik dd.uyari { color: var(--warning-text); font-weight: 600; }
        .topo-mini { background: none; border: 0; padding: 0 0 0 8px; color: var(--accent-text); font-size: .76rem; font-weight: 600; cursor: pointer; text-decoration: underline; }
        .topo-satir-form { display: flex; flex-wrap: wrap; gap: 6px; align-items: center; margin-bottom: 4px; }
        .topo-satir-form .form-input { flex: 1 1 150px; min-width: 0; }
        .topo-form { display: grid; gap: 8px; padding: 10px; border: 1px solid var(--border-color); border-radius: 8px; background: var(--bg-primary); margin-bottom: 12px; }
        .topo-form label { display: grid; gap: 3px; color: var(--text-secondary); font-size: .78rem; }
        .topo-not { padding: 8px 10px; border-radius: 8px; background: var(--bg-subtle); color: var(--text-secondary); line-height: 1.45; margin-bottom: 10px; }
        .topo-not.vurgu { border-left: 3px solid var(--accent-text); color: var(--text-primary); }
        .topo-not.vurgu span { display: block; margin-top: 4px; color: var(--text-secondary); overflow-wrap: anywhere; }
        .topo-ayrinti-dugme { display: flex; gap: 8px; margin: 10px 0 12px; }
        .topo-ayrinti-dugme:empty { display: none; }
        .topo-ortu { position: fixed; inset: 0; background: rgba(0,0,0,.5); z-index: 1100; display: flex; align-items: center; justify-content: center; }
        .topo-pencere { width: min(940px, 94vw); max-height: 88vh; padding: 16px; display: flex; flex-direction: column; gap: 10px; }
        .topo-pencere-govde { overflow-y: auto; min-height: 0; }
        .topo-rota-bas { display: flex; justify-content: space-between; align-items: flex-start; gap: 10px; }
        .topo-rota-ara { flex: 0 0 auto; max-width: 100%; }
        .topo-rota-liste { overflow: auto !important; min-height: 0; flex: 1 1 auto; }
        .topo-ayrinti-altbaslik { font-weight: 600; color: var(--text-primary); margin-bottom: 6px; }
        .topo-bag-liste { list-style: none; margin: 0 0 10px; padding: 0; display: grid; gap: 6px; }
        .topo-bag { display: grid; gap: 2px; width: 100%; text-align: left; padding: 7px 9px; border: 1px solid var(--border-color); border-radius: 8px; background: var(--bg-primary); color: var(--text-primary); cursor: pointer; font-size: .8rem; }
        .topo-bag:hover { background: var(--bg-hover); }
        .topo-bag-ad { font-weight: 600; overflow-wrap: anywhere; }
        .topo-bag-port { color: var(--text-secondary); font-family: var(--font-mono, monospace); font-size: .74rem; overflow-wrap: anywhere; }
        .topo-bag-kaynak { color: var(--success-text); font-size: .74rem; }
        .topo-bag-kaynak.tahmin { color: var(--warning-text); }

        .topo-aciklama { display: flex; gap: 6px 16px; margin-top: 10px; font-size: .76rem; color: var(--text-secondary); }
        .topo-ozet, .topo-aciklama, .topo-ayrinti-dugme { flex-wrap: wrap; }
        .topo-aciklama span { display: inline-flex; align-items: center; gap: 6px; }
        .topo-ornek { display: inline-block; flex: 0 0 auto; }
        .topo-ornek.cizgi { width: 26px; height: 0; border-top: 2px solid var(--text-secondary); }
        .topo-ornek.cizgi.tahmin { border-top-style: dashed; }
        .topo-ornek.cizgi.elle { border-top-style: dotted; border-top-width: 3px; }
        .topo-ornek.cizgi.kapali { border-top-color: var(--danger-text); }
        .topo-ornek.cizgi.hatali { border-top-color: var(--warning-text); }
        .topo-ornek.cizgi.kalin { border-top-width: 5px; }
        .topo-ornek.kutu { width: 14px; height: 10px; border-radius: 3px; border: 2px solid var(--border-color); }
        .topo-ornek.kutu.iyi { border-color: var(--success-text); }
        .topo-ornek.kutu.kotu { border-color: var(--danger-text); }
        .topo-ornek.kutu.uyari { border-color: var(--warning-text); border-style: dashed; }
        .topo-ornek.kutu.belirsiz { border-color: var(--text-muted); border-style: dashed; }

        @media (max-width: 1100px), (pointer: coarse) and (max-height: 500px) {
            .topo-govde.secimli { grid-template-columns: minmax(0, 1fr); }
            .topo-ayrinti { max-height: none; }
            .topo-svg { height: clamp(300px, 60vh, 700px); }
            .topo-tesis { margin-left: 0; }
        }
        @media (prefers-reduced-motion: no-preference) {
            .topo-kutu > rect:first-of-type, .topo-kenar { transition: opacity .15s; }
        }
    </style>
    """;

    /// <summary>
    /// Only Id and Name are read from the facility list. GetFromJsonAsync uses the web JSON
    /// defaults, which match property names case-insensitively and ignore fields the class does not
    /// declare.
    /// </summary>
    private sealed class TesisDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Uyari is shown as a note above the table, and Rotalar supplies its rows.
    /// </summary>
    private sealed class RotaSonucu
    {
        public string Kaynak { get; set; } = "";
        public string Uyari { get; set; } = "";
        public List<RotaDto> Rotalar { get; set; } = [];
    }

    /// <summary>
    /// The string defaults give empty strings when a field is missing from the JSON, which the
    /// length checks in the table rely on.
    /// </summary>
    private sealed class RotaDto
    {
        public string Hedef { get; set; } = "";
        public int Onek { get; set; }
        public string SonrakiAtlama { get; set; } = "";
        public int ArayuzNo { get; set; }
        public string Arayuz { get; set; } = "";
        public string Tur { get; set; } = "";
        public string Protokol { get; set; } = "";
        public int Metrik { get; set; }
    }
}
