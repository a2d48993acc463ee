/*
 * Renders a remote file browser for the agent named by AgentId and drives every file operation
 * through HubService events and requests. After the first render the component subscribes to hub
 * events and asks for the root listing; listing replies replace _fileEntries, per-file write
 * results are tallied against the number of files sent, and download chunks are written into
 * temporary files from PanelIndirmeDeposu, which the browser then fetches through a ticket URL.
 * Uploads read each chosen browser file in 64 KB chunks and send them one by one, while create,
 * rename and delete go through IslemYap as single commands. All flows share the status-line fields
 * (_uploadComplete, _uploadBasarisiz, _uploadCompleteMsg), and the download bookkeeping is guarded
 * by _indirmeKilidi because chunk events are handled outside the render dispatcher. DisposeAsync
 * closes and deletes unfinished downloads and removes every hub subscription.
 */
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components;

/// <summary>
/// Admin ekranındaki Dosya Yöneticisi paneli: ajanın disklerini gez, karşıya dosya/klasör
/// yükle, bir dosyayı ya da klasörü (zip olarak) admin tarayıcısına indir, klasör oluştur,
/// yeniden adlandır, sil.
/// </summary>
public class FileManagerPanel : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Target of every hub request. Listing, upload-result and download-status events are dropped
    /// unless their agent id equals this value; chunk and completion events carry no agent id here,
    /// so they are filtered by name through Sahiplen instead.
    /// </summary>
    [Parameter] public string AgentId { get; set; } = "";

    /// <summary>
    /// "/" stands for the drive list. There KokListe is true, uploads are refused and the
    /// breadcrumb is empty; every other value is a full path on the agent.
    /// </summary>
    private string _currentPath = "/";
    /// <summary>
    /// Replaced as a whole by each OnFileListArrived call and cleared before every new request, so
    /// entries of the previous folder are never shown under a new path.
    /// </summary>
    private List<FileSystemEntry> _fileEntries = new();
    private string _uploadingFileName = "";
    /// <summary>
    /// Separates "still loading" from "really empty": the empty-folder line is rendered only when
    /// this is true and _fileEntries has no items.
    /// </summary>
    private bool _fileListLoaded;
    private bool _isDragOver;
    /// <summary>
    /// Percent of the current upload batch. Progress text and bar appear only for values strictly
    /// between 0 and 100; at 0 or 100 the status message is shown instead.
    /// </summary>
    private int _uploadProgress;
    private bool _uploadComplete;
    private string _uploadCompleteMsg = "";
    /// <summary>
    /// Picks the danger colour for the status line and stops the four-second auto-hide from
    /// clearing it.
    /// </summary>
    private bool _uploadBasarisiz;
    /// <summary>
    /// True while write results for the last batch are still expected; the 20-second watcher exits
    /// once it turns false.
    /// </summary>
    private bool _sonucBekleniyor;
    /// <summary>
    /// Each sent batch gets a fresh id, so a watcher started for an older batch sees a different
    /// value and quits without touching the status line.
    /// </summary>
    private Guid _sonAktarimId;
    // Tek gönderimde kaç dosyaya kadar kabul edilir; fazlasında açık uyarı veriliyor.
    private const int EnCokDosya = 400;
    /// <summary>
    /// Number of files actually sent in the batch. It stays 0 while sending is still in progress,
    /// which SonuclariYansitAsync reads as "total not known yet".
    /// </summary>
    private int _beklenenSonuc;
    /// <summary>
    /// Successful write results; together with _hataSayisi it is compared with _beklenenSonuc to
    /// decide when the batch is finished.
    /// </summary>
    private int _yazilan;
    private readonly List<string> _hatalar = new();
    private int _hataSayisi;
    /// <summary>
    /// Time of the most recent write result; the watcher keeps waiting as long as a result arrived
    /// within the last 20 seconds.
    /// </summary>
    private DateTime? _sonSonucAni;
    /// <summary>
    /// Running count of files sent so far, used as the denominator of the "Yazılıyor" progress
    /// before _beklenenSonuc is set.
    /// </summary>
    private int _gonderilenToplam;
    /// <summary>
    /// Name and message of the last result, used for the single-file summary.
    /// </summary>
    private string _sonAd = "";
    private string _sonMesaj = "";
    /// <summary>
    /// Appended to upload messages and, when non-empty, marks the batch as failed; reset to empty
    /// at the start of every upload.
    /// </summary>
    private string _klasorNotu = "";
    // Bırakma alanının id'si: klasör yapısı (göreli yollar) mkKlasor.izle / mkKlasor.oku
    // ile bu alan üzerinden okunur.
    private readonly string _birakAlanId = "mk-birak-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Ensures JS registration and hub subscriptions happen once, even if OnAfterRenderAsync runs
    /// again.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Guards _downloadStreams, _bekleyenIndirmeler and _iptalEdilenIndirmeler, which are touched
    /// both from hub event handlers and from UI actions.
    /// </summary>
    private readonly object _indirmeKilidi = new();
    /// <summary>
    /// Open temporary file per transfer id; an entry exists from the first accepted chunk until
    /// completion, overflow, write failure or disposal.
    /// </summary>
    private Dictionary<string, Indirme> _downloadStreams = new();
    // Yalnız bu panelden istenen indirmeler kabul edilir; beklenen adlar burada tutulur.
    private readonly List<(string Ad, DateTime AniUtc)> _bekleyenIndirmeler = new();
    /// <summary>
    /// Transfer ids whose further chunks are dropped silently: unclaimed, failed to open, or
    /// stopped. An id is removed again when its completion event arrives.
    /// </summary>
    private readonly HashSet<string> _iptalEdilenIndirmeler = new();
    /// <summary>
    /// Id of the newest folder download; the 15-second timeout of an older request stays silent
    /// once this changes.
    /// </summary>
    private Guid _sonIndirmeId;
    /// <summary>
    /// Written by hub handlers and read by the timeout task in KlasorIndir on another thread, hence
    /// volatile.
    /// </summary>
    private volatile bool _indirmeCevapGeldi;
    // Klasör seçimi için InputFile'a verilen öznitelikler.
    private static readonly Dictionary<string, object> KlasorSecAttr = new()
    {
        ["webkitdirectory"] = "",
        ["directory"] = "",
        ["multiple"] = "",
        ["style"] = "display:none;",
    };
    /// <summary>
    /// Supplies the temporary files for downloads: Ac opens one for an announced size, BiletUret
    /// issues the ticket the browser fetches with, and Sil removes the file.
    /// </summary>
    [Inject] private PanelIndirmeDeposu IndirmeDeposu { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Inject] private HubConnectionService HubService { get; set; } = null!;

    /// <summary>
    /// True at the drive list; it hides new-folder, folder-download, rename, delete and date lines,
    /// which only make sense inside a folder.
    /// </summary>
    private bool KokListe => string.IsNullOrEmpty(_currentPath) || _currentPath == "/";

    /// <summary>
    /// Hand-written render tree. Sequence numbers are fixed literals so Blazor's diff can match
    /// elements across renders; inside loops the same numbers repeat for each item.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "file-panel");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "file-panel-header");
        builder.AddMarkupContent(4, "<span style=\"font-weight:600; font-size:.9rem;\">Dosya Yöneticisi</span>\n        ");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "style", "display:inline-flex; gap:6px;");
        // New-folder button exists only inside a folder and is disabled while IslemYap is running,
        // so operations cannot overlap.
        if (!KokListe)
        {
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(9, "title", "Bu klasörde yeni klasör oluştur");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, YeniKlasor));
            builder.AddAttribute(11, "disabled", _islemSuruyor);
            builder.AddMarkupContent(12, "📁+ Yeni klasör");
            builder.CloseElement();
        }
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(15, "title", "Yenile");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshFileList));
        builder.AddMarkupContent(17, "↻");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n    ");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "file-breadcrumb");
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "style", "cursor:pointer;");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToRoot));
        builder.AddContent(24, "Bilgisayar");
        builder.CloseElement();
        // Each breadcrumb part navigates to the path accumulated up to that part, as built by
        // GetBreadcrumbParts.
        foreach (var part in GetBreadcrumbParts())
        {
            builder.AddMarkupContent(25, "<span> / </span>\n            ");
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "style", "cursor:pointer;");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateTo(part.Path)));
            builder.AddContent(29, part.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n\n");
        // This outer element carries _birakAlanId and wraps both the drop zone and the folder
        // picker, so mkKlasor can read relative paths for files from either input.
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "id", _birakAlanId);
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "file-drop-zone " + (_isDragOver ? "drag-over" : ""));
        builder.AddAttribute(35, "style", "position:relative;");
        // Preventing the default dragover action is what lets the browser accept a drop here; the
        // flag only switches the highlight class.
        builder.AddAttribute(36, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, () => _isDragOver = true));
        builder.AddEventPreventDefaultAttribute(37, "ondragover", true);
        builder.AddAttribute(38, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => _isDragOver = false));
        // Transparent InputFile stretched over the whole drop zone on top (z-index 2), so both a
        // click and a dropped set of files land on it and reach OnFileUpload.
        builder.OpenComponent<InputFile>(39);
        builder.AddComponentParameter(40, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFileUpload));
        builder.AddComponentParameter(41, "multiple", true);
        builder.AddComponentParameter(42, "style", "position:absolute; inset:0; width:100%; height:100%; opacity:0; cursor:pointer; z-index:2;");
        builder.CloseComponent();
        builder.AddMarkupContent(43, "\n        ");
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "style", "pointer-events:none; z-index:1;");
        if (_uploadProgress > 0 && _uploadProgress < 100)
        {
            builder.OpenElement(46, "span");
            builder.AddMarkupContent(47, "Yükleniyor: ");
            builder.AddContent(48, _uploadingFileName);
            builder.AddContent(49, " (");
            builder.AddContent(50, _uploadProgress);
            builder.AddContent(51, "%)");
            builder.CloseElement();
        }
        else if (_uploadComplete)
        {
            builder.OpenElement(52, "span");
            builder.AddAttribute(53, "style", "color:" + (_uploadBasarisiz ? "var(--danger-text)" : "var(--success-text)") + ";");
            builder.AddContent(54, _uploadCompleteMsg);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(55, "<span>Dosya ya da klasör yüklemek için sürükleyin veya tıklayın</span>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n\n    ");
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "style", "padding:0 16px 8px; display:flex; justify-content:flex-end;");
        builder.OpenElement(59, "label");
        builder.AddAttribute(60, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(61, "style", "margin:0; cursor:pointer; font-size:.75rem;");
        builder.AddAttribute(62, "title", "Bir klasörü alt klasörleriyle birlikte gönderir");
        builder.AddMarkupContent(63, "\n            📁 Klasör seç\n            ");
        // Second InputFile with the folder attributes; it shares OnFileUpload, which tells folder
        // picks apart through the relative paths from mkKlasor.oku.
        builder.OpenComponent<InputFile>(64);
        builder.AddComponentParameter(65, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFileUpload));
        builder.AddComponentParameter(66, "AdditionalAttributes", KlasorSecAttr);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        if (_uploadProgress > 0 && _uploadProgress < 100)
        {
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "style", "padding:0 16px; margin-bottom:8px;");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "progress-bar");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "progress-fill");
            builder.AddAttribute(73, "style", "width:" + _uploadProgress + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "file-list");
        // The ".." row is left out only when _currentPath is exactly "/"; GoUp decides where it
        // leads.
        if (_currentPath != "/")
        {
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "file-item");
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoUp));
            builder.AddMarkupContent(79, "<span class=\"file-icon\">⬆\uFE0F</span>\n                ");
            builder.AddMarkupContent(80, "<span class=\"file-name\">..</span>");
            builder.CloseElement();
        }
        // OrderByDescending on the bool puts directories (true) first, then each group is sorted
        // by name.
        foreach (var entry in _fileEntries.OrderByDescending(e => e.IsDirectory).ThenBy(e => e.Name))
        {
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "file-item");
            // Left click opens a directory; right click (browser menu suppressed) starts a file
            // download, and both handlers ignore the other entry kind.
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnFileClick(entry)));
            builder.AddAttribute(84, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnFileRightClick(entry)));
            builder.AddEventPreventDefaultAttribute(85, "oncontextmenu", true);
            builder.OpenElement(86, "span");
            builder.AddAttribute(87, "class", "file-icon");
            builder.AddContent(88, entry.IsDirectory ? "📁" : GetFileIcon(entry.Extension));
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n                ");
            builder.OpenElement(90, "span");
            builder.AddAttribute(91, "class", "file-ad-blok");
            builder.OpenElement(92, "span");
            builder.AddAttribute(93, "class", "file-name");
            builder.AddAttribute(94, "title", entry.FullPath);
            builder.AddContent(95, entry.Name);
            builder.CloseElement();
            // Date lines are shown only inside folders; an empty string from TarihSatiri adds no
            // element.
            if (!KokListe)
            {
                string tarih = TarihSatiri(entry);
                if (tarih != null && tarih.Length > 0)
                {
                    builder.OpenElement(96, "span");
                    builder.AddAttribute(97, "class", "file-tarih");
                    builder.AddContent(98, tarih);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            if (!entry.IsDirectory)
            {
                builder.OpenElement(99, "span");
                builder.AddAttribute(100, "class", "file-size");
                builder.AddContent(101, FormatSize(entry.Size));
                builder.CloseElement();
                builder.AddMarkupContent(102, "\n                    ");
                builder.OpenElement(103, "button");
                builder.AddAttribute(104, "class", "file-download-btn");
                builder.AddAttribute(105, "title", "İndir");
                // Same path as right click; stopPropagation keeps the row's own click handler from
                // firing as well.
                builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnFileRightClick(entry)));
                builder.AddEventStopPropagationAttribute(107, "onclick", true);
                builder.AddMarkupContent(108, "⬇");
                builder.CloseElement();
            }
            else if (!KokListe)
            {
                builder.OpenElement(109, "button");
                builder.AddAttribute(110, "class", "file-download-btn");
                builder.AddAttribute(111, "title", "Klasörü zip olarak indir");
                builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KlasorIndir(entry)));
                builder.AddEventStopPropagationAttribute(113, "onclick", true);
                builder.AddMarkupContent(114, "⬇");
                builder.CloseElement();
            }
            if (!KokListe)
            {
                builder.OpenElement(115, "button");
                builder.AddAttribute(116, "class", "file-download-btn");
                builder.AddAttribute(117, "title", "Yeniden adlandır");
                builder.AddAttribute(118, "disabled", _islemSuruyor);
                builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => YenidenAdlandir(entry)));
                builder.AddEventStopPropagationAttribute(120, "onclick", true);
                builder.AddMarkupContent(121, "✏\uFE0F");
                builder.CloseElement();
                builder.AddMarkupContent(122, "\n                    ");
                builder.OpenElement(123, "button");
                builder.AddAttribute(124, "class", "file-download-btn");
                builder.AddAttribute(125, "title", "Sil");
                builder.AddAttribute(126, "style", "color:var(--danger-text);");
                builder.AddAttribute(127, "disabled", _islemSuruyor);
                builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Sil(entry)));
                builder.AddEventStopPropagationAttribute(129, "onclick", true);
                builder.AddMarkupContent(130, "🗑");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Empty-folder text waits for _fileListLoaded, so it does not flash while a request is
        // still pending.
        if (!_fileEntries.Any() && _fileListLoaded)
        {
            builder.AddMarkupContent(131, "<div style=\"text-align:center; padding:24px; color:var(--text-muted); font-size:.85rem;\">Bos klasor</div>");
        }
        builder.CloseElement();
        builder.CloseElement();
    }
    
    /// <summary>
    /// JS interop is unavailable before the first render, so registration and the first listing
    /// request happen here, guarded by _initialized.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _initialized)
        {
            return;
        }
        _initialized = true;

        try
        {
            await JS.InvokeVoidAsync("mkKlasor.izle", _birakAlanId);
        }
        catch
        {
            // mkKlasor tanımlı değilse klasör yapısı okunmaz; dosyalar düz gönderilir.
        }

        // Handlers are attached before the first RequestFileList, so the reply to that request
        // cannot arrive unobserved.
        HubService.OnFileListReceived += OnFileListArrived;
        HubService.OnUploadFileResult += OnUploadResult;
        HubService.OnFileChunkReceived += OnDownloadChunk;
        HubService.OnFileTransferComplete += OnDownloadComplete;
        HubService.OnIndirmeDurumu += OnIndirmeDurumuGeldi;

        // If the connection fails no request is sent and _fileListLoaded stays false, so the panel
        // shows neither entries nor the empty-folder text.
        if (await HubService.ConnectAsync())
        {
            await HubService.RequestFileList(AgentId, _currentPath);
        }
    }
    
    /// <summary>
    /// Called once per written or failed file. The timestamp is taken immediately for the watcher,
    /// while counters and messages are changed inside InvokeAsync on the renderer's context.
    /// </summary>
    private void OnUploadResult(string agentId, string transferId, string fileName, bool basarili, string mesaj)
    {
        if (agentId != AgentId)
        {
            return;
        }

        _sonSonucAni = DateTime.UtcNow;
        InvokeAsync(async () =>
        {
            // Every failure is counted; the first one also goes into _hatalar, so _hatalar is
            // non-empty whenever _hataSayisi is above zero.
            if (!basarili) _hataSayisi++;
            if (basarili)
            {
                // Only five error lines are kept, and the fifth is replaced with '…'. Every
                // failure is still counted in _hataSayisi, so the totals reach _beklenenSonuc.
                _yazilan++;
            }
            else if (_hatalar.Count < 5)
            {
                _hatalar.Add($"{fileName}: {mesaj}");
            }
            else if (_hatalar.Count == 5)
            {
                // Liste şişmesin diye beşten sonraki hatalar yazılmaz; son satır '…' olur.
                _hatalar[4] = "…";
            }

            _sonAd = fileName;
            _sonMesaj = mesaj;
            await SonuclariYansitAsync();
        });
    }

    // Sonuç sayısı beklenenin altındaysa yalnız ilerleme gösterilir; tüm sonuçlar gelince
    // özet (ya da tek dosyada o dosyanın sonucu) yazılır.
    private async Task SonuclariYansitAsync()
    {
        // Example: three files sent and two results in gives "Yazılıyor: 2 / 3"; the third result
        // produces the summary. While sending is still going on (_beklenenSonuc 0) with four files
        // sent, two results give "Yazılıyor: 2 / 4".
        var sonuc = _yazilan + _hataSayisi;

        if (_beklenenSonuc == 0 || sonuc < _beklenenSonuc)
        {
            // A single-file batch shows no interim count, so its "gönderildi, yazılması
            // bekleniyor" text stays until its one result arrives.
            if (_beklenenSonuc > 1 || _gonderilenToplam > 1)
            {
                _uploadComplete = true;
                _uploadBasarisiz = false;
                _uploadCompleteMsg = $"Yazılıyor: {sonuc} / " +
                    (_beklenenSonuc > 0 ? _beklenenSonuc : _gonderilenToplam);
                StateHasChanged();
            }
            return;
        }

        // All results are in, so the watcher loop will stop on its next check.
        _sonucBekleniyor = false;
        _uploadComplete = true;
        var hatali = _hatalar.Count > 0;
        _uploadBasarisiz = hatali || _klasorNotu.Length > 0;

        // Example: five files, four written and one failed gives "4 dosya yazıldı, 1 tanesi
        // yazılamadı: " followed by that file's name and message; with one file the line names it
        // directly.
        _uploadCompleteMsg = (_beklenenSonuc > 1
            ? (hatali
                ? $"{_yazilan} dosya yazıldı, {_hataSayisi} tanesi yazılamadı: {string.Join("; ", _hatalar)}"
                : $"{_yazilan} dosya yazıldı.")
            : (hatali ? $"\"{_sonAd}\" yazılamadı: {_sonMesaj}" : $"\"{_sonAd}\" yazıldı.")) + _klasorNotu;

        StateHasChanged();
        // Listing is refreshed only when at least one file was actually written.
        if (_yazilan > 0)
        {
            await HubService.RequestFileList(AgentId, _currentPath);
        }
    }
    
    /// <summary>
    /// Replaces the list for the matching agent and re-renders through InvokeAsync because the
    /// event is raised outside the render dispatcher.
    /// </summary>
    private void OnFileListArrived(string agentId, List<FileSystemEntry> entries)
    {
        if (agentId != AgentId)
        {
            return;
        }
        _fileEntries = entries;
        _fileListLoaded = true;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Each chunk is handled under the lock: the first chunk of an unknown transfer must be claimed
    /// by name and gets a temporary file, later chunks are appended, and overflow or write errors
    /// stop the transfer. UI updates are marshalled after the lock is released.
    /// </summary>
    private void OnDownloadChunk(FileChunkPayload chunk)
    {
        // Yanıt geldi: geç kalan bir zaman aşımı artık "alınamadı" demesin.
        _indirmeCevapGeldi = true;
        string? hata = null;
        string? ilerleme = null;

        lock (_indirmeKilidi)
        {
            if (_iptalEdilenIndirmeler.Contains(chunk.TransferId))
            {
                return;
            }

            // No open file yet means this is the first chunk this panel has seen for the transfer.
            if (!_downloadStreams.TryGetValue(chunk.TransferId, out var ind))
            {
                if (!Sahiplen(chunk.FileName))
                {
                    // Bizden istenmemiş bir indirme: sunucuya yazılmaz.
                    _iptalEdilenIndirmeler.Add(chunk.TransferId);
                    return;
                }

                // Ac returns either a stream and path, or a null stream with a reason. On failure
                // the id is marked cancelled so later chunks are dropped and only this first
                // failure is reported.
                var (akis, yol, sebep) = IndirmeDeposu.Ac(chunk.TotalSize);
                if (akis is null)
                {
                    _iptalEdilenIndirmeler.Add(chunk.TransferId);
                    hata = sebep;
                }
                else
                {
                    ind = new Indirme { Akis = akis, Yol = yol!, Toplam = chunk.TotalSize };
                    _downloadStreams[chunk.TransferId] = ind;
                }
            }

            if (ind is not null)
            {
                // Makine kendi bildirdiğinden fazla veri gönderirse (ya da üst sınır aşılırsa)
                // dur: iptal et, akışı kapat, geçiciyi sil.
                if (ind.Gelen + chunk.Data.Length > Math.Max(ind.Toplam, 1L) + 1048576L ||
                    ind.Gelen + chunk.Data.Length > 8589934592L)
                {
                    IndirmeyiBirak(chunk.TransferId, ind);
                    hata = "İndirme durduruldu: makine bildirdiğinden fazla veri gönderdi.";
                }
                else
                {
                    try
                    {
                        ind.Akis.Write(chunk.Data);
                        ind.Gelen += chunk.Data.Length;

                        // Progress is reported at most once a second and only for a known size,
                        // which also avoids dividing by zero. SonBildirim starts at its default
                        // value, so the first written chunk reports at once. Example: 52428800 of
                        // 104857600 bytes gives "50 / 100 MB (%50)".
                        if (ind.Toplam > 0 && DateTime.UtcNow - ind.SonBildirim > TimeSpan.FromSeconds(1))
                        {
                            ind.SonBildirim = DateTime.UtcNow;
                            ilerleme = $"\"{chunk.FileName}\" indiriliyor: {ind.Gelen / 1048576} / {ind.Toplam / 1048576} MB (%{ind.Gelen * 100 / ind.Toplam})";
                        }
                    }
                    catch (Exception ex)
                    {
                        IndirmeyiBirak(chunk.TransferId, ind);
                        hata = $"İndirme panel sunucusuna yazılamadı: {MerkezKontrol.Shared.HataCevirici.Turkce(ex)}";
                    }
                }
            }
        }

        // The status update runs after the lock is released, so rendering never happens while
        // _indirmeKilidi is held.
        if (hata is not null || ilerleme is not null)
        {
            // Hata ya da ilerleme durum satırına yansıtılır.
            _ = InvokeAsync(() =>
            {
                _uploadComplete = true;
                _uploadBasarisiz = hata is not null;
                _sonucBekleniyor = false;
                _uploadCompleteMsg = hata ?? ilerleme!;
                StateHasChanged();
            });
        }
    }

    // Beklenen indirmenin adı; 30 dakikadan eski (yarım kalmış) istekler süpürülür.
    private void BekleyenEkle(string ad)
    {
        lock (_indirmeKilidi)
        {
            _bekleyenIndirmeler.RemoveAll(b => DateTime.UtcNow - b.AniUtc > TimeSpan.FromMinutes(30));
            _bekleyenIndirmeler.Add((ad, DateTime.UtcNow));
        }
    }

    // Gelen indirme yalnız bu panelden istenmiş bir adla eşleşirse kabul edilir;
    // eşleşen kayıt tüketilir.
    private bool Sahiplen(string ad)
    {
        // Caller must hold _indirmeKilidi. The name match ignores case, and the first matching
        // entry is consumed, so one request admits exactly one transfer.
        var i = _bekleyenIndirmeler.FindIndex(b => string.Equals(b.Ad, ad, StringComparison.OrdinalIgnoreCase));
        if (i < 0)
        {
            return false;
        }
        _bekleyenIndirmeler.RemoveAt(i);
        return true;
    }

    /// <summary>
    /// Caller must hold _indirmeKilidi. It closes and deletes the partial file and marks the id
    /// cancelled, so any remaining chunks of the transfer are ignored.
    /// </summary>
    private void IndirmeyiBirak(string transferId, Indirme ind)
    {
        try { ind.Akis.Dispose(); } catch { /* zaten kapalı */ }
        IndirmeDeposu.Sil(ind.Yol);
        _downloadStreams.Remove(transferId);
        _iptalEdilenIndirmeler.Add(transferId);
    }
    
    /// <summary>
    /// Clears the cancelled mark so the set does not keep growing, and stops if no open file exists
    /// (unclaimed, stopped or already finished). The stream is closed inside the lock, so the file
    /// is complete before the browser is given its ticket.
    /// </summary>
    private void OnDownloadComplete(string transferId, string fileName)
    {
        Indirme? ind;
        lock (_indirmeKilidi)
        {
            _iptalEdilenIndirmeler.Remove(transferId);
            if (!_downloadStreams.Remove(transferId, out ind))
            {
                return;
            }
            try { ind.Akis.Dispose(); } catch { /* zaten kapalı */ }
        }

        _ = InvokeAsync(async () =>
        {
            // Tarayıcı dosyayı biletle sunucudan çeker.
            var bilet = IndirmeDeposu.BiletUret(ind.Yol, fileName);

            bool oldu = false;
            try
            {
                oldu = await JS.InvokeAsync<bool>("mkAdresIndir", fileName, $"api/panel-indir?b={bilet}");
            }
            catch
            {
                // Tarayıcı indirmeyi başlatamadıysa aşağıda bildirilir.
            }

            _uploadComplete = true;
            _uploadBasarisiz = !oldu;
            _uploadCompleteMsg = oldu
                ? $"\"{fileName}\" tarayıcıya aktarılıyor ({ind.Gelen / 1048576} MB)."
                : "Dosya hazır ama tarayıcı indirmeyi başlatamadı. Açılır pencere/indirme engelini kontrol edip yeniden deneyin.";

            if (!oldu)
            {
                // Bilet kullanılmayacak: geçici dosya hemen silinir.
                IndirmeDeposu.Sil(ind.Yol);
            }
            StateHasChanged();
        });
    }
    
    /// <summary>
    /// Only directories react to a left click: the view switches path, clears the old entries and
    /// requests the new listing.
    /// </summary>
    private async Task OnFileClick(FileSystemEntry entry)
    {
        if (entry.IsDirectory)
        {
            _currentPath = entry.FullPath;
            _fileEntries.Clear();           
            _fileListLoaded = false;        
            StateHasChanged();              

            await HubService.RequestFileList(AgentId, _currentPath);
        }
    }
    
    /// <summary>
    /// Registers the expected name before requesting, so the first chunk of the reply can be
    /// claimed by Sahiplen.
    /// </summary>
    private async Task OnFileRightClick(FileSystemEntry entry)
    {
        if (!entry.IsDirectory)
        {
            BekleyenEkle(entry.Name);
            await HubService.RequestFileDownload(AgentId, entry.FullPath);
        }
    }
    
    // Klasörü zip yapıp indir.
    private async Task KlasorIndir(FileSystemEntry entry)
    {
        _uploadComplete = true;
        _uploadBasarisiz = false;
        _uploadCompleteMsg = $"\"{entry.Name}\" hazırlanıyor...";

        // Yanıt gelmezse aşağıdaki zaman aşımı bunu bildirir.
        _indirmeCevapGeldi = false;
        // The id is taken before the request, and the timer compares against this local copy.
        var buIstek = _sonIndirmeId = Guid.NewGuid();
        StateHasChanged();

        // Ajan klasörü "<ad>.zip" adıyla gönderir.
        BekleyenEkle(string.IsNullOrWhiteSpace(entry.Name) ? "klasor.zip" : $"{entry.Name}.zip");
        await HubService.RequestFileDownload(AgentId, entry.FullPath);

        // Klasör zip'i uzun sürebilir ama "hazırlanıyor" diye sonsuz beklemeyelim.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(15));
            if (_indirmeCevapGeldi || _sonIndirmeId != buIstek)
            {
                return; // veri/durum geldi ya da araya yeni bir indirme girdi
            }
            _uploadBasarisiz = true;
            _uploadCompleteMsg = "Klasör indirme yanıtı alınamadı. Ajan sürümü eski olabilir (klasör indirme 2.28.43 ile geldi); dosyaları tek tek indirebilirsiniz.";
            await InvokeAsync(StateHasChanged);
        });
    }

    /// <summary>
    /// Status message from the agent about a download. Only the value "hata" marks it as failed,
    /// and any status also silences the pending folder-download timeout.
    /// </summary>
    private void OnIndirmeDurumuGeldi(string agentId, string yol, string durum, string mesaj)
    {
        if (agentId != AgentId)
        {
            return;
        }
        _indirmeCevapGeldi = true;
        _ = InvokeAsync(() =>
        {
            _uploadComplete = true;
            _uploadBasarisiz = durum == "hata";
            _uploadCompleteMsg = mesaj;
            StateHasChanged();
        });
    }

    private async Task GoUp()
    {
        // Path.GetDirectoryName follows the server's path rules; when it returns null or empty, as
        // it does for a drive root on Windows, the view falls back to the drive list.
        var parent = Path.GetDirectoryName(_currentPath);
        _currentPath = string.IsNullOrEmpty(parent) ? "/" : parent;      
        _fileEntries.Clear();
        _fileListLoaded = false;
        StateHasChanged();                                               
        await HubService.RequestFileList(AgentId, _currentPath);
    }

    private async Task GoToRoot()
    {
        await NavigateTo("/");
    }

    /// <summary>
    /// Same reset sequence as the other navigations: set the path, clear entries and the loaded
    /// flag, render, then request the listing.
    /// </summary>
    private async Task NavigateTo(string path)
    {
        _currentPath = path;
        _fileEntries.Clear();
        _fileListLoaded = false;
        StateHasChanged();
        await HubService.RequestFileList(AgentId, _currentPath);
    }

    // Klasör adı mkMesaj.sor ile sorulur.
    private async Task YeniKlasor()
    {
        string? ad;
        try
        {
            ad = await JS.InvokeAsync<string?>("mkMesaj.sor", "Yeni klasör", "Klasör adı", "Yeni klasör", "Oluştur");
        }
        catch
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ad))
        {
            return;
        }

        await IslemYap("klasor", _currentPath, ad, $"\"{ad}\" oluşturulamadı");
    }

    /// <summary>
    /// An unchanged or blank name sends nothing; otherwise the entry's full path and the new name
    /// go to the agent.
    /// </summary>
    private async Task YenidenAdlandir(FileSystemEntry entry)
    {
        string? ad;
        try
        {
            ad = await JS.InvokeAsync<string?>("mkMesaj.sor", "Yeniden adlandır", entry.Name, entry.Name, "Kaydet");
        }
        catch
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ad) || ad == entry.Name)
        {
            return;
        }

        await IslemYap("adlandir", entry.FullPath, ad, $"\"{entry.Name}\" yeniden adlandırılamadı");
    }

    /// <summary>
    /// Disables new-folder, rename and delete buttons while one IslemYap call is pending.
    /// </summary>
    private bool _islemSuruyor;

    /// <summary>
    /// Asks for confirmation through SilmeOnayi first; delete sends no name, only the full path.
    /// </summary>
    private async Task Sil(FileSystemEntry entry)
    {
        var aciklama = entry.IsDirectory
            ? $"\"{entry.Name}\" klasörü içindekilerle birlikte bu bilgisayardan kalıcı olarak silinecek. Geri dönüşüm kutusuna gitmez, geri alınamaz."
            : $"\"{entry.Name}\" bu bilgisayardan kalıcı olarak silinecek. Geri dönüşüm kutusuna gitmez, geri alınamaz.";

        if (!await SilmeOnayi.SorAsync(JS, entry.IsDirectory ? "Klasör silinsin mi?" : "Dosya silinsin mi?", aciklama, "Evet, sil"))
        {
            return;
        }

        await IslemYap("sil", entry.FullPath, null, $"\"{entry.Name}\" silinemedi");
    }

    // Oluştur/yeniden adlandır/sil: ajana tek komut gider, sonuç OK/Hata olarak döner.
    // Başarı/hata kullanıcıya gösterilir ve başarıda liste tazelenir.
    private async Task IslemYap(string islem, string yol, string? ad, string hataBasi)
    {
        _islemSuruyor = true;
        StateHasChanged();

        try
        {
            try
            {
                var sonuc = await HubService.DosyaIslemi(AgentId, islem, yol, ad);

                if (MerkezKontrol.Shared.KomutSonucu.BasariliMi(sonuc))
                {
                    await JS.InvokeVoidAsync("mkMesaj.basari", sonuc.StartsWith("OK:") ? sonuc[3..].Trim() : sonuc);
                    await RefreshFileList();
                }
                else if (sonuc.StartsWith("Bilinmeyen komut", StringComparison.OrdinalIgnoreCase))
                {
                    await JS.InvokeVoidAsync("mkMesaj.hata", "Bu bilgisayardaki ajan bu işlemi desteklemiyor; ajanı güncelleyin.");
                }
                else
                {
                    await JS.InvokeVoidAsync("mkMesaj.hata", $"{hataBasi}: {(sonuc.StartsWith("Hata:") ? sonuc[5..].Trim() : sonuc)}");
                }
            }
            catch (Exception ex)
            {
                // Hata kullanıcıya Türkçe metinle gösterilir.
                try
                {
                    await JS.InvokeVoidAsync("mkMesaj.hata", $"{hataBasi}: {MerkezKontrol.Shared.HataCevirici.Turkce(ex)}");
                }
                catch
                {
                    // mkMesaj tanımlı değil; sessizce vazgeç.
                }
            }
        }
        finally
        {
            _islemSuruyor = false;
            StateHasChanged();
        }
    }
    
    /// <summary>
    /// Clearing first keeps the empty-folder text hidden until the new listing arrives.
    /// </summary>
    private async Task RefreshFileList()
    {
        _fileEntries.Clear();              
        _fileListLoaded = false;
        StateHasChanged();                  
        await HubService.RequestFileList(AgentId, _currentPath);
    }

    // Dosya ya da klasör seçildi / bırakıldı: her dosya 64 KB'lık parçalarla ajana gönderilir.
    private async Task OnFileUpload(InputFileChangeEventArgs e)
    {
        _isDragOver = false;
        _uploadComplete = false;
        _uploadBasarisiz = false;
        _klasorNotu = "";
        _beklenenSonuc = 0;
        _yazilan = 0;
        _hatalar.Clear();
        _hataSayisi = 0;
        _sonSonucAni = null;
        _sonAd = "";
        _sonMesaj = "";
        _gonderilenToplam = 0;
        int uploadedCount = 0;

        // The drive list has no folder to write into, so nothing is sent from there.
        if (_currentPath == "/" || string.IsNullOrWhiteSpace(_currentPath))
        {
            _uploadComplete = true;
            _uploadBasarisiz = true;
            _uploadCompleteMsg = "Önce bir klasör açın: sürücü listesindeyken dosya yazılamaz.";
            StateHasChanged();
            return;
        }

        // Klasör seçildiyse tarayıcının verdiği göreli yollar; yoksa dosyalar düz gönderilir.
        var goreceliYollar = Array.Empty<string>();
        var jsSebep = "";
        try
        {
            // mkKlasor.oku returns relative paths in the same order as the files; a non-empty
            // Sebep refuses the whole batch before anything is sent.
            var secim = await JS.InvokeAsync<KlasorSecim>("mkKlasor.oku", _birakAlanId);
            goreceliYollar = secim.Yollar ?? Array.Empty<string>();
            jsSebep = secim.Sebep ?? "";
        }
        catch
        {
            // mkKlasor tanımlı değil: göreli yol yok.
        }

        if (jsSebep.Length > 0)
        {
            _uploadComplete = true;
            _uploadBasarisiz = true;
            _uploadCompleteMsg = jsSebep + " Klasörü bölerek gönderin.";
            StateHasChanged();
            return;
        }

        IReadOnlyList<IBrowserFile> dosyalar;
        try
        {
            // GetMultipleFiles throws InvalidOperationException when more files than the given
            // maximum were chosen, which is turned into the limit message.
            dosyalar = e.GetMultipleFiles(EnCokDosya);
        }
        catch (InvalidOperationException)
        {
            _uploadComplete = true;
            _uploadBasarisiz = true;
            _uploadCompleteMsg = $"Tek seferde en fazla {EnCokDosya} dosya gönderilebilir. " +
                "Daha azını seçin ya da klasörü zip'leyip gönderin.";
            StateHasChanged();
            return;
        }

        // Paths are matched to files by index, so a different count would put files in the wrong
        // place; the batch is refused instead.
        if (goreceliYollar.Length != 0 && goreceliYollar.Length != dosyalar.Count)
        {
            _uploadComplete = true;
            _uploadBasarisiz = true;
            _uploadCompleteMsg = "Klasör yapısı okunamadı, gönderim yapılmadı. Sayfayı yenileyip tekrar deneyin.";
            StateHasChanged();
            return;
        }

        // sira is the file's index, used both to pick its relative path and for batch progress.
        var sira = -1;
        var toplamDosya = dosyalar.Count;
        foreach (var file in dosyalar)
        {
            sira++;
            _uploadingFileName = file.Name;
            var goreceliYol = goreceliYollar.Length != 0 ? goreceliYollar[sira] : file.Name;

            // Two checks: the relative path on its own, then the combined target path. A refused
            // file is skipped, not counted, and the next file is tried.
            var yolEngeli = DosyaYoluKurallari.GoreceliYolEngeli(goreceliYol);
            if (yolEngeli != null)
            {
                _uploadComplete = true;
                _uploadBasarisiz = true;
                _uploadCompleteMsg = "Gönderilmedi: " + yolEngeli;
                StateHasChanged();
                continue;
            }

            // Browser paths use '/', which is replaced with the server's separator before joining
            // with the current folder.
            var remotePath = Path.Combine(_currentPath, goreceliYol.Replace('/', Path.DirectorySeparatorChar));
            var engel = DosyaYoluKurallari.Engel(remotePath);
            if (engel != null)
            {
                _uploadProgress = 0;
                _uploadingFileName = "";
                _uploadComplete = true;
                _uploadBasarisiz = true;
                _uploadCompleteMsg = $"\"{file.Name}\" gönderilmedi: {engel}";
                StateHasChanged();
                continue;
            }

            // Each file gets its own transfer id, and one 64 KB buffer is reused for all of its
            // reads.
            var transferId = Guid.NewGuid().ToString("N");
            var buffer = new byte[65536];
            var chunkIndex = 0;
            long totalSent = 0;

            // The 524288000-byte (500 MiB) read limit applies per file. Larger files are skipped
            // here, since OpenReadStream would throw for them.
            if (file.Size > 524288000L)
            {
                _uploadProgress = 0;
                _uploadComplete = true;
                _uploadBasarisiz = true;
                _uploadCompleteMsg = $"\"{file.Name}\" gönderilmedi: dosya 500 MB sınırını aşıyor.";
                StateHasChanged();
                continue;
            }
            await using (var stream = file.OpenReadStream(524288000L))
            {
                // A zero-byte file is sent as one empty chunk that is both first and last, so it
                // is still created on the agent.
                if (file.Size == 0)
                {
                    await HubService.UploadFileChunk(AgentId, new FileChunkPayload
                    {
                        TransferId = transferId,
                        FileName = file.Name,
                        RemotePath = remotePath,
                        TotalSize = 0,
                        ChunkIndex = 0,
                        TotalChunks = 1,
                        Data = Array.Empty<byte>(),
                        IsLastChunk = true,
                        Direction = FileTransferDirection.Upload,
                    });
                    uploadedCount++;
                    continue;
                }

                int okunan;
                while ((okunan = await stream.ReadAsync(buffer)) > 0)
                {
                    totalSent += okunan;
                    // Both branches copy the bytes, so the payload never shares the buffer that
                    // the next read overwrites.
                    var data = okunan == buffer.Length ? buffer.ToArray() : buffer[..okunan];

                    // Example: a 150000-byte file gives TotalChunks 3 (65536, 65536, 18928 bytes),
                    // and IsLastChunk turns true when totalSent reaches 150000.
                    await HubService.UploadFileChunk(AgentId, new FileChunkPayload
                    {
                        TransferId = transferId,
                        FileName = file.Name,
                        RemotePath = remotePath,
                        TotalSize = file.Size,
                        ChunkIndex = chunkIndex,
                        TotalChunks = (int)Math.Ceiling(file.Size / 65536.0),
                        Data = data,
                        IsLastChunk = totalSent >= file.Size,
                        Direction = FileTransferDirection.Upload,
                    });

                    // With several files, progress counts finished files plus the current file's
                    // fraction: four files, third file (sira 2) half sent gives (2 + 0.5) * 100 /
                    // 4 = 62.
                    _uploadProgress = toplamDosya > 1
                        ? (int)((sira + totalSent * 1.0 / Math.Max(1L, file.Size)) * 100.0 / toplamDosya)
                        : (int)(totalSent * 100.0 / file.Size);
                    StateHasChanged();
                    chunkIndex++;
                }

                uploadedCount++;
                _gonderilenToplam = uploadedCount;
            }
        }

        _uploadProgress = 0;
        _uploadingFileName = "";
        _uploadComplete = true;
        // If every file was refused, the last refusal message stays on screen and no result wait
        // is started.
        if (uploadedCount == 0)
        {
            return;
        }

        // Results that already arrived during sending are counted, so SonuclariYansitAsync can
        // show the summary at once when all of them are in.
        _beklenenSonuc = uploadedCount;
        _uploadCompleteMsg = (uploadedCount == 1
            ? "Dosya gönderildi, yazılması bekleniyor..."
            : $"{uploadedCount} dosya gönderildi, yazılması bekleniyor...") + _klasorNotu;
        if (_klasorNotu.Length > 0)
        {
            _uploadBasarisiz = true;
        }
        _sonucBekleniyor = true;
        StateHasChanged();
        await SonuclariYansitAsync();

        // Yazma sonuçları 20 sn boyunca gelmezse bekleme bırakılır ve kullanıcıya söylenir.
        var buAktarim = _sonAktarimId = Guid.NewGuid();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(20));
                if (!_sonucBekleniyor || _sonAktarimId != buAktarim)
                {
                    return;
                }
                var sonAn = _sonSonucAni;
                if (sonAn is null || DateTime.UtcNow - sonAn.Value >= TimeSpan.FromSeconds(20))
                {
                    break;
                }
            }

            _sonucBekleniyor = false;
            _uploadBasarisiz = true;
            // The number of missing results is expected minus written minus failed files.
            var eksik = _beklenenSonuc - _yazilan - _hataSayisi;
            // If at least one result arrived, the message gives the count of missing files;
            // otherwise it shows the general no-result text.
            _uploadCompleteMsg = _yazilan + _hatalar.Count > 0
                ? $"{eksik} dosyanın yazma sonucu alınamadı; listeden kontrol edin."
                : "Yazma sonucu alınamadı. Ajan ya da sunucu sürümü eski olabilir (sonuç bildirimi 2.28.4 ile geldi); dosyayı listeden kontrol edin.";
            await InvokeAsync(StateHasChanged);
        });

        // Başarılı mesaj birkaç saniye sonra gizlenir.
        _ = Task.Run(async () =>
        {
            await Task.Delay(4000);
            if (_uploadBasarisiz)
            {
                return;
            }
            _uploadComplete = false;
            await InvokeAsync(StateHasChanged);
        });

        // The list is refreshed right after sending; SonuclariYansitAsync refreshes it again once
        // writes are confirmed.
        await RefreshFileList();
    }

    /// <summary>
    /// Example: "C:\Data\Logs" gives ("C:", "C:\"), ("Data", "C:\Data"), ("Logs", "C:\Data\Logs").
    /// Path.Combine uses the server's separator, so these paths take this form on Windows.
    /// </summary>
    private List<(string Name, string Path)> GetBreadcrumbParts()
    {
        if (_currentPath == "/")
        {
            return new List<(string Name, string Path)>();
        }

        var parts = new List<(string Name, string Path)>();
        var parcalar = _currentPath.Replace("\\", "/").Split('/', StringSplitOptions.RemoveEmptyEntries);
        var birikmis = "";
        foreach (var parca in parcalar)
        {
            birikmis = string.IsNullOrEmpty(birikmis) ? parca + "\\" : Path.Combine(birikmis, parca);
            parts.Add((parca, birikmis));
        }
        return parts;
    }

    /// <summary>
    /// Dates with year 2000 or earlier are treated as unset and left out; converted to the local
    /// time of the process running this component. Returns an empty string when neither date
    /// qualifies.
    /// </summary>
    private static string TarihSatiri(FileSystemEntry e)
    {
        var satirlar = new List<string>();
        if (e.LastModified.Year > 2000)
        {
            satirlar.Add("Değiştirme: " + e.LastModified.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
        }
        if (e.Created is { } eklenme && eklenme.Year > 2000)
        {
            satirlar.Add("Eklenme: " + eklenme.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
        }
        return string.Join("  ·  ", satirlar);
    }

    /// <summary>
    /// Binary units with the current culture's decimal separator: 1536 bytes gives 1.5 KB, 1048576
    /// gives 1.0 MB.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }
        if (bytes < 1048576)
        {
            return $"{bytes / 1024.0:F1} KB";
        }
        if (bytes < 1073741824)
        {
            return $"{bytes / 1048576.0:F1} MB";
        }
        return $"{bytes / 1073741824.0:F2} GB";
    }

    private static string GetFileIcon(string ext)
    {
        // Lower-casing makes the extension match case-insensitive; a null or unknown extension
        // gets the generic document icon.
        return ext?.ToLower() switch
        {
            ".exe" or ".msi" => "⚙\uFE0F",
            ".pdf" => "📕",
            ".doc" or ".docx" => "📘",
            ".xls" or ".xlsx" => "📗",
            ".zip" or ".rar" or ".7z" => "📦",
            ".png" or ".jpg" or ".gif" or ".bmp" => "🖼\uFE0F",
            ".mp4" or ".mkv" or ".avi" => "🎬",
            ".txt" or ".log" => "📄",
            ".cs" or ".js" or ".py" => "💻",
            _ => "📄",
        };
    }

    /// <summary>
    /// Closes and deletes every unfinished download. Finished downloads are already removed from
    /// the dictionary, so their files stay for the browser's ticket. Afterwards each hub handler is
    /// detached.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_indirmeKilidi)
        {
            foreach (var ind in _downloadStreams.Values)
            {
                try { ind.Akis.Dispose(); } catch { /* zaten kapalı */ }
                IndirmeDeposu.Sil(ind.Yol);
            }
            _downloadStreams.Clear();
            _iptalEdilenIndirmeler.Clear();
        }

        HubService.OnFileListReceived -= OnFileListArrived;
        HubService.OnUploadFileResult -= OnUploadResult;
        HubService.OnFileChunkReceived -= OnDownloadChunk;
        HubService.OnFileTransferComplete -= OnDownloadComplete;
        HubService.OnIndirmeDurumu -= OnIndirmeDurumuGeldi;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// State of one incoming download: the open temporary file and its path, the size the agent
    /// announced, the bytes written so far and the time of the last progress message.
    /// </summary>
    private sealed class Indirme
    {
        public required FileStream Akis { get; init; }
        public required string Yol { get; init; }
        public long Toplam { get; init; }
        public long Gelen { get; set; }
        public DateTime SonBildirim { get; set; }
    }

    /// <summary>
    /// Result of mkKlasor.oku: relative paths in file order, or a reason why the selection cannot
    /// be sent.
    /// </summary>
    private sealed class KlasorSecim
    {
        public string[]? Yollar { get; set; }
        public string? Sebep { get; set; }
    }
}
