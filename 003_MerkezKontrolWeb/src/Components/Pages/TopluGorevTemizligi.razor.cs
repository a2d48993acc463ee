/*
 * Implements a Blazor page that deletes the same scheduled tasks from many agent machines at once,
 * and only a user with the "agents.manage" permission can use it. On start it loads the agent list
 * over HTTP. It can also take over a saved selection of agent IDs from local storage. It
 * subscribes to two hub events before connecting. Tara asks each selected agent for its task list,
 * then waits a fixed time while GorevlerGeldi stores the replies. GorevleriTopla then merges the
 * replies into one row per task name, with the machines that have it. SilmeyiOnayla and Sil send a
 * delete command for every selected name on every machine, and SilmeSonucu collects the results as
 * they arrive. Hub callbacks and UI handlers share the reply and result collections, so those
 * collections are guarded by _kilit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using MerkezKontrol.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MerkezKontrol.Web.Components.Shared;
using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// Çok sayıda makineye seçili bir görev temizliği yapılır. Sıra: bilgisayarları seç →
/// görevleri tara → aynı göreve sahip makineleri görmek için görevleri listeden seç →
/// onaylayıp sil. Yalnızca çevrimiçi bilgisayarlar yanıt verir; kapalı makineler
/// listeye girmez. Erişim için agents.manage yetkisi gerekir.
/// </summary>
[Route("/toplu-gorev-temizligi")]
[TopluGorevTemizligi.SunucuEtkilesimliAttribute]
public class TopluGorevTemizligi : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Only OnInitializedAsync uses LocalStorage and ApiClient. Hub carries both the outgoing
    /// requests and the incoming task lists and command results.
    /// </summary>
    [Inject] private LocalStorageService LocalStorage { get; set; } = null!;
    [Inject] private BildirimService Bildirim { get; set; } = null!;
    [Inject] private AuthStateService Auth { get; set; } = null!;
    [Inject] private HubConnectionService Hub { get; set; } = null!;
    [Inject] private ServerApiClient ApiClient { get; set; } = null!;

    /// <summary>
    /// Gives the page the interactive server render mode, which the click handlers and the
    /// hub-driven re-renders depend on.
    /// </summary>
    private sealed class SunucuEtkilesimliAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    /// <summary>
    /// One element of the "api/Agents" response. A Status of 0 makes the agent show as offline in
    /// the picker, and MachineName gives the readable label for an agent ID.
    /// </summary>
    private sealed class AjanDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public string DomainName { get; set; } = "";
        public string TesisAdi { get; set; } = "";
        public int Status { get; set; }
    }

    /// <summary>
    /// One task as sent by an agent in the hub JSON. Property names are matched case-insensitively.
    /// Name is both the grouping key and the value passed back in the delete command.
    /// </summary>
    private sealed class GorevJson
    {
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// Keeps the full agent list after initialization so MakineAdi can turn agent IDs into machine
    /// names in the result table.
    /// </summary>
    private List<AjanDto> _ajanlar = new();
    private List<ComputerPicker.PickerItem> _pickerItems = new();
    private List<string> _pickerDomains = new();
    /// <summary>
    /// Holds the agent IDs to scan. SecimTamam replaces the whole set, and GorevlerGeldi ignores
    /// replies from agents that are not in it.
    /// </summary>
    private HashSet<string> _secilenAjanlar = new();
    /// <summary>
    /// While true, the ComputerPicker dialog is rendered.
    /// </summary>
    private bool _secimAcik;

    // ---- Görev tarama ----
    private bool _tarama;
    /// <summary>
    /// Set only when the wait in Tara has ended. It separates "scanned, nothing found" from "not
    /// scanned yet", and it makes late replies regroup at once.
    /// </summary>
    private bool _taramaBitti;
    /// <summary>
    /// Counts distinct agents that answered the current scan. It drives the progress bar and the
    /// "Taranıyor..." label.
    /// </summary>
    private int _yanitVeren;
    /// <summary>
    /// The scan always waits this many seconds after the last request, even when every machine has
    /// already answered.
    /// </summary>
    private const int _beklemeSaniye = 25;
    /// <summary>
    /// Records which agents have answered, so a second reply from the same agent does not increase
    /// _yanitVeren.
    /// </summary>
    private readonly HashSet<string> _yanitVerenAjanlar = new();
    // Aynı göreve sahip makineleri gruplamak için ajan başına görev listesi.
    private readonly Dictionary<string, List<GorevJson>> _makineGorevleri = new();
    /// <summary>
    /// Guards _yanitVeren, _yanitVerenAjanlar, _makineGorevleri, _sonuclar and _sonucGorunum, which
    /// both hub event handlers and UI methods touch.
    /// </summary>
    private readonly object _kilit = new();

    // Tüm makinelerdeki tüm görev adları (benzersiz) ve aynı göreve sahip makineler.
    private List<GorevSatiri> _gorevler = new();
    /// <summary>
    /// Stores the exact Ad strings of GorevSatiri rows. Sil and SilmeyiOnayla match rows against
    /// these names.
    /// </summary>
    private readonly HashSet<string> _secilenGorevler = new(); // bu listedeki ADLAR
    /// <summary>
    /// When false, FiltreliGorevler hides rows whose name starts with "\Microsoft\".
    /// </summary>
    private bool _windowsGorevleri;
    private string _arama = "";
    private bool _onayAcik;
    /// <summary>
    /// True while Sil is sending commands. It disables the delete button so a second run cannot
    /// start.
    /// </summary>
    private bool _siliniyor;
    /// <summary>
    /// Computed in SilmeyiOnayla and reused by the confirmation dialog and by the notification at
    /// the end of Sil.
    /// </summary>
    private int _silinecekToplam;

    /// <summary>
    /// One row per distinct task name. Komut and Etkin come from the first machine that reported
    /// that name. Makineler lists the agent IDs in the order their replies were grouped.
    /// </summary>
    private sealed class GorevSatiri
    {
        public string Ad { get; set; } = "";
        public string Komut { get; set; } = "";
        public bool Etkin { get; set; }
        public bool SistemGorevi { get; set; }
        public List<string> Makineler { get; set; } = new();
    }

    // Silme sonuçları geldikçe burada birikir.
    private readonly List<SonucSatiri> _sonuclar = new();
    /// <summary>
    /// The list the renderer actually loops over. SonucEkle replaces it with a fresh copy under the
    /// lock, so rendering never walks a list that is being appended to.
    /// </summary>
    private List<SonucSatiri> _sonucGorunum = new();

    /// <summary>
    /// One line of the result table. Basarili picks the green or red text color.
    /// </summary>
    private sealed class SonucSatiri
    {
        public string Makine { get; set; } = "";
        public string Gorev { get; set; } = "";
        public string Mesaj { get; set; } = "";
        public bool Basarili { get; set; }
    }

    /// <summary>
    /// Builds the markup by hand. Each sequence number belongs to one call site, so the renderer
    /// can match elements between renders. The task card, the result card, the picker and the
    /// confirmation dialog each appear only when their own state calls for them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
        {
            baslik.AddMarkupContent(2, "Makinelerdeki Görevleri Temizle - ");
            baslik.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();

        // Without the permission, only the page title and a short message are rendered.
        // OnInitializedAsync makes the same check and returns early.
        if (!Auth.HasPermission("agents.manage"))
        {
            builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı kullanma yetkiniz yok.</div>");
            return;
        }

        // ---- Sayfa başlığı ----
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "me-page-header");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "me-page-title");
        builder.AddMarkupContent(10, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><circle cx=\"12\" cy=\"12\" r=\"10\"></circle><polyline points=\"12 6 12 12 16 14\"></polyline></svg>\n            Makinelerdeki Görevleri Temizle\n        \n            ");
        builder.OpenComponent<SayfaNotu>(11);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(not =>
        {
            not.AddMarkupContent(13, "\n                Seçtiğiniz bilgisayarlardaki zamanlanmış görevleri tarar, ");
            not.AddMarkupContent(14, "<b>aynı görevin kaç makinede</b>\n\n                bulunduğunu gösterir ve seçtiklerinizi hepsinden birden siler. OneDrive gibi kullanıcı\n\n                başına görev oluşturan uygulamaların biriken kayıtları için kullanılır.<br>\n\n                Tarama yalnızca ");
            not.AddMarkupContent(15, "<b>çevrimiçi</b> bilgisayarlardan yanıt alır; kapalı olanlar listeye girmez.\n            ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n\n");

        // ---- 1. Bilgisayarlar ----
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "card");
        builder.AddAttribute(19, "style", "margin-bottom:16px;");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "card-header");
        builder.AddAttribute(22, "style", "display:flex; justify-content:space-between; align-items:center;");
        builder.OpenElement(23, "h3");
        builder.AddAttribute(24, "class", "card-title");
        builder.AddContent(25, "1. Bilgisayarlar (");
        // The count is read at render time, so it changes as soon as SecimTamam replaces the set.
        builder.AddContent(26, _secilenAjanlar.Count);
        builder.AddMarkupContent(27, " seçili)");
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n        ");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "style", "display:flex; gap:8px;");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "class", "btn btn-sm btn-secondary");
        // Only opens the picker. The selection itself changes in SecimTamam or stays as it is on
        // cancel.
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _secimAcik = true; }));
        builder.AddMarkupContent(34, "Bilgisayar seç");
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n            ");
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "btn btn-sm btn-primary");
        // Disabled with no selection and during a scan, so Tara cannot start a second scan that
        // would clear the first one's state halfway.
        builder.AddAttribute(38, "disabled", _secilenAjanlar.Count == 0 || _tarama);
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Tara));
        // During a scan the label shows answered and selected counts, for example "Taranıyor...
        // (3/8)".
        builder.AddContent(40, _tarama ? $"Taranıyor... ({_yanitVeren}/{_secilenAjanlar.Count})" : "Görevleri tara");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        if (_tarama)
        {
            // Integer percentage of answered machines. For example, 3 of 8 gives 300 / 8 = 37. The
            // zero check avoids dividing by zero.
            var yuzde = _secilenAjanlar.Count > 0 ? _yanitVeren * 100 / _secilenAjanlar.Count : 0;
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "style", "padding:0 16px 14px;");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "style", "height:6px; background:var(--bg-secondary); border-radius:3px; overflow:hidden;");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "style", "height:100%; width:" + yuzde + "%; background:var(--accent);");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n            ");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "style", "font-size:.78rem; color:var(--text-muted); margin-top:6px;");
            builder.AddMarkupContent(50, "\n                Yanıt vermeyenler kapalı olabilir; tarama ");
            builder.AddContent(51, _beklemeSaniye);
            builder.AddMarkupContent(52, " saniye sonra kendiliğinden biter.\n            ");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // ---- 2. Bulunan görevler ----
        if (_gorevler.Count > 0)
        {
            // This card appears only once grouping has produced at least one row. Otherwise, after
            // a finished scan, the else branch shows the "nothing found" message.
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "card");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "card-header");
            builder.AddAttribute(57, "style", "display:flex; justify-content:space-between; align-items:center; flex-wrap:wrap; gap:8px;");
            builder.OpenElement(58, "h3");
            builder.AddAttribute(59, "class", "card-title");
            builder.AddMarkupContent(60, "2. Bulunan görevler (");
            // FiltreliGorevler builds a new filtered and sorted list on each access. Here, in the
            // button label and in the loop it is computed again.
            builder.AddContent(61, FiltreliGorevler.Count);
            builder.AddContent(62, ")");
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n            ");
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "style", "display:flex; gap:10px; align-items:center; flex-wrap:wrap;");
            builder.OpenElement(66, "input");
            builder.AddAttribute(67, "type", "text");
            builder.AddAttribute(68, "class", "form-input liste-arama");
            builder.AddAttribute(69, "placeholder", "Görev adı ara (örn. OneDrive)");
            builder.AddAttribute(70, "value", _arama);
            // Updates _arama on every keystroke. The next render re-filters the list through
            // FiltreliGorevler.
            builder.AddAttribute(71, "oninput", EventCallback.Factory.CreateBinder(this, (string? deger) => { _arama = deger!; }, _arama));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n                ");
            builder.OpenElement(73, "label");
            builder.AddAttribute(74, "style", "display:flex; align-items:center; gap:6px; font-size:.8rem;");
            builder.OpenElement(75, "input");
            builder.AddAttribute(76, "type", "checkbox");
            builder.AddAttribute(77, "checked", _windowsGorevleri);
            // Toggles whether Windows' own tasks are listed. The selection in _secilenGorevler is
            // not changed by this.
            builder.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder(this, (bool deger) => { _windowsGorevleri = deger; }, _windowsGorevleri));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(79, "\n                    Windows'un kendi görevlerini de göster\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(80, "\n                ");
            builder.OpenElement(81, "button");
            builder.AddAttribute(82, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TumGorevleriSec));
            // Uses the same count test as TumGorevleriSec. It compares counts, not membership, so
            // names selected outside the current filter also count toward "all selected".
            builder.AddContent(84, _secilenGorevler.Count >= FiltreliGorevler.Count && FiltreliGorevler.Count > 0 ? "Seçimi temizle" : "Listedekilerin tümünü seç");
            builder.CloseElement();
            builder.AddMarkupContent(85, "\n                ");
            builder.OpenElement(86, "button");
            builder.AddAttribute(87, "class", "btn btn-sm");
            builder.AddAttribute(88, "style", "background:var(--danger-fill); color:#fff;");
            // Disabled when nothing is selected or while Sil is running.
            builder.AddAttribute(89, "disabled", _secilenGorevler.Count == 0 || _siliniyor);
            builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SilmeyiOnayla));
            builder.AddMarkupContent(91, "\n                    Seçilenleri sil (");
            builder.AddContent(92, _secilenGorevler.Count);
            builder.AddMarkupContent(93, ")\n                ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(94, "\n\n        ");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "style", "padding:0 16px 10px; font-size:.78rem; color:var(--text-muted);");
            builder.AddMarkupContent(97, "\n            Yanıt veren bilgisayar: ");
            builder.OpenElement(98, "b");
            builder.AddContent(99, _yanitVeren);
            builder.CloseElement();
            builder.AddMarkupContent(100, " &nbsp;|&nbsp;\n            Windows'un kendi görevleri (");
            builder.AddMarkupContent(101, "<code>\\Microsoft\\...</code>) varsayılan olarak gizlenir;\n            onları silmek sistemi bozabilir.\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(102, "\n\n        ");
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "style", "overflow-x:auto; max-height:520px;");
            builder.OpenElement(105, "table");
            builder.AddAttribute(106, "class", "data-table");
            builder.AddMarkupContent(107, "<thead><tr><th style=\"width:36px;\"></th>\n                        <th>Görev</th><th>Makine</th><th>Çalıştırdığı komut</th><th>Durum</th></tr></thead>\n                ");
            builder.OpenElement(108, "tbody");
            foreach (var satir in FiltreliGorevler)
            {
                // Copies the name into a local variable so each row's change handler keeps its own
                // task name.
                var ad = satir.Ad;
                builder.OpenElement(109, "tr");
                builder.OpenElement(110, "td");
                builder.OpenElement(111, "input");
                builder.AddAttribute(112, "type", "checkbox");
                builder.AddAttribute(113, "checked", _secilenGorevler.Contains(ad));
                // A checkbox change delivers a boolean in e.Value. A null value is treated as
                // unchecked.
                builder.AddAttribute(114, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => GorevSecimi(ad, ((bool?)e.Value).GetValueOrDefault())));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n                            ");
                builder.OpenElement(116, "td");
                builder.AddAttribute(117, "style", "font-size:.82rem;");
                builder.AddContent(118, satir.Ad);
                if (satir.SistemGorevi)
                    builder.AddMarkupContent(119, "<span class=\"badge\" style=\"background:#f59e0b22; color:var(--warning-text); margin-left:6px;\">Windows</span>");
                builder.CloseElement();
                builder.AddMarkupContent(120, "\n                            ");
                builder.OpenElement(121, "td");
                builder.OpenElement(122, "b");
                // This column shows how many machines have the task, not their names.
                builder.AddContent(123, satir.Makineler.Count);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(124, "\n                            ");
                builder.OpenElement(125, "td");
                builder.AddAttribute(126, "style", "font-size:.76rem; color:var(--text-secondary); max-width:340px; overflow:hidden; text-overflow:ellipsis; white-space:nowrap;");
                builder.AddContent(127, satir.Komut);
                builder.CloseElement();
                builder.AddMarkupContent(128, "\n                            ");
                builder.OpenElement(129, "td");
                builder.AddAttribute(130, "style", "font-size:.78rem;");
                builder.AddContent(131, satir.Etkin ? "Etkin" : "Devre dışı");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_taramaBitti)
        {
            // Shown only after a finished scan that produced no rows. This includes the case where
            // no machine answered, which shows "0 makine yanıt verdi".
            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "class", "card");
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "style", "padding:24px; text-align:center; color:var(--text-secondary); font-size:.85rem;");
            builder.AddMarkupContent(136, "\n            Yanıt veren bilgisayarlarda görev bulunamadı (");
            builder.AddContent(137, _yanitVeren);
            builder.AddMarkupContent(138, " makine yanıt verdi).\n        ");
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---- Silme sonucu ----
        if (_sonucGorunum.Count > 0)
        {
            // Shown once SonucEkle has added at least one line, whether a send failure or an
            // agent's reply.
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "card");
            builder.AddAttribute(141, "style", "margin-top:16px;");
            builder.AddMarkupContent(142, "<div class=\"card-header\"><h3 class=\"card-title\">Silme sonucu</h3></div>\n        ");
            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "style", "max-height:320px; overflow-y:auto;");
            builder.OpenElement(145, "table");
            builder.AddAttribute(146, "class", "data-table");
            builder.AddAttribute(147, "data-arama", "acik");
            builder.AddMarkupContent(148, "<thead><tr><th>Bilgisayar</th><th>Görev</th><th>Sonuç</th></tr></thead>\n                ");
            builder.OpenElement(149, "tbody");
            foreach (var sonuc in _sonucGorunum)
            {
                builder.OpenElement(150, "tr");
                builder.OpenElement(151, "td");
                // Shows the machine name that MakineAdi resolved, or the agent ID if no name was
                // found.
                builder.OpenComponent<MakineAdi>(152);
                builder.AddComponentParameter(153, "Ad", sonuc.Makine);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(154, "\n                            ");
                builder.OpenElement(155, "td");
                builder.AddAttribute(156, "style", "font-size:.8rem;");
                builder.AddContent(157, sonuc.Gorev);
                builder.CloseElement();
                builder.AddMarkupContent(158, "\n                            ");
                builder.OpenElement(159, "td");
                // Success lines are green and failure lines are red, according to the keyword test
                // in SilmeSonucu or a send exception in Sil.
                builder.AddAttribute(160, "style", "font-size:.8rem; color:" + (sonuc.Basarili ? "#16a34a" : "#dc2626"));
                builder.AddContent(161, sonuc.Mesaj);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---- Bilgisayar seçici ----
        if (_secimAcik)
        {
            // The picker gets the items and domains built in OnInitializedAsync plus the current
            // selection. Confirming hands a new set to SecimTamam.
            builder.OpenComponent<ComputerPicker>(162);
            builder.AddComponentParameter(163, "Title", "Görevleri taranacak bilgisayarları seçin");
            builder.AddComponentParameter(164, "Items", _pickerItems);
            builder.AddComponentParameter(165, "Domains", _pickerDomains);
            builder.AddComponentParameter(166, "PreSelected", _secilenAjanlar);
            builder.AddComponentParameter(167, "ShowStatusFilter", true);
            // PickerTesisler recomputes the facility list on every render while the picker is
            // open.
            builder.AddComponentParameter(168, "Tesisler", PickerTesisler());
            builder.AddComponentParameter(169, "OnConfirm", EventCallback.Factory.Create<HashSet<string>>(this, SecimTamam));
            builder.AddComponentParameter(170, "OnCancel", EventCallback.Factory.Create(this, () => { _secimAcik = false; }));
            builder.CloseComponent();
        }

        // ---- Silme onayı ----
        if (_onayAcik)
        {
            // A full-screen overlay. Its numbers were fixed by SilmeyiOnayla when it opened.
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "style", "position:fixed; inset:0; background:#0008; display:flex; align-items:center; justify-content:center; z-index:1000;");
            builder.OpenElement(173, "div");
            builder.AddAttribute(174, "class", "card");
            builder.AddAttribute(175, "style", "max-width:520px; padding:22px;");
            builder.OpenElement(176, "h3");
            builder.AddAttribute(177, "style", "margin:0 0 12px; font-size:.95rem;");
            // Counts (name, machine) pairs, not distinct tasks. The paragraph below shows both
            // numbers.
            builder.AddContent(178, _silinecekToplam);
            builder.AddMarkupContent(179, " görev silinecek");
            builder.CloseElement();
            builder.AddMarkupContent(180, "\n            ");
            builder.OpenElement(181, "p");
            builder.AddAttribute(182, "style", "color:var(--text-secondary); font-size:.85rem; line-height:1.6;");
            builder.AddContent(183, _secilenGorevler.Count);
            builder.AddMarkupContent(184, " farklı görev, toplam ");
            builder.OpenElement(185, "b");
            builder.AddContent(186, _silinecekToplam);
            builder.CloseElement();
            builder.AddMarkupContent(187, " bilgisayarda silinecek.\n                Bu işlem geri alınamaz; silinen görev yeniden oluşturulmadıkça çalışmaz.\n");
            // Warns when any selected name belongs to a row flagged as a Windows task, even if the
            // current filter hides that row.
            if (_secilenGorevler.Any(a => _gorevler.Any(g => g.Ad == a && g.SistemGorevi)))
            {
                builder.AddMarkupContent(188, "<br>\n                    ");
                builder.AddMarkupContent(189, "<b style=\"color:var(--danger-text);\">Seçiminizde Windows'un kendi görevleri var.</b>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(190, "\n            ");
            builder.OpenElement(191, "div");
            builder.AddAttribute(192, "style", "display:flex; gap:8px; justify-content:flex-end;");
            builder.OpenElement(193, "button");
            builder.AddAttribute(194, "class", "btn btn-sm btn-secondary");
            // Closes the dialog only. The selection and _silinecekToplam stay as they are.
            builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _onayAcik = false; }));
            builder.AddMarkupContent(196, "Vazgeç");
            builder.CloseElement();
            builder.AddMarkupContent(197, "\n                ");
            builder.OpenElement(198, "button");
            builder.AddAttribute(199, "class", "btn btn-sm");
            builder.AddAttribute(200, "style", "background:var(--danger-fill); color:#fff;");
            // Sil closes the dialog itself before it starts sending.
            builder.AddAttribute(201, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Sil));
            builder.AddContent(202, "Sil");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>Silme geri bildirimi; geldiği anda görünüme katılır.</summary>
    private void SonucEkle(SonucSatiri satir)
    {
        // Called from the SilmeSonucu hub callback and from Sil's failure path, so it appends
        // under the lock. It then publishes a new copy for rendering.
        lock (_kilit)
        {
            _sonuclar.Add(satir);
            _sonucGorunum = _sonuclar.ToList();
        }
    }

    /// <summary>Listelenen (filtrelenmiş) görevler.</summary>
    private List<GorevSatiri> FiltreliGorevler
    {
        get
        {
            // Starts from every grouped row. Each filter narrows the sequence before the final
            // sort.
            IEnumerable<GorevSatiri> e = _gorevler;
            // Varsayılan: Windows'un kendi görevleri gizli (OneDrive temizliği esas).
            if (!_windowsGorevleri)
                e = e.Where(g => !g.SistemGorevi);
            // The trimmed search text is passed to AramaMetni.Icerir for each row name. Blank or
            // whitespace-only input turns the filter off.
            if (!string.IsNullOrWhiteSpace(_arama))
                e = e.Where(g => AramaMetni.Icerir(g.Ad, _arama.Trim()));
            // Sorts by machine count, highest first, then by name. For example, A on 3 machines, B
            // on 5 and C on 3 come out as B, A, C.
            return e.OrderByDescending(g => g.Makineler.Count).ThenBy(g => g.Ad).ToList();
        }
    }

    /// <summary>
    /// Runs once per page instance and sets up everything the scan and delete steps need.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Without the permission nothing is loaded and no hub events are subscribed.
        if (!Auth.HasPermission("agents.manage")) return;
        // The handlers are attached before ConnectAsync, so replies that arrive right after
        // connecting are not missed.
        Hub.OnScheduledTasksReceived += GorevlerGeldi;
        Hub.OnScheduledTaskCommandResult += SilmeSonucu;
        await Hub.ConnectAsync();
        try
        {
            var http = ApiClient.Create();
            // A null response body leaves an empty agent list, and then both the picker and the
            // handed-over selection are empty.
            _ajanlar = await http.GetFromJsonAsync<List<AjanDto>>("api/Agents") ?? new();

            // Devredilen seçimden yalnızca hâlâ kayıtlı olan ajanlar alınır.
            var kaydedilen = await LocalStorage.GetAsync("mk_gorev_temizlik_secim");
            // A handed-over selection is a comma-separated ID list. Empty entries are dropped and
            // only IDs of currently listed agents are kept. For example, "a,,b,x" with no agent
            // "x" gives {a, b}.
            if (!string.IsNullOrWhiteSpace(kaydedilen))
            {
                var idler = kaydedilen.Split(',', StringSplitOptions.RemoveEmptyEntries);
                var mevcut = _ajanlar.Select(a => a.AgentId).ToHashSet();
                _secilenAjanlar = idler.Where(mevcut.Contains).ToHashSet();
                // The key is removed after reading, so the handover applies to one visit only.
                await LocalStorage.RemoveAsync("mk_gorev_temizlik_secim");
                if (_secilenAjanlar.Count > 0)
                    Bildirim.Basari($"{_secilenAjanlar.Count} bilgisayar seçimi devralındı. \"Görevleri tara\" ile başlayın.");
            }

            // One picker item per agent. The IP is joined with the facility name when there is
            // one, and any Status other than 0 counts as online.
            _pickerItems = _ajanlar.Select(a => new ComputerPicker.PickerItem
            {
                Id = a.AgentId,
                Name = a.MachineName,
                Subtitle = string.IsNullOrEmpty(a.TesisAdi) ? a.IpAddress : $"{a.IpAddress} · {a.TesisAdi}",
                Group = a.DomainName,
                HasAgent = true,
                Facility = a.TesisAdi ?? "",
                IsOnline = a.Status != 0
            }).ToList();
            // The picker's domain list holds distinct, non-empty domain names in sorted order.
            _pickerDomains = _ajanlar.Select(a => a.DomainName)
                .Where(d => !string.IsNullOrEmpty(d)).Distinct().OrderBy(d => d).ToList();
        }
        catch (Exception ex) { Bildirim.Hata(HataCevirici.Turkce(ex)); }
    }

    /// <summary>
    /// Takes the picker's set as the new selection. Tasks found by an earlier scan stay listed
    /// until the next scan.
    /// </summary>
    private void SecimTamam(HashSet<string> secilenler)
    {
        _secilenAjanlar = secilenler;
        _secimAcik = false;
    }

    // ------------------------------------------------------------------ Tarama

    private async Task Tara()
    {
        // A scan resets all earlier results, sends a request to each selected agent, waits a fixed
        // time and then groups whatever has arrived.
        _tarama = true;
        _taramaBitti = false;
        // Counters, replies and delete results are reset under the lock, because hub callbacks
        // write to the same collections.
        lock (_kilit)
        {
            _yanitVeren = 0; _yanitVerenAjanlar.Clear();
            _makineGorevleri.Clear(); _sonuclar.Clear(); _sonucGorunum = new();
        }
        // Clearing the selected names here keeps stale names from an earlier scan out of the new
        // selection.
        _gorevler.Clear();
        _secilenGorevler.Clear();
        // Renders at once so the progress bar and the disabled button appear before the requests
        // go out.
        StateHasChanged();

        // Requests go one at a time with a 40 ms gap. A failed request only skips that machine.
        // For example, 50 agents take about 2 s to send before the 25 s wait starts.
        foreach (var id in _secilenAjanlar)
        {
            try { await Hub.RequestScheduledTasks(id); } catch { /* sonraki makineye geç */ }
            await Task.Delay(40); // bilgisayarları sırayla yormamak için
        }

        // The wait does not end early when all machines have answered. Replies that come after it
        // are handled by GorevlerGeldi, which regroups them.
        await Task.Delay(TimeSpan.FromSeconds(_beklemeSaniye));
        _tarama = false;
        _taramaBitti = true;
        // Groups the replies that arrived during the wait. _taramaBitti is already true, so later
        // replies trigger their own regrouping.
        GorevleriTopla();
        // The method continues after awaits, so the re-render is routed through InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Hub callback for one agent's task list, given as a JSON array of GorevJson.
    /// </summary>
    private void GorevlerGeldi(string agentId, string json)
    {
        // Replies from agents outside the current selection are dropped, for example those from
        // machines removed in the picker.
        if (!_secilenAjanlar.Contains(agentId)) return;
        try
        {
            // A JSON literal null deserializes to an empty list. That agent still counts as having
            // answered, with no tasks.
            var liste = JsonSerializer.Deserialize<List<GorevJson>>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
            lock (_kilit)
            {
                // A newer reply from the same agent replaces its earlier list. The counter only
                // increases on the first reply.
                _makineGorevleri[agentId] = liste;
                if (_yanitVerenAjanlar.Add(agentId)) _yanitVeren++;
            }
            // Tarama bitmiş ve görevler zaten topluyken gecikmiş bir yanıt gelirse
            // listeye geç yansısın.
            if (_taramaBitti) GorevleriTopla();
        }
        catch { /* bozuk yanıt atlanır */ }
        // Always requests a re-render, even after malformed JSON, so the progress display stays
        // current.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>Toplanan görevleri benzersiz ada göre grupla; makine listesini doldur.
    /// Hem tarama bitince hem de taramadan sonra gelen gecikmiş yanıtta çağrılır.</summary>
    private void GorevleriTopla()
    {
        // The case-insensitive key merges names that differ only in letter case. The first
        // spelling seen becomes the row's Ad.
        var harita = new Dictionary<string, GorevSatiri>(StringComparer.OrdinalIgnoreCase);
        List<KeyValuePair<string, List<GorevJson>>> anlik;
        // Copies the replies under the lock, so grouping can run outside it while hub callbacks
        // keep writing.
        lock (_kilit) { anlik = _makineGorevleri.ToList(); }
        foreach (var (ajanId, liste) in anlik)
        {
            foreach (var gorev in liste)
            {
                // Tasks with a blank name are skipped, since the name is the only key for grouping
                // and deleting.
                if (string.IsNullOrWhiteSpace(gorev.Name)) continue;
                if (!harita.TryGetValue(gorev.Name, out var satir))
                {
                    satir = new GorevSatiri
                    {
                        Ad = gorev.Name,
                        Komut = gorev.Command,
                        Etkin = gorev.Enabled,
                        SistemGorevi = gorev.Name.StartsWith("\\Microsoft\\", StringComparison.OrdinalIgnoreCase)
                    };
                    // The first machine to report a name decides the row's command, enabled state
                    // and Windows flag.
                    harita[gorev.Name] = satir;
                }
                // Adds this agent to the row, so a name seen on three agents ends up with three
                // IDs.
                satir.Makineler.Add(ajanId);
            }
        }
        // Replaces the whole row list. Selected names in _secilenGorevler are kept as they are.
        _gorevler = harita.Values.ToList();
    }

    /// <summary>
    /// Handles one row's checkbox. Adding a name that is already there, or removing one that is
    /// missing, changes nothing.
    /// </summary>
    private void GorevSecimi(string ad, bool secili)
    {
        if (secili) _secilenGorevler.Add(ad);
        else _secilenGorevler.Remove(ad);
    }

    /// <summary>
    /// Works as a toggle over the rows visible right now. With 4 visible and 4 or more selected, it
    /// clears the whole selection. With 2 selected, it adds all 4 visible names.
    /// </summary>
    private void TumGorevleriSec()
    {
        var liste = FiltreliGorevler;
        // Filtrelenmiş listenin tamamı seçiliyse seçimi temizle.
        if (liste.Count > 0 && _secilenGorevler.Count >= liste.Count) { _secilenGorevler.Clear(); return; }
        foreach (var g in liste) _secilenGorevler.Add(g.Ad);
    }

    // ------------------------------------------------------------------- Silme

    private void SilmeyiOnayla()
    {
        // Toplam silinecek = seçili görevlerin (ad, makine) çiftleri toplamı.
        _silinecekToplam = _gorevler
            .Where(g => _secilenGorevler.Contains(g.Ad))
            .Sum(g => g.Makineler.Count);
        // The total is summed over all grouped rows, not only the filtered ones. For example,
        // selected A on 3 machines and B on 2 give 5.
        _onayAcik = true;
    }

    /// <summary>
    /// Sends the deletes one pair at a time. Successful replies arrive later through SilmeSonucu.
    /// </summary>
    private async Task Sil()
    {
        _onayAcik = false;
        _siliniyor = true;
        // Clears the collected results. The table keeps its old lines until the next SonucEkle
        // call publishes a new copy.
        _sonuclar.Clear();
        StateHasChanged();

        // Uses the full grouped list, so selected names hidden by the current filter are deleted
        // too.
        var secilen = _gorevler.Where(g => _secilenGorevler.Contains(g.Ad)).ToList();
        foreach (var gorev in secilen)
        {
            // Each machine in the row gets its own command carrying the task name exactly as
            // grouped.
            foreach (var ajanId in gorev.Makineler)
            {
                // Only a failure to send is recorded here. The agent's own answer comes later
                // through the hub event.
                try { await Hub.ScheduledTaskCommand(ajanId, gorev.Ad, "delete"); }
                catch (Exception ex) { SonucEkle(new() { Makine = MakineAdi(ajanId), Gorev = gorev.Ad, Mesaj = HataCevirici.Turkce(ex), Basarili = false }); }
                // A 120 ms gap between commands. For example, 5 pairs take at least 600 ms to
                // send.
                await Task.Delay(120);
            }
        }
        _siliniyor = false;
        // Reports the count fixed at confirmation as the number of commands sent, whether or not
        // some sends failed.
        Bildirim.Basari($"{_silinecekToplam} silme komutu gönderildi. Sonuçlar aşağıda listeleniyor.");
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Hub callback for a scheduled task command result. Replies to commands other than "delete"
    /// are ignored.
    /// </summary>
    private void SilmeSonucu(string agentId, string command, string result)
    {
        if (!string.Equals(command, "delete", StringComparison.OrdinalIgnoreCase)) return;
        // Success is inferred from the text. Any of "hata", "error" or "bulunamad" in any letter
        // case marks a failure. For example, "Görev bulunamadı" is shown as a failure.
        var basarili = !result.Contains("hata", StringComparison.OrdinalIgnoreCase)
                    && !result.Contains("error", StringComparison.OrdinalIgnoreCase)
                    && !result.Contains("bulunamad", StringComparison.OrdinalIgnoreCase);
        // The event carries no task name, so every reply line shows "(silme)" in the task column.
        SonucEkle(new() { Makine = MakineAdi(agentId), Gorev = "(silme)", Mesaj = result, Basarili = basarili });
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Looks up the machine name in the loaded agent list. An unknown ID is shown as it is.
    /// </summary>
    private string MakineAdi(string ajanId) =>
        _ajanlar.FirstOrDefault(a => a.AgentId == ajanId)?.MachineName ?? ajanId;

    /// <summary>
    /// Detaches both hub handlers, so the hub stops calling into the page once it is disposed.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Hub.OnScheduledTasksReceived -= GorevlerGeldi;
        Hub.OnScheduledTaskCommandResult -= SilmeSonucu;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Distinct facility names from the picker items, compared without case, with empty values
    /// dropped, sorted by the current culture.
    /// </summary>
    private List<string> PickerTesisler() => _pickerItems.Select(i => i.Facility)
        .Where(t => !string.IsNullOrEmpty(t)).Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(t => t, StringComparer.CurrentCulture)
        .ToList();
}
