/*
 * A Blazor page builds its markup by hand in BuildRenderTree and lets users with the
 * "files.deploy" permission send one file to many agents. On initialization Yukle fetches the
 * existing distributions for the table. Choosing a file, a target folder and a set of agents in
 * ComputerPicker enables Dagit, which posts a multipart form and then reloads the table. Each
 * table row can open a detail modal, repost failed targets, or open a delete confirmation. Modal
 * visibility comes from shared state: the picker shows when _showPicker is true, and the other two
 * show when _detay or _silinecek is non-null.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// The nested attribute class at the end of the file sets interactive server render mode, so event
/// handlers and StateHasChanged run on the server.
/// </summary>
[Microsoft.AspNetCore.Components.Route("/dosya-dagitim")]
[DosyaDagitim.EtkilesimliSunucuAttribute]
public class DosyaDagitim : ComponentBase
{
    /// <summary>
    /// [Inject] properties are set before any lifecycle method runs, so `null!` only silences the
    /// nullable warning.
    /// </summary>
    [Inject] private BildirimService Bildirim { get; set; } = null!;
    [Inject] private AuthStateService Auth { get; set; } = null!;
    [Inject] private ServerApiClient ApiClient { get; set; } = null!;

    /// <summary>
    /// Yukle replaces this list as a whole. A null response turns it into an empty list. A failed
    /// request keeps the previous contents.
    /// </summary>
    private List<DagitimDto> _dagitimlar = [];
    /// <summary>
    /// Starts true, so the first render (which happens while OnInitializedAsync is still awaiting)
    /// shows the spinner instead of the "no distributions" card.
    /// </summary>
    private bool _yukleniyor = true;
    /// <summary>
    /// True only while Dagit runs. It disables the send button and switches its label, which blocks
    /// a second concurrent upload.
    /// </summary>
    private bool _gonderiliyor;

    // Yeni dağıtım
    private string _ad = "";
    /// <summary>
    /// Required target path. The send button and the guard in Dagit both reject whitespace-only
    /// values, and the path is trimmed before it is posted.
    /// </summary>
    private string _hedefYol = "";
    /// <summary>
    /// Defaults to checked. It is sent as the lowercase text "true" or "false".
    /// </summary>
    private bool _uzerineYaz = true;
    /// <summary>
    /// Null until a file within the size limit is chosen, and set back to null after a successful
    /// send. The browser stream is opened only inside Dagit.
    /// </summary>
    private IBrowserFile? _dosya;
    /// <summary>
    /// Holds the chosen agent IDs. PickerOnay replaces it with whatever set the picker returns.
    /// After a successful send it becomes a fresh case-insensitive set.
    /// </summary>
    private HashSet<string> _secilenler = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ComputerPicker is rendered only while this is true.
    /// </summary>
    private bool _showPicker;
    /// <summary>
    /// True while the agent list is loading. It disables the "Bilgisayar Seç" button so the picker
    /// cannot be opened twice at once.
    /// </summary>
    private bool _pickerYukleniyor;
    /// <summary>
    /// Cache of agents for the picker. PickerAc refetches it only while it is empty, so later opens
    /// reuse the list from the first successful load.
    /// </summary>
    private List<ComputerPicker.PickerItem> _pickerItems = [];
    /// <summary>
    /// Distinct, non-empty domain names, sorted. They are built alongside _pickerItems and passed
    /// to the picker as Domains.
    /// </summary>
    private List<string> _pickerDomains = [];

    // Detay / silme
    private DetayDto? _detay;
    /// <summary>
    /// The row awaiting delete confirmation. Setting it opens the confirm modal; clearing it closes
    /// the modal.
    /// </summary>
    private DagitimDto? _silinecek;

    /// <summary>
    /// 300 × 1024 × 1024 = 314,572,800 bytes. It is used both to reject a file at selection time
    /// and as the maxAllowedSize for OpenReadStream.
    /// </summary>
    private const long EnBuyukBoyut = 300L * 1024 * 1024;

    // ── Görünüm ────────────────────────────────────────────────────
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants, one per source position, which lets the renderer
        // diff trees. Inside loops the same numbers repeat on every iteration by design.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b =>
        {
            b.AddMarkupContent(2, "Dosya Dağıtım - ");
            b.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // Without the permission, only the page title and this message are rendered: no form,
        // table or modals.
        if (!Auth.HasPermission("files.deploy"))
        {
            builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        // The sections render in this order. The picker and both modals come after the list, so
        // their overlays sit last in the DOM.
        SayfaBasligi(builder);
        YeniDagitimFormu(builder);
        DagitimListesi(builder);
        BilgisayarSecici(builder);
        DetayPenceresi(builder);
        SilmeOnayi(builder);
    }

    private void SayfaBasligi(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "me-page-header");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "me-page-title");
        builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4\"></path><polyline points=\"17 8 12 3 7 8\"></polyline><line x1=\"12\" y1=\"3\" x2=\"12\" y2=\"15\"></line></svg>\n            Toplu Dosya Dağıtım\n            ");
        builder.OpenComponent<SayfaNotu>(11);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(b =>
        {
            b.AddMarkupContent(13, "\n                Seçtiğiniz bilgisayarların aynı klasörüne tek bir dosya yazar: kısayol, şablon, sertifika,\n                ini, duvar kâğıdı. Kurulum gerektiren paketler için\n                ");
            b.AddMarkupContent(14, "<a href=\"software\">Yazılım Dağıtım</a> kullanılır.<br>\n                Dosya sunucuda saklanır, ajan kendi anahtarıyla indirir. ");
            b.AddMarkupContent(15, "<b>Çevrimdışı makineler</b>\n                listede kalır ve \"Yeniden dene\" ile sonradan gönderilir.\n            ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "btn btn-sm btn-secondary");
        // Reruns Yukle. The button stays disabled while a load is in progress.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yukle));
        builder.AddAttribute(20, "disabled", _yukleniyor);
        builder.AddContent(21, "Yenile");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void YeniDagitimFormu(RenderTreeBuilder builder)
    {
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "card");
        builder.AddAttribute(25, "style", "margin-bottom:16px;");
        builder.AddMarkupContent(26, "<div class=\"card-header\"><h3 class=\"card-title\">Yeni dağıtım</h3></div>");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "style", "padding:16px; display:grid; gap:12px;");

        // Dosya ve iş adı
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "style", "display:grid; grid-template-columns:1fr 1fr; gap:12px;");

        builder.OpenElement(31, "div");
        builder.AddMarkupContent(32, "<label class=\"form-label\">Dosya *</label>");
        // InputFile calls DosyaSecildi on each change. Size checking and name suggestion happen
        // there.
        builder.OpenComponent<InputFile>(33);
        builder.AddComponentParameter(34, "class", "form-input");
        builder.AddComponentParameter(35, "style", "width:100%;");
        builder.AddComponentParameter(36, "OnChange",
            EventCallback.Factory.Create<InputFileChangeEventArgs>(this, DosyaSecildi));
        builder.CloseComponent();
        // Shown only after a file passes the size check, for example "kisayol.lnk — 2 KB".
        if (_dosya != null)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "style", "font-size:.76rem; color:var(--text-muted); margin-top:4px;");
            builder.AddContent(39, _dosya.Name);
            builder.AddMarkupContent(40, " — ");
            builder.AddContent(41, Boyut(_dosya.Size));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(43, "div");
        builder.AddMarkupContent(44, "<label class=\"form-label\">İş adı</label>");
        builder.OpenElement(45, "input");
        builder.AddAttribute(46, "class", "form-input");
        builder.AddAttribute(47, "style", "width:100%;");
        builder.AddAttribute(48, "placeholder", "Boş bırakılırsa dosya adı kullanılır");
        builder.AddAttribute(49, "value", BindConverter.FormatValue(_ad));
        // The change binder updates _ad on the input's change event, not on every keystroke. `v!`
        // takes the value as non-null.
        builder.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, v => _ad = v!, _ad));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Hedef klasör ve üzerine yazma
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "style", "display:grid; grid-template-columns:2fr 1fr; gap:12px; align-items:end;");

        builder.OpenElement(54, "div");
        builder.AddMarkupContent(55, "<label class=\"form-label\">Hedef klasör *</label>");
        builder.OpenElement(56, "input");
        builder.AddAttribute(57, "class", "form-input");
        builder.AddAttribute(58, "style", "width:100%;");
        builder.AddAttribute(59, "placeholder", "%PUBLIC%\\Desktop  ya da  C:\\ProgramData\\Hastane");
        builder.AddAttribute(60, "value", BindConverter.FormatValue(_hedefYol));
        // Same change-event binding as the name field. The value is kept untrimmed here and
        // trimmed only when it is posted.
        builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder(this, v => _hedefYol = v!, _hedefYol));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(63, "<div style=\"font-size:.74rem; color:var(--text-muted); margin-top:4px;\">\n                    Ortam değişkeni kullanılabilir (%ProgramData%, %PUBLIC%, %WINDIR%).\n                    Windows sistem klasörlerine yazılamaz.\n                </div>");
        builder.CloseElement();

        builder.OpenElement(65, "div");
        builder.OpenElement(66, "label");
        builder.AddAttribute(67, "style", "display:flex; align-items:center; gap:8px; font-size:.82rem; cursor:pointer;");
        builder.OpenElement(68, "input");
        builder.AddAttribute(69, "type", "checkbox");
        builder.AddAttribute(70, "checked", BindConverter.FormatValue(_uzerineYaz));
        // Bool binder paired with the "checked" attribute, so toggling the checkbox writes
        // straight to _uzerineYaz.
        builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, v => _uzerineYaz = v, _uzerineYaz));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(72, "\n                    Varsa üzerine yaz\n                ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Seçim ve gönderme
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "style", "display:flex; gap:10px; align-items:center; flex-wrap:wrap;");
        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickerAc));
        builder.AddAttribute(79, "disabled", _pickerYukleniyor);
        // The label follows the picker loading flag, so "Yükleniyor..." shows while the agent list
        // is being fetched.
        builder.AddContent(80, _pickerYukleniyor ? "Yükleniyor..." : "Bilgisayar Seç");
        builder.CloseElement();
        builder.OpenElement(82, "span");
        builder.AddAttribute(83, "style", "font-size:.82rem; color:var(--text-secondary);");
        // With a selection of 3, this reads "3 bilgisayar seçildi".
        builder.AddContent(84, _secilenler.Count == 0 ? "Hiç bilgisayar seçilmedi" : $"{_secilenler.Count} bilgisayar seçildi");
        builder.CloseElement();
        builder.AddMarkupContent(85, "<div style=\"flex:1;\"></div>");
        builder.OpenElement(86, "button");
        builder.AddAttribute(87, "class", "btn btn-primary");
        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Dagit));
        // Mirrors the guard in Dagit. For example, with a file and 3 agents chosen but a path of "
        // ", the button stays disabled.
        builder.AddAttribute(89, "disabled", _gonderiliyor || _dosya == null || _secilenler.Count == 0 || string.IsNullOrWhiteSpace(_hedefYol));
        builder.AddContent(90, _gonderiliyor ? "Gönderiliyor..." : "Dağıt");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void DagitimListesi(RenderTreeBuilder builder)
    {
        // While loading, only the spinner is shown and the table is not rendered at all.
        if (_yukleniyor)
        {
            builder.AddMarkupContent(91, "<div class=\"spinner\"></div>");
            return;
        }
        // An empty list, after loading or after a failed first load, shows the placeholder card
        // instead of an empty table.
        if (_dagitimlar.Count == 0)
        {
            builder.AddMarkupContent(92, "<div class=\"card\"><div style=\"padding:24px; color:var(--text-muted); font-size:.85rem;\">\n        Henüz dağıtım yapılmamış.\n    </div></div>");
            return;
        }

        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "card");
        builder.AddMarkupContent(95, "<div class=\"card-header\"><h3 class=\"card-title\">Dağıtımlar</h3></div>");
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "style", "overflow-x:auto;");
        builder.OpenElement(98, "table");
        builder.AddAttribute(99, "class", "data-table");
        builder.AddMarkupContent(100, "<thead><tr><th>İş</th><th>Dosya</th><th>Hedef</th>"
            + "<th style=\"text-align:right;\">Hedef sayısı</th>"
            + "<th style=\"text-align:right;\">Başarılı</th>"
            + "<th style=\"text-align:right;\">Hata</th>"
            + "<th>Durum</th><th>Tarih</th><th>Kim</th><th></th></tr></thead>");
        builder.OpenElement(101, "tbody");
        // The foreach variable is a fresh variable on each iteration. Each row's button lambdas
        // therefore capture their own `d`, and clicking acts on that row.
        foreach (var d in _dagitimlar)
        {
            builder.OpenElement(102, "tr");

            builder.OpenElement(103, "td");
            builder.OpenElement(104, "b");
            builder.AddContent(105, d.Name);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(107, "td");
            builder.AddAttribute(108, "style", "font-size:.78rem;");
            builder.AddContent(109, d.FileName);
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "style", "color:var(--text-muted); font-size:.72rem;");
            // Shows the server's preformatted size string, not the local Boyut helper.
            builder.AddContent(112, d.Boyut);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(114, "td");
            builder.AddAttribute(115, "style", "font-size:.76rem;");
            builder.OpenElement(116, "code");
            builder.AddContent(117, d.TargetPath);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(119, "td");
            builder.AddAttribute(120, "style", "text-align:right;");
            builder.AddContent(121, d.TotalTargets);
            builder.CloseElement();

            builder.OpenElement(123, "td");
            builder.AddAttribute(124, "style", "text-align:right; color:var(--success-text);");
            builder.AddContent(125, d.SuccessCount);
            builder.CloseElement();

            builder.OpenElement(127, "td");
            // The fail count turns red and bold only when it is above zero. Zero keeps the plain
            // style.
            builder.AddAttribute(128, "style", "text-align:right; " + (d.FailCount > 0 ? "color:var(--danger-text); font-weight:600;" : ""));
            builder.AddContent(129, d.FailCount);
            builder.CloseElement();

            builder.OpenElement(131, "td");
            builder.OpenElement(132, "span");
            // Only the exact status text "Bitti" gets the success badge. Any other value gets the
            // warning badge.
            builder.AddAttribute(133, "class", "badge " + (d.Status == "Bitti" ? "badge-success" : "badge-warning"));
            builder.AddContent(134, d.Status);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(136, "td");
            builder.AddAttribute(137, "style", "font-size:.76rem;");
            // ToLocalTime uses the time zone of the process running the component, which in
            // interactive server mode is the server.
            builder.AddContent(138, d.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            builder.CloseElement();

            builder.OpenElement(140, "td");
            builder.AddAttribute(141, "style", "font-size:.76rem;");
            builder.AddContent(142, d.CreatedBy);
            builder.CloseElement();

            builder.OpenElement(144, "td");
            builder.AddAttribute(145, "style", "text-align:right; white-space:nowrap;");
            builder.OpenElement(146, "button");
            builder.AddAttribute(147, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DetayAc(d)));
            builder.AddContent(149, "Detay");
            builder.CloseElement();
            // The retry button appears only for rows with at least one failed target.
            if (d.FailCount > 0)
            {
                builder.OpenElement(150, "button");
                builder.AddAttribute(151, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => YenidenDene(d)));
                builder.AddContent(153, "Yeniden dene");
                builder.CloseElement();
            }
            builder.OpenElement(154, "button");
            builder.AddAttribute(155, "class", "btn btn-sm btn-danger");
            // Only marks the row. The delete request is sent from Sil after the user confirms in
            // the modal.
            builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _silinecek = d; }));
            builder.AddContent(157, "Sil");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BilgisayarSecici(RenderTreeBuilder builder)
    {
        // When hidden, the picker is left out of the tree entirely, so it starts fresh each time
        // it is opened.
        if (!_showPicker)
            return;

        builder.OpenComponent<ComputerPicker>(158);
        builder.AddComponentParameter(159, "Title", "Dosya dağıtılacak bilgisayarlar");
        builder.AddComponentParameter(160, "Items", _pickerItems);
        builder.AddComponentParameter(161, "Domains", _pickerDomains);
        // Passing the current selection lets a reopened picker show the earlier choices.
        builder.AddComponentParameter(162, "PreSelected", _secilenler);
        builder.AddComponentParameter(163, "ShowStatusFilter", true);
        // Recomputed on every render from the cached items.
        builder.AddComponentParameter(164, "Tesisler", PickerTesisler());
        builder.AddComponentParameter(165, "OnConfirm", EventCallback.Factory.Create<HashSet<string>>(this, PickerOnay));
        // Cancel only hides the picker. The previous selection in _secilenler is kept.
        builder.AddComponentParameter(166, "OnCancel", EventCallback.Factory.Create(this, () => { _showPicker = false; }));
        builder.CloseComponent();
    }

    private void DetayPenceresi(RenderTreeBuilder builder)
    {
        // The detail modal renders only while DetayAc has stored a non-null result.
        if (_detay is null)
            return;

        builder.OpenElement(167, "div");
        builder.AddAttribute(168, "class", "modal-overlay");
        builder.OpenElement(169, "div");
        builder.AddAttribute(170, "class", "modal-content");
        builder.AddAttribute(171, "style", "max-width:720px;");
        builder.OpenElement(172, "div");
        builder.AddAttribute(173, "class", "modal-title");
        builder.AddContent(174, _detay.Name);
        builder.AddMarkupContent(175, " — sonuçlar");
        builder.CloseElement();

        builder.OpenElement(177, "div");
        builder.AddAttribute(178, "style", "max-height:58vh; overflow-y:auto;");
        builder.OpenElement(179, "table");
        builder.AddAttribute(180, "class", "data-table");
        builder.AddMarkupContent(181, "<thead><tr><th>Bilgisayar</th><th>Durum</th><th>Mesaj</th><th>Zaman</th></tr></thead>");
        builder.OpenElement(182, "tbody");
        foreach (var h in _detay.Hedefler)
        {
            builder.OpenElement(183, "tr");

            builder.OpenElement(184, "td");
            builder.OpenComponent<MakineAdi>(185);
            builder.AddComponentParameter(186, "Ad", h.MachineName);
            builder.AddComponentParameter(187, "AgentId", h.AgentId);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(189, "td");
            builder.OpenElement(190, "span");
            // "Başarılı" maps to success, "Hata" to danger, and any other status to the neutral
            // badge.
            builder.AddAttribute(191, "class", "badge " + (h.Status == "Başarılı" ? "badge-success" : h.Status == "Hata" ? "badge-danger" : "badge-secondary"));
            builder.AddContent(192, h.Status);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(194, "td");
            builder.AddAttribute(195, "style", "font-size:.76rem; color:var(--text-secondary);");
            builder.AddContent(196, h.Message);
            builder.CloseElement();

            builder.OpenElement(198, "td");
            builder.AddAttribute(199, "style", "font-size:.76rem;");
            // A target with no update time shows a dash. The short day.month format leaves out the
            // year.
            builder.AddContent(200, h.UpdatedAt?.ToLocalTime().ToString("dd.MM HH:mm") ?? "—");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "modal-actions");
        builder.OpenElement(204, "button");
        builder.AddAttribute(205, "class", "btn btn-secondary");
        // Closing clears _detay. The next "Detay" click fetches fresh data.
        builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _detay = null; }));
        builder.AddContent(207, "Kapat");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void SilmeOnayi(RenderTreeBuilder builder)
    {
        // Rendered only while a row is marked for deletion.
        if (_silinecek is null)
            return;

        builder.OpenElement(208, "div");
        builder.AddAttribute(209, "class", "modal-overlay");
        builder.OpenElement(210, "div");
        builder.AddAttribute(211, "class", "modal-content");
        builder.AddAttribute(212, "style", "max-width:440px;");
        builder.AddMarkupContent(213, "<div class=\"modal-title\">Dağıtım kaydını sil</div>");
        builder.OpenElement(214, "div");
        builder.AddAttribute(215, "style", "font-size:.85rem; color:var(--text-secondary);");
        builder.OpenElement(216, "b");
        builder.AddContent(217, _silinecek.Name);
        builder.CloseElement();
        builder.AddMarkupContent(218, " kaydı ve sunucudaki dosya silinecek.\n                Makinelere yazılan dosyalar ");
        builder.AddMarkupContent(219, "<b>silinmez</b>.\n            ");
        builder.CloseElement();

        builder.OpenElement(221, "div");
        builder.AddAttribute(222, "class", "modal-actions");
        builder.OpenElement(223, "button");
        builder.AddAttribute(224, "class", "btn btn-secondary");
        // "Vazgeç" clears the marked row without calling the API.
        builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _silinecek = null; }));
        builder.AddMarkupContent(226, "Vazgeç");
        builder.CloseElement();
        builder.OpenElement(228, "button");
        builder.AddAttribute(229, "class", "btn btn-danger");
        builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Sil));
        builder.AddContent(231, "Sil");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Blazor renders once at the first await here, which shows the spinner, and again when Yukle
    /// completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Yukle();
    }

    /// <summary>
    /// Sets the loading flag, fetches the list, and reports any exception through Bildirim. The
    /// finally block clears the flag even on failure. When called from another handler, the table
    /// updates on that handler's re-render.
    /// </summary>
    private async Task Yukle()
    {
        _yukleniyor = true;
        try
        {
            _dagitimlar = await ApiClient.Create()
                .GetFromJsonAsync<List<DagitimDto>>("api/DosyaDagitim") ?? [];
        }
        catch (Exception ex)
        {
            // The exception is turned into a message by HataCevirici.Turkce. The table keeps
            // whatever it held before.
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
        finally
        {
            _yukleniyor = false;
        }
    }

    // ── Dosya seçimi ───────────────────────────────────────────────
    private void DosyaSecildi(InputFileChangeEventArgs e)
    {
        // The file is stored first and then dropped if it exceeds the limit. A 350 MB file shows
        // the error and leaves _dosya null, which keeps "Dağıt" disabled.
        _dosya = e.File;
        if (_dosya.Size > EnBuyukBoyut)
        {
            Bildirim.Hata($"Dosya çok büyük ({Boyut(_dosya.Size)}). En fazla 300 MB.");
            _dosya = null;
            return;
        }
        // Ad girilmediyse dosya adı önerilsin
        if (string.IsNullOrWhiteSpace(_ad))
            _ad = _dosya.Name;
    }

    // ── Bilgisayar seçici ──────────────────────────────────────────
    private async Task PickerAc()
    {
        // StateHasChanged renders the disabled "Yükleniyor..." button right away, before the
        // network call.
        _pickerYukleniyor = true;
        StateHasChanged();
        try
        {
            // If the earlier fetch returned no agents, the list is empty and is fetched again on
            // the next open.
            if (_pickerItems.Count == 0)
            {
                var agentler = await ApiClient.Create()
                    .GetFromJsonAsync<List<AgentDto>>("api/Agents") ?? [];
                // Null domains become "" and are then filtered out. Distinct is case-sensitive
                // here. For example, ["corp", null, "corp", "lab"] becomes ["corp", "lab"].
                _pickerDomains = agentler.Select(a => a.DomainName ?? "")
                    .Where(d => d.Length > 0).Distinct().OrderBy(d => d).ToList();
                // Any non-zero agent Status counts as online and zero counts as offline. That one
                // test drives IsOnline, IsAgentOnline and the badge text and class.
                _pickerItems = agentler.Select(a => new ComputerPicker.PickerItem
                {
                    Id = a.AgentId,
                    Name = a.MachineName,
                    Subtitle = a.IpAddress,
                    Group = a.DomainName ?? "",
                    Facility = a.TesisAdi ?? "",
                    HasAgent = true,
                    IsOnline = a.Status != 0,
                    IsAgentOnline = a.Status != 0,
                    Badge = a.Status != 0 ? "Çevrimiçi" : "Çevrimdışı",
                    BadgeClass = a.Status != 0 ? "badge-success" : "badge-secondary",
                    Version = a.AgentVersion,
                }).ToList();
            }
            // Reached only if loading succeeded or the cache was already filled. On an error the
            // picker stays hidden.
            _showPicker = true;
        }
        catch (Exception ex)
        {
            Bildirim.Hata("Bilgisayar listesi alınamadı: " + HataCevirici.Turkce(ex));
        }
        finally
        {
            _pickerYukleniyor = false;
        }
    }

    /// <summary>
    /// Takes the picker's set as the new selection and closes the picker in the same step.
    /// </summary>
    private void PickerOnay(HashSet<string> secilen)
    {
        _secilenler = secilen;
        _showPicker = false;
    }

    // ── Dağıt ──────────────────────────────────────────────────────
    private async Task Dagit()
    {
        // Repeats the button's disabled condition, so the handler does nothing if it is invoked
        // while the inputs are incomplete.
        if (_dosya is null || _secilenler.Count == 0 || string.IsNullOrWhiteSpace(_hedefYol))
            return;

        _gonderiliyor = true;
        try
        {
            // Disposing the multipart content also disposes the parts added to it, including the
            // StreamContent that wraps the browser stream.
            using var icerik = new MultipartFormDataContent();
            // IBrowserFile.OpenReadStream throws if the file is larger than the given maximum. The
            // exception reaches the catch block below.
            var akim = _dosya.OpenReadStream(EnBuyukBoyut);
            var dosyaIcerik = new StreamContent(akim);
            dosyaIcerik.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            icerik.Add(dosyaIcerik, "file", _dosya.Name);
            // A blank job name falls back to the file name, as it does at selection time.
            icerik.Add(new StringContent(string.IsNullOrWhiteSpace(_ad) ? _dosya.Name : _ad), "name");
            icerik.Add(new StringContent(_hedefYol.Trim()), "targetPath");
            icerik.Add(new StringContent(_uzerineYaz.ToString().ToLowerInvariant()), "overwrite");
            // IDs are sent as one comma-separated field, for example {"A1","B2"} gives "A1,B2".
            // The order follows HashSet enumeration.
            icerik.Add(new StringContent(string.Join(",", _secilenler)), "agentIds");

            // The POST task is awaited through ApiYanit.Dogrula. Its returned response is then
            // read as the send result.
            var yanit = await ApiYanit.Dogrula(
                ApiClient.Create().PostAsync("api/DosyaDagitim", icerik));
            var sonuc = await yanit.Content.ReadFromJsonAsync<DagitimSonucu>();

            // A null result reports 0. With 5 sent, 2 offline and 1 out of scope, the three
            // sentences are joined into one notice. The `!` operators cannot fail, because a count
            // above zero implies the result is non-null.
            var mesaj = $"{sonuc?.Gonderilen ?? 0} bilgisayara gönderildi.";
            if ((sonuc?.Cevrimdisi ?? 0) > 0)
                mesaj += $" {sonuc!.Cevrimdisi} çevrimdışı (yeniden denenebilir).";
            if ((sonuc?.KapsamDisi ?? 0) > 0)
                mesaj += $" {sonuc!.KapsamDisi} bilgisayar kapsamınız dışında olduğu için atlandı.";
            Bildirim.Basari(mesaj);

            // Formu tazele
            _dosya = null;
            _secilenler = new(StringComparer.OrdinalIgnoreCase);
            await Yukle();
        }
        catch (Exception ex)
        {
            // On failure the whole form is left unchanged, so the user can resend without
            // refilling it.
            Bildirim.Hata(HataCevirici.Turkce(ex));
        }
        finally
        {
            _gonderiliyor = false;
        }
    }

    /// <summary>
    /// Fetches the full record with its per-target rows. A non-null result opens the modal. An
    /// exception is reported and the modal stays closed.
    /// </summary>
    private async Task DetayAc(DagitimDto d)
    {
        try
        {
            _detay = await ApiClient.Create()
                .GetFromJsonAsync<DetayDto>($"api/DosyaDagitim/{d.Id}");
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Posts with no body to the retry endpoint for this row, reports how many were resent, then
    /// reloads the table to refresh its counts.
    /// </summary>
    private async Task YenidenDene(DagitimDto d)
    {
        try
        {
            var yanit = await ApiYanit.Dogrula(
                ApiClient.Create().PostAsync($"api/DosyaDagitim/{d.Id}/yeniden", null));
            var sonuc = await yanit.Content.ReadFromJsonAsync<DagitimSonucu>();
            Bildirim.Basari($"{sonuc?.Gonderilen ?? 0} bilgisayara yeniden gönderildi.");
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// The marked row is captured and cleared before the request, so the confirm modal closes
    /// whether or not the delete succeeds.
    /// </summary>
    private async Task Sil()
    {
        var d = _silinecek;
        _silinecek = null;
        if (d is null) return;
        try
        {
            // On success the table is reloaded, so the removed row disappears. On failure only the
            // error is shown.
            await ApiYanit.Dogrula(ApiClient.Create().DeleteAsync($"api/DosyaDagitim/{d.Id}"));
            Bildirim.Basari("Dağıtım kaydı silindi.");
            await Yukle();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Facility names for the picker filter. Empty names are dropped. Names are de-duplicated
    /// case-insensitively, keeping the first spelling seen, and sorted by current culture. For
    /// example, "Merkez", "merkez" and "" give one entry.
    /// </summary>
    private List<string> PickerTesisler()
        => _pickerItems.Select(i => i.Facility)
            .Where(t => !string.IsNullOrEmpty(t))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>
    /// Picks the largest unit the size reaches. 1,572,864 bytes gives 1.5 MB (one decimal place),
    /// 2048 gives "2 KB", and 500 gives "500 B". The decimal separator follows the current culture.
    /// </summary>
    private static string Boyut(long bayt)
    {
        return bayt >= 1024 * 1024
            ? $"{bayt / 1024.0 / 1024.0:F1} MB"
            : bayt >= 1024 ? $"{bayt / 1024.0:F0} KB" : $"{bayt} B";
    }

    // ── DTO'lar ────────────────────────────────────────────────────
    private class DagitimDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string FileName { get; set; } = "";
        public long SizeBytes { get; set; }
        /// <summary>
        /// Text already formatted by the server and shown as-is in the table's file column.
        /// </summary>
        public string Boyut { get; set; } = "";
        public string TargetPath { get; set; } = "";
        public bool Overwrite { get; set; }
        public int TotalTargets { get; set; }
        public int SuccessCount { get; set; }
        public int FailCount { get; set; }
        /// <summary>
        /// The list compares this against "Bitti" to choose the badge.
        /// </summary>
        public string Status { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
        public string CreatedBy { get; set; } = "";
    }

    private sealed class DetayDto : DagitimDto
    {
        /// <summary>
        /// One entry per targeted agent. The detail modal renders one row for each.
        /// </summary>
        public List<HedefDto> Hedefler { get; set; } = [];
    }

    private sealed class HedefDto
    {
        public int Id { get; set; }
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string Status { get; set; } = "";
        public string Message { get; set; } = "";
        /// <summary>
        /// Null until the target has an update time. It is shown as a dash in that case.
        /// </summary>
        public DateTimeOffset? UpdatedAt { get; set; }
    }

    private sealed class AgentDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public string? DomainName { get; set; }
        /// <summary>
        /// Zero is read as offline and any other value as online when the picker items are built.
        /// </summary>
        public int Status { get; set; }
        public string AgentVersion { get; set; } = "";
        public string? TesisAdi { get; set; }
    }

    private sealed class DagitimSonucu
    {
        public int Id { get; set; }
        /// <summary>
        /// The number of agents the file was sent to. It is reported after both the initial send
        /// and a retry.
        /// </summary>
        public int Gonderilen { get; set; }
        public int Cevrimdisi { get; set; }
        public int KapsamDisi { get; set; }
    }

    // ── Çalışma kipi ───────────────────────────────────────────────
    private sealed class EtkilesimliSunucuAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Runs this component interactively on the server, as the class-level attribute at the top
        /// of the file requests.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
