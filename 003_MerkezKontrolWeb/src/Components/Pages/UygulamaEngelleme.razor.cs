/*
 * Renders and drives a management page for program-blocking rules, the computer groups those rules
 * target, and a paged log of blocked launch attempts, all fetched from and saved to the server's
 * api/UygulamaEngel endpoints. Yukle fills the shared lists (rules, groups, facilities, scope
 * flag). BuildRenderTree draws the active tab and any open modal from those fields. Event handlers
 * change the fields, call the API and reload. One computer-picker component serves two purposes:
 * choosing a rule's target computers and setting a group's members. _pickerGrup tells PickerOnay
 * which of the two to apply. Viewing needs the "appblock.view" permission; every edit button also
 * needs "appblock.manage".
 */
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components.Pages;

/// <summary>
/// The route makes the page reachable at this path. The nested SunucuModuAttribute fixes its render
/// mode to interactive server, so clicks and changes run these handlers on the server.
/// </summary>
[Route("/uygulama-engelleme")]
[UygulamaEngelleme.SunucuModuAttribute]
public class UygulamaEngelleme : ComponentBase
{
    /// <summary>
    /// Injected by the framework before OnInitializedAsync runs. The null-forgiving initialisers
    /// only silence nullability warnings until injection sets the real instances.
    /// </summary>
    [Inject] private BildirimService Bildirim { get; set; } = null!;
    [Inject] private AuthStateService Auth { get; set; } = null!;
    [Inject] private ServerApiClient ApiClient { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Re-evaluated on every access. Each render therefore reflects the current permission set when
    /// deciding whether to draw the create, edit, toggle and delete buttons.
    /// </summary>
    private bool Yonetebilir => Auth.HasPermission("appblock.manage");

    // Sekmeler
    private string _sekme = "kurallar"; // kurallar | gruplar | olaylar

    /// <summary>
    /// Refilled by Yukle after every successful change. The groups tab also reads it to show which
    /// rules use each group and to warn before a group is deleted.
    /// </summary>
    private List<KuralDto> _kurallar = new();
    private List<GrupDto> _gruplar = new();
    /// <summary>
    /// Set from the scope endpoint and treated as false when that call fails. When false, both save
    /// handlers refuse to save a rule or group without a facility, and new forms preselect the
    /// first facility.
    /// </summary>
    private bool _sinirsiz;
    /// <summary>
    /// Disables the Refresh button while Yukle is in flight.
    /// </summary>
    private bool _yukleniyor;
    /// <summary>
    /// Shared by the rule and group save buttons, so one disabled flag covers whichever modal is
    /// open.
    /// </summary>
    private bool _kaydediliyor;

    // Kural düzenleme formu
    private bool _kuralAcik;
    /// <summary>
    /// Null while creating a rule. Kaydet uses it to choose between a POST to the collection and a
    /// PUT to api/UygulamaEngel/{id}.
    /// </summary>
    private int? _duzenlenenId;
    private string _ad = "";
    /// <summary>
    /// Raw newline-separated text from the textarea. It is sent as-is on save; only validation and
    /// the preset merge split it through UygulamaEngelKurallari.Bol.
    /// </summary>
    private string _programlar = "";
    private string _paketler = "";
    /// <summary>
    /// When true, Kaydet sends empty target group and computer lists, but still sends the excluded
    /// groups.
    /// </summary>
    private bool _tumu;
    /// <summary>
    /// Null means no facility chosen. Kaydet accepts that only when _sinirsiz is true.
    /// </summary>
    private int? _tesisId;
    /// <summary>
    /// GrupSecimi receives this set itself, so ticking a checkbox changes the set directly without
    /// any copy-back step.
    /// </summary>
    private HashSet<int> _hedefGruplar = new();
    private HashSet<int> _haricGruplar = new();
    /// <summary>
    /// Holds agent ids, not machine names, compared case-insensitively. PickerOnay replaces it with
    /// whatever set the picker confirms.
    /// </summary>
    private HashSet<string> _hedefMakineler = new(StringComparer.OrdinalIgnoreCase);
    private string _mesaj = "";
    private bool _etkin = true;
    private List<TesisDto> _tesisler = new();

    // Durum modali
    private bool _durumAcik;
    /// <summary>
    /// Title shown in the status modal; it is the name of the rule whose status was requested.
    /// </summary>
    private string _durumBaslik = "";
    /// <summary>
    /// Null means the status request has not finished. The modal shows a loading line until DurumAc
    /// assigns the response.
    /// </summary>
    private DurumYanitDto? _durum;

    // --- Görünüm -------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title through the framework's PageTitle component. The fixed
        // sequence numbers here and below let the renderer diff frames between renders.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Uygulama Engelleme - Talvirio")));
        builder.CloseComponent();

        // Without view permission the page renders only this message and returns. No tabs, tables
        // or modals are built, though Yukle still ran during initialisation.
        if (!Auth.HasPermission("appblock.view"))
        {
            builder.AddMarkupContent(3, @"<div style=""padding:40px; text-align:center; color:var(--text-secondary);"">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }

        // Başlık
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "me-page-header");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "me-page-title");
        builder.AddMarkupContent(9, @"<svg width=""22"" height=""22"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2""><rect x=""3"" y=""4"" width=""18"" height=""16"" rx=""2""></rect><circle cx=""12"" cy=""12"" r=""4""></circle><path d=""M9.2 14.8l5.6-5.6""></path></svg> Uygulama Engelleme ");
        // SayfaNotu receives a fixed markup block as its child content; this is the help text
        // explaining how rules, groups and Store packages behave.
        builder.OpenComponent<SayfaNotu>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(12,
            @"Bilgisayarda <b>kurulu olan</b> bir programın çalıştırılmasını engeller; program kaldırılmaz.
Kullanıcı programı açmaya çalıştığında <b>""kurum tarafından engellenmiştir""</b> mesajını görür.<br>
Kural <b>tüm bilgisayarlara</b>, bu ekranın <b>Gruplar</b> sekmesindeki gruplara
ya da <b>seçili bilgisayarlara</b> uygulanır; istenirse bir grup hariç tutulur. Gruplar yalnızca
uygulama engellemede kullanılır; İnternet Erişim Kuralları'nın gruplarından bağımsızdır.<br>
Masaüstü programı dosya adıyla yazılır (örn. <b>winword.exe</b>). Adı değiştirilmiş kopyalar da,
dosyanın özgün adına bakılarak kapatılır. <b>Microsoft Store uygulamaları</b> paket adıyla yazılır
(örn. <b>SpotifyAB.SpotifyMusic</b>) ve açıldıkları anda kapatılır.<br>
Komut istemi ve PowerShell gibi Windows'un kendi işlerinde kullandığı programlar yalnızca
<b>kullanıcılar</b> için kapatılır. Windows'un çalışması için gerekli programlar engellenemez;
Windows Server bilgisayarlara uygulanmaz.")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "style", "display:flex; gap:8px;");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "btn btn-sm btn-secondary");
        // Refresh re-runs the same Yukle used at start-up. That also reloads the event log when
        // that tab is active.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yukle));
        builder.AddAttribute(18, "disabled", _yukleniyor);
        builder.AddContent(19, "Yenile");
        builder.CloseElement();
        // The primary header button follows the active tab: the groups tab gets "Yeni Grup", and
        // the rules and events tabs both get "Yeni Kural".
        if (Yonetebilir && _sekme == "gruplar")
        {
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "btn btn-sm btn-primary");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GrupAc(null)));
            builder.AddContent(23, "Yeni Grup");
            builder.CloseElement();
        }
        else if (Yonetebilir)
        {
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "class", "btn btn-sm btn-primary");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KuralAc(null)));
            builder.AddContent(27, "Yeni Kural");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Sekme düğmeleri
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "me-tabs");
        builder.AddAttribute(30, "style", "margin-bottom:12px;");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "class", "me-tab " + (_sekme == "kurallar" ? "active" : ""));
        // The tab handlers only change _sekme. The framework re-renders after an EventCallback
        // completes, so no explicit StateHasChanged is needed.
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _sekme = "kurallar"; }));
        // Tab labels show the counts of the currently loaded lists, so they update after each
        // Yukle.
        builder.AddContent(34, $"Kurallar ({_kurallar.Count})");
        builder.CloseElement();
        builder.AddMarkupContent(35, " ");
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "me-tab " + (_sekme == "gruplar" ? "active" : ""));
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _sekme = "gruplar"; }));
        builder.AddContent(39, $"Gruplar ({_gruplar.Count})");
        builder.CloseElement();
        builder.AddMarkupContent(40, " ");
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "class", "me-tab " + (_sekme == "olaylar" ? "active" : ""));
        // Unlike the other two tabs, the events tab fetches its data when opened, because events
        // are not part of Yukle's initial load.
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OlaylarSekmesi));
        builder.AddContent(44, "Engellenen Denemeler");
        builder.CloseElement();
        builder.CloseElement();

        // Any _sekme value other than the rules and groups tabs falls through to the events branch
        // below.
        if (_sekme == "kurallar")
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "card");
            if (_kurallar.Count == 0)
            {
                builder.AddMarkupContent(47, @"<div style=""padding:20px; color:var(--text-muted); font-size:.85rem;"">
                Henüz kural yok — hiçbir program engellenmiyor. ""Yeni Kural"" ile engellenecek programları ve
                hangi bilgisayarlara uygulanacağını belirleyin.
            </div>");
            }
            else
            {
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "style", "overflow-x:auto;");
                builder.OpenElement(50, "table");
                builder.AddAttribute(51, "class", "table data-table");
                builder.AddMarkupContent(52, @"<thead><tr><th>KURAL</th><th>PROGRAMLAR</th><th>HEDEF</th><th>TESİS</th><th>DURUM</th><th>SON DEĞİŞİKLİK</th><th style=""width:250px;""></th></tr></thead>");
                builder.OpenElement(53, "tbody");
                // Sequence numbers inside the loop repeat on each iteration, as the renderer
                // expects for one source position. Rows have no key, so they are matched by
                // position when the list changes.
                foreach (var k in _kurallar)
                {
                    builder.OpenElement(54, "tr");

                    builder.OpenElement(55, "td");
                    builder.OpenElement(56, "b");
                    builder.AddContent(57, k.Ad);
                    builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(k.Mesaj))
                    {
                        builder.OpenElement(58, "div");
                        builder.AddAttribute(59, "style", "font-size:.75rem; color:var(--text-muted);");
                        builder.AddContent(60, "Mesaj: " + k.Mesaj);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.OpenElement(61, "td");
                    builder.OpenElement(62, "div");
                    builder.AddAttribute(63, "style", "display:flex; flex-wrap:wrap; gap:4px; max-width:320px;");
                    // At most eight program badges are shown, plus one overflow badge. For
                    // example, 11 programs give eight names and a "+3" badge.
                    foreach (var p in k.Programlar.Take(8))
                    {
                        builder.OpenElement(64, "span");
                        builder.AddAttribute(65, "class", "badge badge-secondary");
                        // The tooltip is filled only for programs that
                        // UygulamaEngelKurallari.YalnizcaKullaniciMi flags; all others get an
                        // empty title.
                        builder.AddAttribute(66, "title", UygulamaEngelKurallari.YalnizcaKullaniciMi(p) ? "Yalnızca kullanıcılar için kapatılır" : "");
                        builder.AddContent(67, p);
                        builder.CloseElement();
                    }
                    if (k.Programlar.Count > 8)
                    {
                        builder.OpenElement(68, "span");
                        builder.AddAttribute(69, "class", "badge badge-secondary");
                        builder.AddContent(70, "+" + (k.Programlar.Count - 8));
                        builder.CloseElement();
                    }
                    // Store packages are capped at six badges. For example, 9 packages show six
                    // badges and "+3 Store".
                    foreach (var paket in k.Paketler.Take(6))
                    {
                        builder.OpenElement(71, "span");
                        builder.AddAttribute(72, "class", "badge badge-info");
                        builder.AddAttribute(73, "title", "Microsoft Store uygulaması");
                        builder.AddContent(74, "Store: " + paket);
                        builder.CloseElement();
                    }
                    if (k.Paketler.Count > 6)
                    {
                        builder.OpenElement(75, "span");
                        builder.AddAttribute(76, "class", "badge badge-info");
                        builder.AddContent(77, "+" + (k.Paketler.Count - 6) + " Store");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(78, "td");
                    builder.AddAttribute(79, "style", "font-size:.82rem;");
                    // HedefMetni turns the rule's target fields into one line of text; excluded
                    // groups are added beneath it as a separate muted line.
                    builder.AddContent(80, HedefMetni(k));
                    if (k.HaricGrupAdlari.Count > 0)
                    {
                        builder.OpenElement(81, "div");
                        builder.AddAttribute(82, "style", "font-size:.75rem; color:var(--text-muted);");
                        builder.AddContent(83, "Hariç: " + string.Join(", ", k.HaricGrupAdlari));
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.OpenElement(84, "td");
                    builder.AddAttribute(85, "style", "font-size:.82rem;");
                    // An empty facility name is shown as applying to all facilities.
                    builder.AddContent(86, string.IsNullOrEmpty(k.TesisAdi) ? "Tüm tesisler" : k.TesisAdi);
                    builder.CloseElement();

                    builder.OpenElement(87, "td");
                    if (k.Etkin)
                        builder.AddMarkupContent(88, @"<span class=""badge badge-success"">Açık</span>");
                    else
                        builder.AddMarkupContent(89, @"<span class=""badge badge-secondary"">Kapalı</span>");
                    builder.CloseElement();

                    builder.OpenElement(90, "td");
                    builder.AddAttribute(91, "style", "font-size:.78rem; color:var(--text-muted);");
                    // The last-change cell prefers the update time and author, falling back to the
                    // creation values when no update was recorded.
                    builder.AddContent(92, Saat.Bicim(k.UpdatedAt ?? k.CreatedAt));
                    builder.AddMarkupContent(93, "<br>");
                    builder.AddContent(94, string.IsNullOrEmpty(k.UpdatedBy) ? k.CreatedBy : k.UpdatedBy);
                    builder.CloseElement();

                    builder.OpenElement(95, "td");
                    builder.OpenElement(96, "button");
                    builder.AddAttribute(97, "class", "btn btn-sm btn-secondary");
                    // Each foreach iteration has its own k, so every row's buttons call their
                    // handler with that row's rule.
                    builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DurumAc(k)));
                    builder.AddContent(99, "Bilgisayar Durumu");
                    builder.CloseElement();
                    // Toggle, edit and delete appear only with manage permission; the status
                    // button is available to anyone who can view.
                    if (Yonetebilir)
                    {
                        builder.OpenElement(100, "button");
                        builder.AddAttribute(101, "class", "btn btn-sm btn-secondary");
                        builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AcKapat(k)));
                        builder.AddContent(103, k.Etkin ? "Kapat" : "Aç");
                        builder.CloseElement();
                        builder.AddMarkupContent(104, " ");
                        builder.OpenElement(105, "button");
                        builder.AddAttribute(106, "class", "btn btn-sm btn-secondary");
                        builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KuralAc(k)));
                        builder.AddContent(108, "Düzenle");
                        builder.CloseElement();
                        builder.AddMarkupContent(109, " ");
                        builder.OpenElement(110, "button");
                        builder.AddAttribute(111, "class", "btn btn-sm btn-danger");
                        builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Sil(k)));
                        builder.AddContent(113, "Sil");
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
        }
        else if (_sekme == "gruplar")
        {
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "card");
            if (_gruplar.Count == 0)
            {
                builder.AddMarkupContent(116, @"<div style=""padding:20px; color:var(--text-muted); font-size:.85rem;"">
                Henüz grup yok. Aynı kuralı birden çok bilgisayara uygulamak için bir grup oluşturun
                (örn. ""Poliklinik bilgisayarları"") ve bilgisayarlarını seçin; kuralda bu grubu hedef ya da hariç
                olarak kullanın. Bu gruplar yalnızca uygulama engellemede geçerlidir.
            </div>");
            }
            else
            {
                builder.OpenElement(117, "div");
                builder.AddAttribute(118, "style", "overflow-x:auto;");
                builder.OpenElement(119, "table");
                builder.AddAttribute(120, "class", "table data-table");
                builder.AddMarkupContent(121, @"<thead><tr><th>GRUP</th><th>TESİS</th><th>BİLGİSAYARLAR</th><th>KULLANAN KURALLAR</th><th>SON DEĞİŞİKLİK</th><th style=""width:260px;""></th></tr></thead>");
                builder.OpenElement(122, "tbody");
                foreach (var g in _gruplar)
                {
                    // Usage is computed in the browser from the loaded rules. A group counts as
                    // used when a rule targets it or excludes it, and the names are listed in rule
                    // order.
                    var kullananlar = _kurallar
                        .Where(k => k.HedefGruplar.Contains(g.Id) || k.HaricGruplar.Contains(g.Id))
                        .Select(k => k.Ad).ToList();
                    builder.OpenElement(123, "tr");

                    builder.OpenElement(124, "td");
                    builder.OpenElement(125, "b");
                    builder.AddContent(126, g.Ad);
                    builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(g.Aciklama))
                    {
                        builder.OpenElement(127, "div");
                        builder.AddAttribute(128, "style", "font-size:.75rem; color:var(--text-muted);");
                        builder.AddContent(129, g.Aciklama);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.OpenElement(130, "td");
                    builder.AddAttribute(131, "style", "font-size:.82rem;");
                    builder.AddContent(132, string.IsNullOrEmpty(g.TesisAdi) ? "Tüm tesisler" : g.TesisAdi);
                    builder.CloseElement();

                    builder.OpenElement(133, "td");
                    builder.AddAttribute(134, "style", "font-size:.82rem;");
                    builder.OpenElement(135, "b");
                    // The count comes from the server's Uye field, while the names below come from
                    // the Uyeler list. The two are displayed independently.
                    builder.AddContent(136, g.Uye);
                    builder.CloseElement();
                    builder.AddMarkupContent(137, " bilgisayar\n");
                    if (g.Uyeler.Count > 0)
                    {
                        builder.OpenElement(138, "div");
                        builder.AddAttribute(139, "style", "font-size:.75rem; color:var(--text-muted);");
                        // At most four member names are listed, then a remainder. For example, six
                        // members show four names followed by " ve 2 diğer".
                        builder.AddContent(140, string.Join(", ", g.Uyeler.Take(4).Select(u => u.Ad)));
                        builder.AddContent(141, g.Uyeler.Count > 4 ? $" ve {g.Uyeler.Count - 4} diğer" : "");
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.OpenElement(142, "td");
                    builder.AddAttribute(143, "style", "font-size:.82rem;");
                    builder.AddContent(144, kullananlar.Count == 0 ? "—" : string.Join(", ", kullananlar));
                    builder.CloseElement();

                    builder.OpenElement(145, "td");
                    builder.AddAttribute(146, "style", "font-size:.78rem; color:var(--text-muted);");
                    builder.AddContent(147, Saat.Bicim(g.UpdatedAt ?? g.CreatedAt));
                    builder.AddMarkupContent(148, "<br>");
                    builder.AddContent(149, string.IsNullOrEmpty(g.UpdatedBy) ? g.CreatedBy : g.UpdatedBy);
                    builder.CloseElement();

                    builder.OpenElement(150, "td");
                    if (Yonetebilir)
                    {
                        builder.OpenElement(151, "button");
                        builder.AddAttribute(152, "class", "btn btn-sm btn-secondary");
                        builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GrupUyeleriAc(g)));
                        // Disabled while AjanlariYukle is fetching the computer list, so a second
                        // click cannot start a parallel load.
                        builder.AddAttribute(154, "disabled", _pickerYukleniyor);
                        builder.AddContent(155, "Bilgisayarları Seç");
                        builder.CloseElement();
                        builder.AddMarkupContent(156, " ");
                        builder.OpenElement(157, "button");
                        builder.AddAttribute(158, "class", "btn btn-sm btn-secondary");
                        builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GrupAc(g)));
                        builder.AddContent(160, "Düzenle");
                        builder.CloseElement();
                        builder.AddMarkupContent(161, " ");
                        builder.OpenElement(162, "button");
                        builder.AddAttribute(163, "class", "btn btn-sm btn-danger");
                        builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GrupSil(g)));
                        builder.AddContent(165, "Sil");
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
        }
        else
        {
            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "card");
            builder.OpenElement(168, "div");
            builder.AddAttribute(169, "class", "card-header");
            builder.AddAttribute(170, "style", "display:flex; gap:8px; flex-wrap:wrap; align-items:center;");
            builder.OpenElement(171, "input");
            builder.AddAttribute(172, "type", "text");
            builder.AddAttribute(173, "class", "form-input liste-arama");
            builder.AddAttribute(174, "placeholder", "Bilgisayar, kullanıcı ya da program ara...");
            // The search box uses onchange, so the query fires when the input is committed (blur
            // or Enter), not on every keystroke.
            builder.AddAttribute(175, "value", _olayAra);
            builder.AddAttribute(176, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OlayAraDegisti));
            builder.CloseElement();
            builder.OpenElement(177, "select");
            builder.AddAttribute(178, "class", "form-input liste-filtre");
            // The selected range comes from _olayGun; only the four listed day values can be
            // chosen here.
            builder.AddAttribute(179, "value", _olayGun);
            builder.AddAttribute(180, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OlayGunDegisti));
            builder.AddMarkupContent(181, @"<option value=""1"">Son 24 saat</option><option value=""7"">Son 7 gün</option><option value=""30"">Son 30 gün</option><option value=""90"">Son 90 gün</option>");
            builder.CloseElement();
            builder.OpenElement(182, "span");
            builder.AddAttribute(183, "style", "font-size:.8rem; color:var(--text-muted);");
            // Shows 0 until the first event response arrives.
            builder.AddContent(184, (_olaylar?.Toplam ?? 0) + " kayıt");
            builder.CloseElement();
            builder.CloseElement();

            // _olaylar stays null until a fetch succeeds; a failed first fetch therefore leaves
            // the loading text in place.
            if (_olaylar == null)
            {
                builder.AddMarkupContent(185, @"<div style=""padding:20px; color:var(--text-muted); font-size:.85rem;"">Yükleniyor...</div>");
            }
            else if (_olaylar.Kayitlar.Count == 0)
            {
                builder.AddMarkupContent(186, @"<div style=""padding:20px; color:var(--text-muted); font-size:.85rem;"">
                Bu aralıkta engellenen bir deneme yok. Kullanıcı engelli bir programı açmaya çalıştığında
                burada bilgisayar, kullanıcı ve program adıyla görünür.
            </div>");
            }
            else
            {
                builder.OpenElement(187, "div");
                builder.AddAttribute(188, "style", "overflow-x:auto;");
                builder.OpenElement(189, "table");
                builder.AddAttribute(190, "class", "table data-table");
                // The table is tagged data-sayfalama="kapali"; paging for this list is driven by
                // the server-backed buttons below.
                builder.AddAttribute(191, "data-sayfalama", "kapali");
                builder.AddMarkupContent(192, "<thead><tr><th>ZAMAN</th><th>BİLGİSAYAR</th><th>KULLANICI</th><th>PROGRAM</th><th>NE OLDU</th></tr></thead>");
                builder.OpenElement(193, "tbody");
                foreach (var o in _olaylar.Kayitlar)
                {
                    builder.OpenElement(194, "tr");
                    builder.OpenElement(195, "td");
                    builder.AddAttribute(196, "style", "font-size:.8rem;");
                    builder.AddContent(197, Saat.Bicim(o.CreatedAt));
                    builder.CloseElement();
                    builder.OpenElement(198, "td");
                    builder.OpenComponent<MakineAdi>(199);
                    builder.AddComponentParameter(200, "Ad", o.MachineName);
                    builder.AddComponentParameter(201, "AgentId", o.AgentId);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.OpenElement(202, "td");
                    builder.AddContent(203, string.IsNullOrEmpty(o.Kullanici) ? "—" : o.Kullanici);
                    builder.CloseElement();
                    builder.OpenElement(204, "td");
                    builder.OpenElement(205, "b");
                    builder.AddContent(206, o.Program);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(207, "td");
                    // Only the "sonlandirildi" method is shown as closed after starting. Any other
                    // value, including empty, is shown as blocked before opening.
                    if (o.Yontem == "sonlandirildi")
                        builder.AddMarkupContent(208, @"<span class=""badge badge-warning"" title=""Program açıldı ve hemen kapatıldı"">Kapatıldı</span>");
                    else
                        builder.AddMarkupContent(209, @"<span class=""badge badge-danger"" title=""Program hiç açılmadı, kullanıcıya mesaj gösterildi"">Engellendi</span>");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The pager appears only when there are more records than one page holds. For
                // example, Toplam 120 and Boyut 50 give Ceiling(2.4) = 3 pages.
                if (_olaylar.Toplam > _olaylar.Boyut)
                {
                    var sayfaSayisi = (int)Math.Ceiling((double)_olaylar.Toplam / _olaylar.Boyut);
                    builder.OpenElement(210, "div");
                    builder.AddAttribute(211, "style", "display:flex; gap:8px; align-items:center; justify-content:flex-end; padding:10px 12px;");
                    builder.OpenElement(212, "button");
                    builder.AddAttribute(213, "class", "btn btn-sm btn-secondary");
                    // Previous is disabled on page 1, and Next on the last page, so OlaySayfa is
                    // not asked for pages outside 1..sayfaSayisi from these buttons.
                    builder.AddAttribute(214, "disabled", _olaySayfa <= 1);
                    // The lambda reads _olaySayfa when clicked, not when rendered, so it steps
                    // from the current page.
                    builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OlaySayfa(_olaySayfa - 1)));
                    builder.AddContent(216, "Önceki");
                    builder.CloseElement();
                    builder.OpenElement(217, "span");
                    builder.AddAttribute(218, "style", "font-size:.82rem;");
                    builder.AddContent(219, $"{_olaySayfa} / {sayfaSayisi}");
                    builder.CloseElement();
                    builder.OpenElement(220, "button");
                    builder.AddAttribute(221, "class", "btn btn-sm btn-secondary");
                    builder.AddAttribute(222, "disabled", _olaySayfa >= sayfaSayisi);
                    builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OlaySayfa(_olaySayfa + 1)));
                    builder.AddContent(224, "Sonraki");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        // Bilgisayar durumu modali
        if (_durumAcik)
        {
            // The status modal is drawn on a fixed full-screen backdrop. It is closed only by the
            // Kapat button or by DurumAc failing.
            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "modal-backdrop");
            builder.AddAttribute(227, "style", "position:fixed; inset:0; background:rgba(0,0,0,.5); z-index:1000; display:flex; align-items:center; justify-content:center;");
            builder.OpenElement(228, "div");
            builder.AddAttribute(229, "class", "card");
            builder.AddAttribute(230, "style", "width:720px; max-width:94vw; max-height:88vh; overflow:auto;");
            builder.OpenElement(231, "div");
            builder.AddAttribute(232, "class", "card-header");
            builder.OpenElement(233, "h3");
            builder.AddAttribute(234, "class", "card-title");
            builder.AddContent(235, "Bilgisayar durumu — " + _durumBaslik);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(236, "div");
            builder.AddAttribute(237, "style", "padding:0 16px 14px;");
            // Three states: null is still loading; Toplam 0 means the rule reaches no computer;
            // anything else shows the summary badges and per-computer table.
            if (_durum == null)
            {
                builder.AddMarkupContent(238, @"<div style=""color:var(--text-muted); font-size:.85rem;"">Yükleniyor...</div>");
            }
            else if (_durum.Toplam == 0)
            {
                builder.AddMarkupContent(239, @"<div style=""color:var(--text-muted); font-size:.85rem;"">Bu kural şu anda hiçbir bilgisayara uygulanmıyor (hedef grup boş ya da seçili bilgisayar yok).</div>");
            }
            else
            {
                builder.OpenElement(240, "div");
                builder.AddAttribute(241, "style", "display:flex; gap:8px; flex-wrap:wrap; margin-bottom:10px;");
                // One badge per status code in Ozet, in the dictionary's enumeration order, then a
                // total badge.
                foreach (var oz in _durum.Ozet)
                {
                    builder.OpenElement(242, "span");
                    builder.AddAttribute(243, "class", "badge " + DurumRozet(oz.Key));
                    builder.AddContent(244, DurumAdi(oz.Key) + ": " + oz.Value);
                    builder.CloseElement();
                }
                builder.OpenElement(245, "span");
                builder.AddAttribute(246, "class", "badge badge-secondary");
                builder.AddContent(247, "Toplam: " + _durum.Toplam);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(248, "table");
                builder.AddAttribute(249, "class", "table");
                builder.AddAttribute(250, "style", "font-size:.85rem;");
                builder.AddMarkupContent(251, @"<thead><tr><th>BİLGİSAYAR</th><th style=""width:130px;"">DURUM</th><th>AÇIKLAMA</th><th style=""width:130px;"">BİLDİRİM</th></tr></thead>");
                builder.OpenElement(252, "tbody");
                foreach (var m in _durum.Makineler)
                {
                    builder.OpenElement(253, "tr");
                    builder.OpenElement(254, "td");
                    builder.OpenComponent<MakineAdi>(255);
                    builder.AddComponentParameter(256, "Ad", m.MachineName);
                    builder.AddComponentParameter(257, "AgentId", m.AgentId);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.OpenElement(258, "td");
                    builder.OpenElement(259, "span");
                    builder.AddAttribute(260, "class", "badge " + DurumRozet(m.Durum));
                    builder.AddContent(261, DurumAdi(m.Durum));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(262, "td");
                    builder.AddAttribute(263, "style", "color:var(--text-muted);");
                    // A per-computer error text takes priority over the generic description for
                    // its status code.
                    builder.AddContent(264, string.IsNullOrWhiteSpace(m.Hata) ? DurumAciklama(m.Durum) : m.Hata);
                    builder.CloseElement();
                    builder.OpenElement(265, "td");
                    builder.AddAttribute(266, "style", "color:var(--text-muted); font-size:.78rem;");
                    builder.AddContent(267, Saat.Bicim(m.Zaman));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(268, "div");
            builder.AddAttribute(269, "style", "padding:0 16px 16px; display:flex; justify-content:flex-end;");
            builder.OpenElement(270, "button");
            builder.AddAttribute(271, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(272, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _durumAcik = false; }));
            builder.AddContent(273, "Kapat");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Kural düzenleme modali
        if (_kuralAcik)
        {
            // The rule editor reads and writes the form fields that KuralAc filled; nothing
            // reaches the server until Kaydet.
            builder.OpenElement(274, "div");
            builder.AddAttribute(275, "class", "modal-backdrop");
            builder.AddAttribute(276, "style", "position:fixed; inset:0; background:rgba(0,0,0,.5); z-index:1000; display:flex; align-items:center; justify-content:center;");
            builder.OpenElement(277, "div");
            builder.AddAttribute(278, "class", "card");
            builder.AddAttribute(279, "style", "width:640px; max-width:94vw; max-height:90vh; overflow:auto;");
            builder.OpenElement(280, "div");
            builder.AddAttribute(281, "class", "card-header");
            builder.OpenElement(282, "h3");
            builder.AddAttribute(283, "class", "card-title");
            builder.AddContent(284, _duzenlenenId == null ? "Yeni Kural" : "Kuralı Düzenle");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(285, "div");
            builder.AddAttribute(286, "style", "padding:16px;");

            builder.OpenElement(287, "div");
            builder.AddAttribute(288, "class", "form-group");
            builder.AddMarkupContent(289, @"<label class=""form-label"">Kural adı</label>");
            builder.OpenElement(290, "input");
            builder.AddAttribute(291, "class", "form-input");
            // Inputs here are one-way: value renders the field, and onchange copies the committed
            // text back, turning null into an empty string.
            builder.AddAttribute(292, "value", _ad);
            builder.AddAttribute(293, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _ad = e.Value?.ToString() ?? ""; }));
            builder.AddAttribute(294, "placeholder", "Örn. Ofis programları kapalı");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(295, "div");
            builder.AddAttribute(296, "class", "form-group");
            builder.AddMarkupContent(297, @"<label class=""form-label"">Engellenecek programlar</label>");
            builder.OpenElement(298, "textarea");
            builder.AddAttribute(299, "class", "form-input");
            builder.AddAttribute(300, "rows", "5");
            builder.AddAttribute(301, "value", _programlar);
            builder.AddAttribute(302, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _programlar = e.Value?.ToString() ?? ""; }));
            builder.AddAttribute(303, "placeholder", "Her satıra bir program: winword.exe");
            builder.CloseElement();
            builder.AddMarkupContent(304, @"<div style=""font-size:.78rem; color:var(--text-muted); margin-top:4px;"">
                        Yalnızca dosya adı yazın (klasör yolu gerekmez); "".exe"" yazılmazsa eklenir. Hazır listeler:
                    </div>");
            builder.OpenElement(305, "div");
            builder.AddAttribute(306, "style", "display:flex; flex-wrap:wrap; gap:6px; margin-top:6px;");
            // Preset buttons append their programs to the textarea text through HazirEkle; they do
            // not replace it.
            foreach (var h in HazirListeler)
            {
                builder.OpenElement(307, "button");
                builder.AddAttribute(308, "type", "button");
                builder.AddAttribute(309, "class", "btn btn-sm btn-secondary");
                // h is a fresh variable per iteration, so each button adds its own preset.
                builder.AddAttribute(310, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HazirEkle(h.Programlar)));
                builder.AddContent(311, "+ " + h.Etiket);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(312, "div");
            builder.AddAttribute(313, "class", "form-group");
            builder.AddMarkupContent(314, @"<label class=""form-label"">Engellenecek Microsoft Store uygulamaları <span style=""font-weight:400; font-size:.78rem; color:var(--text-muted);"">(isteğe bağlı)</span></label>");
            builder.OpenElement(315, "textarea");
            builder.AddAttribute(316, "class", "form-input");
            builder.AddAttribute(317, "rows", "3");
            builder.AddAttribute(318, "value", _paketler);
            builder.AddAttribute(319, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _paketler = e.Value?.ToString() ?? ""; }));
            builder.AddAttribute(320, "placeholder", "Her satıra bir paket adı: SpotifyAB.SpotifyMusic");
            builder.CloseElement();
            builder.AddMarkupContent(321, @"<div style=""font-size:.78rem; color:var(--text-muted); margin-top:4px;"">
                        Store uygulamaları paket adıyla yazılır. Bir uygulamanın paket adını, o bilgisayarda PowerShell'de
                        <code>Get-AppxPackage | Select Name</code> komutuyla görebilirsiniz. Hazır listeler:
                    </div>");
            builder.OpenElement(322, "div");
            builder.AddAttribute(323, "style", "display:flex; flex-wrap:wrap; gap:6px; margin-top:6px;");
            // Same pattern as the program presets, but merged into the package text through
            // HazirStoreEkle.
            foreach (var h in HazirStore)
            {
                builder.OpenElement(324, "button");
                builder.AddAttribute(325, "type", "button");
                builder.AddAttribute(326, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(327, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HazirStoreEkle(h.Paketler)));
                builder.AddContent(328, "+ " + h.Etiket);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(329, "div");
            builder.AddAttribute(330, "class", "form-group");
            builder.AddMarkupContent(331, @"<label class=""form-label"">Hedef</label>");
            builder.OpenElement(332, "div");
            builder.AddAttribute(333, "style", "display:flex; flex-direction:column; gap:6px; font-size:.88rem;");
            builder.OpenElement(334, "label");
            builder.AddAttribute(335, "style", "display:flex; gap:8px; align-items:center;");
            builder.OpenElement(336, "input");
            builder.AddAttribute(337, "type", "radio");
            builder.AddAttribute(338, "name", "uyHedef");
            // The two radios share a name, and each onchange forces _tumu to its own value, so the
            // selected radio decides the target mode.
            builder.AddAttribute(339, "checked", _tumu);
            builder.AddAttribute(340, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _tumu = true; }));
            builder.CloseElement();
            builder.AddContent(341, " Tüm bilgisayarlar");
            builder.CloseElement();
            builder.OpenElement(342, "label");
            builder.AddAttribute(343, "style", "display:flex; gap:8px; align-items:center;");
            builder.OpenElement(344, "input");
            builder.AddAttribute(345, "type", "radio");
            builder.AddAttribute(346, "name", "uyHedef");
            builder.AddAttribute(347, "checked", !_tumu);
            builder.AddAttribute(348, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _tumu = false; }));
            builder.CloseElement();
            builder.AddContent(349, " Seçili gruplar ve bilgisayarlar");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Group and computer targeting are shown only in selective mode. Excluded groups stay
            // visible in both modes.
            if (!_tumu)
            {
                builder.OpenElement(350, "div");
                builder.AddAttribute(351, "class", "form-group");
                builder.AddMarkupContent(352, @"<label class=""form-label"">Gruplar</label>");
                // GrupSecimi is handed the target set, so the checkboxes below edit _hedefGruplar
                // directly.
                builder.AddContent(353, GrupSecimi(_hedefGruplar));
                builder.CloseElement();
                builder.OpenElement(354, "div");
                builder.AddAttribute(355, "class", "form-group");
                builder.AddMarkupContent(356, @"<label class=""form-label"">Bilgisayarlar</label>");
                builder.OpenElement(357, "div");
                builder.AddAttribute(358, "style", "display:flex; gap:8px; align-items:center; flex-wrap:wrap;");
                builder.OpenElement(359, "button");
                builder.AddAttribute(360, "type", "button");
                builder.AddAttribute(361, "class", "btn btn-sm btn-secondary");
                // Opens the shared picker in rule mode. The label shows loading while the agent
                // list is fetched.
                builder.AddAttribute(362, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickerAc));
                builder.AddAttribute(363, "disabled", _pickerYukleniyor);
                builder.AddContent(364, _pickerYukleniyor ? "Yükleniyor..." : "Bilgisayar Seç");
                builder.CloseElement();
                builder.OpenElement(365, "span");
                builder.AddAttribute(366, "style", "font-size:.82rem; color:var(--text-muted);");
                // The count is of agent ids in _hedefMakineler, whether chosen now or loaded from
                // the rule.
                builder.AddContent(367, _hedefMakineler.Count + " bilgisayar seçili");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(368, "div");
            builder.AddAttribute(369, "class", "form-group");
            builder.AddMarkupContent(370, @"<label class=""form-label"">Hariç tutulan gruplar <span style=""font-weight:400; font-size:.78rem; color:var(--text-muted);"">(bu gruplardaki bilgisayarlar kuraldan muaf)</span></label>");
            // The same checkbox fragment, handed the exclusion set instead, so a group could be
            // ticked in both lists.
            builder.AddContent(371, GrupSecimi(_haricGruplar));
            builder.CloseElement();

            builder.OpenElement(372, "div");
            builder.AddAttribute(373, "class", "form-group");
            builder.AddMarkupContent(374, @"<label class=""form-label"">Tesis</label>");
            builder.OpenElement(375, "select");
            builder.AddAttribute(376, "class", "form-input");
            // The select shows the facility id as text, or the empty option when _tesisId is null.
            builder.AddAttribute(377, "value", _tesisId?.ToString() ?? "");
            builder.AddAttribute(378, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, TesisDegisti));
            builder.OpenElement(379, "option");
            // The value attribute is added without a value, making this the empty choice; picking
            // it makes the parse in TesisDegisti fail and sets _tesisId to null.
            builder.AddAttribute(380, "value");
            // Unrestricted users see this as "all facilities"; restricted users see a prompt, and
            // Kaydet rejects the empty choice for them.
            builder.AddContent(381, _sinirsiz ? "Tüm tesisler" : "— seçin —");
            builder.CloseElement();
            foreach (var t in _tesisler)
            {
                builder.OpenElement(382, "option");
                builder.AddAttribute(383, "value", t.Id);
                builder.AddContent(384, t.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(385, @"<div style=""font-size:.78rem; color:var(--text-muted); margin-top:4px;"">
                        Tesis seçilirse kural yalnızca o tesisin bilgisayarlarına uygulanır.
                    </div>");
            builder.CloseElement();

            builder.OpenElement(386, "div");
            builder.AddAttribute(387, "class", "form-group");
            builder.AddMarkupContent(388, @"<label class=""form-label"">Kullanıcıya gösterilecek ek not <span style=""font-weight:400; font-size:.78rem; color:var(--text-muted);"">(isteğe bağlı)</span></label>");
            builder.OpenElement(389, "input");
            builder.AddAttribute(390, "class", "form-input");
            // The 300-character limit is enforced only by the browser input; Kaydet sends _mesaj
            // as it is.
            builder.AddAttribute(391, "maxlength", "300");
            builder.AddAttribute(392, "value", _mesaj);
            builder.AddAttribute(393, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _mesaj = e.Value?.ToString() ?? ""; }));
            builder.AddAttribute(394, "placeholder", "Örn. İhtiyacınız varsa Bilgi İşlem (dahili 1234) ile görüşün.");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(395, "label");
            builder.AddAttribute(396, "style", "display:flex; gap:8px; align-items:center; font-size:.88rem;");
            builder.OpenElement(397, "input");
            builder.AddAttribute(398, "type", "checkbox");
            builder.AddAttribute(399, "checked", _etkin);
            // The checkbox reports a bool in e.Value; any other value is read as unchecked.
            builder.AddAttribute(400, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _etkin = e.Value is bool b && b; }));
            builder.CloseElement();
            builder.AddContent(401, " Kural açık");
            builder.CloseElement();

            builder.CloseElement();
            builder.OpenElement(402, "div");
            builder.AddAttribute(403, "style", "padding:0 16px 16px; display:flex; gap:8px; justify-content:flex-end;");
            builder.OpenElement(404, "button");
            builder.AddAttribute(405, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(406, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _kuralAcik = false; }));
            builder.AddContent(407, "Vazgeç");
            builder.CloseElement();
            builder.OpenElement(408, "button");
            builder.AddAttribute(409, "class", "btn btn-sm btn-primary");
            // Kaydet validates, saves, closes the modal and reloads; it is disabled while a save
            // is running.
            builder.AddAttribute(410, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kaydet));
            builder.AddAttribute(411, "disabled", _kaydediliyor);
            builder.AddContent(412, _kaydediliyor ? "Kaydediliyor..." : "Kaydet");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Grup düzenleme modali
        if (_grupAcik)
        {
            // The group editor covers only name, description and facility; membership is edited
            // separately through the picker.
            builder.OpenElement(413, "div");
            builder.AddAttribute(414, "class", "modal-backdrop");
            builder.AddAttribute(415, "style", "position:fixed; inset:0; background:rgba(0,0,0,.5); z-index:1000; display:flex; align-items:center; justify-content:center;");
            builder.OpenElement(416, "div");
            builder.AddAttribute(417, "class", "card");
            builder.AddAttribute(418, "style", "width:520px; max-width:94vw; max-height:90vh; overflow:auto;");
            builder.OpenElement(419, "div");
            builder.AddAttribute(420, "class", "card-header");
            builder.OpenElement(421, "h3");
            builder.AddAttribute(422, "class", "card-title");
            builder.AddContent(423, _grupId == null ? "Yeni Grup" : "Grubu Düzenle");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(424, "div");
            builder.AddAttribute(425, "style", "padding:16px;");

            builder.OpenElement(426, "div");
            builder.AddAttribute(427, "class", "form-group");
            builder.AddMarkupContent(428, @"<label class=""form-label"">Grup adı</label>");
            builder.OpenElement(429, "input");
            builder.AddAttribute(430, "class", "form-input");
            builder.AddAttribute(431, "maxlength", "128");
            builder.AddAttribute(432, "value", _grupAd);
            builder.AddAttribute(433, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _grupAd = e.Value?.ToString() ?? ""; }));
            builder.AddAttribute(434, "placeholder", "Örn. Poliklinik bilgisayarları");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(435, "div");
            builder.AddAttribute(436, "class", "form-group");
            builder.AddMarkupContent(437, @"<label class=""form-label"">Açıklama <span style=""font-weight:400; font-size:.78rem; color:var(--text-muted);"">(isteğe bağlı)</span></label>");
            builder.OpenElement(438, "input");
            builder.AddAttribute(439, "class", "form-input");
            builder.AddAttribute(440, "maxlength", "512");
            builder.AddAttribute(441, "value", _grupAciklama);
            builder.AddAttribute(442, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _grupAciklama = e.Value?.ToString() ?? ""; }));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(443, "div");
            builder.AddAttribute(444, "class", "form-group");
            builder.AddMarkupContent(445, @"<label class=""form-label"">Tesis</label>");
            builder.OpenElement(446, "select");
            builder.AddAttribute(447, "class", "form-input");
            builder.AddAttribute(448, "value", _grupTesisId?.ToString() ?? "");
            // Parses the chosen facility id. The empty option or any non-numeric value becomes
            // null.
            builder.AddAttribute(449, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => { _grupTesisId = int.TryParse(e.Value?.ToString(), out var v) ? v : null; }));
            builder.OpenElement(450, "option");
            builder.AddAttribute(451, "value");
            builder.AddContent(452, _sinirsiz ? "Tüm tesisler" : "— seçin —");
            builder.CloseElement();
            foreach (var t in _tesisler)
            {
                builder.OpenElement(453, "option");
                builder.AddAttribute(454, "value", t.Id);
                builder.AddContent(455, t.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(456, @"<div style=""font-size:.78rem; color:var(--text-muted); margin-top:4px;"">
                        Tesis seçilirse gruba yalnızca o tesisin bilgisayarları eklenebilir.
                    </div>");
            builder.CloseElement();

            builder.CloseElement();
            builder.OpenElement(457, "div");
            builder.AddAttribute(458, "style", "padding:0 16px 16px; display:flex; gap:8px; justify-content:flex-end;");
            builder.OpenElement(459, "button");
            builder.AddAttribute(460, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(461, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _grupAcik = false; }));
            builder.AddContent(462, "Vazgeç");
            builder.CloseElement();
            builder.OpenElement(463, "button");
            builder.AddAttribute(464, "class", "btn btn-sm btn-primary");
            builder.AddAttribute(465, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GrupKaydet));
            builder.AddAttribute(466, "disabled", _kaydediliyor);
            builder.AddContent(467, _kaydediliyor ? "Kaydediliyor..." : "Kaydet");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Bilgisayar seçici
        if (_showPicker)
        {
            // One picker instance serves both modes, configured from the _picker* fields that
            // GrupUyeleriAc or PickerAc prepared.
            builder.OpenComponent<ComputerPicker>(468);
            // The title shows the group name when the picker edits a group's members, and a
            // generic prompt when it chooses rule targets.
            builder.AddComponentParameter(469, "Title", _pickerGrup == null ? "Bilgisayar seçin" : _pickerGrup.Ad + " — bilgisayarlar");
            builder.AddComponentParameter(470, "Items", _pickerGoster);
            builder.AddComponentParameter(471, "Domains", _pickerDomains);
            builder.AddComponentParameter(472, "PreSelected", _pickerSecili);
            builder.AddComponentParameter(473, "ShowStatusFilter", true);
            // The facility filter options are derived from the items shown, so a group limited to
            // one facility offers at most that facility.
            builder.AddComponentParameter(474, "Tesisler", PickerTesisler());
            // Confirmation goes to PickerOnay, which decides from _pickerGrup whether to save
            // group members or update the rule form.
            builder.AddComponentParameter(475, "OnConfirm", EventCallback.Factory.Create<HashSet<string>>(this, PickerOnay));
            builder.AddComponentParameter(476, "OnCancel", EventCallback.Factory.Create(this, () => { _showPicker = false; }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// The first render happens while this awaits, which is why empty lists and the loading flag
    /// must render correctly.
    /// </summary>
    protected override async Task OnInitializedAsync() => await Yukle();

    /// <summary>
    /// Loads everything the page needs in a fixed order: rules, groups, facilities, scope, then
    /// events when that tab is active. A rules or groups failure jumps to the outer catch, leaving
    /// lists already assigned in place. Facility and scope failures fall back to empty and false
    /// inside their own catches, so they do not abort the load.
    /// </summary>
    private async Task Yukle()
    {
        _yukleniyor = true;
        try
        {
            // Each handler asks ApiClient for a client and uses it only for its own calls.
            var http = ApiClient.Create();
            // A null JSON body becomes an empty list, so the render code can use Count without
            // null checks.
            _kurallar = await http.GetFromJsonAsync<List<KuralDto>>("api/UygulamaEngel") ?? new();
            _gruplar = await http.GetFromJsonAsync<List<GrupDto>>("api/UygulamaEngel/gruplar") ?? new();
            try
            {
                _tesisler = await http.GetFromJsonAsync<List<TesisDto>>("api/Facility") ?? new();
            }
            catch { _tesisler = new(); }
            // Kapsam: tesis kısıtlı kullanıcı yalnızca kendi tesisini görür
            try
            {
                // The scope call decides whether the user may leave the facility empty; a missing
                // or failed answer is treated as restricted.
                var kapsam = await http.GetFromJsonAsync<KapsamDto>("api/UygulamaEngel/kapsam");
                _sinirsiz = kapsam?.Sinirsiz ?? false;
            }
            catch { _sinirsiz = false; }
            // Events are not otherwise part of Yukle; refreshing them here keeps Refresh
            // meaningful on that tab.
            if (_sekme == "olaylar") await OlaylariYukle();
        }
        catch (Exception e)
        {
            // The error is shown through the notification service, with text from
            // HataCevirici.Turkce.
            Bildirim.Hata("Liste alınamadı: " + HataCevirici.Turkce(e));
        }
        finally { _yukleniyor = false; }
    }

    // --- Görünüm yardımcıları ---------------------------------------------

    private static string HedefMetni(KuralDto k)
    {
        // All-computers rules short-circuit. Otherwise group names and computers are joined with "
        // · ". For example, groups A and B plus five computers give "Gruplar: A, B · 5
        // bilgisayar". Up to three computers are listed by name, and with no targets the result is
        // "—".
        if (k.Tumu) return "Tüm bilgisayarlar";
        var parcalar = new List<string>();
        if (k.HedefGrupAdlari.Count > 0)
            parcalar.Add("Gruplar: " + string.Join(", ", k.HedefGrupAdlari));
        if (k.HedefMakineler.Count > 0)
            parcalar.Add(k.HedefMakineler.Count <= 3
                ? "Bilgisayar: " + string.Join(", ", k.HedefMakineler.Select(m => m.Ad))
                : $"{k.HedefMakineler.Count} bilgisayar");
        return parcalar.Count > 0 ? string.Join(" · ", parcalar) : "—";
    }

    /// <summary>
    /// Returns a fragment bound to whichever set is passed in, so the same code drives both target
    /// and exclusion checkboxes. Its sequence numbers start at 0 because a fragment has its own
    /// frame sequence, separate from the page's.
    /// </summary>
    private RenderFragment GrupSecimi(HashSet<int> secili) => builder =>
    {
        // With no groups loaded, the fragment shows a hint pointing to the groups tab instead of
        // an empty checkbox list.
        if (_gruplar.Count == 0)
        {
            builder.AddMarkupContent(0, @"<div style=""font-size:.8rem; color:var(--text-muted);"">
                Henüz grup yok. Gruplar bu ekranın ""Gruplar"" sekmesinden oluşturulur.
            </div>");
            return;
        }
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "style", "display:flex; flex-wrap:wrap; gap:6px 14px; font-size:.86rem;");
        foreach (var g in _gruplar)
        {
            builder.OpenElement(3, "label");
            builder.AddAttribute(4, "style", "display:flex; gap:6px; align-items:center;");
            builder.OpenElement(5, "input");
            builder.AddAttribute(6, "type", "checkbox");
            builder.AddAttribute(7, "checked", secili.Contains(g.Id));
            builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // Ticking adds the group id and unticking removes it. HashSet ignores repeated
                // adds and removals of absent ids.
                if (e.Value is bool b && b) secili.Add(g.Id); else secili.Remove(g.Id);
            }));
            builder.CloseElement();
            builder.AddContent(9, " " + g.Ad + " ");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "style", "color:var(--text-muted); font-size:.76rem;");
            // Each checkbox label shows the member count, plus the facility name when the group
            // has one, for example "(12 · facility name)".
            builder.AddContent(12, "(" + g.Uye + (string.IsNullOrEmpty(g.TesisAdi) ? "" : " · " + g.TesisAdi) + ")");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    // --- Kural -------------------------------------------------------------

    private void KuralAc(KuralDto? k)
    {
        // Fills every form field from the rule, or from new-rule defaults when k is null: not all
        // computers, enabled, empty text and sets. The lists are copied into new sets, so editing
        // does not touch the row's DTO until a save and reload.
        _duzenlenenId = k?.Id;
        _ad = k?.Ad ?? "";
        _programlar = k == null ? "" : string.Join("\n", k.Programlar);
        _paketler = k == null ? "" : string.Join("\n", k.Paketler);
        _tumu = k?.Tumu ?? false;
        // An existing rule's facility is kept when it has one. A null facility, on a new or
        // existing rule, falls back to null for unrestricted users and to the first facility for
        // restricted users.
        _tesisId = k?.FacilityId ?? (_sinirsiz ? null : _tesisler.FirstOrDefault()?.Id);
        _hedefGruplar = k?.HedefGruplar.ToHashSet() ?? new();
        _haricGruplar = k?.HaricGruplar.ToHashSet() ?? new();
        // Target computers are tracked by agent id with case-insensitive matching, the same
        // comparer the picker selection uses.
        _hedefMakineler = new HashSet<string>(k?.HedefMakineler.Select(m => m.AgentId) ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        _mesaj = k?.Mesaj ?? "";
        _etkin = k?.Etkin ?? true;
        _kuralAcik = true;
    }

    /// <summary>
    /// Each entry pairs a button label with one or more program file names joined by newlines, the
    /// separator HazirEkle splits on.
    /// </summary>
    private static readonly (string Etiket, string Programlar)[] HazirListeler =
    {
        ("Word", "winword.exe"),
        ("Excel", "excel.exe"),
        ("PowerPoint", "powerpnt.exe"),
        ("Outlook", "outlook.exe"),
        ("Chrome", "chrome.exe"),
        ("Firefox", "firefox.exe"),
        ("Edge", "msedge.exe"),
        ("Uzak masaüstü araçları", "anydesk.exe\nteamviewer.exe\nrustdesk.exe\nultraviewer.exe"),
        ("Torrent", "utorrent.exe\nbittorrent.exe\nqbittorrent.exe"),
        // Bunlar Windows'un iç işlerini yapan programlar; ajan yalnızca
        // kullanıcılar için kapatır, sistem için gerekli olan uygulanmaz.
        ("Komut istemi / PowerShell", "cmd.exe\npowershell.exe\npwsh.exe"),
        ("Kayıt defteri", "regedit.exe"),
    };

    /// <summary>
    /// Each entry pairs a button label with one or more Store package names joined by newlines,
    /// consumed by HazirStoreEkle.
    /// </summary>
    private static readonly (string Etiket, string Paketler)[] HazirStore =
    {
        ("Microsoft Store", "Microsoft.WindowsStore"),
        ("Spotify", "SpotifyAB.SpotifyMusic"),
        ("WhatsApp", "5319275A.WhatsAppDesktop"),
        ("Telegram", "TelegramMessengerLLP.TelegramDesktop"),
        ("Netflix", "4DF9E0F8.Netflix"),
        ("TikTok", "BytedancePte.Ltd.TikTok"),
        ("Instagram", "Facebook.InstagramBeta"),
        ("Prime Video", "AmazonVideo.PrimeVideo"),
        ("Disney+", "Disney.37853FC22B2CE"),
        ("Oyunlar (Xbox, Solitaire, Candy Crush)",
         "Microsoft.GamingApp\nMicrosoft.XboxApp\nMicrosoft.MicrosoftSolitaireCollection\nking.com.CandyCrushSaga\nking.com.CandyCrushSodaSaga"),
    };

    /// <summary>
    /// Splits the current text with Bol, appends each preset program not already present (compared
    /// case-insensitively), and rewrites the text one entry per line. For example, current
    /// "Chrome.exe" plus the "chrome.exe" preset stays one line. The rewritten text is whatever Bol
    /// returned plus the new entries.
    /// </summary>
    private void HazirEkle(string programlar)
    {
        var mevcut = UygulamaEngelKurallari.Bol(_programlar).ToList();
        foreach (var p in programlar.Split('\n'))
            if (!mevcut.Contains(p, StringComparer.OrdinalIgnoreCase))
                mevcut.Add(p);
        _programlar = string.Join("\n", mevcut);
    }

    /// <summary>
    /// Same merge as HazirEkle, applied to the Store package text.
    /// </summary>
    private void HazirStoreEkle(string paketler)
    {
        var mevcut = UygulamaEngelKurallari.Bol(_paketler).ToList();
        foreach (var p in paketler.Split('\n'))
            if (!mevcut.Contains(p, StringComparer.OrdinalIgnoreCase))
                mevcut.Add(p);
        _paketler = string.Join("\n", mevcut);
    }

    /// <summary>
    /// The value arrives as a string; an empty or non-numeric value clears the facility.
    /// </summary>
    private void TesisDegisti(ChangeEventArgs e)
        => _tesisId = int.TryParse(e.Value?.ToString(), out var v) ? v : null;

    /// <summary>
    /// Validation runs before anything is sent. Each program line goes through RedSebebi and each
    /// package line through PaketRedSebebi, and every non-null reason is joined into one error.
    /// Restricted users must then have a facility. Only after both checks does the request go out;
    /// success closes the modal and reloads all lists.
    /// </summary>
    private async Task Kaydet()
    {
        var hatali = UygulamaEngelKurallari.Bol(_programlar)
            .Select(UygulamaEngelKurallari.RedSebebi)
            .Concat(UygulamaEngelKurallari.Bol(_paketler)
                .Select(UygulamaEngelKurallari.PaketRedSebebi))
            .Where(s => s != null).ToList();
        if (hatali.Count > 0)
        {
            Bildirim.Hata(string.Join(" ", hatali!));
            return;
        }
        if (!_sinirsiz && _tesisId == null)
        {
            Bildirim.Hata("Tesis seçin.");
            return;
        }
        _kaydediliyor = true;
        try
        {
            // The anonymous object's property names form the JSON body. Program and package text
            // is sent raw, while target groups, computers and exclusions go as lists.
            var istek = new
            {
                ad = _ad,
                etkin = _etkin,
                programlar = _programlar,
                paketler = _paketler,
                tumu = _tumu,
                facilityId = _tesisId,
                hedefGruplar = _tumu ? new List<int>() : _hedefGruplar.ToList(),
                hedefMakineler = _tumu ? new List<string>() : _hedefMakineler.ToList(),
                haricGruplar = _haricGruplar.ToList(),
                mesaj = _mesaj,
            };
            var http = ApiClient.Create();
            // The request task is handed unawaited to ApiYanit.Dogrula, which is awaited. Any
            // exception it surfaces is shown by the catch, and the modal stays open.
            var yanit = _duzenlenenId == null
                ? http.PostAsJsonAsync("api/UygulamaEngel", istek)
                : http.PutAsJsonAsync($"api/UygulamaEngel/{_duzenlenenId}", istek);
            await ApiYanit.Dogrula(yanit);
            _kuralAcik = false;
            Bildirim.Basari("Kural kaydedildi. Bilgisayarlar en geç bir dakika içinde uygular.");
            // Reloading after the save refreshes the table, tab counts and group usage.
            await Yukle();
        }
        catch (Exception e) { Bildirim.Hata(HataCevirici.Turkce(e)); }
        finally { _kaydediliyor = false; }
    }

    /// <summary>
    /// Posts to the rule's toggle endpoint. The message is based on k.Etkin as loaded before the
    /// toggle, so an enabled rule reports being turned off.
    /// </summary>
    private async Task AcKapat(KuralDto k)
    {
        try
        {
            var http = ApiClient.Create();
            var yanit = http.PostAsync($"api/UygulamaEngel/{k.Id}/toggle", null);
            await ApiYanit.Dogrula(yanit);
            // Success messages for toggle, delete and saves are shown before the reload.
            Bildirim.Basari(k.Etkin ? "Kural kapatıldı; engel kaldırılıyor." : "Kural açıldı.");
            await Yukle();
        }
        catch (Exception e) { Bildirim.Hata(HataCevirici.Turkce(e)); }
    }

    /// <summary>
    /// Asks for confirmation through SilmeOnayi in the browser; a false answer returns without any
    /// request.
    /// </summary>
    private async Task Sil(KuralDto k)
    {
        var onay = await SilmeOnayi.SorAsync(JS, $"\"{k.Ad}\" kuralı silinsin mi?",
            "Programlar bu kuralın uygulandığı bilgisayarlarda yeniden açılabilir hale gelir.", "Evet, sil");
        if (!onay) return;
        try
        {
            var http = ApiClient.Create();
            var yanit = http.DeleteAsync($"api/UygulamaEngel/{k.Id}");
            await ApiYanit.Dogrula(yanit);
            Bildirim.Basari("Kural silindi.");
            await Yukle();
        }
        catch (Exception e) { Bildirim.Hata(HataCevirici.Turkce(e)); }
    }

    /// <summary>Hedef bilgisayarlar kuraldan haberdar mı.</summary>
    private async Task DurumAc(KuralDto k)
    {
        // Clearing _durum and opening the modal before the await lets the first render show the
        // loading line for this rule, not the previous rule's data.
        _durumBaslik = k.Ad;
        _durum = null;
        _durumAcik = true;
        try
        {
            var http = ApiClient.Create();
            _durum = await http.GetFromJsonAsync<DurumYanitDto>($"api/UygulamaEngel/{k.Id}/durum");
        }
        catch (Exception e)
        {
            Bildirim.Hata(HataCevirici.Turkce(e));
            // On failure the modal closes, so it is not left stuck on the loading text.
            _durumAcik = false;
        }
    }

    /// <summary>
    /// Known status codes map to display names; an unknown code is shown as received.
    /// </summary>
    private static string DurumAdi(string d) => d switch
    {
        "uygulandi" => "Uygulandı",
        "bekliyor" => "Bekliyor",
        "cevrimdisi" => "Çevrimdışı",
        "bildirmedi" => "Bildirmedi",
        "hata" => "Hata",
        "kapali" => "Kural kapalı",
        _ => d,
    };

    /// <summary>
    /// Only applied and error get their own colours, offline and disabled share grey, and pending,
    /// not-reported and unknown codes fall to the warning colour.
    /// </summary>
    private static string DurumRozet(string d) => d switch
    {
        "uygulandi" => "badge-success",
        "hata" => "badge-danger",
        "cevrimdisi" or "kapali" => "badge-secondary",
        _ => "badge-warning",
    };

    /// <summary>
    /// "hata" has no entry here and gets an empty text; its explanation comes from the per-computer
    /// Hata field in the table.
    /// </summary>
    private static string DurumAciklama(string d) => d switch
    {
        "uygulandi" => "Engel bilgisayarda etkin.",
        "bekliyor" => "Ajan yeni kuralı henüz uygulamadı (en geç 1 dakika).",
        "cevrimdisi" => "Bilgisayar kapalı; açıldığında uygulanacak.",
        "bildirmedi" => "Ajan bildirim göndermedi: ajan bu özelliği desteklemeyen eski bir sürümde ya da bilgisayar Windows Server.",
        "kapali" => "Kural kapalı olduğu için uygulanmıyor.",
        _ => "",
    };

    // --- Olaylar -----------------------------------------------------------

    private async Task OlaylarSekmesi()
    {
        // The tab is set before the fetch, so the loading state appears while events arrive. Each
        // click on the tab fetches again.
        _sekme = "olaylar";
        await OlaylariYukle();
    }

    /// <summary>
    /// Builds the query from range, page and search; the search is escaped, so "a b" is sent as
    /// "a%20b". A failure keeps the previous _olaylar and shows an error.
    /// </summary>
    private async Task OlaylariYukle()
    {
        try
        {
            var http = ApiClient.Create();
            _olaylar = await http.GetFromJsonAsync<OlayYanitDto>(
                $"api/UygulamaEngel/olaylar?gun={_olayGun}&sayfa={_olaySayfa}&ara={Uri.EscapeDataString(_olayAra)}");
        }
        catch (Exception e)
        {
            Bildirim.Hata("Kayıtlar alınamadı: " + HataCevirici.Turkce(e));
        }
    }

    /// <summary>
    /// A new search resets to page 1, since the old page number may exceed the new result count.
    /// </summary>
    private async Task OlayAraDegisti(ChangeEventArgs e)
    {
        _olayAra = e.Value?.ToString() ?? "";
        _olaySayfa = 1;
        await OlaylariYukle();
    }

    private async Task OlayGunDegisti(ChangeEventArgs e)
    {
        // An unparseable range falls back to 7 days, the same as the field's default; the page
        // resets to 1.
        _olayGun = int.TryParse(e.Value?.ToString(), out var v) ? v : 7;
        _olaySayfa = 1;
        await OlaylariYukle();
    }

    /// <summary>
    /// Called only by the pager buttons, whose disabled states keep s within the known page range.
    /// </summary>
    private async Task OlaySayfa(int s)
    {
        _olaySayfa = s;
        await OlaylariYukle();
    }

    /// <summary>
    /// Null until the events tab first loads successfully.
    /// </summary>
    private OlayYanitDto? _olaylar;
    private bool _grupAcik;
    /// <summary>
    /// Null while creating a group, which selects POST over PUT in GrupKaydet and the "Yeni Grup"
    /// title.
    /// </summary>
    private int? _grupId;
    private string _grupAd = "";
    private string _grupAciklama = "";
    private string _olayAra = "";
    private int _olayGun = 7;
    /// <summary>
    /// The log starts on page 1 of the last 7 days with no search text.
    /// </summary>
    private int _olaySayfa = 1;

    /// <summary>
    /// Fills the group form. An existing group keeps its own facility, even when it is null. A new
    /// group gets no facility for unrestricted users and the first facility for restricted ones.
    /// </summary>
    private void GrupAc(GrupDto? g)
    {
        _grupId = g?.Id;
        _grupAd = g?.Ad ?? "";
        _grupAciklama = g?.Aciklama ?? "";
        _grupTesisId = g != null ? g.FacilityId : (_sinirsiz ? null : _tesisler.FirstOrDefault()?.Id);
        _grupAcik = true;
    }

    /// <summary>
    /// Requires a non-blank name and, for restricted users, a facility before sending. Only name,
    /// description and facility are sent; members are saved separately through GrupUyeleriKaydet.
    /// </summary>
    private async Task GrupKaydet()
    {
        var ad = _grupAd;
        if (string.IsNullOrWhiteSpace(ad)) { Bildirim.Hata("Grup adı yazın."); return; }
        if (!_sinirsiz && _grupTesisId == null) { Bildirim.Hata("Tesis seçin."); return; }
        _kaydediliyor = true;
        try
        {
            var istek = new { ad = ad, aciklama = _grupAciklama, facilityId = _grupTesisId };
            var http = ApiClient.Create();
            var yanit = _grupId == null
                ? http.PostAsJsonAsync("api/UygulamaEngel/gruplar", istek)
                : http.PutAsJsonAsync($"api/UygulamaEngel/gruplar/{_grupId}", istek);
            await ApiYanit.Dogrula(yanit);
            _grupAcik = false;
            // _grupId is still the value the form opened with, so the message distinguishes a
            // newly created group from an edit.
            Bildirim.Basari(_grupId == null
                ? "Grup oluşturuldu. \"Bilgisayarları Seç\" ile bilgisayarlarını ekleyin."
                : "Grup kaydedildi.");
            await Yukle();
        }
        catch (Exception e) { Bildirim.Hata(HataCevirici.Turkce(e)); }
        finally { _kaydediliyor = false; }
    }

    /// <summary>
    /// Counts rules that target or exclude the group, from the loaded rules, to choose the warning
    /// shown in the confirmation dialog.
    /// </summary>
    private async Task GrupSil(GrupDto g)
    {
        var kullanilan = _kurallar.Count(k => k.HedefGruplar.Contains(g.Id) || k.HaricGruplar.Contains(g.Id));
        var not = kullanilan > 0
            ? $"Grup {kullanilan} kuralda kullanılıyor; silinince bu kurallardan da çıkarılır ve o bilgisayarlarda engel değişebilir."
            : "Bilgisayarlar silinmez, yalnızca grup kalkar.";
        var onay = await SilmeOnayi.SorAsync(JS, $"\"{g.Ad}\" grubu silinsin mi?", not, "Evet, sil");
        if (!onay) return;
        try
        {
            var http = ApiClient.Create();
            var yanit = http.DeleteAsync($"api/UygulamaEngel/gruplar/{g.Id}");
            await ApiYanit.Dogrula(yanit);
            Bildirim.Basari("Grup silindi.");
            await Yukle();
        }
        catch (Exception e) { Bildirim.Hata(HataCevirici.Turkce(e)); }
    }

    /// <summary>
    /// Loads the agent list, or uses the cached one; on failure the picker is not opened. Groups
    /// tied to a facility show only computers whose facility name matches case-insensitively. The
    /// group's current members are preselected.
    /// </summary>
    private async Task GrupUyeleriAc(GrupDto g)
    {
        var ok = await AjanlariYukle();
        if (!ok) return;
        _pickerGrup = g;
        _pickerGoster = string.IsNullOrEmpty(g.TesisAdi)
            ? _pickerItems
            : _pickerItems.Where(i => string.Equals(i.Facility, g.TesisAdi, StringComparison.OrdinalIgnoreCase)).ToList();
        _pickerSecili = new HashSet<string>(g.Uyeler.Select(u => u.AgentId), StringComparer.OrdinalIgnoreCase);
        _showPicker = true;
    }

    /// <summary>
    /// Sends the complete confirmed selection of agent ids to the group's members endpoint. The
    /// response body is read for added and removed counts, which show as 0 if missing.
    /// </summary>
    private async Task GrupUyeleriKaydet(GrupDto g, HashSet<string> secilen)
    {
        try
        {
            var http = ApiClient.Create();
            var yanit = await ApiYanit.Dogrula(http.PutAsJsonAsync(
                $"api/UygulamaEngel/gruplar/{g.Id}/uyeler", secilen.ToList()));
            // ApiYanit.Dogrula's awaited result is used as the response, and its body carries the
            // member-change counts.
            var sonuc = await yanit.Content.ReadFromJsonAsync<UyeSonucDto>();
            Bildirim.Basari($"{g.Ad}: {sonuc?.Eklenen ?? 0} bilgisayar eklendi, {sonuc?.Cikarilan ?? 0} çıkarıldı. Bilgisayarlar en geç bir dakika içinde uygular.");
            await Yukle();
        }
        catch (Exception e) { Bildirim.Hata(HataCevirici.Turkce(e)); }
    }

    /// <summary>
    /// Rule mode: _pickerGrup is cleared so PickerOnay writes back to the form. All agents are
    /// offered, and the current targets are preselected through a copy of the set.
    /// </summary>
    private async Task PickerAc()
    {
        var ok = await AjanlariYukle();
        if (!ok) return;
        _pickerGrup = null;
        _pickerGoster = _pickerItems;
        _pickerSecili = new HashSet<string>(_hedefMakineler, StringComparer.OrdinalIgnoreCase);
        _showPicker = true;
    }

    /// <summary>
    /// Returns true when the agent list is available. The list is fetched only while _pickerItems
    /// is empty, so after the first success it is reused for the life of the page, and Refresh does
    /// not reload it.
    /// </summary>
    private async Task<bool> AjanlariYukle()
    {
        _pickerYukleniyor = true;
        // An explicit re-render before the await makes the picker buttons show their loading and
        // disabled state while the list is fetched.
        StateHasChanged();
        try
        {
            if (_pickerItems.Count == 0)
            {
                var http = ApiClient.Create();
                var bilgi = await http.GetFromJsonAsync<List<AgentDto>>("api/Agents") ?? new();
                // Domain filter options are the distinct non-empty domain names, sorted.
                _pickerDomains = bilgi.Select(a => a.DomainName ?? "")
                    .Where(d => d.Length > 0).Distinct().OrderBy(d => d).ToList();
                // Each agent becomes a picker item keyed by agent id. The subtitle is the IP, with
                // " • " and KunyeNo appended when present. Any non-zero Status marks the item
                // online.
                _pickerItems = bilgi.Select(a => new ComputerPicker.PickerItem
                {
                    Id = a.AgentId,
                    Name = a.MachineName,
                    Subtitle = string.IsNullOrWhiteSpace(a.KunyeNo) ? a.IpAddress : a.IpAddress + " • " + a.KunyeNo,
                    Group = a.DomainName ?? "",
                    Facility = a.TesisAdi ?? "",
                    HasAgent = true,
                    IsOnline = a.Status != 0,
                    IsAgentOnline = a.Status != 0,
                    Version = a.AgentVersion,
                }).ToList();
            }
            return true;
        }
        catch (Exception e)
        {
            Bildirim.Hata("Bilgisayar listesi alınamadı: " + HataCevirici.Turkce(e));
            return false;
        }
        finally { _pickerYukleniyor = false; }
    }

    /// <summary>
    /// Closes the picker first. In group mode _pickerGrup is cleared before the save is awaited, so
    /// a later rule-mode open starts clean. In rule mode the confirmed set replaces the form's
    /// targets.
    /// </summary>
    private async Task PickerOnay(HashSet<string> secilen)
    {
        _showPicker = false;
        var grup = _pickerGrup;
        if (grup != null)
        {
            _pickerGrup = null;
            await GrupUyeleriKaydet(grup, secilen);
        }
        else
        {
            _hedefMakineler = secilen;
        }
    }

    /// <summary>Seçiciden çıkan öğelerden benzersiz, sıralı tesis listesi.</summary>
    private List<string> PickerTesisler() => _pickerGoster
        .Select(i => i.Facility).Where(t => !string.IsNullOrEmpty(t))
        .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// Non-null only while the picker is editing a group's members; null means the picker is
    /// choosing rule targets.
    /// </summary>
    private GrupDto? _pickerGrup;
    private bool _showPicker;
    private bool _pickerYukleniyor;
    /// <summary>
    /// Cached full agent list filled by AjanlariYukle; _pickerGoster is the view offered to the
    /// picker, either this list or a facility-filtered copy.
    /// </summary>
    private List<ComputerPicker.PickerItem> _pickerItems = new();
    private List<ComputerPicker.PickerItem> _pickerGoster = new();
    private HashSet<string> _pickerSecili = new(StringComparer.OrdinalIgnoreCase);
    private List<string> _pickerDomains = new();

    /// <summary>
    /// The group form's facility; null means none chosen, which GrupKaydet rejects for restricted
    /// users.
    /// </summary>
    private int? _grupTesisId;

    // --- DTO ---------------------------------------------------------------

    private sealed class KuralDto
    {
        /// <summary>
        /// The JSON shape of one rule from api/UygulamaEngel. Id lists drive the edit form and
        /// group usage, and the matching name lists are used only for display.
        /// </summary>
        public int Id { get; set; }
        public string Ad { get; set; } = "";
        public bool Etkin { get; set; }
        public bool Tumu { get; set; }
        public int? FacilityId { get; set; }
        public string TesisAdi { get; set; } = "";
        public List<string> Programlar { get; set; } = new();
        public List<string> Paketler { get; set; } = new();
        public List<int> HedefGruplar { get; set; } = new();
        public List<string> HedefGrupAdlari { get; set; } = new();
        public List<int> HaricGruplar { get; set; } = new();
        public List<string> HaricGrupAdlari { get; set; } = new();
        /// <summary>
        /// Target computers arrive with both agent id and display name. KuralAc keeps only the ids,
        /// and HedefMetni shows the names.
        /// </summary>
        public List<MakineRef> HedefMakineler { get; set; } = new();
        public string Mesaj { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset? UpdatedAt { get; set; }
        public string CreatedBy { get; set; } = "";
        public string UpdatedBy { get; set; } = "";
    }

    /// <summary>
    /// A rule's target computer as sent by the server: the agent id used for selection, plus a
    /// display name.
    /// </summary>
    private sealed class MakineRef
    {
        public string AgentId { get; set; } = "";
        public string Ad { get; set; } = "";
    }

    /// <summary>
    /// The JSON shape of one group. Uye is the member count shown in tables and checkbox labels,
    /// and Uyeler gives the names and agent ids used for the preview and picker preselection.
    /// </summary>
    private sealed class GrupDto
    {
        public int Id { get; set; }
        public string Ad { get; set; } = "";
        public string Aciklama { get; set; } = "";
        public int? FacilityId { get; set; }
        public string TesisAdi { get; set; } = "";
        public int Uye { get; set; }
        public List<GrupUyeDto> Uyeler { get; set; } = new();
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset? UpdatedAt { get; set; }
        public string CreatedBy { get; set; } = "";
        public string UpdatedBy { get; set; } = "";
    }

    /// <summary>
    /// One group member: the agent id the picker preselects and the name listed in the groups
    /// table.
    /// </summary>
    private sealed class GrupUyeDto
    {
        public string AgentId { get; set; } = "";
        public string Ad { get; set; } = "";
        public string Ip { get; set; } = "";
    }

    /// <summary>
    /// A facility option for the rule and group forms: the numeric id stored in the form and the
    /// name shown.
    /// </summary>
    private sealed class TesisDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// The scope endpoint's answer; Sinirsiz fills _sinirsiz and decides whether a facility may be
    /// left empty.
    /// </summary>
    private sealed class KapsamDto
    {
        public bool Sinirsiz { get; set; }
    }

    /// <summary>
    /// Per-rule status: the total computer count, a count per status code for the summary badges,
    /// and one entry per computer for the table.
    /// </summary>
    private sealed class DurumYanitDto
    {
        public int Toplam { get; set; }
        public Dictionary<string, int> Ozet { get; set; } = new();
        public List<MakineDurumDto> Makineler { get; set; } = new();
    }

    /// <summary>
    /// One computer's status row. Durum is a code mapped through DurumAdi, DurumRozet and
    /// DurumAciklama, and Zaman is the reported time shown in the last column.
    /// </summary>
    private sealed class MakineDurumDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string Durum { get; set; } = "";
        public bool Cevrimici { get; set; }
        public string? Hata { get; set; }
        public DateTimeOffset? Zaman { get; set; }
    }

    /// <summary>
    /// One page of blocked attempts. Boyut defaults to 50 when the response omits it, and it
    /// divides Toplam to get the page count.
    /// </summary>
    private sealed class OlayYanitDto
    {
        public int Toplam { get; set; }
        public int Sayfa { get; set; }
        public int Boyut { get; set; } = 50;
        public List<OlayDto> Kayitlar { get; set; } = new();
    }

    /// <summary>
    /// One blocked attempt; Yontem decides whether the row shows as closed after starting or as
    /// blocked before opening.
    /// </summary>
    private sealed class OlayDto
    {
        public long Id { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string Kullanici { get; set; } = "";
        public string Program { get; set; } = "";
        public string Yontem { get; set; } = "";
    }

    /// <summary>
    /// An agent from api/Agents, mapped into picker items; a Status of 0 is read as offline.
    /// </summary>
    private sealed class AgentDto
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public string? DomainName { get; set; }
        public int Status { get; set; }
        public string? TesisAdi { get; set; }
        public string? KunyeNo { get; set; }
        public string AgentVersion { get; set; } = "";
    }

    /// <summary>
    /// The members endpoint's counts of computers added and removed, shown in the success message.
    /// </summary>
    private sealed class UyeSonucDto
    {
        public int Eklenen { get; set; }
        public int Cikarilan { get; set; }
    }

    /// <summary>
    /// Makes the component interactive on the server, so its handlers and state live in the
    /// server-side circuit.
    /// </summary>
    private sealed class SunucuModuAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
